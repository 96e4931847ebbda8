// Stand-in for the engine: player preferences, kept in PlayerPrefs.json under Application.persistentDataPath
// (written on Save and when the program ends).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static Store s_Store;
        static bool s_Dirty;

        /// <summary>
        /// This stub keeps preferences in one JSON file under persistentDataPath, while Unity keeps
        /// them in per-platform storage such as the Windows registry.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store != null) return s_Store;
                s_Store = new Store();
                try
                {
                    if (File.Exists(FilePath)) s_Store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
                }
                catch (JsonException e)
                {
                    Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message);
                }
                return s_Store;
            }
        }

        public static void SetInt(string key, int value) { Remove(key); Data.ints[key] = value; s_Dirty = true; }
        public static void SetFloat(string key, float value) { Remove(key); Data.floats[key] = value; s_Dirty = true; }
        public static void SetString(string key, string value) { Remove(key); Data.strings[key] = value ?? ""; s_Dirty = true; }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Data.strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static bool HasKey(string key) => Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);

        public static void DeleteKey(string key) { Remove(key); s_Dirty = true; }

        public static void Save()
        {
            if (s_Store == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Store, new JsonSerializerOptions { WriteIndented = true }));
            s_Dirty = false;
        }

        // The program's end, or an engine reset: write what is unsaved and read the file afresh next time.
        internal static void Flush()
        {
            if (s_Dirty) Save();
            s_Store = null;
        }

        static void Remove(string key)
        {
            Data.ints.Remove(key);
            Data.floats.Remove(key);
            Data.strings.Remove(key);
        }
    }
}
