using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Services;

/// <summary>
/// Resolves the storm empowerment state and its multipliers from configuration.
/// </summary>
internal sealed class MjolnirEmpowermentService
{
    private readonly MjolnirConfig config;
    private readonly Func<bool> godOfThunderActive;

    internal MjolnirEmpowermentService(MjolnirConfig config, Func<bool> godOfThunderActive)
    {
        this.config = config;
        this.godOfThunderActive = godOfThunderActive;
    }

    /// <summary>
    /// Re-evaluated on every access, reading the configuration, the delegate and the weather each
    /// time.
    /// </summary>
    internal bool IsActive => StormEmpowermentPolicy.IsActive(
        config.EnableStormEmpowerment.Value, SafeGodOfThunder(), IsStormOverhead());

    /// <summary>
    /// Whether the environment is currently wet. Distinct from
    /// <see cref="IsActive"/>, which also requires the storm-empowerment toggle and
    /// God of Thunder state.
    /// </summary>
    internal bool IsStorm => IsStormOverhead();

    /// <summary>
    /// Resolved again on every access, and so is each multiplier property below. Reading
    /// Multipliers once keeps several values consistent with each other within a frame.
    /// </summary>
    internal EmpowermentMultipliers Multipliers => StormEmpowermentPolicy.Resolve(IsActive,
        config.EmpoweredDamageMultiplier.Value, config.EmpoweredStaminaMultiplier.Value,
        config.EmpoweredCooldownMultiplier.Value, config.EmpoweredIncomingDamageMultiplier.Value);

    internal float Damage => Multipliers.Damage;
    internal float StaminaCost => Multipliers.StaminaCost;
    internal float Cooldown => Multipliers.Cooldown;
    internal float IncomingDamage => Multipliers.IncomingDamage;

    private bool SafeGodOfThunder()
    {
        // A delegate that throws counts as inactive, so empowerment falls back to the unempowered
        // state.
        try { return godOfThunderActive(); }
        catch { return false; }
    }

    private static bool IsStormOverhead()
    {
        // Any failure counts as dry weather.
        try { return EnvMan.IsWet(); }
        catch { return false; }
    }
}
