/*
 * Engine-free charge and timing checks for the storm mode; every comparison is inclusive, so equal
 * values activate, expire or fire.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public static class GodOfThunderMath
{
    public static bool CanActivate(
        float charge,
        float minimumRequired)
    {
        return charge >= minimumRequired;
    }

    public static bool IsExpired(
        float elapsedSeconds,
        float durationSeconds)
    {
        return elapsedSeconds >= durationSeconds;
    }

    public static float Remaining01(
        float elapsedSeconds,
        float durationSeconds)
    {
        // A zero or negative duration returns 0 instead of dividing; a 10 s duration with 4 s
        // elapsed gives 0.6.
        return durationSeconds <= 0f
            ? 0f
            : Math.Clamp(
                (durationSeconds - elapsedSeconds) / durationSeconds,
                0f,
                1f);
    }

    public static bool IsStrikeDue(
        float currentTime,
        float nextStrikeTime)
    {
        return currentTime >= nextStrikeTime;
    }
}
