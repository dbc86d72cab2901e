using System;

namespace Crimson.Core
{
    internal static class FractureRules
    {
        internal static float Accumulate(float current, float damage, FractureImpact impact)
        {
            if (!float.IsFinite(current) || current < 0) current = 0;
            if (!float.IsFinite(damage) || damage <= 0) return current;
            var response = impact switch
            {
                FractureImpact.Blunt => 1f,
                FractureImpact.Piercing => .75f,
                FractureImpact.Slicing => .1f,
                FractureImpact.Stabbing => .2f,
                _ => 0f
            };
            // Each hit counts at most 500 and the total caps at 1000. For example, 100 plus a
            // blunt 800 gives 600, and a slicing 800 gives 150.
            return Math.Min(1000f, current + Math.Min(damage, 500f) * response);
        }

        /// <summary>
        /// Non-finite input gives 0, and negatives clamp to 0 before scaling.
        /// </summary>
        internal static float Drive(float original) => !float.IsFinite(original) ? 0 : Math.Max(0f, original) * .18f;
    }
}
