/*
 * Keeps an entity's health on the server and mirrors the value and a dead flag to clients through
 * network variables. Damage enters through TakeDamage, which lowers health, adds to per-instigator
 * totals and broadcasts the hit. At zero it sets the dead flag and raises the static ServerKilled
 * event with the assisting attackers. Update regenerates health once enough time has passed since
 * the last hit, and Revive resets health, the dead flag and the totals.
 */
using System.Collections.Generic;
using Nightfall.Game;
using Nightfall.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Combat
{
    /// <summary>Server-authoritative health component.</summary>
    public partial class Health : NetworkBehaviour, IDamageable
    {
        public static event System.Action<Health, DamageInfo, List<GameObject>> ServerKilled;

        /// <summary>
        /// Clears the static event's subscribers at subsystem registration, so handlers from an
        /// earlier play session are not kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => ServerKilled = null;

        [SerializeField] private float maxHealth = 100f;
        [SerializeField] private bool regenerate = true;
        [SerializeField] private float regenDelay = 4f;
        [SerializeField] private float regenPerSecond = 40f;

        private readonly NetworkVariable<float> _current = new(100f);
        private readonly NetworkVariable<bool> _dead = new(false);
        private float _lastDamageTime = float.NegativeInfinity;
        /// <summary>
        /// Damage dealt by each other GameObject since the last death or revive, used only to
        /// choose assists.
        /// </summary>
        private readonly Dictionary<GameObject, float> _damageBy = new();
        private PlayerLoadout _loadout;
        private bool _loadoutSearched;

        public float Current => _current.Value;
        public float Max => maxHealth;
        public float Normalized => maxHealth > 0f ? _current.Value / maxHealth : 0f;
        public bool IsDead => _dead.Value;

        public event System.Action<DamageInfo> Damaged;
        public event System.Action<DamageInfo> Died;
        public event System.Action Revived;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                _current.Value = maxHealth;
                _dead.Value = false;
            }
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned) return;
            // The Tough perk replaces the configured delay with a fixed 2.5 seconds. With 40 per
            // second and a 0.02 second frame, health rises by 0.8 per frame and is clamped at
            // maxHealth.
            float delay = HasPerk(PerkEffect.Tough) ? 2.5f : regenDelay;
            if (regenerate && !_dead.Value && _current.Value < maxHealth && Time.time - _lastDamageTime >= delay)
                _current.Value = Mathf.Min(maxHealth, _current.Value + regenPerSecond * Time.deltaTime);
        }

        public void TakeDamage(DamageInfo info)
        {
            if (!IsServer || !IsSpawned || _dead.Value || info.Amount <= 0f) return;
            // BlastShield scales explosive damage to 55%, so 40 becomes 22. This runs before
            // subtraction, so the tallies and RPCs all use the reduced amount.
            if (HasPerk(PerkEffect.BlastShield) && Networking.KillAwards.IsExplosive(info.Source))
                info.Amount *= 0.55f;
            _current.Value = Mathf.Max(0f, _current.Value - info.Amount);
            _lastDamageTime = Time.time;
            // Self-inflicted or unattributed damage counts toward death but not toward assists.
            if (info.Instigator != null && info.Instigator != gameObject)
            {
                _damageBy.TryGetValue(info.Instigator, out float v);
                _damageBy[info.Instigator] = v + info.Amount;
            }

            var instigatorRef = ToReference(info.Instigator);
            var srcRef = new FixedString64Bytes(info.Source ?? string.Empty);
            DamagedRpc(info.Amount, info.Point, info.Direction, info.Zone, instigatorRef, srcRef);
            if (_current.Value <= 0f)
            {
                _dead.Value = true;
                DiedRpc(info.Amount, info.Point, info.Direction, info.Zone, instigatorRef, srcRef);
                var assists = new List<GameObject>();
                foreach (var kv in _damageBy)
                    if (kv.Key != null && kv.Key != info.Instigator && kv.Value >= 20f) assists.Add(kv.Key);
                // Cleared before the event fires, so the next life starts with no carried-over
                // assist credit.
                _damageBy.Clear();
                ServerKilled?.Invoke(this, info, assists);
            }
        }

        /// <summary>True when THIS player holds the perk.</summary>
        private bool HasPerk(PerkEffect effect)
        {
            // The lookup runs only once. A missing loadout is cached as null, so a loadout added
            // later is never seen.
            if (!_loadoutSearched) { _loadout = GetComponent<PlayerLoadout>(); _loadoutSearched = true; }
            return _loadout != null && _loadout.IsSpawned && Perks.Has(_loadout.Perks.Value, effect);
        }

        public void ServerHealFull()
        {
            // Does nothing for a dead entity. Bringing it back needs Revive, which also clears the
            // dead flag.
            if (!IsServer || !IsSpawned || _dead.Value) return;
            _current.Value = maxHealth;
        }

        /// <summary>Server-only: full restore + net "alive" flag so the entity accepts damage again.</summary>
        public void Revive()
        {
            if (!IsServer || !IsSpawned) return;
            _current.Value = maxHealth;
            _dead.Value = false;
            // Negative infinity means the regen delay is already met, so regeneration is not held
            // back by damage from the previous life.
            _lastDamageTime = float.NegativeInfinity;
            _damageBy.Clear();
            RevivedRpc();
        }

        [Rpc(SendTo.Everyone)]
        private void RevivedRpc() => Revived?.Invoke();

        private static NetworkObjectReference ToReference(GameObject go)
        {
            // A non-networked or unspawned instigator yields a default reference, which Build
            // turns back into a null Instigator.
            if (go != null && go.TryGetComponent(out NetworkObject no) && no.IsSpawned)
                return new NetworkObjectReference(no);
            return default;
        }

        /// <summary>
        /// Reverses the packing done in TakeDamage, turning RPC arguments back into a DamageInfo.
        /// </summary>
        private static DamageInfo Build(float amount, Vector3 point, Vector3 direction, HitZone zone,
                                        NetworkObjectReference instigator, FixedString64Bytes source)
        {
            instigator.TryGet(out NetworkObject no);
            return new DamageInfo
            {
                Amount = amount,
                Point = point,
                Direction = direction,
                Zone = zone,
                Instigator = no != null ? no.gameObject : null,
                Source = source.ToString()
            };
        }
    }
}
