using Unity.Netcode;
using UnityEngine.SceneManagement;

namespace Nightfall.Networking
{
    /// <summary>
    /// Wechselt beim Serverstart der Runde zuerst in den Loading-Screen und laedt
    /// danach die Karte, sobald das Laden des Loading-Screens abgeschlossen ist.
    /// Laesst sich der Loading-Screen nicht starten, wird die Karte direkt geladen.
    /// </summary>
    public static class MatchLoader
    {
        /// <summary>
        /// The map to load once the loading screen has finished. Null means nothing is queued.
        /// </summary>
        private static string _pending;

        public static bool Load(string mapScene)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.SceneManager == null) return false;

            _pending = mapScene;
            // Removed first so repeated calls never register the handler twice.
            net.SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
            net.SceneManager.OnLoadEventCompleted += OnLoadEventCompleted;

            if (net.SceneManager.LoadScene(SceneNames.Loading, LoadSceneMode.Single)
                == SceneEventProgressStatus.Started)
                return true;

            // The loading screen did not start, so the queue is dropped and the map is loaded
            // directly. The result says whether that load started.
            _pending = null;
            net.SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
            return net.SceneManager.LoadScene(mapScene, LoadSceneMode.Single)
                   == SceneEventProgressStatus.Started;
        }

        private static void OnLoadEventCompleted(string sceneName, LoadSceneMode mode,
            System.Collections.Generic.List<ulong> completed,
            System.Collections.Generic.List<ulong> timedOut)
        {
            // Runs once all clients have finished or timed out, so timed-out clients do not hold
            // back the map. Completions of other scenes, or with nothing queued, are ignored.
            if (sceneName != SceneNames.Loading || _pending == null) return;

            NetworkManager net = NetworkManager.Singleton;
            net.SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
            string map = _pending;
            // Cleared before loading so a further completion cannot load the map again.
            _pending = null;
            net.SceneManager.LoadScene(map, LoadSceneMode.Single);
        }
    }
}
