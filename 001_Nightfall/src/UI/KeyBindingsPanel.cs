/*
 * Lets the player rebind the actions listed in InputBindings.Entries. Build lays out a label and a
 * key button per entry, a button click starts a capture, and Update then polls each frame for Esc
 * or a newly pressed key or mouse button. While a capture runs, InputBindings.Capturing is set and
 * the surrounding CanvasGroup is made non-interactable. Cancel undoes both; it runs before a found
 * key is handed to InputBindings.TrySet, on disable and on reset. Button captions are redrawn from
 * InputBindings.Display whenever InputBindings.Changed fires.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Tastenbelegung: jede Aktion mit ihrer Taste; ein Klick nimmt die nächste gedrückte
    /// Taste oder Maustaste auf, Esc bricht ab.
    /// </summary>
    public class KeyBindingsPanel : MonoBehaviour
    {
        /// <summary>Keyboard controls that can be pressed, by their control names.</summary>
        private static readonly string[] KeyNames =
        {
            "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m",
            "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
            "digit1", "digit2", "digit3", "digit4", "digit5", "digit6", "digit7", "digit8", "digit9", "digit0",
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash",
            "backslash", "leftBracket", "rightBracket", "minus", "equals",
            "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl",
            "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace",
            "pageDown", "pageUp", "home", "end", "insert", "delete", "capsLock",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
        };

        /// <summary>
        /// Mouse buttons are checked after the keyboard keys, so a key pressed in the same frame as
        /// a mouse button wins. Escape is in neither list, so it can only cancel.
        /// </summary>
        private static readonly string[] MouseNames = { "leftButton", "rightButton", "middleButton" };

        /// <summary>
        /// Entries per column; RowHeight is the vertical step between rows.
        /// </summary>
        private const int PerColumn = 9;
        private const float RowHeight = 62f;

        private CanvasGroup _fader;
        private Text[] _keys;
        private Text _status;
        /// <summary>
        /// Index of the entry waiting for a key, or −1 while no capture runs.
        /// </summary>
        private int _capturing = -1;
        /// <summary>
        /// The frame in which the capture began; Update skips that frame.
        /// </summary>
        private int _captureFrame;

        /// <summary>
        /// Lays out the page under this transform; fader is the window group that is disabled
        /// during a capture. Build subscribes Refresh to InputBindings.Changed, and OnDestroy
        /// removes that subscription.
        /// </summary>
        public void Build(CanvasGroup fader)
        {
            _fader = fader;
            Transform t = transform;
            Vector2 topLeft = new Vector2(0f, 1f);

            Text hint = UiFactory.Text("Hint", t, topLeft, new Vector2(0f, 0.5f), new Vector2(40f, -150f), new Vector2(900f, 30f), 17, TextAnchor.MiddleLeft, FontStyle.Bold);
            hint.text = "Belegung anklicken, dann die neue Taste drücken.  <color=#FFFFFF>ESC</color> bricht ab.";
            hint.color = UiFactory.Accent;

            var entries = InputBindings.Entries;
            _keys = new Text[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                // A copy per iteration, so each button's callback captures its own index instead
                // of the shared loop variable.
                int index = i;
                // Two columns of nine; the left one at x 30, the right one at x 490.
                float x = i < PerColumn ? 30f : 490f;
                // Rows step 62 pixels down from y −205; the tenth entry starts again at the top of
                // the right column.
                float y = -205f - (i % PerColumn) * RowHeight;
                Text label = UiFactory.Text(entries[i].Label, t, topLeft, new Vector2(0f, 0.5f), new Vector2(x + 20f, y), new Vector2(280f, 40f), 18, TextAnchor.MiddleLeft);
                label.text = entries[i].Label;
                // The button is named after the action, so "click Springen" finds it.
                Button b = UiFactory.Button(entries[i].Label, t, topLeft, new Vector2(x + 385f, y), new Vector2(150f, 44f), "", () => Capture(index));
                // The button's caption shows the bound key, and Refresh fills it in.
                _keys[i] = b.GetComponentInChildren<Text>(true);
                _keys[i].fontSize = 18;
            }

            _status = UiFactory.Text("Status", t, topLeft, new Vector2(0f, 0.5f), new Vector2(40f, -770f), new Vector2(900f, 30f), 18, TextAnchor.MiddleLeft);
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;
            _status.color = UiFactory.Muted;

            UiFactory.Button("ResetKeys", t, Vector2.zero, new Vector2(480f, 50f), new Vector2(380f, 52f), "TASTEN ZURÜCKSETZEN", () =>
            {
                // A running capture is ended first, so input is released and the ellipsis is
                // cleared before the defaults load.
                Cancel();
                InputBindings.ResetToDefaults();
                _status.text = "Standardbelegung wiederhergestellt.";
            });

            InputBindings.Changed += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            // Leaving the page mid-capture must not leave the game's input blocked.
            if (_capturing >= 0) Cancel();
        }

        private void OnDestroy()
        {
            // Without this, the static event would keep calling into a destroyed panel.
            InputBindings.Changed -= Refresh;
        }

        private void Refresh()
        {
            // this == null catches a destroyed component through Unity's overloaded comparison,
            // and _keys stays null until Build has run. The loop assumes Entries still has the
            // length Build used.
            if (this == null || _keys == null) return;
            var entries = InputBindings.Entries;
            for (int i = 0; i < entries.Length; i++)
            {
                // The row being captured shows an ellipsis in the accent colour, and every other
                // row shows its binding upper-cased.
                _keys[i].text = i == _capturing ? "…" : InputBindings.Display(entries[i]).ToUpperInvariant();
                _keys[i].color = i == _capturing ? UiFactory.Accent : UiFactory.TextColor;
            }
        }

        private void Capture(int index)
        {
            _capturing = index;
            // The click that started the capture must not be taken as the new binding.
            _captureFrame = Time.frameCount;
            // Tells InputBindings that a capture is under way; Cancel ends it through EndCapture.
            InputBindings.Capturing = true;
            // The rest of the settings window stays unclickable until a key is taken.
            if (_fader != null) _fader.interactable = false;
            _status.text = $"Neue Taste für <color=#{UiFactory.Accent.ToHex()}>{InputBindings.Entries[index].Label}</color> drücken …";
            Refresh();
        }

        private void Cancel()
        {
            _capturing = -1;
            InputBindings.EndCapture();
            if (_fader != null) _fader.interactable = true;
            Refresh();
        }

        private void Update()
        {
            // Acts only while a capture runs, and only after the frame in which it started.
            if (_capturing < 0 || Time.frameCount == _captureFrame) return;
            Keyboard keyboard = Keyboard.current;
            // Esc is checked before any other key, so it always cancels and can never become a
            // binding.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                Cancel();
                _status.text = "Abgebrochen.";
                return;
            }

            string path = PressedPath();
            // No press this frame, so keep waiting.
            if (path == null) return;
            // The entry is read before Cancel, because Cancel resets _capturing to −1.
            var entry = InputBindings.Entries[_capturing];
            // The capture state and the window are restored before TrySet runs, so a rejected key
            // still leaves input usable.
            Cancel();
            bool ok = InputBindings.TrySet(entry, path, out string message);
            // A failure plays the error sound and shows TrySet's message in red; a success shows
            // the message in the normal colour.
            if (!ok) UiSounds.Error();
            _status.text = ok ? message : $"<color=#FF8A70>{message}</color>";
        }

        /// <summary>Path of a key or mouse button pressed this frame, null if none.</summary>
        private static string PressedPath()
        {
            // Returns the first pressed control in list order, trying the keyboard before the
            // mouse.
            if (Keyboard.current != null)
            {
                foreach (string key in KeyNames)
                {
                    string path = "<Keyboard>/" + key;
                    // A path that finds no control, or a control that is not a button, is skipped.
                    if (InputSystem.FindControl(path) is UnityEngine.InputSystem.Controls.ButtonControl button && button.wasPressedThisFrame)
                        return path;
                }
            }
            if (Mouse.current != null)
            {
                foreach (string name in MouseNames)
                {
                    string path = "<Mouse>/" + name;
                    if (InputSystem.FindControl(path) is UnityEngine.InputSystem.Controls.ButtonControl button && button.wasPressedThisFrame)
                        return path;
                }
            }
            return null;
        }
    }
}
