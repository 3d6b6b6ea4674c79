/*
 * Builds and runs the account and privacy page inside a given parent: a guest sign-up row, a
 * display-name editor, a data export button and a two-step account deletion. Build creates the
 * controls and fills them through Refresh. It then subscribes Refresh to AccountService.Changed,
 * and OnDestroy unsubscribes it again. Each action button goes through Run, which allows one
 * asynchronous AccountService request at a time and writes a working message to the status line,
 * then the result or a described error. The delete button only swaps itself for a confirm and a
 * cancel button, and ShowDelete restores it after a cancel or any finished request.
 */
using System;
using System.Threading.Tasks;
using Nightfall.Accounts;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Konto &amp; Datenschutz: als Gast ein Konto anlegen, Anzeigename ändern, Daten exportieren,
    /// Konto löschen (mit Rückfrage).
    /// </summary>
    public class AccountSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// _info shows who is signed in, while _status shows the progress, result or error of the
        /// last action.
        /// </summary>
        private Text _info, _status;
        private InputField _name, _user, _password;
        private Button _signUp, _rename, _export, _delete, _confirm, _cancel;
        private GameObject _guest;
        /// <summary>
        /// True while a Run request is pending, and Run and AskDelete ignore clicks while it is
        /// set.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Adds the panel as a component on the parent's own GameObject and lays every control out
        /// on that parent. Destroying that object is therefore what triggers OnDestroy and the
        /// unsubscribe.
        /// </summary>
        public static AccountSettingsPanel Build(Transform parent)
        {
            AccountSettingsPanel p = parent.gameObject.AddComponent<AccountSettingsPanel>();
            Vector2 topLeft = new Vector2(0f, 1f);

            // Headings, notes and controls sit at fixed offsets from the top-left corner, so
            // moving one row means shifting its neighbours by hand.
            Section(parent, "KONTO", -150f);
            p._info = UiFactory.Text("Info", parent, topLeft, new Vector2(0f, 1f), new Vector2(60f, -172f), new Vector2(880f, 56f), 18, TextAnchor.UpperLeft);
            p._info.lineSpacing = 1.2f;

            // Guests only: username and password are attached to the guest, who keeps its ID and data.
            RectTransform guest = UiFactory.Rect("GuestSignUp", parent, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // Stretched over the parent so the guest controls share the same top-left coordinates
            // as everything else. Refresh shows or hides this whole group.
            UiFactory.Stretch(guest);
            p._guest = guest.gameObject;
            p._user = UiFactory.Input("User", guest, topLeft, new Vector2(190f, -262f), new Vector2(260f, 50f), "Benutzername", "", 20);
            p._password = UiFactory.Input("Password", guest, topLeft, new Vector2(470f, -262f), new Vector2(260f, 50f), "Passwort", "", 30);
            // The content type is switched after the field exists, so the label is forced to
            // redraw in masked form.
            p._password.contentType = InputField.ContentType.Password;
            p._password.ForceLabelUpdate();
            p._signUp = UiFactory.Button("SignUp", guest, topLeft, new Vector2(770f, -262f), new Vector2(300f, 50f), "KONTO ANLEGEN", p.SignUp);

            Section(parent, "ANZEIGENAME", -322f);
            p._name = UiFactory.Input("DisplayName", parent, topLeft, new Vector2(320f, -366f), new Vector2(520f, 50f),
                "3–20 Zeichen, ohne Leerzeichen", AccountService.DisplayName, 20);
            p._rename = UiFactory.Button("ChangeName", parent, topLeft, new Vector2(770f, -366f), new Vector2(300f, 50f), "NAME ÄNDERN", p.ChangeName);
            Note(parent, "Der #Code hinter dem Namen wird automatisch vergeben.", -408f);

            Section(parent, "DATENSCHUTZ", -460f);
            Note(parent, "Speichert alle Spielerdaten (Profil, Statistik, Klassen, Waffen, Operatoren) als JSON-Datei im Datenordner.", -500f);
            p._export = UiFactory.Button("Export", parent, topLeft, new Vector2(250f, -552f), new Vector2(380f, 50f), "DATEN EXPORTIEREN", p.Export);

            Section(parent, "KONTO LÖSCHEN", -616f);
            Note(parent, "Löscht dein Konto und alle Spielerdaten endgültig. Das lässt sich nicht rückgängig machen.", -656f);
            p._delete = UiFactory.Button("Delete", parent, topLeft, new Vector2(250f, -708f), new Vector2(380f, 50f), "KONTO LÖSCHEN", p.AskDelete);
            // Occupies the same rectangle as the delete button, and only one of them is visible at
            // a time.
            p._confirm = UiFactory.Button("ConfirmDelete", parent, topLeft, new Vector2(250f, -708f), new Vector2(380f, 50f), "ENDGÜLTIG LÖSCHEN", p.Delete, primary: true);
            p._cancel = UiFactory.Button("CancelDelete", parent, topLeft, new Vector2(650f, -708f), new Vector2(380f, 50f), "ABBRECHEN", p.CancelDelete);
            p._confirm.gameObject.SetActive(false);
            p._cancel.gameObject.SetActive(false);

            p._status = UiFactory.Text("Status", parent, topLeft, new Vector2(0f, 1f), new Vector2(40f, -750f), new Vector2(900f, 40f), 17, TextAnchor.UpperLeft);
            p._status.horizontalOverflow = HorizontalWrapMode.Wrap;
            p._status.color = UiFactory.Muted;

            // Fills the labels now, and again on every AccountService.Changed event.
            p.Refresh();
            AccountService.Changed += p.Refresh;
            return p;
        }

        private void OnDestroy()
        {
            // Removes the handler from the static event so it no longer calls into a destroyed
            // panel.
            AccountService.Changed -= Refresh;
        }

        private void Refresh()
        {
            // A destroyed Unity object compares equal to null, so a Changed event arriving after
            // destruction stops here instead of touching destroyed UI.
            if (this == null) return;
            bool guest = AccountService.State == AccountService.AccountState.Guest;
            _guest.SetActive(guest);
            string kind = guest
                ? "Gastkonto"
                : $"Konto {AccountService.Username}";
            // A null PlayerId is shown as a dash.
            _info.text = $"Angemeldet als <b>{AccountService.DisplayName}</b>  ·  {kind}\n"
                + $"<color=#{UiFactory.Muted.ToHex()}>Spieler-ID: {AccountService.PlayerId ?? "—"}</color>";
            // The field is overwritten only while it has no focus, so an account change does not
            // discard a name the user is typing.
            if (!_name.isFocused) _name.text = AccountService.DisplayName;
        }

        /// <summary>
        /// The username is trimmed and the password is passed as typed; AccountService.Describe
        /// turns a failure into the status text.
        /// </summary>
        private void SignUp() => Run("KONTO WIRD ANGELEGT …", async () =>
        {
            await AccountService.SignUpAsync(_user.text.Trim(), _password.text);
            return $"Konto <b>{AccountService.Username}</b> angelegt: Spieler-ID und Fortschritt bleiben erhalten.";
        }, AccountService.Describe);

        /// <summary>
        /// An ArgumentException message is shown unchanged, while any other exception gets a
        /// prefix.
        /// </summary>
        private void ChangeName() => Run("NAME WIRD GEÄNDERT …", async () =>
        {
            await AccountService.ChangeDisplayNameAsync(_name.text);
            return $"Anzeigename ist jetzt <b>{AccountService.DisplayName}</b>.";
        }, e => e is ArgumentException ? e.Message : "Name konnte nicht geändert werden: " + e.Message);

        private void Export() => Run("DATEN WERDEN EXPORTIERT …", async () =>
        {
            string path = await AccountService.ExportDataAsync();
            return "Export gespeichert: " + path;
        }, e => "Export fehlgeschlagen: " + e.Message);

        /// <summary>
        /// First step of deletion: it only swaps the buttons and asks in the status line, and
        /// nothing is deleted until the confirm button runs Delete.
        /// </summary>
        private void AskDelete()
        {
            if (_busy) return;
            _delete.gameObject.SetActive(false);
            _confirm.gameObject.SetActive(true);
            _cancel.gameObject.SetActive(true);
            _status.text = "<color=#FF8A70>Konto und alle Daten wirklich endgültig löschen?</color>";
        }

        private void CancelDelete()
        {
            ShowDelete();
            _status.text = "Löschen abgebrochen.";
        }

        /// <summary>
        /// Also called by Run after every finished request, so the confirm step does not stay open
        /// once a request is done.
        /// </summary>
        private void ShowDelete()
        {
            _delete.gameObject.SetActive(true);
            _confirm.gameObject.SetActive(false);
            _cancel.gameObject.SetActive(false);
        }

        private void Delete() => Run("KONTO WIRD GELÖSCHT …", async () =>
        {
            // Once deleted the account is signed out and the menu returns to the account screen.
            await AccountService.DeleteAccountAsync();
            return "Konto gelöscht.";
        }, e => "Löschen fehlgeschlagen: " + e.Message);

        /// <summary>
        /// Runs as a fire-and-forget button callback that is never awaited, so exceptions from the
        /// action are caught here and turned into status text. For example, a failed export shows
        /// "Export fehlgeschlagen: " plus the message in red and plays the error sound.
        /// </summary>
        private async void Run(string working, Func<Task<string>> action, Func<Exception, string> describe)
        {
            // One request at a time; clicks during a request are dropped.
            if (_busy) return;
            // Takes effect before the first await, so the busy flag and the disabled buttons
            // already block a second click.
            SetBusy(true);
            _status.text = $"<color=#{UiFactory.Accent.ToHex()}>{working}</color>";
            string result;
            bool ok;
            try
            {
                result = await action();
                ok = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Konto: {e}");
                // The full exception goes to the log, and the describe delegate decides what the
                // player reads.
                result = describe(e);
                ok = false;
            }
            // The page may have been torn down meanwhile (tab change, account deleted).
            if (this == null) return;
            // Reached only if the panel still exists; then the buttons come back and the delete
            // row returns to its single button.
            SetBusy(false);
            ShowDelete();
            if (!ok) UiSounds.Error();
            _status.text = ok ? result : $"<color=#FF8A70>{result}</color>";
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Builds a new array of the six buttons on each call.
            foreach (Button b in new[] { _signUp, _rename, _export, _delete, _confirm, _cancel }) b.interactable = !busy;
        }

        /// <summary>
        /// Bold accent-coloured heading, 40 units from the left at the given offset from the top.
        /// </summary>
        private static void Section(Transform parent, string title, float y)
        {
            Text label = UiFactory.Text(title, parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, y), new Vector2(600f, 30f), 17, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.text = title;
            label.color = UiFactory.Accent;
        }

        /// <summary>
        /// Muted, wrapping hint text indented to 60 units, which is 20 more than the headings.
        /// </summary>
        private static void Note(Transform parent, string text, float y)
        {
            Text note = UiFactory.Text("Note", parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(60f, y), new Vector2(880f, 30f), 15, TextAnchor.MiddleLeft);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            note.text = text;
            note.color = UiFactory.Muted;
        }
    }
}
