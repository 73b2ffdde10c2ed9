// Stand-in for the Unity engine (Application, Debug, Screen, PlayerPrefs, Resources, AssetBundle, ScriptableObject),
// written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        internal static string s_persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityStandIn");
        /// <summary>Set by the host through EngineLoop.PersistentDataPath.</summary>
        public static string persistentDataPath => s_persistentDataPath;
        public static bool isBatchMode => false;
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static string version => "1.0";
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug log line, as it is written.</summary>
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, string.Empty, type);
    }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            (type == LogType.Log ? System.Console.Out : System.Console.Error).WriteLine(text);
            Application.RaiseLog(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            EngineLoop.LogException(exception);
            Write(LogType.Exception, exception);
        }
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, message ?? "Assertion failed"); }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here; in Unity these follow the real screen or window.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    /// <summary>A dictionary kept in a file (PlayerPrefs.txt) under Application.persistentDataPath, written by Save.</summary>
    public static class PlayerPrefs
    {
        internal static Dictionary<string, object> s_values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return s_values;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), value = Unescape(parts[2]);
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    s_values[key] = parts[0] == "i" ? int.Parse(value, inv) : parts[0] == "f" ? float.Parse(value, inv) : (object)value;
                }
                return s_values;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            if (s_values == null) return;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, s_values.Select(p =>
                (p.Value is int ? "i" : p.Value is float ? "f" : "s") + "\t" + Escape(p.Key) + "\t" +
                Escape(p.Value is float f ? f.ToString("R", inv) : Convert.ToString(p.Value, inv))));
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Sends no Awake or OnEnable, unlike Unity, which calls both on a new ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        internal override Object CloneAsset()
        {
            var copy = CreateInstance(GetType());
            SceneCloner.CopyFields(this, copy, new Dictionary<Object, Object>());
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    /// <summary>The stand-in holds no packed assets: Load finds nothing, except the built-in font.</summary>
    public static class Resources
    {
        /// <summary>
        /// Resources.Load always gives null and LoadAll an empty array here; Unity returns assets
        /// from Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        /// <summary>
        /// For a path not yet seen, this makes a blank object with that name and keeps it, where
        /// Unity returns its own built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var found = SceneObjects.s_assets.OfType<T>().FirstOrDefault(a => a.name == path);
            if (found != null) return found;
            var made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = path;
            SceneObjects.s_assets.Add(made);
            return made;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => SceneObjects.Find(type, true).ToArray();
    }

    /// <summary>A bundle file opened by path; the stand-in reads no packed assets, so every asset is missing (null).</summary>
    public class AssetBundle : Object
    {
        /// <summary>
        /// Any existing file opens as a bundle with no check of its contents; Unity gives null for
        /// a file that is not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name, Type type) => null;
        public bool Contains(string name) => false;
        public void Unload(bool unloadAllLoadedObjects) => m_destroyed = true;
    }
}
