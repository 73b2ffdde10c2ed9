namespace ValheimMjolnir.Core.Net;

/// <summary>
/// The replicated ability code, one byte on the wire. None is zero and has no ledger id, so
/// MjolnirAbilityCodes.IsKnown refuses it.
/// </summary>
public enum MjolnirAbilityCode : byte
{
    None = 0,
    Throw,
    Lightning,
    Flight,
    GroundSlam,
    CrosshairControl,
    Summon,
    ThunderClap,
    StormLine,
    Cyclone,
    ChainLightning,
    LightningPillar,
    AssistedLeap,
    FlightCharge,
    Heavenfall,
    GodOfThunder,
    OverheadSlam,
    SummonStorm,
    MultiAngleBarrage,
    Assault,
    LightningStep,
    Guard,
    ThunderGodOrbit,
    CloneStorm
}
