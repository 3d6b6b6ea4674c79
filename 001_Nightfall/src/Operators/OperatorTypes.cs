using UnityEngine;

namespace Nightfall.Operators
{
    public enum OperatorMaterial
    {
        Uniform,
        Gear,
        Skin,
        Visor,
        Accent,
        Dark
    }

    /// <summary>
    /// One primitive shape attached to a humanoid bone, with offset, rotation and scale.
    /// </summary>
    [System.Serializable]
    public struct OperatorPart
    {
        public HumanBodyBones bone;
        public PrimitiveType shape;
        public Vector3 offset;
        public Vector3 euler;
        public Vector3 scale;
        public OperatorMaterial material;
    }

    /// <summary>
    /// Colour scheme for an operator, shown from the given level.
    /// </summary>
    [System.Serializable]
    public struct OperatorSkin
    {
        public string name;
        public int level;
        public Color uniform;
        public Color gear;
        public Color accent;
        public Color visor;
    }
}
