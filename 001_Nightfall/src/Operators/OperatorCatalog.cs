/*
 * Asset listing the operator definitions of the two factions. It is loaded from Resources on first
 * use and cached statically.
 */
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>Alle Operatoren je Fraktion.</summary>
    [CreateAssetMenu(menuName = "Nightfall/Operator-Katalog")]
    public class OperatorCatalog : ScriptableObject
    {
        /// <summary>
        /// Index 0 is the nightfall list and index 1 is the obsidian list, matching Faction().
        /// </summary>
        public static readonly string[] FactionNames = { "NIGHTFALL TASK FORCE", "OBSIDIAN" };

        public OperatorDefinition[] nightfall;
        public OperatorDefinition[] obsidian;

        static OperatorCatalog _instance;
        public static OperatorCatalog Load()
        {
            // A missing asset leaves the cache null, so each later call tries to load it again.
            if (_instance == null) _instance = Resources.Load<OperatorCatalog>("OperatorCatalog");
            return _instance;
        }

        /// <summary>
        /// Any faction value other than 1 selects the nightfall list.
        /// </summary>
        public OperatorDefinition[] Faction(int faction) => faction == 1 ? obsidian : nightfall;

        public OperatorDefinition Get(int faction, int index)
        {
            var list = Faction(faction);
            if (list == null || list.Length == 0) return null;
            // Out-of-range indices are clamped. For example, 7 with three entries gives entry 2,
            // and −1 gives entry 0.
            return list[Mathf.Clamp(index, 0, list.Length - 1)];
        }
    }
}
