namespace ValheimMjolnir.Core.Gameplay
{
    using System;

    /// <summary>
    /// The result of taking one incoming hit of lightning.
    /// </summary>
    public readonly struct AbsorptionResult
    {
        public AbsorptionResult(float damageTaken, float chargeGained, float chargeAfter)
        {
            DamageTaken = damageTaken;
            ChargeGained = chargeGained;
            ChargeAfter = chargeAfter;
        }

        /// <summary>
        /// What actually reaches the warrior after resistance.
        /// </summary>
        public float DamageTaken { get; }

        /// <summary>
        /// What the holder gained, which is less than what was taken when the cap
        /// intervened.
        /// </summary>
        public float ChargeGained { get; }

        public float ChargeAfter { get; }
    }

    /// <summary>
    /// The alchemy that makes the calling a defensive art as well as an offensive
    /// one.
    ///
    /// Pure arithmetic with no engine dependency. The values here decide whether a
    /// lightning stance makes the warrior stronger or quietly weaker.
    ///
    /// Two rules carry all the weight:
    ///
    /// Incoming lightning is reduced by the stance's resistance, and a share of it
    /// is converted into charge, up to the charge cap.
    ///
    /// Lightning the warrior generated himself is charge already and is never
    /// converted back into itself, so casting cannot be turned into a refund.
    /// </summary>
    public static class LightningAbsorption
    {
        /// <summary>
        /// Resistance is capped below total immunity, so a lightning stance is
        /// never a free pass against lightning.
        /// </summary>
        public const float MaximumResistance = 0.85f;

        /// <summary>
        /// Applies one hit of lightning.
        /// </summary>
        public static AbsorptionResult Absorb(float incomingDamage, LightningSource source, float resistance,
            float absorptionRatio, float currentCharge, float chargeCap)
        {
            float incoming = FiniteNonNegative(incomingDamage);
            // NaN resistance counts as 0, and anything above 0.85 is held there, so at least 15%
            // always gets through.
            float damageTaken = incoming * (1f - Clamp(resistance, 0f, MaximumResistance));

            float charge = FiniteNonNegative(currentCharge);
            float cap = FiniteNonNegative(chargeCap);

            if (source == LightningSource.SelfGenerated)
            {
                // Self-generated hits still deal damage but add nothing. The charge is only held
                // to the cap.
                return new AbsorptionResult(damageTaken, 0f, Math.Min(charge, cap));
            }

            // Charge comes from the raw incoming amount, before resistance. Worked: 100 incoming,
            // resistance 0.5, ratio 0.3, charge 40 and cap 60 give 50 taken, 30 absorbed, charge
            // 60 and 20 gained.
            float absorbed = incoming * Clamp01(absorptionRatio);
            float updated = Math.Min(cap, charge + absorbed);
            // Charge already above the cap is pulled down to it here, and ChargeGained then comes
            // out negative.
            return new AbsorptionResult(damageTaken, updated - charge, updated);
        }

        /// <summary>
        /// Ticks per second for a given tick interval, or zero when the interval
        /// is not positive.
        /// </summary>
        public static float BaseChargeRate(float intervalSeconds)
        {
            float seconds = FiniteNonNegative(intervalSeconds);
            // For example, 0.25 s gives 4 per second, and a NaN or negative interval gives 0.
            return seconds > 0f ? 1f / seconds : 0f;
        }

        /// <summary>
        /// Decayed charge, never going below the supplied floor. Charge already at
        /// or below the floor is left as it is.
        /// </summary>
        public static float Decay(float currentCharge, float decayPerSecond, float deltaTime, float bankedFloor)
        {
            float charge = FiniteNonNegative(currentCharge);
            float floor = FiniteNonNegative(bankedFloor);

            // Charge at or below the floor is not raised to it.
            if (charge <= floor) return charge;

            float decayed = charge - FiniteNonNegative(decayPerSecond) * FiniteNonNegative(deltaTime);
            // Worked: 10 charge, 2 per second and 0.5 s give 9. With a floor of 9.5 it stops at
            // 9.5.
            return decayed < floor ? floor : decayed;
        }

        /// <summary>
        /// The charge as a 0..1 fraction of this channel's cap.
        /// </summary>
        public static float Normalized(float currentCharge, float chargeCap)
        {
            float cap = FiniteNonNegative(chargeCap);
            // A zero or NaN cap gives 0 rather than dividing by zero.
            return cap > 0f ? Clamp01(FiniteNonNegative(currentCharge) / cap) : 0f;
        }

        static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        static float FiniteNonNegative(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Max(0f, value);
        }

        static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        static float Clamp(float value, float minimum, float maximum)
        {
            return IsNotFinite(value) ? minimum : Math.Min(maximum, Math.Max(minimum, value));
        }
    }
}
