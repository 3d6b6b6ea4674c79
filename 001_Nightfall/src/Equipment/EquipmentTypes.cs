/*
 * Describes thrown and placed equipment. EquipmentInfo holds per-item data such as slot, count,
 * fuse, stickiness and blast radii. The byte-backed enums name the lethal and tactical slots, the
 * equipment types and the field gadgets. Progression treats EquipmentType.None as needing no
 * unlock.
 */
namespace Nightfall.Equipment
{
    public struct EquipmentInfo
    {
        public EquipmentType Type;
        public string Name;
        public string ShortName;
        public EquipmentSlot Slot;
        public int Count;
        public bool Placed;
        public float ThrowSpeed;
        public float Fuse;
        public bool Cookable;
        public bool Sticky;
        public float Radius;
        public float MaxDamage;
        public float FullDamageRadius;
        public float EffectDuration;
    }

    public enum EquipmentSlot : byte
    {
        Lethal,
        Tactical
    }

    public enum EquipmentType : byte
    {
        None,
        Frag,
        Semtex,
        ThrowingKnife,
        Claymore,
        Smoke,
        Flash,
        Stun
    }

    public enum FieldGadget : byte
    {
        None,
        HeartbeatSensor,
        AmmoBox,
        Stim
    }
}
