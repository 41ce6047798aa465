// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock: a shader with its texture, queue and named colour and float properties.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        private Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            queue = source.queue;
            enableInstancing = source.enableInstancing;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public bool enableInstancing { get; set; }

        // -1 means the shader's own queue, as in the engine.
        public int renderQueue
        {
            get { return queue >= 0 ? queue : shader ? shader.renderQueue : 2000; }
            set { queue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public bool HasProperty(int nameID)
        {
            return colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || (shader && shader.properties.Contains(Shader.IDToName(nameID)));
        }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return colors.TryGetValue(nameID, out Color value) ? value : default; }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return floats.TryGetValue(nameID, out float value) ? value : 0f; }

        internal override Object Copy()
        {
            Material copy = (Material)base.Copy();
            copy.colors = new Dictionary<int, Color>(colors);
            copy.floats = new Dictionary<int, float>(floats);
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // The names of the properties the shader declares; the world may fill it.
        internal readonly List<string> properties = new List<string>();

        static Shader()
        {
            Register("Sprites/Default", 3000, "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha", "PixelSnap");
        }

        private Shader() { }

        internal int renderQueue { get; private set; } = 2000;
        public bool isSupported { get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; } }

        public static Shader Find(string name)
        {
            return name != null && shaders.TryGetValue(name, out Shader found) && found ? found : null;
        }

        // Makes a shader known to Find, such as the host's water shader, with the properties it declares.
        public static Shader Register(string name, params string[] properties) { return Register(name, 2000, properties); }

        internal static Shader Register(string name, int renderQueue, params string[] properties)
        {
            Shader shader = new Shader { name = name, renderQueue = renderQueue };
            shader.properties.AddRange(properties);
            shaders[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out int id)) return id;
                ids[name] = idNames.Count;
                idNames.Add(name);
                return idNames.Count - 1;
            }
        }

        internal static string IDToName(int nameID)
        {
            lock (ids) return nameID >= 0 && nameID < idNames.Count ? idNames[nameID] : null;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public bool isEmpty { get { return colors.Count == 0 && floats.Count == 0; } }

        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public Color GetColor(int nameID) { return colors.TryGetValue(nameID, out Color value) ? value : default; }
        public bool HasColor(int nameID) { return colors.ContainsKey(nameID); }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public float GetFloat(int nameID) { return floats.TryGetValue(nameID, out float value) ? value : 0f; }

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            foreach (KeyValuePair<int, Color> entry in source.colors) colors[entry.Key] = entry.Value;
            foreach (KeyValuePair<int, float> entry in source.floats) floats[entry.Key] = entry.Value;
        }

        internal MaterialPropertyBlock Clone()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }
    }
}
