/*
 * Scales the positive gain of one regeneration step by a percentage bonus clamped to 0–200,
 * capping the result at 100.
 */
using System;

namespace Tallaza.ThorHelmet
{
    public static class HelmetRegenRules
    {
        public static float Apply(float before, float current, float rawDelta, float bonus)
        {
            if (float.IsNaN(before) || float.IsInfinity(before) || float.IsNaN(current) ||
                float.IsInfinity(current) || float.IsNaN(rawDelta) ||
                float.IsInfinity(rawDelta) || current <= before || rawDelta <= 0f) return current;
            if (float.IsNaN(bonus) || float.IsInfinity(bonus)) bonus = 25f;
            // Example: before 40, current 50, rawDelta 10, bonus 25 gives 50 + 10 × 25 / 100 =
            // 52.5.
            return Math.Min(100f, current + rawDelta * Math.Max(0f, Math.Min(200f, bonus)) / 100f);
        }
    }
}
