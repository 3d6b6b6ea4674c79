// Stand-in for Unity's UI helper components (UnityEngine.UI CanvasScaler, GraphicRaycaster,
// ScrollRect, RectMask2D, Shadow, Outline, not the engine): values kept, scaling and scroll
// position computed; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        [field: SerializeField] public ScaleMode uiScaleMode { get; set; }
        [field: SerializeField] public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
        [field: SerializeField] public float dynamicPixelsPerUnit { get; set; } = 1f;

        // Scale with screen size: the width and height ratios blended in log2 space by
        // matchWidthOrHeight (0 = width only, 1 = height only).
        internal float ScaleFor(float width, float height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f)
            {
                return 1f;
            }
            float logWidth = MathF.Log2(width / referenceResolution.x);
            float logHeight = MathF.Log2(height / referenceResolution.y);
            return MathF.Pow(2f, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Elastic = 1,
            Clamped = 2
        }

        [SerializeField] private float _horizontalNormalizedPosition;

        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public bool inertia { get; set; } = true;

        // 0 shows the content's left end in the viewport, 1 its right end: the content is moved
        // left by that share of its width beyond the viewport's.
        public float horizontalNormalizedPosition
        {
            get => _horizontalNormalizedPosition;
            set
            {
                _horizontalNormalizedPosition = value;
                if (content == null || viewport == null)
                {
                    return;
                }
                float contentWidth = content.rect.width;
                float viewWidth = viewport.rect.width;
                float hidden = Math.Max(0f, contentWidth - viewWidth);
                float left = -value * hidden;
                Vector2 pos = content.anchoredPosition;
                pos.x = left - content.anchorMin.x * viewWidth + content.pivot.x * contentWidth;
                content.anchoredPosition = pos;
            }
        }
    }

    public class Shadow : UIBehaviour
    {
        [field: SerializeField] public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        [field: SerializeField] public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }
}
