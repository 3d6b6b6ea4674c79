// Stand-in for Unity's Netcode for GameObjects API (not the engine): the network manager, in one
// process. A host runs here with its in-scene NetworkObjects spawned; a client cannot reach
// another process, so its connect fails after a moment, with no DisconnectReason.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Seconds a client tries before its connect fails.
        private const float ConnectAttemptSeconds = 1f;

        /// <summary>
        /// Carries only the payload in this stub, while Unity's request also carries
        /// ClientNetworkId, the id of the connecting client.
        /// </summary>
        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// Set by an approval callback but never read here: Unity spawns
            /// NetworkConfig.PlayerPrefab for an approved connection that asks for a player object,
            /// while this stub spawns no player object for the host or any fake client, and its
            /// response also lacks Unity's Pending, PlayerPrefabHash, Position and Rotation.
            /// </summary>
            public bool CreatePlayerObject;
            public string Reason;
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly List<ulong> _clientIds = new List<ulong>();
        private readonly Dictionary<ulong, NetworkObject> _spawned = new Dictionary<ulong, NetworkObject>();
        private ulong _nextClientId = 1;
        private float _startedAt;
        private bool _connecting;
        private float _connectFailsAt;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;
        public NetworkSceneManager SceneManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;

        // Seconds since the server started.
        public NetworkTime ServerTime => new NetworkTime(IsServer ? Time.unscaledTime - _startedAt : 0d);

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (!CanStart()) return false;
            DisconnectReason = string.Empty;

            // The host's own connection passes the approval check like any other client.
            ConnectionApprovalResponse response = Approve(NetworkConfig.ConnectionData);
            if (!response.Approved)
            {
                DisconnectReason = response.Reason ?? string.Empty;
                Debug.LogWarning("[Netcode] Host connection was not approved: " + DisconnectReason);
                return false;
            }

            IsServer = true;
            IsClient = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            _startedAt = Time.unscaledTime;
            _nextClientId = 1;
            SceneManager = new NetworkSceneManager(this);
            _clientIds.Add(ServerClientId);

            SpawnSceneObjects();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart()) return false;
            DisconnectReason = string.Empty;
            IsClient = true;
            IsListening = true;
            LocalClientId = 0;
            SceneManager = new NetworkSceneManager(this);
            _connecting = true;
            _connectFailsAt = Time.unscaledTime + ConnectAttemptSeconds;
            return true;
        }

        /// <summary>
        /// Unity only marks the shutdown and carries it out later in the frame, while this stub
        /// shuts down at once, so ShutdownInProgress is true only during this call, and
        /// discardMessageQueue is ignored.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            _connecting = false;
            SceneManager?.Stop();

            // Spawned objects are despawned; those the code spawned are destroyed, in-scene ones stay.
            foreach (NetworkObject obj in new List<NetworkObject>(_spawned.Values))
                if (!ReferenceEquals(obj, null)) obj.DespawnInternal(!obj.InScene);
            _spawned.Clear();
            _clientIds.Clear();

            IsServer = false;
            IsClient = false;
            IsListening = false;
            SceneManager = null;
            ShutdownInProgress = false;
        }

        private bool CanStart()
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("[Netcode] Cannot start while an instance is already running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null)
                NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            if (NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            return true;
        }

        private ConnectionApprovalResponse Approve(byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload ?? new byte[0] }, response);
            }
            else
            {
                response.Approved = true;
            }
            return response;
        }

        private void FailConnect()
        {
            _connecting = false;
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            Shutdown();
        }

        // Spawns every live NetworkObject not yet spawned: the in-scene objects of the loaded scenes.
        internal void SpawnSceneObjects()
        {
            foreach (NetworkObject obj in FindObjectsByType<NetworkObject>(FindObjectsSortMode.InstanceID))
            {
                if (obj.IsSpawned) continue;
                obj.InScene = true;
                obj.SpawnInternal(ServerClientId, true);
            }
        }

        internal void Register(NetworkObject obj)
        {
            _spawned[obj.NetworkObjectId] = obj;
        }

        internal void Unregister(NetworkObject obj)
        {
            _spawned.Remove(obj.NetworkObjectId);
        }

        internal bool TryGetSpawned(ulong networkObjectId, out NetworkObject obj)
        {
            return _spawned.TryGetValue(networkObjectId, out obj) && obj != null;
        }

        // Test hook: a remote client with this connection payload connects to the running server.
        // Returns its client id; a rejected client is not connected and rejectReason says why.
        internal ulong ConnectFakeClient(byte[] payload, out string rejectReason)
        {
            if (!IsServer) throw new InvalidOperationException("Only a running server accepts clients.");
            ulong clientId = _nextClientId++;
            ConnectionApprovalResponse response = Approve(payload);
            rejectReason = response.Approved ? null : response.Reason ?? string.Empty;
            if (!response.Approved) return clientId;
            _clientIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
            return clientId;
        }

        internal ulong ConnectFakeClient(byte[] payload) => ConnectFakeClient(payload, out _);

        // Once a frame, before Update: a pending client connect fails, scene events advance.
        internal void Tick()
        {
            if (_connecting && Time.unscaledTime >= _connectFailsAt) FailConnect();
            SceneManager?.Tick();
        }

        internal static void ResetStatics()
        {
            Singleton = null;
            NetworkObject.ResetIds();
        }
    }
}
