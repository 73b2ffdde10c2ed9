/*
 * Starts and reads ability cooldowns through StormCooldownPersistence, keyed by the local player's
 * character id and the ability id, so each character keeps its own timers. Start scales the
 * requested duration before storing it, and IsReady compares the stored remaining time against
 * zero.
 */
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Services;

internal sealed class MjolnirCooldownService
{
    internal MjolnirEmpowermentService? Empowerment { get; set; }

    internal bool IsReady(string abilityId) => GetRemaining(abilityId) <= 0f;

    /// <summary>
    /// Example: 30 s with an empowerment multiplier of 0.5 and a cost factor of 1.2 gives 18 s.
    /// Without an empowerment service, the multiplier is 1.
    /// </summary>
    internal float ScaledDuration(float duration, int quality)
    {
        // While the storm power test is enabled, every ability cooldown is a fixed 10 s,
        // regardless of empowerment or cost scaling.
        return StormPowerTest.Enabled ? 10f : duration * (Empowerment?.Cooldown ?? 1f) * StormDamage.CostFactor(quality);
    }

    internal void Start(string abilityId, float duration)
    {
        // An empty id or a non-positive duration starts nothing, so any existing cooldown for that
        // ability is left untouched.
        if (string.IsNullOrEmpty(abilityId) || duration <= 0f) { return; }
        Player? owner = Player.m_localPlayer;
        // The quality used for cost scaling is the local player's tier, not a value supplied by
        // the caller.
        StormCooldownPersistence.Start(StormCooldownPersistence.CharacterId(owner), abilityId,
            ScaledDuration(duration, StormDamage.LocalTier(owner)));
    }

    internal float GetDuration(string abilityId) =>
        StormCooldownPersistence.Duration(StormCooldownPersistence.CharacterId(Player.m_localPlayer), abilityId);

    internal float GetRemaining(string abilityId) =>
        StormCooldownPersistence.Remaining(StormCooldownPersistence.CharacterId(Player.m_localPlayer), abilityId);

    internal void ClearAll()
    {
        // Cooldown state is intentionally retained per character, so clearing here does nothing.
    }
}
