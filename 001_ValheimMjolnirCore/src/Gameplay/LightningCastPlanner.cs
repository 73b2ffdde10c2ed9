/*
 * Turns a hammer state into a lightning route, then turns that route into a plan of strikes. A
 * held hammer gets an aimed multi-strike whose count comes from a seeded xorshift draw, raised
 * toward a charged count. Six other listed states get a single shockwave, and any other value is
 * rejected with no strikes. Build takes the route from Resolve along with charge, seed, cast id
 * and settings. It sanitizes every setting as it goes, so identical inputs always produce
 * identical strike counts, delays and ring positions.
 */
using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Selects the single authoritative lightning route for the current hammer state.</summary>
    public static class LightningRoutePolicy
    {
        /// <summary>Maps a non-overlapping hammer state to its only lightning interpretation.</summary>
        public static LightningCastRoute Resolve(ValheimMjolnir.Core.State.MjolnirHammerState state)
        {
            // Held is the only state that maps to the multi-strike route, and any value not listed
            // falls through to Reject.
            switch (state)
            {
                case ValheimMjolnir.Core.State.MjolnirHammerState.Held:
                    return LightningCastRoute.AimedMultiStrike;
                case ValheimMjolnir.Core.State.MjolnirHammerState.Outbound:
                case ValheimMjolnir.Core.State.MjolnirHammerState.Embedded:
                case ValheimMjolnir.Core.State.MjolnirHammerState.Dropped:
                case ValheimMjolnir.Core.State.MjolnirHammerState.Returning:
                case ValheimMjolnir.Core.State.MjolnirHammerState.CrosshairControlled:
                case ValheimMjolnir.Core.State.MjolnirHammerState.Levitating:
                    return LightningCastRoute.HammerShockwave;
                default:
                    return LightningCastRoute.Reject;
            }
        }
    }

    /// <summary>Immutable policy values controlling one lightning cast.</summary>
    public readonly struct LightningCastSettings
    {
        /// <summary>Creates cast policy from preserved configuration values.</summary>
        public LightningCastSettings(int normalMinimum, int normalMaximum, int chargedCount, float spreadRadius, float minimumSpacing, float strikeInterval, float cooldownSeconds)
        {
            NormalMinimum = normalMinimum; NormalMaximum = normalMaximum; ChargedCount = chargedCount; SpreadRadius = spreadRadius; MinimumSpacing = minimumSpacing; StrikeInterval = strikeInterval; CooldownSeconds = cooldownSeconds;
        }

        /// <summary>Lower random strike count for an uncharged throw.</summary>
        public int NormalMinimum { get; }
        /// <summary>Upper random strike count for an uncharged throw.</summary>
        public int NormalMaximum { get; }
        /// <summary>Guaranteed strike count for a fully charged throw.</summary>
        public int ChargedCount { get; }
        /// <summary>Maximum target offset radius from the authoritative anchor.</summary>
        public float SpreadRadius { get; }
        /// <summary>Minimum separation between ordered strike volumes.</summary>
        public float MinimumSpacing { get; }
        /// <summary>Requested delay between consecutive strikes.</summary>
        public float StrikeInterval { get; }
        /// <summary>Cooldown duration in seconds.</summary>
        public float CooldownSeconds { get; }
    }

    /// <summary>Deterministic random combination and spatial spread planning.</summary>
    public static class LightningCastPlanner
    {
        /// <summary>
        /// Upper bound for an aimed cast; StrikeCount clamps all three configured counts to at most
        /// this value.
        /// </summary>
        private const int MaximumStrikes = 5;

        /// <summary>Plans a normal or charged cast from clamped charge and a deterministic seed.</summary>
        public static LightningCastPlan Build(LightningCastRoute route, float normalizedCharge, uint seed, long castId, LightningCastSettings settings)
        {
            // Sanitized before the Reject check, so even an empty rejected plan carries a
            // non-negative cooldown.
            float cooldown = NonNegative(settings.CooldownSeconds);
            if (route == LightningCastRoute.Reject) return new LightningCastPlan(route, Array.Empty<LightningStrikePlan>(), cooldown);
            // A shockwave ignores charge and seed and always plans exactly one strike.
            int count = route == LightningCastRoute.HammerShockwave ? 1 : StrikeCount(normalizedCharge, seed, settings);
            LightningStrikePlan[] strikes = new LightningStrikePlan[count];
            float interval = NonNegative(settings.StrikeInterval);
            // Count is at least one on both paths, so the division is defined. For example, three
            // strikes get a third each.
            float share = 1f / count;
            float radius = NonNegative(settings.SpreadRadius);
            float requestedSpacing = NonNegative(settings.MinimumSpacing);
            // An xorshift state of zero stays zero forever, so a zero seed is replaced by a fixed
            // nonzero constant; StrikeCount does the same.
            uint phaseState = seed == 0 ? 0x9E3779B9 : seed;
            // A seeded rotation in [0, 2π) turns the whole ring, so different seeds orient the
            // spread differently.
            float phase = NextUnit(ref phaseState) * (float)(Math.PI * 2.0);
            for (int i = 0; i < count; i++)
            {
                // The first strike lands on the anchor itself, and the remaining count - 1 strikes
                // take ring slots 0 to count - 2.
                LightningOffset offset = i == 0 || count == 1 ? new LightningOffset(0f, 0f) : RingOffset(i - 1, count - 1, radius, requestedSpacing, phase);
                // Delays grow linearly. With an interval of 0.2 and three strikes they are 0, 0.2
                // and 0.4 seconds, and each id pairs castId with the strike index.
                strikes[i] = new LightningStrikePlan(i, i * interval, offset, share, new LightningStrikeId(castId, i));
            }
            return new LightningCastPlan(route, strikes, cooldown);
        }

        private static int StrikeCount(float normalizedCharge, uint seed, LightningCastSettings settings)
        {
            // The clamps chain so that 1 ≤ min ≤ max ≤ charged ≤ 5. This keeps the modulo divisor
            // below positive and the final count inside that range.
            int normalMinimum = Clamp(settings.NormalMinimum, 1, MaximumStrikes);
            int normalMaximum = Clamp(settings.NormalMaximum, normalMinimum, MaximumStrikes);
            int charged = Clamp(settings.ChargedCount, normalMaximum, MaximumStrikes);
            uint state = seed == 0 ? 0x9E3779B9 : seed;
            // One xorshift step, reduced modulo the span, picks a value from min to max inclusive.
            int random = normalMinimum + (int)(Next(ref state) % (uint)(normalMaximum - normalMinimum + 1));
            float charge = Clamp01(normalizedCharge);
            // Charge lifts the draw toward the charged count, rounded down. With min 1, max 3,
            // charged 5 and a draw of 2, a charge of 0.5 gives 2 + floor(1.5) = 3, a charge of 1
            // gives 5, and a charge of 0 keeps 2.
            return random + (int)Math.Floor(charge * (charged - random));
        }

        private static LightningOffset RingOffset(int index, int ringCount, float radius, float requestedSpacing, float phase)
        {
            // With no spread radius or no ring slots, the strike stays on the anchor.
            if (radius <= 0f || ringCount <= 0) return new LightningOffset(0f, 0f);
            float maximumSpacing = ringCount == 1 ? radius : 2f * radius * (float)Math.Sin(Math.PI / ringCount);
            float actualRadius = Math.Max(Math.Min(requestedSpacing, Math.Min(radius, maximumSpacing)), radius);
            // Slots are evenly spaced from the seeded phase; for example, four ring slots sit a
            // quarter turn apart.
            float angle = phase + index * (float)(Math.PI * 2.0 / ringCount);
            return new LightningOffset((float)Math.Cos(angle) * actualRadius, (float)Math.Sin(angle) * actualRadius);
        }

        private static uint Next(ref uint state)
        {
            // This is xorshift32 with shifts 13, 17 and 5, advancing the caller's state in place.
            unchecked { state ^= state << 13; state ^= state >> 17; state ^= state << 5; }
            return state;
        }

        private static float NextUnit(ref uint state)
        {
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that a float
            // holds exactly.
            return (Next(ref state) & 0xFFFFFFu) / 16777216f;
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            return Math.Min(maximum, Math.Max(minimum, value));
        }

        private static float Clamp01(float value)
        {
            // NaN and infinities count as no charge.
            return IsFinite(value) ? Math.Min(1f, Math.Max(0f, value)) : 0f;
        }

        private static float NonNegative(float value)
        {
            // Negative and non-finite settings become zero instead of throwing.
            return IsFinite(value) ? Math.Max(0f, value) : 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
