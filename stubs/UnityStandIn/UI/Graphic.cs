// Stand-in for Unity's UI graphics (UnityEngine.UI Graphic, Image, RawImage, Text, not the
// engine): every value is kept for the game and the console front-end; nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private CanvasRenderer _canvasRenderer;

        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
        [field: SerializeField] public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// When unset, this stub's material is null, unlike Unity, which returns the default UI
        /// material.
        /// </summary>
        [field: SerializeField] public virtual Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null)
                {
                    _canvasRenderer = GetComponent<CanvasRenderer>();
                    if (_canvasRenderer == null)
                    {
                        _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                    }
                }
                return _canvasRenderer;
            }
        }
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Filled are defined here; Unity also has Sliced and Tiled, as 1 and 2.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Filled = 3
        }

        /// <summary>
        /// Unity also defines Horizontal, Vertical, Radial90 and Radial180 ahead of Radial360.
        /// </summary>
        public enum FillMethod
        {
            Radial360 = 4
        }

        public enum Origin360
        {
            Top = 2
        }

        private float _fillAmount = 1f;

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        [field: SerializeField] public int fillOrigin { get; set; }
        [field: SerializeField] public bool fillClockwise { get; set; } = true;
        [field: SerializeField] public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Math.Clamp(value, 0f, 1f);
        }
    }

    public class RawImage : Graphic
    {
        [field: SerializeField] public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        // The markup tags Unity's rich text understands.
        private static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        [SerializeField] private string _text = string.Empty;

        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public FontStyle fontStyle { get; set; }
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool supportRichText { get; set; } = true;
        [field: SerializeField] public HorizontalWrapMode horizontalOverflow { get; set; }
        [field: SerializeField] public VerticalWrapMode verticalOverflow { get; set; }
        [field: SerializeField] public float lineSpacing { get; set; } = 1f;

        // Rich text is kept as given; only what is shown (VisibleText) drops the tags.
        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        // A plain estimate: the longest line's visible characters at about half the font size each.
        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in VisibleText.Split('\n'))
                {
                    longest = Math.Max(longest, line.Length);
                }
                return longest * fontSize * 0.55f;
            }
        }

        internal string VisibleText => supportRichText ? StripTags(_text) : _text;

        internal static string StripTags(string s)
        {
            return Tags.Replace(s ?? string.Empty, string.Empty);
        }
    }
}
