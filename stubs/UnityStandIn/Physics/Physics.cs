// Stand-in for Unity's physics API (not the engine): scene queries (rays, sphere casts, overlaps)
// against the live colliders, gravity, the collision ignore rules and the sweep of a mover (a
// character controller or a rigidbody) against the colliders near its path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// RaycastHit here carries only point, normal, distance, collider and rigidbody, whereas
    /// Unity's also offers transform, triangle index, texture coordinates and more.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        // Live colliders in the order they were added.
        internal static readonly List<Collider> Colliders = new List<Collider>();
        static readonly bool[,] IgnoredLayers = new bool[32, 32];
        static readonly Dictionary<Collider, HashSet<Collider>> IgnoredPairs =
            new Dictionary<Collider, HashSet<Collider>>(ReferenceEqualityComparer.Instance);
        static readonly List<RaycastHit> Found = new List<RaycastHit>();
        // What the last GatherNear found: the colliders and their world shapes.
        internal static readonly List<Collider> Near = new List<Collider>();
        internal static readonly List<PhysShape> NearShapes = new List<PhysShape>();

        public static Vector3 gravity { get; set; } = DefaultGravity;

        internal static void ResetState()
        {
            gravity = DefaultGravity;
            Colliders.Clear();
            Array.Clear(IgnoredLayers);
            IgnoredPairs.Clear();
        }

        internal static void Register(Collider c)
        {
            if (!Colliders.Contains(c)) Colliders.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            Colliders.Remove(c);
            if (IgnoredPairs.TryGetValue(c, out HashSet<Collider> others))
            {
                foreach (Collider o in others)
                {
                    if (IgnoredPairs.TryGetValue(o, out HashSet<Collider> back)) back.Remove(c);
                }
                IgnoredPairs.Remove(c);
            }
        }

        // Positions are read from the transforms at every query, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Unity's IgnoreCollision also takes a third ignore argument that can switch a pair back
        /// on. This one only adds pairs, and they are dropped again only when either collider
        /// unregisters or the state is reset.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 == null || collider2 == null) return;
            PairSet(collider1).Add(collider2);
            PairSet(collider2).Add(collider1);
        }

        static HashSet<Collider> PairSet(Collider c)
        {
            if (!IgnoredPairs.TryGetValue(c, out HashSet<Collider> set))
            {
                set = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
                IgnoredPairs[c] = set;
            }
            return set;
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            IgnoredLayers[layer1, layer2] = ignore;
            IgnoredLayers[layer2, layer1] = ignore;
        }

        // Whether two colliders may touch in the simulation (pair and layer rules).
        internal static bool CanCollide(Collider a, Collider b)
        {
            if (IgnoredLayers[a.gameObject.layer, b.gameObject.layer]) return false;
            return !(IgnoredPairs.TryGetValue(a, out HashSet<Collider> set) && set.Contains(b));
        }

        // The solid colliders that mover may touch near the path of the segment a-b moved by move,
        // grown by grow; ignore picks out the mover's own.
        internal static void GatherNear(Collider mover, Func<Collider, bool> ignore, Vector3 a, Vector3 b, Vector3 move, float grow)
        {
            Near.Clear();
            NearShapes.Clear();
            Vector3 g = new Vector3(grow, grow, grow);
            Vector3 min = Vector3.Min(Vector3.Min(a, a + move), Vector3.Min(b, b + move)) - g;
            Vector3 max = Vector3.Max(Vector3.Max(a, a + move), Vector3.Max(b, b + move)) + g;
            foreach (Collider c in Colliders)
            {
                if (!IsLive(c) || c.isTrigger || ignore(c) || !CanCollide(mover, c)) continue;
                PhysShape s = c.WorldShape();
                s.GetAabb(out Vector3 smin, out Vector3 smax);
                if (!PhysMath.AabbOverlap(min, max, smin, smax)) continue;
                Near.Add(c);
                NearShapes.Add(s);
            }
        }

        // Index in NearShapes of the nearest contact of the segment a-b grown by r moving along dir
        // (-1 for none); something already touched only blocks a move into it.
        internal static int NearestHit(Vector3 a, Vector3 b, float r, Vector3 dir, float length, out float t, out Vector3 normal, out Vector3 point)
        {
            int hit = -1;
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            point = Vector3.zero;
            for (int i = 0; i < NearShapes.Count; i++)
            {
                if (!PhysMath.SweepMover(a, b, r, dir, length, NearShapes[i], out float ti, out Vector3 ni, out Vector3 pi, out bool touching))
                    continue;
                if (touching && Vector3.Dot(dir, ni) > -1e-4f) continue;
                if (ti < t)
                {
                    hit = i;
                    t = ti;
                    normal = ni;
                    point = pi;
                }
            }
            return hit;
        }

        // A collider takes part in physics when alive, enabled and active in the hierarchy.
        internal static bool IsLive(Collider c)
        {
            return c != null && c.enabled && c.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// UseGlobal is treated as Collide here, so triggers are hit unless Ignore is passed. Unity
        /// instead consults Physics.queriesHitTriggers, and its default of true gives the same
        /// result.
        /// </summary>
        static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if (!IsLive(c)) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            return !c.isTrigger || triggers != QueryTriggerInteraction.Ignore;
        }

        // --- Ray and sphere casts ---

        // Fills Found with every hit of a ray (radius 0) or swept sphere. Colliders the sphere
        // already overlaps at the origin are reported (distance 0, point zero) only if asked.
        static void CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, bool reportStartOverlaps)
        {
            Found.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f) return;
            Vector3 dir = direction / len;
            bool bounded = !float.IsInfinity(maxDistance);
            Vector3 end = origin + dir * (bounded ? maxDistance : 1e6f);
            Vector3 r = new Vector3(radius, radius, radius);
            Vector3 qmin = Vector3.Min(origin, end) - r, qmax = Vector3.Max(origin, end) + r;
            for (int i = 0; i < Colliders.Count; i++)
            {
                Collider c = Colliders[i];
                if (!Queryable(c, layerMask, triggers)) continue;
                PhysShape s = c.WorldShape();
                s.GetAabb(out Vector3 smin, out Vector3 smax);
                if (!PhysMath.AabbOverlap(qmin, qmax, smin, smax)) continue;
                bool inside = radius > 0f ? PhysMath.PointDistance(s, origin) < radius : PhysMath.Contains(s, origin);
                if (inside)
                {
                    if (reportStartOverlaps)
                        Found.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                    continue;
                }
                if (PhysMath.Cast(s, origin, dir, radius, maxDistance, out float t, out Vector3 n, out Vector3 p))
                    Found.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = t });
            }
        }

        static bool Nearest(out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool any = false;
            for (int i = 0; i < Found.Count; i++)
            {
                if (!any || Found[i].distance < hitInfo.distance)
                {
                    hitInfo = Found[i];
                    any = true;
                }
            }
            return any;
        }

        static int CopyFound(RaycastHit[] results)
        {
            int n = Math.Min(Found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = Found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return Nearest(out hitInfo);
        }

        // Hits in no particular order.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return CopyFound(results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // Colliders the sphere overlaps at the origin are not reported.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return Nearest(out hitInfo);
        }

        // Colliders overlapping the sphere at the origin come back with distance 0, a zero point
        // and the normal against the direction.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return Found.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return CopyFound(results);
        }

        // --- Overlaps ---

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 r = new Vector3(radius, radius, radius);
            return Overlap(position - r, position + r, results, layerMask, queryTriggerInteraction,
                s => PhysMath.OverlapSphere(s, position, radius));
        }

        /// <summary>
        /// Unlike Unity's, this overload gives orientation no default of Quaternion.identity, so
        /// callers must pass it.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysShape box = PhysShape.Box(center, orientation, new Vector3(
                Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)));
            box.GetAabb(out Vector3 qmin, out Vector3 qmax);
            return Overlap(qmin, qmax, results, layerMask, queryTriggerInteraction, s => PhysMath.OverlapBox(s, box));
        }

        // Fills results with the queryable colliders whose bounds meet the query's and whose shape it touches.
        static int Overlap(Vector3 qmin, Vector3 qmax, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction, Func<PhysShape, bool> touches)
        {
            int n = 0;
            for (int i = 0; i < Colliders.Count && n < results.Length; i++)
            {
                Collider c = Colliders[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction)) continue;
                PhysShape s = c.WorldShape();
                s.GetAabb(out Vector3 smin, out Vector3 smax);
                if (PhysMath.AabbOverlap(qmin, qmax, smin, smax) && touches(s)) results[n++] = c;
            }
            return n;
        }
    }
}
