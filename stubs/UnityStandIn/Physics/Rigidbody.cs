// Stand-in for Unity's physics API (not the engine): rigidbodies and what a collision reports.
// Bodies are moved on each fixed step by PhysicsSimulation.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Impulse = 1,
        VelocityChange = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    public class Rigidbody : Component
    {
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // Changes waiting for the next fixed step, as in Unity.
        internal Vector3 PendingVelocity;
        internal Vector3 PendingAngularVelocity;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            PendingVelocity += mode == ForceMode.Impulse ? force / Math.Max(mass, 1e-6f) : force;
        }

        // The force also turns the body when applied away from its centre.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            Vector3 torque = Vector3.Cross(position - WorldCenter(), force);
            // Inertia of a solid sphere the size of the body.
            float r = Math.Max(Size(), 0.05f);
            float inertia = 0.4f * r * r * (mode == ForceMode.Impulse ? Math.Max(mass, 1e-6f) : 1f);
            PendingAngularVelocity += torque / inertia;
        }

        // Pushes away from the explosion, weaker with distance (nothing beyond the radius); the
        // upwards modifier moves the explosion centre down to lift the body.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier, ForceMode mode)
        {
            Collider shape = PhysicsSimulation.MoverCollider(this);
            Vector3 center = WorldCenter();
            Vector3 nearest = shape != null ? shape.ClosestPoint(explosionPosition) : center;
            float distance = (nearest - explosionPosition).magnitude;
            if (explosionRadius > 0f && distance > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = center - from;
            if (dir.sqrMagnitude < 1e-10f) dir = Vector3.up;
            AddForceAtPosition(dir.normalized * (explosionForce * scale), nearest, mode);
        }

        internal Vector3 WorldCenter()
        {
            Collider shape = PhysicsSimulation.MoverCollider(this);
            return shape != null ? shape.bounds.center : transform.position;
        }

        float Size()
        {
            Collider shape = PhysicsSimulation.MoverCollider(this);
            return shape != null ? shape.bounds.extents.magnitude : 0.5f;
        }

        internal override void OnComponentAdded()
        {
            PhysicsSimulation.Register(this);
        }

        internal override void OnComponentDestroyed()
        {
            PhysicsSimulation.Unregister(this);
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        // Out of the surface that was hit, towards the receiving body.
        public Vector3 normal { get; internal set; }
    }

    // What OnCollisionEnter receives: the other collider and where they touched.
    public class Collision
    {
        internal Collider m_Collider;
        internal ContactPoint[] m_Contacts;

        public Collider collider => m_Collider;

        // The transform of the body hit, else of the collider.
        public Transform transform
        {
            get
            {
                Rigidbody body = m_Collider.attachedRigidbody;
                return body != null ? body.transform : m_Collider.transform;
            }
        }

        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
