namespace ValheimMjolnir.Core.Gameplay
{
    using System;

    /// <summary>
    /// Stateless planning for one combo against a large target. Every random choice arrives as a
    /// sample in 0..1, so the same samples always give the same plan. Values run through Clamp that
    /// are NaN or infinite become that clamp's minimum.
    /// </summary>
    public static class LargeComboChoreography
    {
        public const float MinimumAnchorSeparation = 0.55f;
        public const float MinimumBodySize = 2.5f;
        public const float MaximumBodySize = 20f;
        public const float MinimumReach = 6f;
        public const float MaximumReach = 42f;
        public const float MinimumOvershoot = 3.5f;
        public const float MaximumOvershoot = 18f;
        public const float JourneyBandLow = 0.74f;
        public const float JourneyBandHigh = 1.16f;
        public const float QuickBandLow = 0.32f;
        public const float QuickBandHigh = 0.47f;
        public const float MinimumTravelSeconds = 0.15f;
        public const float MaximumTravelSeconds = 2.9f;

        /// <summary>
        /// A sample indexes into this order and SelectAnchor then rotates through it, so reordering
        /// it changes which anchor a given sample picks.
        /// </summary>
        static readonly LargeComboAnchor[] AnchorOrder =
        {
            LargeComboAnchor.ChestFront, LargeComboAnchor.FlankRight, LargeComboAnchor.Head, LargeComboAnchor.HipRear,
            LargeComboAnchor.ShoulderLeft, LargeComboAnchor.ChestRear, LargeComboAnchor.LowLegs,
            LargeComboAnchor.FlankLeft,
            LargeComboAnchor.BackHigh, LargeComboAnchor.ShoulderRight
        };

        /// <summary>
        /// QuickRiposte is not in this list. It is reached only through the quickSample roll in
        /// SelectManoeuvre.
        /// </summary>
        static readonly LargeComboManoeuvre[] ManoeuvreOrder =
        {
            LargeComboManoeuvre.SweepingSidePass, LargeComboManoeuvre.OverheadDive, LargeComboManoeuvre.GroundSkim, LargeComboManoeuvre.WideLoop,
            LargeComboManoeuvre.DiagonalCross, LargeComboManoeuvre.RearHook, LargeComboManoeuvre.VerticalLoop,
            LargeComboManoeuvre.FigureEight
        };

        /// <summary>
        /// Where each anchor sits relative to the body, in a unit frame where +Z is
        /// forward, +Y is up and +X is the warrior's right. The game frame uses +Z
        /// forward and +Y up, so this file translates directly.
        /// </summary>
        public static FlightVector AnchorOffset(LargeComboAnchor anchor)
        {
            switch (anchor)
            {
                case LargeComboAnchor.Head: return new FlightVector(0f, 0.42f, 0.08f);
                case LargeComboAnchor.ChestFront: return new FlightVector(0f, 0.1f, 0.34f);
                case LargeComboAnchor.ChestRear: return new FlightVector(0f, 0.14f, -0.36f);
                case LargeComboAnchor.FlankLeft: return new FlightVector(-0.4f, 0.04f, 0.02f);
                case LargeComboAnchor.FlankRight: return new FlightVector(0.4f, 0.04f, 0.02f);
                case LargeComboAnchor.ShoulderLeft: return new FlightVector(-0.28f, 0.3f, 0.12f);
                case LargeComboAnchor.ShoulderRight: return new FlightVector(0.28f, 0.3f, 0.12f);
                case LargeComboAnchor.LowLegs: return new FlightVector(0.02f, -0.36f, 0.16f);
                case LargeComboAnchor.HipRear: return new FlightVector(-0.02f, -0.28f, -0.3f);
                case LargeComboAnchor.BackHigh: return new FlightVector(0.05f, 0.34f, -0.24f);
                // An anchor value not listed lands just in front of the chest, close to
                // ChestFront.
                default: return new FlightVector(0f, 0.1f, 0.3f);
            }
        }

