using UnityEngine;

namespace Nightfall
{
    /// Mathe-Bausteine: framerate-unabhängige Dämpfung und eine weiche Kurve mit flachen Enden.

    public static class NfMath
    {
        /// Zeitunabhängige Annäherung: `current = Mathf.Lerp(current, target, Damp(rate, dt))` nähert
        /// sich unabhängig von der Framerate (Rate 1 ≈ 63 % nach einer Sekunde, exp(-r·dt)).
        public static float Damp(float sharpness, float deltaTime) =>
            1f - Mathf.Exp(-sharpness * deltaTime);

        /// Smoothstep t·t·(3-2t) (flache Ecken).
        public static float Smooth(float t)
        {
            // Clamped first, so input outside 0..1 returns 0 or 1 exactly.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }
    }
}
