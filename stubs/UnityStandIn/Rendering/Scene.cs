// Stand-in for Unity's rendering API (not the engine): cameras with a real perspective
// projection, lights, render settings, the animator, humanoid bone names and editor gizmos.
// Values are kept; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> Cameras = new List<Camera>();

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public bool orthographic { get; set; }
        [SerializeField] float _orthographicSize = 5f;

        // The camera that draws to the screen: the first active and enabled camera without a
        // target texture, in the order cameras were created.
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Cameras)
                    if (cam != null && cam.isActiveAndEnabled && cam.targetTexture == null) return cam;
                return null;
            }
        }

        internal override void OnComponentAdded()
        {
            Cameras.Add(this);
        }

        internal override void OnComponentDestroyed()
        {
            Cameras.Remove(this);
        }

        internal static void ResetAll()
        {
            Cameras.Clear();
        }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Pixels from the bottom-left of the screen (or target texture); z is the distance in
        // front of the camera in world units. Points behind the camera get a negative z and
        // mirrored x and y.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 view = Quaternion.Inverse(t.rotation) * (position - t.position);
            float w = PixelWidth, h = PixelHeight;
            float aspect = w / h;
            float x, y;
            if (orthographic)
            {
                x = view.x / (_orthographicSize * aspect);
                y = view.y / _orthographicSize;
            }
            else
            {
                float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                x = view.x / (view.z * tan * aspect);
                y = view.y / (view.z * tan);
            }
            return new Vector3((x * 0.5f + 0.5f) * w, (y * 0.5f + 0.5f) * h, view.z);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;

        internal static void ResetAll()
        {
            ambientIntensity = 1f;
        }
    }

    // Poses come from the game's own code; the animator only has to exist and be switchable.
    public sealed class Animator : Behaviour
    {
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55
    }

    // Scene-view drawing of the editor: nothing to show here, the calls are accepted and dropped.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawRay(Vector3 from, Vector3 direction)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
