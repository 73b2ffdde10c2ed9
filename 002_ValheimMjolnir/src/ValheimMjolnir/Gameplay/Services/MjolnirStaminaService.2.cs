using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Gameplay.Services
{
    // The Mjolnir's metabolism: the single door every stamina cost crosses, and the drain
    // ledger that lets several concurrent abilities bill the same frame as one deduction.
    //
    // Costs are only ever paid by the player passed in. Mjolnir Rising scales every cost
    // through MjolnirEmpowermentService.StaminaCost, read at every Pay/TryPay/CanPay and at
    // each drain tick.
    internal sealed class MjolnirStaminaService
    {
        private readonly MjolnirConfig config;
        internal MjolnirStaminaService(MjolnirConfig config)
        {
            this.config = config;
        }

        // Rising's stamina cost multiplier. 1.0 while Rising is absent.
        internal MjolnirEmpowermentService Empowerment { get; set; }
        private float CostMultiplier => Empowerment?.StaminaCost ?? 1f;

        // Held drains keyed by the caller's source id, in stamina per second.
        private readonly Dictionary<string, float> drains = new Dictionary<string, float>();

        internal int ActiveDrainCount => drains.Count;

        // Scaled cost. Free when NoStaminaCost is on.
        internal bool CanPay(Player player, float amount) =>
            config.NoStaminaCost.Value || (player != null && player && player.HaveStamina(amount * CostMultiplier));

        internal bool TryPay(Player player, float amount)
        {
            if (!CanPay(player, amount)) return false;
            Pay(player, amount);
            return true;
        }

        // Fire-and-forget deduction at scaled cost; amounts at or below zero are no-ops.
        internal void Pay(Player player, float amount)
        {
            // Pay never checks HaveStamina; TryPay is the checked path.
            if (config.NoStaminaCost.Value || player == null || !player || amount <= 0f) return;
            player.UseStamina(amount * CostMultiplier);
        }

        internal void BeginDrain(string sourceId, float amountPerSecond)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            // A repeated sourceId replaces its rate rather than adding to it.
            drains[sourceId] = amountPerSecond;
        }

        internal void StopDrain(string sourceId)
        {
            if (!string.IsNullOrEmpty(sourceId)) drains.Remove(sourceId);
        }

        internal bool HasDrain(string sourceId) => !string.IsNullOrEmpty(sourceId) && drains.ContainsKey(sourceId);

        internal void StopAllDrains() => drains.Clear();

        // Sums every active drain and deducts it in one call so two concurrent abilities bill
        // the same frame as one would. Returns false on exhaustion or without a player.
        internal bool TickDrains(Player player, float deltaTime)
        {
            // With no drains or no elapsed time this reports success even without a player.
            if (drains.Count == 0 || deltaTime <= 0f) return true;
            if (config.NoStaminaCost.Value) return true;
            if (player == null || !player) return false;

            float total = 0f;
            foreach (var drain in drains.Values)
            {
                // Only positive entries count.
                if (drain > 0f) total += drain;
            }

            // Rates of 10 and 5 per second over 0.02 s at multiplier 1.5 deduct 0.45.
            total *= deltaTime * CostMultiplier;
            if (total <= 0f) return true;
            // On a shortfall nothing is deducted and the drains stay registered; the caller must
            // stop them.
            if (!player.HaveStamina(total)) return false;
            player.UseStamina(total);
            return true;
        }
    }
}
