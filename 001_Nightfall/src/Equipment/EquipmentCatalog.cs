using UnityEngine;

namespace Nightfall.Equipment
{
    /// <summary>
    /// Static table of every throwable and placed item, the throw geometry shared by the owner's
    /// arc and the server, and the picks the local class wants for the next spawn.
    /// </summary>
    public static class EquipmentCatalog
    {
        /// <summary>Upward push added to every throw, so a straight-ahead throw still lobs.</summary>
        const float ThrowLift = 1.5f;

        /// <summary>Set by ClassLoadouts; sent to the server when the avatar spawns.</summary>
        public static EquipmentType PreferredLethal { get; set; } = EquipmentType.Frag;
        public static EquipmentType PreferredTactical { get; set; } = EquipmentType.Smoke;

        public static readonly EquipmentType[] Lethals =
        {
            EquipmentType.Frag, EquipmentType.Semtex, EquipmentType.ThrowingKnife, EquipmentType.Claymore
        };

        // Names as the unlock table in Progression has them: they are the damage source that
        // KillAwards and the perks match.
        static readonly EquipmentInfo[] Table =
        {
            new EquipmentInfo
            {
                Type = EquipmentType.Frag, Name = "Splittergranate", ShortName = "FRAG",
                Slot = EquipmentSlot.Lethal, Count = 2, ThrowSpeed = 16f, Fuse = 3f, Cookable = true,
                Radius = 7f, MaxDamage = 130f, FullDamageRadius = 2f
            },
            new EquipmentInfo
            {
                Type = EquipmentType.Semtex, Name = "Semtex", ShortName = "SEMTEX",
                Slot = EquipmentSlot.Lethal, Count = 1, ThrowSpeed = 16f, Fuse = 2.5f, Sticky = true,
                Radius = 6f, MaxDamage = 130f, FullDamageRadius = 2f
            },
            // A knife never explodes; its fuse is how long a missed knife lies in the world.
            new EquipmentInfo
            {
                Type = EquipmentType.ThrowingKnife, Name = "Wurfmesser", ShortName = "MESSER",
                Slot = EquipmentSlot.Lethal, Count = 2, ThrowSpeed = 30f, Fuse = 20f, Sticky = true,
                MaxDamage = 150f
            },
            // An untriggered claymore expires after its fuse.
            new EquipmentInfo
            {
                Type = EquipmentType.Claymore, Name = "Claymore", ShortName = "CLAYMORE",
                Slot = EquipmentSlot.Lethal, Count = 1, Placed = true, Fuse = 90f,
                Radius = 5f, MaxDamage = 150f, FullDamageRadius = 2f
            },
            new EquipmentInfo
            {
                Type = EquipmentType.Smoke, Name = "Rauchgranate", ShortName = "RAUCH",
                Slot = EquipmentSlot.Tactical, Count = 1, ThrowSpeed = 14f, Fuse = 1.5f,
                Radius = 5f, EffectDuration = 14f
            },
            new EquipmentInfo
            {
                Type = EquipmentType.Flash, Name = "Blendgranate", ShortName = "BLEND",
                Slot = EquipmentSlot.Tactical, Count = 2, ThrowSpeed = 15f, Fuse = 1.5f,
                Radius = 14f, EffectDuration = 4f
            },
            new EquipmentInfo
            {
                Type = EquipmentType.Stun, Name = "Betäubungsgranate", ShortName = "STUN",
                Slot = EquipmentSlot.Tactical, Count = 2, ThrowSpeed = 15f, Fuse = 1.5f,
                Radius = 8f, EffectDuration = 4f
            }
        };

        /// <summary>None and unknown values give an empty record with no count.</summary>
        public static EquipmentInfo Get(EquipmentType type)
        {
            foreach (var info in Table)
                if (info.Type == type) return info;
            return new EquipmentInfo { Type = EquipmentType.None, Name = string.Empty, ShortName = string.Empty };
        }

        public static bool IsAllowed(EquipmentType type, EquipmentSlot slot)
        {
            var info = Get(type);
            return info.Type != EquipmentType.None && info.Slot == slot;
        }

        /// <summary>Where a throw leaves the hand: ahead of the eye, a little right and low.</summary>
        public static Vector3 ThrowOrigin(Transform eye) => ThrowOrigin(eye.position, eye.forward);

        public static Vector3 ThrowOrigin(Vector3 eye, Vector3 forward)
        {
            forward = forward.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Straight up or down has no horizontal right; any sideways axis will do there.
            right = right.sqrMagnitude < 0.0001f ? Vector3.right : right.normalized;
            Vector3 up = Vector3.Cross(forward, right);
            return eye + forward * 0.4f + right * 0.12f - up * 0.1f;
        }

        public static Vector3 ThrowVelocity(Vector3 forward, float speed) =>
            forward.normalized * speed + Vector3.up * ThrowLift;

        /// <summary>Full damage within FullDamageRadius, falling linearly to nothing at Radius.</summary>
        public static float DamageAt(EquipmentInfo info, float distance)
        {
            if (info.Radius <= 0f || distance >= info.Radius) return 0f;
            float t = Mathf.InverseLerp(info.FullDamageRadius, info.Radius, distance);
            return Mathf.Lerp(info.MaxDamage, 0f, t);
        }
    }
}
