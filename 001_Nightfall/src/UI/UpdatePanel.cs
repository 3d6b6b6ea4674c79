/*
 * Checks for a newer build once per session and, when the update service reports one, shows a
 * modal on its own overlay canvas. CheckOnce creates a host object whose coroutine polls the
 * service's task each frame. With no update the host destroys itself; otherwise it keeps the
 * manifest, decides whether the update is mandatory and builds the panel. The primary button hands
 * the manifest to the update service and shows any error that comes back. Optional updates close
 * through a second button or Escape, which removes the overlay together with the host; mandatory
 * ones offer quitting instead.
 */
using System.Collections;
using Nightfall.Updates;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Asks the update service once per session and, if there is something newer, shows a panel with
    /// what changed. Mandatory updates cannot be dismissed; optional ones can be put off.
    ///
    /// The panel is its own canvas so it can sit above the menu and never disturbs it.
    /// </summary>
    public class UpdatePanel : MonoBehaviour
    {
        const float Width = 820f;

        UpdateManifest _manifest;
        bool _mandatory;
        Text _error;

        /// <summary>
        /// Static, so it outlives the panel and its host.
        /// </summary>
        static bool _checkedThisSession;

        /// <summary>
        /// Reset at subsystem registration, so the check runs again in each play session even when
        /// the editor skips reloading the domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _checkedThisSession = false; }

        /// <summary>Safe to call repeatedly, only checks once a session.</summary>
        public static void CheckOnce(Transform root)
        {
            if (_checkedThisSession || root == null) return;
            // Set before the check finishes, so calls made while it is still running also return
            // early.
            _checkedThisSession = true;

            // The host sits under root at first; Build moves it under the overlay.
            var host = new GameObject("UpdateCheck").AddComponent<UpdatePanel>();
            host.transform.SetParent(root, false);
            host.StartCoroutine(host.Check(root));
        }

        IEnumerator Check(Transform root)
        {
            var task = UpdateService.CheckAsync();
            while (!task.IsCompleted) yield return null;

            // The task has completed at this point, so Result does not block.
            var manifest = task.Result;
            if (!UpdateService.UpdateAvailable(manifest))
            {
                // No update: the host removes itself and nothing is shown.
                Destroy(gameObject);
                yield break;
            }

            _manifest = manifest;
            _mandatory = UpdateService.IsMandatory(manifest);
            // Both fields must be set before Build, because Build reads them.
            Build(root);
        }

        void Build(Transform root)
        {
            var go = new GameObject("Update", typeof(RectTransform));
            go.transform.SetParent(root, false);
            UiFactory.Stretch((RectTransform)go.transform);

            var canvas = go.AddComponent<Canvas>();
            // Override sorting at order 700 places the overlay above the menu's canvases, and the
            // GraphicRaycaster lets its buttons receive clicks.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 700;
            go.AddComponent<GraphicRaycaster>();
            // The host becomes a child of the overlay, so Close can remove both by destroying its
            // parent.
            transform.SetParent(go.transform, false);

            var overlay = (RectTransform)go.transform;
            UiFactory.Stretch(UiFactory.Image("Dim", overlay, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                new Color(0, 0, 0, 0.82f), true).rectTransform);

            // The mandatory panel is 40 shorter; only its height changes, while the bottom-anchored
            // hint, error and buttons keep their positions.
            float h = _mandatory ? 520f : 560f;
            var center = new Vector2(0.5f, 0.5f);
            var panel = UiFactory.Image("Panel", overlay, center, center, Vector2.zero, new Vector2(Width, h), new Color(0.035f, 0.045f, 0.06f, 0.98f), true);
            panel.rectTransform.gameObject.AddComponent<UiSlideIn>().distance = 20f;

            UiFactory.Image("TopLine", panel.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), Vector2.zero,
                new Vector2(Width, 3), _mandatory ? new Color(1f, 0.35f, 0.3f) : UiFactory.Accent);

            var topAnchor = new Vector2(0, 1);
            var kicker = UiFactory.Text("Label", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -26),
                new Vector2(700, 20), 14, TextAnchor.UpperLeft, FontStyle.Bold, false);
            kicker.text = _mandatory ? "PFLICHT-UPDATE" : "UPDATE VERFÜGBAR";
            kicker.color = _mandatory ? new Color(1f, 0.45f, 0.4f) : UiFactory.Accent;

            var title = UiFactory.Text("Title", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -50),
                new Vector2(740, 50), 38, TextAnchor.UpperLeft, FontStyle.Bold, false);
            title.text = "VERSION " + _manifest.version;

            var sub = UiFactory.Text("Sub", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -100),
                new Vector2(740, 24), 16, TextAnchor.UpperLeft, FontStyle.Normal, false);
            // The total size is added only when the manifest reports a positive value.
            sub.text = "Du spielst " + UpdateService.CurrentVersion + (_manifest.totalSize > 0
                ? "   ·   Spiel gesamt " + UpdateService.FormatSize(_manifest.totalSize) : "");
            sub.color = new Color(0.62f, 0.66f, 0.7f);

            UiFactory.Image("Divider", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -138),
                new Vector2(Width - 80, 1), new Color(1, 1, 1, 0.12f));

            var notesTitle = UiFactory.Text("NotesTitle", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -152),
                new Vector2(Width - 80, 20), 13, TextAnchor.UpperLeft, FontStyle.Bold, false);
            notesTitle.text = "ÄNDERUNGEN";
            notesTitle.color = new Color(0.62f, 0.66f, 0.7f);

            var notes = UiFactory.Text("Notes", panel.rectTransform, topAnchor, topAnchor, new Vector2(40, -176),
                new Vector2(Width - 80, 200), 17, TextAnchor.UpperLeft, FontStyle.Normal, false);
            // Notes taller than the 200-high box are cut off rather than running into the hint and
            // buttons below.
            notes.verticalOverflow = VerticalWrapMode.Truncate;
            notes.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Missing or whitespace-only notes get a default line, and literal backslash-n pairs
            // from the manifest become real line breaks.
            notes.text = string.IsNullOrWhiteSpace(_manifest.notes) ? "Verbesserungen und Fehlerbehebungen." : _manifest.notes.Replace("\\n", "\n");
            notes.color = new Color(0.84f, 0.87f, 0.92f);

            var hint = UiFactory.Text("Hint", panel.rectTransform, Vector2.zero, Vector2.zero, new Vector2(40, 96),
                new Vector2(Width - 80, 40), 13, TextAnchor.LowerLeft, FontStyle.Normal, false);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.text = _mandatory
                ? "Diese Version ist nötig, um online zu spielen. Das Spiel schließt sich, lädt nur die geänderten Dateien und startet neu."
                : "Das Spiel schließt sich, lädt nur die geänderten Dateien und startet danach neu.";
            hint.color = new Color(0.62f, 0.66f, 0.7f);

            _error = UiFactory.Text("Error", panel.rectTransform, Vector2.zero, Vector2.zero, new Vector2(40, 70),
                new Vector2(Width - 80, 24), 14, TextAnchor.LowerLeft, FontStyle.Bold, false);
            _error.color = new Color(1f, 0.45f, 0.4f);

            const float primaryWidth = 320f;
            var primary = UiFactory.Button("Update", panel.rectTransform, Vector2.zero,
                new Vector2(200, 40), new Vector2(primaryWidth, 52), "JETZT AKTUALISIEREN", StartUpdate, true);
            primary.GetComponentInChildren<Text>().fontSize = 20;

            // Optional updates get a button that calls Close; mandatory ones get a dimmed button
            // that quits the application in its place.
            if (!_mandatory)
            {
                UiFactory.Button("Later", panel.rectTransform, Vector2.zero,
                    new Vector2(480, 40), new Vector2(200, 52), "SPÄTER", Close,
                    false);
            }
            else
            {
                var quit = UiFactory.Button("Quit", panel.rectTransform, Vector2.zero,
                    new Vector2(480, 40), new Vector2(200, 52), "SPIEL BEENDEN", Application.Quit, false);
                quit.GetComponent<Image>().color = new Color(1, 1, 1, 0.06f);
            }
        }

        void StartUpdate()
        {
            // Only failure touches the panel here: the error text returned by the service is shown
            // above the buttons.
            if (!UpdateService.TryStartUpdate(_manifest, out var error) && _error != null) _error.text = error;
        }

        /// <summary>
        /// _manifest is null until the check finds an update, so Escape does nothing while the
        /// check is running, and nothing happens when no keyboard is present.
        /// </summary>
        void Update()
        {
            // a mandatory build can't be dismissed; an optional one can be, with Escape
            if (!_mandatory && _manifest != null && UnityEngine.InputSystem.Keyboard.current != null
                && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame) Close();
        }

        void Close()
        {
            UiSounds.Back();
            // Close is reachable only after Build, so the parent here is the overlay, and
            // destroying it removes the whole panel.
            if (transform.parent != null) Destroy(transform.parent.gameObject);
            Destroy(gameObject);
        }
    }
}
