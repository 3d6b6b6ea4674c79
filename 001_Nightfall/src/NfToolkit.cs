/*
 * Collects small shared helpers: GameObject and Transform extensions, easing curves over a clamped
 * 0..1 input, a time-based cooldown, a stack-backed component pool, physics and camera queries
 * restricted to NfLayers.WorldMask, and scene-view debug shapes. The pieces do not depend on one
 * another. Cooldown reads Time.time, so it follows scaled game time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nightfall
{
    public static class NfExtensions
    {
        /// <summary>
        /// Returns the existing component of type T, or adds and returns a new one.
        /// </summary>
        public static T GetOrAdd<T>(this GameObject go) where T : Component
            => go.TryGetComponent(out T c) ? c : go.AddComponent<T>();

        /// Rekursive Suche nach einem Kind per Name.
        public static Transform FindDeep(this Transform root, string name)
        {
            // Depth-first with the root checked first; the first match in child order wins, and
            // null means no match.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var hit = child.FindDeep(name);
                // Unity's implicit bool on Transform is false for null and for destroyed objects.
                if (hit) return hit;
            }
            return null;
        }

        /// Alle direkten Kinder zerstören.
        public static void DestroyChildren(this Transform root)
        {
            // Destroy takes effect at the end of the frame, so right after this call the children
            // are still counted and reachable.
            for (int i = root.childCount - 1; i >= 0; i--)
                Object.Destroy(root.GetChild(i).gameObject);
        }

        public static Color WithAlpha(this Color c, float a) => new Color(c.r, c.g, c.b, a);
        /// <summary>
        /// RGB only: alpha is dropped and no leading '#' is added.
        /// </summary>
        public static string ToHex(this Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// Nur die horizontale Ebene.
        public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0f, v.z);
    }

    /// Reine Easing-Mathematik, nur die Kurven.
    public static class Ease
    {
        public static float OutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            // t = 0.5 gives 1 − 0.125 = 0.875.
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        public static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        public static float InOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            // Both halves meet at t = 0.5 with the value 0.5.
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
        }

        public static float OutBack(float t)
        {
            t = Mathf.Clamp01(t);
            const float s = 1.70158f;
            // Starts at 0 and ends at 1 but overshoots above 1 in between; at t = 0 the terms give
            // 1 − 2.70158 + 1.70158 = 0.
            return 1f + (s + 1f) * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
        }

        public static float OutElastic(float t)
        {
            t = Mathf.Clamp01(t);
            // The formula gives only approximately 1 at t = 1, so both endpoints are returned
            // exactly.
            if (t == 0f || t == 1f) return t;
            return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }

        /// 0 … 1 … 0 über den Lebenszyklus eines Signals/Hitmarkers.
        public static float Pulse(float t) => Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
    }

    /// Abklingzeit ohne Koroutine.
    [System.Serializable]
    public struct Cooldown
    {
        public float duration;
        /// <summary>
        /// A _readyAt of 0 makes a new or default cooldown ready at once.
        /// </summary>
        private float _readyAt;

        public Cooldown(float duration) { this.duration = duration; _readyAt = 0f; }
        public bool Ready => Time.time >= _readyAt;
        public float Remaining => Mathf.Max(0f, _readyAt - Time.time);
        /// <summary>
        /// A duration of zero or less reports full progress instead of dividing by zero; duration 2
        /// with 0.5 remaining gives 0.75.
        /// </summary>
        public float Progress => duration <= 0f ? 1f : 1f - Remaining / duration;
        /// <summary>
        /// Because Cooldown is a struct, calling this on a copy, such as one returned by a
        /// property, updates only that copy.
        /// </summary>
        public void Start() => _readyAt = Time.time + duration;

        public bool TryStart()
        {
            if (!Ready) return false;
            Start();
            return true;
        }
    }

    /// Objekt-Pool (Stack) – Wiederverwendung statt Dauer-Instantiate.
    public class ObjectPool<T> where T : Component
    {
        private readonly T _prefab;
        private readonly Stack<T> _free = new Stack<T>();
        private readonly Transform _parent;

        public ObjectPool(T prefab, Transform parent = null, int prewarm = 0)
        {
            _prefab = prefab;
            _parent = parent;
            for (int i = 0; i < prewarm; i++) Release(Object.Instantiate(_prefab, _parent));
        }

        public T Get(Vector3 position, Quaternion rotation)
        {
            // The pool never shrinks and has no cap; an empty stack means a new instance.
            var item = _free.Count > 0 ? _free.Pop() : Object.Instantiate(_prefab, _parent);
            item.transform.SetPositionAndRotation(position, rotation);
            item.gameObject.SetActive(true);
            return item;
        }

        public void Release(T item)
        {
            // Released items are deactivated and pushed for reuse; null is ignored.
            if (item == null) return;
            item.gameObject.SetActive(false);
            _free.Push(item);
        }
    }

    /// Physik-/Kamera-Abfragen auf die Welt-Layer.
    public static class NfQuery
    {
        /// Freie Sichtlinie zwischen zwei Punkten; Trigger werden ignoriert.
        public static bool LineOfSight(Vector3 from, Vector3 to)
            => !Physics.Linecast(from, to, NfLayers.WorldMask, QueryTriggerInteraction.Ignore);

        /// Position einer Welt-Position in einem ScreenSpace-Overlay-Canvas; false, wenn hinter der Kamera.
        public static bool WorldToCanvas(Camera cam, Vector3 world, RectTransform canvas, out Vector2 position)
        {
            var screen = cam.WorldToScreenPoint(world);
            // Scales screen pixels by canvas height over screen height: a 1080-high canvas on a
            // 2160-pixel screen maps pixel (1000, 500) to (500, 250) from the canvas's
            // bottom-left.
            float scaleUnit = canvas.rect.height / Screen.height;   // unabhängig von der Referenzauflösung
            position = new Vector2(screen.x, screen.y) * scaleUnit;
            // The position is still filled in when the point is behind the camera (z ≤ 0).
            return screen.z > 0f;
        }

        /// Bodenkontakt unter einer Position.
        public static Vector3 Ground(Vector3 position, float maxDistance = 10f)
        {
            // Casting from half a metre above lets a point on or slightly below the ground still
            // hit, so the reach below the position is maxDistance − 0.5; with no hit the input is
            // returned.
            if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out var hit,
                maxDistance, NfLayers.WorldMask, QueryTriggerInteraction.Ignore)) return hit.point;
            return position;
        }
    }

    /// Debug-Zeichnung für die Szenenansicht.
    public static class NfDebug
    {
        public static void Circle(Vector3 center, float radius, Color color, float duration = 0f,
                int segments = 32)
        {
            // Draws in the XZ plane; the last segment ends at angle 2π, closing the circle.
            var prev = center + new Vector3(radius, 0f, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                var cur = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Debug.DrawLine(prev, cur, color, duration);
                prev = cur;
            }
        }

        public static void Cross(Vector3 point, float size, Color color, float duration = 0f)
        {
            // Three axis-aligned lines, each 2 × size long, crossing at the point.
            Debug.DrawLine(point - Vector3.right * size, point + Vector3.right * size, color, duration);
            Debug.DrawLine(point - Vector3.up * size, point + Vector3.up * size, color, duration);
            Debug.DrawLine(point - Vector3.forward * size, point + Vector3.forward * size, color, duration);
        }
    }
}
