/*
 * Checks gameplay rules as pure functions with literal inputs: which abilities may start together
 * and how exclusive claims resolve. It also covers how throw charge, recall, flight, leap, slam,
 * lightning, storm, barrage and combo values are graded or planned. Results are compared exactly
 * or to four decimal places, so a changed threshold or formula surfaces here.
 */
using System.Linq;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using Xunit;
using H = ValheimMjolnir.Core.State.MjolnirHammerState;
using A = ValheimMjolnir.Core.State.MjolnirAbilityState;

namespace ValheimMjolnir.Tests.Core.Gameplay;

public class GameplayTests
{
    /// <summary>
    /// Ability ids match by exact case, so "Mjolnir.Throw" may not start even in the state where
    /// the lowercase id may. Ground slam needs an active flight, crosshair control needs an
    /// embedded hammer, and the orbiting hammer may not start while the hammer is outbound.
    /// </summary>
    [Theory]
    [InlineData("mjolnir.throw", A.Idle, H.Held, true)]
    [InlineData("mjolnir.throw", A.Guard, H.Held, false)]
    [InlineData("mjolnir.groundslam", A.Idle, H.Held, false)]
    [InlineData("mjolnir.groundslam", A.Flight, H.Held, true)]
    [InlineData("mjolnir.crosshaircontrol", A.Idle, H.Held, false)]
    [InlineData("mjolnir.crosshaircontrol", A.Idle, H.Embedded, true)]
    [InlineData("mjolnir.summon", A.Idle, H.Dropped, true)]
    [InlineData("mjolnir.orbitinghammer", A.Idle, H.Outbound, false)]
    [InlineData("Mjolnir.Throw", A.Idle, H.Held, false)]
    public void AConflictingAbilityMayNotStart(string ability, A active, H hammer, bool expected)
    {
        Assert.Equal(expected, AbilityConflictRules.CanStart(ability, active, hammer));
    }

    [Fact]
    public void OccupancyPicksTheHighestPriorityExclusiveClaim()
    {
        // The list mixes Idle, ThunderClap and a raw number cast to the enum, and Resolve still
        // returns GroundSlam. A list holding only Idle, or null, resolves to Idle.
        Assert.Equal(A.GroundSlam, AbilityOccupancyPolicy.Resolve(new[] { A.ThunderClap, A.Idle, A.GroundSlam, (A)250 }));
        Assert.Equal(A.Idle, AbilityOccupancyPolicy.Resolve(new[] { A.Idle }));
        Assert.Equal(A.Idle, AbilityOccupancyPolicy.Resolve(null));
        Assert.False(AbilityOccupancyPolicy.IsExclusive(A.Idle));
        Assert.True(AbilityOccupancyPolicy.IsExclusive(A.GodBlastCharging));
    }

    /// <summary>
    /// With 0.2, 1.2 and 2.2 passed after the hold, holds of 0.1, 0.7 and 1.5 give quick, charged
    /// and full-power throws. The overcharge flag turns the 1.5 hold into an overcharged throw.
    /// Every tier keeps speed within 20 to 40 and damage at 1 or more.
    /// </summary>
    [Theory]
    [InlineData(0.1f, false, ThrowChargeTier.QuickThrow)]
    [InlineData(0.7f, false, ThrowChargeTier.ChargedThrow)]
    [InlineData(1.5f, false, ThrowChargeTier.FullPowerThrow)]
    [InlineData(1.5f, true, ThrowChargeTier.OverchargedThrow)]
    public void ThrowChargeGradesTheThrow(float held, bool overcharge, ThrowChargeTier expected)
    {
        var profile = AbilityMath.BuildThrowProfile(held, 0.2f, 1.2f, 2.2f, overcharge, 20f, 40f, 30f, 60f, 2f, 3f, 1.5f);
        Assert.Equal(expected, profile.Tier);
        Assert.InRange(profile.Speed, 20f, 40f);
        Assert.True(profile.DamageMultiplier >= 1f);
    }

    [Fact]
    public void RecallStopsShortOfAReinforcedWallOnlyWhenConfiguredTo()
    {
        // Blocked and configured to stop, travel is 2 minus 0.1 = 1.9, short of the distance 2.
        // Without that setting the full 5 is travelled, and a negative distance gives 0.
        var stopped = RecallSweepPolicy.Plan(5f, 2f, true, true, 0.1f);
        Assert.True(stopped.Blocked);
        Assert.Equal(1.9f, stopped.TravelDistance, 4);
        Assert.Equal(5f, RecallSweepPolicy.Plan(5f, 2f, false, true, 0.1f).TravelDistance);
        Assert.Equal(0f, RecallSweepPolicy.Plan(-1f, 2f, false, false, 0.1f).TravelDistance);
    }

    [Fact]
    public void FlightBrakesOnlyFallsPastTerminalSpeedAndGradesTheLanding()
    {
        // A fall of -2 is left unchanged, while -10 is braked to -7.8 for the step of 0.1. A
        // landing value of 12 with 0 is heavy; 11 with 8 is not.
        Assert.Equal(-2f, FlightMath.GracefulDescentVelocity(-2f, 0.1f));
        Assert.Equal(-7.8f, FlightMath.GracefulDescentVelocity(-10f, 0.1f), 4);
        Assert.True(FlightMath.IsHeavyLanding(12f, 0f));
        Assert.False(FlightMath.IsHeavyLanding(11f, 8f));
    }

