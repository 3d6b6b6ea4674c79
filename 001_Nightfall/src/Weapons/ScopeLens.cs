/*
 * Shows a magnified scope image while aiming down sights. Start creates a 512×512 render texture,
 * a disabled child camera that draws into it, and a collider-less quad that displays it. Each
 * LateUpdate turns the camera on only past an aim threshold read from the parent Weapon, narrows
 * its field of view by zoom, and passes the texture and a tint through a MaterialPropertyBlock.
 * OnDestroy frees the texture. The lens material is static and shared by all instances.
 */
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Echte Zoomlinse im ADS: eine eigene Kamera rendert ins RenderTexture,
    /// das auf einem Linsen-Quad angezeigt wird.
    /// </summary>
    public class ScopeLens : MonoBehaviour
    {
        /// <summary>
        /// The player's field of view is divided by this value: at 4 with a field of view of 80,
        /// the lens camera sees 20°.
        /// </summary>
        public float zoom = 4f;
        /// <summary>
        /// The quad's edge length is twice this value, so 0.017 gives a lens 0.034 units wide.
        /// </summary>
        public float radius = 0.017f;

        private Weapon _weapon;
        private Camera _cam;
        private RenderTexture _texture;
        private Renderer _lens;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Shared by every lens, so each lens's own texture must reach the shader through the
        /// property block rather than through the material.
        /// </summary>
        private static Material _material;
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int Tint = Shader.PropertyToID("_Tint");

        private void Start()
        {
            _weapon = GetComponentInParent<Weapon>();
            // The texture has a 16-bit depth buffer.
            _texture = new RenderTexture(512, 512, 16) { name = "ScopeLens" };

            // Zoomkamera an der Linse, gleiche Blickrichtung wie die Waffe.
            var go = new GameObject("ScopeCamera");
            // Passing false keeps a zero local offset and rotation, so the camera sits at the lens
            // and looks the same way it does.
            go.transform.SetParent(transform, false);
            _cam = go.AddComponent<Camera>();
            _cam.targetTexture = _texture;
            _cam.nearClipPlane = 1.2f;
            _cam.farClipPlane = 600f;
            // The camera starts off, and LateUpdate decides each frame whether it renders.
            _cam.enabled = false;

            if (_material == null)
            {
                _material = Resources.Load<Material>("Effects/ScopeLens");
            }

            // If nothing loaded from Resources, the code tries the named scope shader, then falls
            // back to the URP Unlit shader.
            if (_material == null)
            {
                var shader = Shader.Find("Nightfall/ScopeLens");
                _material = shader != null
                    ? new Material(shader)
                    : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            }

            // Linse: Quad mit dem Kamerabild.
            var lensGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            lensGo.name = "Lens";
            // The primitive's collider is removed so that the lens adds no physics shape to the
            // weapon.
            Destroy(lensGo.GetComponent<Collider>());
            // The lens takes the weapon's layer, so it is drawn by the same cameras that draw the
            // weapon.
            lensGo.layer = gameObject.layer;
            lensGo.transform.SetParent(transform, false);
            lensGo.transform.localScale = Vector3.one * radius * 2f;
            _lens = lensGo.GetComponent<Renderer>();
            // sharedMaterial uses the static material directly instead of creating a material
            // instance for each renderer.
            _lens.sharedMaterial = _material;
            _lens.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _block = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            if (_cam == null) return;
            // The scope camera renders only when the weapon is active and more than 55 % aimed in.
            bool active = _weapon != null && _weapon.isActiveAndEnabled && _weapon.AimProgress > 0.55f;
            _cam.enabled = active;
            // Max(1, zoom) keeps a zoom below 1 from widening the view, and the result is clamped
            // to 2–60°: a field of view of 90 at zoom 4 gives 22.5°.
            _cam.fieldOfView = Mathf.Clamp(GameSettings.FieldOfView / Mathf.Max(1f, zoom), 2f, 60f);

            _lens.GetPropertyBlock(_block);
            _block.SetTexture(MainTex, _texture);
            // Brightness rises from black at 0.55 aim to full white at 0.85: an aim of 0.7 gives
            // half brightness.
            _block.SetColor(Tint, active
                ? Color.white * Mathf.InverseLerp(0.55f, 0.85f, _weapon.AimProgress)
                : new Color(0.04f, 0.05f, 0.06f)); // unbenutzte Linse = dunkle Glaskappe
            _lens.SetPropertyBlock(_block);
        }

        private void OnDestroy()
        {
            if (_texture != null)
            {
                // Release frees the GPU memory and Destroy removes the texture object. The child
                // camera and the quad go away with this GameObject.
                _texture.Release();
                Destroy(_texture);
            }
        }
    }
}
