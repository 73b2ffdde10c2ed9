/*
 * Turns a worthiness value into a bonus along five bands. All inputs are first clamped: thresholds
 * to 0..1 and bonuses to 0..maximum. Both are then forced non-decreasing. The clamped level picks
 * exactly one band, and Interpolate eases across that band from its lower bonus to its upper one.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Piecewise bonus curve over a normalized worthiness value. Thresholds
    /// and bonuses are forced into non-decreasing order; each band eases
    /// between its bonuses by the curve exponent.
    /// </summary>
    public static class WorthinessCurve
    {
        public static float CalculateBonus(
            float worthiness,
            float unworthyThreshold,
            float barelyWorthyThreshold,
            float worthyThreshold,
            float highlyWorthyThreshold,
            float exceptionalThreshold,
            float minimumBonus,
            float barelyWorthyBonus,
            float worthyBonus,
            float highlyWorthyBonus,
            float maximumBonus,
            float curveExponent)
        {
            // Each threshold is raised to at least the one before it. For example, thresholds 0.3
            // then 0.2 make barelyWorthy 0.3, which leaves that band empty.
            float unworthy = Clamp01(unworthyThreshold);
            float barelyWorthy = Math.Max(unworthy, Clamp01(barelyWorthyThreshold));
            float worthy = Math.Max(barelyWorthy, Clamp01(worthyThreshold));
            float highlyWorthy = Math.Max(worthy, Clamp01(highlyWorthyThreshold));
            float exceptional = Math.Max(highlyWorthy, Clamp01(exceptionalThreshold));
            float maximum = Math.Max(0f, maximumBonus);
            // If minimumBonus exceeds maximumBonus, minimum is pulled down to maximum, and every
            // band then returns that same value.
            float minimum = Math.Min(maximum, Math.Max(0f, minimumBonus));
            float barelyWorthyValue = Math.Min(maximum, Math.Max(minimum, barelyWorthyBonus));
            float worthyValue = Math.Min(maximum, Math.Max(barelyWorthyValue, worthyBonus));
            float highlyWorthyValue = Math.Min(maximum, Math.Max(worthyValue, highlyWorthyBonus));
            float level = Clamp01(worthiness);
            // The floor keeps Math.Pow well defined and the curve increasing when the exponent is
            // zero or negative.
            float exponent = Math.Max(0.01f, curveExponent);

            if (level <= unworthy)
            {
                return minimum;
            }

            if (level < barelyWorthy)
            {
                return Interpolate(level, unworthy, barelyWorthy, minimum, barelyWorthyValue, exponent);
            }

            if (level < worthy)
            {
                // Worked example with thresholds 0.2 and 0.4, bonuses 1 and 2, and exponent 2: a
                // level of 0.3 gives progress 0.5, and 0.5² = 0.25, so the bonus is 1.25.
                return Interpolate(level, barelyWorthy, worthy, barelyWorthyValue, worthyValue, exponent);
            }

            if (level < highlyWorthy)
            {
                return Interpolate(level, worthy, highlyWorthy, worthyValue, highlyWorthyValue, exponent);
            }

            if (level < exceptional)
            {
                return Interpolate(level, highlyWorthy, exceptional, highlyWorthyValue, maximum, exponent);
            }

            // Any level at or above exceptional, including 1, returns the maximum.
            return maximum;
        }

        private static float Interpolate(
            float value,
            float fromThreshold,
            float toThreshold,
            float from,
            float to,
            float exponent)
        {
            // Guards the division below. Equal thresholds yield the band's upper bonus.
            if (toThreshold <= fromThreshold)
            {
                return to;
            }

            // An exponent above 1 holds the bonus low early in a band, and one below 1 front-loads
            // it. Progress is clamped, so the result stays between from and to.
            float progress = (float)Math.Pow(
                Clamp01((value - fromThreshold) / (toThreshold - fromThreshold)),
                exponent);
            return from + (to - from) * progress;
        }

        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
    }
}
