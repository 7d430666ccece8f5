// Part of the stand-in for the Unity engine: Time, Debug, Application, Input, Gizmos, PlayerPrefs and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>The player loop's clock, advanced by EngineHost.Step.</summary>
    public static class Time
    {
        public static float timeScale = 1f;

        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float realtimeSinceStartup => unscaledTime;

        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void Log(object message, Object context) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                LogError("Assertion failed");
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                LogError("Assertion failed: " + message);
            }
        }

        /// <summary>
        /// Draws nothing, unlike Unity, which shows the line in the Scene view; DrawRay below
        /// behaves the same way.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f)
        {
        }
    }

    public static class Application
    {
        private static string persistentPath;

        public static bool isEditor => EngineHost.IsEditor;

        /// <summary>
        /// Always true, whereas Unity gives false in edit mode.
        /// </summary>
        public static bool isPlaying => true;

        public static string dataPath => AppContext.BaseDirectory;

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                if (persistentPath == null)
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    persistentPath = Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "AtcProgram");
                    Directory.CreateDirectory(persistentPath);
                }
                return persistentPath;
            }
        }

        /// <summary>
        /// A fixed value, whereas Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";

        public static int targetFrameRate = -1;

        public static bool runInBackground;

        public static void Quit() => EngineHost.Quit();

        /// <summary>
        /// Opens nothing, unlike Unity, which hands the URL to the operating system.
        /// </summary>
        public static void OpenURL(string url)
        {
        }
    }

    /// <summary>Pointer state, set by the host.</summary>
    public static class Input
    {
        public static Vector3 mousePosition;
    }

    public static class Gizmos
    {
        public static Color color;

        public static void DrawRay(Vector3 from, Vector3 direction)
        {
        }
    }

    /// <summary>Preferences held in memory for the session.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static bool HasKey(string key) => values.ContainsKey(key);

        public static void DeleteKey(string key) => values.Remove(key);

        public static void DeleteAll() => values.Clear();

        /// <summary>
        /// Writes nothing, so preferences are lost when the process ends, unlike Unity, which
        /// stores them on disk.
        /// </summary>
        public static void Save()
        {
        }

        public static void SetInt(string key, int value) => values[key] = value;

        public static void SetFloat(string key, float value) => values[key] = value;

        public static void SetString(string key, string value) => values[key] = value;

        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    }

    /// <summary>Unity's JSON form (public and [SerializeField] fields, no properties), handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        public static string ToJson(object obj, bool prettyPrint = false) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);

        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                // Readonly fields also pass this filter and are made writable in CreateProperty,
                // whereas Unity's serializer skips readonly fields.
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false)));
                }
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
    }
}
