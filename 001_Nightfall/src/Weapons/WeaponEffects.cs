/*
 * Draws shot tracers and impact marks from two fixed-size ring pools that are created lazily under
 * one root object, and picks an impact sound from what lies at the hit point. Tracer and Impact
 * each take the next slot, build its object on first use, and reuse it on later wraps even if it
 * is still showing. TracerStreak moves a short line along the shot, and EffectLifetime hides an
 * impact quad after its lifetime. Both deactivate their object rather than destroying it, so the
 * pool can reuse it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Nightfall.Weapons
{
    public static class WeaponEffects
    {
        const int TracerCount = 24;
        const int ImpactCount = 96;

        static Transform _root;
        static TracerStreak[] _tracers;
        static Transform[] _impacts;
        static int _nextTracer;
        static int _nextImpact;
        /// <summary>
        /// Only whether the overlap finds anything is used, so a two-slot buffer is enough.
        /// </summary>
        static readonly Collider[] _probe = new Collider[2];

        /// <summary>
        /// Unity's bool test on _root turns false once the root object is destroyed, so the pool is
        /// rebuilt with new arrays and counters instead of holding dead references.
        /// </summary>
        static void EnsurePool()
        {
            if (_root)
            {
                return;
            }
            _root = new GameObject("[WeaponEffects]").transform;
            _tracers = new TracerStreak[TracerCount];
            _impacts = new Transform[ImpactCount];
            _nextTracer = _nextImpact = 0;
        }

        /// <summary>
        /// A null material draws nothing. With TracerCount 24, the 25th tracer reuses slot 0 and
        /// restarts that streak from wherever it was.
        /// </summary>
        public static void Tracer(Vector3 from, Vector3 to, Material material)
        {
            if (material == null)
            {
                return;
            }
            EnsurePool();
            TracerStreak streak = _tracers[_nextTracer];
            if (streak == null)
            {
                GameObject go = new GameObject("Tracer");
                go.transform.SetParent(_root, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.numCapVertices = 2;
                line.startWidth = 0.008f;
                line.endWidth = 0.02f;
                streak = go.AddComponent<TracerStreak>();
                _tracers[_nextTracer] = streak;
            }
            _nextTracer = (_nextTracer + 1) % TracerCount;
            streak.Fire(from, to, material);
        }

        static void PlayImpactSound(Vector3 point, Vector3 normal, bool persistent)
        {
            AudioLibrary lib = AudioLibrary.Instance;
            if (lib == null)
            {
                return;
            }
            // Only non-persistent (spark) impacts test for a hitbox within 0.08 m; persistent
            // impacts always count as surface hits.
            bool hitTarget = !persistent && Physics.OverlapSphereNonAlloc(point, 0.08f, _probe, 1 << NfLayers.Hitbox, QueryTriggerInteraction.Ignore) > 0;
            AudioClip[] pool = ImpactAudio.For(point, normal, hitTarget, lib);
            // Target hits play at volume 0.9, surface hits at 0.55.
            AudioLibrary.PlayAt(AudioLibrary.Pick(pool), point, hitTarget ? 0.9f : 0.55f, 0.1f, 40f);
        }

        /// <summary>
        /// The sound plays even when the chosen material is null. Persistent impacts use the decal
        /// material and stay for 20 s; others use the spark material and vanish after 0.06 s.
        /// </summary>
        public static void Impact(Vector3 point, Vector3 normal, Material decalMaterial, Material sparkMaterial, bool persistent)
        {
            PlayImpactSound(point, normal, persistent);
            Material material = persistent ? decalMaterial : sparkMaterial;
            if (material == null)
            {
                return;
            }
            EnsurePool();
            Transform patch = _impacts[_nextImpact];
            if (patch == null)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "Impact";
                // Removes the quad's collider so marks never show up in physics queries, such as
                // the overlaps in ImpactAudio.
                Object.Destroy(go.GetComponent<Collider>());
                MeshRenderer r = go.GetComponent<MeshRenderer>();
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                go.AddComponent<EffectLifetime>();
                go.transform.SetParent(_root, false);
                patch = go.transform;
                _impacts[_nextImpact] = patch;
            }
            _nextImpact = (_nextImpact + 1) % ImpactCount;
            // Offsets the quad 4 mm along the normal so it sits just off the surface.
            // LookRotation(-normal) points its forward axis into the surface, and a random roll
            // makes repeated marks differ.
            patch.SetPositionAndRotation(
                point + normal * 0.004f,
                Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            patch.localScale = Vector3.one * (persistent ? Random.Range(0.05f, 0.07f) : 0.12f);
            patch.GetComponent<MeshRenderer>().sharedMaterial = material;
            patch.GetComponent<EffectLifetime>().Play(persistent ? 20f : 0.06f);
        }
    }

    /// <summary>
    /// Chooses an impact clip set. Flesh is used for target hits. Otherwise it probes 2 cm behind
    /// the hit point and takes the first of at most four colliders that either has a rigidbody
    /// (wood) or has a renderer material name, else object name, containing a metal or wood
    /// keyword. Concrete is the fallback.
    /// </summary>
    internal static class ImpactAudio
    {
        static readonly Collider[] Hits = new Collider[4];

        public static AudioClip[] For(Vector3 point, Vector3 normal, bool hitTarget, AudioLibrary lib)
        {
            if (hitTarget)
            {
                return lib.impactFlesh;
            }
            int count = Physics.OverlapSphereNonAlloc(point - normal * 0.02f, 0.06f, Hits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (Hits[i].attachedRigidbody != null)
                {
                    return lib.impactWood;
                }
                Renderer r = Hits[i].GetComponent<Renderer>();
                string surface = r != null && r.sharedMaterial != null ? r.sharedMaterial.name : Hits[i].name;
                if (surface.Contains("Metal") || surface.Contains("Container") || surface.Contains("Dark"))
                {
                    return lib.impactMetal;
                }
                if (surface.Contains("Crate") || surface.Contains("Wood") || surface.Contains("Plank"))
                {
                    return lib.impactWood;
                }
            }
            return lib.impactConcrete;
        }
    }

    /// <summary>
    /// Renders a tracer as a Length-long segment that appears StartOffset metres past the start
    /// point and advances at Speed metres per second until its tail passes the target.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class TracerStreak : MonoBehaviour
    {
        const float Speed = 420f;
        const float Length = 3.5f;
        const float StartOffset = 1.2f;

        LineRenderer _line;
        Vector3 _from;
        Vector3 _direction;
        float _distance;
        float _travelled;

        /// <summary>
        /// Shots no longer than StartOffset hide the streak at once. Otherwise the head starts at
        /// 4.7 m and the tail at 1.2 m; for a 100 m shot, it hides when travelled reaches 103.5 m,
        /// about 0.24 s later.
        /// </summary>
        public void Fire(Vector3 from, Vector3 to, Material material)
        {
            if (!_line)
            {
                _line = GetComponent<LineRenderer>();
            }
            _line.sharedMaterial = material;
            Vector3 delta = to - from;
            _distance = delta.magnitude;
            if (_distance <= StartOffset)
            {
                gameObject.SetActive(false);
                return;
            }
            _from = from;
            _direction = delta / _distance;
            _travelled = StartOffset + Length;
            gameObject.SetActive(true);
            UpdateLine();
        }

        void Update()
        {
            _travelled += Speed * Time.deltaTime;
            if (_travelled - Length >= _distance)
            {
                gameObject.SetActive(false);
                return;
            }
            UpdateLine();
        }

        void UpdateLine()
        {
            // The head is clamped at the target, and the tail never starts before StartOffset.
            float head = Mathf.Min(_travelled, _distance);
            float tail = Mathf.Max(StartOffset, _travelled - Length);
            _line.SetPosition(0, _from + _direction * tail);
            _line.SetPosition(1, _from + _direction * head);
        }
    }

    /// <summary>
    /// Hides its object once Time.time reaches the end time set by Play. Update does not run while
    /// the object is inactive, so a new Play call both resets the end time and reactivates it.
    /// </summary>
    public class EffectLifetime : MonoBehaviour
    {
        float _endTime;

        public void Play(float lifetime)
        {
            _endTime = Time.time + lifetime;
            gameObject.SetActive(true);
        }

        void Update()
        {
            if (Time.time >= _endTime)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
