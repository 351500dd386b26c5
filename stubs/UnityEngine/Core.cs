// Stand-in for the Unity engine (not Unity itself): logging, math helpers, resources, player prefs,
// application and screen facts, as far as the game's scripts call them.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("WARN " + message); }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) { float m = values[0]; foreach (var v in values) m = Math.Max(m, v); return m; }
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    /// <summary>Text resources read from the game's Assets/Resources folder (copied beside the build).</summary>
    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        /// <summary>Prefabs that the start program registers by resource path.</summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static string Folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(TextAsset))
            {
                foreach (string ext in new[] { ".json", ".txt", ".md" })
                {
                    string file = Path.Combine(Folder, path + ext);
                    if (File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) } as T;
                }
                return null;
            }
            if (typeof(T) == typeof(GameObject))
                return Prefabs.TryGetValue(path, out GameObject go) ? go as T : null;
            bool exists = Directory.Exists(Path.GetDirectoryName(Path.Combine(Folder, path)))
                && Directory.GetFiles(Path.GetDirectoryName(Path.Combine(Folder, path)), Path.GetFileName(path) + ".*").Length > 0;
            if (!exists) return null;
            if (typeof(T) == typeof(AudioClip)) return new AudioClip { name = Path.GetFileName(path) } as T;
            if (typeof(T) == typeof(Sprite)) return new Sprite { name = Path.GetFileName(path) } as T;
            return null;
        }
    }

    /// <summary>Player prefs kept in a JSON file in the folder named by UNITY_PLAYERPREFS_DIR.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        internal static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "arcon-playerprefs");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string FilePath => Path.Combine(Folder, "playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        /// <summary>Forgets the in-memory copy so the next read comes from the file (a new launch).</summary>
        public static void Reload() { values = null; }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out string v) ? v : def;
        public static void SetString(string key, string value) { Values[key] = value; }
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : def;
        public static void SetInt(string key, int value) { Values[key] = value.ToString(); }
        public static void Save() { File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(Values)); }
    }

    public static class Application
    {
        /// <summary>The address the player was opened with; the start program sets it from its command line.</summary>
        public static string absoluteURL = "";

        /// <summary>Where the player keeps its files: the folder named by UNITY_PLAYERPREFS_DIR.</summary>
        public static string persistentDataPath => PlayerPrefs.Folder;
        public static Action QuitHandler;
        public static void Quit() { QuitHandler?.Invoke(); }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    public static class Random
    {
        /// <summary>Seeded from UNITY_RANDOM_SEED when it is set, so a run can be repeated.</summary>
        public static System.Random Source = int.TryParse(Environment.GetEnvironmentVariable("UNITY_RANDOM_SEED"), out int seed)
            ? new System.Random(seed) : new System.Random();
        public static int Range(int min, int maxExclusive) => Source.Next(min, maxExclusive);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
