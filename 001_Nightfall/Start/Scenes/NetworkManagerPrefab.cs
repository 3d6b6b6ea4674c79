using System;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The NetworkManager prefab that NetworkBootstrap instantiates: NetworkManager with
    /// UnityTransport as its transport and the player prefab.
    /// </summary>
    public static class NetworkManagerPrefab
    {
        /// <summary>
        /// Supplies the player prefab; set by the player prefab's builder (e.g. from a module
        /// initializer of this assembly) before the first scene loads. Null leaves the slot empty.
        /// </summary>
        public static Func<GameObject> PlayerPrefab { get; set; }

        static GameObject _prefab;

        public static GameObject Get()
        {
            if (_prefab != null) return _prefab;
            _prefab = EngineLoop.CreatePrefab("NetworkManager", typeof(NetworkManager), typeof(UnityTransport));
            NetworkManager net = _prefab.GetComponent<NetworkManager>();
            net.NetworkConfig.NetworkTransport = _prefab.GetComponent<UnityTransport>();
            net.NetworkConfig.PlayerPrefab = PlayerPrefab?.Invoke();
            return _prefab;
        }
    }
}
