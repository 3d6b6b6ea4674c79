using Nightfall.Content;
using UnityEngine;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The season and map assets the menu scene refers to. Assets outlive scene loads, so each is
    /// made once (and again only after the stand-in was reset).
    /// </summary>
    public static class MenuContent
    {
        static SeasonDefinition _season;
        static MapDefinition[] _maps;

        /// <summary>Season shown in the header; no menu background prefab (no art).</summary>
        public static SeasonDefinition Season
        {
            get
            {
                if (_season == null)
                {
                    _season = ScriptableObject.CreateInstance<SeasonDefinition>();
                    _season.name = "Season0";
                }
                return _season;
            }
        }

        /// <summary>The three maps in vote order; no screenshots (no art).</summary>
        public static MapDefinition[] Maps
        {
            get
            {
                if (_maps == null || _maps[0] == null || _maps[1] == null || _maps[2] == null)
                {
                    _maps = new[]
                    {
                        Map(SceneNames.TestRange, "TESTGELÄNDE", "TEAM DEATHMATCH",
                            "Offenes Trainingsgelände mit Schießbahn, Deckung und Parkour."),
                        Map(SceneNames.Grenztal, "GRENZTAL", "TEAM DEATHMATCH · HERRSCHAFT",
                            "Verlassener Grenzposten im Tal: enge Gassen, ein Fluss und ein Wachturm in der Mitte."),
                        Map(SceneNames.Rabenfeld, "RABENFELD", "TEAM DEATHMATCH · HERRSCHAFT",
                            "Weite Felder um einen zerschossenen Gutshof, lange Sichtlinien und wenig Deckung."),
                    };
                }
                return _maps;
            }
        }

        static MapDefinition Map(string scene, string displayName, string mode, string description)
        {
            MapDefinition map = ScriptableObject.CreateInstance<MapDefinition>();
            map.name = scene;
            map.sceneName = scene;
            map.displayName = displayName;
            map.modeName = mode;
            map.description = description;
            return map;
        }
    }
}
