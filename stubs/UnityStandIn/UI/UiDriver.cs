// Stand-in for the screen, keyboard and mouse on Unity's UI (not the engine): the UI side of the
// console front-end. Screen lists what a player would read, Click presses a button by its label,
// Type fills an input field, Slide drags a slider; the start program and tests call these.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.UI
{
    public static class UiDriver
    {
        // Every visible, non-empty Text that is not fully transparent and every visible InputField
        // (its content, or its placeholder in brackets when empty), in hierarchy order, one per line.
        public static string Screen()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in Scan().Lines)
            {
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        // Presses the visible, interactable button that is not covered by a full-screen panel
        // above it, found by its label (case ignored): first an exact label, then a label holding
        // all the words, then an exact object name, then the label with the names of the object
        // and its parents holding all the words ("quality next" for the arrow of a selector);
        // within each, the first in hierarchy order.
        public static bool Click(string label)
        {
            string wanted = Normalize(label);
            if (wanted.Length == 0)
            {
                return false;
            }
            string[] words = wanted.Split(' ');
            Snapshot s = Scan();
            var buttons = s.Reachable<Button>(s.Buttons).Select(b => (Button: b, Label: Normalize(LabelOf(b)))).ToList();
            Button target = buttons.FirstOrDefault(b => Same(b.Label, wanted)).Button
                ?? buttons.FirstOrDefault(b => HasAll(b.Label, words)).Button
                ?? buttons.FirstOrDefault(b => Same(Normalize(b.Button.gameObject.name), wanted)).Button
                ?? buttons.FirstOrDefault(b => HasAll(Normalize(b.Label + " " + PathOf(b.Button.transform)), words)).Button;
            if (target == null)
            {
                return false;
            }
            // A click elsewhere takes the focus from input fields, as selecting the button does.
            foreach (InputField field in Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
            {
                field.DeactivateInputField();
            }
            return target.Press();
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasAll(string text, string[] words)
        {
            return words.All(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string PlaceholderOf(InputField field)
        {
            return (field.placeholder as Text)?.text ?? string.Empty;
        }

        private static string PathOf(Transform t)
        {
            List<string> names = new List<string>();
            for (; t != null; t = t.parent)
            {
                names.Insert(0, t.gameObject.name);
            }
            return string.Join(" ", names);
        }

        // Fills the visible, interactable input field found by its placeholder text or object
        // name (case ignored; an exact match wins), raising onValueChanged and onEndEdit.
        public static bool Type(string field, string text)
        {
            string wanted = (field ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                return false;
            }
            string[] whole = { wanted };
            Snapshot s = Scan();
            List<InputField> fields = s.Reachable<InputField>(s.Fields).ToList();
            InputField target = fields.FirstOrDefault(f => Same(PlaceholderOf(f).Trim(), wanted) || Same(f.gameObject.name, wanted))
                ?? fields.FirstOrDefault(f => HasAll(PlaceholderOf(f), whole) || HasAll(f.gameObject.name ?? string.Empty, whole));
            if (target == null)
            {
                return false;
            }
            // Typed as a player would: focus, text, end of edit; a field the game had focused
            // keeps its focus.
            bool wasFocused = target.isFocused;
            target.ActivateInputField();
            target.text = text ?? string.Empty;
            target.DeactivateInputField();
            if (wasFocused)
            {
                target.ActivateInputField();
            }
            return true;
        }

        // Sets the visible, interactable slider whose row's label (the text read just before it)
        // or object name holds all the words (case ignored) to the value, as a drag does: the
        // value (clamped to its range) and onValueChanged.
        public static bool Slide(string label, float value)
        {
            string wanted = Normalize(label);
            if (wanted.Length == 0)
            {
                return false;
            }
            string[] words = wanted.Split(' ');
            Snapshot s = Scan();
            Slider target = s.Reachable<Slider>(s.Sliders)
                .FirstOrDefault(x => HasAll(Normalize(s.RowLabels[x] + " " + x.gameObject.name), words));
            if (target == null)
            {
                return false;
            }
            target.value = value;
            return true;
        }

        private sealed class Snapshot
        {
            public readonly List<string> Lines = new List<string>();
            public readonly HashSet<Text> Skip = new HashSet<Text>();
            public readonly List<Hit> Buttons = new List<Hit>();
            public readonly List<Hit> Fields = new List<Hit>();
            public readonly List<Hit> Sliders = new List<Hit>();
            public readonly Dictionary<Slider, string> RowLabels = new Dictionary<Slider, string>();
            public readonly List<Hit> Blockers = new List<Hit>();
            public int Index;

            // Buttons and fields that no full-screen raycast graphic drawn above them covers.
            public IEnumerable<T> Reachable<T>(List<Hit> hits) where T : Component => hits
                .Where(h => !Blockers.Any(k => k.Covers(h)))
                .Select(h => (T)h.Component);
        }

        // A component with its place in drawing order: canvas sorting order, then hierarchy order.
        private readonly struct Hit
        {
            public readonly Component Component;
            public readonly int SortOrder;
            public readonly int Index;

            public Hit(Component component, int sortOrder, int index)
            {
                Component = component;
                SortOrder = sortOrder;
                Index = index;
            }

            public bool Covers(Hit below)
            {
                bool above = SortOrder != below.SortOrder ? SortOrder > below.SortOrder : Index > below.Index;
                return above && !Component.transform.IsChildOf(below.Component.transform);
            }
        }

        // What holds on the way down to a node.
        private struct State
        {
            public bool UnderCanvas;
            public int SortOrder;
            public bool Raycaster;
            public bool BlocksRaycasts;
            public bool FullScreen;
        }

        private static Snapshot Scan()
        {
            Snapshot s = new Snapshot();
            foreach (Transform root in Roots())
            {
                Visit(root, new State { BlocksRaycasts = true }, s);
            }
            return s;
        }

        // Active root objects in creation order (instance-ID order is creation order).
        private static IEnumerable<Transform> Roots()
        {
            return Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID)
                .Where(t => t.parent == null);
        }

        // Depth first, children by sibling index; a subtree is skipped when inactive, under a
        // disabled canvas or under a canvas group with alpha 0. Only what is under a canvas shows;
        // only what is under a canvas with an enabled GraphicRaycaster takes clicks.
        private static void Visit(Transform t, State state, Snapshot s)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf)
            {
                return;
            }
            int index = s.Index++;
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (!canvas.enabled)
                {
                    return;
                }
                if (!state.UnderCanvas || canvas.overrideSorting)
                {
                    state.SortOrder = canvas.sortingOrder;
                }
                GraphicRaycaster raycaster = go.GetComponent<GraphicRaycaster>();
                state.Raycaster = raycaster != null && raycaster.enabled;
                state.FullScreen = state.UnderCanvas
                    ? state.FullScreen && Stretched(t)
                    : canvas.renderMode == RenderMode.ScreenSpaceOverlay;
                state.UnderCanvas = true;
            }
            else
            {
                state.FullScreen = state.FullScreen && Stretched(t);
            }
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                if (group.alpha <= 0f)
                {
                    return;
                }
                state.BlocksRaycasts &= group.blocksRaycasts;
            }
            if (state.UnderCanvas)
            {
                InputField field = go.GetComponent<InputField>();
                bool takesClicks = state.Raycaster && state.BlocksRaycasts;
                if (field != null && field.enabled)
                {
                    if (takesClicks && field.IsInteractable())
                    {
                        s.Fields.Add(new Hit(field, state.SortOrder, index));
                    }
                    s.Lines.Add(FieldLine(field));
                    if (field.textComponent != null)
                    {
                        s.Skip.Add(field.textComponent);
                    }
                    if (field.placeholder is Text placeholder)
                    {
                        s.Skip.Add(placeholder);
                    }
                }
                Text text = go.GetComponent<Text>();
                if (text != null && text.enabled && text.color.a > 0f && !s.Skip.Contains(text))
                {
                    string shown = text.VisibleText.TrimEnd();
                    if (shown.Trim().Length > 0)
                    {
                        s.Lines.Add(shown);
                    }
                }
                Button button = go.GetComponent<Button>();
                if (button != null && button.enabled && takesClicks && button.IsInteractable())
                {
                    s.Buttons.Add(new Hit(button, state.SortOrder, index));
                }
                Slider slider = go.GetComponent<Slider>();
                if (slider != null && slider.enabled && takesClicks && slider.IsInteractable())
                {
                    s.Sliders.Add(new Hit(slider, state.SortOrder, index));
                    s.RowLabels[slider] = s.Lines.LastOrDefault() ?? string.Empty;
                }
                Graphic graphic = go.GetComponent<Graphic>();
                if (graphic != null && graphic.enabled && graphic.raycastTarget && takesClicks && state.FullScreen)
                {
                    s.Blockers.Add(new Hit(graphic, state.SortOrder, index));
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Visit(t.GetChild(i), state, s);
            }
        }

        // Covers all of its parent: anchors at the corners and no inset.
        private static bool Stretched(Transform t)
        {
            RectTransform rt = t as RectTransform;
            return rt != null
                && rt.anchorMin.x <= 0f && rt.anchorMin.y <= 0f && rt.anchorMax.x >= 1f && rt.anchorMax.y >= 1f
                && rt.offsetMin.x <= 1f && rt.offsetMin.y <= 1f && rt.offsetMax.x >= -1f && rt.offsetMax.y >= -1f;
        }

        private static string FieldLine(InputField field)
        {
            if (field.text.Length > 0)
            {
                return field.DisplayText;
            }
            string placeholder = (field.placeholder as Text)?.text ?? string.Empty;
            return "[" + placeholder + "]";
        }

        // The visible texts on the button and below it, without those of buttons nested inside.
        private static string LabelOf(Button button)
        {
            List<string> parts = new List<string>();
            CollectLabel(button.transform, button, parts);
            return string.Join(" ", parts);
        }

        private static void CollectLabel(Transform t, Button owner, List<string> parts)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf)
            {
                return;
            }
            Button nested = go.GetComponent<Button>();
            if (nested != null && nested != owner)
            {
                return;
            }
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f)
            {
                return;
            }
            Text text = go.GetComponent<Text>();
            if (text != null && text.enabled)
            {
                parts.Add(text.VisibleText);
            }
            for (int i = 0; i < t.childCount; i++)
            {
                CollectLabel(t.GetChild(i), owner, parts);
            }
        }

        // Words separated by single spaces, no markup.
        private static string Normalize(string s)
        {
            string plain = Text.StripTags(s ?? string.Empty);
            return string.Join(" ", plain.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
