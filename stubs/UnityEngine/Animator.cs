// Stand-in for UnityEngine.Animator: playback speed and the bool and float parameters set by hash.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private Dictionary<int, float> floats = new Dictionary<int, float>();

        public float speed { get; set; } = 1f;

        /// <summary>
        /// Setting a hash that is not yet stored just adds it, and reading an unknown hash gives
        /// false or 0 with no message; in Unity only the parameters defined in the controller
        /// exist, and using another one logs a warning.
        /// </summary>
        public void SetBool(int id, bool value) { bools[id] = value; }
        public bool GetBool(int id) { return bools.TryGetValue(id, out bool value) && value; }
        public void SetFloat(int id, float value) { floats[id] = value; }
        public float GetFloat(int id) { return floats.TryGetValue(id, out float value) ? value : 0f; }

        // CRC-32 of the UTF-8 name, as the engine hashes it.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte value in Encoding.UTF8.GetBytes(name))
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        internal override Object Copy()
        {
            Animator copy = (Animator)base.Copy();
            copy.bools = new Dictionary<int, bool>(bools);
            copy.floats = new Dictionary<int, float>(floats);
            return copy;
        }
    }
}
