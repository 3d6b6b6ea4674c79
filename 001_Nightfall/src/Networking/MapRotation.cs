using System;
using System.Threading.Tasks;
using Nightfall.Content;
using Nightfall.Game;
using Unity.Services.RemoteConfig;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>
    /// Liest, welche Karten und Spielmodi gerade gespielt werden sollen — und die
    /// Ankuendigung dazu.
    ///
    /// Welche Karten im Umlauf sind, bestimmt allein der Key <c>map_rotation</c> in
    /// der Remote Config. Dort stehen Karten und Modi getrennt: <c>maps</c> ist eine
    /// Liste von Szenennamen, <c>modes</c> eine Liste von <see cref="GameMode"/>-Namen.
    /// Fehlt der Key — oder kommt nichts an — bleiben beide Listen leer, und das
    /// heisst NICHT "nichts", sondern <b>alle erlaubt</b>.
    ///
    /// Der Key <c>motd</c> ist eine JSON-Zeichenkette mit einer Ueberschrift und
    /// einem Text fuer die Ankuendigung.
    /// </summary>
    public static class MapRotation
    {
        /// <summary>
        /// These names must match the Remote Config keys exactly.
        /// </summary>
        public const string Key = "map_rotation";
        public const string MotdKey = "motd";
        private static MotdData _motd = new();

        [Serializable]
        public class RotationData
        {
            public string name = "";

            /// <summary>Erlaubte Karten — Szenenname, ersatzweise der Anzeigename. Leer → alle.</summary>
            public string[] maps = Array.Empty<string>();

            /// <summary>Erlaubte Spielmodi. Leer → alle.</summary>
            public string[] modes = Array.Empty<string>();
        }

        /// <summary>
        /// Die Ankuendigung, wie sie aus der Remote Config kommt. Fehlen beide
        /// Felder oder ist kein Key da, kommt eine leere zurueck.
        /// </summary>
        [Serializable]
        public class MotdData
        {
            public string title = "";
            public string text = "";
        }

        private static RotationData _current = new();
        private static bool _fetching;

        public static MotdData Motd => _motd;

        /// <summary>
        /// Becomes true once the first attempt ends, whether it succeeded or failed.
        /// </summary>
        public static bool Fetched { get; private set; }

        public static RotationData Current => _current;

        public static string Name => _current?.name ?? "";

        public static event Action Changed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _current = new RotationData();
            _motd = new MotdData();
            _fetching = false;
            Fetched = false;
            // Also drops subscribers left over from the previous play session when the domain is
            // not reloaded.
            Changed = null;
        }

        /// <summary>
        /// Holt die Einstellungen frisch. Bei Fehler bleibt die zuletzt bekannte
        /// Rotation; ohne jede Antwort gelten alle Karten automatisch weiter, weil
        /// die Listen dann leer bleiben.
        /// </summary>
        public static async Task FetchAsync()
        {
            // A second call during a running fetch returns at once, without waiting for the
            // running fetch or its result.
            if (_fetching) return;
            _fetching = true;
            try
            {
                // The build version goes along as an app attribute so configuration rules can
                // target a client version.
                await RemoteConfigService.Instance.FetchConfigsAsync(new UserAttributes(),
                    new AppAttributes { version = Application.version });
                string json = RemoteConfigService.Instance.appConfig.GetJson(Key, "{}");
                // A missing or empty key parses as "{}", leaving both lists empty, which means
                // everything is allowed.
                var data = JsonUtility.FromJson<RotationData>(string.IsNullOrEmpty(json) ? "{}" : json)
                           ?? new RotationData();
                // After a successful fetch the lists are never null, so readers only need the
                // length check.
                data.maps ??= Array.Empty<string>();
                data.modes ??= Array.Empty<string>();

                // Die Ankuendigung gehoert zu derselben Anfrage; fehlt sie,
                // bleibt sie leer.
                string motdJson = RemoteConfigService.Instance.appConfig.GetJson(MotdKey, "{}");
                _motd = JsonUtility.FromJson<MotdData>(string.IsNullOrEmpty(motdJson) ? "{}" : motdJson)
                        ?? new MotdData();
                // Stored only once both parts are read, so a failure keeps the old rotation.
                _current = data;
                Debug.Log($"[Nightfall] Karten-Rotation: {(string.IsNullOrEmpty(data.name) ? "(ohne Namen)" : data.name)} · Karten: {Join(data.maps)} · Modi: {Join(data.modes)}");
                // Raised only when the fetch succeeded.
                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                // On failure the previous rotation and announcement stay in effect.
                Debug.LogWarning($"[Nightfall] Karten-Rotation nicht abrufbar, alle Karten bleiben aktiv: {ex.Message}");
            }
            finally
            {
                _fetching = false;
                Fetched = true;
            }
        }

        private static string Join(string[] list) =>
            list == null || list.Length == 0 ? "alle" : string.Join(", ", list);

        private struct UserAttributes { }

        private struct AppAttributes { public string version; }

        /// <summary>
        /// Darf diese Karte gespielt werden? Wer keine Liste liefert, sagt damit
        /// "alle" — nicht "keine".
        /// </summary>
        public static bool AllowsMap(MapDefinition map)
        {
            // A null map is never allowed, even when the list is empty.
            if (map == null) return false;
            string[] allowed = _current?.maps;
            if (allowed == null || allowed.Length == 0) return true;
            foreach (string name in allowed)
                if (string.Equals(name, map.sceneName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, map.displayName, StringComparison.OrdinalIgnoreCase))
                    return true;
            // A list naming only unknown maps allows none. RollOptions then falls back to every
            // combination.
            return false;
        }

        /// <summary>Darf dieser Spielmodus gespielt werden? Keine Liste → alle.</summary>
        public static bool AllowsMode(GameMode mode)
        {
            string[] allowed = _current?.modes;
            if (allowed == null || allowed.Length == 0) return true;
            // Compared against the enum name ignoring case, so "teamdeathmatch" matches
            // TeamDeathmatch.
            foreach (string name in allowed)
                if (string.Equals(name, mode.ToString(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
