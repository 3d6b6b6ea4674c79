/*
 * Static helpers for a two-bone IK solver and two keyframed hand-offset curves. Solve measures
 * both bone lengths from the current positions on every call. It places the middle joint in the
 * plane set by the pole, then turns the root bone and the middle bone with FromToRotation.
 * ReloadOffset and ThrowOffset clamp the progress and smoothly interpolate between fixed keys.
 */
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>
    /// Zwei-Knochen-IK mit Polvektor sowie Versatzkurven für Nachladen und Wurf.
    /// </summary>
    public static class OperatorPose
    {
        public static void Solve(Transform shoulder, Transform elbow, Transform wrist,
            Vector3 target, Vector3 pole)
        {
            Vector3 s = shoulder.position;
            float l1 = Vector3.Distance(s, elbow.position);
            float l2 = Vector3.Distance(elbow.position, wrist.position);
            // Degenerate bones leave the pose untouched.
            if (l1 < 1e-4f || l2 < 1e-4f) return;

            Vector3 toTarget = target - s;
            // When the target sits on the shoulder, the current wrist direction is used; if that
            // is also zero, forward is used.
            Vector3 axis = toTarget.sqrMagnitude > 1e-6f
                ? toTarget.normalized
                : (wrist.position - s).normalized;
            if (axis.sqrMagnitude < 0.5f) axis = Vector3.forward;

            float dist = toTarget.magnitude;
            // Keeps the triangle valid. For example, with l1 = 0.3 and l2 = 0.25, a target 0.8
            // away gives a reach of 0.5499 and a straight limb.
            float reach = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 1e-4f, l1 + l2 - 1e-4f);
            Vector3 poleDir = Vector3.ProjectOnPlane(pole - s, axis);
            // A pole lying on the axis has no usable direction, so any perpendicular is built from
            // up, or from right when the axis is nearly vertical.
            if (poleDir.sqrMagnitude < 1e-6f)
                poleDir = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right);
            poleDir.Normalize();

            // Law of cosines for the shoulder angle. For example, l1 = l2 = reach = 0.3 gives cos
            // = 0.5, an angle of 60°.
            float cos = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach), -1f, 1f);
            Vector3 elbowPos = s + l1 * (axis * cos + poleDir * Mathf.Sqrt(1f - cos * cos));

            // The shoulder is turned first because that moves the elbow and wrist, whose new
            // positions the next line reads.
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - s, elbowPos - s) * shoulder.rotation;
            // The elbow is turned so the wrist points at the point lying reach along the axis,
            // which is the clamped target.
            elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, s + axis * reach - elbow.position) * elbow.rotation;
        }

        public static Vector3 ReloadOffset(float progress) =>
            Sample(ReloadKeys, Mathf.Clamp01(progress));

        public static Vector3 ThrowOffset(float progress) =>
            Sample(ThrowKeys, Mathf.Clamp01(progress));

        /// <summary>
        /// The hand dips deepest at 0.48 and returns to zero at 1.
        /// </summary>
        static readonly (float, Vector3)[] ReloadKeys =
        {
            (0f, Vector3.zero),
            (0.18f, new Vector3(0.02f, -0.09f, -0.19f)),
            (0.30f, new Vector3(0.02f, -0.16f, -0.20f)),
            (0.48f, new Vector3(-0.07f, -0.36f, -0.30f)),
            (0.66f, new Vector3(0.02f, -0.15f, -0.20f)),
            (0.76f, new Vector3(0.02f, -0.09f, -0.19f)),
            (0.84f, new Vector3(0.02f, -0.06f, -0.18f)),
            (1f, Vector3.zero)
        };

        /// <summary>
        /// The throw ends 0.08 forward rather than at zero.
        /// </summary>
        static readonly (float, Vector3)[] ThrowKeys =
        {
            (0f, Vector3.zero),
            (0.35f, new Vector3(0.04f, 0.24f, -0.16f)),
            (0.60f, new Vector3(0f, 0.16f, 0.42f)),
            (0.80f, new Vector3(-0.03f, 0.02f, 0.30f)),
            (1f, new Vector3(0f, 0f, 0.08f))
        };

        /// <summary>
        /// Finds the first key at or after t and smoothsteps within that segment. For example, t =
        /// 0.24 lies halfway between 0.18 and 0.30, giving (0.02, −0.125, −0.195).
        /// </summary>
        static Vector3 Sample((float, Vector3)[] keys, float progress)
        {
            float t = Mathf.Clamp01(progress);
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].Item1)
                {
                    float span = Mathf.InverseLerp(keys[i - 1].Item1, keys[i].Item1, t);
                    return Vector3.Lerp(keys[i - 1].Item2, keys[i].Item2, 
                        Mathf.SmoothStep(0f, 1f, span));
                }
            // Only reached when the last key lies before 1; both tables end at 1.
            return keys[keys.Length - 1].Item2;
        }
    }
}
