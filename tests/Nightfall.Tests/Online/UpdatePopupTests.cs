using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Nightfall.Tests.Updater;
using Nightfall.Updates;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Online
{
    // The update popup against a manifest served from this machine.
    public class UpdatePopupTests : GameTest
    {
        private readonly HttpListener _server = new HttpListener();
        private readonly string _prefix = "http://127.0.0.1:" + UpdaterTests.FreePort() + "/";
        private string _manifest;

        public UpdatePopupTests()
        {
            _server.Prefixes.Add(_prefix);
            _server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            _server.Close();
            base.Dispose();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _server.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/manifest.json" ? _manifest : "");
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/manifest.json" ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        // The menu as a guest sees it with the update check pointing at the test's server.
        private string ShowPopup(string manifest, string kicker)
        {
            _manifest = manifest;
            StartGame();
            UpdateService.BaseUrl = _prefix;
            Wait(2f);
            Do("key space");
            Do("click ALS GAST SPIELEN");
            WaitForReal(() => Screen().Contains(kicker));
            return Screen();
        }

        [Fact]
        public void OptionalUpdateShowsVersionSizeNotesAndHandsOverToTheUpdater()
        {
            string screen = ShowPopup("{\"version\":\"0.4\",\"notes\":\"Neue Karte\\\\nWeniger Rückstoß\",\"totalSize\":5242880}",
                "UPDATE VERFÜGBAR");
            Assert.Contains("VERSION 0.4", screen);
            Assert.Contains("Du spielst 0.3   ·   Spiel gesamt 5 MB", screen);
            Assert.Contains("Neue Karte\nWeniger Rückstoß", screen);

            // The build lays the updater beside the game; it is copied to the temp folder and started.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Application.dataPath), "Updater", "NightfallUpdater.exe")));
            string temp = Path.Combine(Path.GetTempPath(), "NightfallUpdater_" + Process.GetCurrentProcess().Id);
            Do("click JETZT AKTUALISIEREN");
            Assert.True(File.Exists(Path.Combine(temp, "NightfallUpdater.exe")));
            Assert.True(File.Exists(Path.Combine(temp, "NightfallUpdater.exe.config")));
            // This machine cannot execute the .exe itself: the popup shows the start error.
            Assert.Contains("start process '" + Path.Combine(temp, "NightfallUpdater.exe") + "'", Screen());
            Assert.False(EngineLoop.QuitRequested);
            Directory.Delete(temp, true);

            Do("click SPÄTER");
            Assert.DoesNotContain("UPDATE VERFÜGBAR", Screen());
            Assert.Contains("MULTIPLAYER", Screen());
            Assert.False(EngineLoop.QuitRequested);
        }

        [Fact]
        public void MandatoryUpdateCannotBeDismissedAndQuitsTheGame()
        {
            string screen = ShowPopup("{\"version\":\"0.5\",\"minVersion\":\"0.4\"}", "PFLICHT-UPDATE");
            Assert.Contains("VERSION 0.5", screen);
            Assert.Contains("Verbesserungen und Fehlerbehebungen.", screen);
            Assert.DoesNotContain("SPÄTER", screen);

            Do("key escape");
            Assert.Contains("PFLICHT-UPDATE", Screen());
            Do("click SPIEL BEENDEN");
            Assert.True(EngineLoop.QuitRequested);
        }
    }
}
