/*
 * Defines the fixed perk catalogue and packs a loadout of three perk ids into one uint, one byte
 * per slot, with slot 0 in the lowest byte. Sanitize checks a loadout against each perk's slot and
 * the player's level, and Apply folds the weapon-related perks into a WeaponStats value. An id of
 * 0 in a byte means an empty slot, because Get returns null for it.
 */
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Weapons;
using UnityEngine;

namespace Nightfall.Game
{
    public class PerkData
    {
        public byte Id;
        public string Name;
        public string Description;
        public int Slot;
        public PerkEffect Effect;
        public int Level;
        public Color Color;
    }

    public static class Perks
    {
        public const int SlotCount = 3;
        static readonly Color Blue = new Color(0.35f, 0.66f, 1f);
        static readonly Color Red = new Color(1f, 0.38f, 0.32f);
        static readonly Color Yellow = new Color(1f, 0.8f, 0.3f);

        /// <summary>
        /// Ids run from 1 to 9 and must fit in a byte. Each entry's Slot decides which byte it may
        /// occupy, and Level is the minimum player level needed to use it.
        /// </summary>
        public static readonly PerkData[] All =
        {
            new PerkData { Id = 1, Slot = 0, Name = "Leichtgewicht", Effect = PerkEffect.MoveSpeed, Level = 1, Color = Blue,
                Description = "Läuft 7 % schneller." },
            new PerkData { Id = 2, Slot = 0, Name = "Schnelle Hände", Effect = PerkEffect.FastReload, Level = 6, Color = Blue,
                Description = "Lädt 25 % schneller nach." },
            new PerkData { Id = 3, Slot = 0, Name = "Plünderer", Effect = PerkEffect.Scavenger, Level = 14, Color = Blue,
                Description = "50 % mehr Reservemunition." },

            new PerkData { Id = 4, Slot = 1, Name = "Sprengschutz", Effect = PerkEffect.BlastShield, Level = 1, Color = Red,
                Description = "45 % weniger Schaden durch Explosionen." },
            new PerkData { Id = 5, Slot = 1, Name = "Zäh", Effect = PerkEffect.Tough, Level = 8, Color = Red,
                Description = "Heilung beginnt nach 2,5 statt 4 Sekunden." },
            new PerkData { Id = 6, Slot = 1, Name = "Kaltblütig", Effect = PerkEffect.ColdBlooded, Level = 16, Color = Red,
                Description = "Gegner sehen keinen roten Namen über dir." },

            new PerkData { Id = 7, Slot = 2, Name = "Ruhige Hand", Effect = PerkEffect.SteadyAim, Level = 1, Color = Yellow,
                Description = "25 % weniger Streuung aus der Hüfte." },
            new PerkData { Id = 8, Slot = 2, Name = "Ausdauer", Effect = PerkEffect.Endurance, Level = 10, Color = Yellow,
                Description = "Nach dem Sprinten 35 % schneller schussbereit." },
            new PerkData { Id = 9, Slot = 2, Name = "Ninja", Effect = PerkEffect.Ninja, Level = 18, Color = Yellow,
                Description = "Deine Schritte sind kaum zu hören." },
        };

        /// <summary>
        /// Encode(1, 4, 7) gives 0x070401, which is the three level-1 perks.
        /// </summary>
        public static readonly uint Default = Encode(1, 4, 7);

        public static PerkData Get(int id)
        {
            if (id <= 0) return null;
            // This is a linear scan, so an id missing from All, such as 10, also returns null.
            foreach (var p in All) if (p.Id == id) return p;
            return null;
        }

        public static List<PerkData> ForSlot(int slot)
        {
            var list = new List<PerkData>();
            foreach (var p in All) if (p.Slot == slot) list.Add(p);
            return list;
        }

        /// <summary>
        /// Each id is masked to its low eight bits, so 257 would be stored as 1.
        /// </summary>
        public static uint Encode(int a, int b, int c) => (uint)((a & 0xFF) | ((b & 0xFF) << 8) | ((c & 0xFF) << 16));
        public static int GetId(uint perks, int slot) => (int)(perks >> (slot * 8)) & 0xFF;
        public static PerkData GetIn(uint perks, int slot) => Get(GetId(perks, slot));
        public static uint With(uint perks, int slot, int id)
        {
            int shift = slot * 8;
            // Only the target byte is cleared before writing: With(0x070401, 1, 5) gives 0x070501.
            return (perks & ~(0xFFu << shift)) | ((uint)((id & 0xFF) << shift));
        }

        public static bool Has(uint perks, PerkEffect effect)
        {
            // All three slots are checked, so an effect is found wherever it sits, even if the
            // loadout was never sanitized.
            for (int i = 0; i < SlotCount; i++)
            {
                var p = GetIn(perks, i);
                if (p != null && p.Effect == effect) return true;
            }
            return false;
        }

        /// Liefert nur Perks, die in ihrem Slot liegen und dem Spielerlevel entsprechen.
        public static uint Sanitize(uint perks, int playerLevel = int.MaxValue)
        {
            uint output = 0;
            for (int i = 0; i < SlotCount; i++)
            {
                var p = GetIn(perks, i);
                // A perk is kept only in its own slot and only up to the player's level. Encode(4,
                // 4, 7) sanitizes to 0x070400 because id 4 belongs to slot 1. At level 5, id 2 in
                // slot 0 would also be dropped.
                if (p == null || p.Slot != i || p.Level > playerLevel) continue;
                output = With(output, i, p.Id);
            }
            return output;
        }

        public static WeaponStats Apply(WeaponStats s, uint perks)
        {
            if (Has(perks, PerkEffect.MoveSpeed)) { s.moveSpeedMultiplier *= 1.07f; s.adsMoveSpeedMultiplier *= 1.07f; }
            if (Has(perks, PerkEffect.FastReload)) { s.reloadTime *= 0.75f; s.emptyReloadTime *= 0.75f; }
            // Reserve ammo is rounded to a whole number of rounds; for example, 90 becomes 135.
            if (Has(perks, PerkEffect.Scavenger)) s.reserveAmmo = Mathf.RoundToInt(s.reserveAmmo * 1.5f);
            if (Has(perks, PerkEffect.SteadyAim)) { s.hipSpread *= 0.75f; s.moveSpread *= 0.85f; }
            if (Has(perks, PerkEffect.Endurance)) s.sprintToFireTime *= 0.65f;
            return s;
        }

        public static string Names(uint perks)
        {
            var parts = new List<string>();
            for (int i = 0; i < SlotCount; i++)
            {
                var p = GetIn(perks, i);
                // Empty or unknown slots are skipped, so the separator appears only between perks
                // that are present.
                if (p != null) parts.Add(p.Name.ToUpperInvariant());
            }
            return string.Join("  ·  ", parts);
        }
    }
}
