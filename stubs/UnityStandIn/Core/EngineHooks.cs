// Stand-in for Unity's engine internals (not the engine): points in the player loop where the
// stand-in's own parts (input, physics, network) do their per-frame work. Parts subscribe from a
// [ModuleInitializer]; the loop in EngineLoop raises them.
using System;

namespace UnityEngine
{
    internal static class EngineHooks
    {
        // Before any Update of a frame: input state advances (pressed/released this frame).
        public static event Action FrameStart;
        // After the FixedUpdate scripts of one fixed step: physics moves bodies by dt.
        public static event Action<float> FixedStep;
        // After LateUpdate, before deferred destroys are carried out.
        public static event Action FrameEnd;
        // When the stand-in is reset between tests or runs: parts drop their static state.
        public static event Action Reset;

        internal static void RaiseFrameStart() { FrameStart?.Invoke(); }
        internal static void RaiseFixedStep(float dt) { FixedStep?.Invoke(dt); }
        internal static void RaiseFrameEnd() { FrameEnd?.Invoke(); }
        internal static void RaiseReset() { Reset?.Invoke(); }
    }
}
