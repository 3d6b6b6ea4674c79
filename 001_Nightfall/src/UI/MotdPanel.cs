/*
 * Shows a modal at most once per play session. ShowOnce creates a host object under the given
 * root, with its own high-sorting canvas, and starts WaitAndBuild on it. That coroutine waits up
 * to four seconds of real time for MapRotation to report its data as fetched. It then either
 * destroys the host or builds a panel with the message and up to three map cards from the
 * rotation. Close, from the button or Escape, plays a back sound and destroys the host, while the
 * static flag stays set so later ShowOnce calls do nothing.
 */
using System.Collections;
using System.Collections.Generic;
using Nightfall.Content;
using Nightfall.Game;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Shown once per session: the message of the day plus a preview of the maps in rotation.
    /// Removes itself right away if there is neither a message nor a map to show.
    /// </summary>
    public class MotdPanel : MonoBehaviour
    {
        // Reset on every play-mode entry so nothing stale leaks across runs.
        private static bool _shownThisSession;

        /// <summary>
        /// Runs before the first scene loads, so the flag is reset even when the static would
        /// otherwise keep its value between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shownThisSession = false;
        }

        private const float Width = 1080f;
        private const float Height = 640f;

        /// <summary>Spawns one panel on the given canvas if the session has not seen one yet.</summary>
        public static void ShowOnce(Transform root, MapDefinition[] maps)
        {
            // The flag is set before anything is built, so a second call this session returns
            // early even if the first panel later destroys itself for lack of content.
            if (_shownThisSession || root == null) return;
            _shownThisSession = true;

            GameObject host = new GameObject("MOTD", typeof(RectTransform));
            host.transform.SetParent(root, false);
            UiFactory.Stretch((RectTransform)host.transform);
            // Own canvas with overridden sorting so it always draws above the menu.
            Canvas canvas = host.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            // This separate canvas needs its own raycaster for the close button to receive clicks.
            host.AddComponent<GraphicRaycaster>();
            // The coroutine runs on the panel component itself, so destroying the host also stops
            // it.
            host.AddComponent<MotdPanel>().StartCoroutine(
                host.GetComponent<MotdPanel>().WaitAndBuild(maps));
        }

        /// <summary>
        /// Uses realtimeSinceStartup, so a time scale of zero does not stretch the four-second
        /// wait. After the timeout it continues with whatever MapRotation currently holds.
        /// </summary>
        private IEnumerator WaitAndBuild(MapDefinition[] maps)
        {
            // The rotation data is usually already in by now; wait a few seconds at most.
            float until = Time.realtimeSinceStartup + 4f;
            while (!MapRotation.Fetched && Time.realtimeSinceStartup < until) yield return null;

            MapRotation.MotdData motd = MapRotation.Motd;
            List<MapDefinition> rotation = RotationMaps(maps);
            bool hasMotd = !string.IsNullOrWhiteSpace(motd?.text);
            // A non-blank title alone counts as content; otherwise this section counts only when
            // at least one allowed map remains.
            bool hasRotation = motd != null && !string.IsNullOrWhiteSpace(motd.title)
                ? true : rotation.Count > 0;
            // With nothing to show, the host removes itself before any visuals are created.
            if (!hasMotd && !hasRotation)
            {
                Destroy(gameObject);
                yield break;
            }
            Build(motd, rotation);
        }

        /// <summary>The allowed maps in the given order, without duplicates.</summary>
        private static List<MapDefinition> RotationMaps(MapDefinition[] maps)
        {
            List<MapDefinition> list = new List<MapDefinition>();
            if (maps == null) return list;
            foreach (MapDefinition map in maps)
            {
                // Nulls, disallowed maps and repeats are skipped, and each map keeps its first
                // position: [A, B, A] gives [A, B].
                if (map != null && MapRotation.AllowsMap(map) && !list.Contains(map))
                    list.Add(map);
            }
            return list;
        }

        private void Build(MapRotation.MotdData motd, List<MapDefinition> rotation)
        {
            RectTransform host = (RectTransform)transform;
            // Stretched to cover the whole screen behind the panel.
            UiFactory.Stretch(UiFactory.Image("Dim", host, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.72f), true).rectTransform);

            Vector2 mid = new Vector2(0.5f, 0.5f);
            Image panel = UiFactory.Image("Panel", host, mid, mid, Vector2.zero,
                new Vector2(Width, Height), new Color(0.035f, 0.045f, 0.06f, 0.97f), true);
            RectTransform root = panel.rectTransform;
            panel.gameObject.AddComponent<UiSlideIn>().distance = 20f;
            UiFactory.Image("TopLine", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(Width, 3f), UiFactory.Accent);

            Vector2 topLeft = new Vector2(0f, 1f);
            Text kicker = UiFactory.Text("Label", root, topLeft, topLeft,
                new Vector2(40f, -26f), new Vector2(700f, 20f), 14, TextAnchor.UpperLeft, FontStyle.Bold, false);
            kicker.text = "NACHRICHT DES TAGES";
            kicker.color = UiFactory.Accent;
            Text title = UiFactory.Text("Title", root, topLeft, topLeft,
                new Vector2(40f, -50f), new Vector2(940f, 50f), 34, TextAnchor.UpperLeft, FontStyle.Bold, false);
            // A blank title falls back to a fixed welcome line; a non-blank one is shown in upper
            // case.
            title.text = string.IsNullOrWhiteSpace(motd?.title) ? "WILLKOMMEN BEI NIGHTFALL" : motd.title.ToUpperInvariant();

            Text body = UiFactory.Text("Body", root, topLeft, topLeft,
                new Vector2(40f, -104f), new Vector2(1000f, 150f), 18, TextAnchor.UpperLeft, FontStyle.Normal, false);
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.verticalOverflow = VerticalWrapMode.Truncate;
            // Literal backslash-n sequences in the message become real line breaks; blank text
            // falls back to a default greeting.
            body.text = string.IsNullOrWhiteSpace(motd?.text) ? "Viel Spaß im Einsatz!"
                : motd.text.Replace("\\n", "\n");
            body.color = new Color(0.82f, 0.85f, 0.9f);

            Button close = UiFactory.Button("Close", root, new Vector2(1f, 1f),
                new Vector2(-34f, -34f), new Vector2(44f, 44f), "", Close);
            close.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.06f);
            // Two thin bars rotated by plus and minus 45 degrees draw the X on the close button,
            // which has no label.
            foreach (float angle in new[] { 45f, -45f })
                UiFactory.Image("X", close.transform, mid, mid, Vector2.zero,
                    new Vector2(22f, 3f), Color.white).rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);

            // Rotation preview.
            UiFactory.Image("Divider", root, topLeft, topLeft, new Vector2(40f, -268f),
                new Vector2(1000f, 1f), new Color(1f, 1f, 1f, 0.12f));
            Text rotTitle = UiFactory.Text("RotationTitle", root, topLeft, topLeft,
                new Vector2(40f, -284f), new Vector2(1000f, 24f), 16, TextAnchor.UpperLeft, FontStyle.Bold, false);
            rotTitle.text = "KARTEN-ROTATION"
                + (string.IsNullOrEmpty(MapRotation.Name) ? "" : "  <color=#FFB45A>" + MapRotation.Name.ToUpperInvariant() + "</color>");
            rotTitle.color = new Color(0.62f, 0.66f, 0.7f);

            string modes = ModeNames();
            // Card width comes from the number of cards, clamped to 1..3. Two cards give (1000 −
            // 20) / 2 = 490, capped at 320; three give (1000 − 40) / 3 = 320.
            int shownCards = Mathf.Clamp(rotation.Count, 1, 3);
            float cardWidth = Mathf.Min(320f, (1000f - (shownCards - 1) * 20f) / shownCards);
            // Only the first three maps of the rotation are drawn.
            for (int i = 0; i < rotation.Count && i < 3; i++)
            {
                MapDefinition map = rotation[i];
                Image card = UiFactory.Image("Map", root, topLeft, topLeft,
                    new Vector2(40f + i * (cardWidth + 20f), -318f), new Vector2(cardWidth, 280f),
                    new Color(1f, 1f, 1f, 0.04f));
                RawImage shot = UiFactory.RawImage("Shot", card.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    Vector2.zero, new Vector2(cardWidth, cardWidth * 9f / 16f), map.screenshot, Color.white);
                // Hidden when the map has no screenshot, so no empty white rectangle is drawn.
                shot.enabled = map.screenshot != null;

                Text name = UiFactory.Text("Name", card.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(14f, 34f), new Vector2(cardWidth - 28f, 30f), 22, TextAnchor.LowerLeft, FontStyle.Bold, false);
                name.text = map.displayName.ToUpperInvariant();
                Text modesText = UiFactory.Text("Modes", card.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(14f, 12f), new Vector2(cardWidth - 28f, 20f), 13, TextAnchor.LowerLeft, FontStyle.Bold, false);
                // Every card shows the same mode list, because ModeNames depends only on the
                // rotation and not on the map.
                modesText.text = modes;
                modesText.color = UiFactory.Accent;
            }

            if (rotation.Count == 0)
            {
                Text none = UiFactory.Text("None", root, topLeft, topLeft, new Vector2(40f, -320f),
                    new Vector2(1000f, 24f), 16, TextAnchor.UpperLeft, FontStyle.Normal, false);
                // Empty because the rotation names no map, or because none of its maps is here.
                none.text = MapRotation.Current.maps.Length == 0 ? "Alle Karten sind aktiv." : "Keine Karte ist in der Rotation.";
                none.color = new Color(0.62f, 0.66f, 0.7f);
            }
        }

        /// <summary>
        /// Lists every GameMode value the rotation allows, in enum order, joined with a dot
        /// separator.
        /// </summary>
        private static string ModeNames()
        {
            List<string> names = new List<string>();
            foreach (GameMode mode in System.Enum.GetValues(typeof(GameMode)))
            {
                if (MapRotation.AllowsMode(mode)) names.Add(MatchRules.Name(mode));
            }
            return string.Join("  ·  ", names);
        }

        private void Update()
        {
            // Escape closes the panel the same way the button does.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Close();
        }

        private void Close()
        {
            UiSounds.Back();
            Destroy(gameObject);
        }
    }
}
