// Stand-in for UnityEngine.GameObject: a named object holding its components, active or not.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (Type type in types) AddComponent(type);
        }

        private Transform ownTransform;
        public Transform transform { get { return ownTransform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            List<MonoBehaviour> affected = GetComponentsInChildren<MonoBehaviour>(true).Where(item => item.isActiveAndEnabled).ToList();
            active = value;
            if (!value)
                foreach (MonoBehaviour behaviour in affected) behaviour.Call("OnDisable");
            else
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
                    if (!behaviour.Awoken) behaviour.Wake(); else if (!affected.Contains(behaviour)) behaviour.Call("OnEnable");
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type) == null) AddComponent(required.m_Type);
            (component as MonoBehaviour)?.Register();
            return component;
        }

        private void Attach(Component component)
        {
            if (component is Transform placed) ownTransform = placed;
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        public Component GetComponent(Type type) { return components.FirstOrDefault(item => type.IsInstanceOfType(item) && item); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(item => (item as Object)); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.components.OfType<T>().Where(item => (item as Object)));
            foreach (Transform child in node.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; Unity's GetComponentInParent without the
            // includeInactive argument skips inactive GameObjects.
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override Object Copy()
        {
            GameObject copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags, active = active };
            copy.components.Clear();
            foreach (Component component in components)
                if (component) copy.Attach(component.CopyFor(copy));
            Transform source = transform;
            copy.transform.children.Clear();
            copy.transform.parent = null;
            foreach (Transform child in source.children.ToList())
            {
                GameObject childCopy = (GameObject)child.gameObject.Copy();
                childCopy.transform.SetParent(copy.transform, false);
            }
            foreach (MonoBehaviour behaviour in copy.components.OfType<MonoBehaviour>()) behaviour.Register();
            return copy;
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            Transform own = transform;
            foreach (Transform child in own.children.ToList()) child.gameObject.OnDestroyObject();
            foreach (Component component in components.ToList())
                if (component != own) component.OnDestroyObject();
            own.parent?.children.Remove(own);
            own.OnDestroyObject();
            base.OnDestroyObject();
            Live.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type;
        public RequireComponent(Type type) { m_Type = type; }
    }
}
