// Stand-in for Unity's physics API (not the engine): colliders. Each one gives its shape in world
// space (through its transform's position, rotation and lossy scale) to the queries and movement.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        // The rigidbody on this object or the nearest parent.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World axis-aligned box; empty while disabled or inactive.
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                WorldShape().GetAabb(out Vector3 min, out Vector3 max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        // The point of the collider nearest to position; position itself when inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            return PhysMath.ClosestPoint(WorldShape(), position);
        }

        internal virtual PhysShape WorldShape()
        {
            return PhysShape.Sphere(transform.position, 0f);
        }

        internal override void OnComponentAdded()
        {
            Physics.Register(this);
        }

        internal override void OnComponentDestroyed()
        {
            Physics.Unregister(this);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // A box given in local space (centre, full size) carried into the world.
        internal PhysShape LocalBox(Vector3 center, Vector3 size)
        {
            Vector3 s = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            return PhysShape.Box(transform.TransformPoint(center), transform.rotation, half);
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override PhysShape WorldShape() => LocalBox(center, size);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        internal override PhysShape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), MaxAbs(s.y, s.z));
            return PhysShape.Sphere(transform.TransformPoint(center), Math.Abs(radius) * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        // The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.
        [field: SerializeField] public int direction { get; set; } = 1;

        internal override PhysShape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            int axis = Mathf.Clamp(direction, 0, 2);
            float r = Math.Abs(radius) * MaxAbs(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float half = Math.Max(Math.Abs(height * s[axis]) * 0.5f, r);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 along = transform.rotation * local * (half - r);
            Vector3 c = transform.TransformPoint(center);
            return PhysShape.Capsule(c - along, c + along, r);
        }
    }

    // Treated as the box of its mesh's bounds (a unit box without a mesh).
    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }

        internal override PhysShape WorldShape()
        {
            Mesh mesh = sharedMesh;
            if (mesh == null)
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            if (mesh == null) return LocalBox(Vector3.zero, Vector3.one);
            Bounds b = mesh.bounds;
            return LocalBox(b.center, b.size);
        }
    }
}
