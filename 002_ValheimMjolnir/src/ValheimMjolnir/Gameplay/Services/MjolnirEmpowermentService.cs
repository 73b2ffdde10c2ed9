/*
 * Decides whether storm empowerment applies and exposes the resulting multipliers. IsActive
 * combines the config switch, the god-of-thunder callback and whether the environment is wet.
 * Multipliers passes that flag and the four configured multipliers to the policy. Each multiplier
 * property resolves everything again on every read, so a change in weather or config takes effect
 * immediately.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Services;

internal sealed class MjolnirEmpowermentService
{
    private readonly MjolnirConfig config;
    private readonly Func<bool> godOfThunderActive;

    internal MjolnirEmpowermentService(MjolnirConfig config, Func<bool> godOfThunderActive)
    {
        this.config = config;
        this.godOfThunderActive = godOfThunderActive;
    }

    internal bool IsActive => StormEmpowermentPolicy.IsActive(
        config.EnableStormEmpowerment.Value, SafeGodOfThunder(), IsStormOverhead());

    // The storm predicate alone, independent of the empowerment switch.
    internal bool IsStorm => IsStormOverhead();

    internal EmpowermentMultipliers Multipliers => StormEmpowermentPolicy.Resolve(
        IsActive,
        config.EmpoweredDamageMultiplier.Value,
        config.EmpoweredStaminaMultiplier.Value,
        config.EmpoweredCooldownMultiplier.Value,
        config.EmpoweredIncomingDamageMultiplier.Value);

    internal float Damage => Multipliers.Damage;

    internal float StaminaCost => Multipliers.StaminaCost;

    internal float Cooldown => Multipliers.Cooldown;

    internal float IncomingDamage => Multipliers.IncomingDamage;

    /// <summary>
    /// A callback that throws counts as inactive instead of failing the caller.
    /// </summary>
    private bool SafeGodOfThunder()
    {
        try { return godOfThunderActive(); }
        catch { return false; }
    }

    private static bool IsStormOverhead()
    {
        // The environment being wet is the storm test here; any exception counts as no storm.
        try
        {
            return EnvMan.IsWet();
        }
        catch
        {
            return false;
        }
    }
}
