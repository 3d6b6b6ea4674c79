// Stand-in for Unity's physics API (not the engine): the shape math behind the queries, the
// character controller and the rigidbody steps. Every collider becomes a core (a point, a segment
// or an oriented box) grown by a radius.
using System;

namespace UnityEngine
{
    internal enum ShapeKind
    {
        Sphere,
        Capsule,
        Box
    }

    // A collider's shape in world space.
    internal struct PhysShape
    {
        public ShapeKind Kind;
        public Vector3 A;            // sphere centre, capsule segment start, box centre
        public Vector3 B;            // capsule segment end (equals A for a sphere)
        public float Radius;         // sphere and capsule
        public Quaternion Rotation;  // box
        public Vector3 Half;         // box half extents

        public static PhysShape Sphere(Vector3 c, float r)
        {
            return new PhysShape { Kind = ShapeKind.Sphere, A = c, B = c, Radius = r, Rotation = Quaternion.identity };
        }

        public static PhysShape Capsule(Vector3 a, Vector3 b, float r)
        {
            return new PhysShape { Kind = ShapeKind.Capsule, A = a, B = b, Radius = r, Rotation = Quaternion.identity };
        }

        public static PhysShape Box(Vector3 c, Quaternion rot, Vector3 half)
        {
            return new PhysShape { Kind = ShapeKind.Box, A = c, B = c, Rotation = rot, Half = half };
        }

        // World axis-aligned box around the shape.
        public void GetAabb(out Vector3 min, out Vector3 max)
        {
            if (Kind == ShapeKind.Box)
            {
                Vector3 ax = Rotation * new Vector3(Half.x, 0f, 0f);
                Vector3 ay = Rotation * new Vector3(0f, Half.y, 0f);
                Vector3 az = Rotation * new Vector3(0f, 0f, Half.z);
                Vector3 e = new Vector3(
                    Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                min = A - e;
                max = A + e;
                return;
            }
            Vector3 r = new Vector3(Radius, Radius, Radius);
            min = Vector3.Min(A, B) - r;
            max = Vector3.Max(A, B) + r;
        }

        public Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(Rotation) * (p - A);
        public Vector3 ToWorld(Vector3 p) => A + Rotation * p;
    }

    internal static class PhysMath
    {
        public const float Tolerance = 1e-4f;

        public static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
        {
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y
                && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float s = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * s;
        }

        // Closest points between segments p1-q1 and p2-q2.
        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps)
            {
                s = 0f;
                t = 0f;
            }
            else if (a <= eps)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        public static Vector3 ClosestOnBox(in PhysShape box, Vector3 p)
        {
            Vector3 l = box.ToLocal(p);
            Vector3 h = box.Half;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return box.ToWorld(l);
        }

        // Point of the shape (surface or inside) nearest to p; p itself when inside.
        public static Vector3 ClosestPoint(in PhysShape s, Vector3 p)
        {
            if (s.Kind == ShapeKind.Box) return ClosestOnBox(s, p);
            Vector3 q = s.Kind == ShapeKind.Sphere ? s.A : ClosestOnSegment(s.A, s.B, p);
            Vector3 d = p - q;
            float len = d.magnitude;
            if (len <= s.Radius) return p;
            return q + d * (s.Radius / len);
        }

        public static float PointDistance(in PhysShape s, Vector3 p)
        {
            return (p - ClosestPoint(s, p)).magnitude;
        }

        // Strictly inside the shape.
        public static bool Contains(in PhysShape s, Vector3 p)
        {
            if (s.Kind == ShapeKind.Box)
            {
                Vector3 l = s.ToLocal(p);
                return Math.Abs(l.x) < s.Half.x && Math.Abs(l.y) < s.Half.y && Math.Abs(l.z) < s.Half.z;
            }
            Vector3 q = s.Kind == ShapeKind.Sphere ? s.A : ClosestOnSegment(s.A, s.B, p);
            return (p - q).sqrMagnitude < s.Radius * s.Radius;
        }

        // Distance between segment a-b and the shape's core (its radius not subtracted), with the
        // closest points on both.
        public static float SegmentCoreDistance(Vector3 a, Vector3 b, in PhysShape s, out Vector3 onSeg, out Vector3 onCore)
        {
            switch (s.Kind)
            {
                case ShapeKind.Sphere:
                    onSeg = ClosestOnSegment(a, b, s.A);
                    onCore = s.A;
                    break;
                case ShapeKind.Capsule:
                    ClosestSegmentSegment(a, b, s.A, s.B, out onSeg, out onCore);
                    break;
                default:
                    SegmentBox(a, b, s, out onSeg, out onCore);
                    break;
            }
            return (onSeg - onCore).magnitude;
        }

