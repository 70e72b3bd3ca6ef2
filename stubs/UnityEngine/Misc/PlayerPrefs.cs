// Stand-in for the Unity engine's PlayerPrefs: typed key/value preferences kept in a JSON file set by the host.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        private static string file;
        private static Store cache;

        // Loaded from the file on first use after the host sets it; without a file prefs live in memory only.
        private static Store S => cache ??= file != null && File.Exists(file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file)) : new Store();

        internal static void SetFile(string path)
        {
            file = path;
            cache = null;
        }

        public static int GetInt(string key, int defaultValue = 0) => S.Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => S.Floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.Strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            DeleteKey(key);
            S.Ints[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            DeleteKey(key);
            S.Floats[key] = value;
        }

        public static void SetString(string key, string value)
        {
            DeleteKey(key);
            S.Strings[key] = value;
        }

        public static bool HasKey(string key) => S.Ints.ContainsKey(key) || S.Floats.ContainsKey(key) || S.Strings.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            S.Ints.Remove(key);
            S.Floats.Remove(key);
            S.Strings.Remove(key);
        }

        public static void DeleteAll() => cache = new Store();

        // Writes the preferences to the host's file.
        public static void Save()
        {
            if (file == null) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            // Only Save writes the file in this stub, whereas Unity also writes PlayerPrefs to
            // disk by itself when the application quits.
            File.WriteAllText(file, JsonSerializer.Serialize(S));
        }
    }
}
