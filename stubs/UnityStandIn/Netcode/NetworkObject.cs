// Stand-in for Unity's Netcode for GameObjects API (not the engine): NetworkObject. Spawning
// registers the object with the running NetworkManager and calls OnNetworkSpawn on every
// NetworkBehaviour of its hierarchy; despawning (or destroying it) calls OnNetworkDespawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private static ulong s_nextId = 1;

        private readonly List<NetworkBehaviour> _behaviours = new List<NetworkBehaviour>();
        private bool _despawning;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        public bool IsOwner
        {
            get
            {
                NetworkManager m = Manager != null ? Manager : NetworkManager.Singleton;
                return m != null && m.IsListening && OwnerClientId == m.LocalClientId;
            }
        }

        // The manager that spawned this object.
        internal NetworkManager Manager { get; private set; }
        // Placed in a scene (spawned by the manager) rather than instantiated and spawned by code.
        internal bool InScene { get; set; }

        public void Spawn(bool destroyWithScene = false)
        {
            SpawnInternal(NetworkManager.ServerClientId, destroyWithScene);
        }

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            SpawnInternal(clientId, destroyWithScene);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            DespawnInternal(destroy);
        }

        internal void SpawnInternal(ulong owner, bool destroyWithScene)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (!manager.IsServer)
                throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned)
                throw new InvalidOperationException($"{name} is already spawned.");

            Manager = manager;
            NetworkObjectId = s_nextId++;
            OwnerClientId = owner;
            IsSpawned = true;
            manager.Register(this);

            // Objects that outlive the scene move to DontDestroyOnLoad, as Unity does with them.
            if (!destroyWithScene && !InScene && transform.parent == null)
                DontDestroyOnLoad(gameObject);

            // Behaviours below a nested NetworkObject belong to that one.
            _behaviours.Clear();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.GetComponentInParent<NetworkObject>(true) != this) continue;
                behaviour.NetworkObject = this;
                _behaviours.Add(behaviour);
            }
            foreach (NetworkBehaviour behaviour in _behaviours.ToArray())
            {
                try { behaviour.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void DespawnInternal(bool destroy)
        {
            if (!IsSpawned || _despawning) return;
            _despawning = true;
            foreach (NetworkBehaviour behaviour in _behaviours.ToArray())
            {
                try { behaviour.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            _behaviours.Clear();
            if (Manager != null) Manager.Unregister(this);
            IsSpawned = false;
            _despawning = false;
            if (destroy && this != null) Destroy(gameObject);
        }

        internal static void ResetIds() => s_nextId = 1;

        private void OnDestroy()
        {
            // A spawned object that is destroyed (by code or a scene change) despawns first.
            if (IsSpawned) DespawnInternal(false);
        }
    }
}