        // The distance from a point of the segment to a box is convex along the segment: a golden
        // section search finds the closest pair.
        static void SegmentBox(Vector3 a, Vector3 b, in PhysShape box, out Vector3 onSeg, out Vector3 onBox)
        {
            if ((b - a).sqrMagnitude < 1e-12f)
            {
                onSeg = a;
                onBox = ClosestOnBox(box, a);
                return;
            }
            Vector3 la = box.ToLocal(a), lb = box.ToLocal(b);
            Vector3 h = box.Half;
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = LocalBoxDist2(la, lb, x1, h), f2 = LocalBoxDist2(la, lb, x2, h);
            for (int i = 0; i < 28; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = LocalBoxDist2(la, lb, x1, h);
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = LocalBoxDist2(la, lb, x2, h);
                }
            }
            float best = (lo + hi) * 0.5f;
            float fb = LocalBoxDist2(la, lb, best, h);
            // The ends are checked too: the minimum may sit exactly there.
            if (LocalBoxDist2(la, lb, 0f, h) < fb) { best = 0f; fb = LocalBoxDist2(la, lb, 0f, h); }
            if (LocalBoxDist2(la, lb, 1f, h) < fb) best = 1f;
            onSeg = a + (b - a) * best;
            onBox = ClosestOnBox(box, onSeg);
        }

        static float LocalBoxDist2(Vector3 la, Vector3 lb, float s, Vector3 h)
        {
            float px = la.x + (lb.x - la.x) * s, py = la.y + (lb.y - la.y) * s, pz = la.z + (lb.z - la.z) * s;
            float dx = px < -h.x ? -h.x - px : (px > h.x ? px - h.x : 0f);
            float dy = py < -h.y ? -h.y - py : (py > h.y ? py - h.y : 0f);
            float dz = pz < -h.z ? -h.z - pz : (pz > h.z ? pz - h.z : 0f);
            return dx * dx + dy * dy + dz * dz;
        }

        // Gap between a mover (segment a-b grown by r) and a shape; negative when they overlap.
        // normal points from the shape towards the mover, point lies on the shape's surface.
        public static float MoverGap(Vector3 a, Vector3 b, float r, in PhysShape s, out Vector3 normal, out Vector3 point)
        {
            float d = SegmentCoreDistance(a, b, s, out Vector3 onSeg, out Vector3 onCore);
            if (d > 1e-6f)
            {
                normal = (onSeg - onCore) / d;
            }
            else
            {
                normal = DeepNormal(a, b, r, s, out _);
            }
            point = onCore + normal * s.Radius;
            return d - r - s.Radius;
        }

