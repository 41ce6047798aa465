// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: parts of a GameObject; a
// MonoBehaviour's Awake runs when it is added, its update methods from the frame step (EngineLoop),
// OnDisable and OnDestroy when it is destroyed, and Invoke after a delay of game time.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        internal virtual Component CopyFor(GameObject owner)
        {
            Component copy = (Component)Copy();
            copy.gameObject = owner;
            return copy;
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            base.OnDestroyObject();
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return this && enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Every live MonoBehaviour, in the order they were added.</summary>
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private readonly List<(string method, float at)> invokes = new List<(string, float)>();

        private bool awoken;
        internal bool Awoken { get { return awoken; } }

        /// <summary>Registers the behaviour with the frame step; Awake runs once its object is active.</summary>
        internal void Register()
        {
            All.Add(this);
            Wake();
        }

        internal void Wake()
        {
            if (awoken || !gameObject.activeInHierarchy) return;
            awoken = true;
            Call("Awake");
            if (isActiveAndEnabled) Call("OnEnable");
        }


        internal void Call(string method)
        {
            MethodInfo found = Find(GetType(), method);
            if (found == null) return;
            try { found.Invoke(this, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }

        private static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type current = type; current != null && found == null; current = current.BaseType)
                found = current.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[(type, method)] = found;
            return found;
        }

        public void Invoke(string methodName, float time) { invokes.Add((methodName, Time.time + time)); }

        public void CancelInvoke(string methodName) { invokes.RemoveAll(item => item.method == methodName); }


        internal void RunInvokes()
        {
            for (int index = 0; index < invokes.Count; index++)
            {
                if (invokes[index].at > Time.time) continue;
                string method = invokes[index].method;
                invokes.RemoveAt(index--);
                Call(method);
            }
        }

        internal override Component CopyFor(GameObject owner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CopyFor(owner);
            typeof(MonoBehaviour).GetField(nameof(invokes), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<(string, float)>());
            copy.awoken = false;
            return copy;
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            if (isActiveAndEnabled) Call("OnDisable");
            // OnDestroy runs here even if Awake never did; Unity calls OnDestroy only on
            // behaviours whose GameObject was active at some point.
            Call("OnDestroy");
            All.Remove(this);
            base.OnDestroyObject();
        }
    }
}
