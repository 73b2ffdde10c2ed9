namespace ValheimMjolnir.Core.State;

/// <summary>
/// The ability half of MjolnirAggregateState. Idle is zero; AbilityOccupancyPolicy indexes its
/// rank table by the integer value.
/// </summary>
public enum MjolnirAbilityState
{
    Idle = 0,
    LightningCharging,
    LightningExecuting,
    Flight,
    GroundSlam,
    MomentumSlam,
    LightningStep,
    Guard,
    ThunderClap,
    StormLine,
    OverheadSlam,
    Cyclone,
    CrosshairControl,
    ChainLightning,
    MultiAngleBarrage,
    Assaulting,
    GroundedLightningRod,
    OrbitingHammer,
    GodBlastCharging,
    GodBlastDischarging
}
