/*
 * Keeps the scene camera active only while no local player exists. Static events switch it off
 * when the local player spawns and back on when it despawns, and OnDestroy unsubscribes from them
 * again.
 */
using Nightfall.Networking;
using UnityEngine;

namespace Nightfall.Game
{
    /// Schaltet die Szenenkamera ab, sobald der lokale Spieler seine eigene Kamera trägt.
    public class SceneCamera : MonoBehaviour
    {
        void Awake()
        {
            PlayerNetwork.LocalSpawned += OnLocalSpawned;
            PlayerNetwork.LocalDespawned += OnLocalDespawned;
            if (PlayerNetwork.Local != null) gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            PlayerNetwork.LocalSpawned -= OnLocalSpawned;
            PlayerNetwork.LocalDespawned -= OnLocalDespawned;
        }

        void OnLocalSpawned(PlayerNetwork p) => gameObject.SetActive(false);

        void OnLocalDespawned(PlayerNetwork p)
        {
            // Unity's null check guards against this object having already been destroyed.
            if (this != null) gameObject.SetActive(true);
        }
    }
}
