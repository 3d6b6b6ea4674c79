using System.Collections.Generic;
using Nightfall.Combat;
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>
    /// Leiche eines gefallenen Operators als Ragdoll. Übernimmt die Pose des
    /// Quell-Rigs, schaltet Renderer, Collider und Physik ein und stößt die
    /// Hüfte in Schussrichtung. Höchstens MaxBodies Leichen gleichzeitig,
    /// jede verschwindet nach Lifetime Sekunden.
    /// </summary>
    [RequireComponent(typeof(OperatorRig))]
    public class OperatorRagdoll : MonoBehaviour
    {
        /// <summary>
        /// Oldest bodies are evicted first once this many are queued; each body also self-destructs
        /// after Lifetime seconds.
        /// </summary>
        const int MaxBodies = 12;
        const float Lifetime = 10f;
        static readonly Queue<OperatorRagdoll> Active = new Queue<OperatorRagdoll>();

        /// <summary>
        /// Clears the queue before a scene loads when domain reload is off, so destroyed bodies
        /// from a previous play session are not kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Active.Clear(); }

        /// <summary>
        /// Legt die Leiche an der Stelle des Quell-Rigs an. Die Hüfte bekommt
        /// einen Stoß in Richtung des Treffers (bei ungültiger Richtung nur
        /// nach oben); die älteste Leiche wird entfernt, wenn zu viele liegen.
        /// </summary>
        public static OperatorRagdoll Spawn(OperatorRagdoll prefab, OperatorRig source, DamageInfo hit)
        {
            if (prefab == null || source == null) return null;
            var ragdoll = Object.Instantiate(prefab, source.transform.position, source.transform.rotation);
            ragdoll.name = "Gefallener_Operator";
            var rig = ragdoll.GetComponent<OperatorRig>();
            // Pose der Leiche übernehmen
            for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
            {
                // Copies local pose per bone; a bone missing on either rig is skipped, so source
                // and prefab may map different bone sets.
                var src = source.Bone((HumanBodyBones)i);
                var dst = rig.Bone((HumanBodyBones)i);
                if (src != null && dst != null)
                {
                    dst.localPosition = src.localPosition;
                    dst.localRotation = src.localRotation;
                }
            }
            foreach (var r in ragdoll.GetComponentsInChildren<Renderer>())
                r.enabled = true;
            // Alle Collider einschalten und nicht mit Körpern kollidieren, die einen Rigidbody tragen
            var own = ragdoll.GetComponentsInChildren<Collider>();
            // Collects every collider in the scene once; each own collider ignores every one that
            // has a Rigidbody, including the other parts of this ragdoll.
            var scene = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            foreach (Collider col in own)
            {
                col.enabled = true;
                foreach (Collider other in scene)
                    if (other != col && other.attachedRigidbody != null) Physics.IgnoreCollision(col, other);
            }
            // and enable physics
            foreach (var body in ragdoll.GetComponentsInChildren<Rigidbody>())
                body.isKinematic = false;
            // Pushes the new transforms into the physics scene so the force below acts on the
            // copied pose, not the prefab's spawn pose.
            Physics.SyncTransforms();

            // Stoß in Trefferrichtung, leicht nach oben
            var root = rig.Bone(HumanBodyBones.Hips).GetComponent<Rigidbody>();
            var throwDir = hit.Direction;
            // A NaN or infinite direction becomes zero, whose normalized value is zero, leaving
            // only the 0.5 upward push.
            if (!float.IsFinite(throwDir.x) || !float.IsFinite(throwDir.y) || !float.IsFinite(throwDir.z))
                throwDir = Vector3.zero;
            // VelocityChange ignores mass: a unit direction adds 2.5 m/s along the shot plus 0.5
            // m/s up.
            root.AddForce(throwDir.normalized * 2.5f + Vector3.up * 0.5f, ForceMode.VelocityChange);

            // Destroyed entries dequeue as null and are skipped, yet still count toward the limit
            // until removed.
            while (Active.Count >= MaxBodies)
            {
                var done = Active.Dequeue();
                if (done != null) Object.Destroy(done.gameObject);
            }
            Active.Enqueue(ragdoll);
            // Destroy is deferred, so a body evicted earlier is just destroyed before this timer
            // fires.
            Object.Destroy(ragdoll.gameObject, Lifetime);
            return ragdoll;
        }
    }
}
