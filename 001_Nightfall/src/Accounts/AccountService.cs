using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Core;
using UnityEngine;

namespace Nightfall.Accounts
{
    /// <summary>
    /// Konto-Verwaltung: Gast (anonym) oder Benutzername + Passwort.
    /// Ohne Anmeldung spielt man anonym, der Fortschritt liegt aber
    /// in Unitys Cloud — loggt man sich mit einem bestehenden Konto
    /// ein, ist man sofort wieder „da".
    /// </summary>
    public static class AccountService
    {
        /// <summary>
        /// Guest means signed in without a username; SignedOut is the only state in which
        /// IsSignedIn is false.
        /// </summary>
        public enum AccountState
        {
            SignedOut,
            Guest,
            SignedIn,
        }

        public static AccountState State { get; private set; } = AccountState.SignedOut;
        public static string Username { get; private set; }
        public static string PlayerId =>
            IsSignedIn ? AuthenticationService.Instance.PlayerId : null;
        public static bool IsSignedIn => State != AccountState.SignedOut;

        static string _customName;

        /// <summary>Name fürs Spiel: eigene Profilwahl, sonst der Konto-Name (oder Gast-ID).</summary>
        public static string DisplayName
        {
            get
            {
                // A chosen profile name wins only while someone is signed in, so after sign-out
                // the name falls back to the placeholder.
                if (!string.IsNullOrEmpty(_customName) && State != AccountState.SignedOut)
                    return _customName;
                switch (State)
                {
                    case AccountState.SignedIn:
                        return Username;
                    case AccountState.Guest:
                        // Substring(0, 4) needs a player ID of at least four characters; with no
                        // ID the fallback yields "Gast-0000".
                        return "Gast-" + (PlayerId ?? "0000").Substring(0, 4).ToUpperInvariant();
                    default:
                        return "Spieler";
                }
            }
        }

        /// <summary>Served-Name Name#Code — das ist der Handle fürs Anfreunden.</summary>
        public static string FullPlayerName { get; private set; }

        /// <summary>Der eigene Name wurde geändert (manuell oder beim Abgleich).</summary>
        public static event Action Changed;

        // Ohne Domain-Reload bleiben statische Felder stehen — daher hier zurücksetzen.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            State = AccountState.SignedOut;
            Username = null;
            _customName = null;
            Changed = null;
            // Dropping the cached tasks matters: a completed task from a previous play session
            // would otherwise skip initialisation or guest sign-in.
            _init = null;
            _guestSignIn = null;
        }

        /// <summary>
        /// Profil pro Installation, abgeleitet aus dem Datenpfad: Klone desselben
        /// Projekts teilen sich so keine Gast-Session.
        /// </summary>
        static string ProfileName
        {
            get
            {
                unchecked
                {
                    // A simple 31-multiplier string hash over the data path in unchecked
                    // arithmetic, so overflow wraps instead of throwing. The same path always
                    // gives the same profile, shown as eight hex digits after "nf".
                    int h = 17;
                    foreach (char c in Application.dataPath)
                        h = h * 31 + c;
                    return "nf" + ((uint)h).ToString("x8");
                }
            }
        }

        /// <summary>
        /// Unity Services einmalig initialisieren; parallele Aufrufer teilen sich denselben Task.
        /// </summary>
        public static Task InitializeAsync()
        {
            // Once initialised, callers get a completed task and the cached _init is not
            // consulted.
            if (UnityServices.State == ServicesInitializationState.Initialized)
                return Task.CompletedTask;
            // The first task is kept, so concurrent callers await one initialisation. A failed
            // task is replaced, so the next caller tries again.
            if (_init == null || _init.IsFaulted || _init.IsCanceled)
                _init = UnityServices.InitializeAsync(new InitializationOptions().SetProfile(ProfileName));
            return _init;
        }

