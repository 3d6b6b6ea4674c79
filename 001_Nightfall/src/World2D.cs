/*
 * Builds a world-space canvas in Create and, on each LateUpdate, turns it toward Camera.main,
 * rescales it, and optionally fades it and gives its graphics an always-on-top material. Create
 * sets the scale so one pixel of sizePixels equals 1/pixelsPerMeter metres. LateUpdate recomputes
 * that scale every frame from pixelsPerMeter, or from distance and field of view when
 * constantScreenHeight is set. The overlay material is built once and shared by all instances, and
 * nothing updates while there is no main camera.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall
{
    /// World-Space-Canvas, das sich zur Kamera ausrichtet; optional mit konstanter
    /// Bildschirmgröße, Fade nach Entfernung und Sichtbarkeit durch Wände.
    public class World2D : MonoBehaviour
    {
        public World2DMode mode = World2DMode.FaceCamera;
        public float pixelsPerMeter = 100f;

        /// Shader "UI/Default" mit z-Test Always: sichtbar auf allen Distanzen,
        /// auch hinter Wänden.
        private static Material _overlayMaterial;

        private static Material OverlayMaterial
        {
            get
            {
                if (_overlayMaterial != null) return _overlayMaterial;
                // Built on the first through-walls update and then reused by every instance.
                _overlayMaterial = new Material(Shader.Find("UI/Default")) { name = "World2D Overlay" };
                // Setting the shader's z-test property to Always draws the UI over any geometry.
                _overlayMaterial.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                return _overlayMaterial;
            }
        }

        public RectTransform Content { get; private set; }
        public Canvas Canvas { get; private set; }
        public float Distance { get; private set; }

        public bool throughWalls;      // Overlay-Material (z-Test Always)
        public float constantScreenHeight; // Höhe in px bei 1080 Bildschirmzeilen; 0 = aus
        public float fadeStart;        // 0 = kein Fade
        public float fadeEnd;

        private CanvasGroup _group;

        public static World2D Create(Transform parent, Vector3 localOffset, Vector2 sizePixels,
                float pixelsPerMeter = 100f, World2DMode mode = World2DMode.FaceCamera, bool throughWalls = false)
        {
            var go = new GameObject("World2D",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localOffset;

            var world = go.AddComponent<World2D>();
            world.mode = mode;
            world.pixelsPerMeter = pixelsPerMeter;
            world.throughWalls = throughWalls;

            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.dynamicPixelsPerUnit = 4f;

            var rect = (RectTransform)go.transform;
            rect.sizeDelta = sizePixels;
            // At 100 px/m a 200 × 50 px canvas is 2 m × 0.5 m in the world.
            rect.localScale = Vector3.one / pixelsPerMeter;

            world.Canvas = canvas;
            world._group = go.AddComponent<CanvasGroup>();
            // The CanvasGroup keeps the canvas from taking input or blocking raycasts and provides
            // the alpha used for fading.
            world._group.interactable = false;
            world._group.blocksRaycasts = false;
            world.Content = rect;
            return world;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;

            var toCamera = cam.transform.position - transform.position;
            Distance = toCamera.magnitude;

            switch (mode)
            {
                case World2DMode.FaceCamera:
                    transform.rotation = cam.transform.rotation;
                    break;
                case World2DMode.FaceCameraUpright:
                    // Horizontal direction from camera to canvas; facing along it turns the canvas
                    // front toward the viewer, and it is skipped when the camera is almost
                    // straight above or below.
                    var flatToCam = Vector3.ProjectOnPlane(-toCamera, Vector3.up);
                    if (flatToCam.sqrMagnitude > 1e-4f)
                        transform.rotation = Quaternion.LookRotation(flatToCam, Vector3.up);
                    break;
            }

            float perMeter = 1f / pixelsPerMeter;
            if (constantScreenHeight > 0f && !cam.orthographic)
            {
                // Visible height at distance d is 2·d·tan(fov/2); at 10 m and 60° that is 11.55 m,
                // times 54/1080 gives 0.577 m, over a 50 px content height gives 0.0115 m per
                // pixel.
                perMeter = 2f * Distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                    * constantScreenHeight / 1080f /
                    Mathf.Max(1f, Content.sizeDelta.y);
            }

            // Dividing by the parent's world x scale keeps the canvas's world size under scaled
            // parents; 0.0001 guards against division by zero.
            transform.localScale = Vector3.one * perMeter / Mathf.Max(0.0001f, LossyParentScale());

            // Fades only when fadeEnd is positive and past fadeStart; with 20 and 40, a distance
            // of 30 gives alpha 0.5.
            if (fadeEnd > fadeStart && fadeEnd > 0f)
                _group.alpha = 1f - Mathf.InverseLerp(fadeStart, fadeEnd, Distance);

            if (throughWalls) ApplyOverlayIfChanged();
        }

        private float LossyParentScale()
        {
            return transform.parent != null ? transform.parent.lossyScale.x : 1f;
        }

        private int _graphicCount = -1;

        private void ApplyOverlayIfChanged()
        {
            var graphics = GetComponentsInChildren<Graphic>(true);
            // Children are rescanned every frame, including inactive ones, but materials are
            // reassigned only when the graphic count changes.
            if (graphics.Length == _graphicCount) return;
            _graphicCount = graphics.Length;
            foreach (var graphic in graphics) graphic.material = OverlayMaterial;
        }
    }
}
