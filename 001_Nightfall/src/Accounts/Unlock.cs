/*
 * Describes one item that becomes available at a given level, optionally tied to a weapon id or an
 * equipment type, along with a German label for its kind.
 */
using Nightfall.Equipment;
using Nightfall.Weapons;
using UnityEngine;

namespace Nightfall.Accounts
{
    public readonly struct Unlock
    {
        public readonly int Level;
        public readonly UnlockKind Kind;
        public readonly int WeaponId;
        public readonly EquipmentType Equipment;
        public readonly string Name;
        public readonly bool Upcoming;

        /// <summary>
        /// weaponId defaults to -1 and equipment to None for unlocks that are tied to neither a
        /// weapon nor an equipment item.
        /// </summary>
        public Unlock(int level, UnlockKind kind, string name, int weaponId = -1,
            EquipmentType equipment = EquipmentType.None, bool upcoming = false)
        {
            Level = level;
            Kind = kind;
            Name = name;
            WeaponId = weaponId;
            Equipment = equipment;
            Upcoming = upcoming;
        }

        /// <summary>
        /// Any kind not listed above falls through to the prestige label.
        /// </summary>
        public string KindName => Kind switch
        {
            UnlockKind.Weapon => "WAFFE",
            UnlockKind.Lethal => "LETAL",
            UnlockKind.Tactical => "TAKTISCH",
            UnlockKind.Melee => "NAHKAMPF",
            UnlockKind.Perk => "PERK",
            UnlockKind.Streak => "SERIE",
            UnlockKind.FieldUpgrade => "FELDAUSRÜSTUNG",
            UnlockKind.Cosmetic => "OPERATOR",
            UnlockKind.ClassSlot => "KLASSE",
            _ => "PRESTIGE",
        };
    }
}
