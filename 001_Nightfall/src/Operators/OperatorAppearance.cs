/*
 * Dresses the rig with Unity primitives attached to its bones, as listed by an OperatorDefinition.
 * Apply first clears the existing parts. For each part it then creates the primitive, strips its
 * collider, attaches and scales it, and assigns either a caller-supplied material or a cached
 * runtime URP Lit material. Every part is named with the Part_ prefix, which is how HasParts and
 * Clear find them. Awake only builds when a definition is set and no Part_ objects already exist,
 * so saved parts are kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nightfall.Operators
{
    /// <summary>Baut die Ausstattung aus Grundformen am Skelett auf.</summary>
    [RequireComponent(typeof(OperatorRig))]
    public class OperatorAppearance : MonoBehaviour
    {
        [SerializeField] OperatorDefinition definition;
        /// <summary>
        /// Sets the shadow mode of every renderer that Apply creates.
        /// </summary>
        [SerializeField] bool castShadows = true;

        const string PartPrefix = "Part_";
        /// <summary>
        /// One material per (kind, color) pair, so parts that share a kind and color share one
        /// Material.
        /// </summary>
        readonly Dictionary<(OperatorMaterial, Color), Material> _materials = new Dictionary<(OperatorMaterial, Color), Material>();

        public OperatorDefinition Definition => definition;

        void Awake()
        {
            if (definition != null && !HasParts()) Apply(definition);
        }

        bool HasParts()
        {
            // Inactive children are included, so hidden parts still count and are still removed by
            // Clear.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(PartPrefix)) return true;
            return false;
        }

        /// <summary>Optionaler Materiallieferant; ohne ihn werden Laufzeitmaterialien erzeugt.</summary>
        public void Apply(OperatorDefinition def,
            System.Func<OperatorMaterial, Color, Material> materialFor = null)
        {
            // The definition is stored even when null; Clear then runs and the object is left with
            // no parts.
            definition = def;
            var rig = GetComponent<OperatorRig>();
            Clear();
            if (def == null || def.parts == null) return;

            foreach (var p in def.parts)
            {
                var go = GameObject.CreatePrimitive(p.shape);
                // The Part_ prefix is what HasParts and Clear match on.
                go.name = PartPrefix + p.bone + "_" + p.material;
                var col = go.GetComponent<Collider>();
                // In edit mode Destroy is not available, so the collider is removed immediately.
                if (Application.isPlaying) Destroy(col); else DestroyImmediate(col);
                rig.Attach(p.bone, go, p.offset, Quaternion.Euler(p.euler));
                go.transform.localScale = p.scale;
                var r = go.GetComponent<Renderer>();
                // A supplied callback takes over material creation completely, and the runtime
                // cache is not used for that call.
                r.sharedMaterial = materialFor != null
                    ? materialFor(p.material, def.ColorOf(p.material))
                    : RuntimeMaterial(p.material, def.ColorOf(p.material));
                r.shadowCastingMode = castShadows
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        public void Clear()
        {
            var remove = new List<GameObject>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(PartPrefix)) remove.Add(t.gameObject);
            foreach (var go in remove)
            {
                // Same play and edit mode split as for the colliders.
                if (Application.isPlaying) Destroy(go); else DestroyImmediate(go);
            }
        }

        Material RuntimeMaterial(OperatorMaterial kind, Color color)
        {
            // The existing != null check skips cached materials that Unity has destroyed, so a new
            // one is built in their place.
            if (_materials.TryGetValue((kind, color), out var existing) && existing != null) return existing;
            // Only the visor glows, with an emission color of 2.2 times its base color.
            bool emissive = kind == OperatorMaterial.Visor;
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            // Smoothness is 0.9 for the visor, 0.35 for gear and 0.2 for every other kind.
            m.SetFloat("_Smoothness", kind == OperatorMaterial.Visor ? 0.9f : kind == OperatorMaterial.Gear ? 0.35f : 0.2f);
            if (emissive)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", color * 2.2f);
            }
            _materials[(kind, color)] = m;
            return m;
        }
    }
}
