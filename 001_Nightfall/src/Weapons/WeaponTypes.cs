/*
 * Shared weapon vocabulary: attachment looks and slots, the stats attachments can change, fire
 * modes and weapon classes. HitResult sums up the outcome of one hit. ShotReport carries one
 * traced shot to an IShotReporter: origin, end point, surface normal, whether a surface was hit,
 * any Health target with its zone, and a pellet index.
 */
using Nightfall.Combat;
using UnityEngine;

namespace Nightfall.Weapons
{
    public enum AttachmentLook
    {
        None,
        RedDot,
        Holo,
        Prism,
        Scope,
        Suppressor,
        Compensator,
        Brake,
        Choke,
        VerticalGrip,
        AngledGrip,
        Bipod,
        Laser,
        ExtendedMag,
        FastMag,
        Drum,
        LightStock,
        HeavyStock,
        NoStock,
        LongBarrel,
        ShortBarrel,
        HeavyBarrel,
        RubberGrip,
        StippledGrip
    }

    public enum AttachmentSlot
    {
        Optic,
        Muzzle,
        Underbarrel,
        Laser,
        Magazine,
        Stock,
        Barrel,
        RearGrip
    }

    public enum AttachmentStat
    {
        Damage,
        Range,
        RecoilVertical,
        RecoilHorizontal,
        AdsTime,
        HipSpread,
        MoveSpeed,
        Magazine,
        Reload,
        SprintToFire,
        PelletSpread,
        Zoom
    }

    public enum FireMode
    {
        Auto,
        Semi,
        Burst
    }

    public struct HitResult
    {
        public Vector3 Point;
        public HitZone Zone;
        public float Damage;
        public bool Killed;
        public GameObject Target;
    }

    public interface IShotReporter
    {
        void ReportShot(ShotReport shot);
    }

    public struct ShotReport
    {
        public Vector3 Origin;
        public Vector3 End;
        public Vector3 Normal;
        public bool HitSurface;
        public Health Target;
        public HitZone Zone;
        public int Pellet;
    }

    public enum WeaponClass
    {
        AssaultRifle,
        SubmachineGun,
        LightMachineGun,
        MarksmanRifle,
        SniperRifle,
        Shotgun,
        Pistol
    }
}
