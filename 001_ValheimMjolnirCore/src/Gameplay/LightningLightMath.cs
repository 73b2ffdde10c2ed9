using System;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Peak emission of one local light for a phase at a normalized progress value.</summary>
    public readonly struct LightningLightProfile
    {
        internal LightningLightProfile(float intensity, float range, float flicker)
        {
            Intensity = intensity;
            Range = range;
            Flicker = flicker;
        }

        /// <summary>Total emission at full environmental exposure, in Unity light intensity units.</summary>
        public float Intensity { get; }
        /// <summary>Illumination radius in metres before environmental damping.</summary>
        public float Range { get; }
        /// <summary>Amplitude of per-frame brightness variation in [0, 1].</summary>
        public float Flicker { get; }
    }

    /// <summary>Pure arithmetic behind every Mjolnir light source. Never touches Unity, Harmony or ZNet.</summary>
    public static class LightningLightMath
    {
        /// <summary>Share of a strike's life spent rising to its peak.</summary>
        public const float RiseFraction = 0.05f;
        /// <summary>Life fraction at which the re-strike flash occurs.</summary>
        public const float RestrikeAt = 0.28f;
        private const float DecayRate = 9f;
        private const float RestrikeGain = 1.3f;
        private const float RestrikeSharpness = 400f;
        private const float CutoffFraction = 0.85f;
        private const float NightAmbient = 0.04f;
        private const float DayAmbient = 0.4f;
        private const float NightExposure = 0.5f;
        private const float DayExposure = 1.35f;
        private const float ClearFogDensity = 0.004f;
        private const float ThickFogDensity = 0.045f;
        private const float FoggedRangeScale = 0.7f;
        private const float InteriorRangeScale = 0.6f;
        private const float InteriorExposureScale = 0.7f;

        /// <summary>Multiplier applied to an active strike's profile at <paramref name="normalizedAge"/> in [0, 1].</summary>
        public static float StrikeEnvelope(float normalizedAge)
        {
            // NaN maps to age 0, so a bad age gives no light.
            float age = Clamp01(normalizedAge);
            // Both ends return zero, so a strike starts and finishes dark.
            if (age <= 0f || age >= 1f)
            {
                return 0f;
            }

            // Linear rise over the first 5 percent of life: age 0.025 gives 0.5.
            float rise = age < RiseFraction ? age / RiseFraction : 1f;
            // Both branches give 1 at age 0.05, so the curve has no jump there. Age 0.28 gives
            // exp(-2.07), about 0.13.
            float decay = age <= RiseFraction ? 1f : (float)Math.Exp(-DecayRate * (age - RiseFraction));
            float offset = age - RestrikeAt;
            // A Gaussian bump centred on RestrikeAt with peak factor 2.3. At 0.05 from the centre
            // it falls to 1 + 1.3 * e^-1, about 1.48.
            float restrike = 1f + RestrikeGain * (float)Math.Exp(-RestrikeSharpness * offset * offset);
            // A linear fade over the last 15 percent, so age 1 reaches zero without a jump.
            float cutoff = age > CutoffFraction ? (1f - age) / (1f - CutoffFraction) : 1f;
            return rise * decay * restrike * cutoff;
        }

        /// <summary>Exposure multiplier in [0.35, 1.35]; lower at night and in interiors where lightning is the only scene light.</summary>
        public static float ExposureScale(float ambientLuminance, bool interior)
        {
            // Ambient at or below 0.04 counts as night and at or above 0.4 as day. An ambient of
            // 0.22 gives 0.925 exposure.
            float day = Clamp01((FiniteNonNegative(ambientLuminance) - NightAmbient) / (DayAmbient - NightAmbient));
            float scale = NightExposure + (DayExposure - NightExposure) * day;
            // Interior multiplies by 0.7, giving 0.35 at night and about 0.95 by day.
            return interior ? scale * InteriorExposureScale : scale;
        }

        /// <summary>Range multiplier in [0.42, 1] that shortens the radius in fog, so the visible edge stays correct.</summary>
        public static float RangeScale(float fogDensity, bool interior)
        {
            // Fog density 0.004 keeps full range, and 0.045 or more cuts it to 0.7. Interior then
            // scales by 0.6, down to 0.42.
            float density = Clamp01((FiniteNonNegative(fogDensity) - ClearFogDensity) / (ThickFogDensity - ClearFogDensity));
            float scale = 1f + (FoggedRangeScale - 1f) * density;
            return interior ? scale * InteriorRangeScale : scale;
        }

        /// <summary>The constant mood profile of a phase at normalized progress <paramref name="normalized"/> in [0, 1].</summary>
        public static LightningLightProfile Profile(MjolnirLightPhase phase, float normalized)
        {
            // Clamping u keeps every interpolated value between its two listed endpoints.
            float u = Clamp01(normalized);
            switch (phase)
            {
                case MjolnirLightPhase.Idle:
                    return new LightningLightProfile(0.26f, 2.8f, 0.35f);
                case MjolnirLightPhase.Equipped:
                    return new LightningLightProfile(0.45f, 3.4f, 0.40f);
                case MjolnirLightPhase.Charging:
                    // Intensity follows u squared, so half charge gives only 0.26 + 0.84 * 0.25 =
                    // 0.47.
                    return new LightningLightProfile(Lerp(0.26f, 1.10f, u * u), Lerp(2.6f, 5.5f, u), Lerp(0.45f, 0.75f, u));
                case MjolnirLightPhase.Throwing:
                    return new LightningLightProfile(0.55f, 4.0f, 0.60f);
                case MjolnirLightPhase.Recalling:
                    return new LightningLightProfile(0.60f, 4.5f, 0.65f);
                case MjolnirLightPhase.Flying:
                    return new LightningLightProfile(Lerp(0.68f, 0.98f, u), Lerp(4.5f, 7.0f, u), Lerp(0.55f, 0.80f, u));
                case MjolnirLightPhase.Slamming:
                    return new LightningLightProfile(1.30f, 7.5f, 0.90f);
                case MjolnirLightPhase.StormCalling:
                    // The cubic keeps intensity dim until late: u 0.5 gives 0.22 + 1.03 * 0.125,
                    // about 0.35.
                    return new LightningLightProfile(Lerp(0.22f, 1.25f, u * u * u), Lerp(2.8f, 9.0f, u), Lerp(0.40f, 0.95f, u));
                default:
                    // Unlisted phases fall back to a dimmer profile than Idle.
                    return new LightningLightProfile(0.16f, 2.2f, 0.35f);
            }
        }

        /// <summary>Fixed ordering rank of a phase; higher ranks always win simultaneous arbitration.</summary>
        public static int Priority(MjolnirLightPhase phase)
        {
            switch (phase)
            {
                case MjolnirLightPhase.Idle: return 0;
                case MjolnirLightPhase.Equipped: return 1;
                case MjolnirLightPhase.Charging:
                case MjolnirLightPhase.Throwing:
                // These three share rank 2, so rank alone does not order them against each other.
                case MjolnirLightPhase.Recalling: return 2;
                case MjolnirLightPhase.Flying:
                case MjolnirLightPhase.StormCalling: return 3;
                case MjolnirLightPhase.Slamming: return 4;
                default: return 0;
            }
        }

        private static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * t;
        }

        private static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        private static float FiniteNonNegative(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Max(0f, value);
        }

        private static float Clamp01(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
        }
    }
}
