/*
 * Static builders for uGUI objects in one shared palette and font. Every widget starts from Rect,
 * a child RectTransform pinned to a single anchor point. Image, Text and RawImage put a graphic on
 * top of that, and Button, MenuItem, Slider, Input and Selector combine those pieces. The font,
 * the emblem and two fade textures are loaded or built on first use and kept in static fields.
 * Buttons and menu items also get a UiSoundHook for hover and click sounds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>Einheitlicher UI-Stil (Navy / Orange) für alle dynamischen Menüs.</summary>
    public static class UiFactory
    {
        public static readonly Color Panel = new Color(0.04f, 0.06f, 0.1f, 0.92f);
        public static readonly Color ButtonColor = new Color(0.11f, 0.15f, 0.23f, 1f);
        public static readonly Color Accent = new Color(1f, 0.62f, 0.22f, 1f);
        public static readonly Color TextColor = new Color(0.93f, 0.95f, 1f, 1f);
        public static readonly Color Muted = new Color(0.62f, 0.68f, 0.78f, 1f);

        private static Font _font;

        /// <summary>
        /// Bahnschrift, falls auf dem System installiert; sonst die eingebaute
        /// LegacyRuntime-Schrift.
        /// </summary>
        public static Font Font => _font != null ? _font : (_font = LoadFont());

        private static Sprite _emblem;
        /// <summary>
        /// A separate flag is needed because a missing sprite leaves _emblem null. Without the
        /// flag, every access would call Resources.Load again.
        /// </summary>
        private static bool _emblemLoaded;

        /// <summary>Emblem-Grafik aus Resources/NightfallEmblem, gecacht.</summary>
        public static Sprite Emblem
        {
            get
            {
                if (!_emblemLoaded)
                {
                    _emblem = Resources.Load<Sprite>("NightfallEmblem");
                    _emblemLoaded = true;
                }
                return _emblem;
            }
        }

        /// <summary>
        /// Emblem als quadratisches Image; null, wenn keine Emblem-Grafik vorhanden ist.
        /// </summary>
        public static Image EmblemImage(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, float size)
        {
            // Callers must handle the null return when no emblem asset exists.
            if (Emblem == null)
            {
                return null;
            }

            Image image = Image(name, parent, anchor, pivot, pos, new Vector2(size, size), Color.white);
            image.sprite = Emblem;
            // preserveAspect fits non-square artwork inside the square instead of stretching it.
            image.preserveAspect = true;
            return image;
        }

        private static Font LoadFont()
        {
            // The name must match exactly. The dynamic font is created at size 32, and the
            // built-in font is the fallback when it is not installed.
            foreach (string fontName in Font.GetOSInstalledFontNames())
            {
                if (fontName == "Bahnschrift")
                {
                    return Font.CreateDynamicFontFromOSFont("Bahnschrift", 32);
                }
            }

            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        public static Canvas Canvas(string name, Transform parent, int sortingOrder)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Passing false keeps the new object's local values instead of adjusting them to keep
            // its world position.
            go.transform.SetParent(parent, false);
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales by height only. At 3840×2160 the scale is 2, and at
            // 2560×1080 it is 1, so extra width on wide screens widens the layout rather than
            // enlarging it.
            scaler.matchWidthOrHeight = 1f;
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // With both anchors on one point, sizeDelta is the absolute size, and pos is the
            // pivot's offset from that point.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Stretches to fill the parent, inset by padX on the left and right and padY on the bottom
        /// and top. Any size set earlier is overwritten.
        /// </summary>
        public static void Stretch(RectTransform rt, float padX = 0f, float padY = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(padX, padY);
            rt.offsetMax = new Vector2(-padX, -padY);
        }

        /// <summary>
        /// raycast defaults to false so decorative images do not catch clicks. Interactive builders
        /// pass true.
        /// </summary>
        public static Image Image(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color color, bool raycast = false)
        {
            RectTransform rt = Rect(name, parent, anchor, pivot, pos, size);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>
        /// Einmal erzeugte und gecachte Verlaufstexturen, weich von deckend zu
        /// transparent (waagrecht bzw. senkrecht).
        /// </summary>
        public static Texture2D HorizontalFade => _horizontalFade != null ? _horizontalFade : (_horizontalFade = MakeFade(true));
        public static Texture2D VerticalFade => _verticalFade != null ? _verticalFade : (_verticalFade = MakeFade(false));
        /// <summary>
        /// Both fades are built once on first access and reused after that.
        /// </summary>
        private static Texture2D _horizontalFade;
        private static Texture2D _verticalFade;

        private static Texture2D MakeFade(bool horizontal)
        {
            // The texture is 256×1 or 1×256. Clamp wrap stops the ramp from repeating when
            // stretched, and DontSave keeps the runtime texture out of saved scenes.
            Texture2D tex = new Texture2D(horizontal ? 256 : 1, horizontal ? 1 : 256, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            for (int i = 0; i < 256; i++)
            {
                // Alpha goes from 1 at pixel 0 to 0 at pixel 255. At i = 128, x ≈ 0.502,
                // smoothstep gives ≈ 0.503, and alpha is ≈ 0.497. In the vertical texture, row 0
                // is the bottom, so the opaque end is at the bottom.
                float a = 1f - Mathf.SmoothStep(0f, 1f, i / 255f);
                Color c = new Color(1f, 1f, 1f, a);
                if (horizontal) tex.SetPixel(i, 0, c);
                else tex.SetPixel(0, i, c);
            }
            // Apply sends the SetPixel changes to the GPU. Without it the texture would render
            // without the ramp.
            tex.Apply();
            return tex;
        }

        public static Text Text(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, int fontSize, TextAnchor align, FontStyle style = FontStyle.Normal, bool shadow = true)
        {
            RectTransform rt = Rect(name, parent, anchor, pivot, pos, size);
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.alignment = align;
            t.color = TextColor;
            t.raycastTarget = false;
            t.supportRichText = true;
            // Overflow in both directions means the text is never wrapped or clipped by its rect.
            // Input later switches the field's text back to wrapping.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            if (shadow)
            {
                Shadow s = rt.gameObject.AddComponent<Shadow>();
                s.effectDistance = new Vector2(1.5f, -1.5f);
            }
            return t;
        }

        public static Button Button(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string label, UnityEngine.Events.UnityAction onClick, bool primary = false)
        {
            // The image is white and accepts raycasts, so it receives the clicks, and its shown
            // colour comes from the ColorBlock tints set below.
            Image img = Image(name, parent, anchor, new Vector2(0.5f, 0.5f), pos, size, Color.white, true);
            Button b = img.gameObject.AddComponent<Button>();
            ColorBlock cb = b.colors;
            cb.normalColor = primary ? Accent : ButtonColor;
            cb.highlightedColor = primary ? new Color(1f, 0.74f, 0.4f) : new Color(0.2f, 0.27f, 0.4f);
            // Multiplying a Color scales all four components, alpha included. This gives (0.8,
            // 0.496, 0.176, 0.8).
            cb.pressedColor = Accent * 0.8f;
            // The selected colour equals the normal colour, so a button that keeps focus after a
            // click does not stay highlighted.
            cb.selectedColor = cb.normalColor;
            cb.disabledColor = new Color(0.2f, 0.2f, 0.22f, 0.6f);
            b.colors = cb;
            b.onClick.AddListener(onClick);
            b.gameObject.AddComponent<UiSoundHook>();
            Text t = Text("Label", img.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size, 22, TextAnchor.MiddleCenter, FontStyle.Bold, false);
            t.text = label;
            // Primary buttons use the orange Accent background, so their label is dark instead of
            // the usual light text.
            t.color = primary ? new Color(0.08f, 0.06f, 0.04f) : TextColor;
            return b;
        }

        /// <summary>Nav-Eintrag: bündig am Rand/Anker, Akzentleiste + zarter Hover-Fond.</summary>
        public static Button MenuItem(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, string label, UnityEngine.Events.UnityAction onClick, int fontSize = 34)
        {
            // The dark background is multiplied by the tints below. Normal alpha 0 hides it until
            // hover or selection shows it fully, and pressing gives alpha 0.85 × 0.7 ≈ 0.6.
            Image img = Image(name, parent, anchor, pivot, pos, size, new Color(0.08f, 0.11f, 0.18f, 0.85f), true);
            Button b = img.gameObject.AddComponent<Button>();
            ColorBlock cb = b.colors;
            cb.normalColor = new Color(1f, 1f, 1f, 0f);
            cb.highlightedColor = new Color(1f, 1f, 1f, 1f);
            cb.selectedColor = new Color(1f, 1f, 1f, 1f);
            cb.pressedColor = new Color(1f, 1f, 1f, 0.7f);
            cb.disabledColor = new Color(1f, 1f, 1f, 0f);
            cb.fadeDuration = 0.08f;
            b.colors = cb;
            b.onClick.AddListener(onClick);
            b.gameObject.AddComponent<UiSoundHook>();
            // Akzentleiste links, folgt der Hover-Alpha des Hintergrunds.
            Image bar = Image("Edge", img.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(5f, size.y), Accent);
            bar.gameObject.AddComponent<FollowAlpha>().source = img;
            // The label starts 22 px in from the left edge, leaving room for the 5 px accent bar,
            // and is 30 px narrower than the item.
            Text t = Text("Label", img.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(22f, 0f), new Vector2(size.x - 30f, size.y), fontSize, TextAnchor.MiddleLeft, FontStyle.Bold);
            t.text = label;
            return b;
        }

        public static Slider Slider(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, float min, float max, float value, System.Func<float, string> format, UnityEngine.Events.UnityAction<float> onChanged)
        {
            RectTransform root = Rect(name, parent, anchor, new Vector2(0.5f, 0.5f), pos, size);
            Image("Background", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size.x, 8f), new Color(0.02f, 0.03f, 0.06f, 1f), true);
            // The fill is stretched across the 8 px FillArea, and the Slider resizes it through
            // fillRect as the value changes.
            RectTransform fillArea = Rect("FillArea", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size.x, 8f));
            Image fill = Image("Fill", fillArea, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(0f, 8f), Accent);
            Stretch(fill.rectTransform, 0f, 0f);
            // The handle area is 18 px narrower than the root, the same as the handle's width.
            // This keeps the handle's 9 px half-width inside the bar at both ends.
            RectTransform handleArea = Rect("HandleArea", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size.x - 18f, size.y));
            Image handle = Image("Handle", handleArea, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18f, 28f), TextColor, true);
            Slider s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            // min and max are set before value so the value is clamped to the new range. If value
            // were set first, an initial 50 with max 100 would be cut to the default max of 1.
            s.minValue = min; s.maxValue = max; s.value = value;
            // Anchor x 1 with pivot x 0 places the value label outside the slider, starting 24 px
            // past its right edge.
            Text label = Text("Value", root, new Vector2(1f, 0.5f), new Vector2(0f, 0.5f), new Vector2(24f, 0f), new Vector2(110f, size.y), 22, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.text = format(value);
            // The listener is added after the initial value is set, so building the slider never
            // calls onChanged. Each later change updates the label first and then reports the
            // value.
            s.onValueChanged.AddListener(v =>
            {
                label.text = format(v);
                onChanged(v);
            });
            return s;
        }

        /// <summary>Einzeiliges Eingabefeld (Text mit Platzhalter).</summary>
        public static InputField Input(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string placeholder, string value, int characterLimit)
        {
            Image bg = Image(name, parent, anchor, new Vector2(0.5f, 0.5f), pos, size, new Color(0.02f, 0.03f, 0.06f, 1f), true);
            InputField field = bg.gameObject.AddComponent<InputField>();
            Text textComponent = Text("Text", bg.transform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 22, TextAnchor.MiddleLeft, FontStyle.Normal, false);
            // Text and placeholder share the same 14/4 padding so they line up. Rich text is off,
            // so typed markup appears as literal characters.
            Stretch(textComponent.rectTransform, 14f, 4f);
            textComponent.supportRichText = false;
            textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            Text placeholderComponent = Text("Placeholder", bg.transform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 22, TextAnchor.MiddleLeft, FontStyle.Italic, false);
            Stretch(placeholderComponent.rectTransform, 14f, 4f);
            placeholderComponent.text = placeholder;
            placeholderComponent.color = new Color(1f, 1f, 1f, 0.35f);
            field.textComponent = textComponent;
            field.placeholder = placeholderComponent;
            field.characterLimit = characterLimit;
            // A null value becomes an empty field.
            field.text = value ?? string.Empty;
            return field;
        }

        /// <summary>
        /// Auswahl ‹ Option › – blättert mit den Text-Pfeilen zyklisch durch die Optionen.
        /// </summary>
        public static Text Selector(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string[] options, int index, UnityEngine.Events.UnityAction<int> onChanged)
        {
            Image box = Image(name, parent, anchor, new Vector2(0.5f, 0.5f), pos, size, new Color(0.02f, 0.03f, 0.06f, 1f));
            Text label = Text("Value", box.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size, 22, TextAnchor.MiddleCenter, FontStyle.Bold);
            // The starting index is clamped into the options range. The current index is then held
            // in the closure that Step and both buttons share.
            int current = Mathf.Clamp(index, 0, options.Length - 1);
            label.text = options[current];
            void Step(int delta)
            {
                // Adding options.Length keeps the sum non-negative before the modulo. With 3
                // options at index 0, stepping back gives (0 − 1 + 3) % 3 = 2.
                current = (current + delta + options.Length) % options.Length;
                label.text = options[current];
                onChanged(current);
            }
            // The arrow buttons are squares of the box height, centred half a height inside the
            // left and right edges.
            Button("Prev", box.transform, new Vector2(0f, 0.5f), new Vector2(size.y * 0.5f, 0f), new Vector2(size.y, size.y), "‹", () => Step(-1), false);
            Button("Next", box.transform, new Vector2(1f, 0.5f), new Vector2(-size.y * 0.5f, 0f), new Vector2(size.y, size.y), "›", () => Step(1), false);
            // The label is returned so callers can read or restyle the shown option.
            return label;
        }

        /// <summary>Texturiertes Bild ohne Raycast.</summary>
        public static RawImage RawImage(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Texture texture, Color color)
        {
            RectTransform rt = Rect(name, parent, anchor, pivot, pos, size);
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            img.texture = texture;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }
    }
}
