/*
 * Maps a team index to its display colour, rich-text hex code and faction name, where 0 and 1 are
 * the two sides and every other value falls back to grey.
 */
using UnityEngine;

namespace Nightfall.Game
{
    /// <summary>
    /// The two sides of a match: 0 Nightfall, 1 Obsidian, -1 no team.
    /// </summary>
    public static class Teams
    {
        public const int None = -1;

        static readonly Color Blue = new Color(0.35f, 0.66f, 1f);
        static readonly Color Red = new Color(1f, 0.32f, 0.27f);
        static readonly Color Grey = new Color(0.9f, 0.92f, 0.94f);

        public static Color Color(int team) => team == 0 ? Blue : team == 1 ? Red : Grey;

        public static string Hex(int team) => "#" + Color(team).ToHex();

        /// <summary>
        /// Only indexes 0 and 1 reach the faction-name lookup, so -1 or any other value gets the
        /// fixed text instead.
        /// </summary>
        public static string Name(int team) =>
            team == 0 || team == 1 ? Nightfall.Operators.OperatorCatalog.FactionNames[team] : "KEIN TEAM";
    }
}
