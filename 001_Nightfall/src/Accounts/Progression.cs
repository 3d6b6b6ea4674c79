/*
 * Keeps the account level, XP and lifetime stats. It reads them lazily from PlayerDataStore and
 * caches them in static fields until the store signals a reload. AddXp and RecordStats change the
 * cached objects, write them back through PlayerDataStore.Set and raise Changed; AddXp also raises
 * LevelUp once for each level gained, passing that level's unlocks. The Unlocks table ties levels
 * to weapons, equipment, slots and other rewards, and the lookup helpers scan it to decide what
 * the current level allows. ServerProgress reads protected copies from Cloud Save and sends a
 * MatchTally to a Cloud Code endpoint; a returned profile replaces the local caches through
 * Progression.ApplyServer and WeaponProgress.ApplyServer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nightfall.Equipment;
using Nightfall.Networking;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models.Data.Player;
using UnityEngine;

namespace Nightfall.Accounts
{
    public static class Progression
    {
        /// <summary>
        /// Sanitize clamps stored levels into 1..55, XpToNext returns 0 at this level, and AddXp
        /// only adds to totalXp once it is reached.
        /// </summary>
        public const int MaxLevel = 55;
        public const int MatchCompleteXp = 250;
        public const int MatchWinXp = 500;

        /// <summary>
        /// Null means the next Profile or Stats read loads from the store again; Reload and
        /// ResetStatics clear these, and ApplyServer overwrites them.
        /// </summary>
        static ProfileData _profile;
        static StatsData _stats;

        /// <summary>
        /// Order does not matter to lookups: UnlocksAt, WeaponLevel and EquipmentLevel scan the
        /// whole array, and the two level lookups return the first match. The class-slot levels 4,
        /// 10 and 20 also appear in ClassSlots and ClassSlotLevel, which never read this table, so
        /// both places must change together.
        /// </summary>
        public static readonly Unlock[] Unlocks =
        {
            new Unlock(1, UnlockKind.Weapon, "AR-15", 0, EquipmentType.None, false),
            new Unlock(1, UnlockKind.Weapon, "P-17", 4, EquipmentType.None, false),
            new Unlock(1, UnlockKind.Lethal, "Splittergranate", -1, EquipmentType.Frag, false),
            new Unlock(1, UnlockKind.Tactical, "Rauchgranate", -1, EquipmentType.Smoke, false),
            new Unlock(1, UnlockKind.Melee, "Kampfmesser", -1, EquipmentType.None, false),
            new Unlock(3, UnlockKind.Weapon, "MPK-5", 1, EquipmentType.None, false),
            new Unlock(4, UnlockKind.Perk, "Perk-Platz 1", -1, EquipmentType.None, true),
            new Unlock(4, UnlockKind.ClassSlot, "Klassen-Platz 4", -1, EquipmentType.None, false),
            new Unlock(10, UnlockKind.ClassSlot, "Klassen-Platz 5", -1, EquipmentType.None, false),
            new Unlock(20, UnlockKind.ClassSlot, "Klassen-Platz 6", -1, EquipmentType.None, false),
            new Unlock(5, UnlockKind.Lethal, "Semtex", -1, EquipmentType.Semtex, false),
            new Unlock(7, UnlockKind.Tactical, "Blendgranate", -1, EquipmentType.Flash, false),
            new Unlock(8, UnlockKind.Weapon, "PDW-90", 7, EquipmentType.None, false),
            new Unlock(9, UnlockKind.Weapon, "MR-14", 2, EquipmentType.None, false),
            new Unlock(10, UnlockKind.Perk, "Perk-Platz 2", -1, EquipmentType.None, true),
            new Unlock(11, UnlockKind.Tactical, "Betäubungsgranate", -1, EquipmentType.Stun, false),
            new Unlock(13, UnlockKind.Weapon, "R-870", 5, EquipmentType.None, false),
            new Unlock(15, UnlockKind.Streak, "Abschussserien", -1, EquipmentType.None, true),
            new Unlock(16, UnlockKind.Lethal, "Wurfmesser", -1, EquipmentType.ThrowingKnife, false),
            new Unlock(17, UnlockKind.Weapon, "AK-74", 8, EquipmentType.None, false),
            new Unlock(19, UnlockKind.Weapon, "SAW-49", 6, EquipmentType.None, false),
            new Unlock(20, UnlockKind.FieldUpgrade, "Feldausrüstung", -1, EquipmentType.None, true),
            new Unlock(22, UnlockKind.Lethal, "Claymore", -1, EquipmentType.Claymore, false),
            new Unlock(25, UnlockKind.Weapon, "HX-50", 3, EquipmentType.None, false),
            new Unlock(30, UnlockKind.Perk, "Perk-Platz 3", -1, EquipmentType.None, true),
            new Unlock(35, UnlockKind.Cosmetic, "Operator-Tarnung „Nachtschatten“", -1, EquipmentType.None, true),
            new Unlock(45, UnlockKind.Cosmetic, "Emblem „Veteran“", -1, EquipmentType.None, true),
            new Unlock(55, UnlockKind.Prestige, "Prestige", -1, EquipmentType.None, true)
        };

        /// <summary>
        /// Eleven names of five levels each cover levels 1 to 55; RankTier clamps the index to the
        /// last entry, so adding or removing names shifts the rank of every level.
        /// </summary>
        public static readonly string[] RankNames =
        {
            "Rekrut", "Schütze", "Gefreiter", "Obergefreiter", "Unteroffizier", "Feldwebel",
            "Oberfeldwebel", "Leutnant", "Hauptmann", "Major", "Oberst"
        };

        /// <summary>
        /// Changed follows every cache change or reload; LevelUp gets the new level and the unlocks
        /// listed at exactly that level.
        /// </summary>
        public static event System.Action Changed;
        public static event System.Action<int, List<Unlock>> LevelUp;

        /// <summary>
        /// Runs at the start of play mode and clears the caches and subscribers, so nothing carries
        /// over from an earlier session when domain reloading is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _profile = null;
            _stats = null;
            Changed = null;
            LevelUp = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing before adding keeps a second call from subscribing Reload twice.
            PlayerDataStore.Loaded -= Reload;
            PlayerDataStore.Loaded += Reload;
        }

        /// <summary>
        /// Drops both caches so the next access reads the reloaded store, then lets listeners
        /// refresh.
        /// </summary>
        static void Reload() { _profile = null; _stats = null; Changed?.Invoke(); }

        /// <summary>
        /// Sanitize runs once per load, so a bad stored level or XP is clamped before any caller
        /// sees it; Stats below gets no such check.
        /// </summary>
        public static ProfileData Profile => _profile ??= Sanitize(PlayerDataStore.Get<ProfileData>(PlayerDataStore.ProfileKey));
        public static StatsData Stats => _stats ??= PlayerDataStore.Get<StatsData>(PlayerDataStore.StatsKey);

        static ProfileData Sanitize(ProfileData p)
        {
            // Example: a stored level of 0 becomes 1, 70 becomes 55, and an xp of -30 becomes 0.
            p.level = Mathf.Clamp(p.level, 1, MaxLevel);
            p.xp = Mathf.Max(0, p.xp);
            return p;
        }

        // 11 Dienstgrade; alle 5 Level ein neuer, darin Stufen I–V
        public static int RankTier(int level) => Mathf.Clamp((level - 1) / 5, 0, RankNames.Length - 1);
        /// <summary>
        /// Example: level 12 gives tier (12-1)/5 = 2, "Gefreiter", and numeral index 11 % 5 = 1,
        /// "II", so "Gefreiter II"; level 55 gives tier 10 and index 4, "Oberst V".
        /// </summary>
        public static string RankName(int level)
        {
            string[] roman = { "I", "II", "III", "IV", "V" };
            return $"{RankNames[RankTier(level)]} {roman[(Mathf.Clamp(level, 1, MaxLevel) - 1) % 5]}";
        }

        public static int Level => Profile.level;
        // Klassen-Plätze steigen mit Stufe: 3 zu Beginn, +1 bei 4, 10 und 20
        public static int ClassSlots => 3 + (Level >= 4 ? 1 : 0) + (Level >= 10 ? 1 : 0) + (Level >= 20 ? 1 : 0);
        /// <summary>
        /// Indexes 0 to 2 are the three starting slots and return 1; index 3 needs level 4, 4 needs
        /// 10 and 5 needs 20, matching ClassSlots.
        /// </summary>
        public static int ClassSlotLevel(int index) => index switch { 3 => 4, 4 => 10, 5 => 20, _ => 1 };
        public static int Xp => Profile.xp;

        /// <summary>
        /// Xp is progress inside the current level, and each level costs 150 more than the one
        /// before: level 1 needs 1000, level 2 needs 1150, level 54 needs 8950.
        /// </summary>
        public static int XpToNext(int level) => level >= MaxLevel ? 0 : 1000 + (level - 1) * 150;

        /// <summary>
        /// The MaxLevel check avoids dividing by the 0 that XpToNext returns there.
        /// </summary>
        public static float LevelProgress => Level >= MaxLevel ? 1f : Xp / (float)XpToNext(Level);

        /// <summary>
        /// totalXp grows on every positive call, even at the cap. Example: at level 1 with 900 xp,
        /// adding 400 gives 1300 ≥ 1000, so xp becomes 300 and the level becomes 2; 300 &lt; 1150
        /// stops the loop, and ups holds [2].
        /// </summary>
        public static void AddXp(int amount)
        {
            if (amount <= 0) return;
            var p = Profile;
            p.totalXp += amount;
            // At the cap, only the lifetime total changes, but it is still saved.
            if (p.level >= MaxLevel) { Save(); return; }

            p.xp += amount;
            var ups = new List<int>();
            while (p.level < MaxLevel && p.xp >= XpToNext(p.level))
            {
                p.xp -= XpToNext(p.level);
                p.level++;
                ups.Add(p.level);
            }
            // Leftover XP from the step that reached the cap is dropped, so Xp reads 0 at max
            // level.
            if (p.level >= MaxLevel) p.xp = 0;
            // Saving before the events lets LevelUp handlers read the stored state; a large gain
            // raises one event per level, in ascending order.
            Save();
            foreach (var l in ups) LevelUp?.Invoke(l, UnlocksAt(l));
        }

        /// <summary>
        /// Server data passes through Sanitize, then replaces both caches and the stored JSON
        /// copies without going through Save.
        /// </summary>
        public static void ApplyServer(ProfileData profile, StatsData stats)
        {
            _profile = Sanitize(profile);
            _stats = stats;
            PlayerDataStore.SetLocal(PlayerDataStore.ProfileKey, JsonUtility.ToJson(_profile));
            PlayerDataStore.SetLocal(PlayerDataStore.StatsKey, JsonUtility.ToJson(_stats));
            Changed?.Invoke();
        }

        /// <summary>
        /// The callback must change the cached Stats object it is given; that same object is then
        /// written to the store.
        /// </summary>
        public static void RecordStats(System.Action<StatsData> change)
        {
            change(Stats);
            PlayerDataStore.Set(PlayerDataStore.StatsKey, Stats);
            Changed?.Invoke();
        }

        /// <summary>
        /// Profile is mutated in place by AddXp, so this writes the cached object as it stands.
        /// </summary>
        static void Save()
        {
            PlayerDataStore.Set(PlayerDataStore.ProfileKey, Profile);
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns a new list each call and an empty one for levels with no entry, such as level 2.
        /// </summary>
        public static List<Unlock> UnlocksAt(int level)
        {
            var r = new List<Unlock>();
            foreach (var u in Unlocks) if (u.Level == level) r.Add(u);
            return r;
        }

        /// <summary>
        /// Weapons missing from the table count as level 1, so they are available from the start.
        /// </summary>
        public static int WeaponLevel(int weaponId)
        {
            foreach (var u in Unlocks) if (u.Kind == UnlockKind.Weapon && u.WeaponId == weaponId) return u.Level;
            return 1;
        }

        // Ausrüstung ist per Standard freigeschaltet, wenn kein Freischaltung nötig ist
        public static int EquipmentLevel(EquipmentType type)
        {
            // None never matches, so equipment without a table entry, or None itself, needs only
            // level 1.
            foreach (var u in Unlocks) if (u.Equipment == type && type != EquipmentType.None) return u.Level;
            return 1;
        }

        /// <summary>
        /// Each call scans the table, comparing the current account level with the required one.
        /// </summary>
        public static bool IsWeaponUnlocked(int weaponId) => Level >= WeaponLevel(weaponId);
        public static bool IsEquipmentUnlocked(EquipmentType type) => Level >= EquipmentLevel(type);

        // Medaillen-XP: 25 je Assist, 100 je Abschuss plus Zuschläge für besondere Taten
        public static int MedalXp(KillMedal medal)
        {
            // Assist overrides every other flag: any medal with the Assist bit yields 25.
            if ((medal & KillMedal.Assist) != 0) return 25;
            // Every non-assist medal starts at 100, even None, and each bonus flag adds to it.
            // Example: Headshot | Longshot gives 100 + 50 + 50 = 200.
            int xp = 100;
            if ((medal & KillMedal.Headshot) != 0) xp += 50;
            if ((medal & KillMedal.Melee) != 0) xp += 50;
            if ((medal & KillMedal.Thrown) != 0) xp += 50;
            if ((medal & KillMedal.Explosive) != 0) xp += 25;
            if ((medal & KillMedal.Longshot) != 0) xp += 50;
            return xp;
        }
    }

    // Was in einer Partie gesammelt wird – wird am Ende an den Server gesendet
    public class MatchTally
    {
        public int kills;
        public int deaths;
        public int assists;
        public int headshots;
        public int meleeKills;
        public int medalXp;
        /// <summary>
        /// SubmitAsync sends this as comma-joined id:xp pairs; for example {3:120, 7:40} becomes
        /// "3:120,7:40".
        /// </summary>
        public readonly Dictionary<int, int> weaponXp = new(); // waffenId -> Waffen-XP

        /// <summary>
        /// Headshots, melee kills and weaponXp are not counted, so a tally with only weapon XP
        /// still reads as empty.
        /// </summary>
        public bool Empty => kills + deaths + assists + medalXp == 0;
    }

    // Serverweg: das Ergebnis der Partie geht an Cloud Code, der Server prüft und schreibt
    public static class ServerProgress
    {
        /// <summary>
        /// Cloud Code endpoint names; they must match the scripts deployed on the server.
        /// </summary>
        const string SubmitFunction = "SubmitMatchResult";
        const string DeleteFunction = "DeletePlayerData";

        /// <summary>
        /// Shape of the SubmitMatchResult response that CallEndpointAsync deserializes; field names
        /// have to match the server's JSON.
        /// </summary>
        [System.Serializable]
        class SubmitResult
        {
            public bool accepted;
            public int gained;
            public string reason;
            public ProfileData profile;
            public StatsData stats;
            public WeaponXpData weapons;
        }

        /// <summary>
        /// Set when the server's protected profile and stats were read, or when a submission
        /// returned both; WeaponsAuthoritative does the same for weapon XP.
        /// </summary>
        public static bool Authoritative { get; private set; }
        public static bool WeaponsAuthoritative { get; private set; }
        /// <summary>
        /// Keeps the unreachable-server warning to one per session.
        /// </summary>
        static bool _warned;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Authoritative = false; WeaponsAuthoritative = false; _warned = false; }

        /// <summary>
        /// Reads the three keys with protected read access and copies each one found into the local
        /// store as JSON.
        /// </summary>
        public static async Task LoadAsync()
        {
            // Reset before the try, so a failed read leaves both flags false.
            Authoritative = false;
            try
            {
                WeaponsAuthoritative = false;
                var keys = new HashSet<string> { PlayerDataStore.ProfileKey, PlayerDataStore.StatsKey, PlayerDataStore.WeaponsKey };
                var data = await CloudSaveService.Instance.Data.Player.LoadAsync(keys,
                    new LoadOptions(new Unity.Services.CloudSave.Models.Data.Player.ProtectedReadAccessClassOptions()));
                // Profile and stats are copied only as a pair; if one key is missing, neither is
                // copied and Authoritative stays false.
                if (data.TryGetValue(PlayerDataStore.ProfileKey, out var pi) && data.TryGetValue(PlayerDataStore.StatsKey, out var si))
                {
                    PlayerDataStore.SetLocal(PlayerDataStore.ProfileKey, JsonUtility.ToJson(pi.Value.GetAs<ProfileData>()));
                    PlayerDataStore.SetLocal(PlayerDataStore.StatsKey, JsonUtility.ToJson(si.Value.GetAs<StatsData>()));
                    Authoritative = true;
                }
                if (data.TryGetValue(PlayerDataStore.WeaponsKey, out var wi))
                {
                    PlayerDataStore.SetLocal(PlayerDataStore.WeaponsKey, JsonUtility.ToJson(wi.Value.GetAs<WeaponXpData>()));
                    WeaponsAuthoritative = true;
                }
            }
            catch (System.Exception e)
            {
                // On failure the local data stays as it was, and the migration step below is
                // skipped because Authoritative is still false.
                Debug.LogWarning("[Nightfall] Geschützter Fortschritt nicht lesbar: " + e.Message);
            }

            // bestehende v1-Konten: Profil und Statistik einmal einspielen
            if (Authoritative && !Progression.Profile.migratedV2)
            {
                // The empty tally with completed and won false sends zero counts, so the call only
                // fetches the server's profile and stats through SubmitAsync. It runs on every
                // load while the profile still reads migratedV2 as false.
                var ok = await SubmitAsync(new MatchTally(), false, false);
                Debug.Log($"[Nightfall] Fortschritt nachübernommen: {(ok ? "ja" : "nein (Skript neu bereitstellen?)")} · " +
                          $"Level {Progression.Level}, {Progression.Profile.xp} XP, {Progression.Stats.kills} Eliminierungen");
            }
        }

        /// <summary>
        /// Returns true only when the server accepted the match and returned both profile and
        /// stats.
        /// </summary>
        public static async Task<bool> SubmitAsync(MatchTally tally, bool completed, bool won)
        {
            // Signed-out players get false without a server call.
            if (!AccountService.IsSignedIn) return false;
            try
            {
                var args = new Dictionary<string, object>
                {
                    ["kills"] = tally.kills,
                    ["deaths"] = tally.deaths,
                    ["assists"] = tally.assists,
                    ["headshots"] = tally.headshots,
                    ["meleeKills"] = tally.meleeKills,
                    ["medalXp"] = tally.medalXp,
                    ["completed"] = completed,
                    ["won"] = won,
                    ["weaponXp"] = string.Join(",", System.Linq.Enumerable.Select(tally.weaponXp, (KeyValuePair<int, int> pair) => $"{pair.Key}:{pair.Value}"))
                };
                var result = await CloudCodeService.Instance.CallEndpointAsync<SubmitResult>(SubmitFunction, args);
                // A reply without profile or stats changes nothing and counts as failure.
                if (result?.profile == null || result.stats == null) return false;

                // A reply with both marks the server as authoritative even if the match is
                // rejected below. Weapon XP is applied before the acceptance check, so a rejected
                // match still refreshes it.
                Authoritative = true;
                if (result.weapons?.xp != null)
                {
                    WeaponsAuthoritative = true;
                    WeaponProgress.ApplyServer(result.weapons);
                }
                if (!result.accepted)
                {
                    Debug.LogWarning($"[Nightfall] Server hat das Match nicht gewertet: {result.reason}");
                    return false;
                }
                // Only accepted results overwrite the local profile and stats.
                Progression.ApplyServer(result.profile, result.stats);
                return true;
            }
            catch (System.Exception e)
            {
                // Any exception, such as an unreachable service or a missing script, is logged
                // once and then reported only as false.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[Nightfall] Cloud Code nicht erreichbar oder Skript 'SubmitMatchResult' nicht bereitgestellt – Fortschritt bleibt lokal. (" + e.Message + ")");
                }
                return false;
            }
        }

        /// <summary>
        /// Sends no arguments; unlike SubmitAsync, this catches nothing, so errors reach the caller
        /// through the returned task.
        /// </summary>
        public static Task DeleteAllDataAsync() =>
            CloudCodeService.Instance.CallEndpointAsync(DeleteFunction, new Dictionary<string, object>());
    }
}
