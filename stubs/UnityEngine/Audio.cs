// Stand-in for UnityEngine.AudioClip, AudioSource and the UnityEngine.Audio mixer: what plays, how loud and for how long.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Scheduled or sounding: from Play until Stop, or until a non-looping clip has run its length.
        public bool isPlaying
        {
            // Pitch is ignored, and the clip's length is counted in scaled game time (Time.time);
            // in Unity a higher pitch plays a clip faster, and the time scale does not slow audio.
            get { return playing && clip && isActiveAndEnabled && (loop || Time.time < startTime + clip.length); }
        }

        public void Play() { PlayDelayed(0f); }

        public void PlayDelayed(float delay)
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!clip) return;
            playing = true;
            startTime = Time.time + Mathf.Max(0f, delay);
        }

        public void Stop() { playing = false; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // The mixer's groups, which the host fills.
        public List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return groups.Where(group => group && group.name.Contains(subPath)).ToArray();
        }
    }

    public class AudioMixerGroup : Object { }
}
