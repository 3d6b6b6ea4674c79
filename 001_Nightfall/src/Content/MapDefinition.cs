/*
 * Editable asset describing one map: the scene it refers to, plus a screenshot, display name, mode
 * label and description. Its defaults describe the test range.
 */
using UnityEngine;

namespace Nightfall.Content
{
    [CreateAssetMenu(menuName = "Nightfall/Karte", fileName = "Map")]
    public class MapDefinition : ScriptableObject
    {
        public Texture2D screenshot;
        public string sceneName = SceneNames.TestRange;
        public string displayName = "TESTGELÄNDE";
        public string modeName = "TEAM DEATHMATCH";
        [TextArea] public string description = "Offenes Trainingsgelände mit Schießbahn, Deckung und Parkour.";
    }
}
