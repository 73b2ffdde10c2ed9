/*
 * The damage scale the settings apply to the hammer's own strikes. The base scale is the
 * Gameplay.DamageScale multiplier; the crowd scale lowers hammer melee hits when more than one
 * hammer is in the world, by the core HammerCrowdScaling table over the network's hammer count.
 */
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Networking;

namespace ValheimMjolnir.Gameplay;

internal static class MjolnirDamageScaling
{
    internal static float GetMultiplier(MjolnirConfig config) => config.GameplayDamageScale.Value;

    internal static void ApplyBaseScale(HitData hit, MjolnirConfig config) =>
        hit.m_damage.Modify(GetMultiplier(config));

    /// <summary>
    /// Without a network service only the local hammer is counted.
    /// </summary>
    internal static int GetWorldHammerCount() => MjolnirNetService.Current?.WorldHammerCount ?? 1;

    internal static float GetCrowdMultiplier() => HammerCrowdScaling.MultiplierFor(GetWorldHammerCount());

    internal static void ApplyCrowdScale(HitData hit) => hit.m_damage.Modify(GetCrowdMultiplier());
}
