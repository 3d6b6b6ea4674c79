using Nightfall.Combat;
using Nightfall.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Networking
{
    public partial class PlayerNetwork
    {
        /// <summary>Eye height above the avatar's origin that a reported shot starts from.</summary>
        const float EyeHeight = 1.62f;

        /// <summary>
        /// Server side of one reported shot or pellet: checks the report, spends the round on the
        /// first pellet, validates a hit against the target's (rewound) hitboxes and applies the
        /// damage the server itself works out.
        /// </summary>
        [Rpc(SendTo.Server)]
        void ShotServerRpc(int weaponId, int pellet, Vector3 origin, Vector3 end, Vector3 normal, bool hitSurface,
            bool hasTarget, NetworkObjectReference targetRef, HitZone zone, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId || _health.IsDead) return;
            if (!Finite(origin) || !Finite(end) || !Finite(normal)) return;
            if (Vector3.Distance(origin, transform.position + Vector3.up * EyeHeight) > OriginTolerance) return;

            WeaponData data = _loadout != null ? _loadout.Current : _weapon != null ? _weapon.Data : null;
            if (data == null) return;
            WeaponStats stats = _loadout != null ? _loadout.CurrentStats : _weapon.Stats;
            // A little slack past the range for the hit point lying on a surface's far side.
            if (Vector3.Distance(origin, end) > stats.range + 1f) return;

            int pellets = Mathf.Max(1, stats.pellets);
            if (pellet < 0 || pellet >= pellets) return;
            if (pellet == 0)
            {
                // Spends the round; the other pellets of this shot ride on it.
                _pelletBudget = 0;
                if (Time.time - _lastServerShot < stats.FireInterval * FireRateTolerance) return;
                if (_loadout != null && !_loadout.ConsumeShot(weaponId)) return;
                _lastServerShot = Time.time;
                _pelletBudget = pellets - 1;
                _pelletTime = Time.time;
            }
            else
            {
                // Pellets arrive together with the first one, well inside one fire interval.
                if (_pelletBudget <= 0 || Time.time - _pelletTime > stats.FireInterval) return;
                _pelletBudget--;
            }

            if (hitSurface) PushPhysicsProp(origin, end);

            Health target = null;
            if (hasTarget && targetRef.TryGet(out NetworkObject targetObject))
                target = targetObject.GetComponent<Health>();
            if (target != null && target != _health && !target.IsDead
                && !KillAwards.SameTeam(this, target.GetComponent<PlayerNetwork>())
                && LagCompensation.TryValidateHit(OwnerClientId, origin, end, target, out RaycastHit hit))
            {
                // The zone comes from the hitbox the server's own ray struck.
                HitZone hitZone = hit.collider.TryGetComponent(out Hitbox box) ? box.Zone : zone;
                Vector3 direction = (end - origin).normalized;
                float damage = Weapon.ComputeDamage(stats, Vector3.Distance(origin, hit.point), hitZone);
                target.TakeDamage(new DamageInfo
                {
                    Amount = damage,
                    Point = hit.point,
                    Direction = direction,
                    Zone = hitZone,
                    Instigator = gameObject,
                    Source = data.displayName
                });
                ServerConfirmHit(hit.point, hitZone, damage, target.IsDead, targetRef);
            }

            // Every other pellet is shown to the others, as the shooter draws its own tracers.
            if (pellet % 2 == 0) ShotEffectsRpc(end, normal, hitSurface, hasTarget);
        }

        /// <summary>Owner: the server confirmed a hit, so the weapon shows the hitmarker.</summary>
        [Rpc(SendTo.Owner)]
        void HitConfirmedRpc(Vector3 point, HitZone zone, float damage, bool killed, NetworkObjectReference target)
        {
            if (!IsOwner || _weapon == null) return;
            target.TryGet(out NetworkObject targetObject);
            _weapon.ConfirmHit(new HitResult
            {
                Point = point,
                Zone = zone,
                Damage = damage,
                Killed = killed,
                Target = targetObject != null ? targetObject.gameObject : null
            });
        }

        /// <summary>Owner: a medal the server awarded for a kill or an assist.</summary>
        [Rpc(SendTo.Owner)]
        void AwardRpc(KillMedal medal, FixedString32Bytes victim)
        {
            if (!IsOwner) return;
            LocalMedal?.Invoke(medal, victim.ToString());
        }
    }
}
