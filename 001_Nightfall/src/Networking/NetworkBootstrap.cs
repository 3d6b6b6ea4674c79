using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nightfall.Networking
{
    /// <summary>
    /// Runs before other scripts' Awake so NetworkManager.Singleton exists when they look for it.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class NetworkBootstrap : MonoBehaviour
    {
        [SerializeField] private GameObject networkManagerPrefab;
        [SerializeField] private bool returnToMenuIfOffline;

        /// <summary>
        /// Message that appears on the main menu after returning
        /// (set by <see cref="ReturnToMenu"/>).
        /// </summary>
        public static string PendingMenuMessage;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => PendingMenuMessage = null;

        private void Awake()
        {
            NetworkManager existing = NetworkManager.Singleton;
            // Scenes flagged this way send the player to the menu when no session is running.
            if (returnToMenuIfOffline && (existing == null || !existing.IsListening))
            {
                SceneManager.LoadScene(SceneNames.MainMenu);
                return;
            }
            // A manager is created only if none exists. It survives scene loads so the session
            // carries across them.
            if (existing == null && networkManagerPrefab != null)
            {
                GameObject manager = Instantiate(networkManagerPrefab);
                manager.name = "NetworkManager";
                DontDestroyOnLoad(manager);
            }
            EnableVersionGate(NetworkManager.Singleton);
        }

        /// <summary>
        /// NGO does not compare the client version on its own, so players with
        /// mismatched builds could play with one another. We send the version string
        /// as connection data and reject mismatches with a clear hint.
        /// </summary>
        private static void EnableVersionGate(NetworkManager net)
        {
            // Configuration changes are skipped once the manager is already listening.
            if (net == null || net.IsListening) return;
            net.NetworkConfig.ConnectionApproval = true;
            // Every peer sends its own build version when connecting. The host compares it in
            // ApproveConnection.
            net.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(Application.version);
            net.ConnectionApprovalCallback = ApproveConnection;
        }

        private static void ApproveConnection(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            string clientVersion = request.Payload != null && request.Payload.Length > 0
                ? Encoding.UTF8.GetString(request.Payload) : "";
            // Exact string comparison, so any difference in the version string rejects the client.
            bool approved = clientVersion == Application.version;
            response.Approved = approved;
            // Approval never spawns a player object.
            response.CreatePlayerObject = false;
            // The reason reaches the rejected client and names both versions.
            if (!approved)
                response.Reason = $"Falsche Spielversion (Host {Application.version}, du {(clientVersion == "" ? "unbekannt" : clientVersion)}). Bitte aktualisieren.";
        }

        /// <summary>
        /// Returns to the main menu and leaves a message to show there.
        /// </summary>
        public static void ReturnToMenu(string message)
        {
            // Set before the scene load so the menu finds the message when it starts.
            PendingMenuMessage = message;
            SceneManager.LoadScene(SceneNames.MainMenu);
        }
    }
}