        /// <summary>Distance between two anchors on the body, in body lengths.</summary>
        public static float AnchorSeparation(LargeComboAnchor first, LargeComboAnchor second)
        {
            // Worked: FlankLeft to FlankRight is 0.8. Head to ShoulderLeft is about 0.31, below
            // MinimumAnchorSeparation, so one of these never directly follows the other.
            return (AnchorOffset(first) - AnchorOffset(second)).Magnitude;
        }

        /// <summary>
        /// Chooses the next anchor, never the same point twice running and always at
        /// least <see cref="MinimumAnchorSeparation"/> from the previous one, so the
        /// warrior visibly moves between anchors rather than re-striking one patch.
        /// </summary>
        public static LargeComboAnchor SelectAnchor(LargeComboAnchor previous, bool first, float sample)
        {
            // A sample of 1 or more maps to the last entry, and NaN maps to the first (see Index).
            int start = Index(sample, AnchorOrder.Length);
            for (int offset = 0; offset < AnchorOrder.Length; offset++)
            {
                // Rotate through the whole list until one qualifies, rather than
                // falling back to a seed-derived point that may sit beside the one
                // just used.
                LargeComboAnchor candidate = AnchorOrder[(start + offset) % AnchorOrder.Length];
                // The previous anchor has separation 0 from itself, so it is never picked twice
                // running. When first is true the separation test is skipped and the starting
                // candidate is taken.
                if (first || AnchorSeparation(previous, candidate) >= MinimumAnchorSeparation) return candidate;
            }

            // Reached only if no anchor in the list is far enough from previous.
            return AnchorOrder[start];
        }

        public static LargeComboManoeuvre SelectManoeuvre(LargeComboManoeuvre previous, bool allowQuick, float sample, float quickSample)
        {
            // About a 28% chance per call when allowed. Two QuickRipostes never come in a row.
            if (allowQuick && previous != LargeComboManoeuvre.QuickRiposte && Clamp01(quickSample) < 0.28f)
                return LargeComboManoeuvre.QuickRiposte;

            int start = Index(sample, ManoeuvreOrder.Length);
            LargeComboManoeuvre candidate = ManoeuvreOrder[start];
            // Stepping on by one is enough because the list has no repeats. It wraps from the last
            // entry to the first.
            if (candidate == previous) candidate = ManoeuvreOrder[(start + 1) % ManoeuvreOrder.Length];
            return candidate;
        }

        /// <summary>
        /// The direction the approach departs the target along, in world space, in the
        /// game's frame (+Z forward, +Y up). Each manoeuvre names one family of launch
        /// direction; the warrior's position is never used, so the same move reads the
        /// same wherever he is standing.
        /// </summary>
        public static FlightVector ApproachDirection(LargeComboManoeuvre manoeuvre, LargeComboAnchor anchor, float lateralSign)
        {
            FlightVector offset = AnchorOffset(anchor);
            FlightVector outward = offset.Normalized;
            // A zero offset cannot be normalized, so the direction falls back to straight ahead.
            if (outward.SqrMagnitude < 1e-6f) outward = FlightVector.Forward;

            // A zero or NaN sign counts as the right side.
            float side = lateralSign < 0f ? -1f : 1f;
            FlightVector lateral = new FlightVector(side, 0f, 0f);
            FlightVector up = FlightVector.Up;
            FlightVector forward = FlightVector.Forward;

            FlightVector direction;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.SweepingSidePass:
                    // Comes in across the body, passing to one side.
                    direction = lateral * 1.4f + outward * 0.5f + up * 0.12f;
                    break;
                case LargeComboManoeuvre.OverheadDive:
                    // Drops down onto the head-and-shoulders from above.
                    direction = up * 1.6f + outward * 0.4f + lateral * 0.25f;
                    break;
                case LargeComboManoeuvre.GroundSkim:
                    // Runs in low along the ground before striking across.
                    direction = outward.Horizontal * 1.2f + lateral * 0.6f - up * 0.5f;
                    break;
                case LargeComboManoeuvre.WideLoop:
                    // Enters from far around, circling out and coming back in.
                    direction = outward * -1.1f + lateral * 0.95f + up * 0.35f;
                    break;
                case LargeComboManoeuvre.DiagonalCross:
                    // Crosses the body on the diagonal, high to low.
                    direction = lateral * 1.1f + up * 0.9f + outward * 0.6f;
                    break;
                case LargeComboManoeuvre.RearHook:
                    // Slips around the back and hooks in.
                    direction = forward * -1.3f + lateral * 0.7f + up * 0.25f;
                    break;
                case LargeComboManoeuvre.VerticalLoop:
                    // Drives up before coming down across the body.
                    direction = up * 1.25f - forward * 0.9f + outward * 0.3f + lateral * 0.4f;
                    break;
                case LargeComboManoeuvre.FigureEight:
                    // A figure-eight: the path reverses direction at the finish.
                    direction = lateral * 1.3f - forward * 0.5f + up * 0.45f;
                    break;
                default:
                    // QuickRiposte: a short diagonal in from the front.
                    direction = outward * 1.2f + lateral * 0.5f + up * 0.25f;
                    break;
            }

