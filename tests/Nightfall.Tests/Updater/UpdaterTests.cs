/*
 * Tests the standalone updater end to end by launching its executable against a throwaway tree
 * with a server folder, a game folder and a temp folder. Each test writes server files with
 * WriteServerFile, which records their checksum and size, and WriteManifest turns those records
 * into manifest.json, optionally altering the first entry. Run starts the process, under xvfb-run
 * for window mode, and returns its exit code, after which the tests inspect the game folder,
 * installed.json and the log. Window mode fetches over HTTP from a local HttpListener served on a
 * background thread, while silent mode reads the manifest from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Nightfall.Tests.Updater
{
    // Runs the updater laid out beside the game as the game does: directly (here the build's native bundle), xvfb-run for the window.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so tests do not share files; the "N" format gives 32 hex
        /// digits without dashes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nf-upd-" + Guid.NewGuid().ToString("N"));
        private string Server => Path.Combine(_root, "server");
        private string Game => Path.Combine(_root, "game");
        private string Temp => Path.Combine(_root, "tmp");

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(Server, "files"));
            Directory.CreateDirectory(Game);
            Directory.CreateDirectory(Temp);
        }

        public void Dispose()
        {
            // Cleanup is best effort: a failed delete is ignored so it cannot replace the test's
            // own result with an exception.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        [Fact]
        public void WindowModeDownloadsChangedAndMissingFilesOverHttp()
        {
            WriteServerFile("Nightfall.exe", "new game");
            WriteServerFile("Data/level.txt", "level 2");
            WriteServerFile("same.txt", "unchanged");
            // Only same.txt matches its local copy, so the updater is expected to skip it, replace
            // Nightfall.exe and create Data/level.txt.
            WriteManifest("0.4", null);
            File.WriteAllText(Path.Combine(Game, "Nightfall.exe"), "old game");
            File.WriteAllText(Path.Combine(Game, "same.txt"), "unchanged");

            int port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                var served = new List<string>();
                var thread = new Thread(() => Serve(listener, served)) { IsBackground = true };
                thread.Start();

                int code = Run(true, "--base", "http://127.0.0.1:" + port, "--dir", Game, "--nolaunch");

                Assert.Equal(0, code);
                // Serve adds to this list from its own thread, so reads take the same lock.
                lock (served)
                {
                    Assert.Contains("/files/Nightfall.exe", served);
                    Assert.DoesNotContain("/files/same.txt", served);
                }
            }
            Assert.Equal("new game", File.ReadAllText(Path.Combine(Game, "Nightfall.exe")));
            Assert.Equal("level 2", File.ReadAllText(Path.Combine(Game, "Data", "level.txt")));
            string installed = File.ReadAllText(Path.Combine(Game, "installed.json"));
            Assert.Contains("\"version\":\"0.4\"", installed);
            Assert.Contains("Data/level.txt", installed);
        }

        [Fact]
        public void SilentModeInstallsFromLocalManifestAndRemovesObsoleteFiles()
        {
            WriteServerFile("Nightfall.exe", "game 0.5");
            WriteManifest("0.5", null);
            File.WriteAllText(Path.Combine(Game, "old.dll"), "left over");
            File.WriteAllText(Path.Combine(Game, "mine.txt"), "not installed by the updater");
            // Listing old.dll as previously installed makes it obsolete for 0.5, while mine.txt is
            // absent from the list, so only old.dll is expected to go.
            File.WriteAllText(Path.Combine(Game, "installed.json"), "{\"version\":\"0.4\",\"files\":[\"Nightfall.exe\",\"old.dll\"]}");

            int code = Run(false, "--silent", "--base", Path.Combine(Server, "manifest.json"), "--dir", Game, "--nolaunch");

            Assert.Equal(0, code);
            Assert.Equal("game 0.5", File.ReadAllText(Path.Combine(Game, "Nightfall.exe")));
            Assert.False(File.Exists(Path.Combine(Game, "old.dll")));
            Assert.True(File.Exists(Path.Combine(Game, "mine.txt")));
        }

        [Fact]
        public void WrongChecksumOrSizeFailsAndReplacesNothing()
        {
            WriteServerFile("Nightfall.exe", "tampered");
            // Only the first entry, Nightfall.exe, gets its checksum overwritten while its size
            // stays correct, so the failure has to come from the hash check.
            WriteManifest("0.5", e => e.Sha = new string('0', 64));
            File.WriteAllText(Path.Combine(Game, "Nightfall.exe"), "old game");

            int code = Run(false, "--silent", "--base", Path.Combine(Server, "manifest.json"), "--dir", Game, "--nolaunch");

            Assert.Equal(1, code);
            Assert.Equal("old game", File.ReadAllText(Path.Combine(Game, "Nightfall.exe")));
            Assert.Contains("Prüfsumme stimmt nicht: Nightfall.exe", Log());

            // WriteManifest copies from the unchanged records, so this manifest has the true
            // checksum again and only the size is off: "tampered" is 8 bytes, listed as 11.
            WriteManifest("0.5", e => e.Size += 3);
            Assert.Equal(1, Run(false, "--silent", "--base", Path.Combine(Server, "manifest.json"), "--dir", Game, "--nolaunch"));
            Assert.Equal("old game", File.ReadAllText(Path.Combine(Game, "Nightfall.exe")));
            Assert.Contains("Größe stimmt nicht: Nightfall.exe", Log());
        }

        [Fact]
        public void PathLeavingTheFolderIsRefused()
        {
            WriteServerFile("Nightfall.exe", "x");
            WriteManifest("0.5", e => e.Path = "../x");

            int code = Run(false, "--silent", "--base", Path.Combine(Server, "manifest.json"), "--dir", Game, "--nolaunch");

            Assert.Equal(1, code);
            Assert.Contains("Ungültiger Dateipfad im Manifest: ../x", Log());
            // Game is _root/game, so "../x" would resolve to _root/x; checking there shows nothing
            // was written outside the game folder.
            Assert.False(File.Exists(Path.Combine(_root, "x")));
        }

        [Fact]
        public void WaitsForTheGameToEndBeforeInstalling()
        {
            WriteServerFile("Nightfall.exe", "game 0.5");
            WriteManifest("0.5", null);
            // A process sleeping 4 seconds plays the running game; passing its ID with --pid and
            // finding it exited once the updater returns shows the updater waited for it.
            using (var game = Process.Start("sleep", "4"))
            {
                int code = Run(false, "--silent", "--base", Path.Combine(Server, "manifest.json"), "--dir", Game, "--nolaunch", "--pid", game.Id.ToString());

                Assert.Equal(0, code);
                Assert.True(game.HasExited);
            }
        }

        // ------------------------------------------------------------------ helpers --

        private class Entry
        {
            public string Path;
            public string Sha;
            public long Size;
        }

        /// <summary>
        /// Every file written to the server, in write order; the first one is the entry that
        /// WriteManifest's change callback edits.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();

        private void WriteServerFile(string relative, string content)
        {
            string path = Path.Combine(Server, "files", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            File.WriteAllBytes(path, bytes);
            // The checksum is the lowercase hex SHA-256 of the UTF-8 bytes and Size is their
            // count, e.g. "game 0.5" gives 8.
            _entries.Add(new Entry { Path = relative, Sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), Size = bytes.Length });
        }

        private void WriteManifest(string version, Action<Entry> change)
        {
            // Copies the records so a change affects this manifest only and later calls start
            // again from the true values.
            var files = _entries.Select(e => new Entry { Path = e.Path, Sha = e.Sha, Size = e.Size }).ToList();
            if (change != null) change(files[0]);
            // The JSON is built by concatenation without escaping, so paths and versions must not
            // contain quotes or backslashes.
            string list = string.Join(",", files.Select(e => "{\"path\":\"" + e.Path + "\",\"sha256\":\"" + e.Sha + "\",\"size\":" + e.Size + "}"));
            File.WriteAllText(Path.Combine(Server, "manifest.json"), "{\"version\":\"" + version + "\",\"files\":[" + list + "]}");
        }

        private string Log()
        {
            // Run sets TMPDIR to Temp, which is where this looks for the updater's log; a missing
            // log reads as an empty string.
            string path = Path.Combine(Temp, "nightfall_updater.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private void Serve(HttpListener listener, List<string> served)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped or disposed, which ends this
                // background loop.
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                lock (served) served.Add(Uri.UnescapeDataString(path));
                // A request for /files/Data/level.txt maps to server/files/Data/level.txt; any
                // path without a matching file gets a 404.
                string local = Path.Combine(Server, Uri.UnescapeDataString(path).TrimStart('/'));
                if (File.Exists(local))
                {
                    byte[] bytes = File.ReadAllBytes(local);
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // test's HttpListener can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private int Run(bool window, params string[] args)
        {
            var psi = new ProcessStartInfo(window ? "xvfb-run" : UpdaterExe()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // "-a" makes xvfb-run choose a free display number, giving the updater's window an X
            // server to open on.
            if (window) { psi.ArgumentList.Add("-a"); psi.ArgumentList.Add(UpdaterExe()); }
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["TMPDIR"] = Temp;
            using (var p = Process.Start(psi))
            {
                // Both pipes are drained in the background so the updater cannot block on full
                // output buffers; the text itself is discarded.
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // After 90 seconds the updater and its child processes are killed and the test
                // fails with a timeout.
                if (!p.WaitForExit(90000)) { p.Kill(true); throw new TimeoutException("updater did not finish"); }
                return p.ExitCode;
            }
        }

        // The build lays the updater out beside the game, in "Updater" (where the game looks for it).
        internal static string UpdaterExe() => Path.Combine(AppContext.BaseDirectory, "Updater", "NightfallUpdater.exe");
    }
}
