// Stand-in for Unity's Netcode for GameObjects API (not the engine): a reference to a spawned
// NetworkObject by its id; the default value points at no object.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkObjectReference : INetworkSerializable, IEquatable<NetworkObjectReference>
    {
        private ulong _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned)
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        /// <summary>
        /// A GameObject without a NetworkObject reaches the other constructor as null and throws
        /// ArgumentNullException here, while Unity throws ArgumentException for a missing
        /// NetworkObject component.
        /// </summary>
        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null)
        {
        }

        public ulong NetworkObjectId => _networkObjectId;

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            NetworkManager manager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return manager != null && manager.TryGetSpawned(_networkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref _networkObjectId);
        }

        public bool Equals(NetworkObjectReference other) => _networkObjectId == other._networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => _networkObjectId.GetHashCode();
    }
}
