/*
 * Bit flags for one kill; Progression.MedalXp combines them, and Assist overrides the rest.
 */
namespace Nightfall.Networking
{
    [System.Flags]
    public enum KillMedal : byte
    {
        None = 0,
        Kill = 1,
        Headshot = 2,
        Melee = 4,
        Explosive = 8,
        Longshot = 16,
        Assist = 32,
        Thrown = 64
    }
}
