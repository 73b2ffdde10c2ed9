/*
 * Maps a hammer count to a multiplier that is 1 for one hammer or fewer, including zero or
 * negative counts, and falls to a floor of 0.6 from five hammers upward.
 */
namespace ValheimMjolnir.Core.Gameplay;

public static class HammerCrowdScaling
{
    public const int ClampCount = 5;
    public const float MinimumMultiplier = 0.6f;

    public static float MultiplierFor(int hammerCount)
    {
        return hammerCount switch
        {
            <= 1 => 1f,
            2 => 0.75f,
            3 => 0.7f,
            4 => 0.65f,
            _ => MinimumMultiplier,
        };
    }
}
