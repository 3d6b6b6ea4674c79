using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>
    /// Referenzen auf die Knochen eines humanoiden Skeletts, indiziert nach
    /// HumanBodyBones.
    /// </summary>
    [DisallowMultipleComponent]
    public class OperatorRig : MonoBehaviour
    {
        /// <summary>
        /// Indexed by HumanBodyBones; shorter arrays are tolerated because Bone bounds-checks.
        /// </summary>
        [SerializeField] Transform[] bones = new Transform[(int)HumanBodyBones.LastBone];

        /// <summary>
        /// Looks the Animator up on every access rather than caching it.
        /// </summary>
        public Animator Animator { get { return GetComponent<Animator>(); } }

        public Transform Bone(HumanBodyBones bone)
        {
            int i = (int)bone;
            // Null array, negative or out-of-range index all yield null instead of throwing.
            return bones == null || i < 0 || i >= bones.Length ? null : bones[i];
        }

        /// <summary>Ersetzt die Knochenzuordnung.</summary>
        public void SetBones(Transform[] map)
        {
            // The given array is used as is; a null map makes every Bone lookup return null.
            bones = map;
        }

        /// <summary>
        /// Hängt ein Objekt an den angegebenen Knochen (ohne Knochen an das Rig
        /// selbst) und setzt seine lokale Lage.
        /// </summary>
        public GameObject Attach(HumanBodyBones bone, GameObject part, Vector3 localPosition, Quaternion localRotation)
        {
            var parent = Bone(bone);
            // Falls back to the rig root when the bone is unmapped.
            if (parent == null) parent = transform;
            // worldPositionStays false, so the local position and rotation set below are relative
            // to the new parent.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = localRotation;
            return part;
        }

        void OnDrawGizmosSelected()
        {
            if (bones == null) return;
            Gizmos.color = new Color(1f, 0.62f, 0.22f);
            foreach (var bone in bones)
            {
                // Bones directly under the rig root get no line because there is no parent bone to
                // draw from.
                if (bone == null || bone.parent == null || bone.parent == transform) continue;
                Gizmos.DrawLine(bone.parent.position, bone.position);
                Gizmos.DrawWireSphere(bone.position, 0.012f);
            }
        }
    }
}
