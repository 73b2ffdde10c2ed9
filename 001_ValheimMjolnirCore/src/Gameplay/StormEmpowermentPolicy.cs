using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Immutable execution-time multipliers.
    /// </summary>
    public readonly struct EmpowermentMultipliers
    {
        public EmpowermentMultipliers(
            float damage, float staminaCost, float cooldown, float incomingDamage)
        {
            Damage = damage;
            StaminaCost = staminaCost;
            Cooldown = cooldown;
            IncomingDamage = incomingDamage;
        }

        public float Damage { get; }
        public float StaminaCost { get; }
        public float Cooldown { get; }
        public float IncomingDamage { get; }

        /// <summary>
        /// Identity multipliers, returned whenever empowerment is off.
        /// </summary>
        public static EmpowermentMultipliers None { get; }
            = new EmpowermentMultipliers(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Damage/cost/cooldown/incoming-damage multipliers apply only while the
    /// feature is enabled and a God of Thunder mode or an overhead storm is
    /// active; each stays within its cap.
    /// </summary>
    public static class StormEmpowermentPolicy
    {
        public const float MaximumDamage = 4f;

        /// <summary>
        /// Macro pacing must remain a pacing effect; a sparse authored resource
        /// or recall-wrath discount must not become perpetual free heavy hitting.
        /// </summary>
        public const float MinimumStaminaCost = 0.1f;
        public const float MinimumCooldown = 0.1f;
        public const float MinimumIncomingDamage = 0.25f;

        public static bool IsActive(bool enabled, bool godOfThunderActive, bool stormOverhead)
            => enabled && (godOfThunderActive || stormOverhead);

        public static EmpowermentMultipliers Resolve(
            bool active, float damage, float staminaCost,
            float cooldown, float incomingDamage)
        {
            // Inactive empowerment ignores the passed values entirely.
            if (!active)
            {
                return EmpowermentMultipliers.None;
            }

            // Damage stays in [1, 4], so empowerment never weakens hits. Costs, cooldown and
            // incoming damage stay at or below 1, so they never worsen. Non-finite inputs take the
            // lower bound: damage NaN gives 1, while stamina NaN gives the full 0.1 discount.
            return new EmpowermentMultipliers(
                Clamp(damage, 1f, MaximumDamage),
                Clamp(staminaCost, MinimumStaminaCost, 1f),
                Clamp(cooldown, MinimumCooldown, 1f),
                Clamp(incomingDamage, MinimumIncomingDamage, 1f));
        }

        private static float Clamp(float value, float minimum, float maximum)
            => float.IsNaN(value) || float.IsInfinity(value)
                ? minimum
                : Math.Min(maximum, Math.Max(minimum, value));
    }
}
