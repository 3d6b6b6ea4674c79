/*
 * Keeps six class loadouts in a lazily filled static array, checks each one against the weapon and
 * equipment catalogs, and copies the active class into preference values that the next respawn
 * reads. Load reads one JSON record from the player data store. Only when that record is absent or
 * cannot be parsed does it fall back to the per-class PlayerPrefs entries, and then to Default.
 * Get, Active, Save and Rename all run Load first, and Save and the Active setter write the whole
 * array back through Store before applying. Apply calls ApplyPreferences, which swaps locked items
 * for defaults, then passes the result to the local player's components if one exists and raises
 * Changed.
 */
using System;
using UnityEngine;
using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Game;
using Nightfall.Networking;

namespace Nightfall.Weapons
{
    /// <summary>
    /// The six class presets (custom classes), each with its own weapon/
    /// equipment setup. Persisted through the player data store, with the
    /// older per-class PlayerPrefs keys read as a fallback.
    /// </summary>
    public static class ClassLoadouts
    {
        /// <summary>
        /// Raised by Apply, and by Save when an inactive slot is saved; ApplyQuiet never raises it.
        /// </summary>
        public static event Action Changed;

        public const int Count = 6;

        private const string Prefix = "nightfall.class.";
        /// <summary>
        /// Null means not loaded yet; Load fills it once, and ResetStatics and OnDataLoaded set it
        /// back to null to force a fresh read.
        /// </summary>
        private static ClassLoadout[] _classes;
        private static int _active;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears the cache and the event subscribers so a play session that starts without a
            // domain reload does not keep stale state.
            _classes = null;
            Changed = null;
        }

        /// <summary>
        /// Re-applies the active class when player data loads, progression
        /// changes or a weapon levels up.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Sync()
        {
            // Removing each handler before adding it means a repeated Sync registers it only once.
            PlayerDataStore.Loaded -= OnDataLoaded;
            PlayerDataStore.Loaded += OnDataLoaded;
            // A progression change only recomputes the preferences; the spawned player is not
            // updated and Changed is not raised.
            Accounts.Progression.Changed -= ApplyQuiet;
            Accounts.Progression.Changed += ApplyQuiet;
            Accounts.WeaponProgress.LevelUp -= OnWeaponLevelUp;
            Accounts.WeaponProgress.LevelUp += OnWeaponLevelUp;
            Apply();
        }

        private static void OnDataLoaded()
        {
            // Dropping the cache makes the following Apply, through Load, reread the store that
            // has just loaded.
            _classes = null;
            Apply();
        }

        private static void OnWeaponLevelUp(int weaponId, int level, System.Collections.Generic.List<AttachmentData> unlocked)
        {
            Apply();
        }

        private static void ApplyQuiet()
        {
            ApplyPreferences();
        }

        /// <summary>
        /// The primary values are weapon ids in the catalog; index 5 and any value outside 0–4 take
        /// the default branch.
        /// </summary>
        private static ClassLoadout Default(int index)
        {
            switch (index)
            {
                case 0: return new ClassLoadout { name = "STURM",               primary = 0,
                            lethal = EquipmentType.Frag,        tactical = EquipmentType.Smoke };
                case 1: return new ClassLoadout { name = "VORSTOSS",            primary = 1,
                            lethal = EquipmentType.Semtex,      tactical = EquipmentType.Stun };
                case 2: return new ClassLoadout { name = "SCHARFSCHÜTZE",       primary = 3,
                            lethal = EquipmentType.Claymore,    tactical = EquipmentType.Flash };
                case 3: return new ClassLoadout { name = "UNTERSTÜTZUNG",       primary = 6,
                            lethal = EquipmentType.Frag,        tactical = EquipmentType.Smoke };
                case 4: return new ClassLoadout { name = "NAHKAMPF · SCHROT",   primary = 5,
                            lethal = EquipmentType.ThrowingKnife, tactical = EquipmentType.Flash };
                default: return new ClassLoadout { name = "EIGENE KLASSE",      primary = 8,
                            lethal = EquipmentType.Frag,        tactical = EquipmentType.Flash };
            }
        }

