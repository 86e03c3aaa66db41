// Stand-in for the Unity engine's Application, Debug, PlayerPrefs and Screen (not the real engine): settings from environment variables, logs to the console, prefs in a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11
    }

    public static class Application
    {
        public static bool isPlaying => true;

        /// <summary>SELDEREX_DATA_PATH, else ./SelderexData; the folder is created.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SELDEREX_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Directory.GetCurrentDirectory(), "SelderexData");
                }

                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>SELDEREX_PLATFORM (a RuntimePlatform name), else Android.</summary>
        public static RuntimePlatform platform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("SELDEREX_PLATFORM"), true, out RuntimePlatform p) ? p : RuntimePlatform.Android;

        /// <summary>SELDEREX_VERSION, else 1.0.0.</summary>
        public static string version => Environment.GetEnvironmentVariable("SELDEREX_VERSION") is string v && v.Length > 0 ? v : "1.0.0";

        /// <summary>The last address given to OpenURL (stand-in only).</summary>
        public static string LastOpenedUrl { get; internal set; }

        /// <summary>
        /// Only records and prints the address; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Console.Out.WriteLine("OpenURL: " + url);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 by 1920; Unity reports the actual screen or window size.
        /// </summary>
        public static int width => 1080;

        public static int height => 1920;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(Text(message));

        /// <summary>
        /// This and the other context overloads drop the context; in Unity it links the console
        /// entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);

        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + Text(message));

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Console.Out.WriteLine("Error: " + Text(message));

        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception) => Console.Out.WriteLine("Exception: " + exception);

        public static void LogException(Exception exception, Object context) => LogException(exception);

        private static string Text(object message) => message?.ToString() ?? "Null";
    }

    /// <summary>Int and string preferences kept in playerprefs.json under persistentDataPath, written on every change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _prefs;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, object> Prefs =>
            _prefs ??= File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();

        internal static void Unload() => _prefs = null;

        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out object v) && (v is long || v is int) ? Convert.ToInt32(v) : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetString(string key, string value) => Set(key, value);

        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs));

        /// <summary>
        /// The whole file is rewritten on every set, while Unity keeps changes in memory until Save
        /// or quit.
        /// </summary>
        private static void Set(string key, object value)
        {
            Prefs[key] = value;
            Save();
        }
    }
}
