using UnityEngine;

namespace Nightfall.Equipment
{
    /// <summary>
    /// Flash and stun on the local player's own eyes and legs. Each holds at its strength for the
    /// first 40% of its duration, then fades out linearly; a stronger hit replaces a weaker one.
    /// </summary>
    public static class LocalStatusEffects
    {
        const float HoldShare = 0.4f;
        /// <summary>Full stun leaves 45% of the move speed and 25% of the look speed.</summary>
        const float StunMoveLoss = 0.55f;
        const float StunLookLoss = 0.75f;

        static float _flashStrength, _flashEnd, _flashDuration;
        static float _stunStrength, _stunEnd, _stunDuration;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        public static float FlashAmount => Amount(_flashStrength, _flashEnd, _flashDuration);
        public static float StunAmount => Amount(_stunStrength, _stunEnd, _stunDuration);

        public static float MoveFactor => 1f - StunMoveLoss * StunAmount;
        public static float LookFactor => 1f - StunLookLoss * StunAmount;

        public static void ApplyFlash(float strength, float duration)
        {
            strength = Mathf.Clamp01(strength);
            if (duration <= 0f || strength < FlashAmount) return;
            _flashStrength = strength;
            _flashDuration = duration;
            _flashEnd = Time.time + duration;
        }

        public static void ApplyStun(float strength, float duration)
        {
            strength = Mathf.Clamp01(strength);
            if (duration <= 0f || strength < StunAmount) return;
            _stunStrength = strength;
            _stunDuration = duration;
            _stunEnd = Time.time + duration;
        }

        public static void Clear()
        {
            _flashStrength = _flashEnd = _flashDuration = 0f;
            _stunStrength = _stunEnd = _stunDuration = 0f;
        }

        static float Amount(float strength, float end, float duration)
        {
            if (duration <= 0f) return 0f;
            // Remaining time over the fade part: above 1 while holding, 0 once over.
            float fade = duration * (1f - HoldShare);
            return strength * Mathf.Clamp01((end - Time.time) / fade);
        }
    }
}
