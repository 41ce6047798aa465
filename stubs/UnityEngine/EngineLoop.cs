// The engine's frame step, which the host drives: fixed steps of Time.fixedDeltaTime (physics, then
// every FixedUpdate), then Update, LateUpdate and due Invokes, with Time advanced along the way.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static float fixedBacklog;

        /// <summary>Raised after each fixed step's physics, before the FixedUpdate calls.</summary>
        public static event Action FixedStep;

        /// <summary>Runs one frame of deltaTime seconds of game time.</summary>
        public static void Frame(float deltaTime)
        {
            fixedBacklog += deltaTime;
            while (fixedBacklog >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedBacklog -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Physics.Simulate(Time.fixedDeltaTime);
                FixedStep?.Invoke();
                Send("FixedUpdate");
            }
            Time.deltaTime = deltaTime;
            Time.time = Time.fixedTime + fixedBacklog;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            Send("Update");
            Send("LateUpdate");
            foreach (MonoBehaviour behaviour in MonoBehaviour.All.ToList())
                if (behaviour) behaviour.RunInvokes();
        }

        private static void Send(string method)
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.All.ToList())
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.Call(method);
        }

        /// <summary>Destroys every object and resets the clocks, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject item in GameObject.Live.ToList())
                if (item && item.transform.parent == null) Object.Destroy(item);
            GameObject.Live.Clear();
            MonoBehaviour.All.Clear();
            FixedStep = null;
            fixedBacklog = 0f;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.fixedTime = 0f;
            Time.frameCount = 0;
        }
    }
}
