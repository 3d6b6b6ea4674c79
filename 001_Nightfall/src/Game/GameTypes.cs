/*
 * Shared game enums and the kill-feed record: the two match modes, match states and perk effects,
 * plus KillEvent, which names killer and victim with their teams, the weapon and whether the kill
 * was a headshot.
 */
namespace Nightfall.Game
{
    public enum GameMode : byte
    {
        TeamDeathmatch,
        Domination
    }

    public struct KillEvent
    {
        public string Killer;
        public int KillerTeam;
        public string Victim;
        public int VictimTeam;
        public string Weapon;
        public bool Headshot;
    }

    public enum MatchState : byte
    {
        Playing,
        Ended,
        Warmup
    }

    public enum PerkEffect
    {
        MoveSpeed,
        FastReload,
        Scavenger,
        BlastShield,
        Tough,
        ColdBlooded,
        Ninja,
        SteadyAim,
        Endurance
    }
}