        private static void Load()
        {
            if (_classes != null) return;
            _classes = new ClassLoadout[Count];
            var catalog = WeaponCatalog.Load();
            SaveData data = null;
            var json = PlayerDataStore.Get(PlayerDataStore.LoadoutsKey);
            if (!string.IsNullOrEmpty(json))
            {
                try { data = JsonUtility.FromJson<SaveData>(json); }
                catch { data = null; }
            }
            // A saved active index of 9 becomes 5 here; the Active getter narrows it further to
            // the unlocked slots.
            _active = data != null
                ? Mathf.Clamp(data.active, 0, Count - 1)
                : Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "active", 0), 0, Count - 1);
            for (int i = 0; i < Count; i++)
            {
                // Slots missing from a shorter saved array come out null and later fall back to
                // Default.
                ClassLoadout c = data?.classes != null && i < data.classes.Length ? data.classes[i] : null;
                // PlayerPrefs is read only when the store held no usable SaveData, so a store
                // record with a null slot goes straight to Default.
                if (c == null && data == null)
                {
                    var stored = PlayerPrefs.GetString(Prefix + i, null);
                    if (!string.IsNullOrEmpty(stored))
                    {
                        try { c = JsonUtility.FromJson<ClassLoadout>(stored); }
                        catch { c = null; }
                    }
                }
                if (c == null) c = Default(i);
                // A fresh default supplies replacement values one field at a time, so a saved
                // class keeps its valid fields and only its invalid ones are reset.
                var fallback = Default(i);
                if (catalog != null && !catalog.IsPrimary(c.primary)) c.primary = fallback.primary;
                // The secondary is set to the pistol id whatever was saved.
                c.secondary = WeaponCatalog.PistolId;
                if (!EquipmentCatalog.IsAllowed(c.lethal, EquipmentSlot.Lethal)) c.lethal = fallback.lethal;
                if (!EquipmentCatalog.IsAllowed(c.tactical, EquipmentSlot.Tactical)) c.tactical = fallback.tactical;
                if (string.IsNullOrWhiteSpace(c.name)) c.name = fallback.name;
                if (catalog != null)
                {
                    // The limit passed here is int.MaxValue, while ApplyPreferences passes the
                    // real weapon level, so unlock levels are applied only when the class is
                    // applied.
                    c.primaryKit = Attachments.Sanitize(catalog.Get(c.primary), c.primaryKit,
                        int.MaxValue);
                    c.secondaryKit = Attachments.Sanitize(catalog.Get(c.secondary), c.secondaryKit,
                        int.MaxValue);
                    c.perks = Perks.Sanitize(c.perks, int.MaxValue);
                    // The gadget is checked only when the catalog loaded.
                    if (!FieldGadgets.IsValid((byte)c.gadget)) c.gadget = FieldGadget.HeartbeatSensor;
                }
                _classes[i] = c;
            }
        }

        public static ClassLoadout Get(int index)
        {
            Load();
            // Indices are clamped, so -1 returns slot 0 and 10 returns slot 5. The cached instance
            // itself is returned, so edits to it change the cache without being stored; Rename
            // clones it before editing.
            return _classes[Mathf.Clamp(index, 0, Count - 1)];
        }

        public static int Active
        {
            // If ClassSlots is 3, Active stays in 0..2 even when 5 was saved.
            get { Load(); return Mathf.Clamp(_active, 0, Mathf.Min(Count, Progression.ClassSlots) - 1); }
            set
            {
                Load();
                // Setting Active both persists the choice and reapplies the equipment right away.
                _active = Mathf.Clamp(value, 0, Mathf.Min(Count, Progression.ClassSlots) - 1);
                Store();
                Apply();
            }
        }

        public static void Rename(int index, string name)
        {
            // For example, " sturm " becomes "STURM". A name shorter than two characters after
            // trimming is ignored without any error, and one longer than 18 is cut to 18.
            name = (name ?? "").Trim().ToUpperInvariant();
            if (name.Length < 2) return;
            if (name.Length > 18) name = name.Substring(0, 18);
            var c = Get(index).Clone();
            c.name = name;
            Save(index, c);
        }

        private static void Store()
        {
            // Writes the active index and all six classes as one JSON record; the older
            // PlayerPrefs keys are not written, so after this the store record takes over.
            PlayerDataStore.Set(PlayerDataStore.LoadoutsKey, JsonUtility.ToJson(new SaveData { active = _active, classes = _classes }));
        }

        public static ClassLoadout ActiveClass => Get(Active);

        /// <summary>Attachment kits, perks and gadget used for the next respawn.</summary>
        public static ulong PreferredPrimaryKit { get; private set; }
        public static ulong PreferredSecondaryKit { get; private set; }
        /// <summary>
        /// These defaults stay in place until ApplyPreferences first runs.
        /// </summary>
        public static uint PreferredPerks { get; private set; } = Perks.Default;
        public static FieldGadget PreferredGadget { get; private set; } = FieldGadget.HeartbeatSensor;

        public static void Save(int index, ClassLoadout loadout)
        {
            Load();
            index = Mathf.Clamp(index, 0, Count - 1);
            // The loadout is stored as given, without the checks Load applies.
            _classes[index] = loadout;
            Store();
            // Apply raises Changed itself, so Changed fires exactly once on either branch.
            if (index == Active) Apply();
            else Changed?.Invoke();
        }

        /// <summary>
        /// Puts the active class's equipment in place for the next spawn and
        /// nudges the currently-spawned player if there is one.
        /// </summary>
        public static void Apply()
        {
            var (primary, lethal, tactical) = ApplyPreferences();
            // With no local player, only the preferences are set, ready for the next spawn.
            var local = PlayerNetwork.Local;
            if (local != null)
            {
                local.GetComponent<PlayerLoadout>()
                     ?.SelectPrimary(primary, PreferredPrimaryKit, PreferredSecondaryKit, PreferredPerks, PreferredGadget);
                local.GetComponent<PlayerEquipment>()?.Select(lethal, tactical);
            }
            Changed?.Invoke();
        }

        private static (int primary, EquipmentType lethal, EquipmentType tactical) ApplyPreferences()
        {
            var c = ActiveClass;
            // A locked primary falls back to weapon id 0, a locked lethal to Frag and a locked
            // tactical to Smoke.
            int primary = Progression.IsWeaponUnlocked(c.primary) ? c.primary : 0;
            var lethal = Progression.IsEquipmentUnlocked(c.lethal) ? c.lethal : EquipmentType.Frag;
            var tactical = Progression.IsEquipmentUnlocked(c.tactical) ? c.tactical : EquipmentType.Smoke;
            WeaponCatalog.PreferredPrimary = primary;
            var catalog = WeaponCatalog.Load();
            // The kit is set to 0 when the primary was swapped, because the class kit was built
            // for a different weapon, and also when no catalog is available.
            PreferredPrimaryKit = primary == c.primary && catalog != null
                ? Attachments.Sanitize(catalog.Get(primary), c.primaryKit,
                    WeaponProgress.Level(primary)) : 0;
            PreferredSecondaryKit = catalog != null
                ? Attachments.Sanitize(catalog.Get(c.secondary), c.secondaryKit,
                    WeaponProgress.Level(c.secondary)) : 0;
            // Perks are checked against the player level, and a gadget above that level falls back
            // to HeartbeatSensor.
            PreferredPerks = Perks.Sanitize(c.perks, Progression.Level);
            PreferredGadget = Progression.Level >= FieldGadgets.Level(c.gadget)
                ? c.gadget : FieldGadget.HeartbeatSensor;
            EquipmentCatalog.PreferredLethal = lethal;
            EquipmentCatalog.PreferredTactical = tactical;
            return (primary, lethal, tactical);
        }

        /// <summary>
        /// Any weapon class not listed gets the generic "Waffe" label.
        /// </summary>
        public static string ClassName(WeaponClass weaponClass) => weaponClass switch
        {
            WeaponClass.AssaultRifle => "Sturmgewehr",
            WeaponClass.SubmachineGun => "Maschinenpistole",
            WeaponClass.LightMachineGun => "Leichtes MG",
            WeaponClass.MarksmanRifle => "Präzisionsgewehr",
            WeaponClass.SniperRifle => "Scharfschützengewehr",
            WeaponClass.Shotgun => "Schrotflinte",
            WeaponClass.Pistol => "Pistole",
            _ => "Waffe",
        };

        /// <summary>
        /// This is the shape of the store record; JsonUtility needs the Serializable attribute and
        /// public fields to round-trip it.
        /// </summary>
        [Serializable]
        private class SaveData
        {
            public int active;
            public ClassLoadout[] classes;
        }
    }
}
