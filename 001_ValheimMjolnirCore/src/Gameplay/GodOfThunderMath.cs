/*
 * Pure helpers for a timed power. They gate activation on charge, clamp the configured duration
 * and multipliers to fixed ranges, and report the remaining fraction, expiry and strike timing.
 * Non-finite input falls back to zero or to a range bound instead of propagating.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public static class GodOfThunderMath
{
    public const float MaximumDamageMultiplier = 2.50f;
    public const float MinimumStaminaMultiplier = 0.25f;
    public const float MinimumDuration = 1f;
    public const float MaximumDuration = 120f;

    /// <summary>
    /// A NaN or infinite charge never activates. A non-finite or negative minimum counts as 0, so
    /// any finite charge of 0 or more passes it.
    /// </summary>
    public static bool CanActivate(float charge, float minimumCharge) =>
        !IsNotFinite(charge) && charge >= FiniteNonNegative(minimumCharge);

    public static float Duration(float configuredSeconds) =>
        Clamp(configuredSeconds, MinimumDuration, MaximumDuration);

    public static float DamageMultiplier(float configuredMultiplier) =>
        Clamp(configuredMultiplier, 1f, MaximumDamageMultiplier);

    public static float StaminaMultiplier(float configuredMultiplier) =>
        Clamp(configuredMultiplier, MinimumStaminaMultiplier, 1f);

    /// <summary>
    /// Example: 3 seconds elapsed of a 12-second duration gives 0.75. Elapsed time past the
    /// duration clamps to 0, and a zero or invalid duration also gives 0.
    /// </summary>
    public static float Remaining01(float elapsedSeconds, float durationSeconds)
    {
        float duration = FiniteNonNegative(durationSeconds);
        if (duration <= 0f) return 0f;
        return Clamp01(1f - FiniteNonNegative(elapsedSeconds) / duration);
    }

    /// <summary>
    /// An invalid or negative duration counts as 0, so the power reports expired straight away.
    /// </summary>
    public static bool IsExpired(float elapsedSeconds, float durationSeconds) =>
        FiniteNonNegative(elapsedSeconds) >= FiniteNonNegative(durationSeconds);

    /// <summary>
    /// A non-finite next-strike time makes a strike due at once, while a non-finite current time
    /// never does.
    /// </summary>
    public static bool IsStrikeDue(float now, float nextStrikeAt) =>
        !IsNotFinite(now) && (IsNotFinite(nextStrikeAt) || now >= nextStrikeAt);

    private static bool IsNotFinite(float value) =>
        float.IsNaN(value) || float.IsInfinity(value);

    private static float FiniteNonNegative(float value) =>
        IsNotFinite(value) ? 0f : Math.Max(0f, value);

    private static float Clamp01(float value) => Clamp(value, 0f, 1f);

    /// <summary>
    /// A NaN or infinite value returns the minimum, so a NaN configured duration becomes 1 second.
    /// </summary>
    private static float Clamp(float value, float minimum, float maximum) =>
        IsNotFinite(value) ? minimum : Math.Min(maximum, Math.Max(minimum, value));
}
