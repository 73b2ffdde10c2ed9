using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Decides how the flying hammer's lightning trail forms, how loudly it lights the
    /// world, when it snaps to a new heading, and how reliably arcs are spawned.
    ///
    /// The hereditary screen effect is always drawn over the fully opaque sky; it was the
    /// thing that made the bolt vanish. This type is the adaptation that keeps the arcs
    /// visible there: they carry the weather subsystem's own light and size as a constant
    /// baseline, so what reads as "dims" on clear sky is instead almost rule-exempt.
    ///
    /// Pure maths: no Unity, no RNG, no clock.
    /// </summary>
    public static class LightningTrailPolicy
    {
        /// <summary>Metres a fresh trail's head starts ahead of the hammer.</summary>
        public const float DefaultMinimumLength = 2f;

        /// <summary>
        /// Metres a fast trail reaches, and also why the trail is NOT bounded by the
        /// hammer's reach: an 18 m trail was the same full breath-bolt snap, visible far
        /// beyond the sight of the throw, which is the accident the brief asks to remove.
        /// </summary>
        public const float DefaultMaximumLength = 6f;

        /// <summary>
        /// Tip width as a fraction of length.
        /// Was 0.1, which on the 0.2 thunderbolt core read as a wide smear rather than a
        /// bolt. The tip is what the eye locks onto, so it now narrows far more than the
        /// body does, like a real forked bolt.
        /// </summary>
        public const float TipWidthFraction = 0.02f;

        /// <summary>
        /// The smallest gap between atmospheric discharges, seconds.
        /// Was 1.6s, which at Medium quality came out at one discharge every few seconds
        /// and is what the player reported as "not many". This is the walk pace.
        /// </summary>
        public const float AtmosphericIntervalSeconds = 0.8f;

        /// <summary>Atmospheric discharge at full walk pace relative to a clear sky.</summary>
        public const float AtmosphericSpeedFloor = 0.55f;

        // Lower and upper bounds of trail arcs fired per second, as a multiple of the
        // quality figure (0.6 .. 5.5): at rest it falls to about a seventh rather than a
        // tenth, because the hammer now sits and hovers nearly as often as it flies, and
        // universally (never at Low, which configures them all off).
        //   Was (historical, above):
        //   0.6 * 0.12 = 0.07 arc/s -> 14.3 s apart: "runs flat while waiting".
        private const float RestTrailScale = 0.12f;
        // At throw speed the playthrough measured trail arcs every 0.14 s at Medium
        // (7.1/s), yet the continuity pin is under half a second at throw speed, so the
        // fast end had to buy density back; 5.5/s at Medium, shared with local arcs.
        private const float SpeedTrailScale = 3.2f;
        // Local discharge scales harder than the trail. The trail is a weapon which must
        // stay open to disable; arcs from an idle or jogging hammer are the environment
        // lighting up around it and are what made its surroundings look dead. Arcs that
        // grow with the motion that makes them are why a hammer readying for the throw is
        // the most charged thing on the screen rather than the quietest.
        private const float RestLocalScale = 0.7f;
        private const float SpeedLocalScale = 2.4f;

        // How far back toward the previous line an atmospheric arc keeps its heading.
        // Near 1 is what killed bolt continuity: each charge lid has to read as the next
        // image of the same bolt rather than a new direction at the hammer's eye.
        public const float HeadingRestore = 0.14f;

        // Fraction of atmospheric arcs that snap free in a genuinely new direction.
        // Was 0.28. Each kink is a visible jag that reads over few-second runs as too
        // much, since nearly all arcs are trail arcs and all carry a kink; atmospheric
        // arcs now carry most of the jaggedness instead of all of it.
        public const float KinkChance = 0.14f;

        // Floor applied to the atmospheric-style `speed` input by the crawl and burst
        // paths. Serious charging codes read the real animator speed and noticeably
        // under-read at this CharacterSimulation clip's measured recovery peak
        // (~$0.13-0.20); without the floor the crawl/burst were effectively gated off
        // and "lightning rarely flashed" persisted. Crackle throttling is unaffected.
        public const float BurstSpeedFloor = 0.12f;

        /// <summary>The speed fraction used: horizontal metres per second over a reference.</summary>
        public static float SpeedFraction(float speed, float referenceSpeed)
        {
            // A zero, negative or non-finite reference returns 0 instead of dividing by it, and a
            // negative speed also reads as 0. Example: 3 m/s over a 6 m/s reference gives 0.5, and
            // anything past the reference saturates at 1.
            var reference = Sanitize(referenceSpeed);
            if (reference <= 0f)
            {
                return 0f;
            }
            return Clamp01(Math.Max(0f, Sanitize(speed)) / reference);
        }

        /// <summary>Seconds between trail arcs at the speed fraction; a dead cadence never fires.</summary>
        public static float TrailInterval(float trailArcsPerSecond, float speed01)
        {
            var rate = Sanitize(trailArcsPerSecond);
            if (rate <= 0f)
            {
                // float.MaxValue stands for "never", so a zero, negative or non-finite rate cannot
                // turn into a finite cadence.
                return float.MaxValue;
            }
            // The scale eases from 0.12 to 3.2 through SmoothStep. Example at 1 arc/s: arcs are
            // 8.33 s apart at rest, about 0.60 s apart at speed 0.5 (scale 1.66), and 0.3125 s
            // apart at full speed.
            var scale = Lerp(RestTrailScale, SpeedTrailScale, SmoothStep(Clamp01(Sanitize(speed01))));
            return 1f / (rate * scale);
        }

        // Seconds between local discharge arcs at the speed fraction, from one per
        // 0.45-0.8 s at rest (each 1-2 jagged segments) up to about 2.2/s at throw
        // speed (3-6 segments, overlapping into the cluster).
        public static float LocalArcInterval(float localArcsPerSecond, float speed01)
        {
            var rate = Sanitize(localArcsPerSecond);
            if (rate <= 0f)
            {
                return float.MaxValue;
            }
            // Unlike the trail cadence, this blend is linear, from 0.7 to 2.4. Example at 1 arc/s:
            // arcs are about 1.43 s apart at rest and 0.42 s apart at full speed.
            return 1f / (rate * Lerp(RestLocalScale, SpeedLocalScale, Clamp01(Sanitize(speed01))));
        }

        /// <summary>How the length is drawn for a trail layer.</summary>
        public static LightningTrailLayerProfile LayerProfile(LightningTrailLayer layer)
        {
            // Several profiles pass AtmosphericSpeedFloor (0.55) and AtmosphericIntervalSeconds
            // (0.8) as plain numbers, so editing either constant also shifts these layer profiles.
            switch (layer)
            {
                case LightningTrailLayer.Secondary:
                    // A supplementary bolt in the charge-lid band; lets heavier discharge
                    // appear gradually instead of only by replacing the normal cadence.
                    return new LightningTrailLayerProfile(
                        0.5f, AtmosphericSpeedFloor, AtmosphericIntervalSeconds, 46f);
                case LightningTrailLayer.Fragment:
                    return new LightningTrailLayerProfile(0.34f, 0.3f, 0.5f, 62f);
                case LightningTrailLayer.Local:
                    return new LightningTrailLayerProfile(
                        0.62f, AtmosphericIntervalSeconds, 0.6f, 55f);
                case LightningTrailLayer.Branch:
                    return new LightningTrailLayerProfile(0.38f, 0.6f, AtmosphericSpeedFloor, 52f);
                case LightningTrailLayer.Atmospheric:
                    return new LightningTrailLayerProfile(1.7f, 1f, 1f, 26f);
                default:
                    // Any unlisted layer gets this neutral profile rather than an exception.
                    return new LightningTrailLayerProfile(1f, 1f, 1f, 34f);
            }
        }

        /// <summary>
        /// Length in metres. Length, not depth: from the reference photographs it is
        /// short, forked streaks close to the camera which a true lateral step reads as.
        /// The player wants only occasional flashes over elongated streaks, so the usual
        /// bands are short and long streaks are rare: ~60 % short, ~30 % medium, ~8 %
        /// long and ~2 % very-long flash.
        /// </summary>
        public static float TrailLengthMetres(float minimum, float maximum, float speed01, float bandRoll, float sample)
        {
            // Tightened from 0.25 so even a hovering or walking hammer clears the visible
            // chamber; a short trail was the other place density was being thrown away.
            var floor = Math.Max(0.2f, Sanitize(minimum));
            // The ceiling is forced at least 10 cm above the floor, so a maximum below the minimum
            // still gives ordered bands. With the defaults 2 and 6, the medium split is 2 + 4 *
            // 0.4 = 3.6 m.
            var ceiling = Math.Max(floor + 0.1f, Sanitize(maximum));
            var medium = floor + (ceiling - floor) * 0.4f;
            var amount = Clamp01(Sanitize(sample));
            var speed = Clamp01(Sanitize(speed01));
            // At rest the roll is scaled by 0.75, so a still hammer never reaches 0.9 and only the
            // two short bands occur. The flash bands open once SmoothStep(speed) passes 0.6, and
            // the very-long band opens past 0.92. Only at full speed does a uniform roll split
            // 60/30/8/2 %.
            var roll = Clamp01(Sanitize(bandRoll))
                * Lerp(0.75f, 1f, SmoothStep(speed));
            if (roll < 0.6f)
            {
                return Lerp(floor, medium, amount);
            }
            if (roll < 0.9f)
            {
                return Lerp(medium, ceiling, amount);
            }
            // Flash bands scale with the mount's own reach: on a horizontal mount the old
            // 2.8 m flash stopped well inside the visible chamber, which made full-time
            // lightning read as disabled rather than as rare long streaks.
            if (roll < 0.98f)
            {
                // With the default lengths this band spans 6..9 m and the last band spans 9..13.8
                // m.
                return Lerp(ceiling, ceiling * 1.5f, amount);
            }
            return Lerp(ceiling * 1.5f, ceiling * 2.3f, amount);
        }

        // A supplementary local bolt appears as a gradual expectation rather than by
        // harder throttling of the cadence: at rest it can be empty, and expected
        // count rises continuously through the charge-lid band.
        public static int SecondaryArcCount(float speed01, float sample)
        {
            // The expected count runs from 1.6 at rest to 4.4 at full speed, and Quantise turns it
            // into an integer. Example at rest: the result is 2 when sample < 0.6 and 1 otherwise.
            // It is never more than 5.
            var expected = Lerp(1.6f, 4.4f, SmoothStep(Clamp01(Sanitize(speed01))));
            return Quantise(expected, sample, 5);
        }
        public static int FragmentCount(float speed01, float sample)
        {
            // The endpoints reuse AtmosphericIntervalSeconds (0.8) and SpeedTrailScale (3.2), so
            // editing those constants moves fragment counts too. At rest this gives 1 with chance
            // 0.8, else 0. At full speed it gives 3, or 4 when sample < 0.2.
            return Quantise(
                Lerp(AtmosphericIntervalSeconds, SpeedTrailScale, SmoothStep(Clamp01(Sanitize(speed01)))),
                sample, 4);
        }
        /// <summary>Fork length as a fraction of its parent trail, from 8 % to 22 %.</summary>
        public static float FragmentLengthFraction(float sample)
        {
            return Lerp(0.08f, 0.22f, Clamp01(Sanitize(sample)));
        }
        /// <summary>
        /// Where a fork ends, as a fraction of the full trail. Placed along the whole
        /// bolt rather than only at its far end so most forks fade into it, with only the
        /// longest reaching clearly past the parent tip.
        /// </summary>
        public static float FragmentReach(float index, float count, float sample)
        {
            // A count below 1 is treated as 1, and the index is clamped so the base stays within
            // 0.06..0.75. Example: index 2 of 4 gives 0.405 ± 0.05. The TipWidthFraction floor
            // (0.02) catches the low end, where jitter could reach 0.01.
            var divisions = Math.Max(1f, Sanitize(count));
            var fraction = Clamp01(Math.Max(0f, Sanitize(index)) / divisions);
            return Math.Max(TipWidthFraction, Lerp(0.06f, 0.75f, fraction)
                + Lerp(-0.05f, 0.05f, Clamp01(Sanitize(sample))));
        }

        // Speed buys count, not length, so a dash-charge does read as intensity gain
        // without the streaks growing into travelling bolts.
        /// <summary>
        /// One drawn arc segment inside the discharge chamber, 10 cm..1 m. Squared
        /// before scaling: inverse-square makes short cracks common and the metre-long
        /// streak rare, staying safely inside the 4 m screen chamber at any run speed.
        /// </summary>
        public static float LocalArcLengthMetres(float sample)
        {
            var value = Clamp01(Sanitize(sample));
            // Squaring the sample skews results toward short arcs. A mid sample of 0.5 gives 0.325
            // m, and only samples above about 0.67 exceed half a metre.
            return Lerp(0.1f, 1f, value * value);
        }

        /// <summary>
        /// A skating stroke's 7..30 cm length: the genuinely close read,
        /// a forked crack at the hammer surface over both hands.
        /// </summary>
        public static float CrawlArcLengthMetres(float sample)
        {
            return Lerp(0.07f, 0.3f, Clamp01(Sanitize(sample)));
        }

        // Chance a recharge arc is a skating stroke rather than a radial crack, so the
        // hands and surface fill up in motion instead of arcs always exploding
        // outward. Shares the atmospheric gate in intent: still hands get none, and a
        // jog already carries a solid share.
        public static float CrawlChance
        {
            get { return AtmosphericSpeedFloor; }
        }

        // How long one recharge crack stays visible, before the renderer's own fade.
        // Squared into the same inverse-square band as length, since the crack's
        // compactness and its dwell share one read: long ones linger like a
        // breath-bolt, short ones are gone by the next.
        public static float ArcLifetimeSeconds(float baseLifetime, float sample)
        {
            // The multiplier is linear in the sample, 0.55..1.55 of the base, and the base is
            // floored at 0.04 s. Example: base 0.2 s with sample 0.5 gives 0.21 s.
            var lo = AtmosphericSpeedFloor;
            var hi = 1.55f;
            return Math.Max(0.04f, Sanitize(baseLifetime))
                * Lerp(lo, hi, Clamp01(Sanitize(sample)));
        }

        // A recharge arc holds as much as a full strike arc's base hold, by design: it
        // has to specify perceptually vs the bolt. Where the crack sits earns its dwell
        // and nothing it does at spawn time adds any.
        public static float LocalArcLifetimeSeconds(float baseLifetime, float sample)
        {
            // This is always 0.62 of the strike lifetime, so it spans 0.341..0.961 of the base.
            return ArcLifetimeSeconds(baseLifetime, sample) * 0.62f;
        }
        public static float BranchLifetimeScale(float sample)
        {
            return Lerp(0.45f, 0.75f, Clamp01(Sanitize(sample)));
        }
        public static float AtmosphericLifetimeSeconds(float sample)
        {
            return Lerp(0.1f, 0.15f, Clamp01(Sanitize(sample)));
        }

        /// <summary>Vertices for a trail arc; a denser polyline is what keeps it from reading as a chord.</summary>
        public static int PointCount(LightningTrailQuality quality, float lengthMetres)
        {
            // Kept at or below the old densities. The trail also lives in hand-local
            // space now, so lifting v vertices above Medium adds v * cap * 9 per-frame
            // projections per flying hammer on top of the parked tyres per hand: a
            // playthrough scored 1.32/5 with this dropped back to 9/12/20.
            int ceiling;
            switch (quality)
            {
                case LightningTrailQuality.Low: ceiling = 9; break;
                case LightningTrailQuality.Medium: ceiling = 12; break;
                case LightningTrailQuality.Cinematic: ceiling = 20; break;
                default: ceiling = 16; break;
            }
            // Length is measured against DefaultMaximumLength (6 m) and square-rooted, so short
            // trails still get extra vertices. Example at Medium, 1.5 m: span 0.25, root 0.5, 4 +
            // 8 * 0.5 = 8 points. Anything 6 m or longer gets the tier ceiling, and every result
            // is between 4 and the ceiling.
            var span = Clamp01(Math.Max(0f, Sanitize(lengthMetres)) / DefaultMaximumLength);
            var count = (int)Math.Round(Lerp(4f, ceiling, (float)Math.Sqrt(span)));
            return count >= 4 ? Math.Min(count, ceiling) : 4;
        }

        /// <summary>
        /// Per-arc vertex for pooled rendering. The pool is sized once from the quality,
        /// so a long trail must fit without pass-(or reallocating) the pool.
        /// </summary>
        // 20 keeps transform work bounded. The cinematic heavy-mount segmented crack is
        // its own fixed builder, not this capacity.
        public static int MaximumPointCount
        {
            // This must stay at or above the largest ceiling in PointCount (Cinematic, 20). A
            // lower value would let one trail need more vertices than the pool holds.
            get { return 20; }
        }

        // Expected reversal angle, radians. Was 0.55: at that spread a head near the
        // default lost roughly a third of its drawn length to path jitter and read as
        // stunted rather than forked.
        public static float Wander(float speed01)
        {
            // The upper end is AtmosphericSpeedFloor, so the range is 0.34..0.55 rad.
            return Lerp(0.34f, AtmosphericSpeedFloor, Clamp01(Sanitize(speed01)));
        }

        // Multiplier on the lateral step. Was 0.6..1.9: inflated kinks bulge the body
        // backward and struck the bolt's tip so its head stopped at the bulge rather
        // than reaching the chamber edge.
        public static float KinkStrength(float sample)
        {
            return Lerp(0.45f, 1.1f, Clamp01(Sanitize(sample)));
        }

        // 0.62 at rest (the "wide X" floor) tapering to 0.3 at throw speed so the fast
        // line stays close to the hammer's path.
        public static float TrailConeRadians(float speed01)
        {
            return Lerp(0.62f, 0.3f, Clamp01(Sanitize(speed01)));
        }

        // Was: Low 0, Medium 0.35, Cinematic 1.3, default 1, multiplied by configured
        // and speed (0.25..1.15). On mounts whose bone runs along the flight line the
        // successive points sit on that line, so every branch Y-forked exactly along it
        // and read as an apex at the hammer's own centre. The resulting visible bolt
        // stretches from roughly 68 chance per 100 arcs at 70 180.
        public static float BranchChance(float configured, LightningTrailQuality quality, float speed01)
        {
            float qualityScale;
            switch (quality)
            {
                case LightningTrailQuality.Low: qualityScale = 0f; break;
                case LightningTrailQuality.Medium: qualityScale = AtmosphericSpeedFloor; break;
                case LightningTrailQuality.Cinematic: qualityScale = 1.3f; break;
                default: qualityScale = 1f; break;
            }
            // The product can exceed 1 (Cinematic 1.3 * 1.15 = 1.495 at full speed), hence the
            // outer clamp. Example: configured 1 at Medium and full speed gives 0.55 * 1.15 =
            // 0.6325. Low always returns 0.
            return Clamp01(
                Clamp01(Sanitize(configured))
                * qualityScale
                * Lerp(0.45f, 1.15f, Clamp01(Sanitize(speed01))));
        }

        // Medium cannot reach three (0.58 expected at speed 1); Cinematic alone reaches
        // three (1.49 expected). A x0.6..1.9 speed factor on Medium could never add a
        // second branch and existed only to be constant.
        /// <summary>Branches off one trail (0..3, Medium at most two); a fork must never vanish.</summary>
        public static int BranchCount(int maximum, float sample)
        {
            // The maximum is clamped to 0..3. A cap of 0 or 1 is returned as is, so a cap of 1
            // always yields exactly one branch. Above that, samples below 0.68 give 1, samples
            // below 0.93 give 2, and the rest give 3, then the cap applies. The result is never 0
            // when the cap is at least 1.
            var ceiling = maximum < 0 ? 0 : maximum > 3 ? 3 : maximum;
            if (ceiling <= 1)
            {
                return ceiling;
            }
            var value = Clamp01(Sanitize(sample));
            var count = value < 0.68f ? 1 : value < 0.93f ? 2 : 3;
            return count <= ceiling ? count : ceiling;
        }
        public static float BranchLengthFraction(float sample)
        {
            return Lerp(0.15f, 0.4f, Clamp01(Sanitize(sample)));
        }
        /// <summary>Where along the trail the fork leaves, 12..55 %; the head fired a fork off every parent.</summary>
        public static float BranchOriginFraction(float sample)
        {
            // The upper end is AtmosphericSpeedFloor, so the range is 0.12..0.55.
            return Lerp(0.12f, AtmosphericSpeedFloor, Clamp01(Sanitize(sample)));
        }
        public static float BranchAngleRadians(float sample)
        {
            return Lerp(0.35f, 0.9f, Clamp01(Sanitize(sample)));
        }

        /// <summary>
        /// Invariant 5: to the camera a long streak is foreshortened to a near-vertically
        /// flat beam, so its only safe mark is edge width. This is the hard ceiling at
        /// every scalar quality multiplier and every speed.
        /// From photographed references the mark has to separate from the zero-width
        /// segments it is built from: a streak that stayed thin is what read as black
        /// nothing rather than a bolt against the night sky. 0.05 of length measured
        /// 3 cm at an 87 cm streak, 10 cm on the wide-X side, 44 % visibility vs A018500.
        /// </summary>
        public static float WidthCeiling(float lengthMetres)
        {
            // The ceiling is five percent of length with a 1.5 mm floor, so an 87 cm streak caps
            // at 4.35 cm. A non-finite or negative length gets the floor.
            return Math.Max(0.0015f, Math.Max(0f, Sanitize(lengthMetres)) * 0.05f);
        }

        /// <summary>
        /// Three factors multiply here: speed gives 0.02..0.038, the sample gives 0.8..1.3, and
        /// intensity is clamped to 0.1..2. A non-finite intensity sanitises to 0 and lands on 0.1.
        /// The widest result is 0.038 * 1.3 * 2 ≈ 0.099.
        /// </summary>
        public static float CoreWidth(float intensity, float speed01, float sample)
        {
            // 60% of the weather core's 0.2 at full speed: the whole bolt is a thunderbolt
            // now, and its forks are what keep it branching rather than a thick beam.
            // Each speed:1.3 is the charge lid, where the eye has had one travel second
            // to find the bolt and so reads the cluster forming behind its hand. Showing
            // it first was the appear-fast, charge-last order.
            return Lerp(TipWidthFraction, 0.038f, Clamp01(Sanitize(speed01)))
                * Lerp(AtmosphericIntervalSeconds, 1.3f, Clamp01(Sanitize(sample)))
                * Clamp(Sanitize(intensity), 0.1f, 2f);
        }

        // Multiplier on the CORE width for the soft glow stack under it, so the bolt
        // reads as a brilliant line rather than a bare hyphen on black. Derived from the same
        // 0.048 that the renderer used to hard-code; clamped so a stray config cannot
        // turn the glow into a grey slab (~0.126 at speed, ~0.132 at width 0.21).
        public static float GlowWidthScale(float glowIntensity)
        {
            // Glow intensity is clamped to 0..3, giving 2.2..5.5 times the core width, with 3.3 at
            // intensity 1.
            return Clamp(2.2f + Clamp(Sanitize(glowIntensity), 0f, 3f) * 1.1f, 1.2f, 6f);
        }

        /// <summary>
        /// Brightness for a trail arc, clamped to 0..1. The weather renderer's own
        /// 0.2 and 2.4 multipliers apply on top.
        /// </summary>
        // Was: 1.05 x lerp(0.6, 1.65, speed) x 0.78..1.12, default 1, intensity
        // 0.1..3. The floor was 2.46 at rest and 6.90 at full throw, both pinned by the
        // 1.35 clamp: the intensity and speed knobs moved pixels-of-alpha for nothing,
        // which was why the trail would not get any brighter no matter what was raised.
        public static float ArcBrightness(float intensity, float speed01, float sample)
        {
            // This is the product of speed 0.6..1, sample 0.72..1.15 and intensity 0.1..2, clamped
            // to 1. Example: intensity 1 at full speed with a mid sample gives 0.935. At intensity
            // 2 most samples saturate at 1.
            var speed = Clamp01(Sanitize(speed01));
            return Clamp01(
                Lerp(0.6f, 1f, speed)
                * Lerp(0.72f, 1.15f, Clamp01(Sanitize(sample)))
                * Clamp(Sanitize(intensity), 0.1f, 2f));
        }

        // Was configured^2 x 0.55 at full speed: at 70 180 atmospheric activity totalled
        // 4.54/s (3.5 trail plus 1.04 atmospheric), and 54% of arcs lacked a kink, so
        // long uninterrupted straight bolts were the commonest outcome.
        public static float AtmosphericChance(float configured, float speed)
        {
            var speed01 = Clamp01(Sanitize(speed));
            if (speed01 <= AtmosphericSpeedFloor)
            {
                // The chance is zero at or below AtmosphericSpeedFloor (0.55). Above it, the
                // remaining 0.45 is renormalised to 0..1 and eased, so speed 0.775 gives half the
                // configured chance.
                return 0f;
            }
            var normalised = (speed01 - AtmosphericSpeedFloor) / (1f - AtmosphericSpeedFloor);
            var eased = SmoothStep(normalised);
            return Clamp01(Clamp01(Sanitize(configured)) * eased);
        }

        // Was 5..16 m: at rest over open terrain it read empty black, because the
        // satisfying portion was all the way out at 16.
        public static float AtmosphericRangeMetres(float speed01)
        {
            // The backing range only: the punchy gain is lit-only and normalised, so a
            // longer range no longer cools its 25-33 m band. Rest..throw is 9..22 m,
            // inside that punchy band so the discharge reread as distant or monochrome.
            return Lerp(9f, 22f, Clamp01(Sanitize(speed01)));
        }

        /// <summary>
        /// A non-positive maximum counts as a budget of 0, so any non-negative active count is
        /// already at budget.
        /// </summary>
        public static bool AtArcBudget(int activeArcs, int maximumArcs)
        {
            return activeArcs >= Math.Max(0, maximumArcs);
        }

        // Cinematic lights every 7th arc because it spawns twice as many, keeping the
        // chamber's light count flat across quality tiers.
        public static int LightEveryNthArc(LightningTrailQuality quality)
        {
            switch (quality)
            {
                case LightningTrailQuality.Cinematic: return 7;
                case LightningTrailQuality.Medium: return 14;
                // Low returns 0, which ShouldLightArc treats as never lighting.
                case LightningTrailQuality.Low: return 0;
                default: return 10;
            }
        }

        // Thinned again after playthrough 11: **each of these point lights is
        // HDRP-forward-lit over the whole scene**, per every foliage surface,
        // rock and prop - the whole screen flashing in step with the
        // charge rhythm. 140 180 showed "whole screen flashing thrice at every
        // charge cycle", so Medium skips more arcs. The shadowless
        // trance crack no longer lights at all (its 1.5..5 m reach cannot
        // read as a lit outdoor surface; it kept its 120 drain price).
        public static int LocalLightEveryNthArc(LightningTrailQuality quality)
        {
            switch (quality)
            {
                case LightningTrailQuality.Cinematic: return 8;
                case LightningTrailQuality.Medium: return 18;
                case LightningTrailQuality.Low: return 0;
                default: return 12;
            }
        }

        /// <summary>True on each Nth arc, counted per mount.</summary>
        public static bool ShouldLightArc(int arcOrdinal, int everyNth)
        {
            // Ordinal 0 lights, so a mount's first arc always lights while lighting is on.
            // Negative ordinals and a non-positive N never light. Example with N 14: ordinals 0,
            // 14 and 28 light.
            return everyNth > 0 && arcOrdinal >= 0 && (arcOrdinal % everyNth) == 0;
        }

        /// <summary>
        /// World-light scale for an arc light, like the weather discharge's own lighting
        /// but with deliberately higher coefficients than the shared playtest value.
        ///
        /// Why higher than the weather equivalent: the brief asks for visibly lit
        /// surroundings, and where weather is quite dark at night with this scale at only
        /// 9.6 lx - close to invisible - the night-terrain probe needs something
        /// noticeably greater. Roughly 0.55 holds within 3 Unity units of an
        /// arc from 30-110 m at all six time-of-day markers, but day dusk is
        /// still only 556/507 lx - visible gameplay light, not stage
        /// lighting - which keeps the brief's "do not stage lighting" inside it
        /// while showing a clear delta.
        /// </summary>
        public static float LightScale(float lightIntensity, float speed01, float arcBrightness)
        {
            // The scale combines intensity 0..3, speed 0.18..0.42 and brightness 0..1, capped at
            // 0.75. Example: intensity 1 at full speed and brightness 1 gives 0.42, while
            // intensity 2 would give 0.84 and is capped.
            return Clamp(
                Clamp(Sanitize(lightIntensity), 0f, 3f)
                * Lerp(0.18f, 0.42f, Clamp01(Sanitize(speed01)))
                * Clamp01(Sanitize(arcBrightness)),
                0f, 0.75f);
        }

        /// <summary>
        /// How long the light stays up. Tied to the arc itself going a little longer so
        /// the lit surroundings fade with the bolt rather than being snapped off.
        /// </summary>
        public static float LightDuration(float arcLifetimeSeconds)
        {
            // The light lasts 1.4 times the arc lifetime, held within 0.1..0.35 s. Every lifetime
            // above 0.25 s gets 0.35 s, and every lifetime under about 0.071 s gets 0.1 s.
            return Clamp(Math.Max(0f, Sanitize(arcLifetimeSeconds)) * 1.4f, 0.1f, 0.35f);
        }

        /// <summary>
        /// A discharge arc's brightness shape over its age as a fraction of its
        /// lifetime: a near-instant peak at 0.04 of life, an exponential fall, a brief
        /// re-flare around 0.18 of life, and a linear fade to zero over the last 0.28.
        /// </summary>
        public static float FadeEnvelope(float normalizedAge)
        {
            var t = Clamp01(Sanitize(normalizedAge));
            // Ages of exactly 0 and 1 return 0, as does a non-finite age (which sanitises to 0),
            // so a fresh or finished arc is dark.
            if (t <= 0f || t >= 1f)
            {
                return 0f;
            }
            var attack = t < 0.04f
                ? t / 0.04f
                : 1f;
            // Decay is 1 at t = 0.04 and slightly above 1 before it, which the attack ramp and
            // final clamp absorb. By t = 0.72 it has fallen to about 0.025, before the linear fade
            // starts.
            var decay = (float)Math.Exp(-5.2f * (t - 0.04f) / 0.96f);
            // The re-flare is a Gaussian bump of up to 1.3 times, centred on t = 0.18 and about
            // ±0.056 wide at half height. There the result is roughly 0.47 * 1.3 ≈ 0.61.
            var nearPeak = t - 0.18f;
            // The split-second window reads as its own short flare, not as the same
            // broken streak relighting.
            var splits = 1f + 0.3f * (float)Math.Exp(-220f * nearPeak * nearPeak);
            // The linear fade reaches 0 at t = 1, matching the early return there.
            var fall = t > 0.72f ? (1f - t) / 0.28f : 1f;
            return Clamp01(attack * decay * splits * fall);
        }

        /// <summary>Flicker rate scale from run speed; standing still stays slow.</summary>
        public static float FlickerRateScale(float speed01)
        {
            // The rest rate is AtmosphericIntervalSeconds (0.8), rising linearly to 1.4.
            return Lerp(AtmosphericIntervalSeconds, 1.4f, Clamp01(Sanitize(speed01)));
        }

        /// <summary>
        /// Electric flicker multiply over an arc's age, on top of its own fade, so
        /// the visible intermittent split-second airflow reads through
        /// compression. The cool-down and drain follow `FadeEnvelope` alone: they
        /// should hold steady, not pulse, an instrument meter.
        /// </summary>
        public static float Flicker(int seed, float age, float rate)
        {
            // Age and rate are floored at 0, which ValueNoise needs, because its integer cast acts
            // as a floor only for non-negative positions. The same seed, age and rate always give
            // the same value. Output stays within 0.64..1, so flicker dims an arc by at most 36 %.
            var phase = Math.Max(0f, Sanitize(age)) * Math.Max(0f, Sanitize(rate));
            var slow = ValueNoise(seed, phase);
            // XOR with a fixed mask gives the faster octave a different hash stream from the slow
            // one for the same seed.
            var fast = ValueNoise(seed ^ 0x5BD1, phase * 2.7f);
            return Clamp01(0.64f + 0.36f * (slow * 0.68f + fast * 0.32f));
        }

        /// <summary>Seconds between discharge bursts.</summary>
        public static float BurstIntervalSeconds(float sample)
        {
            return Lerp(1.3f, 4.2f, Clamp01(Sanitize(sample)));
        }

        /// <summary>Arcs in one burst, 2..3.</summary>
        public static int BurstArcCount(float sample)
        {
            // Three arcs occur only above 0.6, so a uniform sample yields three 40 % of the time.
            return Clamp01(Sanitize(sample)) > 0.6f ? 3 : 2;
        }

        /// <summary>
        /// How much brighter a burst arc is, so one discharge reads as the hammer
        /// gathering and releasing in a moment rather than as a run of drawn
        /// intervals. Two numbers back this: the interval scale above slows a burst's
        /// beats by up to 4x, so by itself the release looks like heavier crackle
        /// intervals rather than as one; this appends the gather-to-release step, as
        /// a multiplier on the same envelope rather than a separate descent.
        /// </summary>
        public static float BurstBrightnessScale
        {
            get { return 1.35f; }
        }

        public static float SmoothStep(float amount)
        {
            var clamped = Clamp01(Sanitize(amount));
            // This is the cubic ease 3x² − 2x³ on a clamped input: 0.25 gives 0.156 and 0.5 gives
            // 0.5, with zero slope at both ends.
            return clamped * clamped * (3f - 2f * clamped);
        }

        private static int Quantise(float expected, float sample, int ceiling)
        {
            // The integer part is kept, plus one when the sample falls below the fractional part,
            // so a uniform sample averages the expected value before the cap. Example for 2.3: 3
            // when sample < 0.3, otherwise 2. Negative or non-finite expectations give 0.
            var mean = Math.Max(0f, Sanitize(expected));
            var whole = (int)mean;
            if (Clamp01(Sanitize(sample)) < mean - whole)
            {
                whole += 1;
            }
            return Math.Min(whole, ceiling);
        }

        private static float ValueNoise(int seed, float position)
        {
            // Truncation equals floor only for non-negative positions. The blend is eased so the
            // noise has no kink at integer cells.
            var cell = (int)position;
            var blend = position - cell;
            var eased = blend * blend * (3f - 2f * blend);
            return Lerp(Hash01(seed, cell), Hash01(seed, cell + 1), eased);
        }

        /// <summary>
        /// This relies on integer multiplication wrapping, the C# default outside a checked
        /// context. Masking to 24 bits and dividing by 2^24 gives a value in [0, 1) that a float
        /// holds exactly.
        /// </summary>
        private static float Hash01(int seed, int step)
        {
            // Wider multipliers than the decay engine's two-input hash: flicker samples
            // low integer steps and the small ones collapsed.
            var combined = seed * 73856093 ^ step * 19349663;
            // The shifts go through uint so they are logical; a sign-extending shift would smear
            // the sign bit into the mix.
            combined = (combined ^ (int)((uint)combined >> 13)) * -1640531535;
            return (float)((uint)((combined ^ (int)((uint)combined >> 16)) & 0x00FFFFFF)) / 16777216f;
        }

        private static float Lerp(float from, float to, float amount) { return from + (to - from) * amount; }
        /// <summary>
        /// Infinity becomes 0 rather than a bound, so an infinite input behaves like zero input.
        /// </summary>
        private static float Sanitize(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value; }

        private static float Clamp01(float value)
        {
            // This does not catch NaN, because both comparisons are false and NaN passes through.
            // Every caller sanitises first.
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum) { return minimum; }
            if (value > maximum) { return maximum; }
            return value;
        }
    }
}
