/*
 * Data passed to IDamageable.TakeDamage for one hit: amount, impact point, direction, hit zone,
 * instigating object and a source label.
 */
using UnityEngine;

namespace Nightfall.Combat
{
    public struct DamageInfo
    {
        public float Amount;
        public Vector3 Point;
        public Vector3 Direction;
        public HitZone Zone;
        public GameObject Instigator;
        public string Source;
    }

    public enum HitZone
    {
        Body,
        Head,
        Limb
    }

    public interface IDamageable
    {
        void TakeDamage(DamageInfo info);
    }
}
