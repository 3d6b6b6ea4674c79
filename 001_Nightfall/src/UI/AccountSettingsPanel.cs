using System;
using System.Threading.Tasks;
using Nightfall.Accounts;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Konto &amp; Datenschutz: Anzeigename ändern, Daten exportieren, Konto löschen (mit
    /// Rückfrage).
    /// </summary>
    public class AccountSettingsPanel : MonoBehaviour
    {
        private Text _info, _status;
        private InputField _name;
        private Button _rename, _export, _delete, _confirm, _cancel;
        private bool _busy;

        public static AccountSettingsPanel Build(Transform parent)
        {
            AccountSettingsPanel p = parent.gameObject.AddComponent<AccountSettingsPanel>();
            Vector2 topLeft = new Vector2(0f, 1f);

            Section(parent, "KONTO", -150f);
            p._info = UiFactory.Text("Info", parent, topLeft, new Vector2(0f, 1f), new Vector2(60f, -172f), new Vector2(880f, 56f), 18, TextAnchor.UpperLeft);
            p._info.lineSpacing = 1.2f;

            Section(parent, "ANZEIGENAME", -262f);
            p._name = UiFactory.Input("DisplayName", parent, topLeft, new Vector2(320f, -306f), new Vector2(520f, 50f),
                "3–20 Zeichen, ohne Leerzeichen", AccountService.DisplayName, 20);
            p._rename = UiFactory.Button("ChangeName", parent, topLeft, new Vector2(770f, -306f), new Vector2(300f, 50f), "NAME ÄNDERN", p.ChangeName);
            Note(parent, "Der #Code hinter dem Namen wird automatisch vergeben.", -348f);

            Section(parent, "DATENSCHUTZ", -400f);
            Note(parent, "Speichert alle Spielerdaten (Profil, Statistik, Klassen, Waffen, Operatoren) als JSON-Datei im Datenordner.", -440f);
            p._export = UiFactory.Button("Export", parent, topLeft, new Vector2(250f, -492f), new Vector2(380f, 50f), "DATEN EXPORTIEREN", p.Export);

            Section(parent, "KONTO LÖSCHEN", -556f);
            Note(parent, "Löscht dein Konto und alle Spielerdaten endgültig. Das lässt sich nicht rückgängig machen.", -596f);
            p._delete = UiFactory.Button("Delete", parent, topLeft, new Vector2(250f, -648f), new Vector2(380f, 50f), "KONTO LÖSCHEN", p.AskDelete);
            p._confirm = UiFactory.Button("ConfirmDelete", parent, topLeft, new Vector2(250f, -648f), new Vector2(380f, 50f), "ENDGÜLTIG LÖSCHEN", p.Delete, primary: true);
            p._cancel = UiFactory.Button("CancelDelete", parent, topLeft, new Vector2(650f, -648f), new Vector2(380f, 50f), "ABBRECHEN", p.CancelDelete);
            p._confirm.gameObject.SetActive(false);
            p._cancel.gameObject.SetActive(false);

            p._status = UiFactory.Text("Status", parent, topLeft, new Vector2(0f, 1f), new Vector2(40f, -690f), new Vector2(900f, 60f), 17, TextAnchor.UpperLeft);
            p._status.horizontalOverflow = HorizontalWrapMode.Wrap;
            p._status.color = UiFactory.Muted;

            p.Refresh();
            AccountService.Changed += p.Refresh;
            return p;
        }

        private void OnDestroy()
        {
            AccountService.Changed -= Refresh;
        }

        private void Refresh()
        {
            if (this == null) return;
            string kind = AccountService.State == AccountService.AccountState.Guest
                ? "Gastkonto"
                : $"Konto {AccountService.Username}";
            _info.text = $"Angemeldet als <b>{AccountService.DisplayName}</b>  ·  {kind}\n"
                + $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.Muted)}>Spieler-ID: {AccountService.PlayerId ?? "—"}</color>";
            if (!_name.isFocused) _name.text = AccountService.DisplayName;
        }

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

        private async void Run(string working, Func<Task<string>> action, Func<Exception, string> describe)
        {
            // One request at a time; clicks during a request are dropped.
            if (_busy) return;
            SetBusy(true);
            _status.text = $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.Accent)}>{working}</color>";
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
                result = describe(e);
                ok = false;
            }
            // The page may have been torn down meanwhile (tab change, account deleted).
            if (this == null) return;
            SetBusy(false);
            ShowDelete();
            if (!ok) UiSounds.Error();
            _status.text = ok ? result : $"<color=#FF8A70>{result}</color>";
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            foreach (Button b in new[] { _rename, _export, _delete, _confirm, _cancel }) b.interactable = !busy;
        }

        private static void Section(Transform parent, string title, float y)
        {
            Text label = UiFactory.Text(title, parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, y), new Vector2(600f, 30f), 17, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.text = title;
            label.color = UiFactory.Accent;
        }

        private static void Note(Transform parent, string text, float y)
        {
            Text note = UiFactory.Text("Note", parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(60f, y), new Vector2(880f, 30f), 15, TextAnchor.MiddleLeft);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            note.text = text;
            note.color = UiFactory.Muted;
        }
    }
}
