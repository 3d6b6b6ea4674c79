using Nightfall.Operators;
using UnityEngine;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The operator skeleton: a humanoid bone hierarchy in its rest pose (every bone unrotated,
    /// arms hanging, feet on the ground at the root) mapped into an OperatorRig. The body itself
    /// comes from the OperatorDefinition's parts (OperatorAppearance).
    /// </summary>
    public static class OperatorFigure
    {
        // Bone, parent bone (LastBone: the rig itself), local position in metres.
        static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 pos)[] Skeleton =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0f, 0.95f, 0f)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 0.1f, 0f)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 0.12f, 0f)),
            (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0f, 0.12f, 0f)),
            (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0f, 0.15f, 0f)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 0.09f, 0f)),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, new Vector3(-0.05f, 0.11f, 0f)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, new Vector3(-0.14f, 0f, 0f)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(0f, -0.28f, 0f)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(0f, -0.26f, 0f)),
            (HumanBodyBones.RightShoulder, HumanBodyBones.UpperChest, new Vector3(0.05f, 0.11f, 0f)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, new Vector3(0.14f, 0f, 0f)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0f, -0.28f, 0f)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0f, -0.26f, 0f)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0f)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.42f, 0f)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.41f, 0f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0f)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0f, -0.42f, 0f)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.41f, 0f)),
        };

        /// <summary>
        /// A child "Operator" of parent carrying the OperatorRig over a fresh skeleton and the
        /// OperatorAppearance of definition.
        /// </summary>
        public static OperatorRig Build(Transform parent, OperatorDefinition definition)
        {
            var go = new GameObject("Operator");
            go.transform.SetParent(parent, false);
            OperatorRig rig = go.AddComponent<OperatorRig>();
            var bones = new Transform[(int)HumanBodyBones.LastBone];
            foreach ((HumanBodyBones bone, HumanBodyBones under, Vector3 pos) in Skeleton)
            {
                var b = new GameObject(bone.ToString()).transform;
                b.SetParent(under == HumanBodyBones.LastBone ? go.transform : bones[(int)under], false);
                b.localPosition = pos;
                bones[(int)bone] = b;
            }
            rig.SetBones(bones);
            Serialized.Set(go.AddComponent<OperatorAppearance>(), "definition", definition);
            return rig;
        }
    }
}
