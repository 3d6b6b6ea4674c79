namespace Nightfall.Equipment
{
    /// <summary>
    /// Field gadget table: display name, cooldown and the player level that unlocks each. The
    /// heartbeat sensor has no cooldown; it runs on its own charge in PlayerLoadout.
    /// </summary>
    public static class FieldGadgets
    {
        public static string Name(FieldGadget gadget) => gadget switch
        {
            FieldGadget.HeartbeatSensor => "Herzschlagsensor",
            FieldGadget.AmmoBox => "Munitionskiste",
            FieldGadget.Stim => "Stim",
            _ => "Keine"
        };

        /// <summary>Seconds until the gadget can be used again; 0 for the charge-driven sensor.</summary>
        public static float Cooldown(FieldGadget gadget) => gadget switch
        {
            FieldGadget.AmmoBox => 60f,
            FieldGadget.Stim => 30f,
            _ => 0f
        };

        /// <summary>True for every defined gadget value, None (no gadget) included.</summary>
        public static bool IsValid(byte value) => value <= (byte)FieldGadget.Stim;

        public static int Level(FieldGadget gadget) => gadget switch
        {
            FieldGadget.AmmoBox => 6,
            FieldGadget.Stim => 12,
            _ => 1
        };
    }
}
