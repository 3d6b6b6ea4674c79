/*
 * Updates a game folder from a JSON manifest that is either fetched as manifest.json under a
 * server URL or read from a local file. Main fills Options from the command line and hands them to
 * a Worker. Its Run waits for a running game process to exit, compares each listed file by size
 * and SHA-256, downloads the differing ones into a ".update" subfolder and verifies them, then
 * moves them over the installed copies. It then deletes files that a previous run recorded in
 * installed.json but are no longer listed, rewrites that record and can start the game. UpdateForm
 * runs the Worker on a background thread and marshals its callbacks to the window; with --silent,
 * Main runs it directly and returns the result as exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace NightfallUpdater
{
    /// <summary>
    /// Settings parsed in Main; Base and Dir must both be non-empty before any Worker is created.
    /// </summary>
    internal class Options
    {
        /// <summary>
        /// Either a URL prefix or the path of an existing manifest file; FetchManifest and Download
        /// both decide between the two with File.Exists.
        /// </summary>
        public string Base = "";     // Server oder Datei
        public string Dir = "";      // Zielordner
        /// <summary>
        /// Fallback program, used only when the manifest has no "exe" value.
        /// </summary>
        public string Exe = "Nightfall.exe";
        /// <summary>
        /// Zero or negative skips waiting; Main leaves it at zero when the value does not parse.
        /// </summary>
        public int Pid;              // zu wartendes Spiel
        public bool Silent;
        public bool NoLaunch;
    }

    /// <summary>
    /// One manifest file: Path uses forward slashes and is relative to Dir, Sha is lowercased hex,
    /// Size is in bytes.
    /// </summary>
    internal class Entry
    {
        public string Path;
        public string Sha;
        public long Size;
    }

    internal static class Log
    {
        /// <summary>
        /// Lives in the temp folder and is appended to across runs.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "nightfall_updater.log");
        public static void Write(string text)
        {
            // Write failures are swallowed so logging can never abort an update.
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The callbacks default to empty delegates, so Run works without a window as in silent mode;
    /// they are invoked on whatever thread calls Run.
    /// </summary>
    internal class Worker
    {
        private readonly Options _o;
        public Action<string> Status = delegate { };
        public Action<double> Progress = delegate { };
        public Action<string> Version = delegate { };
        /// <summary>
        /// Set only when Run returns false; holds the exception message, while the full exception
        /// goes to the log.
        /// </summary>
        public string Error;

        public Worker(Options o) { _o = o; }

        /// <summary>
        /// Returns false on any exception. All downloads finish and are verified before the first
        /// Replace, so a download failure leaves installed files untouched, while a failure during
        /// installing leaves the files already moved in place.
        /// </summary>
        public bool Run()
        {
            try
            {
                Log.Write("Start. Basis=" + _o.Base + " Ordner=" + _o.Dir);
                WaitForGame();

                Status("Update-Informationen laden …");
                var manifest = FetchManifest();
                // Str yields "" for a missing or null key, so an unversioned manifest still
                // proceeds and the form then shows no version.
                string version = Str(manifest, "version");
                string exe = Str(manifest, "exe");
                // A manifest "exe" must pass the same relative-path check as file entries; only
                // the command-line fallback is taken unchecked.
                if (string.IsNullOrEmpty(exe)) exe = _o.Exe;
                else if (!IsRelativeInside(exe))
                    throw new Exception("Ungültiger Programmpfad im Manifest: " + exe);
                Version(version);

                List<Entry> files = ParseFiles(manifest);
                Log.Write("Manifest: Version " + version + ", " + files.Count + " Dateien");

                // Was fehlt oder verändert ist?
                string tmp = Path.Combine(_o.Dir, ".update");
                // Kept inside Dir; if a later step throws, it stays behind and its files are
                // overwritten by File.Create on the next run.
                Directory.CreateDirectory(tmp);

                var need = new List<Entry>();
                long total = 0;
                // A file counts as current only if it exists, its length matches and its hash
                // matches; the && order means a wrong size skips the costly hash. Progress(0)
                // keeps the bar empty during checking.
                for (int i = 0; i < files.Count; i++)
                {
                    Entry f = files[i];
                    Status("Dateien prüfen …  " + (i + 1) + " / " + files.Count);
                    Progress(0);
                    string local = LocalPath(f.Path);
                    bool same = File.Exists(local)
                        && new FileInfo(local).Length == f.Size
                        && string.Equals(Sha256(local), f.Sha, StringComparison.OrdinalIgnoreCase);
                    // total sums manifest sizes of needed files, e.g. files of 3 MB and 1 MB give
                    // 4 MB.
                    if (!same) { need.Add(f); total += f.Size; }
                }

                Log.Write("Zu laden: " + need.Count + " Dateien, " + total + " Bytes");

                long done = 0;
                foreach (Entry f in need)
                {
                    Status("Lade  " + f.Path + "   (" + FormatBytes(total - done) + " übrig)");
                    string target = Path.Combine(tmp, f.Path.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Captured per file so the closure reports overall progress: with total 4 MB,
                    // the first 3 MB file done and 0.5 MB of the second read, it sends 3.5/4 =
                    // 0.875.
                    long before = done;
                    Download(f, target, delegate(long bytes)
                    {
                        // total is zero when nothing is needed or all sizes are zero; reporting 1
                        // avoids dividing by zero.
                        Progress(total > 0 ? (double)(before + bytes) / total : 1);
                    });
                    // Advances by the manifest size, which Download has already confirmed equals
                    // the bytes read.
                    done += f.Size;
                    Progress(total > 0 ? (double)done / total : 1);
                }

                Status("Dateien installieren …");
                foreach (Entry f in need)
                {
                    string tmpFile = Path.Combine(tmp, f.Path.Replace('/', '\\'));
                    string dest = LocalPath(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    Replace(tmpFile, dest);
                }

                // überflüssige alte Dateien entfernen (nur was ein früheres Update installiert hat)
                RemoveObsolete(files);

                // Stand merken
                SaveInstalled(version, files);

                // A folder that cannot be deleted is ignored; the update still counts as done.
                try { Directory.Delete(tmp, true); } catch (Exception) { }

                Progress(1);
                Status("Fertig. Spiel wird gestartet …");
                Log.Write("Fertig.");
                // Starts the manifest's program, or the --exe fallback.
                if (!_o.NoLaunch) Launch(exe);
                return true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                Log.Write("FEHLER: " + e);
                return false;
            }
        }

        /// <summary>
        /// Polls every 200 ms for at most 30 s; if the process is already gone, GetProcessById
        /// throws and the wait is skipped. The final 400 ms pause runs in every case with a
        /// positive Pid.
        /// </summary>
        private void WaitForGame()
        {
            if (_o.Pid <= 0) return;
            Status("Warte auf das Beenden des Spiels …");
            try
            {
                var p = Process.GetProcessById(_o.Pid);
                var until = DateTime.UtcNow.AddSeconds(30);  // hat sich nach 30 s immer noch nichts getan, warten wir nicht ewig
                while (!p.HasExited && DateTime.UtcNow < until) { Thread.Sleep(200); p.Refresh(); }
            }
            catch (Exception) { }
            Thread.Sleep(400);                           // Datei-Sperren gehen kurz verzögert frei
        }

        // ---------------------------------------------------------- Manifest --

        private Dictionary<string, object> FetchManifest()
        {
            // Basis ist eine URL: manifest.json wird dort geladen. Ist die Basis eine vorhandene
            // Datei, wird sie selbst als Manifest gelesen.
            string url = _o.Base.TrimEnd('/') + "/manifest.json?t=" + DateTime.UtcNow.Ticks;
            // An existing file named by Base is parsed directly and no request is sent.
            if (File.Exists(_o.Base))
            {
                return Parse(File.ReadAllText(_o.Base));
            }
            // The ticks query gives each request a distinct URL and NoCacheNoStore bypasses the
            // local cache, so a stale manifest is not reused.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "NightfallUpdater/1.0";
            req.Timeout = 30000;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = req.GetResponse())
            using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return Parse(s.ReadToEnd());
            }
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt;; the cast
        /// throws if the top level is not an object, which ends Run. MaxJsonLength is raised so
        /// large manifests are not rejected by the default limit.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            return (Dictionary<string, object>)js.DeserializeObject(json);
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // Missing or null keys give "", other values their ToString, so numbers are accepted
            // as text.
            return d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
        }

        /// <summary>
        /// A missing "files" or "size" key throws and ends Run; Convert.ToInt64 accepts whichever
        /// numeric type the deserializer produced.
        /// </summary>
        private List<Entry> ParseFiles(Dictionary<string, object> manifest)
        {
            var list = new List<Entry>();
            foreach (object o in (IEnumerable)manifest["files"])
            {
                var d = (Dictionary<string, object>)o;
                var e = new Entry
                {
                    Path = Str(d, "path").Replace('\\', '/'),
                    Sha = Str(d, "sha256").ToLowerInvariant(),
                    Size = Convert.ToInt64(d["size"])
                };
                // Sicherheit: nur relative Pfade ohne Ausbruch aus dem Ordner
                if (!IsRelativeInside(e.Path))
                    throw new Exception("Ungültiger Dateipfad im Manifest: " + e.Path);
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Rejects empty paths, a leading slash, any "..", and any colon, which covers drive
        /// letters. "data/a.pak" passes; "../a", "C:/a" and even "a..b.txt" fail because the checks
        /// are substring tests.
        /// </summary>
        private static bool IsRelativeInside(string path)
        {
            string p = path.Replace('\\', '/');
            return p.Length > 0 && !p.StartsWith("/") && !p.Contains("..") && !p.Contains(":");
        }

        // ---------------------------------------------------------- Dateien --

        private string LocalPath(string relative)
        {
            // Maps a manifest path to its place under Dir with Windows separators.
            return Path.Combine(_o.Dir, relative.Replace('/', '\\'));
        }

        /// <summary>
        /// Escapes each segment but keeps the slashes between them, e.g. "maps/new map.dat" becomes
        /// Base + "/files/maps/new%20map.dat".
        /// </summary>
        private string FileUrl(string relative)
        {
            string[] parts = relative.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return _o.Base.TrimEnd('/') + "/files/" + string.Join("/", parts);
        }

        /// <summary>
        /// Up to three attempts; each one truncates the temp file with File.Create and starts a
        /// fresh hash. After failures it sleeps 800, 1600 and 2400 ms, the last pause coming right
        /// before the final throw.
        /// </summary>
        private void Download(Entry f, string tmp, Action<long> progress)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using (SHA256 sha = SHA256.Create())
                    {
                        long read = 0;
                        var buffer = new byte[81920];
                        using (var output = File.Create(tmp))
                        {
                            // In local mode the files are read from the "files" folder beside the
                            // manifest file, mirroring the server layout.
                            if (File.Exists(_o.Base))
                            {
                                // Basis ist eine lokale Datei: die Dateien liegen im Ordner "files" daneben
                                string sibling = Path.Combine(Path.GetDirectoryName(_o.Base), "files", f.Path.Replace('/', '\\'));
                                using (var input = File.OpenRead(sibling))
                                    Copy(input, output, sha, buffer, ref read, progress);
                            }
                            else
                            {
                                var req = (HttpWebRequest)WebRequest.Create(FileUrl(f.Path));
                                req.UserAgent = "NightfallUpdater/1.0";
                                req.Timeout = 30000;
                                req.ReadWriteTimeout = 30000;
                                using (WebResponse resp = req.GetResponse())
                                using (Stream input = resp.GetResponseStream())
                                    Copy(input, output, sha, buffer, ref read, progress);
                            }
                        }
                        // Finalizes the hash after the TransformBlock calls in Copy; sha.Hash is
                        // only available after this.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        string got = ToHex(sha.Hash);
                        // The byte count is checked before the hash, so a truncated transfer
                        // reports the size mismatch.
                        if (read != f.Size)
                            throw new Exception("Größe stimmt nicht: " + f.Path + " (" + read + " statt " + f.Size + ")");
                        if (!string.Equals(got, f.Sha, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Prüfsumme stimmt nicht: " + f.Path);
                    }
                    return;
                }
                catch (Exception e)
                {
                    last = e;
                    Log.Write("Download-Versuch " + attempt + " fehlgeschlagen (" + f.Path + "): " + e.Message);
                    Thread.Sleep(800 * attempt);
                }
            }
            throw new Exception("Download fehlgeschlagen: " + f.Path + " – " + (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Reads in buffer-sized chunks, writing and hashing the same bytes and reporting the
        /// running total; read is by reference so Download sees the final count.
        /// </summary>
        private static void Copy(Stream input, Stream output, HashAlgorithm sha, byte[] buffer, ref long read, Action<long> progress)
        {
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, n);
                sha.TransformBlock(buffer, 0, n, null, 0);
                read += n;
                progress(read);
            }
        }

        /// <summary>
        /// Up to eight attempts 500 ms apart, about 3.5 s in all, with the last failure rethrown.
        /// The delete comes first because File.Move throws when the destination exists.
        /// </summary>
        private static void Replace(string tmp, string dest)
        {
            // dest ist evtl. noch kurz gesperrt; ein paar Versuche
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    return;
                }
                catch (Exception)
                {
                    if (i == 7) throw;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Records the paths of the last completed update so the next run knows which files it
        /// owns.
        /// </summary>
        private string InstalledPath { get { return Path.Combine(_o.Dir, "installed.json"); } }

        /// <summary>
        /// Deletes files named in the previous installed.json but absent from the new manifest,
        /// comparing case-insensitively; files the updater never recorded are left alone. It must
        /// run before SaveInstalled overwrites that record; any error is only logged.
        /// </summary>
        private void RemoveObsolete(List<Entry> files)
        {
            if (!File.Exists(InstalledPath)) return;
            try
            {
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry f in files) keep.Add(f.Path);
                var old = Parse(File.ReadAllText(InstalledPath));
                foreach (object o in (IEnumerable)old["files"])
                {
                    string p = o.ToString().Replace('\\', '/');
                    if (keep.Contains(p) || p.Contains("..")) continue;
                    string local = LocalPath(p);
                    if (File.Exists(local)) { File.Delete(local); Log.Write("Entfernt: " + p); }
                }
            }
            catch (Exception e) { Log.Write("Aufräumen übersprungen: " + e.Message); }
        }

        /// <summary>
        /// Stores every manifest path, not only the downloaded ones, as UTF-8 without a byte order
        /// mark.
        /// </summary>
        private void SaveInstalled(string version, List<Entry> files)
        {
            var list = new List<string>();
            foreach (Entry f in files) list.Add(f.Path);
            var d = new Dictionary<string, object> { { "version", version }, { "files", list } };
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(InstalledPath, js.Serialize(d), new UTF8Encoding(false));
        }

        /// <summary>
        /// UseShellExecute false starts the program directly, with Dir as working directory.
        /// </summary>
        private void Launch(string exe)
        {
            string path = Path.Combine(_o.Dir, exe);
            var si = new ProcessStartInfo(path) { WorkingDirectory = _o.Dir, UseShellExecute = false };
            Process.Start(si);
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return ToHex(sha.ComputeHash(f));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Thresholds are strict: exactly 1048576 bytes shows "1024 KB", 2621440 shows "2.5 MB",
        /// and anything under 1024 shows "1 KB". The decimal separator follows the current culture.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes > 1073741824L) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes > 1048576L) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1, bytes / 1024) + " KB";
        }
    }

    /// <summary>
    /// Borderless window that starts the Worker once shown, closes itself on success and on failure
    /// shows the error with retry and close buttons.
    /// </summary>
    internal class UpdateForm : Form
    {
        private static readonly Color Back = Color.FromArgb(10, 14, 20);
        private static readonly Color Accent = Color.FromArgb(255, 158, 56);
        private static readonly Color Muted = Color.FromArgb(150, 160, 176);

        private readonly Options _o;
        private readonly Label _title, _status, _percent, _version;
        private readonly Panel _bar;
        /// <summary>
        /// Written only through Ui on the window thread and read by the bar's Paint handler.
        /// </summary>
        private double _progress;
        private readonly Button _retry, _close;
        private Thread _thread;

        public UpdateForm(Options o)
        {
            _o = o;
            Text = "Nightfall – Update";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            ClientSize = new Size(560, 230);
            DoubleBuffered = true;
            ShowInTaskbar = true;

            _title = new Label
            {
                Text = "NIGHTFALL",
                Font = new Font("Bahnschrift", 24f, FontStyle.Bold),
                ForeColor = Color.White
            };
            _title.SetBounds(30, 24, 360, 44);
            _version = new Label
            {
                Font = new Font("Bahnschrift", 10f, FontStyle.Bold),
                ForeColor = Accent,
                TextAlign = ContentAlignment.MiddleRight
            };
            _version.SetBounds(360, 36, 170, 24);
            _status = new Label
            {
                Font = new Font("Bahnschrift", 11f),
                ForeColor = Muted
            };
            _status.SetBounds(30, 98, 500, 44);
            _status.Text = "Starte …";
            _bar = new Panel();
            _bar.SetBounds(30, 150, 500, 6);
            _bar.BackColor = Color.FromArgb(40, 46, 56);
            // Fills the accent colour across the done fraction, e.g. 500 px at 0.875 gives 437 px.
            _bar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var brush = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(brush, 0, 0, (int)(_bar.Width * _progress), _bar.Height);
            };
            _percent = new Label
            {
                Font = new Font("Bahnschrift", 10f, FontStyle.Bold),
                ForeColor = Color.White
            };
            _percent.SetBounds(30, 164, 500, 22);
            _retry = new Button();
            _close = new Button();
            Style(_retry, "ERNEUT VERSUCHEN", 30); _retry.Click += delegate { Start(); };
            Style(_close, "SCHLIESSEN", 220); _close.Click += delegate { Close(); };
            _retry.Visible = _close.Visible = false;

            Controls.AddRange(new Control[] { _title, _version, _status, _bar, _percent, _retry, _close });

            // Draws a 3 px accent strip and a faint outline, since the form has no system border.
            Paint += delegate(object s, PaintEventArgs e)
            {
                using (var brush = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(brush, 0, 0, Width, 3);
                using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255)))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
            // Starting on Shown lets the window appear before work begins.
            Shown += delegate { Start(); };
        }

        private void Style(Button b, string text, int x)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Accent;
            b.ForeColor = Color.White;
            b.BackColor = Color.FromArgb(30, 36, 46);
            b.Font = new Font("Bahnschrift", 9.5f, FontStyle.Bold);
            b.SetBounds(x, 184, 170, 32);
        }

        /// <summary>
        /// Each call, including Retry, builds a new Worker and thread and hides the buttons again.
        /// </summary>
        private void Start()
        {
            _retry.Visible = _close.Visible = false;
            _status.ForeColor = Muted;
            var w = new Worker(_o);
            w.Status = delegate(string s) { Ui(delegate { _status.Text = s; }); };
            w.Version = delegate(string v) { Ui(delegate { _version.Text = string.IsNullOrEmpty(v) ? "" : "VERSION " + v; }); };
            w.Progress = delegate(double p)
            {
                Ui(delegate
                {
                    // Clamped to 0..1 before display; the percentage is rounded to a whole number.
                    _progress = Math.Max(0, Math.Min(1, p));
                    _percent.Text = Math.Round(_progress * 100) + " %";
                    _bar.Invalidate();
                });
            };
            // IsBackground lets the process end when the form closes while the worker is still
            // running.
            _thread = new Thread(delegate()
            {
                bool ok = w.Run();
                Ui(delegate
                {
                    // Closing on success ends Application.Run, so Main returns 0.
                    if (ok) { Close(); return; }
                    _status.ForeColor = Color.FromArgb(255, 110, 96);
                    _status.Text = "Update fehlgeschlagen:\n" + w.Error;
                    _retry.Visible = _close.Visible = true;
                });
            }) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// BeginInvoke posts the action to the window thread without waiting; calls after disposal
        /// are dropped and BeginInvoke errors, such as while the form is closing, are swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed) return;
            try { BeginInvoke(a); } catch (Exception) { }
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Enables TLS 1.2, 1.1 and 1.0 for the HTTPS requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Value options consume the next argument. --dir drops trailing backslashes and
                // quotes, so "C:\Games\Nightfall\" becomes C:\Games\Nightfall, which also strips a
                // quote that Windows argument parsing leaves after a closing backslash.
                if (args[i] == "--base") o.Base = args[++i];
                else if (args[i] == "--dir") o.Dir = args[++i].TrimEnd('\\', '"');
                else if (args[i] == "--exe") o.Exe = args[++i];
                else if (args[i] == "--pid") int.TryParse(args[++i], out o.Pid);
                else if (args[i] == "--silent") o.Silent = true;
                else if (args[i] == "--nolaunch") o.NoLaunch = true;
            }
            // Exit codes: 2 for a usage error, 1 for a failed silent update, 0 otherwise,
            // including window mode after a failure.
            if (string.IsNullOrEmpty(o.Base) || string.IsNullOrEmpty(o.Dir))
            {
                MessageBox.Show("Aufruf: NightfallUpdater.exe --base <URL> --dir <Spielordner> --exe <Programm> [--pid <Nr>]", "Nightfall Updater");
                return 2;
            }

            if (o.Silent)
            {
                return new Worker(o).Run() ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateForm(o));
            return 0;
        }
    }
}
