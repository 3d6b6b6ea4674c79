using Nightfall.Start.Prefabs;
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
        static GameObject _prefab;

        public static GameObject Get()
        {
            if (_prefab != null) return _prefab;
            _prefab = EngineLoop.CreatePrefab("NetworkManager", typeof(NetworkManager), typeof(UnityTransport));
            NetworkManager net = _prefab.GetComponent<NetworkManager>();
            net.NetworkConfig.NetworkTransport = _prefab.GetComponent<UnityTransport>();
            net.NetworkConfig.PlayerPrefab = PlayerPrefab.Get();
            return _prefab;
        }
    }
}
