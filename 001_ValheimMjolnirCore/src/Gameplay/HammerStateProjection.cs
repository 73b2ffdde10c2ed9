/*
 * Collapses the larger set of logical states into the physical states. Several logical states
 * share one physical state.
 */
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay;

/// <summary>
/// Projects the logical state machine into the physical HammerState.
/// </summary>
public static class HammerStateProjection
{
    /// <summary>
    /// Equipped, Held and MeleeAttack all become Held, Recalling and Returning both become
    /// Returning, and Caught becomes Catching. Because the mapping is many-to-one, the logical
    /// state cannot be recovered from the result. Any value not listed in the switch becomes
    /// Unavailable instead of throwing.
    /// </summary>
    public static MjolnirHammerState FromLogicalState(MjolnirState state)
    {
        return state switch
        {
            MjolnirState.Stored => MjolnirHammerState.Stored,
            MjolnirState.Equipped or MjolnirState.Held or MjolnirState.MeleeAttack => MjolnirHammerState.Held,
            MjolnirState.Charging => MjolnirHammerState.ThrowCharging,
            MjolnirState.ThrownOutbound => MjolnirHammerState.Outbound,
            MjolnirState.Embedded => MjolnirHammerState.Embedded,
            MjolnirState.EmbeddedInEnemy => MjolnirHammerState.EmbeddedInEnemy,
            MjolnirState.Dropped => MjolnirHammerState.Dropped,
            MjolnirState.Recalling or MjolnirState.Returning => MjolnirHammerState.Returning,
            MjolnirState.Orbiting => MjolnirHammerState.Orbiting,
            MjolnirState.Caught => MjolnirHammerState.Catching,
            MjolnirState.CrosshairControlled => MjolnirHammerState.CrosshairControlled,
            MjolnirState.Levitating => MjolnirHammerState.Levitating,
            MjolnirState.Planted => MjolnirHammerState.Planted,
            _ => MjolnirHammerState.Unavailable
        };
    }
}
