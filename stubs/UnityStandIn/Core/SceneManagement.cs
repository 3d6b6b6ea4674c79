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
        readonly string m_Name;

        internal Scene(string name)
        {
            m_Name = name;
        }

        public string name => m_Name;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> s_Table = new Dictionary<string, Action>();
        static Scene s_Active;
        static string s_PendingName;
        static LoadSceneMode s_PendingMode;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        // Requested now, carried out at the end of the current (or next) frame, as in Unity.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_PendingName = sceneName;
            s_PendingMode = mode;
        }

        internal static void Register(string name, Action build) => s_Table[name] = build;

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
            if (name == null || !s_Table.TryGetValue(name, out Action build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (Transform root in Lifecycle.Roots.ToArray())
                {
                    GameObject go = root.m_GameObject;
                    if (!go.m_Destroyed && !go.m_DontDestroyOnLoad && !go.m_IsPrefab) Lifecycle.DestroyNow(go);
                }
            }

            var scene = new Scene(name);
            // An additive load makes the scene active only when none was loaded yet.
            if (mode == LoadSceneMode.Single || s_Active.name == null) s_Active = scene;

            Lifecycle.BeginBatch();
            try
            {
                build?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                Lifecycle.EndBatch();
            }
            EngineHooks.Each(sceneLoaded, h => ((Action<Scene, LoadSceneMode>)h)(scene, mode));
        }

        internal static void ResetAll()
        {
            s_Table.Clear();
            s_Active = default;
            s_PendingName = null;
        }
    }
}
