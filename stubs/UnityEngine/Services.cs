// Stand-in for the Unity engine: time, screen, application, prefs, JSON, logging and audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            // Capped at Unity's default maximumDeltaTime.
            deltaTime = Math.Min(dt, 0.3333333f);
        }

        internal static void Reset()
        {
            deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size stays at 1440 by 900 unless tests set it, unlike Unity, where it follows the
        /// real window.
        /// </summary>
        public static int width { get; internal set; } = 1440;
        public static int height { get; internal set; } = 900;
    }

    public enum RuntimePlatform
    {
        IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, tvOS = 31, Switch = 32
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform => platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.Android;
        internal static bool quitRequested;
        /// <summary>
        /// Quit only raises a flag in this stub, while Unity closes the player.
        /// </summary>
        public static void Quit() => quitRequested = true;
    }

    // PlayerPrefs: typed values kept in memory and in a JSON file at Player.PrefsPath when one is set.
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
        static Store store = new Store();
        static string path;

        internal static string Path
        {
            get => path;
            set
            {
                path = value;
                store = new Store();
                if (path != null && File.Exists(path))
                {
                    try { store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path)) ?? new Store(); }
                    catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + path + " unreadable: " + e.Message); }
                }
            }
        }

        static void Drop(string key) { store.ints.Remove(key); store.strings.Remove(key); }
        public static int GetInt(string key, int defaultValue = 0) => store.ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => store.strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Drop(key); store.ints[key] = value; }
        public static void SetString(string key, string value) { Drop(key); store.strings[key] = value ?? ""; }
        /// <summary>
        /// Nothing is written unless Save is called with a Path set, unlike Unity, which also saves
        /// prefs when the application quits.
        /// </summary>
        public static void Save()
        {
            if (path == null) return;
            string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(store));
        }
    }

    // JsonUtility over System.Text.Json with Unity's field rules: public fields, no properties.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFields } },
        };

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine") return true;
            return !t.IsAbstract && !t.IsInterface && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void UnityFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            if (info.CreateObject == null && !info.Type.IsAbstract) info.CreateObject = () => Activator.CreateInstance(info.Type, true);
            var chain = new List<Type>();
            for (Type t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Non-public fields are always skipped here, even ones marked SerializeField,
                    // which Unity's JsonUtility does serialize.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !f.IsPublic) continue;
                    if (!Serializable(f.FieldType)) continue;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    FieldInfo field = f;
                    p.Get = o => field.GetValue(o);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, options); }
            catch (Exception e) when (e is JsonException || e is NotSupportedException || e is InvalidOperationException)
            { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
