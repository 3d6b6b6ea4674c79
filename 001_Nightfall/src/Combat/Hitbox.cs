/*
 * Tags a collider with a HitZone and the Health it belongs to. When no owner is assigned, Awake
 * falls back to the nearest Health up the hierarchy.
 */
using UnityEngine;

namespace Nightfall.Combat
{
    [RequireComponent(typeof(Collider))]
    public class Hitbox : MonoBehaviour
    {
        [SerializeField] private HitZone zone;
        [SerializeField] private Health owner;

        public HitZone Zone => zone;
        public Health Owner => owner;

        private void Awake()
        {
            if (owner == null) owner = GetComponentInParent<Health>();
        }

        /// <summary>
        /// Replaces both values, so calling it without a health leaves owner null.
        /// </summary>
        public void Configure(HitZone hitZone, Health health = null)
        {
            zone = hitZone;
            owner = health;
        }
    }
}
