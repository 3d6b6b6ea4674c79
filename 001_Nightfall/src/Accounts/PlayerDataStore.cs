using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models.Data.Player;
using UnityEngine;

namespace Nightfall.Accounts
{
    /// <summary>Spielstand: XP, Rang, Prestige.</summary>
    [Serializable]
    public class ProfileData
    {
        /// <summary>
        /// xp and level default to 0 and 1 when a stored JSON lacks them, because JsonUtility keeps
        /// field initialisers.
        /// </summary>
        public int xp;
        public int totalXp;
        public int prestige;
        /// <summary>Klassenslots aus Rang-Freischaltungen einmalig aufs konfigurierte Startset zurückgesetzt.</summary>
        public bool migratedV2;
        public int level = 1;
    }

    [Serializable]
    public class StatsData
    {
        public int kills;
        public int deaths;
        public int assists;
        public int headshots;
        public int meleeKills;
        public int matches;
        public int wins;
    }

    /// <summary>
    /// Persistente Spielerdaten im Unity Cloud Save des eigenen Kontos.
    /// PlayerPrefs bleibt der Cache (schnell, sofort synchron lesbar für alle
    /// bestehenden <c>LoadJson</c>-Aufrufer); Cloud ist die Quelle der Wahrheit.
    /// Jede Schlüsselsektion liegt als JSON unter ihrem Key.
    /// </summary>
    public static class PlayerDataStore
    {
        public const string ProfileKey = "profile";
        public const string StatsKey = "stats";
        public const string LoadoutsKey = "loadouts";
        public const string WeaponsKey = "weapons";
        public const string OperatorsKey = "operators";

        /// <summary>
        /// AccountService export and deletion list the same five keys; they must be kept in
        /// sync.
        /// </summary>
        static readonly string[] Keys = { ProfileKey, StatsKey, LoadoutsKey, WeaponsKey, OperatorsKey };
        /// <summary>
        /// "local" is the owner while signed out, so offline data never mixes with an account's
        /// keys.
        /// </summary>
        static string _owner = "local";
        static readonly HashSet<string> Dirty = new HashSet<string>();
        static float _flushAt = -1f;

        /// <summary>Feuert, wenn die Cloud-Werte lokal angelegt sind.</summary>
        public static event Action Loaded;

        // Statische Felder zurücksetzen, falls der Domain-Reload abgeschaltet ist.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _owner = "local";
            Dirty.Clear();
            _flushAt = -1f;
            _flushing = false;
            Loaded = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void CreatePump()
        {
            var go = new GameObject("[PlayerDataStore]");
            // Hidden and kept across scene loads, so the flush pump lives for the whole session.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Pump>();
        }

        static string Pref(string key) => "nightfall.data." + _owner + "." + key;

        /// <summary>
        /// Returns null when the key is missing.
        /// </summary>
        public static string Get(string key) => PlayerPrefs.GetString(Pref(key), null);

        public static T Get<T>(string key) where T : class, new()
        {
            var raw = Get(key);
            if (string.IsNullOrEmpty(raw))
                return new T();
            // Corrupt or empty JSON yields a default object instead of throwing.
            try { return JsonUtility.FromJson<T>(raw) ?? new T(); }
            catch { return new T(); }
        }

        public static void Set(string key, string json)
        {
            // Identical JSON writes neither mark the key dirty nor restart the timer.
            if (Get(key) == json)
                return;  // unverändert: kein Rückweg in die Cloud
            PlayerPrefs.SetString(Pref(key), json);
            Dirty.Add(key);
            // The timer starts only on the first pending write: with a 3 s delay, a burst of Sets
            // at t=10 uploads at t≈13, not later.
            if (_flushAt < 0)
                _flushAt = Time.realtimeSinceStartup + FlushDelay;
        }

        public static void Set<T>(string key, T value) => Set(key, JsonUtility.ToJson(value));

        // ---- Cloud ----

        const float FlushDelay = 3f;
        static bool _flushing;

        static bool CloudReady => AccountService.IsSignedIn;

