using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Deed weights, gain resistance and floor for the persistent worthiness ledger. Non-finite
    /// inputs become zero; resistance is clamped to 0..1 and the floor to 0..100.
    /// </summary>
    public readonly struct WorthinessLedgerSettings
    {
        /// <summary>
        /// Weight signs are not checked: a positive weight is a resisted gain and a negative one a
        /// flat loss, whatever the deed's name.
        /// </summary>
        public WorthinessLedgerSettings(
            float sparedFleeingFoe,
            float struckFleeingFoe,
            float defeatedStrongerFoe,
            float struckHelplessCreature,
            float punchedDown,
            float heldTheLine,
            float shieldedAnother,
            float diedInHubris,
            float diedFighting,
            float felledAGuardian,
            float highWorthinessResistance,
            float floor)
        {
            SparedFleeingFoe = Finite(sparedFleeingFoe);
            StruckFleeingFoe = Finite(struckFleeingFoe);
            DefeatedStrongerFoe = Finite(defeatedStrongerFoe);
            StruckHelplessCreature = Finite(struckHelplessCreature);
            PunchedDown = Finite(punchedDown);
            HeldTheLine = Finite(heldTheLine);
            ShieldedAnother = Finite(shieldedAnother);
            DiedInHubris = Finite(diedInHubris);
            DiedFighting = Finite(diedFighting);
            FelledAGuardian = Finite(felledAGuardian);
            HighWorthinessResistance = Math.Min(1f, Math.Max(0f, Finite(highWorthinessResistance)));
            Floor = Math.Min(100f, Math.Max(0f, Finite(floor)));
        }

        /// <summary>The default deed weights.</summary>
        public static WorthinessLedgerSettings Default
        {
            get
            {
                return new WorthinessLedgerSettings(
                    sparedFleeingFoe: DefaultSparedFleeingFoe,
                    struckFleeingFoe: DefaultStruckFleeingFoe,
                    defeatedStrongerFoe: DefaultDefeatedStrongerFoe,
                    struckHelplessCreature: DefaultStruckHelplessCreature,
                    punchedDown: DefaultPunchedDown,
                    heldTheLine: DefaultHeldTheLine,
                    shieldedAnother: DefaultShieldedAnother,
                    diedInHubris: DefaultDiedInHubris,
                    diedFighting: DefaultDiedFighting,
                    felledAGuardian: DefaultFelledAGuardian,
                    highWorthinessResistance: DefaultHighWorthinessResistance,
                    floor: DefaultFloor);
            }
        }

        /// <summary>Starting worthiness for a new character.</summary>
        public const float DefaultStartingWorthiness = 12f;

        /// <summary>Weight of sparing a fleeing foe. A small positive deed.</summary>
        public const float DefaultSparedFleeingFoe = 0.25f;

        /// <summary>Weight of striking the back of a fleeing foe.</summary>
        public const float DefaultStruckFleeingFoe = -0.3f;

        /// <summary>Weight of defeating something physically stronger than the wielder.</summary>
        public const float DefaultDefeatedStrongerFoe = 1.5f;

        /// <summary>Weight of striking something that could not dodge, riposte, or retreat.</summary>
        public const float DefaultStruckHelplessCreature = -2.5f;

        /// <summary>Weight of an ordinary attack on something weaker or on an even footing. Small,
        /// because it is most of what the hammer does.</summary>
        public const float DefaultPunchedDown = -0.05f;

        /// <summary>Weight of holding the line.</summary>
        public const float DefaultHeldTheLine = 1f;

        /// <summary>Weight of shielding another.</summary>
        public const float DefaultShieldedAnother = 3f;

        /// <summary>Weight of being struck down while attacking.</summary>
        public const float DefaultDiedInHubris = -6f;

        /// <summary>Weight of being struck down while defending something worth it. Small: falling
        /// in a real fight is not shameful.</summary>
        public const float DefaultDiedFighting = -0.75f;

        /// <summary>Weight of felling a protector. The largest positive weight.</summary>
        public const float DefaultFelledAGuardian = 10f;

        /// <summary>How strongly gains are resisted at the top of the scale. 0 removes the
        /// resistance; 1 stops gaining at the top.</summary>
        public const float DefaultHighWorthinessResistance = 0.3f;

        /// <summary>Lowest level the ledger can fall to.</summary>
        public const float DefaultFloor = 0f;

        /// <summary>Configured weight for a deed; zero for an unknown deed.</summary>
        public float WeightFor(WorthinessDeed deed)
        {
            // Deeds outside the enum's named values fall to default and weigh 0, so applying them
            // only clamps the level.
            switch (deed)
            {
                case WorthinessDeed.SparedFleeingFoe:
                    return SparedFleeingFoe;
                case WorthinessDeed.StruckFleeingFoe:
                    return StruckFleeingFoe;
                case WorthinessDeed.DefeatedStrongerFoe:
                    return DefeatedStrongerFoe;
                case WorthinessDeed.StruckHelplessCreature:
                    return StruckHelplessCreature;
                case WorthinessDeed.PunchedDown:
                    return PunchedDown;
                case WorthinessDeed.HeldTheLine:
                    return HeldTheLine;
                case WorthinessDeed.ShieldedAnother:
                    return ShieldedAnother;
                case WorthinessDeed.DiedInHubris:
                    return DiedInHubris;
                case WorthinessDeed.DiedFighting:
                    return DiedFighting;
                case WorthinessDeed.FelledAGuardian:
                    return FelledAGuardian;
                default:
                    return 0f;
            }
        }

        public float SparedFleeingFoe { get; }
        public float StruckFleeingFoe { get; }
        public float DefeatedStrongerFoe { get; }
        public float StruckHelplessCreature { get; }
        public float PunchedDown { get; }
        public float HeldTheLine { get; }
        public float ShieldedAnother { get; }
        public float DiedInHubris { get; }
        public float DiedFighting { get; }
        public float FelledAGuardian { get; }
        public float HighWorthinessResistance { get; }
        public float Floor { get; }

        private static float Finite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }
    }

    /// <summary>
    /// The persistent worthiness ledger: a level between the floor and 100, moved by what the
    /// player actually did. Gains ease off as the level climbs; losses are applied flat. Story
    /// tiers are read back from this level by WorthinessTierPolicy.
    /// </summary>
    public static class WorthinessLedger
    {
        /// <summary>
        /// Apply one deed and return the new level. Positive weights are multiplied by
        /// GainEffectiveness at the current level; losses are applied unscaled. A zero weight
        /// changes nothing.
        /// </summary>
        public static float Apply(float current, WorthinessDeed deed, in WorthinessLedgerSettings settings)
        {
            float ignored;
            return Apply(current, deed, in settings, out ignored);
        }

        /// <summary>
        /// Apply one deed and report the change actually applied after clamping.
        /// </summary>
        public static float Apply(
            float current,
            WorthinessDeed deed,
            in WorthinessLedgerSettings settings,
            out float appliedDelta)
        {
            // The current level is clamped before the deed, so appliedDelta is measured from the
            // clamped level, not the raw input. Current 120 with a zero weight reports 0 and
            // returns 100.
            float level = Clamp(current, settings);
            // Example with default settings: at 50, DefeatedStrongerFoe gains 1.5 * 0.65 = 0.975.
            // At 3, DiedInHubris ends at the floor 0 and reports -3.
            float next = Clamp(level + Scale(level, settings.WeightFor(deed), settings), settings);
            appliedDelta = next - level;
            return next;
        }

        /// <summary>
        /// The starting level, clamped between the floor and 100.
        /// </summary>
        public static float Seed(float startingWorthiness, in WorthinessLedgerSettings settings)
        {
            return Clamp(startingWorthiness, settings);
        }

        /// <summary>
        /// Sign of the deed's configured weight: 1 for a gain, -1 for a loss, 0 for none.
        /// </summary>
        public static int DirectionOf(WorthinessDeed deed, in WorthinessLedgerSettings settings)
        {
            // The sign follows the configured weight, so reconfiguring a weight can flip a deed's
            // direction.
            return Math.Sign(settings.WeightFor(deed));
        }

        /// <summary>
        /// Multiplier on gains at this level: 1 at zero worthiness, falling linearly to
        /// HighWorthinessResistance at 100.
        /// </summary>
        public static float GainEffectiveness(float level, in WorthinessLedgerSettings settings)
        {
            // The setting is the multiplier left at 100. The default 0.3 gives 0.65 at level 50
            // and 0.3 at 100; a setting of 1 leaves gains unscaled, and 0 stops them at 100. The
            // fraction is of 0..100, not of the span above the floor, so with floor 40 gains start
            // at 0.72.
            float fraction = Clamp01(Clamp(level, settings) / 100f);
            return 1f + (settings.HighWorthinessResistance - 1f) * fraction;
        }

        /// <summary>
        /// Gains are scaled by GainEffectiveness; losses stay flat.
        /// </summary>
        private static float Scale(float level, float weight, in WorthinessLedgerSettings settings)
        {
            // A zero weight takes the flat branch and adds nothing.
            return weight > 0f ? weight * GainEffectiveness(level, settings) : weight;
        }

        private static float Clamp(float value, in WorthinessLedgerSettings settings)
        {
            // NaN becomes the floor, and infinities clamp to the floor or 100.
            return float.IsNaN(value) ? settings.Floor : Math.Min(100f, Math.Max(settings.Floor, value));
        }

        private static float Clamp01(float value)
        {
            // NaN is mapped to 0 here because Math.Min and Math.Max pass NaN through.
            return float.IsNaN(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
        }
    }

}
