// Stand-in of Unity's audio: placeholder clips with a length, sources that track what plays (nothing is heard),
// and the listener's master volume. Every clip a source starts is logged for the host (EngineHost.TakeStartedSounds).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<string> startedClips = new List<string>();
        private bool playing;
        private float startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        /// <summary>A clip plays in real time until its length (scaled by pitch) has passed, unless it loops.</summary>
        public bool isPlaying =>
            playing && clip != null && (loop || Time.unscaledTime - startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.unscaledTime;
            startedClips.Add(clip.name);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot != null) startedClips.Add(oneShot.name);
        }
    }
}