        // Direction out of a shape whose core the mover's segment touches, with the push needed.
        static Vector3 DeepNormal(Vector3 a, Vector3 b, float r, in PhysShape s, out float depth)
        {
            if (s.Kind != ShapeKind.Box)
            {
                depth = r + s.Radius;
                return Vector3.up;
            }
            Vector3 la = s.ToLocal(a), lb = s.ToLocal(b);
            depth = float.MaxValue;
            Vector3 best = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float up = s.Half[i] + r - Math.Min(la[i], lb[i]);
                float down = s.Half[i] + r + Math.Max(la[i], lb[i]);
                Vector3 axis = Vector3.zero;
                axis[i] = 1f;
                if (up < depth) { depth = up; best = s.Rotation * axis; }
                if (down < depth) { depth = down; best = s.Rotation * -axis; }
            }
            return best;
        }

        // How far and where to push a mover out of a shape it overlaps.
        public static bool Penetration(Vector3 a, Vector3 b, float r, in PhysShape s, out Vector3 direction, out float depth)
        {
            float d = SegmentCoreDistance(a, b, s, out Vector3 onSeg, out Vector3 onCore);
            float gap = d - r - s.Radius;
            if (gap >= 0f)
            {
                direction = Vector3.zero;
                depth = 0f;
                return false;
            }
            if (d > 1e-6f)
            {
                direction = (onSeg - onCore) / d;
                depth = -gap;
                return true;
            }
            direction = DeepNormal(a, b, r, s, out depth);
            return true;
        }

        // Sweeps a mover (segment a-b grown by r) along dir for up to maxDist. The gap to the shape
        // is convex in the distance travelled, so the first contact is found by bisection.
        // startTouching: the mover already touches or overlaps the shape (t = 0).
        public static bool SweepMover(Vector3 a, Vector3 b, float r, Vector3 dir, float maxDist, in PhysShape s,
            out float t, out Vector3 normal, out Vector3 point, out bool startTouching)
        {
            t = 0f;
            startTouching = false;
            float g0 = MoverGap(a, b, r, s, out normal, out point);
            if (g0 <= Tolerance)
            {
                startTouching = true;
                return true;
            }
            if (g0 > maxDist) return false;
            float hi;
            if (Gap(a, b, r, dir, maxDist, s) <= 0f)
            {
                hi = maxDist;
            }
            else
            {
                // Find the closest approach on the way; no contact if it stays apart.
                const float g = 0.618034f;
                float lo0 = 0f, hi0 = maxDist;
                float x1 = hi0 - g * hi0, x2 = g * hi0;
                float f1 = Gap(a, b, r, dir, x1, s), f2 = Gap(a, b, r, dir, x2, s);
                float fmin = Math.Min(f1, f2);
                for (int i = 0; i < 30 && fmin > 0f; i++)
                {
                    if (f1 <= f2)
                    {
                        hi0 = x2;
                        x2 = x1;
                        f2 = f1;
                        x1 = hi0 - g * (hi0 - lo0);
                        f1 = Gap(a, b, r, dir, x1, s);
                    }
                    else
                    {
                        lo0 = x1;
                        x1 = x2;
                        f1 = f2;
                        x2 = lo0 + g * (hi0 - lo0);
                        f2 = Gap(a, b, r, dir, x2, s);
                    }
                    fmin = Math.Min(f1, f2);
                }
                if (fmin > 0f) return false;
                hi = f1 <= 0f ? x1 : x2;
            }
            float lo = 0f;
            for (int i = 0; i < 40 && hi - lo > 1e-6f; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Gap(a, b, r, dir, mid, s) > 0f) lo = mid; else hi = mid;
            }
            t = lo;
            MoverGap(a + dir * lo, b + dir * lo, r, s, out normal, out point);
            return true;
        }

        static float Gap(Vector3 a, Vector3 b, float r, Vector3 dir, float t, in PhysShape s)
        {
            Vector3 off = dir * t;
            return MoverGap(a + off, b + off, r, s, out _, out _);
        }

        // --- Rays ---

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return true;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return RaySphere(o, d, a, r, out t);
            float best = float.PositiveInfinity;
            Vector3 ao = o - a;
            float abd = Vector3.Dot(ab, d), abao = Vector3.Dot(ab, ao);
            float qa = len2 - abd * abd;
            float qb = len2 * Vector3.Dot(ao, d) - abao * abd;
            float qc = len2 * Vector3.Dot(ao, ao) - abao * abao - r * r * len2;
            if (qa > 1e-12f)
            {
                float disc = qb * qb - qa * qc;
                if (disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                    float s = abao + tc * abd;
                    if (tc >= 0f && s >= 0f && s <= len2) best = tc;
                }
            }
            if (RaySphere(o, d, a, r, out float t1) && t1 < best) best = t1;
            if (RaySphere(o, d, b, r, out float t2) && t2 < best) best = t2;
            t = best;
            return best < float.PositiveInfinity;
        }

        // Ray against an axis-aligned box centred at the origin, half extents h, in its own frame.
        // axis/sign: the face entered.
        public static bool RayLocalBox(Vector3 o, Vector3 d, Vector3 h, out float t, out int axis, out float sign)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f;
            axis = 0;
            sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = h[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin)
                {
                    tmin = near;
                    axis = i;
                    sign = di > 0f ? -1f : 1f;
                }
                if (far < tmax) tmax = far;
            }
            if (tmin > tmax || tmax < 0f) return false;
            t = Math.Max(0f, tmin);
            return true;
        }

        // Ray (or sphere of radius inflate swept along the ray) against a shape whose inside the
        // origin does not start in. point: the contact on the shape's surface; normal: out of it.
        public static bool Cast(in PhysShape s, Vector3 o, Vector3 d, float inflate, float maxDist,
            out float t, out Vector3 normal, out Vector3 point)
        {
            normal = Vector3.zero;
            point = Vector3.zero;
            t = 0f;
            switch (s.Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                {
                    bool hit = s.Kind == ShapeKind.Sphere
                        ? RaySphere(o, d, s.A, s.Radius + inflate, out t)
                        : RayCapsule(o, d, s.A, s.B, s.Radius + inflate, out t);
                    if (!hit || t > maxDist) return false;
                    Vector3 c = o + d * t;
                    Vector3 q = s.Kind == ShapeKind.Sphere ? s.A : ClosestOnSegment(s.A, s.B, c);
                    Vector3 n = c - q;
                    normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
                    point = q + normal * s.Radius;
                    return true;
                }
                default:
                {
                    Vector3 lo = s.ToLocal(o);
                    Vector3 ld = Quaternion.Inverse(s.Rotation) * d;
                    Vector3 h = s.Half;
                    if (inflate <= 0f)
                    {
                        if (!RayLocalBox(lo, ld, h, out t, out int axis, out float sign) || t > maxDist) return false;
                        Vector3 ln = Vector3.zero;
                        ln[axis] = sign;
                        normal = s.Rotation * ln;
                        point = o + d * t;
                        return true;
                    }
                    // A sphere swept against a box: the ray against the box grown by the radius,
                    // made of three widened boxes and twelve edge capsules.
                    float best = float.PositiveInfinity;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 hw = h;
                        hw[i] += inflate;
                        if (RayLocalBox(lo, ld, hw, out float tb, out _, out _) && tb < best) best = tb;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3, k = (i + 2) % 3;
                        for (int corner = 0; corner < 4; corner++)
                        {
                            Vector3 e0 = Vector3.zero;
                            e0[j] = (corner & 1) != 0 ? h[j] : -h[j];
                            e0[k] = (corner & 2) != 0 ? h[k] : -h[k];
                            Vector3 e1 = e0;
                            e0[i] = -h[i];
                            e1[i] = h[i];
                            if (RayCapsule(lo, ld, e0, e1, inflate, out float tc) && tc < best) best = tc;
                        }
                    }
                    if (best > maxDist) return false;
                    t = best;
                    Vector3 lc = lo + ld * t;
                    Vector3 lq = new Vector3(Mathf.Clamp(lc.x, -h.x, h.x), Mathf.Clamp(lc.y, -h.y, h.y), Mathf.Clamp(lc.z, -h.z, h.z));
                    Vector3 dn = lc - lq;
                    normal = dn.sqrMagnitude > 1e-12f ? s.Rotation * dn.normalized : -d;
                    point = s.ToWorld(lq);
                    return true;
                }
            }
        }

        // --- Overlaps ---

        public static bool OverlapSphere(in PhysShape s, Vector3 c, float r)
        {
            return PointDistance(s, c) <= r;
        }

        public static bool OverlapBox(in PhysShape s, in PhysShape box)
        {
            if (s.Kind != ShapeKind.Box)
            {
                float d = SegmentCoreDistance(s.A, s.B, box, out _, out _);
                return d <= s.Radius;
            }
            // Separating axis test of two oriented boxes.
            Vector3 t = box.A - s.A;
            Span<Vector3> axes = stackalloc Vector3[6];
            axes[0] = s.Rotation * Vector3.right;
            axes[1] = s.Rotation * Vector3.up;
            axes[2] = s.Rotation * Vector3.forward;
            axes[3] = box.Rotation * Vector3.right;
            axes[4] = box.Rotation * Vector3.up;
            axes[5] = box.Rotation * Vector3.forward;
            for (int i = 0; i < 6; i++)
            {
                if (Separated(axes[i], t, axes, s.Half, box.Half)) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 3; j < 6; j++)
                {
                    Vector3 l = Vector3.Cross(axes[i], axes[j]);
                    if (l.sqrMagnitude < 1e-10f) continue;
                    if (Separated(l, t, axes, s.Half, box.Half)) return false;
                }
            }
            return true;
        }

        static bool Separated(Vector3 l, Vector3 t, Span<Vector3> axes, Vector3 ha, Vector3 hb)
        {
            float ra = Math.Abs(Vector3.Dot(axes[0], l)) * ha.x + Math.Abs(Vector3.Dot(axes[1], l)) * ha.y
                + Math.Abs(Vector3.Dot(axes[2], l)) * ha.z;
            float rb = Math.Abs(Vector3.Dot(axes[3], l)) * hb.x + Math.Abs(Vector3.Dot(axes[4], l)) * hb.y
                + Math.Abs(Vector3.Dot(axes[5], l)) * hb.z;
            return Math.Abs(Vector3.Dot(t, l)) > ra + rb;
        }
    }
}
