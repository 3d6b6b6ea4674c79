/*
 * Holds the data for one operator: its primitive parts, six material colors and optional skins.
 * Skin index 0 means the base colors on the asset, and index n maps to skins[n − 1]. WithSkin
 * returns a cached clone with the skin's colors applied, and ColorOf maps a material kind to the
 * matching color.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>
    /// Dark doubles as the fallback color in ColorOf.
    /// </summary>
    public enum OperatorMaterial { Uniform, Gear, Skin, Visor, Accent, Dark }

    /// <summary>
    /// Grundform für das Skelett. Aus solchen Formen und Knochen entsteht der Körper
    /// ohne importierte Modelle.
    /// </summary>
    [System.Serializable]
    public struct OperatorPart
    {
        public HumanBodyBones bone;
        public PrimitiveType shape;
        /// <summary>
        /// Offset and euler are passed to the rig's Attach for the part's bone.
        /// </summary>
        public Vector3 offset;
        public Vector3 euler;
        /// <summary>
        /// Applied as the primitive's localScale after it is attached.
        /// </summary>
        public Vector3 scale;
        public OperatorMaterial material;

        public OperatorPart(HumanBodyBones bone, PrimitiveType shape,
            Vector3 offset, Vector3 euler, Vector3 scale, OperatorMaterial material)
        {
            this.bone = bone; this.shape = shape;
            this.offset = offset; this.euler = euler; this.scale = scale;
            this.material = material;
        }
    }

    [CreateAssetMenu(menuName = "Nightfall/Operator", fileName = "Operator")]
    public class OperatorDefinition : ScriptableObject
    {
        public string displayName = "Operator";
        public string faction = "NTF";
        [TextArea] public string description;
        public OperatorPart[] parts;

        [Header("Farben")]
        public Color uniform = new Color(0.27f, 0.29f, 0.26f);
        public Color gear = new Color(0.12f, 0.13f, 0.14f);
        public Color skin = new Color(0.78f, 0.6f, 0.47f);
        public Color visor = new Color(1f, 0.65f, 0.25f);
        public Color accent = new Color(1f, 0.62f, 0.22f);
        public Color dark = new Color(0.05f, 0.05f, 0.06f);

        [Header("Skins (Index 0 = Standardfarben oben)")]
        public OperatorSkin[] skins;

        /// <summary>
        /// Counts the default as a skin, so two entries in skins give 3.
        /// </summary>
        public int SkinCount => 1 + (skins?.Length ?? 0);
        /// <summary>
        /// Index 0 or any out-of-range index gives "Standard", and SkinLevel gives level 1 in the
        /// same cases.
        /// </summary>
        public string SkinName(int index) =>
            index > 0 && skins != null && index <= skins.Length
                ? skins[index - 1].name : "Standard";
        public int SkinLevel(int index) =>
            index > 0 && skins != null && index <= skins.Length
                ? skins[index - 1].level : 1;

        /// <summary>Zwischengespeicherte Kopien je Hülle.</summary>
        [System.NonSerialized] Dictionary<int, OperatorDefinition> _variants;
        /// <summary>
        /// Invalid indices return this asset itself. A valid index returns a clone cached per
        /// index, with the skin's uniform, gear, accent and visor colors; skin and dark keep the
        /// base values.
        /// </summary>
        public OperatorDefinition WithSkin(int index)
        {
            if (index <= 0 || skins == null || index > skins.Length) return this;
            _variants ??= new Dictionary<int, OperatorDefinition>();
            // A destroyed clone compares equal to null in Unity, so it is rebuilt.
            if (_variants.TryGetValue(index, out var v) && v != null) return v;

            var d = Object.Instantiate(this);
            d.name = name + "_" + skins[index - 1].name;
            var s = skins[index - 1];
            d.uniform = s.uniform; d.gear = s.gear; d.accent = s.accent; d.visor = s.visor;
            // Clearing skins on the clone makes its own WithSkin return itself for every index.
            d.skins = null;
            _variants[index] = d;
            return d;
        }

        public Color ColorOf(OperatorMaterial m)
        {
            switch (m)
            {
                case OperatorMaterial.Uniform: return uniform;
                case OperatorMaterial.Gear: return gear;
                case OperatorMaterial.Skin: return skin;
                case OperatorMaterial.Visor: return visor;
                case OperatorMaterial.Accent: return accent;
                default: return dark;
            }
        }
    }
}
