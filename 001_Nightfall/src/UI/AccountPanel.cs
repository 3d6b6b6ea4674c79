/*
 * Builds the account card of the start menu in code and handles its three actions: sign in, sign
 * up and play as guest. Build creates the card, its fields, buttons and status text, and wires
 * each button to a method that hands an AccountService call to Run. Run checks the input, locks
 * all three buttons through SetBusy, awaits the call and then either clears the password and
 * invokes the callback given to Build, or shows the text from AccountService.Describe.
 * ShowResuming and ShowIdle lock and release the same buttons from outside while an earlier
 * session is being resumed.
 */
using System;
using Nightfall.Accounts;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Konto-Seite des Startmenüs: anmelden, registrieren, als Gast spielen.
    /// </summary>
    public class AccountPanel : MonoBehaviour
    {
        /// <summary>
        /// These fields are assigned only in Build, so the panel has to be created through Build
        /// before Run, SetBusy or the Show methods are used.
        /// </summary>
        InputField _user; InputField _password; Text _status;
        /// <summary>
        /// Holds the sign-in, sign-up and guest buttons so SetBusy can switch them together.
        /// </summary>
        Button[] _buttons;
        Action _onSignedIn;
        /// <summary>
        /// True while a request or a resume is running; Run returns at once while it is set, so
        /// repeated clicks start only one request.
        /// </summary>
        bool _busy;

        /// <summary>
        /// The card is 560 by 560, anchored at the middle of the parent's left edge and shifted 90
        /// right and 20 down; the other elements are placed from the card's top, top-left or bottom
        /// centre.
        /// </summary>
        public static AccountPanel Build(Transform parent, Color accent, Action onSignedIn)
        {
            Vector2 left = new Vector2(0f, 0.5f);
            Image card = UiFactory.Image("AccountScreen", parent, left, left, new Vector2(90f, -20f),
                new Vector2(560f, 560f), UiFactory.Panel);
            AccountPanel p = card.gameObject.AddComponent<AccountPanel>();
            p._onSignedIn = onSignedIn;
            Transform t = card.transform;
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 topLeft = new Vector2(0f, 1f);
            UiFactory.Image("Accent", t, top, top, Vector2.zero, new Vector2(560f, 5f), accent, false);

            UiFactory.Text("Title", t, topLeft, topLeft, new Vector2(40f, -28f), new Vector2(480f, 44f),
                34, TextAnchor.MiddleLeft, FontStyle.Bold).text = "KONTO";
            Text sub = UiFactory.Text("Sub", t, topLeft, topLeft, new Vector2(40f, -76f),
                new Vector2(480f, 44f), 16, TextAnchor.UpperLeft);
            sub.horizontalOverflow = HorizontalWrapMode.Wrap;
            sub.text = "Melde dich an, damit Klassen, Level und Statistiken auf jedem Gerät verfügbar sind.";
            sub.color = UiFactory.Muted;

            Label(t, "BENUTZERNAME", -136f);
            // Prefilled with the name that Run stores under the same key after a successful
            // sign-in or sign-up.
            p._user = UiFactory.Input("User", t, top, new Vector2(0, -182), new Vector2(480, 50),
                "3–20 Zeichen", PlayerPrefs.GetString("nightfall.account.lastUser", ""), 20);
            Label(t, "PASSWORT", -226f);
            p._password = UiFactory.Input("Password", t, top, new Vector2(0, -272), new Vector2(480, 50),
                "Passwort", "", 30);
            p._password.contentType = InputField.ContentType.Password;
            // Refreshes the shown text so the password content type takes effect at once.
            p._password.ForceLabelUpdate();

            Button login = UiFactory.Button("SignIn", t, top, new Vector2(0, -346), new Vector2(480, 56),
                "ANMELDEN", p.SignIn, true);
            Button signUp = UiFactory.Button("SignUp", t, top, new Vector2(-122, -414), new Vector2(236, 50),
                "REGISTRIEREN", p.SignUp);
            Button guest = UiFactory.Button("Guest", t, top, new Vector2(122, -414), new Vector2(236, 50),
                "ALS GAST SPIELEN", p.Guest);
            p._buttons = new[] { login, signUp, guest };

            p._status = UiFactory.Text("Status", t, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 30), new Vector2(480, 80), 16, TextAnchor.MiddleCenter);
            p._status.horizontalOverflow = HorizontalWrapMode.Wrap;
            p._status.text = "Gäste können später ein Konto anlegen und behalten ihren Fortschritt.";
            p._status.color = UiFactory.Muted;

            Text notice = UiFactory.Text("Privacy", t, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, -54f), new Vector2(520f, 44f), 13, TextAnchor.UpperCenter);
            notice.horizontalOverflow = HorizontalWrapMode.Wrap;
            notice.color = UiFactory.Muted;
            notice.text = "Gespeichert werden Spieler-ID, Name, Fortschritt und Klassen (Unity Gaming Services). Export, Namensänderung und Löschung: Einstellungen › Konto & Datenschutz.";
            card.gameObject.AddComponent<UiSlideIn>();
            return p;
        }

        /// <summary>
        /// Adds a bold, muted caption 40 in from the card's left edge at height y, just above its
        /// input field; the caption text is also used as the object name.
        /// </summary>
        static void Label(Transform p, string text, float y)
        {
            Text l = UiFactory.Text(text, p, new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, y),
                new Vector2(480, 22), 14, TextAnchor.UpperLeft, FontStyle.Bold);
            l.text = text; l.color = UiFactory.Muted;
        }

        /// <summary>Während die vorige Sitzung fortgesetzt wird: Knöpfe gesperrt,
        ///         Statustext zeigt den Vorgang.</summary>
        public void ShowResuming()
        {
            SetBusy(true);
            _status.text = "Anmeldung wird fortgesetzt …";
        }

        /// <summary>Fortsetzen der vorigen Sitzung ist abgeschlossen oder
        ///         gescheitert: gibt die Knöpfe wieder frei und zeigt optional
        ///         eine Meldung.</summary>
        public void ShowIdle(string message = null)
        {
            SetBusy(false);
            if (message != null) _status.text = message;
        }

        /// <summary>
        /// Only the user name is trimmed; the password is passed exactly as typed.
        /// </summary>
        void SignIn() => Run("MELDE AN …",
            () => AccountService.SignInAsync(_user.text.Trim(), _password.text));

        void SignUp() => Run("ERSTELLE KONTO …",
            () => AccountService.SignUpAsync(_user.text.Trim(), _password.text));

        /// <summary>
        /// The guest path skips the length check in Run and stores no last user name.
        /// </summary>
        void Guest() => Run("MELDE ALS GAST AN …",
            () => AccountService.SignInGuestAsync(), needsCredentials: false);

        /// <summary>
        /// A user name under 3 characters after trimming, or a password under 8, stops the request
        /// with the error sound and leaves the buttons free. For example, "ab" fails, while "abc"
        /// with an 8-character password passes.
        /// </summary>
        async void Run(string status, Func<System.Threading.Tasks.Task> action, bool needsCredentials = true)
        {
            if (_busy) return;
            if (needsCredentials)
            {
                if (_user.text.Trim().Length < 3 || _password.text.Length < 8)
                {
                    UiSounds.Error();
                    _status.text = "<color=#FF8A70>Benutzername (mind. 3 Zeichen) und Passwort (mind. 8 Zeichen) eingeben.</color>";
                    return;
                }
            }
            SetBusy(true);
            // Shows the action text in the accent colour, written as a rich-text RGB hex tag.
            _status.text = "<color=#" + ColorUtility.ToHtmlStringRGB(UiFactory.Accent) + ">" + status + "</color>";
            try
            {
                await action();
                // Reached only when the awaited call finished without an exception, so a failed
                // sign-in never replaces the stored name.
                if (needsCredentials) PlayerPrefs.SetString("nightfall.account.lastUser", _user.text.Trim());
                // Das Panel kann während der Anmeldung abgebaut worden sein.
                if (this == null) return;
                // The buttons are freed before the callback runs, so the panel is idle again
                // whatever the callback does.
                _password.text = "";
                SetBusy(false);
                _onSignedIn?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Konto: {e}");
                // Same destroyed-object check as on the success path, before any UI is touched.
                if (this == null) return;
                UiSounds.Error();
                SetBusy(false);
                _status.text = "<color=#FF8A70>" + AccountService.Describe(e) + "</color>";
            }
        }

        /// <summary>
        /// Shared by Run and the Show methods, so ShowIdle also frees buttons that Run locked, and
        /// the reverse.
        /// </summary>
        void SetBusy(bool busy)
        {
            _busy = busy;
            foreach (Button b in _buttons) b.interactable = !busy;
        }
    }
}
