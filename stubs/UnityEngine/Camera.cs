// Stand-in for UnityEngine.Camera: the view the world renders from; main is the first live camera.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;

        public static Camera main
        {
            get { return GameObject.Live.SelectMany(item => item.components.OfType<Camera>()).FirstOrDefault(camera => camera.isActiveAndEnabled); }
        }
    }
}
