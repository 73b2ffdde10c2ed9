/*
 * Checks worthiness arithmetic: applying deeds to a level kept within 0 to 100, mapping levels to
 * tiers and tiers to powers, holding a granted tier within a margin, stepping tiers, sentry hammer
 * counts and the banded bonus curve. Every call is static and takes its inputs as arguments, so
 * the tests share no state.
 */
using ValheimMjolnir.Core.Gameplay;
using Xunit;

namespace ValheimMjolnir.Tests.Core.Worthiness;

public class WorthinessTests
{
    [Fact]
    public void DeedsMoveTheLevelWithGainsEasingAndLossesFlatDownToTheFloor()
    {
        var settings = WorthinessLedgerSettings.Default;
        // A gain from 50 comes out as 50.975, compared to three decimals.
        Assert.Equal(50.975f, WorthinessLedger.Apply(50f, WorthinessDeed.DefeatedStrongerFoe, settings), 3);
        // A loss larger than the level stops at 0, and the out delta reports the -3 actually
        // applied, not the deed's full loss.
        Assert.Equal(0f, WorthinessLedger.Apply(3f, WorthinessDeed.DiedInHubris, settings, out var delta));
        Assert.Equal(-3f, delta);
        // Even a deed that changes nothing clamps an out-of-range 120 down to 100.
        Assert.Equal(100f, WorthinessLedger.Apply(120f, WorthinessDeed.None, settings));
        // A NaN seed becomes 0 rather than spreading NaN.
        Assert.Equal(0f, WorthinessLedger.Seed(float.NaN, settings));
    }

    [Theory]
    [InlineData(14.99f, WorthinessTier.Dormant)]
    [InlineData(34.99f, WorthinessTier.MjolnirResponds)]
    [InlineData(35f, WorthinessTier.ThunderWielder)]
    [InlineData(60f, WorthinessTier.StormBearer)]
    [InlineData(float.PositiveInfinity, WorthinessTier.Dormant)]
    public void TheLevelNamesTheTier(float level, WorthinessTier expected)
    {
        Assert.Equal(expected, WorthinessTierPolicy.FromLevel(level));
    }

    [Fact]
    public void TiersGatePowersAndAGrantIsKeptWithinTheMargin()
    {
        Assert.Equal(WorthinessTier.ThunderWielder, WorthinessTierPolicy.RequiredTier("mjolnir.thunderclap"));
        Assert.Equal(WorthinessTier.Dormant, WorthinessTierPolicy.RequiredTier("mjolnir.throw"));
        Assert.Empty(WorthinessTierPolicy.PowersUnlockedAt(WorthinessTier.Dormant));
        Assert.Equal(new[] { "mjolnir.assistedleap" }, WorthinessTierPolicy.PowersUnlockedAt(WorthinessTier.MjolnirResponds));

        // With a margin of 5, a StormBearer grant is kept at 56.
        Assert.Equal(WorthinessTier.StormBearer, WorthinessTierGate.Resolve(WorthinessTier.StormBearer, 56f, 5f));
        // At 54 the same grant drops one tier, to ThunderWielder.
        Assert.Equal(WorthinessTier.ThunderWielder, WorthinessTierGate.Resolve(WorthinessTier.StormBearer, 54f, 5f));
        // TryAdvance moves only one tier toward the target, so Dormant reaches MjolnirResponds,
        // not StormBearer.
        Assert.True(WorthinessTierProgress.TryAdvance(WorthinessTier.Dormant, WorthinessTier.StormBearer, out var reached));
        Assert.Equal(WorthinessTier.MjolnirResponds, reached);
    }

    [Fact]
    public void SentryHammersStartAtTheThunderWielderTier()
    {
        // Below ThunderWielder the hold shot gives no sentry hammers at all.
        Assert.Equal(0, AbilityMath.SentryHoldMaxHammers(WorthinessTier.MjolnirResponds, 34f));
        Assert.Equal(2, AbilityMath.SentryHoldMaxHammers(WorthinessTier.ThunderWielder, 35f));
        // The tap variant has its own count, 4 here at ThorApproved with 67.5.
        Assert.Equal(4, AbilityMath.SentryTapMaxHammers(WorthinessTier.ThorApproved, 67.5f));
    }

    [Fact]
    public void TheBonusCurveEasesThroughEachBand()
    {
        Assert.Equal(0.3125f, WorthinessCurve.CalculateBonus(0.5f, 0.2f, 0.4f, 0.6f, 0.8f, 1f, 0f, 0.25f, 0.5f, 0.75f, 1f, 2f), 4);
        // An input of 0.1, below the first listed value 0.2, gives a bonus of 0.
        Assert.Equal(0f, WorthinessCurve.CalculateBonus(0.1f, 0.2f, 0.4f, 0.6f, 0.8f, 1f, 0f, 0.25f, 0.5f, 0.75f, 1f, 2f));
    }
}
