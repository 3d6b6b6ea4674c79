// Stand-in for Unity's Time API (not the engine): clocks advanced by EngineLoop.Step. The
// real-time clock is the sum of the unscaled frame times, so tests stay deterministic; in the
// real-time loop the frame times are the measured ones.
namespace UnityEngine
{
    public static class Time
    {
        internal const float MaximumDeltaTime = 1f / 3f;

        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static bool s_InFixedStep;

        // Scaled time at the start of the frame (in FixedUpdate: the fixed step's time).
        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;

        // Scaled frame time (in FixedUpdate: the fixed step).
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float realtimeSinceStartup => (float)s_UnscaledTime;

        public static int frameCount { get; internal set; }

        // Called at the start of each frame with the measured (unscaled) frame time.
        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_DeltaTime = dt;
            s_Time += s_DeltaTime;
        }

        internal static void ResetAll()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_FixedTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }
}
