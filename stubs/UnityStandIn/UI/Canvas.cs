// Stand-in for Unity's canvas API (UnityEngine Canvas, CanvasGroup, CanvasRenderer, not the
// engine): values are kept and a root overlay canvas is sized to the screen; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        // Live canvases in the order they were added.
        internal static readonly List<Canvas> All = new List<Canvas>();

        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public bool overrideSorting { get; set; }

        // Set from the CanvasScaler on the same object.
        internal float scaleFactor = 1f;

        internal override void OnComponentAdded()
        {
            All.Add(this);
        }

        internal override void OnComponentDestroyed()
        {
            All.Remove(this);
        }

        // A canvas with no canvas above it.
        internal bool IsRoot
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() != null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // A root overlay canvas covers the screen: its size is the screen divided by the scale
        // factor, and it is scaled up by that factor, as Unity drives it.
        internal void FitToScreen()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || !IsRoot)
            {
                return;
            }
            float width = Screen.width;
            float height = Screen.height;
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            scaleFactor = scaler != null && scaler.enabled ? scaler.ScaleFor(width, height) : 1f;
            RectTransform rt = transform as RectTransform;
            if (rt != null)
            {
                rt.sizeDelta = new Vector2(width / scaleFactor, height / scaleFactor);
                rt.localScale = new Vector3(scaleFactor, scaleFactor, scaleFactor);
            }
        }

        internal static void FitAll()
        {
            foreach (Canvas canvas in All.ToArray())
            {
                if (canvas != null)
                {
                    canvas.FitToScreen();
                }
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }

    // The per-graphic colour a fade or a Selectable's tint goes through; multiplies the graphic.
    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;

        public void SetAlpha(float alpha)
        {
            _color.a = alpha;
        }

        public Color GetColor()
        {
            return _color;
        }

        internal void SetColor(Color color)
        {
            _color = color;
        }
    }
}
