// Stand-in for Unity's physics API (not the engine): the character controller, an upright
// capsule moved by Move, sliding along what it hits, stepping up small ledges and pushed out of
// what it overlaps.
using System;

namespace UnityEngine
{
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class CharacterController : Collider
    {
        // The capsule is kept this far from what it touches.
        const float ContactGap = 0.01f;

        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float slopeLimit { get; set; } = 45f;
        [field: SerializeField] public float stepOffset { get; set; } = 0.3f;
        [field: SerializeField] public float minMoveDistance { get; set; } = 0.001f;

        // What the last Move touched.
        public CollisionFlags collisionFlags { get; private set; }
        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;
        // Distance moved by the last Move over the frame's delta time.
        public Vector3 velocity { get; private set; }

        enum Pass
        {
            Up,
            Side,
            Down
        }

        // The capsule as its centre's offset from the position, half its segment and its radius.
        void Capsule(out Vector3 offset, out Vector3 along, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = Math.Abs(radius) * MaxAbs(s.x, s.z);
            float half = Math.Max(Math.Abs(height * s.y) * 0.5f, r);
            offset = transform.TransformPoint(center) - transform.position;
            along = Vector3.up * (half - r);
        }

        // The capsule during a Move, measured once at its start.
        Vector3 _offset, _along;
        float _r;

        Vector3 Bottom(Vector3 pos) => pos + _offset - _along;
        Vector3 Top(Vector3 pos) => pos + _offset + _along;

        internal override PhysShape WorldShape()
        {
            Capsule(out Vector3 offset, out Vector3 along, out float r);
            Vector3 c = transform.position + offset;
            return PhysShape.Capsule(c - along, c + along, r);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            if (motion.magnitude < minMoveDistance)
            {
                velocity = Vector3.zero;
                return collisionFlags;
            }

            Vector3 start = transform.position;
            // Colliders near the path that the capsule can touch; its own collider and those below
            // it in the hierarchy are not obstacles.
            Capsule(out _offset, out _along, out _r);
            Physics.GatherNear(this, c => c.transform.IsChildOf(transform), Bottom(start), Top(start), motion,
                _r + ContactGap + Math.Max(stepOffset, 0f) + 0.05f);
            Vector3 pos = start;
            CollisionFlags flags = CollisionFlags.None;
            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            float vertical = motion.y;
            float lift = 0f;

            if (vertical > 0f)
            {
                Slide(ref pos, new Vector3(0f, vertical, 0f), Pass.Up, ref flags);
            }
            else if (isGrounded && stepOffset > 0f && horizontal.sqrMagnitude > 1e-10f)
            {
                // Lift by the step height first, so the side move can pass over a low ledge.
                CollisionFlags ignored = CollisionFlags.None;
                float before = pos.y;
                Slide(ref pos, new Vector3(0f, stepOffset, 0f), Pass.Up, ref ignored);
                lift = pos.y - before;
            }
            Slide(ref pos, horizontal, Pass.Side, ref flags);
            float down = lift - Math.Min(vertical, 0f);
            if (down > 0f) Slide(ref pos, new Vector3(0f, -down, 0f), Pass.Down, ref flags);
            Recover(ref pos, ref flags);

            transform.position = pos;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;
            collisionFlags = flags;
            return flags;
        }

        // Moves as far as possible, sliding along what is hit, up to four times.
        void Slide(ref Vector3 pos, Vector3 move, Pass pass, ref CollisionFlags flags)
        {
            Vector3 original = move;
            float walkable = (float)Math.Cos(slopeLimit * Mathf.Deg2Rad) - 1e-4f;
            for (int iteration = 0; iteration < 4; iteration++)
            {
                float length = move.magnitude;
                if (length < 1e-6f) return;
                Vector3 dir = move / length;
                if (Physics.NearestHit(Bottom(pos), Top(pos), _r + ContactGap, dir, length, out float t, out Vector3 normal, out Vector3 point) < 0)
                {
                    pos += move;
                    return;
                }
                pos += dir * t;
                flags |= Classify(pos, point);
                Vector3 rest = dir * (length - t);
                if (pass == Pass.Up) return;
                if (pass == Pass.Down)
                {
                    // Walkable ground stops the fall; a steep slope is slid down.
                    if (normal.y >= walkable) return;
                }
                else if (normal.y < walkable)
                {
                    // A wall or a steep slope is not climbed: slide along it horizontally.
                    normal = new Vector3(normal.x, 0f, normal.z);
                    if (normal.sqrMagnitude < 1e-8f) return;
                    normal = normal.normalized;
                }
                rest -= normal * Vector3.Dot(rest, normal);
                if (Vector3.Dot(rest, original) <= 0f) return;
                move = rest;
            }
        }

        CollisionFlags Classify(Vector3 pos, Vector3 point)
        {
            if (point.y < Bottom(pos).y - 1e-4f) return CollisionFlags.Below;
            if (point.y > Top(pos).y + 1e-4f) return CollisionFlags.Above;
            return CollisionFlags.Sides;
        }

        // Pushes the capsule out of whatever it still overlaps.
        void Recover(ref Vector3 pos, ref CollisionFlags flags)
        {
            float walkable = (float)Math.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int iteration = 0; iteration < 3; iteration++)
            {
                bool moved = false;
                for (int i = 0; i < Physics.NearShapes.Count; i++)
                {
                    if (!PhysMath.Penetration(Bottom(pos), Top(pos), _r, Physics.NearShapes[i], out Vector3 dir, out float depth)) continue;
                    pos += dir * (depth + ContactGap);
                    moved = true;
                    if (dir.y >= walkable) flags |= CollisionFlags.Below;
                    else if (dir.y <= -walkable) flags |= CollisionFlags.Above;
                    else flags |= CollisionFlags.Sides;
                }
                if (!moved) return;
            }
        }
    }
}
