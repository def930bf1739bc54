/*
 * Picks override values: a negative config keeps the vanilla value, and held size is either the
 * configured value or derived from measured payload and ember sizes.
 */
using System;

namespace ThrowableExplosivePayloads.Core
{
    public static class Overrides
    {
        // Bounds for the auto-derived held size.
        public const float MinAutoScale = 0.05f;
        public const float MaxAutoScale = 1f;

        // Size used when a payload cannot be measured for the auto-derived scale.
        public const float FallbackScale = 0.5f;

        // Negative config value -> keep vanilla.
        public static float Resolve(float configured, float vanilla) =>
            configured < 0f ? vanilla : configured;

        // Uses the configured value when positive, otherwise derives one from the payload and ember sizes.
        public static float HeldScale(float configured, float payloadSize, float emberSize, float ratio)
        {
            if (configured > 0f)
            {
                return configured;
            }

            // Sizes that can't be measured (zero, negative or NaN) give the fixed fallback size.
            if (payloadSize <= 0f || emberSize <= 0f || float.IsNaN(payloadSize) || float.IsNaN(emberSize))
            {
                return FallbackScale;
            }

            // Ember 0.2, ratio 1 and payload 0.8 give 0.25; results are clamped to 0.05–1.
            return Math.Max(MinAutoScale, Math.Min(MaxAutoScale, emberSize * ratio / payloadSize));
        }
    }
}