            FlightVector normalized = direction.Normalized;
            // The weights can cancel to a near-zero vector. Falling back to Up keeps the result
            // unit length.
            return normalized.SqrMagnitude < 1e-6f ? FlightVector.Up : normalized;
        }

        /// <summary>Body size clamped into the range the choreography is tuned for.</summary>
        public static float BodySize(float estimatedSize)
        {
            // For example, 1 becomes 2.5, 30 becomes 20 and NaN becomes 2.5.
            return Clamp(estimatedSize, MinimumBodySize, MaximumBodySize);
        }

        /// <summary>
        /// How far the warrior runs out before he starts the strike, in metres.
        /// Scaled by body size and the Large Target Distance setting, and kept far
        /// enough from the body that the approach reads as a run rather than a step.
        /// </summary>
        public static float StagingReach(float baseDistance, float estimatedSize, LargeComboManoeuvre manoeuvre, float distanceScale)
        {
            // A scale of 0.1 or below, or a NaN scale, is treated as 1, so the setting cannot
            // shrink the run to nothing.
            float scale = Finite(distanceScale) && distanceScale > 0.1f ? distanceScale : 1f;

            float manoeuvreScale;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.QuickRiposte:
                    manoeuvreScale = MinimumAnchorSeparation;
                    break;
                case LargeComboManoeuvre.SweepingSidePass:
                    manoeuvreScale = 1.05f;
                    break;
                case LargeComboManoeuvre.GroundSkim:
                    manoeuvreScale = 1.1f;
                    break;
                case LargeComboManoeuvre.DiagonalCross:
                    manoeuvreScale = 1.2f;
                    break;
                case LargeComboManoeuvre.RearHook:
                    manoeuvreScale = 1.15f;
                    break;
                case LargeComboManoeuvre.OverheadDive:
                    manoeuvreScale = 1.35f;
                    break;
                case LargeComboManoeuvre.VerticalLoop:
                    manoeuvreScale = 1.3f;
                    break;
                case LargeComboManoeuvre.FigureEight:
                    manoeuvreScale = 1.25f;
                    break;
                case LargeComboManoeuvre.WideLoop:
                    manoeuvreScale = 1.45f;
                    break;
                default:
                    manoeuvreScale = 1f;
                    break;
            }

