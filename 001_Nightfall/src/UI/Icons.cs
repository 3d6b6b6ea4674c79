/*
 * Draws small icons in code rather than loading art: each sprite is painted once on the CPU into a
 * colour array, uploaded as a texture and kept in a static cache under a string key. The public
 * methods each choose a key and a drawing routine, and Get runs the routine only when that key has
 * no live sprite. Shapes are coverage functions (discs, boxes and convex polygons) with about one
 * pixel of soft edge, layered by Painter with source-over blending. Weapon and equipment outlines
 * are number tables in small units, scaled by four onto the canvas. ForSource maps a damage source
 * name to one of these icons by comparing it with the melee source and the catalog names.
 */
using System;
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Icon images and procedural icon sprites (rank badges, weapon silhouettes, equipment),
    /// drawn from simple shapes and cached per key, without imported art.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Sprites by key. The key alone decides what is drawn, so one key must always be drawn at
        /// the same size with the same shapes. An entry whose sprite was destroyed stays here until
        /// Get redraws it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Badge colours: Silver for tiers below 3, the accent for tiers 3 to 6, and Gold from tier
        /// 7. BadgeBack fills the shield's inside, so only a rim of the tier colour shows.
        /// </summary>
        private static readonly Color Silver = new Color(0.82f, 0.86f, 0.92f);
        private static readonly Color Gold = new Color(1f, 0.84f, 0.36f);
        private static readonly Color BadgeBack = new Color(0.06f, 0.09f, 0.15f, 0.95f);

        /// <summary>
        /// Runs when the runtime registers its subsystems, before the first scene loads, so sprites
        /// cached in an earlier play session are not handed out again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Cache.Clear();

        /// <summary>Non-raycast image that keeps the sprite's aspect; hidden while it has no sprite.</summary>
        public static Image Create(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
            Sprite sprite = null, Color? color = null)
        {
            // A null color falls back to white, which leaves the sprite's own pixels untinted.
            Image image = UiFactory.Image(name, parent, anchor, pivot, pos, size, color ?? Color.white);
            image.sprite = sprite;
            image.preserveAspect = true;
            image.enabled = sprite != null;
            return image;
        }

        /// <summary>
        /// Rank badge: chevrons for the first ranks, chevrons with bars for the NCO ranks, stars for
        /// the officers (Progression.RankTier); one pip per step I–V below.
        /// </summary>
        public static Sprite Rank(int level)
        {
            // Levels outside 1..MaxLevel draw the nearest end rank instead of failing.
            level = Mathf.Clamp(level, 1, Progression.MaxLevel);
            int tier = Progression.RankTier(level);
            // step counts 0 to 4 within each block of five levels: level 1 gives 0, level 7 gives
            // 1, and level 10 gives 4. It sets how many pips are drawn at the bottom.
            int step = (level - 1) % 5;
            // The key holds tier and step, which are all the drawing depends on, so levels that
            // share both share one sprite.
            return Get($"rank{tier}_{step}", 128, 128, p =>
            {
                Color color = tier < 3 ? Silver : tier < 7 ? UiFactory.Accent : Gold;
                // Canvas y grows upwards (see ToSprite), so (64, 124) is the top of the shield and
                // (64, 4) is its point at the bottom.
                Vector2[] shield =
                {
                    new Vector2(64, 124), new Vector2(118, 100), new Vector2(118, 30),
                    new Vector2(64, 4), new Vector2(10, 30), new Vector2(10, 100)
                };
                p.Fill(Poly(shield), color);
                // The same hexagon, scaled to 90 % about (64, 66), is painted over in BadgeBack
                // and leaves a rim. The top corner, for example, moves from y 124 to 66 + 58 × 0.9
                // ≈ 118, about six pixels in.
                p.Fill(Poly(Shrink(shield, 64, 66, 0.9f)), BadgeBack);
                if (tier < 7)
                {
                    // Tier 0 gets one chevron, tier 1 two, and tiers 2 to 6 three. They are
                    // stacked 14 pixels apart at y 86, 72 and 58.
                    int chevrons = Mathf.Min(tier + 1, 3);
                    for (int i = 0; i < chevrons; i++) Chevron(p, 64f, 86f - i * 14f, color);
                    // Bars appear only from tier 3: tier 3 draws one bar (y 48 to 52) and tier 6
                    // draws four. Each bar is 4 pixels high and sits 7 pixels below the previous
                    // one. For lower tiers the count is zero or negative and the loop does not
                    // run.
                    for (int i = 0; i < tier - 2; i++) p.Fill(Box(40, 48 - i * 7, 88, 52 - i * 7), color);
                }
                else
                {
                    // Tier 7 draws one star, and each higher tier draws one more.
                    int stars = tier - 6;
                    for (int i = 0; i < stars; i++)
                    {
                        // Stars are centred on x 64 and spaced 22 pixels apart, so three stars sit
                        // at 42, 64 and 86.
                        float x = 64f + (i - (stars - 1) * 0.5f) * 22f;
                        // With more than two stars, every second one drops from y 72 to 58, so
                        // with three stars the middle one sits lower.
                        Star(p, x, stars > 2 && i % 2 == 1 ? 58f : 72f, 12f, color);
                    }
                }
                // Draws step + 1 white pips of radius 3 along y 18, centred on 64 and 9 apart;
                // step 2 gives x 55, 64 and 73.
                for (int i = 0; i <= step; i++) p.Fill(Disc(64f + (i - step * 0.5f) * 9f, 18f, 3f), Color.white);
            });
        }

        /// <summary>White side view of the weapon's class (tinted by the image); null without data.</summary>
        public static Sprite Weapon(WeaponData data)
        {
            if (data == null) return null;
            WeaponClass kind = data.weaponClass;
            // The key is the weapon class, so every weapon of one class shares one sprite. The 256
            // × 96 canvas holds the 64 × 24 unit outlines at four pixels per unit.
            return Get("weapon_" + kind, 256, 96, p =>
            {
                foreach (float[] shape in Silhouette(kind)) p.Fill(Shape(shape, 4f), Color.white);
            });
        }

        /// <summary>White equipment symbol; null for None.</summary>
        public static Sprite Equipment(EquipmentType type)
        {
            // The shape table is looked up before the cache, so a type without shapes returns null
            // and never gets a cache entry.
            float[][] shapes = EquipmentShapes(type);
            if (shapes == null) return null;
            // A 64 × 64 canvas fits the 16 × 16 unit equipment outlines scaled by four.
            return Get("equipment_" + type, 64, 64, p =>
            {
                foreach (float[] shape in shapes) p.Fill(Shape(shape, 4f), Color.white);
            });
        }

        /// <summary>
        /// Icon for a damage source name as DamageInfo carries it: a weapon's display name, an
        /// equipment name or the melee knife; null for anything else (e.g. hazard zones).
        /// </summary>
        public static Sprite ForSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            // The knife is checked first and cached under its own key.
            if (source == KillAwards.MeleeSource)
            {
                return Get("melee", 64, 64, p =>
                {
                    foreach (float[] shape in MeleeKnife) p.Fill(Shape(shape, 4f), Color.white);
                });
            }
            // Weapon names are compared before equipment names, so a name found in both gives the
            // weapon icon, and the first weapon with that display name wins. Each call loads the
            // catalog and scans it; only the drawing is cached.
            WeaponCatalog catalog = WeaponCatalog.Load();
            if (catalog != null && catalog.weapons != null)
            {
                foreach (WeaponData data in catalog.weapons)
                {
                    if (data != null && data.displayName == source) return Weapon(data);
                }
            }
            // Every EquipmentType except None is tried by its catalog name.
            foreach (EquipmentType type in Enum.GetValues(typeof(EquipmentType)))
            {
                if (type != EquipmentType.None && EquipmentCatalog.Get(type).Name == source) return Equipment(type);
            }
            return null;
        }

        // ----- shapes: 4 numbers a box (x0, y0, x1, y1), 8 a convex quad, 3 a disc (x, y, r) -----

        private static IEnumerable<float[]> Silhouette(WeaponClass kind)
        {
            // Every table is in units of a 64 × 24 grid with y up; Shape scales it by four onto
            // Weapon's 256 × 96 canvas.
            switch (kind)
            {
                case WeaponClass.SubmachineGun:
                    return new[]
                    {
                        new float[] { 6, 12, 16, 14 }, new float[] { 5, 9, 7, 14 }, new float[] { 16, 11, 36, 16 },
                        new float[] { 36, 12.5f, 46, 14.5f }, new float[] { 26, 3, 30, 11 },
                        new float[] { 18, 11, 22, 11, 20, 5, 16, 5 }, new float[] { 32, 11, 34, 11, 34, 7, 32, 7 }
                    };
                case WeaponClass.LightMachineGun:
                    return new[]
                    {
                        new float[] { 2, 10, 14, 10, 14, 16, 2, 14 }, new float[] { 14, 10, 38, 17 },
                        new float[] { 38, 12, 52, 16 }, new float[] { 52, 13, 62, 14.5f }, new float[] { 22, 3, 32, 10 },
                        new float[] { 24, 17, 32, 18.5f }, new float[] { 16, 10, 20, 10, 18, 4, 14, 4 },
                        new float[] { 47, 12, 49, 12, 46, 3, 44, 3 }, new float[] { 49, 12, 51, 12, 54, 3, 52, 3 }
                    };
                case WeaponClass.MarksmanRifle:
                    return new[]
                    {
                        new float[] { 2, 10, 14, 10, 14, 15, 2, 14 }, new float[] { 14, 11, 36, 15.5f },
                        new float[] { 36, 12, 52, 15 }, new float[] { 52, 13, 62, 14.2f }, new float[] { 18, 17, 34, 19.5f },
                        new float[] { 21, 15.5f, 23, 17 }, new float[] { 29, 15.5f, 31, 17 }, new float[] { 27, 5, 31, 11 },
                        new float[] { 18, 11, 22, 11, 20, 5, 16, 5 }
                    };
                case WeaponClass.SniperRifle:
                    return new[]
                    {
                        new float[] { 2, 9, 16, 11, 16, 15, 2, 14 }, new float[] { 16, 11, 32, 15 },
                        new float[] { 32, 12.5f, 63, 14 }, new float[] { 16, 17, 34, 20 }, new float[] { 35, 18.5f, 2.2f },
                        new float[] { 20, 15, 22, 17 }, new float[] { 28, 15, 30, 17 }, new float[] { 30, 10.5f, 1.4f },
                        new float[] { 24, 8, 28, 11 }, new float[] { 17, 11, 21, 11, 19, 5, 15, 5 }
                    };
                case WeaponClass.Shotgun:
                    return new[]
                    {
                        new float[] { 2, 10, 14, 11, 14, 15, 2, 14 }, new float[] { 14, 11, 28, 15.5f },
                        new float[] { 28, 13.5f, 60, 15 }, new float[] { 28, 11.5f, 52, 13.2f }, new float[] { 34, 10.5f, 46, 13.5f },
                        new float[] { 17, 11, 21, 11, 19, 5, 15, 5 }
                    };
                case WeaponClass.Pistol:
                    return new[]
                    {
                        new float[] { 18, 13, 46, 19 }, new float[] { 20, 11, 44, 13 },
                        new float[] { 20, 13, 28, 13, 25, 2, 17, 3 }, new float[] { 28, 9, 33, 11 }
                    };
                // Any class without its own case gets this outline.
                default:
                    return new[]
                    {
                        new float[] { 2, 10, 14, 10, 14, 15, 2, 14 }, new float[] { 14, 11, 36, 16 },
                        new float[] { 36, 12, 48, 15.5f }, new float[] { 48, 13, 60, 14.5f }, new float[] { 44, 15.5f, 46, 17.5f },
                        new float[] { 16, 16, 20, 17.5f }, new float[] { 27, 11, 32, 11, 33, 4, 28, 3.5f },
                        new float[] { 18, 11, 22, 11, 20, 5, 16, 5 }
                    };
            }
        }

        /// <summary>
        /// Outlines on a 16 × 16 unit grid. None, and any type without a case, give null, which
        /// Equipment passes on.
        /// </summary>
        private static float[][] EquipmentShapes(EquipmentType type)
        {
            switch (type)
            {
                case EquipmentType.Frag:
                    return new[] { new float[] { 8, 7, 5 }, new float[] { 7, 11, 10, 13.5f }, new float[] { 10, 12, 13, 12, 12, 8, 11, 8 } };
                case EquipmentType.Semtex:
                    return new[] { new float[] { 3, 4, 13, 11 }, new float[] { 8, 12, 2 } };
                case EquipmentType.ThrowingKnife:
                    return new[] { new float[] { 6.5f, 6, 9.5f, 6, 8, 15, 8, 15 }, new float[] { 7.2f, 1, 8.8f, 5.5f }, new float[] { 5, 5.5f, 11, 6.5f } };
                case EquipmentType.Claymore:
                    return new[] { new float[] { 2, 7, 14, 7, 13, 12, 3, 12 }, new float[] { 4, 3, 5, 7 }, new float[] { 11, 3, 12, 7 } };
                case EquipmentType.Smoke:
                    return new[] { new float[] { 5, 2, 11, 12 }, new float[] { 6, 12, 10, 14 }, new float[] { 10, 10, 12, 14 } };
                case EquipmentType.Flash:
                    return new[] { new float[] { 5, 2, 11, 5 }, new float[] { 5, 5.8f, 11, 8.6f }, new float[] { 5, 9.4f, 11, 12 }, new float[] { 6, 12, 10, 14 } };
                case EquipmentType.Stun:
                    return new[] { new float[] { 8, 7, 4.5f }, new float[] { 6.5f, 11, 9.5f, 13.5f }, new float[] { 3, 6.5f, 13, 7.5f } };
                default:
                    return null;
            }
        }

        /// <summary>
        /// The melee outline, in the same 16 × 16 units as the equipment shapes.
        /// </summary>
        private static readonly float[][] MeleeKnife =
        {
            new float[] { 5, 6.5f, 13, 7, 15, 8.5f, 5, 9.5f }, new float[] { 4, 5, 5, 11 }, new float[] { 0.5f, 6.5f, 4, 9 }
        };

        // ----- drawing -----

        private delegate float Coverage(float x, float y);

        /// <summary>
        /// Turns a number table into a coverage function in canvas pixels. Three numbers make a
        /// disc and four a box; anything else is read as a quad from its first eight numbers, so a
        /// table must hold 3, 4 or at least 8 values.
        /// </summary>
        private static Coverage Shape(float[] s, float scale)
        {
            if (s.Length == 3) return Disc(s[0] * scale, s[1] * scale, s[2] * scale);
            if (s.Length == 4) return Box(s[0] * scale, s[1] * scale, s[2] * scale, s[3] * scale);
            return Poly(new Vector2(s[0], s[1]) * scale, new Vector2(s[2], s[3]) * scale,
                new Vector2(s[4], s[5]) * scale, new Vector2(s[6], s[7]) * scale);
        }

        /// <summary>
        /// Coverage falls across one pixel centred on the rim: 1 at distance r − 0.5 or closer, 0.5
        /// on the rim, and 0 from r + 0.5. The frag disc (8, 7, 5) scaled by 4 has its centre at
        /// (32, 28) and a radius of 20.
        /// </summary>
        private static Coverage Disc(float cx, float cy, float r) =>
            (x, y) => Mathf.Clamp01(r - Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) + 0.5f);

        /// <summary>
        /// Corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1). Poly accepts either winding, so swapped
        /// bounds draw the same box.
        /// </summary>
        private static Coverage Box(float x0, float y0, float x1, float y1) =>
            Poly(new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1));

        /// <summary>Convex polygon (either winding), about one pixel of soft edge.</summary>
        private static Coverage Poly(params Vector2[] points)
        {
            // Twice the signed area, from the shoelace sum. Its sign tells the winding, so edge
            // distances can be made positive inside for either order.
            float area = 0f;
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 a = points[i], b = points[(i + 1) % points.Length];
                area += a.x * b.y - b.x * a.y;
            }
            float sign = area >= 0f ? 1f : -1f;
            // The returned function measures the signed distance from the sample to each edge's
            // line and keeps the smallest. For a convex polygon that is the distance to the
            // nearest edge, and it is negative outside.
            return (x, y) =>
            {
                float inside = float.MaxValue;
                for (int i = 0; i < points.Length; i++)
                {
                    Vector2 a = points[i], b = points[(i + 1) % points.Length];
                    Vector2 edge = b - a;
                    float length = edge.magnitude;
                    // Repeated points (a triangle written as a quad) make no edge.
                    if (length < 1e-4f) continue;
                    // The cross product of the edge with (sample − a), divided by the edge length,
                    // is the perpendicular distance. sign flips it, so points inside a clockwise
                    // polygon also come out positive.
                    float d = sign * (edge.x * (y - a.y) - edge.y * (x - a.x)) / length;
                    inside = Mathf.Min(inside, d);
                }
                // Adding half a pixel gives a sample exactly on an edge a coverage of 0.5 and
                // makes the ramp span one pixel, as in Disc.
                return Mathf.Clamp01(inside + 0.5f);
            };
        }

        /// <summary>
        /// Moves each point towards (cx, cy) by factor; with 0.9, a point 58 pixels above the
        /// centre ends up 52.2 above it.
        /// </summary>
        private static Vector2[] Shrink(Vector2[] points, float cx, float cy, float factor)
        {
            var result = new Vector2[points.Length];
            var c = new Vector2(cx, cy);
            for (int i = 0; i < points.Length; i++) result[i] = c + (points[i] - c) * factor;
            return result;
        }

        /// <summary>Upward chevron (^) whose tip is at (cx, y + 14).</summary>
        private static void Chevron(Painter p, float cx, float y, Color color)
        {
            // The left arm runs from (cx − 30, y) up to the tip and is 9 pixels thick. The right
            // arm mirrors it with its points in the opposite winding, which Poly accepts.
            p.Fill(Poly(new Vector2(cx - 30, y), new Vector2(cx, y + 14), new Vector2(cx, y + 23), new Vector2(cx - 30, y + 9)), color);
            p.Fill(Poly(new Vector2(cx + 30, y), new Vector2(cx + 30, y + 9), new Vector2(cx, y + 23), new Vector2(cx, y + 14)), color);
        }

        /// <summary>Five-pointed star: the inner pentagon and a triangle per point.</summary>
        private static void Star(Painter p, float cx, float cy, float r, Color color)
        {
            float inner = r * 0.42f;
            // Angles run clockwise from straight up, because x uses the sine and y the cosine; 0°
            // is the top point.
            Vector2 At(float radius, float degrees) =>
                new Vector2(cx + radius * Mathf.Sin(degrees * Mathf.Deg2Rad), cy + radius * Mathf.Cos(degrees * Mathf.Deg2Rad));
            var core = new Vector2[5];
            // The inner pentagon's corners sit at 36° + i·72°, between the points, at 0.42 of the
            // outer radius (about 5 pixels when r is 12).
            for (int i = 0; i < 5; i++) core[i] = At(inner, 36f + i * 72f);
            p.Fill(Poly(core), color);
            for (int i = 0; i < 5; i++)
                p.Fill(Poly(At(r, i * 72f), At(inner, i * 72f + 36f), At(inner, i * 72f - 36f)), color);
        }

        private static Sprite Get(string key, int width, int height, Action<Painter> draw)
        {
            // A sprite destroyed meanwhile (Unity's null) is drawn again.
            if (Cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            // Drawing walks every pixel for every shape, but only once per key; the new sprite
            // replaces any stale entry.
            var painter = new Painter(width, height);
            draw(painter);
            Sprite sprite = painter.ToSprite();
            Cache[key] = sprite;
            return sprite;
        }

        /// <summary>Layers shapes over a transparent canvas (source-over, straight alpha).</summary>
        private sealed class Painter
        {
            private readonly int _width, _height;
            private readonly Color[] _pixels;

            public Painter(int width, int height)
            {
                _width = width;
                _height = height;
                // The canvas starts fully transparent, because a default Color is zero in every
                // channel.
                _pixels = new Color[width * height];
            }

            public void Fill(Coverage coverage, Color color)
            {
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        // Each pixel is sampled at its centre, and the shape's coverage scales the
                        // paint's own alpha.
                        float a = coverage(x + 0.5f, y + 0.5f) * color.a;
                        if (a <= 0f) continue;
                        Color under = _pixels[y * _width + x];
                        // Source-over in straight alpha: the new alpha adds the part of the old
                        // one that is left uncovered. Painting at coverage 0.5 onto a transparent
                        // pixel gives alpha 0.5 and the full paint colour, so soft edges keep
                        // their hue instead of darkening.
                        float outA = a + under.a * (1f - a);
                        // Colours are weighted by their alpha shares and divided by outA, which is
                        // above zero because a is. The alpha produced by the multiplication is
                        // overwritten on the next line.
                        Color mixed = (color * a + under * (under.a * (1f - a))) / outA;
                        mixed.a = outA;
                        _pixels[y * _width + x] = mixed;
                    }
                }
            }

            public Sprite ToSprite()
            {
                // Clamp stops bilinear filtering from blending in the opposite edge, and no
                // mipmaps are made.
                var tex = new Texture2D(_width, _height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                for (int y = 0; y < _height; y++)
                {
                    // Row y of the array becomes texture row y, which Unity counts from the
                    // bottom, so drawing coordinates have y pointing up.
                    for (int x = 0; x < _width; x++) tex.SetPixel(x, y, _pixels[y * _width + x]);
                }
                // Apply uploads the pixels set above to the texture before the sprite uses it.
                tex.Apply();
                // The pivot is in the middle, at 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0, 0, _width, _height), new Vector2(0.5f, 0.5f), 100f);
            }
        }
    }
}
