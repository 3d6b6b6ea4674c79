/*
 * Draws a beam forward from this transform to the nearest valid hit within maxLength, using a
 * LineRenderer added at runtime. A quad dot marks the hit point. Both materials are built lazily
 * once and shared by every instance; per-instance length and colour go through a
 * MaterialPropertyBlock. LateUpdate redoes the raycast each frame, after Update movement, so the
 * beam follows the transform.
 */
using UnityEngine;

namespace Nightfall.Effects
{
    [DisallowMultipleComponent]
    public class LaserBeam : MonoBehaviour
    {
        public float maxLength = 40f;
        public float width = 0.012f;
        /// <summary>
        /// Components above 1 make this an HDR colour.
        /// </summary>
        public Color color = new Color(4f, 0.25f, 0.12f, 1f);
        public LayerMask mask = ~0;
        /// <summary>
        /// Distance along the beam where the raycast starts; the drawn line still begins at the
        /// origin.
        /// </summary>
        public float startOffset;
        /// <summary>
        /// Hits on colliders under this root are skipped, along with those under the beam's own
        /// transform.
        /// </summary>
        public Transform ignoredRoot;
        public float dotDiameter;

        private LineRenderer _line;
        private Transform _dot;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Up to 64 hits per raycast.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        private static readonly int LengthId = Shader.PropertyToID("_Length");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static Material _beamMaterial;
        private static Material _dotMaterial;

        /// <summary>
        /// Built on first access and reused afterward. Unity's null check also treats a destroyed
        /// material as null, so it would be rebuilt.
        /// </summary>
        private static Material BeamMaterial => _beamMaterial != null ? _beamMaterial : _beamMaterial = Create(false);
        public static Material SharedDotMaterial => DotMaterial;
        private static Material DotMaterial => _dotMaterial != null ? _dotMaterial : _dotMaterial = Create(true);

        /// <summary>
        /// Prefers a copy of the Resources material, then the shader found by name. If neither
        /// exists, it returns a plain URP unlit material without _Dot. _Dot is 1 for the dot and 0
        /// for the beam.
        /// </summary>
        private static Material Create(bool dot)
        {
            Material source = Resources.Load<Material>("Effects/LaserBeam");
            Shader shader = source != null ? source.shader : Shader.Find("Nightfall/Laser");
            if (shader == null) return new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            Material m = source != null ? new Material(source) : new Material(shader);
            m.SetFloat("_Dot", dot ? 1f : 0f);
            return m;
        }

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = 2;
            _line.textureMode = LineTextureMode.Stretch;
            // View alignment keeps the flat line facing the camera.
            _line.alignment = LineAlignment.View;
            _line.numCapVertices = 0;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.sharedMaterial = BeamMaterial;

            GameObject dotGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            dotGo.name = "LaserDot";
            Collider c = dotGo.GetComponent<Collider>();
            // Disabled immediately because Destroy only takes effect at the end of the frame; the
            // dot never needs a collider.
            c.enabled = false;
            Destroy(c);
            Renderer r = dotGo.GetComponent<Renderer>();
            r.sharedMaterial = DotMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _dot = dotGo.transform;
            _dot.SetParent(transform, false);
            // Tiny placeholder scale until the first hit sets the real size.
            _dot.localScale = Vector3.one * 0.005f;
            dotGo.SetActive(false);
        }

        private void OnEnable()
        {
            if (_line != null) _line.enabled = true;
            // The dot stays hidden until LateUpdate finds a hit.
            if (_dot != null) _dot.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            if (_line != null) _line.enabled = false;
            if (_dot != null) _dot.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            Vector3 origin = transform.position;
            Vector3 dir = transform.forward;
            float length = maxLength;
            RaycastHit hit = default;
            // Offset is clamped into 0..maxLength, and the cast length is kept at least 0.001 even
            // when the offset equals maxLength.
            float offset = Mathf.Clamp(startOffset, 0f, maxLength);
            int count = Physics.RaycastNonAlloc(origin + dir * offset, dir, _hits,
                Mathf.Max(0.001f, maxLength - offset), mask, QueryTriggerInteraction.Ignore);
            float closest = float.PositiveInfinity;
            bool hasHit = false;
            // RaycastNonAlloc returns hits in no particular order, so the nearest acceptable one
            // is searched for here.
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _hits[i];
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (ignoredRoot != null && h.collider.transform.IsChildOf(ignoredRoot)) continue;
                if (h.distance < closest)
                {
                    closest = h.distance;
                    hit = h;
                    hasHit = true;
                }
            }
            if (hasHit) length = hit.distance + offset;

            _line.startWidth = _line.endWidth = width;
            _line.SetPosition(0, origin);
            _line.SetPosition(1, origin + dir * length);
            // Reading the block first keeps any other values already set on the renderer.
            _line.GetPropertyBlock(_block);
            _block.SetFloat(LengthId, length);
            _block.SetColor(ColorId, color);
            _line.SetPropertyBlock(_block);

            _dot.gameObject.SetActive(hasHit);
            if (hasHit)
            {
                // Lifted 0.005 along the normal so the dot sits just above the surface, oriented
                // by the surface normal.
                _dot.position = hit.point + hit.normal * 0.005f;
                _dot.rotation = Quaternion.LookRotation(-hit.normal);
                // World size is dotDiameter, or width × 5 (0.012 → 0.06). It is divided by the
                // parent's x scale because the dot is a child: at parent scale 2, local 0.03 gives
                // 0.06.
                _dot.localScale = Vector3.one * (dotDiameter > 0f ? dotDiameter : width * 5f) / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
                Renderer dotRenderer = _dot.GetComponent<Renderer>();
                // The same block object is reused for the dot after being reloaded from the dot's
                // renderer.
                dotRenderer.GetPropertyBlock(_block);
                _block.SetColor(ColorId, color);
                _block.SetColor("_CoreColor", color);
                dotRenderer.SetPropertyBlock(_block);
            }
        }
    }
}
