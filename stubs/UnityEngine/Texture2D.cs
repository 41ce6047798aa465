// Stand-in for UnityEngine.Texture and Texture2D: an image's size, sampling settings and, while readable, its pixels.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode
        {
            get { return wrapModeU; }
            set { wrapModeU = wrapModeV = value; }
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;

        /// <summary>
        /// The mipChain argument is ignored here, so no mip levels exist, unlike Unity, which
        /// allocates a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }
        public bool isReadable { get { return pixels != null; } }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Color32[] filled = new Color32[16];
                for (int index = 0; index < filled.Length; index++) filled[index] = new Color32(255, 255, 255, 255);
                white.SetPixels32(filled);
                white.Apply();
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) { Debug.LogError("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); return; }
            if (colors == null || colors.Length != pixels.Length) { Debug.LogError("SetPixels32 called with invalid number of pixels in the array"); return; }
            pixels = (Color32[])colors.Clone();
        }

        // There is no GPU copy to upload to; makeNoLongerReadable drops the CPU copy as the engine does.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (!isReadable) { Debug.LogError("Texture '" + name + "' is not readable, Apply can not be called."); return; }
            if (makeNoLongerReadable) pixels = null;
        }

        internal override Object Copy()
        {
            Texture2D copy = (Texture2D)base.Copy();
            copy.pixels = (Color32[])pixels?.Clone();
            return copy;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }
}
