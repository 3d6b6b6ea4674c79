using System;
using Nightfall.Equipment;
using Nightfall.Game;

namespace Nightfall.Weapons
{
    /// <summary>
    /// One player class as it is equipped: primary weapon with attachment kit,
    /// secondary weapon, equipment, perks and field gadget. Serialisation friendly
    /// (plain values + kit words), weapons stored as indices in the weapon catalog.
    /// </summary>
    [Serializable]
    public class ClassLoadout
    {
        public string name;

        public int primary;        // weapon catalog index
        public ulong primaryKit;   // attachment kit word (Attachments)

        /// <summary>
        /// Default secondary is catalog index 4.
        /// </summary>
        public int secondary = WeaponCatalog.PistolId;  // weapon catalog index
        public ulong secondaryKit;

        public EquipmentType lethal = EquipmentType.Frag;
        public EquipmentType tactical = EquipmentType.Smoke;

        /// <summary>Equipped perks as a bit mask (<see cref="Perks"/>).</summary>
        public uint perks = Perks.Default;

        /// <summary>Field gadget in the carry slot.</summary>
        public FieldGadget gadget = FieldGadget.HeartbeatSensor;

        public ClassLoadout Clone()
        {
            // Shallow copy is enough because every field is a value type or an immutable string.
            return (ClassLoadout)MemberwiseClone();
        }
    }
}
