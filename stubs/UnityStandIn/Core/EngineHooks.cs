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
        // When the stand-in is reset between tests or runs: parts drop their static state.
        public static event Action Reset;

        internal static void RaiseFrameStart() { Each(FrameStart, h => ((Action)h)()); }
        internal static void RaiseFixedStep(float dt) { Each(FixedStep, h => ((Action<float>)h)(dt)); }
        internal static void RaiseReset() { Each(Reset, h => ((Action)h)()); }

        // Each subscriber runs even if an earlier one throws; exceptions are logged.
        internal static void Each(Delegate handlers, Action<Delegate> call)
        {
            if (handlers == null) return;
            foreach (Delegate h in handlers.GetInvocationList())
            {
                try
                {
                    call(h);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