    [Fact]
    public void LeapReachesForwardEarlyAndChainsOnlyWhenReady()
    {
        // Reach01 already gives half the reach at 0.045 and the full reach at 1. A chain is
        // allowed with the ready flag set, refused without it at 5 of 10, and refused for a NaN
        // input.
        Assert.Equal(0.5f, LeapMath.Reach01(0.045f), 4);
        Assert.Equal(1f, LeapMath.Reach01(1f));
        Assert.True(LeapMath.IsChainAllowed(true, 0f, 10f));
        Assert.False(LeapMath.IsChainAllowed(false, 5f, 10f));
        Assert.False(LeapMath.IsChainAllowed(false, float.NaN, 0f));
    }

    [Theory]
    [InlineData(0.2f, 0.3f, 0.8f, 1.5f, OverheadSlamStage.None)]
    [InlineData(0.6f, 0.3f, 0.8f, 1.5f, OverheadSlamStage.Braced)]
    [InlineData(1.0f, 0.3f, 0.8f, 1.5f, OverheadSlamStage.Charged)]
    [InlineData(1.5f, 0.3f, 1.5f, 0.8f, OverheadSlamStage.Thunderous)]
    public void SlamHoldGradesIntoStages(float held, float braced, float charged, float thunderous, OverheadSlamStage expected)
    {
        Assert.Equal(expected, OverheadSlamMath.ClassifyHold(held, braced, charged, thunderous));
    }

    [Fact]
    public void AChargedLightningCastFromTheHandPlansEveryStrike()
    {
        var settings = new LightningCastSettings(1, 3, 5, 4f, 1f, 0.2f, 8f);
        var route = LightningRoutePolicy.Resolve(H.Held);
        Assert.Equal(LightningCastRoute.AimedMultiStrike, route);

        // A full-charge aimed cast plans five strikes whose damage shares sum to 1. The first
        // strike has zero offset, the fifth waits 4 × 0.2 = 0.8 s, and its id pairs the cast id 77
        // with index 4.
        var plan = LightningCastPlanner.Build(route, 1f, 1234u, 77L, settings);
        Assert.Equal(5, plan.Strikes.Count);
        Assert.Equal(1f, plan.Strikes.Sum(s => s.DamageShare), 4);
        Assert.Equal((0f, 0f), (plan.Strikes[0].Offset.X, plan.Strikes[0].Offset.Z));
        Assert.Equal(0.8f, plan.Strikes[4].DelaySeconds, 4);
        Assert.Equal(new LightningStrikeId(77L, 4), plan.Strikes[4].Id);

        // An embedded hammer gets one strike. A stored hammer gets none but still reports the
        // cooldown of 8 from the settings.
        Assert.Single(LightningCastPlanner.Build(LightningRoutePolicy.Resolve(H.Embedded), 1f, 1u, 1L, settings).Strikes);
        var refused = LightningCastPlanner.Build(LightningRoutePolicy.Resolve(H.Stored), 1f, 1u, 1L, settings);
        Assert.Empty(refused.Strikes);
        Assert.Equal(8f, refused.CooldownSeconds);
    }

    [Fact]
    public void ASummonedStormNeedsChargeLastsWithinBoundsAndGrantsNone()
    {
        Assert.True(StormSummonPolicy.CanSummon(50f, 50f));
        Assert.False(StormSummonPolicy.CanSummon(float.NaN, 0f));
        // Duration clamps 999 to 180 and turns NaN into 5. Remaining01(30, 120) is 1 - 30/120 =
        // 0.75.
        Assert.Equal(180f, StormSummonPolicy.Duration(999f));
        Assert.Equal(5f, StormSummonPolicy.Duration(float.NaN));
        Assert.Equal(0.75f, StormSummonPolicy.Remaining01(30f, 120f), 4);
        Assert.False(StormSummonPolicy.GrantsCharge(true));
    }

    [Fact]
    public void BarrageEndsOnTheFinisherReturnsAfterADetourAndNeverRepeatsAStyle()
    {
        // Index 4 of 5 is the last pass and winds up the finisher. The earlier pass with the flag
        // set returns aggressively. Without the flag, the roll picks a style, and the same roll of
        // 1 avoids Corkscrew when that was the previous style.
        Assert.Equal(BarrageApproachStyle.FinisherWindUp, BarrageFlightMath.SelectStyle(4, 5, true, BarrageApproachStyle.SideArc, 0f));
        Assert.Equal(BarrageApproachStyle.AggressiveReturn, BarrageFlightMath.SelectStyle(1, 5, true, BarrageApproachStyle.SideArc, 0f));
        Assert.Equal(BarrageApproachStyle.HighLoop, BarrageFlightMath.SelectStyle(1, 5, false, BarrageApproachStyle.SideArc, 0.6f));
        Assert.Equal(BarrageApproachStyle.SweepingCurve, BarrageFlightMath.SelectStyle(1, 5, false, BarrageApproachStyle.Corkscrew, 1f));
    }

    [Fact]
    public void AComboOpensRunsBurstsBetweenHeavyBlowsAndEndsOnTheFinisher()
    {
        // Eight blows open, burst twice, strike heavy, burst three times and finish. A count of
        // zero still yields a lone finisher.
        Assert.Equal(new[]
        {
            LargeComboRole.Opening, LargeComboRole.Burst, LargeComboRole.Burst, LargeComboRole.Heavy,
            LargeComboRole.Burst, LargeComboRole.Burst, LargeComboRole.Burst, LargeComboRole.Finisher
        }, LargeComboRhythm.Build(8, 0.3f));
        Assert.Equal(new[] { LargeComboRole.Finisher }, LargeComboRhythm.Build(0, 0.9f));
    }
}
