using UnityEngine;

namespace Nightfall.UI
{
    /// <summary>
    /// Lässt das Element bei jedem Aktivieren, um `distance` nach links versetzt,
    /// mit Cubic-Ease-Out und Einblenden an seine Zielposition gleiten. Die
    /// Zielposition wird beim ersten Aktivieren erfasst.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class UiSlideIn : MonoBehaviour
    {
        public float distance = 40f;
        public float duration = 0.22f;

        private RectTransform _rect;
        private CanvasGroup _group;
        private Vector2 _target;
        private bool _initialized;
        /// <summary>
        /// A value of 1 means the slide is finished, so Update does nothing until OnEnable resets
        /// it.
        /// </summary>
        private float _t = 1f; // angekommen

        private void Init()
        {
            // The target is taken only the first time. Re-enabling must not capture a position the
            // slide left behind; use Retarget after moving the element.
            if (_initialized) return;
            _initialized = true;
            _rect = (RectTransform)transform;
            _group = GetComponent<CanvasGroup>();
            if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            _target = _rect.anchoredPosition;
        }

        private void OnEnable()
        {
            Init();
            _t = 0f;
            Apply();
        }

        private void Update()
        {
            if (_t >= 1f) return;
            // Unscaled time keeps the slide running while the game is paused. Capping the divisor
            // at 0.01 s prevents division by zero.
            _t = Mathf.Min(1f, _t + Time.unscaledDeltaTime / Mathf.Max(0.01f, duration));
            Apply();
        }

        private void Apply()
        {
            // This is a cubic ease-out: at _t 0.5, e is 0.875, so most of the movement happens
            // early.
            float e = 1f - Mathf.Pow(1f - _t, 3f);
            _rect.anchoredPosition = _target + new Vector2(-distance * (1f - e), 0f);
            _group.alpha = e;
        }

        /// <summary>Ziel aus der aktuellen Position neu erfassen.</summary>
        public void Retarget()
        {
            Init();
            _target = _rect.anchoredPosition;
        }
    }
}
