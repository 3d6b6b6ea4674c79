/*
 * Server-only hazard volume. On each physics step it finds the colliders overlapping its box in
 * world space and damages each distinct living Health among their parents. The damage is scaled by
 * the step length, so the total per second matches damagePerSecond. When no NetworkManager exists,
 * or this peer is not the server, it does nothing.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Combat
{
    [RequireComponent(typeof(BoxCollider))]
    public class DamageZone : MonoBehaviour
    {
        [SerializeField] private float damagePerSecond = 25f;

        private BoxCollider _box;
        /// <summary>
        /// Fixed buffer of 16 results; any further overlaps in one step are dropped by the
        /// non-allocating query.
        /// </summary>
        private readonly Collider[] _hits = new Collider[16];
        /// <summary>
        /// Cleared each step, so a Health with several colliders inside the box is damaged at most
        /// once per step.
        /// </summary>
        private readonly HashSet<Health> _damaged = new HashSet<Health>();

        private void Awake()
        {
            _box = GetComponent<BoxCollider>();
            _box.isTrigger = true;
        }

        private void FixedUpdate()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            Vector3 center = transform.TransformPoint(_box.center);
            // World size is box size times lossy scale, halved because OverlapBox takes half
            // extents: size 4 at scale 2 gives extents 4.
            Vector3 extents = Vector3.Scale(_box.size, transform.lossyScale) * 0.5f;
            // Checks all layers (~0) but ignores trigger colliders, so only solid colliders count
            // as hits.
            int n = Physics.OverlapBoxNonAlloc(center, extents, _hits, transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            _damaged.Clear();
            for (int i = 0; i < n; i++)
            {
                Health h = _hits[i].GetComponentInParent<Health>();
                if (h == null || h.IsDead || !_damaged.Add(h)) continue;
                // Amount is the per-step share: 25 × 0.02 s fixed step = 0.5 per step, which adds
                // up to 25 per second.
                h.TakeDamage(new DamageInfo
                {
                    Amount = damagePerSecond * Time.fixedDeltaTime,
                    Point = _hits[i].bounds.center,
                    Direction = Vector3.up,
                    Zone = HitZone.Body,
                    Instigator = gameObject,
                    Source = "Gefahrenzone"
                });
            }
        }
    }
}
