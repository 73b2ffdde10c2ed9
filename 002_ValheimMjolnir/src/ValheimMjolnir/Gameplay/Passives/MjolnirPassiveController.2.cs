/*
 * Keeps a banked lightning charge that grows on each Tick while Mjolnir is in the right hand, with
 * a storm bonus when the storm policy allows it and the player is wet and unsheltered, and then
 * passes the charge through the decay step. ApplyIncoming works out the player's resistance state
 * and worthiness, then changes the hit in a fixed order: lightning absorption, which can also
 * change the charge, then fall damage and knockback, then empowerment scaling of every damage
 * type. SetCharge, SpendCharge and Reset let other code overwrite the charge directly.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Services;

namespace ValheimMjolnir.Gameplay.Passives
{
    /// <summary>
    /// Runs the thunder-charging loop and applies every personal exposure
    /// modifier to an incoming hit: lightning absorption, fall-damage and
    /// knockback resistance while holding or retiring the hammer, and the
    /// empowerment reduction of incoming damage. Lightning arriving shortly
    /// after it was marked as self-generated is absorbed as self-generated.
    /// </summary>
    internal sealed class MjolnirPassiveController
    {
        private readonly MjolnirConfig config;
        private float charge;
        /// <summary>
        /// A Time.time deadline. Lightning arriving at or before it is treated as self-generated,
        /// and Reset sets it to zero so that no later hit qualifies.
        /// </summary>
        private float selfGeneratedUntil;

        /// <summary>The empowerment service that scales incoming damage, or null.</summary>
        internal MjolnirEmpowermentService Empowerment { get; set; }

        /// <summary>Reports whether the current storm was summoned.</summary>
        internal Func<bool> SummonedStormActive { get; set; }

        internal MjolnirPassiveController(MjolnirConfig config)
        {
            this.config = config;
        }

        /// <summary>Absorption charge normalized against the configured cap.</summary>
        internal float NormalizedCharge => LightningAbsorption.Normalized(charge, config.AbsorptionChargeCap.Value);

        /// <summary>The raw banked charge.</summary>
        internal float Charge => charge;

        /// <summary>Marks lightning emitted now as self-generated so it cannot fill the barrier it spends.</summary>
        internal void MarkSelfGenerated()
        {
            // The window is 0.35 seconds, so only lightning landing almost at once after the call
            // is treated as self-generated.
            selfGeneratedUntil = Time.time + 0.35f;
        }

        /// <summary>Charges over time while the wielder holds Mjolnir, faster under a storm, then decays the charge.</summary>
        internal void Tick(Player player, float deltaTime)
        {
            if (config.EnableLightningAbsorption.Value && IsHoldingMjolnir(player))
            {
                float chargeCap = config.AbsorptionChargeCap.Value;
                float rate = LightningAbsorption.BaseChargeRate(config.BaseChargeIntervalSeconds.Value);
                // The storm bonus needs both the policy's approval for the current storm kind and
                // open sky with wet weather.
                if (StormSummonPolicy.GrantsCharge(IsSummonedStorm()) && IsStormOverhead(player))
                {
                    rate += config.StormChargePerSecond.Value;
                }

                // A non-positive rate leaves the charge untouched instead of draining it. Example:
                // a rate of 2/s over 0.5 s with charge 9 and cap 10 gives min(10, 10) = 10.
                if (rate > 0f)
                {
                    charge = Math.Min(chargeCap, charge + (rate * deltaTime));
                }
            }

            if (charge <= 0f)
            {
                return;
            }

            // The last argument is the configured banked charge, limited to the absorption cap.
            charge = LightningAbsorption.Decay(
                charge,
                config.AbsorptionDecayPerSecond.Value,
                deltaTime,
                Math.Min(config.BankedCharge.Value, config.AbsorptionChargeCap.Value));
        }

        private bool IsSummonedStorm()
        {
            try
            {
                // A missing delegate counts as no summoned storm, and so does an exception thrown
                // from the delegate.
                return SummonedStormActive?.Invoke() ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsHoldingMjolnir(Player player)
        {
            if (player == null || !player)
            {
                return false;
            }

            ItemDrop.ItemData item = player.RightItem;
            return item != null && Items.MjolnirItemIdentity.IsMjolnir(item);
        }

        private static bool IsStormOverhead(Player player)
        {
            if (player == null || !player)
            {
                return false;
            }

            try
            {
                // Any exception from the weather or shelter queries is treated as no storm
                // overhead.
                return EnvMan.IsWet() && !player.InShelter();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Empties the personal charge.</summary>
        internal void SpendCharge()
        {
            charge = 0f;
        }

        /// <summary>Sets the charge, clamped between zero and the configured cap.</summary>
        internal float SetCharge(float value)
        {
            float chargeCap = config.AbsorptionChargeCap.Value;
            // NaN and infinity become zero before clamping. For example, -5 becomes 0, and 500
            // with a cap of 100 becomes 100. The stored value is returned.
            float safeValue = float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
            charge = Math.Min(chargeCap, Math.Max(0f, safeValue));
            return charge;
        }

        internal void Reset()
        {
            charge = 0f;
            selfGeneratedUntil = 0f;
        }

        internal void ApplyIncoming(Player player, HitData hit)
        {
            if (player == null || !player || hit == null)
            {
                return;
            }

            ImpactResistanceState state = ResolveState(player);
            float worthiness = ResolveWorthiness(player);
            // The order matters. Empowerment runs last, so it scales the lightning left after
            // absorption and the fall damage already reduced by resistance.
            ApplyLightning(player, hit, state);
            ApplyPhysical(hit, state, worthiness);
            ApplyEmpowerment(hit);
        }

        private void ApplyLightning(Player player, HitData hit, ImpactResistanceState state)
        {
            float incoming = hit.m_damage.m_lightning;
            // Absorption needs a resistance state, so lightning is neither absorbed nor banked
            // unless the player is holding the hammer or in the retiring state.
            if (incoming <= 0f || state == ImpactResistanceState.None || !config.EnableLightningAbsorption.Value)
            {
                return;
            }

            LightningSource source = Time.time <= selfGeneratedUntil
                ? LightningSource.SelfGenerated
                : LightningSource.External;

            AbsorptionResult result = LightningAbsorption.Absorb(
                incoming,
                source,
                config.LightningResistance.Value,
                config.AbsorptionRatio.Value,
                charge,
                config.AbsorptionChargeCap.Value);

            // The damage and the charge are both replaced with the values from the absorption
            // result.
            hit.m_damage.m_lightning = result.DamageTaken;
            charge = result.ChargeAfter;
        }

        private void ApplyPhysical(HitData hit, ImpactResistanceState state, float worthiness)
        {
            if (state == ImpactResistanceState.None || !config.EnableImpactResistance.Value)
            {
                return;
            }

            // Only fall hits have their generic and blunt damage reduced, but knockback is scaled
            // for every hit type.
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                float fallMultiplier = ImpactResistance.FallDamageMultiplier(state, worthiness);
                hit.m_damage.m_damage *= fallMultiplier;
                hit.m_damage.m_blunt *= fallMultiplier;
            }

            hit.m_pushForce *= ImpactResistance.KnockbackMultiplier(state, worthiness);
        }

        private void ApplyEmpowerment(HitData hit)
        {
            // With no empowerment service the factor is 1, and factors of 1 or more leave the hit
            // unchanged, so this step never increases damage. With a factor of 0.8, 100 slash
            // becomes 80.
            float incoming = Empowerment?.IncomingDamage ?? 1f;
            if (incoming >= 1f)
            {
                return;
            }

            hit.m_damage.m_damage *= incoming;
            hit.m_damage.m_blunt *= incoming;
            hit.m_damage.m_slash *= incoming;
            hit.m_damage.m_pierce *= incoming;
            hit.m_damage.m_chop *= incoming;
            hit.m_damage.m_pickaxe *= incoming;
            hit.m_damage.m_fire *= incoming;
            hit.m_damage.m_frost *= incoming;
            hit.m_damage.m_lightning *= incoming;
            hit.m_damage.m_poison *= incoming;
            hit.m_damage.m_spirit *= incoming;
        }

        private static ImpactResistanceState ResolveState(Player player)
        {
            if (player == null || !player)
            {
                return ImpactResistanceState.None;
            }

            MjolnirAbilityController controller = MjolnirAbilityController.Current;
            // The retiring state is checked first, so it takes precedence over Hammer even while
            // the hammer is held.
            if (controller != null && controller.ProtectsFromFlightFallDamage(player))
            {
                return ImpactResistanceState.Retiring;
            }

            ItemDrop.ItemData item = player.RightItem;
            if (item == null || !Items.MjolnirItemIdentity.IsMjolnir(item))
            {
                return ImpactResistanceState.None;
            }

            return ImpactResistanceState.Hammer;
        }

        private static float ResolveWorthiness(Player player)
        {
            if (player == null || !player)
            {
                return 0f;
            }

            try
            {
                var service = ValheimMjolnir.Worthiness.MjolnirWorthinessService.Current;
                float percentage = service?.GetWorthinessLevel(player) ?? 0f;
                // The level is read as a percentage: 75 becomes 0.75, 150 is clamped to 1, and
                // negative values become 0. A missing service or an exception gives 0.
                return Mathf.Clamp01(percentage / 100f);
            }
            catch (Exception)
            {
                return 0f;
            }
        }
    }
}