        /// <summary>
        /// Fürs Jetzt-spielen: gab es schon eine Anmeldung, den Gast stillschweigend
        /// wieder aufnehmen und warten, bis die Anmeldung abgeschlossen ist.
        /// Ohne solche Sitzung: false, der Aufrufer zeigt das Anmelden.
        /// </summary>
        public static async Task<bool> TryResumeAsync()
        {
            try
            {
                await InitializeAsync();
                var auth = AuthenticationService.Instance;
                // Auch ein laufendes Gast-Anmelden zählt —
                // das ist genau der Fall direkt nach dem Start.
                if (!auth.IsSignedIn && !auth.SessionTokenExists
                    && (_guestSignIn == null || _guestSignIn.IsCompleted))
                    return false;
                // Resumes a cached session or joins a guest sign-in already running; it does not
                // start a brand-new anonymous identity, because that case returned false above.
                await SignInGuestAsync();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Anmeldung konnte nicht fortgesetzt werden: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Konto anlegen: wer als Gast angemeldet ist, behält seine Identität
        /// (Fortschritt, ID) — der Benutzername wird daran geheftet. Sonst frisches Konto.
        /// </summary>
        public static async Task SignUpAsync(string username, string password)
        {
            await InitializeAsync();
            var auth = AuthenticationService.Instance;
            // Only a guest session gets the credentials attached, so its player ID and cloud data
            // carry over to the new account.
            if (auth.IsSignedIn && State == AccountState.Guest)
                await auth.AddUsernamePasswordAsync(username, password);
            else
            {
                if (auth.IsSignedIn)
                    SignOut();
                await auth.SignUpWithUsernamePasswordAsync(username, password);
            }
            await OnSignedInAsync();
        }

        public static async Task SignInAsync(string username, string password)
        {
            await InitializeAsync();
            var auth = AuthenticationService.Instance;
            // Bestehende Cloud-Session (anonym) ersetzen, bevor die Identität wechselt. Ihr Token
            // bleibt, damit ein gescheitertes Anmelden den Gast nicht verliert.
            if (auth.IsSignedIn)
                SignOut(false);
            await auth.SignInWithUsernamePasswordAsync(username, password);
            await OnSignedInAsync();
        }

        static Task _init;
        static Task _guestSignIn;

        /// <summary>
        /// Mehrfach parallel aufrufbar: läuft schon ein Gast-Anmelden, erhalten
        /// alle Aufrufer denselben Task.
        /// </summary>
        public static Task SignInGuestAsync()
        {
            // An unfinished task is shared. A finished one, even a faulted one, is replaced on the
            // next call, so a failed guest sign-in can be retried.
            if (_guestSignIn != null && !_guestSignIn.IsCompleted)
                return _guestSignIn;
            // All three checks are needed: the local State can lag behind the SDK, and touching
            // AuthenticationService.Instance before initialisation is not valid.
            if (IsSignedIn && UnityServices.State == ServicesInitializationState.Initialized
                && AuthenticationService.Instance.IsSignedIn)
                return Task.CompletedTask;
            return _guestSignIn = SignInGuestInternalAsync();
        }

        static async Task SignInGuestInternalAsync()
        {
            await InitializeAsync();
            var auth = AuthenticationService.Instance;
            // If a session already exists (for example one restored from a token), the rest of
            // sign-in still runs, so State and the data get refreshed.
            if (!auth.IsSignedIn)
                await auth.SignInAnonymouslyAsync();
            await OnSignedInAsync();
        }

        /// <summary>Stellt sicher, daß überhaupt eine Identität existiert (Gast beim ersten Start).</summary>
        public static async Task EnsureSignedInAsync()
        {
            await InitializeAsync();
            await SignInGuestAsync();
        }

        public static void SignOut(bool clearCredentials = true)
        {
            if (UnityServices.State == ServicesInitializationState.Initialized
                && AuthenticationService.Instance.IsSignedIn)
            {
                // Anstehende Spielerdaten-Speicherung vor dem Abmelden landen lassen.
                PlayerDataStore.FlushNow();
                AuthenticationService.Instance.SignOut(clearCredentials);
            }
            // Local state is cleared even when the services were never initialised, so the UI
            // always ends up in SignedOut.
            State = AccountState.SignedOut;
            Username = null;
            _customName = null;
            FullPlayerName = null;
            PlayerDataStore.Reset();
            Changed?.Invoke();
        }

        static async Task OnSignedInAsync()
        {
            var auth = AuthenticationService.Instance;
            string username = null;
            try
            {
                var info = await auth.GetPlayerInfoAsync();
                username = info?.Username;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Spielerinfo nicht verfügbar: {e.Message}");
            }
            Username = username;
            // If fetching player info fails, username stays null and the account is treated as a
            // guest until the next sign-in.
            State = string.IsNullOrEmpty(username) ? AccountState.Guest : AccountState.SignedIn;

            try
            {
                // The server name carries a "#code" suffix, so comparisons go through StripTag.
                FullPlayerName = await auth.GetPlayerNameAsync();
                // Nur ein AUSDRÜCKLICH im Konto-Menü gewählter Name bleibt
                // bestehen.
                if (PlayerPrefs.GetInt(CustomNameKey(auth.PlayerId), 0) != 1)
                {
                    // Keine gemerkte Wahl: Name = Konto-Name. Dann ist auch der
                    // zuletzt ausgehandelte Platzhalter (z. B. „Spieler") ersetzt.
                    _customName = null;
                    // _customName was just cleared, so displayName is the account name or the
                    // guest ID, never an earlier custom choice.
                    var displayName = DisplayName;
                    if (StripTag(FullPlayerName) != displayName)
                        FullPlayerName = await auth.UpdatePlayerNameAsync(displayName);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Spielername nicht verfügbar: {e.Message}");
                // Fallback to the name cached by the SDK, which may be null.
                FullPlayerName = auth.PlayerName;
            }
            // „Custom" nur, wenn der Name ausdrücklich gewählt wurde.
            _customName = PlayerPrefs.GetInt(CustomNameKey(auth.PlayerId), 0) == 1
                ? StripTag(FullPlayerName) : null;

            // Spielerdaten gehören NACH der Anmeldung — jedes Konto hat eigene.
            await PlayerDataStore.LoadAsync(auth.PlayerId);
            // Nach dem Laden (wirksam für die nächsten Matches), fehlerresistent.
            Networking.MapRotation.FetchAsync();
            Changed?.Invoke();
        }

        static string CustomNameKey(string playerId) => "nightfall.name.custom." + playerId;

        /// <summary>"Spieler#1234" → "Spieler". Der #Code ist nur der Server-Zusatz.</summary>
        static string StripTag(string playerName)
        {
            if (string.IsNullOrEmpty(playerName))
                return null;
            int hash = playerName.LastIndexOf('#');
            // hash > 0 means a name that starts with '#' keeps its full text. Only the last '#'
            // counts, so "A#B#12" becomes "A#B".
            return hash > 0 ? playerName.Substring(0, hash) : playerName;
        }

        /// <summary>Anzeigename ändern. Den #Code vergibt Unity automatisch.</summary>
        public static async Task ChangeDisplayNameAsync(string name)
        {
            name = (name ?? "").Trim();
            // Checked before any call to the server. Only the space character is rejected; other
            // whitespace is allowed.
            if (name.Length < 3 || name.Length > 20 || name.Contains(" "))
                throw new ArgumentException("Der Anzeigename braucht 3–20 Zeichen ohne Leerzeichen.");
            await InitializeAsync();
            var served = await AuthenticationService.Instance.UpdatePlayerNameAsync(name);
            FullPlayerName = served;
            _customName = StripTag(served);
            // The flag is set only after the server accepted the name, so a rejected name never
            // becomes sticky.
            PlayerPrefs.SetInt(CustomNameKey(AuthenticationService.Instance.PlayerId), 1);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        // ---- Datenexport (DSGVO) ----

        /// <summary>
        /// Exportiert alle Spielerdaten als JSON-Datei in den persistenten
        /// Datenordner. Gibt den Pfad zurück.
        /// </summary>
        public static async Task<string> ExportDataAsync()
        {
            var sb = new System.Text.StringBuilder();
            string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            sb.Append("{\n");
            // Names are escaped as JSON strings. Each section value is inserted as raw JSON as
            // stored, and an empty section becomes null.
            sb.Append($"  \"exportiertAm\": \"{DateTime.UtcNow:O}\",\n");
            sb.Append($"  \"spielerId\": \"{PlayerId}\",\n");
            sb.Append($"  \"benutzername\": \"{Esc(Username)}\",\n");
            sb.Append($"  \"anzeigename\": \"{Esc(DisplayName)}\",\n");
            sb.Append($"  \"kontoart\": \"{State}\",\n");
            sb.Append("  \"daten\": {\n");
            string[] sections = { PlayerDataStore.ProfileKey, PlayerDataStore.StatsKey, PlayerDataStore.LoadoutsKey, PlayerDataStore.WeaponsKey, PlayerDataStore.OperatorsKey };
            for (int i = 0; i < sections.Length; i++)
            {
                var json = PlayerDataStore.Get(sections[i]);
                sb.Append($"    \"{sections[i]}\": {(string.IsNullOrEmpty(json) ? "null" : json)}");
                sb.Append(i < sections.Length - 1 ? ",\n" : "\n");
            }
            sb.Append("  },\n");
            // Rohdaten direkt aus Cloud Save, damit nichts am Client-Cache hängt.
            sb.Append("  \"cloudSave\": {");
            try
            {
                var all = await CloudSaveService.Instance.Data.Player.LoadAllAsync(
                    new LoadAllOptions());
                int n = 0;
                foreach (var kv in all)
                    sb.Append((n++ > 0 ? "," : "") + $"\n    \"{kv.Key}\": {kv.Value.Value.GetAsString()}");
            }
            catch (Exception e)
            {
                // Escaped so the error message does not break the JSON string.
                sb.Append($"\n    \"fehler\": \"{Esc(e.Message)}\"");
            }
            sb.Append("\n  }\n}\n");
            var path = System.IO.Path.Combine(Application.persistentDataPath,
                $"Nightfall_Datenexport_{DateTime.Now:yyyy-MM-dd_HHmm}.json");
            System.IO.File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// Löscht das Konto und alle Spielerdaten (DSGVO-Recht auf Löschung).
        /// Danach ist der Nutzer abgemeldet — es gibt nichts mehr auf dem
        /// Server, das zu ihm gehört.
        /// </summary>
        public static async Task DeleteAccountAsync()
        {
            await InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn)
                throw new InvalidOperationException("Nicht angemeldet.");
            // The ID is captured now because after DeleteAccountAsync it is no longer available
            // for the PlayerPrefs keys below.
            var playerId = AuthenticationService.Instance.PlayerId;
            // Der Server löscht die Spielerdaten. Ist er nicht erreichbar,
            // Cloud Save direkt löschen.
            try
            {
                await ServerProgress.DeleteAllDataAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] DeletePlayerData nicht erreichbar, lösche Cloud-Daten direkt: {e.Message}");
                // Fallback only: if this also throws, the account itself is not deleted.
                await CloudSaveService.Instance.Data.Player.DeleteAllAsync(new Unity.Services.CloudSave.Models.Data.Player.DeleteAllOptions());
            }
            // Runs after the data is removed, since Cloud Save calls need the account to still
            // exist.
            await AuthenticationService.Instance.DeleteAccountAsync();
            // Lokale Speicher-Spiegel der gelöschten Daten mitwischen.
            foreach (var k in new[] { PlayerDataStore.ProfileKey, PlayerDataStore.StatsKey, PlayerDataStore.LoadoutsKey, PlayerDataStore.WeaponsKey, PlayerDataStore.OperatorsKey })
                PlayerPrefs.DeleteKey("nightfall.data." + playerId + "." + k);
            PlayerPrefs.DeleteKey("nightfall.account.lastUser");
            PlayerPrefs.Save();
            State = AccountState.SignedOut;
            Username = null;
            _customName = null;
            FullPlayerName = null;
            PlayerDataStore.Reset();
            Changed?.Invoke();
        }

        /// <summary>Macht API-Fehler aus der Anmeldung lesbar.</summary>
        public static string Describe(Exception e)
        {
            var raw = e?.Message ?? "";
            var msg = raw.ToLowerInvariant();
            // Matching is on lowercase substrings of the SDK message, so the order matters: the
            // broad "exist" and "password" checks sit after the more specific wrong-password text.
            if (msg.Contains("provider is not available") || msg.Contains("permission_denied"))
                return "Anmeldung mit Benutzername/Passwort ist im Unity-Projekt nicht aktiviert (Dashboard › Player Authentication › Identity providers › Username & Password). Als Gast spielen geht trotzdem.";
            if (msg.Contains("wrong_username_password") || msg.Contains("invalid username or password")
                || msg.Contains("wrong username"))
                return "Benutzername oder Passwort ist falsch.";
            if (msg.Contains("exist"))
                return "Dieser Benutzername ist schon vergeben.";
            if (msg.Contains("password") && (msg.Contains("requirement") || msg.Contains("invalid") || msg.Contains("must")))
                return "Passwort: 8–30 Zeichen mit Groß- und Kleinbuchstaben, Zahl und Sonderzeichen.";
            if (msg.Contains("username") && (msg.Contains("invalid") || msg.Contains("must")))
                return "Benutzername: 3–20 Zeichen, erlaubt sind Buchstaben, Zahlen und . - @ _";
            if (msg.Contains("network") || msg.Contains("connection") || msg.Contains("timeout"))
                return "Keine Verbindung zum Server.";
            return "Anmeldung fehlgeschlagen: " + raw;
        }
    }
}
