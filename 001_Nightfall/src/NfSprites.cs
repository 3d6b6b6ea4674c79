/*
 * Generates white procedural sprites whose per-pixel alpha is computed from the distance to the
 * texture centre, caching each under a key that encodes shape and size so repeat requests reuse
 * one texture. Circle, Ring and Glow pass alpha functions into Get, while Diamond switches Get to
 * Manhattan distance. The cache is emptied before the first scene of each play session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nightfall
{
    /// Prozedurale Sprites, je Form und Größe zwischengespeichert.
    public static class NfSprites
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Cache.Clear();

        /// Gefüllter weicher Kreis.
        public static Sprite Circle(int size = 128)
        {
            // Alpha fades across a band of about 1.5 px at the rim: at d = r − 1 it is 1, at d = r
            // + 0.5 it is 0.
            return Get($"circle{size}", size, (d, r) => 1f - Mathf.Clamp01((d - r + 1f) / 1.5f));
        }

        /// Weicher Ring.
        public static Sprite Ring(int size = 128, float thickness = 0.14f)
        {
            // The thickness is formatted with two decimals, so 0.141 and 0.144 share one key and
            // one sprite.
            return Get($"ring{size}_{thickness:0.00}", size, (d, r) =>
            {
                float outerAlpha = 1f - Mathf.Clamp01((d - r + 1f) / 1.5f);
                float innerR = r * (1f - thickness);
                // Inner alpha is 0 inside innerR and 1 outside it, so the product leaves only the
                // band; at size 128, r = 63 and thickness 0.14 give innerR 54.18.
                float innerAlpha = Mathf.Clamp01((d - innerR + 1f) / 1.5f);
                return outerAlpha * innerAlpha;
            });
        }

        /// Weicher Lichthof.
        public static Sprite Glow(int size = 128)
        {
            return Get($"glow{size}", size, (d, r) =>
            {
                float t = Mathf.Clamp01(1f - d / r);
                return t * t;
            });
        }

        /// Gefüllte Raute.
        public static Sprite Diamond(int size = 64)
        {
            return Get($"diamond{size}", size, (d, r) => 1f, diamond: true);
        }

        private delegate float Alpha(float distance, float radius);

        private static Sprite Get(string key, int size, Alpha alpha, bool diamond = false)
        {
            // A cached sprite that has since been destroyed compares equal to null and is
            // regenerated.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // One pixel of margin keeps the soft edge inside the texture; size 128 gives radius
            // 63.
            float radius = size * 0.5f - 1f;
            var center = new Vector2(size * 0.5f, size * 0.5f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are sampled, so the shape is symmetric about the middle.
                    var offset = new Vector2(x + 0.5f, y + 0.5f) - center;
                    float d = diamond ? Mathf.Abs(offset.x) + Mathf.Abs(offset.y) : offset.magnitude;
                    float a = diamond ? 1f - Mathf.Clamp01((d - radius + 1f) / 1.5f) : alpha(d, radius);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }

            tex.Apply();
            // pixelsPerUnit equals size, so every sprite is one unit across whatever its
            // resolution.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            Cache[key] = sprite;
            return sprite;
        }
    }
}
