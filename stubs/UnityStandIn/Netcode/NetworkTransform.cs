// Stand-in for Unity's Netcode for GameObjects API (not the engine): NetworkTransform. Every
// peer shares the one Transform, so there is nothing to synchronise; the settings are kept.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes
        {
            Server,
            Owner,
        }

        public AuthorityModes AuthorityMode = AuthorityModes.Server;

        // The authority side may write the transform: the server, or the owner in owner mode.
        public bool CanCommitToTransform => AuthorityMode == AuthorityModes.Owner ? IsOwner : IsServer;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform)
                throw new InvalidOperationException("Teleporting on non-authoritative side is not allowed!");
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}
