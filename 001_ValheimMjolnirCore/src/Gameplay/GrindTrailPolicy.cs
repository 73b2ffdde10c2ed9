/*
 * Plans a trail of carve points left by a fast impact at a shallow angle. Build sanitizes and
 * clamps each input and rejects slow or steep impacts. It then scales the trail length by how
 * glancing and how fast the hit was, and spreads evenly spaced steps along it. GrindTrailPlan
 * carries the result, and DepthAt gives the depth at each step. A rejected plan is the default
 * struct: its ShouldCarve is false and DepthAt returns 0 for every step.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public readonly struct GrindTrailPlan
{
    public GrindTrailPlan(bool shouldCarve, int steps, float spacing,
        float radius, float depth, float length)
    {
        ShouldCarve = shouldCarve;
        Steps = steps;
        Spacing = spacing;
        Radius = radius;
        Depth = depth;
        Length = length;
    }

    public bool ShouldCarve { get; }
    public int Steps { get; }
    public float Spacing { get; }
    public float Radius { get; }
    public float Depth { get; }
    public float Length { get; }

    /// <summary>Quadratic taper along the path: full depth at the first step,
    /// zero at the last. Radius is constant.</summary>
    public float DepthAt(int step)
    {
        if (!ShouldCarve || Steps <= 0 || step < 0 || step >= Steps) return 0f;
        if (Steps == 1) return Depth;
        // Example: with 4 steps, step 1 gives a weight of 2/3, so the depth at that step is about
        // 0.444 of the full depth.
        float w = 1.0f - (float)step / (Steps - 1);
        return Depth * w * w;
    }
}

public static class GrindTrailPolicy
{
    public const float MaximumRadius = 0.6f;
    public const float MaximumDepth = 0.22f;
    public const float MaximumLength = 6f;
    public const int MaximumSteps = 8;
    public const float GlancingThreshold = 0.62f;
    public const float MinimumSpeed = 8f;

    public static GrindTrailPlan Build(float impactSpeed, float maximumSpeed,
        float incidence, float radius, float depth, float lengthScale)
    {
        float safeSpeed = Sanitize(impactSpeed);
        float safeMaximum = Sanitize(maximumSpeed);
        float safeRadius = Clamp(Sanitize(radius), 0f, MaximumRadius);
        float safeDepth = Clamp(Sanitize(depth), 0f, MaximumDepth);
        float safeIncidence = Clamp(Sanitize(incidence), 0f, 1f);

        // Lower incidence means a more glancing hit. Any value of 0.62 or more is rejected, as is
        // a speed below 8 or a zero radius or depth.
        if (safeSpeed < MinimumSpeed || safeIncidence >= GlancingThreshold ||
            safeRadius <= 0f || safeDepth <= 0f)
        {
            return default;
        }
        // Incidence 0 gives 1, and incidence 0.31 gives 0.5.
        float glancing = 1f - safeIncidence / GlancingThreshold;
        // Example: speed 14 with a maximum of 20 gives intensity 6/12 = 0.5. A maximum below 8 is
        // raised to 8, and the 0.001 floor on the divisor keeps the division defined; any speed
        // above 8 then reaches intensity 1.
        float effectiveMaximum = Math.Max(MinimumSpeed, safeMaximum);
        float intensity = Clamp((safeSpeed - MinimumSpeed) /
            Math.Max(0.001f, effectiveMaximum - MinimumSpeed), 0f, 1f);
        float length = Clamp(Sanitize(lengthScale) * glancing * intensity, 0f,
            MaximumLength);
        // A trail shorter than one diameter is dropped.
        if (length < safeRadius * 2f)
        {
            return default;
        }
        float spacing = safeRadius * 1.15f;
        // Example: radius 0.4 gives a spacing of 0.46. A length of 3 gives 6 + 1 = 7 steps, and
        // the spacing is recomputed to 3/6 = 0.5 so that the steps span the whole length exactly.
        // The minimum of 2 steps keeps the divisor at 1 or more.
        int steps = Clamp((int)(length / spacing) + 1, 2, MaximumSteps);
        spacing = length / (steps - 1);
        // Depth scales from 0.55 at the lowest intensity up to full depth, so intensity 0.5 keeps
        // 0.775 of the depth.
        return new GrindTrailPlan(true, steps, spacing, safeRadius,
            safeDepth * Lerp(0.55f, 1f, intensity), length);
    }

    private static float Lerp(float from, float to, float t) => from + (to - from) * t;

    private static float Clamp(float value, float low, float high) =>
        value < low ? low : value > high ? high : value;

    private static int Clamp(int value, int low, int high) =>
        value < low ? low : value > high ? high : value;

    private static float Sanitize(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
}
