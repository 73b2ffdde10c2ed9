/*
 * Holds the hammer's lightning charge and adjusts hits the player takes. Tick builds charge while
 * the hammer is in the right hand, adds a storm rate when an allowed storm is overhead, and then
 * applies decay. ApplyIncoming runs each hit through lightning absorption, which turns damage into
 * charge. It then applies fall and knockback reduction scaled by worthiness, and finally the
 * empowerment damage multiplier. MarkSelfGenerated opens a short window in which lightning hits
 * count as the player's own.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay.Passives;

internal sealed class MjolnirPassiveController
{
    private readonly MjolnirConfig config;
    private float charge;
    /// <summary>
    /// Time until which incoming lightning is treated as self-generated.
    /// </summary>
    private float selfGeneratedUntil;

    internal MjolnirEmpowermentService Empowerment { get; set; }

    /// <summary>
    /// Supplied from outside; a null delegate, or one that throws, counts as no summoned storm.
    /// </summary>
    internal Func<bool> SummonedStormActive { get; set; }

    internal float NormalizedCharge => LightningAbsorption.Normalized(charge, config.AbsorptionChargeCap.Value);

    internal float Charge => charge;

    internal MjolnirPassiveController(MjolnirConfig config)
    {
        this.config = config;
    }

    internal void MarkSelfGenerated()
    {
        // Lightning that arrives within 0.35 seconds of this call is classed as self-generated.
        selfGeneratedUntil = Time.time + 0.35f;
    }

    internal void Tick(Player player, float deltaTime)
    {
        if (config.EnableLightningAbsorption.Value && IsHoldingMjolnir(player))
        {
            float cap = config.AbsorptionChargeCap.Value;
            float rate = LightningAbsorption.BaseChargeRate(config.BaseChargeIntervalSeconds.Value);
            // Storm charge needs both the policy to allow the current storm kind and rain on the
            // player without shelter.
            if (StormSummonPolicy.GrantsCharge(IsSummonedStorm()) && IsStormOverhead(player))
                rate += config.StormChargePerSecond.Value;

            if (rate > 0f)
                charge = Math.Min(cap, charge + rate * deltaTime);
        }

        // Decay runs whenever charge is positive, even when the hammer is not held, and it
        // receives the banked amount limited to the charge cap.
        if (charge > 0f)
            charge = LightningAbsorption.Decay(charge, config.AbsorptionDecayPerSecond.Value, deltaTime, Math.Min(config.BankedCharge.Value, config.AbsorptionChargeCap.Value));
    }

    private bool IsSummonedStorm()
    {
        try { return SummonedStormActive?.Invoke() ?? false; }
        catch (Exception) { return false; }
    }

    private static bool IsHoldingMjolnir(Player player)
    {
        if (player == null || !player) return false;
        ItemDrop.ItemData right = player.RightItem;
        return right != null && Items.MjolnirItemIdentity.IsMjolnir(right);
    }

    private static bool IsStormOverhead(Player player)
    {
        if (player == null || !player) return false;
        try { return EnvMan.IsWet() && !player.InShelter(); }
        catch (Exception) { return false; }
    }

    internal void SpendCharge()
    {
        charge = 0f;
    }

    internal float SetCharge(float value)
    {
        float cap = config.AbsorptionChargeCap.Value;
        // NaN or infinite input becomes 0, then the value is clamped to 0..cap; with a cap of 100,
        // 150 gives 100 and -5 gives 0. Returns the stored value.
        float safe = float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        charge = Math.Min(cap, Math.Max(0f, safe));
        return charge;
    }

    internal void Reset()
    {
        charge = 0f;
        selfGeneratedUntil = 0f;
    }

    internal void ApplyIncoming(Player player, HitData hit)
    {
        if (player == null || !player || hit == null) return;

        ImpactResistanceState state = ResolveState(player);
        float worthiness = ResolveWorthiness(player);
        // Order matters: absorption sees the raw lightning damage, and the empowerment multiplier
        // then scales whatever lightning remains.
        ApplyLightning(player, hit, state);
        ApplyPhysical(hit, state, worthiness);
        ApplyEmpowerment(hit);
    }

    private void ApplyLightning(Player player, HitData hit, ImpactResistanceState state)
    {
        float incoming = hit.m_damage.m_lightning;
        if (incoming <= 0f || state == ImpactResistanceState.None || !config.EnableLightningAbsorption.Value) return;

        // The source is decided by the window opened in MarkSelfGenerated.
        LightningSource source = Time.time <= selfGeneratedUntil ? LightningSource.SelfGenerated : LightningSource.External;
        AbsorptionResult result = LightningAbsorption.Absorb(
            incoming, source, config.LightningResistance.Value, config.AbsorptionRatio.Value,
            charge, config.AbsorptionChargeCap.Value);
        hit.m_damage.m_lightning = result.DamageTaken;
        charge = result.ChargeAfter;
    }

    private void ApplyPhysical(HitData hit, ImpactResistanceState state, float worthiness)
    {
        if (state == ImpactResistanceState.None || !config.EnableImpactResistance.Value) return;

        // Fall reduction touches only generic and blunt damage, while knockback is scaled for
        // every hit type.
        if (hit.m_hitType == HitData.HitType.Fall)
        {
            float multiplier = ImpactResistance.FallDamageMultiplier(state, worthiness);
            hit.m_damage.m_damage *= multiplier;
            hit.m_damage.m_blunt *= multiplier;
        }

        hit.m_pushForce *= ImpactResistance.KnockbackMultiplier(state, worthiness);
    }

    private void ApplyEmpowerment(HitData hit)
    {
        float multiplier = Empowerment?.IncomingDamage ?? 1f;
        // Only a multiplier below 1 is applied, so empowerment never raises incoming damage; at
        // 0.75, 100 slash becomes 75.
        if (multiplier >= 1f) return;
        hit.m_damage.m_damage *= multiplier;
        hit.m_damage.m_blunt *= multiplier;
        hit.m_damage.m_slash *= multiplier;
        hit.m_damage.m_pierce *= multiplier;
        hit.m_damage.m_chop *= multiplier;
        hit.m_damage.m_pickaxe *= multiplier;
        hit.m_damage.m_fire *= multiplier;
        hit.m_damage.m_frost *= multiplier;
        hit.m_damage.m_lightning *= multiplier;
        hit.m_damage.m_poison *= multiplier;
        hit.m_damage.m_spirit *= multiplier;
    }

    private static ImpactResistanceState ResolveState(Player player)
    {
        if (player == null || !player) return ImpactResistanceState.None;
        MjolnirAbilityController ability = MjolnirAbilityController.Current;
        // Flight protection takes precedence over merely holding the hammer.
        if (ability != null && ability.ProtectsFromFlightFallDamage(player)) return ImpactResistanceState.Carried;
        ItemDrop.ItemData right = player.RightItem;
        return right != null && Items.MjolnirItemIdentity.IsMjolnir(right) ? ImpactResistanceState.Holding : ImpactResistanceState.None;
    }

    private static float ResolveWorthiness(Player player)
    {
        if (player == null || !player) return 0f;
        try
        {
            float level = MjolnirWorthinessService.Current?.GetWorthinessLevel(player) ?? 0f;
            // The worthiness level maps onto 0..1, so 40 gives 0.4 and 150 gives 1. Any exception
            // counts as 0.
            return Mathf.Clamp01(level / 100f);
        }
        catch (Exception)
        {
            return 0f;
        }
    }
}
