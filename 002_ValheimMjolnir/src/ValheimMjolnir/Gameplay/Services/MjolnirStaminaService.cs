/*
 * Charges stamina for abilities: one-off costs go through CanPay, TryPay and Pay, and continuous
 * costs are named per-second drains that TickDrains bills for each elapsed interval. Every charge
 * is scaled by the empowerment cost factor and the local player's storm tier. The config's no-cost
 * option bypasses every check and charge.
 */
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Services
{
    internal sealed class MjolnirStaminaService
    {
        internal MjolnirEmpowermentService Empowerment { get; set; }
        /// <summary>
        /// The tier is read from the local player, not from the player passed to the charging
        /// methods.
        /// </summary>
        private float CostMultiplier => (Empowerment?.StaminaCost ?? 1f) * StormDamage.CostFactor(StormDamage.LocalTier(Player.m_localPlayer));

        private readonly Dictionary<string, float> drains = new Dictionary<string, float>();
        private readonly MjolnirConfig config;

        internal int ActiveDrainCount => drains.Count;

        internal MjolnirStaminaService(MjolnirConfig config)
        {
            this.config = config;
        }

        internal bool CanPay(Player player, float amount)
        {
            // The scaled amount is tested, so CanPay and Pay agree on the cost.
            return config.NoStaminaCost.Value || (player != null && player && player.HaveStamina(amount * CostMultiplier));
        }

        internal bool TryPay(Player player, float amount)
        {
            if (!CanPay(player, amount)) return false;
            Pay(player, amount);
            return true;
        }

        internal void Pay(Player player, float amount)
        {
            // Zero or negative amounts charge nothing.
            if (!config.NoStaminaCost.Value && player != null && player && amount > 0f)
                player.UseStamina(amount * CostMultiplier);
        }

        internal void BeginDrain(string sourceId, float amountPerSecond)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            // Starting a drain with an existing id replaces its rate rather than adding to it.
            drains[sourceId] = amountPerSecond;
        }

        internal void StopDrain(string sourceId)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            drains.Remove(sourceId);
        }

        internal bool HasDrain(string sourceId)
        {
            return !string.IsNullOrEmpty(sourceId) && drains.ContainsKey(sourceId);
        }

        internal void StopAllDrains()
        {
            drains.Clear();
        }

        internal bool TickDrains(Player player, float deltaTime)
        {
            // Returns false only when the player is gone or cannot afford the total; then nothing
            // is charged, and the drains stay registered until the caller stops them.
            if (drains.Count == 0 || deltaTime <= 0f) return true;
            if (config.NoStaminaCost.Value) return true;
            if (player == null || !player) return false;

            float total = 0f;
            foreach (var rate in drains.Values)
            {
                // Non-positive rates are ignored. Example: rates 5 and 3 with a delta of 0.5 s and
                // a multiplier of 1 charge 4 stamina.
                if (rate > 0f) total += rate;
            }

            total *= deltaTime * CostMultiplier;
            if (total <= 0f) return true;
            if (!player.HaveStamina(total)) return false;
            player.UseStamina(total);
            return true;
        }
    }
}