            float bodySize = BodySize(estimatedSize);
            // Worked: base 10, WideLoop (1.45), scale 1 and size 4 give 14.5 + 3.6 = 18.1 m. A
            // negative base counts as 0, and a NaN base ends at MinimumReach.
            float reach = Math.Max(0f, baseDistance) * manoeuvreScale * scale + bodySize * 0.9f;
            return Clamp(reach, MinimumReach, MaximumReach);
        }

        /// <summary>
        /// How far past the target the swing carries once it lands, in metres. A
        /// strike that stops at the target rather than through it cancels itself out.
        /// </summary>
        public static float Overshoot(float baseDistance, float estimatedSize, bool heavy)
        {
            float size = BodySize(estimatedSize);
            // Worked: base 4, size 6 and heavy give (4 + 2.7) × 1.25 = 8.375 m.
            float value = (Math.Max(0f, baseDistance) + size * 0.45f) * (heavy ? 1.25f : 1f);
            return Clamp(value, MinimumOvershoot, MaximumOvershoot);
        }

        /// <summary>
        /// How long the approach takes, after load and threshold scaling. Wider
        /// manoeuvres are allowed to run proportionally longer, and quick ripostes
        /// stay deliberately short.
        /// </summary>
        public static float TravelSeconds(float baseSeconds, LargeComboManoeuvre manoeuvre, bool heavy, float sample)
        {
            // A non-positive, tiny or NaN base falls back to 0.95 s.
            float seconds = Finite(baseSeconds) && baseSeconds > 0.05f ? baseSeconds : 0.95f;
            float roll = Clamp01(sample);

            if (manoeuvre == LargeComboManoeuvre.QuickRiposte)
                return Clamp(seconds * Lerp(QuickBandLow, QuickBandHigh, roll), MinimumTravelSeconds, MaximumTravelSeconds);

            float reach;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.SweepingSidePass:
                    reach = 0f;
                    break;
                case LargeComboManoeuvre.GroundSkim:
                    reach = 0.15f;
                    break;
                case LargeComboManoeuvre.DiagonalCross:
                case LargeComboManoeuvre.RearHook:
                    reach = 0.35f;
                    break;
                case LargeComboManoeuvre.OverheadDive:
                    reach = 0.6f;
                    break;
                case LargeComboManoeuvre.VerticalLoop:
                    reach = 0.7f;
                    break;
                case LargeComboManoeuvre.FigureEight:
                    reach = 0.8f;
                    break;
                case LargeComboManoeuvre.WideLoop:
                    reach = 1f;
                    break;
                default:
                    reach = 0.5f;
                    break;
            }

            // Half the factor comes from how wide the manoeuvre is and half from the sample.
            // Worked: WideLoop, sample 0.5 and base 1 s give factor 0.75, so 0.74 + 0.42 × 0.75 =
            // 1.055 s.
            float factor = Clamp01(reach * 0.5f + roll * 0.5f);
            // Heavy remaps the factor into 0.45..1, so a heavy leg never runs below about 0.93 of
            // base. The WideLoop case above becomes factor 0.8625, or about 1.102 s.
            if (heavy) factor = Clamp01(0.45f + factor * 0.55f);
            return Clamp(seconds * Lerp(JourneyBandLow, JourneyBandHigh, factor), MinimumTravelSeconds, MaximumTravelSeconds);
        }

        static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * Clamp01(t);
        }

        /// <summary>
        /// How fast the warrior is moving at a given fraction of his leg, as a
        /// multiple of his walking pace. Always positive: it never freezes in midair.
        /// </summary>
        public static float LegSpeedScale(LargeComboManoeuvre manoeuvre, bool heavy, float progress)
        {
            float t = Clamp01(progress);

            if (manoeuvre == LargeComboManoeuvre.QuickRiposte)
                return 1f;

            float windingManoeuvre;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.OverheadDive:
                case LargeComboManoeuvre.WideLoop:
                case LargeComboManoeuvre.VerticalLoop:
                case LargeComboManoeuvre.FigureEight:
                    windingManoeuvre = 1f;
                    break;
                default:
                    windingManoeuvre = 0f;
                    break;
            }

            // Direct legs ease from 1.12 down to 0.952 at t = 0.7, then pick up to 1.15 at the
            // end. The lowest value stays above zero.
            if (windingManoeuvre < 0.5f)
                return Lerp(1.12f, 0.88f, t) + (t > 0.7f ? (t - 0.7f) * 0.9f : 0f);

            // A winding manoeuvre puts his back to the target before it ends, so the
            // loop is taken as a tight circle under load and opened out into the finale.
            float minimum = heavy ? 0.28f : 0.42f;
            // The curve has three joined pieces: 1.5 to 1 over the first 35%, 1 to minimum by 62%,
            // then minimum to 1.75 at the end. Moving a breakpoint means changing the divisor
            // beside it (0.27 = 0.62 − 0.35, 0.38 = 1 − 0.62), or the curve jumps.
            if (t < 0.35f) return Lerp(1.5f, 1f, t / 0.35f);
            if (t < 0.62f) return Lerp(1f, minimum, (t - 0.35f) / 0.27f);
            return Lerp(minimum, 1.75f, (t - 0.62f) / 0.38f);
        }

        /// <summary>Mean of <see cref="LegSpeedScale"/> over a leg, for sizing its duration.</summary>
        public static float MeanLegSpeedScale(LargeComboManoeuvre manoeuvre, bool heavy, int samples = 100)
        {
            // Midpoint sampling. Fewer than two samples are raised to two, which read progress
            // 0.25 and 0.75.
            int count = Math.Max(2, samples);
            float total = 0f;
            for (int i = 0; i < count; i++)
            {
                float progress = (i + 0.5f) / count;
                total += LegSpeedScale(manoeuvre, heavy, progress);
            }

            return total / count;
        }

        /// <summary>
        /// The visible telegraph before each strike, proportionate to how long the
        /// leg took: short on a quick riposte, long enough on a wide manoeuvre to
        /// read as the warrior gathering himself up.
        /// </summary>
        public static float AnticipationSeconds(float baseSeconds, LargeComboManoeuvre manoeuvre, bool heavy)
        {
            // A negative base counts as zero, which still yields the 0.03 s floor.
            float seconds = Math.Max(0f, baseSeconds);

            float scale;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.QuickRiposte:
                    scale = 0.25f;
                    break;
                case LargeComboManoeuvre.SweepingSidePass:
                    scale = 0.7f;
                    break;
                case LargeComboManoeuvre.GroundSkim:
                    scale = 0.75f;
                    break;
                case LargeComboManoeuvre.WideLoop:
                    scale = 1.15f;
                    break;
                case LargeComboManoeuvre.OverheadDive:
                    scale = 1.25f;
                    break;
                case LargeComboManoeuvre.VerticalLoop:
                    scale = 1.2f;
                    break;
                default:
                    scale = 0.85f;
                    break;
            }

            // Worked: base 0.5 s, OverheadDive and heavy give 0.5 × 1.25 × 1.6 = 1.0 s, inside the
            // 0.03–1.4 s range.
            return Clamp(seconds * scale * (heavy ? 1.6f : 1f), 0.03f, 1.4f);
        }

        public static float StrikeSpeedScale(LargeComboManoeuvre manoeuvre, bool heavy)
        {
            float baseScale;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.OverheadDive: baseScale = 1.75f; break;
                case LargeComboManoeuvre.VerticalLoop: baseScale = 1.6f; break;
                case LargeComboManoeuvre.DiagonalCross: baseScale = 1.5f; break;
                case LargeComboManoeuvre.WideLoop: baseScale = 1.5f; break;
                case LargeComboManoeuvre.RearHook: baseScale = 1.4f; break;
                case LargeComboManoeuvre.GroundSkim: baseScale = 1.45f; break;
                case LargeComboManoeuvre.QuickRiposte: baseScale = 1.2f; break;
                default: baseScale = 1.35f; break;
            }

            // Heavy adds 20%; for example, OverheadDive heavy is 2.1.
            return baseScale * (heavy ? 1.2f : 1f);
        }

        /// <summary>
        /// Builds one leg of the run: out from the point he is standing on to a line
        /// crossing the target. The path is four points, so the body travels an arc
        /// and turns through the transition, and a wide manoeuvre rises as it goes.
        /// </summary>
        public static BarrageApproach BuildLeg(LargeComboManoeuvre manoeuvre, in FlightVector from, in FlightVector to, float lateralSign,
            float sample, float reach, float floor)
        {
            FlightVector across = to - from;
            float distance = across.Magnitude;
            // Endpoints closer than 0.05 m have no usable direction, so the leg is laid out as if
            // heading straight forward.
            FlightVector axis = distance > 0.05f ? across / distance : FlightVector.Forward;

            FlightVector crossFlat = FlightVector.Cross(FlightVector.Up, axis);
            FlightVector side = crossFlat.Normalized;
            // Up × axis vanishes when the leg runs straight up or down. Crossing with Forward
            // gives a sideways axis instead.
            if (side.SqrMagnitude < 1e-6f) side = FlightVector.Cross(FlightVector.Forward, axis).Normalized;

            float lateral = lateralSign < 0f ? -1f : 1f;
            float roll = Clamp01(sample);
            // Reach is clamped again here, so a reach of 0 still bends the path by 6 m.
            float bulge = Clamp(reach, MinimumReach, MaximumReach);

            FlightVector drawback;
            FlightVector through;
            float hoverSeconds = 0f;
            float loopHeight = 0f;
            switch (manoeuvre)
            {
                case LargeComboManoeuvre.OverheadDive:
                    drawback = from + FlightVector.Up * (bulge * (1.15f + roll * 0.5f)) + axis * (bulge * 0.2f);
                    through = to + FlightVector.Up * (bulge * (0.85f + roll * 0.3f)) + side * (lateral * bulge * 0.2f);
                    break;
                case LargeComboManoeuvre.GroundSkim:
                    drawback = from - FlightVector.Up * (bulge * 0.5f) + side * (lateral * bulge * (0.8f + roll * 0.25f)) + axis * (bulge * 0.2f);
                    through = to - FlightVector.Up * (bulge * 0.4f) + side * (lateral * bulge * 0.65f) - axis * (bulge * 0.25f);
                    break;
                case LargeComboManoeuvre.WideLoop:
                    drawback = from + side * (lateral * bulge * (1.3f + roll * 0.45f)) + FlightVector.Up * (bulge * 0.45f) + axis * (bulge * 0.35f);
                    through = to + side * (lateral * bulge * (1.1f + roll * 0.3f)) - axis * (bulge * 0.55f) + FlightVector.Up * (bulge * 0.3f);
                    break;
                case LargeComboManoeuvre.DiagonalCross:
                    drawback = from + FlightVector.Up * (bulge * (0.7f + roll * 0.3f)) + side * (lateral * bulge * 0.55f);
                    through = to + FlightVector.Up * (bulge * 0.45f) - side * (lateral * bulge * 0.35f);
                    break;
                case LargeComboManoeuvre.RearHook:
                    drawback = from + side * (lateral * bulge * (1f + roll * 0.35f)) + FlightVector.Up * (bulge * 0.25f);
                    through = to + side * (lateral * bulge * 0.45f) - axis * (bulge * 0.55f);
                    break;
                case LargeComboManoeuvre.VerticalLoop:
                    drawback = from + FlightVector.Up * (bulge * (1.3f + roll * 0.4f)) + axis * (bulge * 0.4f);
                    through = to + FlightVector.Up * (bulge * (1f + roll * 0.25f)) - axis * (bulge * 0.5f);
                    // Only VerticalLoop and FigureEight set a hover time and a loop height. Every
                    // other manoeuvre passes zeros.
                    hoverSeconds = 0.35f;
                    loopHeight = bulge * 0.1f;
                    break;
                case LargeComboManoeuvre.FigureEight:
                    drawback = from + side * (lateral * bulge * (1f + roll * 0.3f)) + FlightVector.Up * (bulge * 0.5f);
                    through = to - side * (lateral * bulge * (0.8f + roll * 0.25f)) + FlightVector.Up * (bulge * 0.3f);
                    hoverSeconds = 0.8f;
                    // For example, reach 6 gives 0.96, raised to 1.2, and reach 42 gives 6.72,
                    // capped at 5.
                    loopHeight = Clamp(bulge * 0.16f, 1.2f, 5f);
                    break;
                case LargeComboManoeuvre.QuickRiposte:
                    drawback = from + side * (lateral * bulge * 0.4f) + FlightVector.Up * (bulge * 0.18f);
                    through = to - axis * (bulge * 0.2f);
                    break;
                default:
                    // SweepingSidePass: sweep out to the chosen side before coming in.
                    drawback = from + side * (lateral * bulge * (0.95f + roll * 0.4f)) + FlightVector.Up * (bulge * 0.22f) + axis * (bulge * 0.2f);
                    through = to + side * (lateral * bulge * (0.7f + roll * 0.2f)) + FlightVector.Up * (bulge * 0.14f) - axis * (bulge * 0.2f);
                    break;
            }

            // Only the two interior control points are lifted. The start and end points pass
            // through unchanged.
            return new BarrageApproach(from, Lift(drawback, floor), Lift(through, floor), to, hoverSeconds, loopHeight);
        }

        /// <summary>
        /// Lifted to the ground under the target, so the loops low manoeuvres wind
        /// through pass over the grass rather than sliding along it.
        /// </summary>
        static FlightVector Lift(in FlightVector point, float floor)
        {
            // A point already at or above the floor is left untouched, and so is any point when
            // the floor is NaN.
            if (!Finite(floor) || point.Y >= floor) return point;
            return new FlightVector(point.X, floor, point.Z);
        }

        /// <summary>
        /// Where the body is carried at the moment of contact. <paramref name="anchor"/>
        /// is where the target sits: the warrior lands on that point, so the path
        /// carries him just short of it and on a little, so the finish comes out
        /// across the body.
        /// </summary>
        public static FlightVector FollowThroughPoint(in FlightVector anchor, in FlightVector approach, float overshoot,
            float lateralSign, LargeComboManoeuvre manoeuvre)
        {
            FlightVector through = approach.Normalized;
            // A zero approach falls back to forward, as BuildLeg does.
            if (through.SqrMagnitude < 1e-6f) through = FlightVector.Forward;

            FlightVector crossFlat = FlightVector.Cross(FlightVector.Up, through);
            FlightVector side = crossFlat.Normalized;
            if (side.SqrMagnitude < 1e-6f) side = FlightVector.Cross(FlightVector.Forward, through).Normalized;

            float sign = lateralSign < 0f ? -1f : 1f;
            float amount = Clamp(overshoot, MinimumOvershoot, MaximumOvershoot);
            float lift = manoeuvre == LargeComboManoeuvre.OverheadDive ? MinimumTravelSeconds : 0.45f;

            // Worked, not a dive, overshoot 4, sign +1: the point sits 7.6 m back along the
            // approach from the anchor, 2.2 m to the side and 1.8 m up. An OverheadDive lifts by
            // 0.15 of the overshoot instead of 0.45, so only 0.6 m up.
            return anchor - through * (amount * 1.9f) + side * (sign * amount * 0.55f) + FlightVector.Up * (amount * lift);
        }

        static int Index(float sample, int length)
        {
            // Worked: sample 0.37 with 10 entries gives 3. Sample 1 gives 10, which is pulled back
            // to 9.
            int index = (int)(Clamp01(sample) * length);
            return index < length ? index : length - 1;
        }

        static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        static float Clamp(float value, float minimum, float maximum)
        {
            // NaN and both infinities map to minimum, not maximum, so an infinite input reads as
            // the smallest value.
            if (!Finite(value)) return minimum;
            if (value < minimum) return minimum;
            return value > maximum ? maximum : value;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
