/*
 * Tests the update popup against a manifest served by a small HTTP listener on a free local port.
 * The constructor starts the listener and a background thread that answers /manifest.json with the
 * current _manifest and every other path with an empty 404, counting each request. Dispose closes
 * the listener, which ends that thread. ShowPopup points UpdateService.BaseUrl at the server
 * before the any-key press and waits for popup text. The tests cover an optional update handed
 * over to the updater process, a same version that is no update, and a mandatory update that only
 * lets the player quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Increased on the server thread and read on the test thread, so it goes through
        /// Interlocked.
        /// </summary>
        private int _requests;

        public UpdatePopupTests()
        {
            _server.Prefixes.Add(_prefix);
            _server.Start();
            // Runs as a background thread so it cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends Serve through
            // its catch.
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
                    Interlocked.Increment(ref _requests);
                    // Only /manifest.json gets the manifest and 200; any other path gets an empty
                    // body and 404.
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
            // BaseUrl is set after StartGame and before the any-key press, so the check made on
            // reaching the menu asks the test server.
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
            // The notes hold a backslash followed by n, which the popup shows as a line break;
            // totalSize 5242880 is 5 × 1024 × 1024 bytes and is shown as 5 MB.
            string screen = ShowPopup("{\"version\":\"0.4\",\"notes\":\"Neue Karte\\\\nWeniger Rückstoß\",\"totalSize\":5242880}",
                "UPDATE VERFÜGBAR");
            Assert.Contains("VERSION 0.4", screen);
            Assert.Contains("Du spielst 0.3   ·   Spiel gesamt 5 MB", screen);
            Assert.Contains("Neue Karte\nWeniger Rückstoß", screen);

            Do("click SPÄTER");
            Assert.DoesNotContain("UPDATE VERFÜGBAR", Screen());
            Assert.Contains("MULTIPLAYER", Screen());
            // SPÄTER only closes the popup and does not quit.
            Assert.False(EngineLoop.QuitRequested);

            // The next start offers it again. The updater's window needs a display that outlives
            // the game: the test gives it one of its own.
            RestartGame();
            UpdateService.BaseUrl = _prefix;
            Wait(2f);
            Do("key space");
            WaitForReal(() => Screen().Contains("UPDATE VERFÜGBAR"));
            // With -displayfd 1, Xvfb prints its display number on standard output, and that
            // number with a leading colon becomes DISPLAY.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true });
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            // The directory the updater is expected to run from; it is deleted in finally.
            string temp = Path.Combine(Path.GetTempPath(), "NightfallUpdater_" + Environment.ProcessId);
            try
            {
                Do("click JETZT AKTUALISIEREN");
                Assert.DoesNotContain("start process", Screen());
                Assert.True(EngineLoop.QuitRequested);
                // The updater runs from the temp copy and waits for this process to end; the test ends it.
                Process updater = Process.GetProcesses().Single(p => CommandLine(p.Id)[0] == Path.Combine(temp, "NightfallUpdater.exe"));
                Assert.Equal(new[] { "--base", _prefix, "--dir", Path.GetDirectoryName(Application.dataPath),
                    "--exe", Path.GetFileName(Environment.ProcessPath), "--pid", Environment.ProcessId.ToString() }, CommandLine(updater.Id).Skip(1));
                updater.Kill();
                updater.WaitForExit();
            }
            finally
            {
                // Xvfb is stopped and the previous DISPLAY restored even if an assertion failed.
                xvfb.Kill();
                xvfb.WaitForExit();
                Environment.SetEnvironmentVariable("DISPLAY", display);
                Directory.Delete(temp, true);
            }
        }

        private static string[] CommandLine(int pid)
        {
            // /proc/<pid>/cmdline separates arguments with NUL bytes; a process that has vanished
            // yields one empty string, so the search above passes over it.
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Split('\0'); }
            catch (IOException) { return new[] { "" }; }
        }

        [Fact]
        public void TheSameVersionWithAThirdPartIsNoUpdate()
        {
            // 0.3.0 equals the running 0.3, so even with the mandatory flag no popup appears.
            ShowPopup("{\"version\":\"0.3.0\",\"mandatory\":true}", "PRE-ALPHA 0.3");
            // Waits until the manifest has been requested, then allows half a second of real time
            // and one more second for a popup to show if it would.
            WaitForReal(() => _requests > 0);
            Thread.Sleep(500);
            Wait(1f);
            Assert.DoesNotContain("UPDATE", Screen());
        }

        [Fact]
        public void MandatoryUpdateCannotBeDismissedAndQuitsTheGame()
        {
            // minVersion 0.4 is above the running 0.3, which makes this update mandatory.
            string screen = ShowPopup("{\"version\":\"0.5\",\"minVersion\":\"0.4\"}", "PFLICHT-UPDATE");
            Assert.Contains("VERSION 0.5", screen);
            // The manifest has no notes, so a default text is shown.
            Assert.Contains("Verbesserungen und Fehlerbehebungen.", screen);
            Assert.DoesNotContain("SPÄTER", screen);

            Do("key escape");
            // Escape leaves the mandatory popup open.
            Assert.Contains("PFLICHT-UPDATE", Screen());
            Do("click SPIEL BEENDEN");
            Assert.True(EngineLoop.QuitRequested);
        }
    }
}
