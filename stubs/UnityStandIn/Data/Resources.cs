// Stand-in for Unity's Resources API (not the engine): assets are plain files under a Resources
// folder; TextAsset and ScriptableObjects from <path>.json; no art assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            EngineHooks.Reset += () =>
            {
                lock (s_Cache) s_Cache.Clear();
            };
        }

        internal static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("NIGHTFALL_RESOURCES");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(AppContext.BaseDirectory, "Resources");
            }
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || systemTypeInstance == null) return null;
            // Asking for Object gives a TextAsset here, whatever the file holds, whereas Unity
            // returns the asset actually stored at that path.
            bool text = systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object);
            bool asset = typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance) && !systemTypeInstance.IsAbstract;
            if (!text && !asset) return null;

            string root = Root;
            string key = root + "|" + path + "|" + (text ? "text" : systemTypeInstance.FullName);
            lock (s_Cache)
            {
                // A cached asset that was destroyed meanwhile is loaded again.
                if (s_Cache.TryGetValue(key, out Object cached) && cached != null) return cached;
            }

            Object result = null;
            string json = Path.Combine(root, path + ".json");
            if (!File.Exists(json)) return null;
            if (asset)
            {
                ScriptableObject so = ScriptableObject.CreateInstance(systemTypeInstance);
                so.name = Path.GetFileName(path);
                JsonUtility.Overwrite(File.ReadAllText(json, Encoding.UTF8), so, true);
                result = so;
            }
            else
            {
                result = new TextAsset(File.ReadAllBytes(json)) { name = Path.GetFileName(path) };
            }
            lock (s_Cache) s_Cache[key] = result;
            return result;
        }

        // Engine-provided assets (e.g. the legacy runtime font): a fresh object of the asked type, named after the file.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = "builtin|" + path + "|" + typeof(T).FullName;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(key, out Object cached) && cached != null) return (T)cached;
            }
            // Any path succeeds here with an object that carries only a name, whereas Unity
            // returns null for a name that is not one of its built-in assets.
            T obj = typeof(ScriptableObject).IsAssignableFrom(typeof(T))
                ? (T)(Object)ScriptableObject.CreateInstance(typeof(T))
                : (T)Activator.CreateInstance(typeof(T), true);
            obj.name = Path.GetFileNameWithoutExtension(path);
            lock (s_Cache) s_Cache[key] = obj;
            return obj;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        // Text decoded as UTF-8 (a leading byte order mark is dropped).
        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }
    }
}
