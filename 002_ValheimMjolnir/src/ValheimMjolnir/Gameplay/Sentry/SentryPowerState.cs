/*
 * The stage of a sentry power; Idle while no sequence runs.
 */
namespace ValheimMjolnir.Gameplay.Sentry
{
    internal enum SentryPowerState
    {
        Idle,
        Charging,
        OrbitStarting,
        OrbitActive,
        OrbitFinisher,
        CloneStormStarting,
        CloneStormActive,
        CloneStormFinisher,
        Recovering
    }
}
