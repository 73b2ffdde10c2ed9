/*
 * Each public multiplier is 1 minus the reduction that Reduction derives from carry state,
 * worthiness and that category's cap. All four share the same scaling and differ only in their
 * cap.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

/// <summary>
/// Damage and force multipliers for holding or carrying the hammer, scaled by
/// worthiness. Each reduction is capped at its maximum.
/// </summary>
public static class ImpactResistance
{
    public const float MaximumFallReduction = 0.9f;
    public const float MaximumKnockbackReduction = 0.8f;
    public const float MaximumStaggerReduction = 0.75f;
    public const float MaximumShakeReduction = 0.6f;

    public static float FallDamageMultiplier(ImpactResistanceState state, float worthiness01) =>
        1f - Reduction(state, worthiness01, MaximumFallReduction);

    public static float KnockbackMultiplier(ImpactResistanceState state, float worthiness01) =>
        1f - Reduction(state, worthiness01, MaximumKnockbackReduction);

    public static float StaggerMultiplier(ImpactResistanceState state, float worthiness01) =>
        1f - Reduction(state, worthiness01, MaximumStaggerReduction);

    public static float ShakeMultiplier(ImpactResistanceState state, float worthiness01) =>
        1f - Reduction(state, worthiness01, MaximumShakeReduction);

    private static float Reduction(ImpactResistanceState state, float worthiness01,
        float cap)
    {
        // Holding gives a third of the strength of Carried. Any other state gives 0, so every
        // multiplier stays 1.
        float strength = state switch
        {
            ImpactResistanceState.Holding => 0.33f,
            ImpactResistanceState.Carried => 1f,
            _ => 0f,
        };
        if (strength <= 0f) return 0f;
        // A NaN or infinite worthiness counts as 0.
        float worthiness = Clamp01(worthiness01);
        // The gain runs from 0.6 to 1 and uses MaximumShakeReduction as its base. Example: Carried
        // at worthiness 1 with the fall cap 0.9 gives a reduction of 0.9 and a multiplier of 0.1.
        // Holding at worthiness 0 gives 0.9 × 0.33 × 0.6 ≈ 0.178, or a multiplier of about 0.822.
        float gearGain = MaximumShakeReduction + worthiness * 0.4f;
        return Clamp(cap * strength * gearGain, 0f, cap);
    }

    private static bool IsNotFinite(float value) =>
        float.IsNaN(value) || float.IsInfinity(value);

    private static float Clamp01(float value) => Clamp(value, 0f, 1f);

    private static float Clamp(float value, float minimum, float maximum) =>
        IsNotFinite(value) ? minimum : Math.Min(maximum, Math.Max(minimum, value));
}
