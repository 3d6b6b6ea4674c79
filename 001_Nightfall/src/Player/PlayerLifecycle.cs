/*
 * Drives a networked player through death and respawn, reacting to the Died and Revived events of
 * its Health component, which it subscribes to on network spawn. On death, each instance spawns a
 * team-chosen ragdoll, hides both body roots and disables the CharacterController. The owner also
 * gives up control, and the server starts a timed routine. That routine calls ServerSpawn, which
 * resets inventories, picks a pose and asks the owner by RPC to teleport, and then revives Health.
 * OnRevived restores the bodies, refills and hands back control on the owner, and raises
 * Respawned.
 */
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Operators;
using Nightfall.Weapons;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Nightfall.Player
{
    /// <summary>
    /// Tod und Respawn. Die Synchronisation uebernimmt NetworkTransform mit dieser
    /// NetworkBehaviour im selben Objekt.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class PlayerLifecycle : NetworkBehaviour
    {
        /// <summary>
        /// The time in seconds between the server seeing a death and calling ServerSpawn and
        /// Revive.
        /// </summary>
        [SerializeField] private float respawnDelay = 5f;

        private PlayerNetwork _player;
        private CharacterController _controller;
        /// <summary>
        /// Keeps the death handling to once per life, even if OnDied runs twice, for example from
        /// OnNetworkSpawn and then from the event. OnRevived clears it.
        /// </summary>
        private bool _deathShown;
        [SerializeField] private GameObject thirdPersonBody;
        [SerializeField] private GameObject firstPersonRoot;
        [SerializeField] private OperatorRagdoll[] ragdollPrefabs;
        public event System.Action Respawned;

        // Waehlt den Punkt und die Blickrichtung fuer den naechsten Spawn. Ohne Selektor bleibt
        // man an der aktuellen Position.
        public static System.Func<PlayerLifecycle, Pose> SpawnSelector;

        private PlayerMotor _motor;
        private PlayerLook _look;

        private NetworkTransform _netTransform;
        /// <summary>
        /// Holds the handle of the pending server respawn, or null when none is pending. It lets
        /// despawn and a forced respawn cancel the timer.
        /// </summary>
        private Coroutine _respawn;
        /// <summary>
        /// Health is guaranteed by RequireComponent. The controller and NetworkTransform lookups
        /// are null-checked where they are used.
        /// </summary>
        private void Awake()
        {
            _health = GetComponent<Health>();
            _player = GetComponent<PlayerNetwork>();
            _controller = GetComponent<CharacterController>();
            _motor = GetComponent<PlayerMotor>();
            _look = GetComponent<PlayerLook>();
            _netTransform = GetComponent<NetworkTransform>();
        }
        private Health _health;

        /// <summary>
        /// A player that is already dead when it spawns on this peer replays the death with a
        /// default DamageInfo, so the ragdoll and hidden bodies match the others.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _health.Died += OnDied;
            _health.Revived += OnRevived;
            if (_health.IsDead)
                OnDied(default);
        }
        /// <summary>
        /// Stops a pending respawn so it cannot run ServerSpawn or Revive on a despawned object.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (_respawn != null)
            {
                StopCoroutine(_respawn);
                _respawn = null;
            }
            _health.Died -= OnDied;
            _health.Revived -= OnRevived;
        }
        private void OnDied(DamageInfo info)
        {
            if (_deathShown)
                return;
            _deathShown = true;
            // Ragdoll an der Todesstelle, nach Team gewaehlt.
            if (ragdollPrefabs != null && ragdollPrefabs.Length > 0 && _player != null)
            {
                // Team 1 uses prefab 1 and every other team uses prefab 0. With a single prefab,
                // Min(1, 0) gives index 0 for both teams.
                int prefab = _player.Team.Value == 1 ? 1 : 0;
                OperatorRagdoll.Spawn(ragdollPrefabs[Mathf.Min(prefab, ragdollPrefabs.Length - 1)],
                    _player.ActiveRig, info);
            }
            // Kamera und Eingabe fahren sofort runter.
            if (IsOwner)
                SetLocalControl(false);
            // Der Ragdoll ersetzt den Koerper.
            if (firstPersonRoot) firstPersonRoot.SetActive(false);
            if (thirdPersonBody) thirdPersonBody.SetActive(false);

            // The controller stays disabled until OnRevived turns it back on.
            if (_controller) _controller.enabled = false;
            // Only the server schedules a respawn. A pending one is replaced, so two timers never
            // run at once.
            if (IsServer)
            {
                if (_respawn != null)
                    StopCoroutine(_respawn);
                _respawn = StartCoroutine(ServerRespawnRoutine());
            }
        }
        private void OnRevived()
        {
            _deathShown = false;
            if (_controller)
                _controller.enabled = true;
            if (thirdPersonBody) thirdPersonBody.SetActive(true);
            // Only the owner sees its first-person root. Other peers keep it hidden.
            if (firstPersonRoot) firstPersonRoot.SetActive(IsOwner);
            if (IsOwner)
            {
                // Nach dem Respawn sind die Waffen wieder voll.
                foreach (Weapon weapon in GetComponentsInChildren<Weapon>(true))
                    weapon.Refill();

                // Alle alten Wirkungen waren mit dem Tod weg. Sonst bleibt zum Beispiel die
                // Blendung im zweiten Leben hängen.
                LocalStatusEffects.Clear();
                SetLocalControl(true);
            }
            else if (thirdPersonBody)
                thirdPersonBody.SetActive(true);
            Respawned?.Invoke();
        }
        /// <summary>
        /// The inventory reset and the teleport request are sent before Revive, so the new life
        /// starts from the spawn pose with fresh inventories.
        /// </summary>
        private System.Collections.IEnumerator ServerRespawnRoutine()
        {
            yield return new WaitForSeconds(respawnDelay);
            ServerSpawn();
            _health.Revive();
            _respawn = null;
        }

        /// <summary>Serverseitig den wartenden Spieler zurück aufs Feld setzen (Phasenwechsel).</summary>
        public void ServerSpawn()
        {
            // On clients this is a no-op.
            if (!IsServer)
                return;
            // Spielstand reset first
            GetComponent<PlayerLoadout>()?.ResetInventory();
            GetComponent<PlayerEquipment>()?.ResetInventory();
            Pose spawn = SpawnSelector != null
                ? SpawnSelector(this)
                : new Pose(transform.position, transform.rotation);
            // Only yaw is sent. The owner always starts its new life looking level, with a pitch
            // of 0.
            TeleportOwnerRpc(spawn.position, spawn.rotation.eulerAngles.y);
        }

        /// <summary>
        /// Sofortiger Respawn ohne Wartezeit; ein laufender Respawn wird abgebrochen.
        /// </summary>
        public void ServerForceRespawn()
        {
            // This cancels the timer first, so the delayed routine cannot spawn and revive a
            // second time.
            if (!IsServer)
                return;
            if (_respawn != null)
            {
                StopCoroutine(_respawn);
                _respawn = null;
            }
            ServerSpawn();
            _health.Revive();
        }

        /// <summary>
        /// The move runs on the owner, which also drives the player's motor and look.
        /// </summary>
        [Rpc(SendTo.Owner)]
        private void TeleportOwnerRpc(Vector3 position, float yaw)
        {
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            _motor.Teleport(position, rotation);
            _look.SetRotation(yaw, 0f);
            // Only a peer allowed to write the transform calls NetworkTransform.Teleport, which
            // sends the jump as a teleport instead of interpolating it.
            if (_netTransform != null && _netTransform.CanCommitToTransform)
                _netTransform.Teleport(position, rotation, transform.localScale);
        }

        /// <summary>
        /// The true argument includes inactive weapons, so a holstered weapon cannot stay enabled
        /// while dead.
        /// </summary>
        private void SetLocalControl(bool enabled)
        {
            _motor.enabled = enabled;
            _look.enabled = enabled;
            foreach (Weapon weapon in GetComponentsInChildren<Weapon>(true))
                weapon.enabled = enabled;
        }
    }
}
