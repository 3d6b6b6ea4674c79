using System;
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>Gewählter Operator und Skin je Fraktion, kontoweit gespeichert.</summary>
    [Serializable]
    public class OperatorChoiceData
    {
        public int nightfall;
        public int nightfallSkin;
        public int obsidian;
        public int obsidianSkin;
    }

    public static class OperatorSelection
    {
        public const string Key = Nightfall.Accounts.PlayerDataStore.OperatorsKey;

        static OperatorChoiceData _data;

        public static event Action Changed;

        /// <summary>Anfangszustand beim Domänen-Reload löschen.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Cleared at startup so state from an earlier play session without a domain reload
            // does not carry over.
            _data = null;
            Changed = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removed before adding, so repeated hooks never register twice.
            Nightfall.Accounts.PlayerDataStore.Loaded -= Reload;
            Nightfall.Accounts.PlayerDataStore.Loaded += Reload;
        }

        static void Reload()
        {
            // Dropped so the next read fetches the newly loaded account data.
            _data = null;
            Changed?.Invoke();
        }

        static OperatorChoiceData Data =>
            _data ?? (_data = Nightfall.Accounts.PlayerDataStore.Get<OperatorChoiceData>(Key));

        public static int Operator(int faction) => faction == 1 ? Data.obsidian : Data.nightfall;
        public static int Skin(int faction) => faction == 1 ? Data.obsidianSkin : Data.nightfallSkin;

        public static void Set(int faction, int op, int skin)
        {
            var d = Data;
            if (faction == 1) { d.obsidian = op; d.obsidianSkin = skin; }
            else { d.nightfall = op; d.nightfallSkin = skin; }
            // Saved immediately as JSON under Key on every change.
            Nightfall.Accounts.PlayerDataStore.Set(Key, JsonUtility.ToJson(d));
            Changed?.Invoke();
        }

        /// <summary>
        /// Gewählte Figur mit gewählter Hülle für den eigenen Spieler; eine noch
        /// gesperrte Hülle fällt auf die Standardhülle.
        /// </summary>
        public static OperatorDefinition Resolve(int faction)
        {
            return Resolve(faction, Operator(faction), Skin(faction),
                Nightfall.Accounts.Progression.Level);
        }

        /// <summary>
        /// Figur mit gewählter Hülle für einen bestimmten Spieler. Ein Wert über
        /// der Stufe des Trägers fällt auf die Standardhülle.
        /// </summary>
        public static OperatorDefinition Resolve(int faction, int op, int skin, int level = int.MaxValue)
        {
            var def = OperatorCatalog.Load()?.Get(faction, op);
            if (def == null) return null;
            // A skin above the level falls back to the base definition; the default level accepts
            // every skin, for remote players already checked by the sender.
            return def.SkinLevel(skin) <= level ? def.WithSkin(skin) : def;
        }

        /// <summary>Fraktion, Operator und Hülle in 32 Bit für Spawn und Match.</summary>
        public static int Packed
        {
            get
            {
                int level = Nightfall.Accounts.Progression.Level;
                int SkinFor(int f)
                {
                    // Gesperrte Hüllen werden als Standardhülle gesendet.
                    var d = OperatorCatalog.Load()?.Get(f, Operator(f));
                    return d != null && d.SkinLevel(Skin(f)) <= level
                        ? Skin(f) : 0;
                }
                // One byte each, low to high: Nightfall operator, skin, Obsidian operator, skin.
                // Values above 255 are truncated. Example: op 2 skin 1 gives 0x0102 in the low
                // half.
                return (Data.nightfall & 0xFF) | ((SkinFor(0) & 0xFF) << 8) |
                    ((Data.obsidian & 0xFF) << 16) | ((SkinFor(1) & 0xFF) << 24);
            }
        }

        /// <summary>
        /// Reverses Packed; faction 1 reads the upper two bytes, any other faction the lower two.
        /// </summary>
        public static (int op, int skin) Unpack(int packed, int faction) =>
            faction == 1 ? ((packed >> 16) & 0xFF, (packed >> 24) & 0xFF)
            : (packed & 0xFF, (packed >> 8) & 0xFF);
    }
}
