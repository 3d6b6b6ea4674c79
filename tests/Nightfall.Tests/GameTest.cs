using Nightfall.Start;
using Nightfall.Start.Scenes;
using Nightfall.UI;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests
{
    // The game as the start runs it, driven through the console front-end's commands.
    public abstract class GameTest : EngineTest
    {
        // Program.Main without the real-time loop: version, scene table, hooks, first scene.
        protected void StartGame()
        {
            EngineLoop.Version = Program.Version;
            SceneTable.RegisterAll();
            EngineLoop.Boot(SceneNames.MainMenu, typeof(MainMenuController).Assembly);
            EngineLoop.RunFrames(2);
        }

        // The start again in the same data folder, as after quitting the program.
        protected void RestartGame()
        {
            EngineLoop.Reset();
            EngineLoop.PersistentDataPath = DataDir;
            StartGame();
        }

        // The next start to the resumed session's main menu, its message of the day closed.
        protected void RestartToMenu()
        {
            RestartGame();
            Wait(1f);
            Do("key space");
            WaitFor("PRE-ALPHA 0.3");
            Do("click close");
        }

        // One console command, then a few frames for the game to react; fails on an error answer.
        protected static string Do(string command)
        {
            string answer = ConsoleFrontEnd.Execute(command);
            Assert.False(answer.StartsWith("error"), command + " -> " + answer);
            EngineLoop.RunFrames(3);
            return answer;
        }

        protected static void Wait(float seconds) => EngineLoop.RunFor(seconds);

        protected static string Screen() => UnityEngine.UI.UiDriver.Screen();

        // Lets the game run until the screen shows the text (at most the given seconds).
        protected static string WaitFor(string text, float seconds = 10f)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (Screen().Contains(text)) return Screen();
                EngineLoop.RunFor(0.1f);
            }
            Assert.Fail("screen never showed '" + text + "':\n" + Screen());
            return null;
        }

        // Start screen, any key, then a guest sign-in: the main menu as a new player sees it.
        protected void StartAsGuest()
        {
            StartGame();
            Wait(2f);
            Do("key space");
            Do("click ALS GAST SPIELEN");
            WaitFor("PRE-ALPHA 0.3");
            if (Screen().Contains("NACHRICHT DES TAGES")) Do("click close");
        }
    }
}
