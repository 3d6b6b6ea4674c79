// Stand-in for Unity's PlayerPrefs API (not the engine): int/float/string values per key, kept in
// PlayerPrefs.json under Application.persistentDataPath and written on every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";

        /// <summary>
        /// The lock lets these methods run from any thread here, while Unity allows PlayerPrefs
        /// calls only from the main thread and throws otherwise.
        /// </summary>
        static readonly object s_Lock = new object();
        static Dictionary<string, object> s_Values;
        static string s_LoadedFrom;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            EngineHooks.Reset += () =>
            {
                lock (s_Lock)
                {
                    s_Values = null;
                    s_LoadedFrom = null;
                }
            };
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key) is int v ? v : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key) is float v ? v : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key) is string v ? v : defaultValue;

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                // A removed key is written to the file at once here, while Unity keeps the change
                // in memory until Save or application quit.
                if (Values().Remove(key)) Write();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                Values();
                Write();
            }
        }

        static object Get(string key)
        {
            lock (s_Lock) return Values().TryGetValue(key, out object v) ? v : null;
        }

        static void Set(string key, object value)
        {
            lock (s_Lock)
            {
                Values()[key] = value;
                Write();
            }
        }

        // The folder is created by the first write, not by every read.
        static string FilePath => Path.Combine(EngineLoop.PersistentDataPath, FileName);

        // The values of the current persistentDataPath; read again when that path changes.
        static Dictionary<string, object> Values()
        {
            string path = FilePath;
            if (s_Values != null && s_LoadedFrom == path) return s_Values;
            s_Values = Read(path);
            s_LoadedFrom = path;
            return s_Values;
        }

        // File layout: { "key": { "int": 3 } | { "float": 0.5 } | { "string": "x" }, ... }
        static Dictionary<string, object> Read(string path)
        {
            var values = new Dictionary<string, object>();
            if (!File.Exists(path)) return values;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object) continue;
                    if (p.Value.TryGetProperty("int", out JsonElement i)) values[p.Name] = i.GetInt32();
                    else if (p.Value.TryGetProperty("float", out JsonElement f)) values[p.Name] = ReadFloat(f);
                    else if (p.Value.TryGetProperty("string", out JsonElement s)) values[p.Name] = s.GetString() ?? "";
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is InvalidOperationException || e is FormatException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
            }
            return values;
        }

        static float ReadFloat(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.String) return float.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture);
            return e.GetSingle();
        }

        static void Write()
        {
            string path = FilePath;
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    foreach (KeyValuePair<string, object> kv in s_Values)
                    {
                        w.WriteStartObject(kv.Key);
                        switch (kv.Value)
                        {
                            case int i: w.WriteNumber("int", i); break;
                            case float f when float.IsFinite(f): w.WriteNumber("float", f); break;
                            case float f: w.WriteString("float", f.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
                            default: w.WriteString("string", (string)kv.Value); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                // The lock file keeps another game of this machine from writing at the same time.
                using var held = Unity.Services.StandIn.ServiceStore.LockFile(path);
                Unity.Services.StandIn.ServiceStore.Write(path, stream.ToArray());
            }
        }
    }
}
