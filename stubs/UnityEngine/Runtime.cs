// Stand-in of Unity's runtime statics: Time, Application, Screen, Debug and PlayerPrefs (kept in a file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void ResetClock()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, while Unity gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;

        public static void Quit() => EngineHost.QuitRequested = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, which reports the window's current
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error and the context object is ignored, while Unity sends them
        /// to its console and log file.
        /// </summary>
        public static void Log(object message, Object context = null) => Console.Error.WriteLine(message);
        public static void LogWarning(object message, Object context = null) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message, Object context = null) => Console.Error.WriteLine("Error: " + message);
    }

    /// <summary>Preferences kept in a file: PINBALL_PREFS names it, else one in the user's home.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string loadedPath;

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PINBALL_PREFS");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pinball-prefs")
                    : path;
            }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                string path = FilePath;
                if (values == null || loadedPath != path)
                {
                    loadedPath = path;
                    values = new Dictionary<string, string>();
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                        }
                    }
                }
                return values;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void Save()
        {
            string path = FilePath;
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(path, Values.Select(pair => pair.Key + "\t" + pair.Value));
        }
    }
}
