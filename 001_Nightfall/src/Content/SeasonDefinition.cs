/*
 * Editable asset for one season: display name, subtitle, accent colour and a prefab that, per its
 * tooltip, is built behind the operator in the main menu.
 */
using UnityEngine;

namespace Nightfall.Content
{
    [CreateAssetMenu(menuName = "Nightfall/Saison", fileName = "Season")]
    public class SeasonDefinition : ScriptableObject
    {
        public string displayName = "BETA";
        public string subtitle = "SAISON 0";
        public Color accentColor = new Color(1f, 0.62f, 0.22f);

        [Tooltip("Wird im Hauptmenü hinter dem Operator aufgebaut.")]
        public GameObject menuBackground;
    }
}
