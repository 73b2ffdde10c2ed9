/*
 * Checks whether a drop onto a target from above is allowed, then drives its descent. The descent
 * has an ease-in progress over a set duration, a landed test on the same duration, and a scale
 * based on height. Non-finite or negative inputs are treated as zero. A duration that is zero or
 * below falls back to 0.01 seconds, so division stays defined.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public static class HeavenfallMath
{
    /// <summary>
    /// Checks run in order: too low, too high, then out of range, and the first failure is
    /// returned. Example: with a minimum of 10 and a maximum of 40, a height of 5 gives TooLow
    /// whatever the distance.
    /// </summary>
    public static HeavenfallRejection Validate(float heightAboveTarget, float horizontalDistance,
        float minimumHeight, float maximumHeight, float maximumRange)
    {
        float height = FiniteNonNegative(heightAboveTarget);
        if (height < FiniteNonNegative(minimumHeight)) return HeavenfallRejection.TooLow;
        if (height > FiniteNonNegative(maximumHeight)) return HeavenfallRejection.TooHigh;
        return FiniteNonNegative(horizontalDistance) <= FiniteNonNegative(maximumRange)
            ? HeavenfallRejection.None : HeavenfallRejection.OutOfRange;
    }

    /// <summary>Ease-in descent progress, quadratic in the elapsed fraction.</summary>
    public static float DescentProgress(float elapsedSeconds, float descentSeconds)
    {
        // Example: 1 second elapsed of a 2-second descent gives t = 0.5 and progress 0.25.
        float duration = FinitePositive(descentSeconds, 0.01f);
        float t = Clamp01(FiniteNonNegative(elapsedSeconds) / duration);
        return t * t;
    }

    public static bool HasLanded(float elapsedSeconds, float descentSeconds)
    {
        // Uses the same 0.01 fallback as DescentProgress, so this turns true exactly when progress
        // reaches 1.
        return FiniteNonNegative(elapsedSeconds) >= FinitePositive(descentSeconds, 0.01f);
    }

    public static float HeightScale(float heightAboveTarget, float minimumHeight, float maximumHeight)
    {
        float minimum = FiniteNonNegative(minimumHeight);
        // Adding 0.01 keeps the divisor below positive even when the maximum is not above the
        // minimum.
        float maximum = Math.Max(minimum + 0.01f, FiniteNonNegative(maximumHeight));
        float height = Math.Max(minimum, Math.Min(maximum, FiniteNonNegative(heightAboveTarget)));
        float t = (height - minimum) / (maximum - minimum);
        // The result runs from 0.6 at the minimum height to 1 at the maximum. Example: a minimum
        // of 10, a maximum of 30 and a height of 20 give t = 0.5 and a scale of 0.8.
        return 0.6f + t * 0.4f;
    }

    private static bool IsNotFinite(float value) => float.IsNaN(value) || float.IsInfinity(value);
    private static float FinitePositive(float value, float fallback)
    {
        float v = FiniteNonNegative(value);
        return v <= 0 ? fallback : v;
    }
    private static float FiniteNonNegative(float value) => IsNotFinite(value) ? 0f : Math.Max(0f, value);
    private static float Clamp01(float value) => IsNotFinite(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
}
