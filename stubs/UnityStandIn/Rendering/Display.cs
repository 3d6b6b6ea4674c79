// Stand-in for Unity's display API (not the engine): a 1920 x 1080 screen, the cursor and the
// quality settings. Values are kept; no window exists.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        internal static void ResetAll()
        {
            width = 1920;
            height = 1080;
            fullScreen = true;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;

        internal static void ResetAll()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    public static class QualitySettings
    {
        const int DefaultLevel = 5;
        static int _level = DefaultLevel;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => _level;

        // Out-of-range levels are clamped to the known names.
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            _level = Mathf.Clamp(index, 0, names.Length - 1);
        }

        internal static void ResetAll()
        {
            _level = DefaultLevel;
            vSyncCount = 1;
        }
    }

    // Drops the static state of the rendering and audio parts when the stand-in is reset.
    internal static class RenderingHooks
    {
        [ModuleInitializer]
        internal static void Register()
        {
            EngineHooks.Reset += () =>
            {
                Screen.ResetAll();
                Cursor.ResetAll();
                QualitySettings.ResetAll();
                RenderSettings.ResetAll();
                Camera.ResetAll();
                AudioListener.ResetAll();
            };
        }
    }
}
