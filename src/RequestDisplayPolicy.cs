/*
 * Clamps a configured result display time into the range of 2 to 8 seconds.
 */
using System;

namespace BririVel
{
    internal static class RequestDisplayPolicy
    {
        internal const float MinimumResultSeconds = 2f;
        internal const float MaximumResultSeconds = 8f;

        internal static float ClampResultSeconds(float configuredSeconds)
        {
            // Non-finite input yields 8 seconds, because NaN would pass through Math.Min and
            // negative infinity would clamp to 2.
            if (float.IsNaN(configuredSeconds) || float.IsInfinity(configuredSeconds))
                return MaximumResultSeconds;
            return Math.Max(MinimumResultSeconds, Math.Min(MaximumResultSeconds, configuredSeconds));
        }
    }
}
