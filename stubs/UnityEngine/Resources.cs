// Stand-in for UnityEngine.Resources: finds every live object of a type, active or not.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return GameObject.Live.SelectMany(item => item.components.OfType<T>()).ToArray();
        }
    }
}
