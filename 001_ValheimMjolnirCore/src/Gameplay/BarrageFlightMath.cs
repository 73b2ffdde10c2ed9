using System;

namespace ValheimMjolnir.Core.Gameplay
{
    // --- Barrage flight geometry ---------------------------------------------------------
    //
    // These value types and static helpers give the recall/strike Bezier approach real 3D shape.
    // They are plain C# (no UnityEngine) so the math — offsets, clamping, chase selection,
    // secondary scoring — is unit-testable without the Unity engine.
    //
    // Shapes are deterministic from the computed geometry — never randomized per tick, never
    // seeded by frame time.
    //

    /// <summary>Approach motion style selected for a barrage approach segment.</summary>
    public enum BarrageApproachStyle
    {
        /// <summary>
        /// Members 0 to 3 are the rotation SelectStyle cycles through. AggressiveReturn and
        /// FinisherWindUp are only chosen by its early returns.
        /// </summary>
        SweepingCurve,
        SideArc,
        HighLoop,
        Corkscrew,
        AggressiveReturn,
        FinisherWindUp,
    }

    /// <summary>Readonly cubic-Bezier approach with an optional twist axis for the Corkscrew.
    /// Allocation-free to construct and evaluate.</summary>
    public readonly struct BarrageApproach
    {
        private readonly FlightVector p0;
        private readonly FlightVector p1;
        private readonly FlightVector p2;
        private readonly FlightVector p3;
        private readonly FlightVector twistRight;
        private readonly FlightVector twistUp;
        private readonly float twistTurns;
        private readonly float twistRadius;

        /// <summary>
        /// Builds a twist frame perpendicular to the start-to-end chord. Evaluate spins around it
        /// when both twist values are non-zero.
        /// </summary>
        public BarrageApproach(in FlightVector start, in FlightVector firstControl, in FlightVector secondControl, in FlightVector end,
            float turns, float radius)
        {
            p0 = start;
            p1 = firstControl;
            p2 = secondControl;
            p3 = end;
            // A non-finite turn count, or a radius that is non-finite or not positive, stores 0.
            // Either one turns the twist off in Evaluate.
            twistTurns = Finite(turns) ? turns : 0f;
            twistRadius = Finite(radius) && radius > 0f ? radius : 0f;
            var forward = (end - start).Normalized;
            // Coincident endpoints give no chord direction, so a fixed forward axis stands in to
            // keep the frame defined.
            if (forward.SqrMagnitude < 0.000001f)
                forward = FlightVector.Forward;
            // Crossing with Up fails when the chord is near vertical (|dot| > 0.9), so Forward is
            // the reference there instead.
            var reference = Math.Abs(FlightVector.Dot(forward, FlightVector.Up)) > 0.9f
                ? FlightVector.Forward
                : FlightVector.Up;
            twistRight = FlightVector.Cross(forward, reference).Normalized;
            // Both twist axes are unit length and perpendicular to the chord. The twist offset
            // therefore never moves the point along the chord.
            twistUp = FlightVector.Cross(forward, twistRight).Normalized;
        }

        public FlightVector Start => p0;
        public FlightVector End => p3;

        /// <summary>Evaluate at t in [0,1].</summary>
        public FlightVector Evaluate(float t)
        {
            // A NaN or infinite t maps to 0 and yields the start point.
            var u = Clamp01(t);
            var inverse = 1f - u;
            // Cubic Bernstein weights, which always sum to 1. At u = 0.5 they are 0.125, 0.375,
            // 0.375, 0.125.
            var w0 = inverse * inverse * inverse;
            var w1 = 3f * inverse * inverse * u;
            var w2 = 3f * inverse * u * u;
            var w3 = u * u * u;
            var point = p0 * w0 + p1 * w1 + p2 * w2 + p3 * w3;
            if (twistRadius <= 0f || twistTurns == 0f)
                return point;
            // sin(pi·u) is 0 at both ends, so the twist never displaces Start or End. It is widest
            // at u = 0.5.
            float envelope = (float)Math.Sin(Math.PI * u);
            // The curve makes twistTurns full revolutions. For example, 1.15 turns sweeps about
            // 414 degrees.
            float theta = twistTurns * 2f * (float)Math.PI * u;
            float radius = twistRadius * envelope;
            return point + twistRight * ((float)Math.Cos(theta) * radius) + twistUp * ((float)Math.Sin(theta) * radius);
        }

        /// <summary>Chord-sum length estimate (allocation-free, finite).</summary>
        public float ApproximateLength(int samples = 10)
        {
            // At least two chords are used. samples = 10 evaluates 11 points. The sum of chords
            // never exceeds the true arc length.
            int count = Math.Max(2, samples);
            float length = 0f;
            var previous = Evaluate(0f);
            for (int i = 1; i <= count; i++)
            {
                var current = Evaluate(i / (float)count);
                length += (current - previous).Magnitude;
                previous = current;
            }
            return length;
        }

        private static float Clamp01(float value) => !Finite(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>Pure, Unity-free barrage geometry and selection math.</summary>
    public static class BarrageFlightMath
    {
        /// <summary>Approach shape cap: the curve is built from geometry clamped to this.</summary>
        public const float MaximumShapedChord = 20f;
        /// <summary>How far past the target the curve projects for a pass-through.</summary>
        public const float SecondaryPassThrough = 3.2f;
        /// <summary>Secondaries nearer than this are excluded.</summary>
        public const float MinimumSecondaryDistance = 1.5f;

        /// <summary>Style safety ladder: the final strike always keeps attack-available motion,
        /// a detour after a detour must return by the aggressive style, and no style repeats
        /// consecutively (deterministically preserving the sample's coverage order).</summary>
        public static BarrageApproachStyle SelectStyle(int strikesCompleted, int strikeCount, bool afterDetour,
            BarrageApproachStyle previous, float sample)
        {
            // The final strike (and any count past it) takes the finisher, even right after a
            // detour. A strikeCount of zero or less skips this rule.
            if (strikeCount > 0 && strikesCompleted >= strikeCount - 1)
                return BarrageApproachStyle.FinisherWindUp;
            if (afterDetour)
                return BarrageApproachStyle.AggressiveReturn;
            // Deterministic rotation over the non-terminal, non-return styles, indexed by the
            // sample so tests can assert full coverage across samples.
            var rotation = new[]
            {
                BarrageApproachStyle.SweepingCurve,
                BarrageApproachStyle.SideArc,
                BarrageApproachStyle.HighLoop,
                BarrageApproachStyle.Corkscrew,
            };
            // Sample 0.6 gives index 2 (HighLoop). Sample 1.0 gives 4, which is clamped to 3
            // (Corkscrew). A NaN sample gives 0.
            int index = (int)(Clamp01(sample) * rotation.Length);
            if (index >= rotation.Length)
                index = rotation.Length - 1;
            // A single forward step is enough, since only one previous style is excluded. A
            // previous style outside the rotation never matches.
            if (rotation[index] == previous)
                index = (index + 1) % rotation.Length;
            return rotation[index];
        }

        /// <summary>An optional mid-flight secondary pass-through fires at the configured
        /// chance, never on the final alighting strike (the finisher owns that beat) and only
        /// with a roll sample below the chance. Finite inputs only.</summary>
        public static bool ShouldDetour(int strikesCompleted, int strikeCount, float chance, float sample)
            => strikesCompleted < strikeCount - 1 && Finite(chance) && Finite(sample)
                && Clamp01(sample) < Clamp01(chance);

        /// <summary>Score a candidate secondary target: must be alive/valid upstream; prefers
        /// targets within a forward cone of the current heading, prefers closer targets, and
        /// recently used targets lose ties (not a hard ban). Higher score = better.</summary>
        public static float SecondaryScore(in FlightVector hammer, in FlightVector heading,
            in FlightVector candidate, float maximumRadius, bool recentlyUsed)
        {
            // NegativeInfinity marks a candidate as excluded rather than low ranked.
            if (!Finite(maximumRadius) || maximumRadius <= 0f)
                return float.NegativeInfinity;
            var toCandidate = candidate - hammer;
            var distance = toCandidate.Magnitude;
            if (!Finite(distance) || distance > maximumRadius || distance < MinimumSecondaryDistance)
                return float.NegativeInfinity;
            var direction = toCandidate.Normalized;
            var forward = heading.Normalized;
            // A zero heading gives a neutral alignment of 0 instead of dividing by a zero length.
            float alignment = forward.SqrMagnitude < 0.000001f ? 0f : FlightVector.Dot(forward, direction);
            // Candidates more than about 110 degrees off the heading are rejected.
            if (alignment < -0.35f)
                return float.NegativeInfinity;
            float alignmentBonus = (alignment + 1f) * 0.5f; // 0..1
            float distanceBonus = 1f - (distance / maximumRadius); // closer is better, all in radius
            float recentPenalty = recentlyUsed ? 4f : 0f;        // ties lose, rarely excluded
            // Admitted non-recent scores fall in about [0.57, 2.75] and recent ones in about
            // [-3.43, -1.25]. So a recent candidate only wins when no other candidate qualifies.
            return alignmentBonus * 1.75f + distanceBonus - recentPenalty;
        }

        /// <summary>Build an approach curve between two world points with a style-specific
        /// offset. The control offset magnitude is clamped to <see cref="MaximumShapedChord"/>
        /// so a far pickup or strike can never bow the curve outside attack range; degenerate
        /// (zero/invalid) spans collapse to a straight segment. Deterministic: the chase seed
        /// and sample are supplied by the caller, never generated here.</summary>
        public static BarrageApproach BuildApproach(BarrageApproachStyle style, in FlightVector from,
            in FlightVector to, float lateralSign, float sample)
        {
            var span = to - from;
            var distance = span.Magnitude;
            // Spans under 0.05 units, or non-finite spans, get control points at the endpoints and
            // no twist.
            if (!Finite(distance) || distance < 0.05f)
                return new BarrageApproach(from, from, to, to, 0f, 0f);
            var direction = span / distance;
            // Lateral axis: horizontal projection of the heading (vertical bow for loop-style
            // shapes is handled by the high/corkscrew styles).
            var lateral = FlightVector.Cross(FlightVector.Up, direction).Normalized;
            // A vertical heading makes the Up cross product zero. The Forward cross product gives
            // the lateral axis instead.
            if (lateral.SqrMagnitude < 0.000001f)
                lateral = FlightVector.Cross(FlightVector.Forward, direction).Normalized;
            // Zero and NaN signs both resolve to +1.
            float side = lateralSign < 0f ? -1f : 1f; // 1 = orbit-positive, -1 = orbit-negative
            float variation = Clamp01(sample);
            // Every control offset is bounded by 20 units regardless of how far apart the
            // targets are, so a far pickup or strike never bows the route far outside attack
            // range.
            float shape = Math.Min(distance, MaximumShapedChord);
            float twistTurns = 0f;
            float twistRadius = 0f;
            FlightVector c1;
            FlightVector c2;
            switch (style)
            {
                case BarrageApproachStyle.SideArc:
                    c1 = from + lateral * (side * shape * (0.75f + variation * 0.35f)) + FlightVector.Up * (shape * 0.1f);
                    c2 = to + lateral * (side * shape * 0.4f) - direction * (shape * 0.15f);
                    break;
                case BarrageApproachStyle.HighLoop:
                    c1 = from + FlightVector.Up * (shape * (0.8f + variation * 0.45f)) + direction * (shape * 0.2f);
                    c2 = to + FlightVector.Up * (shape * (0.55f + variation * 0.25f)) - direction * (shape * 0.2f);
                    break;
                case BarrageApproachStyle.Corkscrew:
                    c1 = from + direction * (shape * 0.35f) + FlightVector.Up * (shape * 0.14f);
                    c2 = to - direction * (shape * 0.3f) + FlightVector.Up * (shape * 0.1f);
                    // Twist runs from 1.15 turns at sample 0 to 2.0 turns at sample 1.
                    twistTurns = 1.15f + variation * 0.85f;
                    // A 20-unit shape gives a radius of 3.2. A 5-unit shape gives 0.8, which is
                    // raised to 1.1.
                    twistRadius = Clamp(shape * 0.16f, 1.1f, 4.5f);
                    break;
                case BarrageApproachStyle.AggressiveReturn:
                    c1 = from + lateral * (side * shape * (0.35f + variation * 0.2f)) + FlightVector.Up * (shape * 0.22f);
                    c2 = to - direction * (shape * 0.18f);
                    break;
                case BarrageApproachStyle.FinisherWindUp:
                    c1 = from + FlightVector.Up * (shape * (1.0f + variation * 0.35f));
                    c2 = to + FlightVector.Up * (shape * (0.6f + variation * 0.2f)) + lateral * (side * shape * 0.15f);
                    break;
                // Any style value not listed above also takes this shape.
                default: // SweepingCurve
                    c1 = from + direction * (shape * 0.25f) + lateral * (side * shape * (0.5f + variation * 0.3f))
                        + FlightVector.Up * (shape * 0.15f);
                    c2 = to - direction * (shape * 0.3f) + lateral * (side * shape * 0.32f) + FlightVector.Up * (shape * 0.12f);
                    break;
            }
            return new BarrageApproach(from, c1, c2, to, twistTurns, twistRadius);
        }

        /// <summary>Build the detour pass-through curve: arrives at the secondary and continues
        /// past it along the approach direction for <see cref="SecondaryPassThrough"/> units.
        /// Pure geometry; the caller owns target validity and persistence.</summary>
        public static BarrageApproach BuildSecondaryPass(in FlightVector from, in FlightVector secondary,
            in FlightVector heading, float lateralSign, float sample)
        {
            var span = secondary - from;
            var distance = span.Magnitude;
            // At 0.05 units or closer, the heading supplies the direction. The shape offsets then
            // shrink toward zero with the distance.
            var direction = distance > 0.05f ? span / distance : heading.Normalized;
            if (direction.SqrMagnitude < 0.000001f)
                direction = FlightVector.Forward;
            var lateral = FlightVector.Cross(FlightVector.Up, direction).Normalized;
            if (lateral.SqrMagnitude < 0.000001f)
                lateral = FlightVector.Cross(FlightVector.Forward, direction).Normalized;
            float side = lateralSign < 0f ? -1f : 1f;
            float shape = Math.Min(distance, MaximumShapedChord);
            float variation = Clamp01(sample);
            // The end point sits 3.2 units past the secondary, along the approach direction.
            var through = secondary + direction * SecondaryPassThrough;
            var c1 = from + direction * (shape * 0.3f)
                + lateral * (side * shape * (0.3f + variation * 0.2f)) + FlightVector.Up * (shape * 0.18f);
            // No twist is applied, so the pass keeps its single bow.
            return new BarrageApproach(from, c1, secondary, through, 0f, 0f);
        }

        /// <summary>Advance the chase parameter along an approach curve until a point lies
        /// beyond <paramref name="lookahead"/> from the hammer or the curve completes. Returns
        /// the new parameter and writes the chase point. The caller still owns arm/remaining-distance
        /// completion independent of the chase parameter.</summary>
        public static float AdvanceAlongApproach(in BarrageApproach approach, in FlightVector hammer,
            float current, float lookahead, out FlightVector chasePoint)
        {
            const int maxSteps = 40;
            float value = Clamp01(current);
            // Lookahead is floored at 0.1 units. NaN and infinite values use the floor.
            float lead = Finite(lookahead) && lookahead > 0.1f ? lookahead : 0.1f;
            chasePoint = approach.Evaluate(value);
            // 40 steps of 0.025 cover the whole curve, so one call can reach t = 1. The parameter
            // only moves forward.
            for (int i = 0; i < maxSteps && value < 1f; i++)
            {
                if ((chasePoint - hammer).Magnitude >= lead)
                    break;
                // The step is fixed in parameter, not in distance, so the spatial step grows with
                // curve length.
                value = Clamp01(value + 0.025f);
                chasePoint = approach.Evaluate(value);
            }
            return value;
        }

        private static float Clamp01(float value) => Clamp(value, 0f, 1f);
        private static float Clamp(float value, float minimum, float maximum)
            => !Finite(value) ? minimum : value < minimum ? minimum : value > maximum ? maximum : value;
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
