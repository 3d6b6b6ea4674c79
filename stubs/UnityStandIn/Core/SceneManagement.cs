// Stand-in for Unity's scene management API (not the engine): scenes are builder functions that
// the start program registers with EngineLoop.RegisterScene. LoadScene takes effect at the end of
// the frame: the old scene's objects (not DontDestroyOnLoad) are destroyed, the builder runs,
// Awake/OnEnable run for the new objects, then sceneLoaded fires.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        readonly int m_Handle;
        readonly string m_Name;
        readonly int m_BuildIndex;

        internal Scene(int handle, string name, int buildIndex)
        {
            m_Handle = handle;
            m_Name = name;
            m_BuildIndex = buildIndex;
        }

        public int handle => m_Handle;

        public string name => m_Name;

        public int buildIndex => m_Handle == 0 ? -1 : m_BuildIndex;

        public bool IsValid() => m_Handle != 0;
    }

    public static class SceneManager
    {
        sealed class Entry
        {
            public Action Build;
            public int Index;
        }

        static readonly Dictionary<string, Entry> s_Table = new Dictionary<string, Entry>();
        static readonly List<Scene> s_Loaded = new List<Scene>();
        static Scene s_Active;
        static int s_NextHandle;
        static string s_PendingName;
        static LoadSceneMode s_PendingMode;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        // Requested now, carried out at the end of the current (or next) frame, as in Unity.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_PendingName = sceneName;
            s_PendingMode = mode;
        }

        internal static void Register(string name, Action build)
        {
            if (s_Table.TryGetValue(name, out Entry e)) e.Build = build;
            else s_Table[name] = new Entry { Build = build, Index = s_Table.Count };
        }

        // End of frame: the scene load requested during the frame.
        internal static void ProcessPending()
        {
            if (s_PendingName == null) return;
            string name = s_PendingName;
            LoadSceneMode mode = s_PendingMode;
            s_PendingName = null;
            LoadNow(name, mode);
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            if (name == null || !s_Table.TryGetValue(name, out Entry entry))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Scene old = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (Transform root in Lifecycle.Roots.ToArray())
                {
                    GameObject go = root.m_GameObject;
                    if (!go.m_Destroyed && !go.m_DontDestroyOnLoad && !go.m_IsPrefab) Lifecycle.DestroyNow(go);
                }
                Scene[] unloaded = s_Loaded.ToArray();
                s_Loaded.Clear();
                foreach (Scene s in unloaded) Raise(sceneUnloaded, s);
            }

            var scene = new Scene(++s_NextHandle, name, entry.Index);
            s_Loaded.Add(scene);
            if (mode == LoadSceneMode.Single || !old.IsValid())
            {
                s_Active = scene;
                Raise(activeSceneChanged, old, scene);
            }

            Lifecycle.BeginBatch();
            try
            {
                entry.Build?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                Lifecycle.EndBatch();
            }
            Raise(sceneLoaded, scene, mode);
        }

        static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate h in handlers.GetInvocationList())
            {
                try
                {
                    h.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ResetAll()
        {
            s_Table.Clear();
            s_Loaded.Clear();
            s_Active = default;
            s_PendingName = null;
        }
    }
}
