/*
 * Tracks XP for each weapon id and derives a weapon level, capped at 20, from that running total.
 * The totals are read lazily from PlayerDataStore and cached until the store reloads or
 * ApplyServer replaces them. AddXp grows the array when needed, saves and raises Changed, then
 * raises LevelUp once for each level crossed, with the attachments that level unlocks for the
 * weapon's class.
 */
using System.Collections.Generic;
using Nightfall.Weapons;
using UnityEngine;

namespace Nightfall.Accounts
{
    // Waffenstufen mit 20 Stufen; Aufsätze schalten je Stufe frei
    public static class WeaponProgress
    {
        public const int MaxLevel = 20;

        static WeaponXpData _data;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _data = null; LevelUp = null; Changed = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            PlayerDataStore.Loaded -= Reload;
            PlayerDataStore.Loaded += Reload;
        }

        static void Reload() { _data = null; Changed?.Invoke(); }

        static WeaponXpData Data => _data ??= PlayerDataStore.Get<WeaponXpData>(PlayerDataStore.WeaponsKey);

        /// <summary>
        /// Level 1 needs 400, level 2 needs 490 and level 19 needs 2020; at 20 the cost is 0.
        /// </summary>
        public static int XpToNext(int level) => level >= MaxLevel ? 0 : 400 + (level - 1) * 90;

        /// <summary>
        /// Ids outside the stored array count as 0 XP, which is level 1.
        /// </summary>
        public static int TotalXp(int weaponId) => weaponId >= 0 && weaponId < Data.xp.Length ? Data.xp[weaponId] : 0;

        public static int Level(int weaponId) => LevelFor(TotalXp(weaponId), out _);

        public static float LevelProgress(int weaponId)
        {
            int lvl = LevelFor(TotalXp(weaponId), out int rest);
            return lvl >= MaxLevel ? 1f : rest / (float)XpToNext(lvl);
        }

        /// <summary>
        /// Example: a total of 1000 minus 400 leaves 600 at level 2, minus 490 leaves 110 at level
        /// 3; 110 &lt; 580 stops, so the result is level 3 with rest 110.
        /// </summary>
        static int LevelFor(int total, out int rest)
        {
            int level = 1;
            rest = total;
            while (level < MaxLevel && rest >= XpToNext(level)) { rest -= XpToNext(level); level++; }
            return level;
        }

        public static event System.Action<int, int, List<AttachmentData>> LevelUp;
        public static event System.Action Changed;

        public static void ApplyServer(WeaponXpData data)
        {
            if (data == null) return;
            if (data.xp == null) return;
            _data = data;
            PlayerDataStore.SetLocal(PlayerDataStore.WeaponsKey, JsonUtility.ToJson(data));
            Changed?.Invoke();
        }

        public static bool IsUnlocked(int weaponId, AttachmentData attachment) =>
            attachment == null || Level(weaponId) >= attachment.Level;

        public static void AddXp(int weaponId, int amount)
        {
            // Ids above 63 and non-positive amounts are ignored.
            if (amount <= 0 || weaponId < 0 || weaponId > 63) return;
            var d = Data;
            if (d.xp.Length <= weaponId) System.Array.Resize(ref d.xp, weaponId + 1);
            int oldLevel = Level(weaponId);
            d.xp[weaponId] += amount;
            int newLevel = Level(weaponId);
            PlayerDataStore.Set(PlayerDataStore.WeaponsKey, JsonUtility.ToJson(d));
            Changed?.Invoke();

            var catalog = Weapons.WeaponCatalog.Load();
            var weaponData = catalog != null ? catalog.Get(weaponId) : null;
            // No events fire when the level is unchanged; if the catalog or weapon can't be found,
            // events still fire with empty lists.
            for (int l = oldLevel + 1; l <= newLevel; l++)
            {
                var unlocked = new List<AttachmentData>();
                if (weaponData != null)
                    foreach (var a in Attachments.All)
                        if (a.Level == l && a.Fits(weaponData.weaponClass)) unlocked.Add(a);
                LevelUp?.Invoke(weaponId, l, unlocked);
            }
        }
    }
}
