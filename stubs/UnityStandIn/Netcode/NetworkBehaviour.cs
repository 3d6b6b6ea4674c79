// Stand-in for Unity's Netcode for GameObjects API (not the engine): the base of networked
// scripts. Its state comes from the NetworkObject above it and the running NetworkManager.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
            internal set => _networkObject = value;
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject owner = NetworkObject;
                if (owner != null && owner.Manager != null) return owner.Manager;
                return NetworkManager.Singleton;
            }
        }

        public bool IsServer => Manager(out NetworkManager m) && m.IsServer;
        public bool IsClient => Manager(out NetworkManager m) && m.IsClient;
        public bool IsHost => Manager(out NetworkManager m) && m.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        // Declared virtual as in Unity, so scripts override it and call base; the player loop
        // calls it as the OnDestroy message. The NetworkObject despawns itself on destroy.
        public virtual void OnDestroy() { }

        private bool Manager(out NetworkManager manager)
        {
            manager = NetworkManager;
            return manager != null;
        }
    }
}