        /// <summary>Lädt die Cloud-Daten des Kontos in den lokalen Cache.</summary>
        public static async Task LoadAsync(string playerId)
        {
            // Pending writes belong to the previous owner and are dropped before the owner
            // switches.
            Dirty.Clear();
            _flushAt = -1f;
            _owner = string.IsNullOrEmpty(playerId) ? "local" : playerId;
            try
            {
                var loaded = await CloudSaveService.Instance.Data.Player.LoadAsync(new HashSet<string>(Keys));
                foreach (var key in Keys)
                {
                    if (loaded.TryGetValue(key, out var item))
                    {
                        // Values are stored as JSON strings, so they are read back as a string,
                        // not as an object.
                        var json = item.Value.GetAs<string>();
                        if (!string.IsNullOrEmpty(json))
                            PlayerPrefs.SetString(Pref(key), json);
                    }
                    else
                    {
                        // Im Dashboard gelöscht: Cloud ist Sieger, sonst käme es wieder hoch.
                        PlayerPrefs.DeleteKey(Pref(key));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Cloud Save nicht erreichbar, nutze lokale Daten: {e.Message}");
            }
            // Progression ist serverseitig — den gelesenen Stand als Cache schreiben.
            await ServerProgress.LoadAsync();
            PlayerPrefs.Save();
            Loaded?.Invoke();
        }

        /// <summary>Schreibt am Cloud-Sync vorbei in den lokalen Cache — für vom Server geschriebene Mirrors.</summary>
        public static void SetLocal(string key, string json)
        {
            PlayerPrefs.SetString(Pref(key), json);
        }

        /// <summary>Abgemeldet: anstehende Writes verwerfen, zurück auf den lokalen Speicher.</summary>
        public static void Reset()
        {
            Dirty.Clear();
            _flushAt = -1f;
            _owner = "local";
            // Fired so listeners reload from the "local" cache.
            Loaded?.Invoke();
        }

        /// <summary>Sofort in die Cloud schreiben (z. B. vor dem Abmelden). Fire-and-forget.</summary>
        public static void FlushNow()
        {
            if (Dirty.Count > 0)
                FlushAsync();
        }

        static async Task FlushAsync()
        {
            if (_flushing || Dirty.Count == 0)
                return;
            PlayerPrefs.Save();
            // Without an account, dirty marks are dropped; the data stays only in PlayerPrefs
            // under the current owner.
            if (!CloudReady)
            {
                Dirty.Clear();  // kein Konto: der lokale Cache reicht bis zur Anmeldung
                return;
            }
            _flushing = true;
            // Progression gehört dem Server: nachgereichte Writes (z. B. verspätete
            // Speicherrunde) dürften sie nicht mehr überschreiben.
            var batch = new Dictionary<string, object>();
            foreach (var key in Dirty)
                if ((!ServerProgress.Authoritative || (key != ProfileKey && key != StatsKey))
                    && (!ServerProgress.WeaponsAuthoritative || key != WeaponsKey))
                    batch[key] = Get(key);
            // Keys that were filtered out are dropped as well, not kept for later.
            Dirty.Clear();
            if (batch.Count == 0)
            {
                _flushing = false;
                return;
            }
            try
            {
                await CloudSaveService.Instance.Data.Player.SaveAsync(batch);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Speichern in der Cloud fehlgeschlagen, neuer Versuch folgt: {e.Message}");
                foreach (var key in batch.Keys)
                    Dirty.Add(key);
                _flushAt = Time.realtimeSinceStartup + 15f;  // Backoff
            }
            finally
            {
                _flushing = false;
            }
        }

        class Pump : MonoBehaviour
        {
            void Update()
            {
                // A due timer waits for a running save, so the keys marked meanwhile go out after it.
                if (_flushAt >= 0f && !_flushing && Time.realtimeSinceStartup >= _flushAt)
                {
                    // Cleared before the flush so that writes made meanwhile arm a new timer.
                    _flushAt = -1f;
                    FlushAsync();
                }
            }

            void OnApplicationQuit() => FlushNow();
        }
    }
}
