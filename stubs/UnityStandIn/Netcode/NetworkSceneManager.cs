// Stand-in for Unity's Netcode for GameObjects API (not the engine): networked scene loading.
// The server's load goes through UnityEngine's SceneManager (carried out at the end of the
// frame); when the scene is in, its NetworkObjects are spawned, and at the start of the next
// frame every connected client counts as completed.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum SceneEventProgressStatus
    {
        None,
        Started,
        SceneEventInProgress,
        ServerOnlyAction,
    }

    public class NetworkSceneManager
    {
        public delegate void OnEventCompletedDelegateHandler(string sceneName, LoadSceneMode loadSceneMode,
            List<ulong> clientsCompleted, List<ulong> clientsTimedOut);

        public event OnEventCompletedDelegateHandler OnLoadEventCompleted;

        private enum Stage { Idle, Loading, Loaded }

        private readonly NetworkManager _manager;
        private Stage _stage;
        private string _sceneName;
        private LoadSceneMode _mode;

        internal NetworkSceneManager(NetworkManager manager)
        {
            _manager = manager;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!_manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (_stage != Stage.Idle) return SceneEventProgressStatus.SceneEventInProgress;
            _sceneName = sceneName;
            _mode = loadSceneMode;
            _stage = Stage.Loading;
            SceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        // Called at the start of every frame while the manager runs.
        internal void Tick()
        {
            if (_stage != Stage.Loaded) return;
            // Cleared before raising, so a handler may start the next load.
            _stage = Stage.Idle;
            var completed = new List<ulong>(_manager.ConnectedClientsIds);
            OnLoadEventCompleted?.Invoke(_sceneName, _mode, completed, new List<ulong>());
        }

        internal void Stop()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _stage = Stage.Idle;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_stage != Stage.Loading || scene.name != _sceneName) return;
            _manager.SpawnSceneObjects();
            _stage = Stage.Loaded;
        }
    }
}
