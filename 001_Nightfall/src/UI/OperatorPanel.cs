/*
 * Builds the operator menu page and rebuilds its content from scratch whenever the faction, the
 * stored selection or the player's level changes. Build makes the fixed frame once and subscribes
 * Refresh to OperatorSelection.Changed and Progression.Changed, and OnDestroy removes both
 * handlers. Refresh reads the faction held in _faction, the catalog and the stored choice, then
 * lays out faction, operator and skin buttons from top to bottom. The buttons write through Pick
 * and SetSkin to OperatorSelection, and each choice is also shown on the menu figure through
 * MenuOperatorPreview.
 */
using Nightfall.Accounts;
using Nightfall.Menu;
using Nightfall.Operators;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Operator-Seite: je Fraktion Figur und Tarnung wählen; die Menüfigur zeigt die Wahl.
    /// Gesperrte Tarnungen nennen ihr Level.
    /// </summary>
    public class OperatorPanel : MonoBehaviour
    {
        private RectTransform _content;
        private int _faction;

        /// <summary>
        /// Title, accent and hint are children of the screen, not of _content, so Refresh can wipe
        /// and refill _content without touching them.
        /// </summary>
        public static GameObject Build(Transform parent)
        {
            Vector2 left = new Vector2(0f, 0.5f);
            Image screen = UiFactory.Image("OperatorScreen", parent, left, left, new Vector2(90f, -50f), new Vector2(640f, 720f), UiFactory.Panel, raycast: true);
            screen.gameObject.AddComponent<UiSlideIn>();
            Transform t = screen.transform;
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 topLeft = new Vector2(0f, 1f);
            UiFactory.Image("Accent", t, top, top, Vector2.zero, new Vector2(640f, 5f), UiFactory.Accent);
            UiFactory.Text("Title", t, topLeft, topLeft, new Vector2(40f, -28f), new Vector2(560f, 44f), 34, TextAnchor.MiddleLeft, FontStyle.Bold).text = "OPERATOR";

            OperatorPanel panel = screen.gameObject.AddComponent<OperatorPanel>();
            panel._content = UiFactory.Rect("Content", t, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(panel._content);

            Text hint = UiFactory.Text("Hint", t, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(560f, 50f), 15, TextAnchor.MiddleCenter);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.color = UiFactory.Muted;
            hint.text = "Die Wahl gilt je Fraktion: Im Match trägst du den Operator der Seite, auf der dein Team spielt.";

            panel.Refresh();
            // Each subscription here is matched by an unsubscribe in OnDestroy; adding one without
            // the other leaves a static event holding a handler for this panel.
            OperatorSelection.Changed += panel.Refresh;
            Progression.Changed += panel.Refresh;
            return screen.gameObject;
        }

        private void OnEnable()
        {
            // AddComponent enables the panel before Build has made its content.
            if (_content == null) return;
            Refresh();
            MenuOperatorPreview.Show(OperatorSelection.Resolve(_faction));
        }

        private void OnDestroy()
        {
            OperatorSelection.Changed -= Refresh;
            Progression.Changed -= Refresh;
        }

        private void Refresh()
        {
            // A static event can still reach a destroyed panel.
            if (this == null) return;
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                // Destroy only takes effect at the end of the frame, so the child is also
                // deactivated to vanish at once instead of overlapping the layout built later in
                // the same call.
                _content.GetChild(i).gameObject.SetActive(false);
                Destroy(_content.GetChild(i).gameObject);
            }

            Vector2 top = new Vector2(0.5f, 1f);
            Label("FRAKTION", -100f);
            for (int f = 0; f < OperatorCatalog.FactionNames.Length; f++)
            {
                // A copy per iteration, because a lambda capturing f itself would see the loop
                // variable's final value when clicked.
                int faction = f;
                // Columns sit 284 apart around the centre, so faction 0 is at x -142 and faction 1
                // at x 142.
                Button b = UiFactory.Button("Faction" + f, _content, top, new Vector2(-142f + f * 284f, -145f), new Vector2(276f, 50f),
                    OperatorCatalog.FactionNames[f], () =>
                    {
                        // _faction lives only in this panel, not in OperatorSelection, so this
                        // button redraws directly instead of waiting for an event.
                        _faction = faction;
                        Refresh();
                        MenuOperatorPreview.Show(OperatorSelection.Resolve(faction));
                    }, primary: f == _faction);
                b.GetComponentInChildren<Text>(true).fontSize = 18;
            }

            Label("OPERATOR", -205f);
            OperatorCatalog catalog = OperatorCatalog.Load();
            OperatorDefinition[] list = catalog != null ? catalog.Faction(_faction) : null;
            if (list == null || list.Length == 0)
            {
                Text none = UiFactory.Text("None", _content, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, -245f), new Vector2(560f, 30f), 18, TextAnchor.MiddleLeft);
                none.text = "Keine Operatoren gefunden.";
                none.color = UiFactory.Muted;
                return;
            }

            // A stored index outside the list is pulled into range: with three operators, 5
            // becomes 2 and -1 becomes 0, so list[chosen] below is valid on the non-empty list.
            int chosen = Mathf.Clamp(OperatorSelection.Operator(_faction), 0, list.Length - 1);
            // y runs downwards from here, and each operator button takes 54, so three operators
            // leave y at -412 for the choice line.
            float y = -250f;
            for (int i = 0; i < list.Length; i++)
            {
                int op = i;
                UiFactory.Button("Operator" + i, _content, top, new Vector2(0f, y), new Vector2(560f, 48f),
                    list[i].displayName.ToUpperInvariant(), () => Pick(op), primary: i == chosen);
                y -= 54f;
            }

            OperatorDefinition def = list[chosen];
            // A skin above the player's level is worn as the default skin (Resolve gives the base).
            int skin = OperatorSelection.Resolve(_faction) != def ? OperatorSelection.Skin(_faction) : 0;
            Text pick = UiFactory.Text("Choice", _content, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, y + 6f), new Vector2(560f, 28f), 20, TextAnchor.MiddleLeft, FontStyle.Bold);
            pick.text = $"{def.displayName.ToUpperInvariant()}  ·  {def.SkinName(skin).ToUpperInvariant()}";
            pick.color = UiFactory.Accent;
            y -= 34f;
            if (!string.IsNullOrEmpty(def.description))
            {
                Text desc = UiFactory.Text("Description", _content, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, y + 14f), new Vector2(560f, 56f), 16, TextAnchor.UpperLeft);
                desc.horizontalOverflow = HorizontalWrapMode.Wrap;
                desc.color = UiFactory.Muted;
                desc.text = def.description;
                y -= 56f;
            }

            Label("TARNUNG", y - 8f);
            y -= 52f;
            for (int i = 0; i < def.SkinCount; i++)
            {
                int index = i;
                int level = def.SkinLevel(i);
                // A skin unlocks once the player's level reaches its SkinLevel: at level 10, a
                // level 10 skin is open and a level 11 skin is locked.
                bool locked = level > Progression.Level;
                // Two skins a row, 276 wide on a 284 step.
                Button b = UiFactory.Button("Skin" + i, _content, top, new Vector2(-142f + (i % 2) * 284f, y - (i / 2) * 52f), new Vector2(276f, 46f),
                    locked ? $"{def.SkinName(i)}\n<size=12>AB LEVEL {level}</size>" : def.SkinName(i),
                    () => SetSkin(index), primary: i == skin);
                b.GetComponentInChildren<Text>(true).fontSize = 18;
                // Because locked buttons cannot be clicked, these buttons never call SetSkin for a
                // locked skin.
                b.interactable = !locked;
            }
        }

        private void Pick(int op)
        {
            // A missing catalog or an index the catalog does not list for this faction is ignored.
            // Unlike the faction buttons, Pick does not call Refresh, so the redraw depends on
            // OperatorSelection.Changed.
            if (OperatorCatalog.Load()?.Get(_faction, op) == null) return;
            // The skin stays; Resolve wears the default skin where the new operator has it locked.
            OperatorSelection.Set(_faction, op, OperatorSelection.Skin(_faction));
            MenuOperatorPreview.Show(OperatorSelection.Resolve(_faction));
        }

        private void SetSkin(int skin)
        {
            // This passes the stored operator index as it is, not the clamped index Refresh uses
            // for display.
            OperatorSelection.Set(_faction, OperatorSelection.Operator(_faction), skin);
            MenuOperatorPreview.Show(OperatorSelection.Resolve(_faction));
        }

        private void Label(string text, float y)
        {
            // The label text also serves as the GameObject's name.
            Text label = UiFactory.Text(text, _content, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(40f, y), new Vector2(560f, 24f), 16, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            label.text = text;
            label.color = UiFactory.Muted;
        }
    }
}
