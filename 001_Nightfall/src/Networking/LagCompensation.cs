/*
 * Server-side lag compensation for hit checks. While enabled, each LagCompensatedTarget is listed
 * in All and, on the server, records its pose into a fixed ring buffer at most 60 times per
 * second. TryValidateHit raycasts against the target's hitboxes in the current pose, then
 * estimates the shooter's delay from transport round-trip time and tries several rewind times
 * around that estimate. For each try it calls Rewind, syncs physics, raycasts, then calls Restore
 * and syncs again. Restore applies the pose saved by the preceding Rewind, so the two must be
 * paired.
 */
using System.Collections.Generic;
using Nightfall.Combat;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>
    /// Zeichnet am Server die Lage eines Ziels auf, damit Treffer gegen eine
    /// zurückgespulte Pose geprüft werden können. Rewind setzt das Ziel auf
    /// die Pose zu einem früheren Zeitpunkt, Restore stellt die aktuelle wieder her.
    /// </summary>
    public class LagCompensatedTarget : MonoBehaviour
    {
        public static readonly List<LagCompensatedTarget> All = new List<LagCompensatedTarget>();

        /// <summary>
        /// One recorded pose and the Time.time it was captured at.
        /// </summary>
        private struct Sample
        {
            public float Time;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 UpperBody;
        }

        [Tooltip("Optional: Oberkörper, der sich beim Ducken absenkt (Hitboxen von Kopf und Torso).")]
        [SerializeField] private Transform upperBody;

        const int Capacity = 96; // ca. 1,6 s
        /// <summary>
        /// Minimum spacing between samples; below 60 fps one sample per frame is taken, so at 30
        /// fps the 96 samples span about 3.2 s.
        /// </summary>
        const float RecordInterval = 1f / 60f;
        private readonly Sample[] _history = new Sample[Capacity];
        /// <summary>
        /// _head is the next slot to write; _count is the number of valid samples, at most
        /// Capacity.
        /// </summary>
        private int _head, _count;
        /// <summary>
        /// Negative infinity lets the first LateUpdate record at once.
        /// </summary>
        private float _lastRecord = float.NegativeInfinity;
        private Sample _saved;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { All.Clear(); }

        private void OnEnable() { All.Add(this); }
        /// <summary>
        /// Resetting the count discards the old history, so poses from before a disable are never
        /// used.
        /// </summary>
        private void OnDisable() { All.Remove(this); _count = 0; }

        private void LateUpdate()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            if (Time.time - _lastRecord < RecordInterval) return;
            _lastRecord = Time.time;
            _history[_head] = Capture(Time.time);
            _head = (_head + 1) % Capacity;
            if (_count < Capacity) _count++;
        }

        private Sample Capture(float time) => new Sample
        {
            Time = time,
            Position = transform.position,
            Rotation = transform.rotation,
            UpperBody = upperBody ? upperBody.localPosition : Vector3.zero
        };

        private void Apply(Sample s)
        {
            transform.SetPositionAndRotation(s.Position, s.Rotation);
            if (upperBody) upperBody.localPosition = s.UpperBody;
        }

        /// <summary>Setzt das Ziel auf die aufgezeichnete Pose zum angegebenen Zeitpunkt zurück.</summary>
        public void Rewind(float time)
        {
            // The current pose is saved before any early return, so Restore is valid after every
            // Rewind.
            _saved = Capture(Time.time);
            if (_count == 0) return;

            var newest = _history[(_head - 1 + Capacity) % Capacity];
            // A time at or after the newest sample keeps the current pose.
            if (time >= newest.Time) return;

            // Walks backwards, pairing each sample with the next newer one. With samples at 1.000
            // s and 1.0167 s and a target time of 1.005 s, t is about 0.3.
            for (int i = 1; i < _count; i++)
            {
                // Adding Capacity * 2 keeps the index non-negative for every i below Capacity.
                var older = _history[(_head - 1 - i + Capacity * 2) % Capacity];
                if (older.Time <= time)
                {
                    float t = Mathf.InverseLerp(older.Time, newest.Time, time);
                    Apply(new Sample
                    {
                        Position = Vector3.Lerp(older.Position, newest.Position, t),
                        Rotation = Quaternion.Slerp(older.Rotation, newest.Rotation, t),
                        UpperBody = Vector3.Lerp(older.UpperBody, newest.UpperBody, t)
                    });
                    return;
                }
                newest = older;
            }
            Apply(newest); // älter als die Aufzeichnung
        }

        public void Restore() => Apply(_saved);
    }

    /// <summary>Prüft Treffer am Server gegen zurückgespulte Ziele.</summary>
    public static class LagCompensation
    {
        /// <summary>
        /// Assumed client interpolation delay added to half the round-trip time.
        /// </summary>
        const float InterpolationDelay = 0.1f;

        const float MaxRewind = 1f;

        /// <summary>
        /// Rewind offsets tried in order. With an estimate of 0.14 s the times are 0.14, 0.09,
        /// 0.19, 0.04, 0.24, 0.29 and 0.34 s.
        /// </summary>
        private static readonly float[] Offsets = { 0f, -0.05f, 0.05f, -0.1f, 0.1f, 0.15f, 0.2f };

        /// <summary>
        /// Shared result buffer; RaycastNonAlloc overwrites it on every call.
        /// </summary>
        private static readonly RaycastHit[] Buffer = new RaycastHit[16];

        /// <summary>
        /// Prüft einen Schuss von origin nach end gegen das Ziel, erst in der
        /// aktuellen Lage, dann zu mehreren Zeitpunkten um die geschätzte
        /// Verzögerung des Schützen. Der Treffer stammt aus dem Raycast am Server.
        /// </summary>
        public static bool TryValidateHit(ulong shooterClientId, Vector3 origin, Vector3 end, Health target, out RaycastHit hit)
        {
            hit = default;
            Vector3 delta = end - origin;
            float distance = delta.magnitude;
            // Shots shorter than 1 cm are rejected outright.
            if (distance < 0.01f) return false;
            Vector3 direction = delta / distance;
            // Extends the ray 0.75 m past the reported end point.
            float maxDistance = distance + 0.75f;

            var lagComp = target.GetComponent<LagCompensatedTarget>();
            if (lagComp == null) return RaycastTarget(origin, direction, maxDistance, target, out hit);

            var nm = NetworkManager.Singleton;
            // The host's own shots get zero delay; transport round-trip time is in milliseconds.
            // Example: 80 ms gives 0.04 s plus 0.1 s, so 0.14 s.
            float rttMs = shooterClientId == nm.LocalClientId ? 0f : (float)nm.NetworkConfig.NetworkTransport.GetCurrentRtt(shooterClientId);
            float rtt = rttMs / 1000f;
            float approx = shooterClientId == nm.LocalClientId ? 0f : rtt * 0.5f + InterpolationDelay;

            if (RaycastTarget(origin, direction, maxDistance, target, out hit)) return true;

            foreach (float offset in Offsets)
            {
                // Times are clamped to 0 to 1 s; non-positive ones are skipped, so a host tries
                // only 0.05, 0.1, 0.15 and 0.2 s.
                float t = Mathf.Clamp(approx + offset, 0f, MaxRewind);
                if (t <= 0f) continue;
                lagComp.Rewind(Time.time - t);
                // Moves colliders to the rewound transforms so the raycast sees them.
                Physics.SyncTransforms();
                bool ok = RaycastTarget(origin, direction, maxDistance, target, out hit);
                // Restored before the result is checked, so the target is never left rewound.
                lagComp.Restore();
                Physics.SyncTransforms();
                if (ok) return true;
            }
            return false;
        }

        private static bool RaycastTarget(Vector3 origin, Vector3 direction, float maxDistance, Health target, out RaycastHit result)
        {
            result = default;
            // Only the hitbox layer; up to 16 hits are kept, so a crowded line can miss the
            // target's hitbox.
            int count = Physics.RaycastNonAlloc(origin, direction, Buffer, maxDistance, 1 << NfLayers.Hitbox, QueryTriggerInteraction.Ignore);
            // Keeps the closest hit that belongs to the target's own hitboxes.
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var h = Buffer[i];
                if (h.distance >= bestDistance) continue;
                if (!h.collider.TryGetComponent(out Hitbox box)) continue;
                if (box.Owner != target) continue;
                bestDistance = h.distance;
                result = h;
            }
            return bestDistance < float.MaxValue;
        }
    }
}
