using System;

namespace ValheimMjolnir.Core.Gameplay;

/// <summary>One HUD row's remaining wait, keyed by its ability.</summary>
public readonly struct CooldownReading
{
    public CooldownReading(string abilityId, float remainingSeconds)
    {
        AbilityId = abilityId;
        // Negative and non-finite waits become 0, which Select then hides.
        RemainingSeconds = Sanitize(remainingSeconds);
    }

    public string AbilityId { get; }
    public float RemainingSeconds { get; }

    private static float Sanitize(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
}

/// <summary>
/// Picks which ability rows the HUD shows. Only abilities still waiting at
/// least HideBelowSeconds earn a row, in source order, and at most
/// MaximumRows are kept. When more qualify, only those whose waits are among
/// the shortest are kept.
/// </summary>
public static class HudCooldownPolicy
{
    /// <summary>Below this, the wait is not worth a row.</summary>
    public const float HideBelowSeconds = 0.25f;

    public const int MaximumRows = 5;

    /// <summary>
    /// Copies the qualifying readings into <paramref name="destination"/> and
    /// returns how many were written.
    /// </summary>
    public static int Select(CooldownReading[] source, int count, CooldownReading[] destination)
    {
        if (source == null || destination == null || destination.Length == 0) return 0;
        // A negative count reads as 0, and a count beyond the array is cut to its length.
        int available = Math.Min(Math.Max(0, count), source.Length);
        int capacity = Math.Min(destination.Length, MaximumRows);
        // With MaxValue, nothing qualifying is excluded by wait.
        float threshold = float.MaxValue; // keep everything unless the board is already full
        int candidates = 0;
        for (int i = 0; i < available; i++)
            if (source[i].RemainingSeconds >= HideBelowSeconds) candidates++;
        // Waits equal to the threshold all pass, but the loop below stops at capacity, so ties go
        // to earlier source entries.
        if (candidates > capacity) threshold = NthSmallestRemaining(source, available, capacity);
        int written = 0;
        for (int i = 0; i < available && written < capacity; i++)
        {
            CooldownReading reading = source[i];
            if (reading.RemainingSeconds < HideBelowSeconds || reading.RemainingSeconds > threshold)
                continue;
            destination[written++] = reading;
        }
        return written;
    }

    /// <summary>
    /// The rank-th smallest distinct remaining wait that still clears the
    /// threshold, or MaxValue where fewer than rank distinct waits do.
    /// </summary>
    private static float NthSmallestRemaining(CooldownReading[] source, int count, int rank)
    {
        float bound = float.MaxValue;
        for (int round = 0; round < rank; round++)
        {
            float previous = bound;
            float next = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                float value = source[i].RemainingSeconds;
                // Round 0 takes the minimum. Later rounds take the smallest value strictly above
                // the previous one, so equal waits count once.
                if (value >= HideBelowSeconds && value < next &&
                    (round == 0 || value > previous))
                {
                    next = value;
                }
            }
            // With fewer distinct waits than rank, everything qualifying passes. Waits 3,3,3,4,5,6
            // at capacity 5 yield 3,3,3,4,5.
            if (next == float.MaxValue) return float.MaxValue;
            bound = next;
        }
        return bound;
    }
}
