// Stand-in for UnityEngine.Object: named engine objects with an instance id, false once destroyed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }

        public override string ToString() { return name; }

        public static implicit operator bool(Object value) { return value is not null && !value.destroyed; }

        public static bool operator ==(Object first, Object second)
        {
            bool firstAlive = first, secondAlive = second;
            if (!firstAlive || !secondAlive) return firstAlive == secondAlive;
            return ReferenceEquals(first, second);
        }

        public static bool operator !=(Object first, Object second) { return !(first == second); }

        public override bool Equals(object other) { return other is Object value ? this == value : other is null && !this; }

        public override int GetHashCode() { return id; }

        /// <summary>Plain copy; GameObject and Component override it to copy their hierarchy.</summary>
        internal virtual Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        internal virtual void OnDestroyObject() { destroyed = true; }

        /// <summary>
        /// Destroy marks the object dead at once, whereas Unity waits until the end of the current
        /// frame to destroy it.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target) target.OnDestroyObject();
        }


        // There is one scene and no scene loads, so every object already survives them.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.Copy();
            if (copy is GameObject created) created.name = original.name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            GameObject created = copy as GameObject ?? (copy as Component)?.gameObject;
            created?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject created = copy as GameObject ?? (copy as Component)?.gameObject;
            created?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored, so results come in the order of GameObject.Live, whereas Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.Live.Where(item => item.activeInHierarchy)
                .SelectMany(item => item.components.OfType<T>())
                .Where(item => item is not Behaviour behaviour || behaviour.enabled).ToArray();
        }

    }

    public enum FindObjectsSortMode { None, InstanceID }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
}
