// Stand-in for Unity's UI controls (UnityEngine.UI Selectable, Button, Slider, InputField, not
// the engine): values, clamping, tints and events behave as the game expects; input comes from
// the console front-end (UiDriver) and from tests.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        /// <summary>
        /// Unity's ColorBlock also has a colorMultiplier (default 1) that scales each tint; this
        /// stub has none, so tints are used exactly as set.
        /// </summary>
        public float fadeDuration { get; set; }

        // Unity's default tints: white, slightly grey when highlighted, darker when pressed.
        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f),
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private ColorBlock _colors = ColorBlock.Default;
        [SerializeField] private bool _interactable = true;
        [SerializeField] private Graphic _targetGraphic;

        public ColorBlock colors
        {
            get => _colors;
            set { _colors = value; ApplyTint(); }
        }

        public Graphic targetGraphic
        {
            get => _targetGraphic;
            set { _targetGraphic = value; ApplyTint(); }
        }

        public bool interactable
        {
            get => _interactable;
            set { _interactable = value; ApplyTint(); }
        }

        // Interactable itself and every enabled CanvasGroup above allowing interaction.
        public virtual bool IsInteractable()
        {
            if (!_interactable)
            {
                return false;
            }
            // In Unity, a CanvasGroup with ignoreParentGroups stops this climb. This stub's
            // CanvasGroup has no such flag, so every enabled group up to the root counts.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }
            return true;
        }

        protected override void Awake()
        {
            // Without an explicit target the graphic on the same object is tinted.
            if (_targetGraphic == null)
            {
                _targetGraphic = GetComponent<Graphic>();
            }
        }

        protected override void OnEnable()
        {
            ApplyTint();
        }

        // Colour tint applied at once (no fade): normal colour, or the disabled one.
        private void ApplyTint()
        {
            if (_targetGraphic == null)
            {
                return;
            }
            _targetGraphic.canvasRenderer.SetColor(IsInteractable() ? _colors.normalColor : _colors.disabledColor);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        // A click: only on an active, enabled and interactable button, as Unity's pointer click.
        internal bool Press()
        {
            if (!isActiveAndEnabled || !IsInteractable())
            {
                return false;
            }
            onClick.Invoke();
            return true;
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            /// <summary>
            /// Unity also has RightToLeft, BottomToTop and TopToBottom. This stub has only
            /// LeftToRight, and UpdateVisuals never reads direction.
            /// </summary>
            LeftToRight = 0
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        /// <summary>
        /// Unity's Slider also has wholeNumbers, which rounds each value it sets. This stub has no
        /// such option, so values are only clamped.
        /// </summary>
        [SerializeField] private float _minValue;
        [SerializeField] private float _maxValue = 1f;
        [SerializeField] private float _value;
        [SerializeField] private RectTransform _fillRect;
        [SerializeField] private RectTransform _handleRect;

        [field: SerializeField] public Direction direction { get; set; }

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public RectTransform fillRect
        {
            get => _fillRect;
            set { _fillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get => _handleRect;
            set { _handleRect = value; UpdateVisuals(); }
        }

        public float minValue
        {
            get => _minValue;
            set { _minValue = value; Set(_value); }
        }

        public float maxValue
        {
            get => _maxValue;
            set { _maxValue = value; Set(_value); }
        }

        public float value
        {
            get => _value;
            set => Set(value);
        }

        private float Normalized => _maxValue == _minValue ? 0f : Math.Clamp((_value - _minValue) / (_maxValue - _minValue), 0f, 1f);

        // Clamps to the range; a real change moves the fill and handle and raises onValueChanged.
        private void Set(float input)
        {
            float clamped = Math.Clamp(input, Math.Min(_minValue, _maxValue), Math.Max(_minValue, _maxValue));
            if (clamped == _value)
            {
                UpdateVisuals();
                return;
            }
            _value = clamped;
            UpdateVisuals();
            onValueChanged.Invoke(clamped);
        }

        // Left to right: the fill spans its parent up to the value, the handle sits at the value.
        private void UpdateVisuals()
        {
            float n = Normalized;
            if (_fillRect != null)
            {
                _fillRect.anchorMin = new Vector2(0f, 0f);
                _fillRect.anchorMax = new Vector2(n, 1f);
            }
            if (_handleRect != null)
            {
                _handleRect.anchorMin = new Vector2(n, _handleRect.anchorMin.y);
                _handleRect.anchorMax = new Vector2(n, _handleRect.anchorMax.y);
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            /// <summary>
            /// Unity's ContentType has more values, such as IntegerNumber, EmailAddress and Custom.
            /// This stub has only these two, and it never checks the characters that are typed.
            /// </summary>
            Password = 7
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string _text = string.Empty;
        [SerializeField] private int _characterLimit;
        [SerializeField] private ContentType _contentType;
        [SerializeField] private Text _textComponent;
        [SerializeField] private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        public bool isFocused { get; private set; }

        // Setting the text cuts it to characterLimit and raises onValueChanged when it changed.
        public string text
        {
            get => _text;
            set
            {
                string v = Limit(value ?? string.Empty);
                if (v == _text)
                {
                    return;
                }
                _text = v;
                UpdateLabel();
                onValueChanged.Invoke(_text);
            }
        }

        public int characterLimit
        {
            get => _characterLimit;
            set { _characterLimit = Math.Max(0, value); text = _text; }
        }

        public ContentType contentType
        {
            get => _contentType;
            set { _contentType = value; UpdateLabel(); }
        }

        public Text textComponent
        {
            get => _textComponent;
            set { _textComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set { _placeholder = value; UpdateLabel(); }
        }

        // Focus comes at once (Unity waits for the next frame), only on an active, interactable field.
        public void ActivateInputField()
        {
            if (isActiveAndEnabled && IsInteractable())
            {
                isFocused = true;
            }
        }

        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        // Losing focus ends the edit.
        internal void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        // What the label shows: the text, or asterisks for a password.
        internal string DisplayText => _contentType == ContentType.Password ? new string('*', _text.Length) : _text;

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
        }

        private string Limit(string s)
        {
            return _characterLimit > 0 && s.Length > _characterLimit ? s.Substring(0, _characterLimit) : s;
        }

        private void UpdateLabel()
        {
            if (_textComponent != null)
            {
                _textComponent.text = DisplayText;
            }
            if (_placeholder != null)
            {
                _placeholder.enabled = _text.Length == 0;
            }
        }
    }
}
