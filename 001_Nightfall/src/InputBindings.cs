/*
 * Keeps a fixed table of rebindable actions with default keyboard and mouse paths, stores player
 * overrides as strings in PlayerPrefs keyed by entry Id, and writes them onto InputActions in
 * Apply. TrySet validates a captured path and refuses clashes before saving and raising Changed,
 * and ResetToDefaults deletes the stored paths. Only Apply touches the actions, so new paths take
 * effect once Apply runs again. Capturing, EndCapture and SuppressInput let the capture UI and
 * gameplay readers agree, so the press that finishes a capture is not also acted on.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Nightfall
{
    /// Tastenbelegung über die Einstellungen ändern – freie Belegung statt Festverdrahtung.
    /// Belegungen liegen als Pfade je Aktion in den PlayerPrefs und werden per
    /// ApplyBindingOverride auf die InputActions angewendet.
    /// Bewusst nicht belegbar: Esc und Tab.
    public static class InputBindings
    {
        private const string Prefix = "nightfall.bindings.";

        /// <summary>
        /// Id is also the PlayerPrefs key suffix, so renaming it orphans saved bindings; Index
        /// selects which binding of the named action is overridden, e.g. Move uses 1 to 4 for its
        /// four directions while single-button actions use 0.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Id;
            public readonly string Label;
            public readonly string Action;
            public readonly string DefaultPath;
            public readonly int Index;

            public Entry(string id, string label, string action, int index, string path)
            {
                Id = id; Label = label; Action = action; Index = index; DefaultPath = path;
            }
        }

        /// <summary>
        /// Ids must be unique, because storage and TrySet's clash check both key on Id.
        /// </summary>
        public static readonly Entry[] Entries = new[]
        {
            new Entry("forward", "Vorwärts", "Move", 1, "<Keyboard>/w"),
            new Entry("backward", "Rückwärts", "Move", 2, "<Keyboard>/s"),
            new Entry("left", "Links", "Move", 3, "<Keyboard>/a"),
            new Entry("right", "Rechts", "Move", 4, "<Keyboard>/d"),
            new Entry("jump", "Springen", "Jump", 0, "<Keyboard>/space"),
            new Entry("sprint", "Sprinten (halten)", "Sprint", 0, "<Keyboard>/leftShift"),
            new Entry("crouchKey", "Ducken (halten)", "Crouch", 0, "<Keyboard>/c"),
            new Entry("prone", "Hinlegen (umschalten)", "Prone", 0, "<Keyboard>/leftCtrl"),
            new Entry("fire", "Schießen", "Fire", 0, "<Mouse>/leftButton"),
            new Entry("aim", "Zielen (halten)", "Aim", 0, "<Mouse>/rightButton"),
            new Entry("reload", "Nachladen", "Reload", 0, "<Keyboard>/r"),
            new Entry("primary", "Primärwaffe", "Primary", 0, "<Keyboard>/digit1"),
            new Entry("secondary", "Sekundärwaffe", "Secondary", 0, "<Keyboard>/digit2"),
            new Entry("switch", "Waffe wechseln", "Switch", 0, "<Keyboard>/x"),
            new Entry("lethal", "Primärausrüstung (letal)", "Lethal", 0, "<Keyboard>/g"),
            new Entry("tactical", "Sekundärausrüstung (taktisch)", "Tactical", 0, "<Keyboard>/q"),
            new Entry("melee", "Nahkampf (Messer)", "Melee", 0, "<Keyboard>/v"),
            new Entry("field", "Feldausrüstung", "Field", 0, "<Keyboard>/f"),
        };

        public static event Action Changed;

        /// True, während eine Belegung einen Tastendruck aufnimmt – eine geteilte Quelle für
        /// alle Eingabelesenden.
        public static bool Capturing { get; set; }

        /// Frame, in dem die letzte Aufnahme endete; wird bei jedem Domain-Reload zurückgesetzt.
        private static int _captureEndFrame = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            // Dropping all subscribers keeps handlers from a previous play session from being
            // called.
            Changed = null;
            Capturing = false;
            _captureEndFrame = -1;
        }

        /// Aufnahme beenden; Eingaben bleiben für den Rest dieses Frames gesperrt, damit der
        /// aufgenommene Tastendruck nicht zugleich das Spiel steuert.
        public static void EndCapture()
        {
            Capturing = false;
            // SuppressInput tests for equality with this frame number, so suppression ends as soon
            // as the frame count advances.
            _captureEndFrame = Time.frameCount;
        }

        /// Spielereingaben ignorieren: Aufnahme läuft oder endete in diesem Frame.
        public static bool SuppressInput => Capturing || Time.frameCount == _captureEndFrame;

        /// <summary>
        /// Returns the stored path or the default; stored strings are not revalidated here.
        /// </summary>
        public static string Path(Entry entry) =>
            PlayerPrefs.GetString(Prefix + entry.Id, entry.DefaultPath);

        public static string Display(Entry entry) =>
            InputControlPath.ToHumanReadableString(Path(entry),
                InputControlPath.HumanReadableStringOptions.OmitDevice);

        public static bool TrySet(Entry entry, string path, out string message)
        {
            // FindControl resolves against the devices currently present; with no match it returns
            // null, which fails the ButtonControl test below, so the path is refused.
            var control = InputSystem.FindControl(path);
            // Only buttons on a keyboard or mouse pass; Escape and Tab are refused by exact,
            // case-insensitive path comparison.
            if (control is not UnityEngine.InputSystem.Controls.ButtonControl
                || (control.device is not Keyboard && control.device is not Mouse)
                || string.Equals(path, "<Keyboard>/escape", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "<Keyboard>/tab", StringComparison.OrdinalIgnoreCase))
            {
                message = "Diese Eingabe ist reserviert oder nicht unterstützt.";
                return false;
            }

            // Compares against each other entry's effective path, stored or default: binding jump
            // to <Keyboard>/w is refused while forward still has its default W, but re-saving an
            // entry's own current path passes.
            foreach (var other in Entries)
            {
                if (other.Id != entry.Id && string.Equals(Path(other), path, StringComparison.OrdinalIgnoreCase))
                {
                    message = $"Bereits belegt: {other.Label}. Zuerst diese Belegung ändern.";
                    return false;
                }
            }

            // Save writes to disk right away instead of waiting for application exit.
            PlayerPrefs.SetString(Prefix + entry.Id, path);
            PlayerPrefs.Save();
            Changed?.Invoke();
            // Display reads the path back from PlayerPrefs, so the message shows what was just
            // stored.
            message = $"{entry.Label}: {Display(entry)} gespeichert.";
            return true;
        }

        /// <summary>
        /// Each entry is matched by name against every given action; entries whose action is absent
        /// are skipped, and Move receives one override per direction entry. Defaults are written as
        /// overrides too.
        /// </summary>
        public static void Apply(InputAction[] actions)
        {
            foreach (var entry in Entries)
            {
                foreach (var action in actions)
                {
                    if (action.name == entry.Action)
                        action.ApplyBindingOverride(entry.Index, Path(entry));
                }
            }
        }

        public static void ResetToDefaults()
        {
            // After deletion Path returns DefaultPath; actions keep their previous overrides until
            // Apply runs again.
            foreach (var entry in Entries)
                PlayerPrefs.DeleteKey(Prefix + entry.Id);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
