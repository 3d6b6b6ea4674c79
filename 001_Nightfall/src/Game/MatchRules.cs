/*
 * Defines the replicated state of each flag and the pure rule that steps it forward from head
 * counts and elapsed time. Advance takes a state value and returns a new one, so callers must
 * store the result; it reads no other state. MatchRules also keeps the menu's chosen mode and the
 * practice flag as statics, which are reset when the runtime starts up.
 */
using Nightfall.Networking;
using UnityEngine;

namespace Nightfall.Game
{
    public struct CaptureState : Unity.Netcode.INetworkSerializable,
        System.IEquatable<CaptureState>
    {
        public int Owner;     // -1 neutral, 0 Nightfall, 1 Obsidian
        public int Attacker;  // -1 keiner
        public float Progress;
        public bool Contested;

        public static CaptureState Neutral => new CaptureState { Owner = Teams.None, Attacker = Teams.None };
        /// <summary>
        /// Field order here is the wire order, so reader and writer must go through the same
        /// sequence.
        /// </summary>
        public void NetworkSerialize<T>(Unity.Netcode.BufferSerializer<T> serializer)
            where T : Unity.Netcode.IReaderWriter
        {
            serializer.SerializeValue(ref Owner);
            serializer.SerializeValue(ref Attacker);
            serializer.SerializeValue(ref Progress);
            serializer.SerializeValue(ref Contested);
        }
        /// <summary>
        /// Every serialized field is compared exactly, so any change in progress, however small,
        /// counts as a different value.
        /// </summary>
        public bool Equals(CaptureState other) =>
            Owner == other.Owner && Attacker == other.Attacker
            && Progress == other.Progress && Contested == other.Contested;
    }

    public static class MatchRules
    {
        /// Auswahl aus dem Hauptmenü für den nächsten Standalone-Spielabschnitt.
        public static GameMode SelectedMode;
        /// Einzelabschnitt gegen Bots statt eines menschlichen Gegners.
        public static bool Practice;

        public static string Name(GameMode mode) =>
            mode == GameMode.Domination ? "HERRSCHAFT" : "TEAM DEATHMATCH";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            SelectedMode = GameMode.TeamDeathmatch;
            Practice = false;
        }

        /// Deterministischer Fortschritt: eine Eroberungsstufe dauert sechs Sekunden,
        /// unbesetzte Fahnen fallen zurück, gemischt besetzte sind blockiert.
        public static CaptureState Advance(CaptureState state,
            int nightfall, int obsidian, float delta)
        {
            // When both teams are present, progress freezes and only the contested flag changes.
            state.Contested = nightfall > 0 && obsidian > 0;
            if (state.Contested) return state;
            int presence = nightfall > 0 ? 0 : obsidian > 0 ? 1 : Teams.None;
            // With nobody present, or only the owner, progress drains at the capture rate. At 0.5
            // with a delta of 1, it falls to about 0.33.
            if (presence == Teams.None || presence == state.Owner)
            {
                state.Progress = Mathf.Max(0f, state.Progress - delta / 6f);
                if (state.Progress == 0f) state.Attacker = Teams.None;
                return state;
            }
            // When a different team takes over, the bar restarts from zero.
            if (state.Attacker != presence) { state.Attacker = presence; state.Progress = 0f; }
            state.Progress = Mathf.Min(1f, state.Progress + delta / 6f);
            if (state.Progress >= 1f)
            {
                // Full progress neutralises an enemy flag and claims a neutral one, so turning an
                // enemy flag takes two six-second stages.
                state.Owner = state.Owner == Teams.None ? presence : Teams.None;
                state.Progress = 0f;
                state.Attacker = Teams.None;
            }
            return state;
        }
    }
}
