/*
 * Builds a settings window with three pages (general, key bindings, account) that tab buttons
 * switch between, plus a back button wired to the caller's callback. General-page controls read
 * their initial value from GameSettings and write changes straight back to it. Rows are laid out
 * top-down by threading a y cursor through Section and Row. Restoring defaults destroys the
 * window's panel and rebuilds it in the same root so the controls show the reset values.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Settings menu with a general page (controls, display, audio),
    /// a key bindings page and an account page.
    /// </summary>
    public static class SettingsPanel
    {
        /// <summary>
        /// Vertical step per control row; Section uses its own 40-pixel step.
        /// </summary>
        private const float RowHeight = 62f;
        private const float LabelWidth = 340f;
        private const float ControlWidth = 420f;

        /// <summary>Builds the panel inside the given parent and wires navigation back via the callback.</summary>
        public static GameObject Build(Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, UnityEngine.Events.UnityAction onBack, bool accountPage = false)
        {
            // BuildContent reads this 980 × 870 size back from the root, including when it
            // rebuilds after restoring defaults.
            RectTransform root = UiFactory.Rect("SettingsRoot", parent, anchor, pivot, position, new Vector2(980f, 870f));
            BuildContent(root, onBack, accountPage);
            return root.gameObject;
        }

        private static void BuildContent(RectTransform root, UnityEngine.Events.UnityAction onBack, bool accountPage = false)
        {
            Vector2 size = root.sizeDelta;

            // Backdrop + frame.
            Image panel = UiFactory.Image("SettingsPanel", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size, UiFactory.Panel, raycast: true);
            Transform panelT = panel.transform;
            Vector2 anchorTop = new Vector2(0.5f, 1f);

            // Accent bar on top of the window.
            UiFactory.Image("Accent", panelT, anchorTop, anchorTop, Vector2.zero, new Vector2(size.x, 5f), UiFactory.Accent);
            UiFactory.Text("Title", panelT, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -28f), new Vector2(600f, 44f), 34, TextAnchor.MiddleLeft, FontStyle.Bold, true).text = "EINSTELLUNGEN";

            // The CanvasGroup on the panel is handed to the key bindings page and is not used
            // anywhere else here.
            CanvasGroup fader = panel.gameObject.AddComponent<CanvasGroup>();

            // --- General page ---------------------------------------------------
            RectTransform general = UiFactory.Rect("General", panelT, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(general);

            RectTransform keys = UiFactory.Rect("Keys", panelT, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(keys);
            keys.gameObject.AddComponent<KeyBindingsPanel>().Build(fader);
            // Key bindings and account pages start hidden, leaving the general page visible.
            keys.gameObject.SetActive(false);

            RectTransform account = UiFactory.Rect("Account", panelT, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(account);
            AccountSettingsPanel.Build(account);
            account.gameObject.SetActive(false);

            // Each tab shows its own page and hides the other two.
            UiFactory.Button("GeneralTab", panelT, anchorTop, new Vector2(-305f, -94f), new Vector2(290f, 42f), "ALLGEMEIN", () => Show(general, keys, account));
            UiFactory.Button("KeysTab", panelT, anchorTop, new Vector2(0f, -94f), new Vector2(290f, 42f), "TASTENBELEGUNG", () => Show(keys, account, general));
            UiFactory.Button("AccountTab", panelT, anchorTop, new Vector2(305f, -94f), new Vector2(290f, 42f), "KONTO & DATENSCHUTZ", () => Show(account, general, keys));
            // Callers can open the window directly on the account page.
            if (accountPage) Show(account, general, keys);

            // Cursor trace: STEUERUNG at −150, its rows at −190, −252, −314; BILD at −376; TON at
            // −664; the volume row at −704.
            float y = -150f;

            Section(general, "STEUERUNG", ref y);
            // Stored range 0.02–0.3 is shown multiplied by 10, as 0.20 to 3.00.
            Row(general, "Maus-Empfindlichkeit", ref y, (t, pos) => UiFactory.Slider("Sensitivity", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 30f), 0.02f, 0.3f, GameSettings.MouseSensitivity, v => (v * 10f).ToString("0.00"), v => GameSettings.MouseSensitivity = v));
            Row(general, "Ziel-Empfindlichkeit (Visier)", ref y, (t, pos) => UiFactory.Slider("AdsSensitivity", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 30f), 0.3f, 1.5f, GameSettings.AdsSensitivity, v => $"{v * 100f:0} %", v => GameSettings.AdsSensitivity = v));
            Row(general, "Wurfbahn anzeigen", ref y, (t, pos) => UiFactory.Selector("Trajectory", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 44f), new[] { "AUS", "AN" }, GameSettings.ShowTrajectory ? 1 : 0, i => GameSettings.ShowTrajectory = i == 1));

            Section(general, "BILD", ref y);
            // Stored FOV is rounded to whole degrees.
            Row(general, "Sichtfeld (FOV)", ref y, (t, pos) => UiFactory.Slider("Fov", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 30f), 60f, 100f, GameSettings.FieldOfView, v => $"{v:0}°", v => GameSettings.FieldOfView = Mathf.Round(v)));
            // Options are the engine's quality level names, selected by index.
            Row(general, "Grafikqualität", ref y, (t, pos) => UiFactory.Selector("Quality", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 44f), QualitySettings.names, GameSettings.QualityLevel, i => GameSettings.QualityLevel = i));
            Row(general, "Vollbild", ref y, (t, pos) => UiFactory.Selector("Fullscreen", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 44f), new[] { "AUS", "AN" }, GameSettings.Fullscreen ? 1 : 0, i => GameSettings.Fullscreen = i == 1));
            Row(general, "V-Sync", ref y, (t, pos) => UiFactory.Selector("VSync", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 44f), new[] { "AUS", "AN" }, GameSettings.VSync ? 1 : 0, i => GameSettings.VSync = i == 1));

            Section(general, "TON", ref y);
            Row(general, "Gesamtlautstärke", ref y, (t, pos) => UiFactory.Slider("Volume", t, new Vector2(0f, 1f), pos, new Vector2(ControlWidth, 30f), 0f, 1f, GameSettings.MasterVolume, v => $"{v * 100f:0} %", v => GameSettings.MasterVolume = v));

            // Bottom bar.
            Vector2 anchorBottom = new Vector2(0f, 0f);
            // Back sits on the panel so it shows on every page; Defaults is parented to the
            // general page and hides with it.
            UiFactory.Button("Back", panelT, anchorBottom, new Vector2(150f, 50f), new Vector2(220f, 52f), "ZURÜCK", onBack, primary: true);
            UiFactory.Button("Defaults", general, anchorBottom, new Vector2(480f, 50f), new Vector2(380f, 52f), "STANDARD WIEDERHERSTELLEN", () =>
            {
                GameSettings.ResetToDefaults();
                // Hidden immediately because Destroy only takes effect at the end of the frame.
                // The rebuild omits accountPage, so it opens on the general page.
                panel.gameObject.SetActive(false);
                Object.Destroy(panel.gameObject);
                // Rebuild so the controls reflect the restored values.
                BuildContent(root, onBack);
            });
        }

        private static void Show(RectTransform page, params RectTransform[] others)
        {
            // Activates the page first, then deactivates every page passed in others.
            page.gameObject.SetActive(true);
            foreach (RectTransform other in others)
            {
                other.gameObject.SetActive(false);
            }
        }

        private static void Section(Transform parent, string title, ref float y)
        {
            Text label = UiFactory.Text(title, parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, y), new Vector2(600f, 30f), 17, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.text = title;
            label.color = UiFactory.Accent;
            // Section headings take 40 pixels and are indented at x 40, rows at x 60.
            y -= 40f;
        }

        private static void Row(Transform parent, string label, ref float y, System.Action<Transform, Vector2> control)
        {
            Text text = UiFactory.Text(label, parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(60f, y), new Vector2(LabelWidth, 40f), 22, TextAnchor.MiddleLeft, FontStyle.Normal, true);
            text.text = label;
            // The control is placed on its row at the given position.
            control(parent, new Vector2(610f, y));
            // The label and its control, placed at x 610, share this y before the cursor moves
            // down one row.
            y -= RowHeight;
        }
    }
}
