// Stand-in for the game's SoftReferenceableAssets: asset ids and soft references. The game's asset
// bundles can't be had here, so a reference loads a blank placeholder asset of its type.
using System;
using System.Globalization;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success, Failed }

    public struct AssetID
    {
        public uint u, v, w, x;

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32) return false;
            uint[] parts = new uint[4];
            for (int index = 0; index < 4; index++)
                if (!uint.TryParse(text.Substring(index * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parts[index])) return false;
            id = new AssetID { u = parts[0], v = parts[1], w = parts[2], x = parts[3] };
            return true;
        }

        public override string ToString() { return string.Format("{0:x8}{1:x8}{2:x8}{3:x8}", u, v, w, x); }
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID id;
        private T loaded;
        private int references;

        public SoftReference(AssetID assetId)
        {
            id = assetId;
            loaded = null;
            references = 0;
        }

        public T Asset { get { return loaded; } }

        public LoadResult Load()
        {
            if (!loaded) loaded = (T)Placeholder(typeof(T), id.ToString());
            references++;
            return LoadResult.Success;
        }

        public void Release()
        {
            if (references > 0 && --references == 0 && loaded)
            {
                UnityEngine.Object.Destroy(loaded);
                loaded = null;
            }
        }

        private static UnityEngine.Object Placeholder(Type type, string name)
        {
            if (type == typeof(GameObject))
            {
                GameObject blank = new GameObject(name);
                blank.SetActive(false);
                return blank;
            }
            if (type == typeof(AudioClip)) return new AudioClip(name, 1f);
            UnityEngine.Object asset = (UnityEngine.Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }
}
