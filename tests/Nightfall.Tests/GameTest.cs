using System;
using System.Linq;
using System.Text;
using System.Threading;
using Nightfall.Networking;
using Nightfall.Start;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests
{
    // The game as the start runs it, driven through the console front-end's commands.
    public abstract class GameTest : EngineTest
    {
        // Program.Main without the real-time loop.
        protected void StartGame()
        {
            Program.Boot();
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

        // For what the stand-ins do in real time: frames run until the condition holds.
        protected static void WaitForReal(Func<bool> done, float seconds = 10f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out:\n" + Screen());
                Thread.Sleep(10);
                EngineLoop.RunFrames(1);
            }
        }

        // A remote player of this version as the host's server sees it, put on a team by the match.
        protected static PlayerNetwork ConnectRemotePlayer()
        {
            ulong id = NetworkManager.Singleton.ConnectFakeClient(Encoding.UTF8.GetBytes(Application.version), out string reason);
            Assert.Null(reason);
            EngineLoop.RunFrames(3);
            return PlayerNetwork.All.Single(p => p.OwnerClientId == id);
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
