/*
 * Keeps the master volume in AudioListener.volume and stores it in PlayerPrefs, so the value is
 * restored on the next launch.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Master volume survives quitting through PlayerPrefs.
    /// </summary>
    public static class PinballAudioSettings
    {
        private const string VolumePreferenceKey = "CrimsonRebound.AudioVolume";
        private const float DefaultVolume = 1f;

        private static bool initialized;

        public static void Initialize()
        {
            // Only the first call reads PlayerPrefs. SetVolume also marks the class initialized,
            // so a later Initialize cannot overwrite a freshly set volume.
            if (initialized) return;
            initialized = true;
            // Clamping guards against a stored value outside 0 to 1.
            AudioListener.volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumePreferenceKey, DefaultVolume));
        }

        public static void SetVolume(float volume)
        {
            initialized = true;
            AudioListener.volume = Mathf.Clamp01(volume);
            // Stores the clamped value read back from the listener, not the raw argument.
            PlayerPrefs.SetFloat(VolumePreferenceKey, AudioListener.volume);
            PlayerPrefs.Save();
        }
    }
}
