using Nightfall.Start.Scenes;
using Nightfall.UI;
using UnityEngine;

namespace Nightfall.Start
{
    /// <summary>
    /// Plays Unity's part and no more: the project's version, the scenes of the build, the
    /// RuntimeInitializeOnLoad hooks and the first scene, then the player loop in real time with
    /// the console as screen, keyboard and mouse until Application.Quit.
    /// </summary>
    public static class Program
    {
        /// <summary>The project's version setting (Application.version).</summary>
        public const string Version = "0.3";

        public static int Main()
        {
            Boot();
            var console = new ConsoleFrontEnd(System.Console.In, System.Console.Out);
            EngineLoop.RunRealtime(console.PerFrame);
            return 0;
        }

        /// <summary>The version, the scene table, the hooks and the first scene.</summary>
        public static void Boot()
        {
            EngineLoop.Version = Version;
            SceneTable.RegisterAll();
            EngineLoop.Boot(SceneNames.MainMenu, typeof(MainMenuController).Assembly);
        }
    }
}
