using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Nightfall;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Nightfall.Updates
{
    /// <summary>
    /// Field names must match the JSON keys of manifest.json, because JsonUtility maps by name.
    /// </summary>
    [Serializable]
    public class UpdateManifest
    {
        public string version = "";
        public string minVersion = "";
        public bool mandatory;
        public string notes = "";
        public long totalSize;
        public string exe = "Nightfall.exe";
        public string date = "";
    }

    [Serializable]
    class UpdateConfigData { public string baseUrl = ""; }

    /// <summary>
    /// Prüft auf Spiel-Updates: liest die manifest.json vom Webserver, vergleicht
    /// die Versionsnummer mit der laufenden App und startet bei Bedarf den
    /// Updater (Ordner "Updater" neben dem Spiel), der die Dateien austauscht
    /// und das Spiel neu startet.
    ///
    /// Die Adresse kommt aus UpdateConfig im Ordner Resources.
    /// </summary>
    public static class UpdateService
    {
        static string _baseUrl;
        static bool _loaded;
        public static bool AllowInEditor;

        /// <summary>
        /// Reset on load so that with domain reload off in the editor, no address or editor flag
        /// survives from the last play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _baseUrl = null; _loaded = false; AllowInEditor = false; }

        public static string BaseUrl
        {
            get
            {
                // The config is read only once; a missing file or field leaves an empty address,
                // which turns the service off.
                if (_loaded) return _baseUrl;
                _loaded = true;
                TextAsset cfg = Resources.Load<TextAsset>("UpdateConfig");
                _baseUrl = cfg != null ? (JsonUtility.FromJson<UpdateConfigData>(cfg.text)?.baseUrl?.Trim() ?? "") : "";
                // A trailing slash is added so "manifest.json" can be appended directly.
                if (!string.IsNullOrEmpty(_baseUrl) && !_baseUrl.EndsWith("/")) _baseUrl += "/";
                return _baseUrl;
            }
            // Setting the address marks it loaded, so the Resources file is no longer read.
            set { _baseUrl = value; _loaded = true; }
        }

        /// <summary>Ohne gesetzte Adresse ist der Service abgeschaltet (keine
        ///         versehentlichen Abfragen ins Leere im Offline-Betrieb).</summary>
        public static bool Configured =>
            !string.IsNullOrEmpty(BaseUrl) && !BaseUrl.Contains("DEINE-DOMAIN");

        /// <summary>Versionsnummer der laufenden App (Application.version).</summary>
        public static string CurrentVersion => Application.version;

        /// <summary>Lädt die manifest.json vom Webserver; null, wenn der Service
        ///         nicht konfiguriert ist oder die Abfrage scheitert.</summary>
        public static async Task<UpdateManifest> CheckAsync()
        {
            if (!Configured) return null;
            if (Application.isEditor && !AllowInEditor) return null;
            try
            {
                using UnityWebRequest req = UnityWebRequest.Get(BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks);
                req.timeout = 8;
                req.SetRequestHeader("Cache-Control", "no-cache");
                TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
                // The request's completion event is bridged into a Task so it can be awaited.
                req.SendWebRequest().completed += _ => done.TrySetResult(true);
                await done.Task;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Nightfall] Update-Prüfung nicht möglich: " + req.error);
                    return null;
                }
                UpdateManifest manifest = JsonUtility.FromJson<UpdateManifest>(req.downloadHandler.text);
                // A manifest without a version counts as no result.
                return manifest != null && !string.IsNullOrEmpty(manifest.version) ? manifest : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Nightfall] Update-Prüfung fehlgeschlagen: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A version that cannot be parsed never counts as older, so bad input never triggers an
        /// update.
        /// </summary>
        public static bool IsOlder(string current, string other)
        {
            return Version.TryParse(Normalize(current), out Version a) && Version.TryParse(Normalize(other), out Version b) && a < b;
        }

        static string Normalize(string v)
        {
            v = (v ?? "").Trim();
            // Missing parts count as 0, e.g. "3" becomes "3.0.0.0", so 0.3 and 0.3.0 are equal.
            // Parts are compared as numbers, so 1.4 is older than 1.10.
            while (v.Split('.').Length < 4) v += ".0";
            return v;
        }

        public static bool UpdateAvailable(UpdateManifest m) => m != null && IsOlder(CurrentVersion, m.version);

        public static bool IsMandatory(UpdateManifest m)
        {
            // A mandatory flag or minVersion only counts when the manifest is newer than the
            // running app.
            if (!UpdateAvailable(m)) return false;
            return m.mandatory || (!string.IsNullOrEmpty(m.minVersion) && IsOlder(CurrentVersion, m.minVersion));
        }

        /// <summary>Startet den gebündelten Updater mit Download-Adresse,
        ///         Spielordner, Programmname und Prozess-ID und beendet das Spiel;
        ///         der Updater tauscht die Dateien und startet neu.</summary>
        public static bool TryStartUpdate(UpdateManifest manifest, out string error)
        {
            error = null;
            try
            {
                string appDir = System.IO.Path.GetDirectoryName(Application.dataPath);
                string source = System.IO.Path.Combine(appDir, "Updater");
                if (!System.IO.Directory.Exists(source)
                    || !System.IO.File.Exists(System.IO.Path.Combine(source, "NightfallUpdater.exe")))
                {
                    error = "Der Updater fehlt (Ordner „Updater“ neben dem Spiel). Bitte das Spiel von der Webseite neu herunterladen.";
                    return false;
                }

                int pid = Process.GetCurrentProcess().Id;

                // Der Updater wird aus einem Temp-Ordner gestartet: so kann er auch
                // die eigenen Dateien ersetzen.
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NightfallUpdater_" + pid);
                // A folder left from an earlier run with the same process ID is removed first, so
                // no old files get mixed in.
                if (System.IO.Directory.Exists(tempDir)) System.IO.Directory.Delete(tempDir, true);
                CopyDirectory(source, tempDir);

                string exeName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                Process.Start(new ProcessStartInfo(
                    System.IO.Path.Combine(tempDir, "NightfallUpdater.exe"),
                    $"--base \"{BaseUrl}\" --dir \"{appDir}\" --exe \"{exeName}\" --pid {pid}")
                {
                    UseShellExecute = false,
                    WorkingDirectory = tempDir,
                });
                // The game quits right after starting the updater; the PID passed on lets the
                // updater wait for this process to end.
                Application.Quit();
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        static void CopyDirectory(string from, string to)
        {
            System.IO.Directory.CreateDirectory(to);
            foreach (string file in System.IO.Directory.GetFiles(from))
                System.IO.File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)), true);
            foreach (string dir in System.IO.Directory.GetDirectories(from))
                CopyDirectory(dir, System.IO.Path.Combine(to, System.IO.Path.GetFileName(dir)));
        }

        public static string FormatSize(long bytes)
        {
            // Examples: 1610612736 bytes shows "1.5 GB", 5242880 shows "5 MB", and anything under
            // 1 KB, including 0, shows "1 KB".
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0} MB";
            return $"{Math.Max(1, bytes / 1024)} KB";
        }
    }
}
