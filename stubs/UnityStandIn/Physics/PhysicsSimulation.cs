// Stand-in for Unity's physics API (not the engine): the fixed-step simulation of rigidbodies.
// Gravity and damping change the velocity; the body's collider is swept along its path and stops
// at what it hits (losing the speed into the surface, bouncing a little on hard impacts, slowed
// by friction); new contacts send OnCollisionEnter to both sides.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class PhysicsSimulation
    {
        const float ContactGap = 0.005f;
        /// <summary>
        /// One friction and one bounce serve every contact, whereas Unity combines the two
        /// colliders' physics materials. Unity's default material does not bounce, while these
        /// bodies rebound with 0.3 of any impact speed above 2 units per second.
        /// </summary>
        const float Friction = 0.6f;
        const float Bounce = 0.3f;
        const float BounceMinSpeed = 2f;
        const float MaxAngularSpeed = 7f;

        struct PairKey : IEquatable<PairKey>
        {
            public Collider A, B;

            public bool Equals(PairKey o)
            {
                return (ReferenceEquals(A, o.A) && ReferenceEquals(B, o.B)) || (ReferenceEquals(A, o.B) && ReferenceEquals(B, o.A));
            }

            public override bool Equals(object obj) => obj is PairKey k && Equals(k);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(A) ^ RuntimeHelpers.GetHashCode(B);
        }

        struct Message
        {
            public GameObject Target;
            public Collision Collision;
        }

        static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        static HashSet<PairKey> _contacts = new HashSet<PairKey>();
        static HashSet<PairKey> _nextContacts = new HashSet<PairKey>();
        static readonly List<Message> Messages = new List<Message>();
        static readonly Dictionary<Type, MethodInfo> Handlers = new Dictionary<Type, MethodInfo>();
        static readonly List<(int depth, Transform transform, Vector3 position, Quaternion rotation)> Poses =
            new List<(int, Transform, Vector3, Quaternion)>();

#pragma warning disable CA2255 // the stand-in's parts register with the engine hooks this way
        [ModuleInitializer]
        internal static void Init()
        {
            EngineHooks.FixedStep += Step;
            EngineHooks.Reset += Reset;
        }
#pragma warning restore CA2255

        static void Reset()
        {
            Bodies.Clear();
            _contacts.Clear();
            _nextContacts.Clear();
            Messages.Clear();
            Physics.ResetState();
        }

        internal static void Register(Rigidbody body)
        {
            if (!Bodies.Contains(body)) Bodies.Add(body);
        }

        internal static void Unregister(Rigidbody body)
        {
            Bodies.Remove(body);
        }

        // The collider that moves with the body: its own, else one below it that belongs to it.
        internal static Collider MoverCollider(Rigidbody body)
        {
            foreach (Collider c in body.GetComponents<Collider>())
            {
                if (Physics.IsLive(c) && !c.isTrigger) return c;
            }
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (Physics.IsLive(c) && !c.isTrigger && c.attachedRigidbody == body) return c;
            }
            return null;
        }

        // The body's shape as a segment grown by a radius; a box becomes the capsule inside it
        // along its longest side.
        static void MoverShape(Collider c, out Vector3 a, out Vector3 b, out float r)
        {
            PhysShape s = c.WorldShape();
            if (s.Kind != ShapeKind.Box)
            {
                a = s.A;
                b = s.B;
                r = s.Radius;
            }
            else
            {
                Vector3 h = s.Half;
                int axis = h.x >= h.y && h.x >= h.z ? 0 : (h.y >= h.z ? 1 : 2);
                r = Math.Min(h[(axis + 1) % 3], h[(axis + 2) % 3]);
                Vector3 local = Vector3.zero;
                local[axis] = Math.Max(0f, h[axis] - r);
                Vector3 along = s.Rotation * local;
                a = s.A - along;
                b = s.A + along;
            }
            r = Math.Max(r, 0.01f);
        }

        static void Step(float dt)
        {
            if (dt <= 0f) return;
            _nextContacts.Clear();
            Messages.Clear();
            Poses.Clear();
            Rigidbody[] bodies = Bodies.ToArray();
            foreach (Rigidbody body in bodies)
            {
                if (body == null || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                Simulate(body, dt);
            }
            // New world poses are written parents first, so a body below another one (a ragdoll
            // limb) ends where it was simulated, not carried along by its parent's move.
            Poses.Sort((x, y) => x.depth.CompareTo(y.depth));
            foreach (var pose in Poses) pose.transform.SetPositionAndRotation(pose.position, pose.rotation);
            HashSet<PairKey> swap = _contacts;
            _contacts = _nextContacts;
            _nextContacts = swap;
            // Handlers run after every body has moved, as Unity calls them after the step.
            foreach (Message m in Messages.ToArray()) Send(m.Target, m.Collision);
            Messages.Clear();
        }

        static void Simulate(Rigidbody body, float dt)
        {
            // Unlike Unity, the linear velocity gets no damping, collisionDetectionMode is never
            // read, and contacts never change the spin: only forces at a position, angular damping
            // and the clamp to 7 change it.
            Vector3 v = body.linearVelocity + body.PendingVelocity;
            if (body.useGravity) v += Physics.gravity * dt;
            Vector3 w = body.angularVelocity + body.PendingAngularVelocity;
            body.PendingVelocity = body.PendingAngularVelocity = Vector3.zero;
            if (body.angularDamping > 0f) w *= 1f / (1f + dt * body.angularDamping);
            if (w.magnitude > MaxAngularSpeed) w = w.normalized * MaxAngularSpeed;

            Transform tr = body.transform;
            Vector3 start = tr.position;
            Vector3 pos = start;
            Collider own = MoverCollider(body);
            if (own == null)
            {
                pos += v * dt;
            }
            else
            {
                MoverShape(own, out Vector3 a0, out Vector3 b0, out float r);
                Vector3 move = v * dt;
                // Colliders near the body's path that it can hit.
                Physics.GatherNear(own, c => ReferenceEquals(c, own) || c.attachedRigidbody == body, a0, b0, move, r + ContactGap + 0.05f);
                for (int iteration = 0; iteration < 3; iteration++)
                {
                    float length = move.magnitude;
                    if (length < 1e-7f) break;
                    Vector3 dir = move / length;
                    Vector3 off = pos - start;
                    int hit = Physics.NearestHit(a0 + off, b0 + off, r + ContactGap, dir, length, out float t, out Vector3 n, out Vector3 p);
                    if (hit < 0)
                    {
                        pos += move;
                        break;
                    }
                    pos += dir * t;
                    v = Respond(body, own, Physics.Near[hit], v, n, p);
                    Vector3 rest = dir * (length - t);
                    rest -= n * Vector3.Dot(rest, n);
                    move = rest;
                }
                // Pushed out of whatever it still overlaps.
                for (int i = 0; i < Physics.NearShapes.Count; i++)
                {
                    Vector3 off = pos - start;
                    if (!PhysMath.Penetration(a0 + off, b0 + off, r, Physics.NearShapes[i], out Vector3 dir, out float depth)) continue;
                    pos += dir * (depth + ContactGap);
                    v = Respond(body, own, Physics.Near[i], v, dir, PhysMath.ClosestPoint(Physics.NearShapes[i], a0 + off));
                }
            }
            Quaternion rotation = tr.rotation;
            float angle = w.magnitude * dt;
            if (angle > 1e-7f) rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w.normalized) * rotation;
            int level = 0;
            for (Transform t = tr.parent; t != null; t = t.parent) level++;
            Poses.Add((level, tr, pos, rotation));
            body.linearVelocity = v;
            body.angularVelocity = w;
        }

        // Velocity after touching other (normal out of it); a new contact queues the messages.
        static Vector3 Respond(Rigidbody body, Collider own, Collider other, Vector3 v, Vector3 n, Vector3 point)
        {
            Rigidbody otherBody = other.attachedRigidbody;
            Vector3 otherVelocity = otherBody != null ? otherBody.linearVelocity : Vector3.zero;
            Vector3 before = v;
            float vn = Vector3.Dot(v - otherVelocity, n);
            if (vn < 0f)
            {
                float e = vn < -BounceMinSpeed ? Bounce : 0f;
                if (otherBody != null && !otherBody.isKinematic)
                {
                    // Both bodies share the impulse by their masses.
                    float m1 = Math.Max(body.mass, 1e-6f), m2 = Math.Max(otherBody.mass, 1e-6f);
                    float j = -(1f + e) * vn / (1f / m1 + 1f / m2);
                    v += n * (j / m1);
                    otherBody.linearVelocity -= n * (j / m2);
                }
                else
                {
                    Vector3 tangent = v - n * Vector3.Dot(v, n);
                    float drop = Friction * (1f + e) * -vn;
                    float speed = tangent.magnitude;
                    tangent = speed <= drop ? Vector3.zero : tangent * ((speed - drop) / speed);
                    v = tangent + n * (Vector3.Dot(otherVelocity, n) - e * vn);
                }
            }

            PairKey key = new PairKey { A = own, B = other };
            if (!_contacts.Contains(key) && !_nextContacts.Contains(key))
            {
                Vector3 relative = otherVelocity - before;
                Messages.Add(new Message
                {
                    Target = body.gameObject,
                    Collision = new Collision
                    {
                        m_Collider = other,
                        relativeVelocity = relative,
                        m_Contacts = new[] { new ContactPoint { point = point, normal = n } }
                    }
                });
                Messages.Add(new Message
                {
                    Target = otherBody != null ? otherBody.gameObject : other.gameObject,
                    Collision = new Collision
                    {
                        m_Collider = own,
                        relativeVelocity = -relative,
                        m_Contacts = new[] { new ContactPoint { point = point, normal = -n } }
                    }
                });
            }
            _nextContacts.Add(key);
            return v;
        }

        // Calls OnCollisionEnter on every MonoBehaviour of the object that has one.
        static void Send(GameObject target, Collision collision)
        {
            if (target == null) return;
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                MethodInfo method = Handler(behaviour.GetType());
                if (method == null) continue;
                try
                {
                    method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new object[] { collision });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>
        /// Only OnCollisionEnter is looked up. Unity also sends OnCollisionStay, OnCollisionExit
        /// and trigger messages, none of which this step sends, and contacts with triggers are
        /// never gathered here.
        /// </summary>
        static MethodInfo Handler(Type type)
        {
            if (Handlers.TryGetValue(type, out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != "OnCollisionEnter") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType == typeof(Collision)))
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null) break;
            }
            Handlers[type] = found;
            return found;
        }
    }
}
