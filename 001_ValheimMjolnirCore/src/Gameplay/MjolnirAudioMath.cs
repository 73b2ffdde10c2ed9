/*
 * Turns a sound cue into fixed playback settings and per-frame values. Profile maps each cue to a
 * ready-made set of volume and pitch ranges, distances, fade and retrigger timings and a voice
 * count. Level, ChainPitch and IsAudible all read from Profile. Approach moves a running value
 * toward a target over time. No state is kept, so calls can come in any order, and each call to
 * Profile builds a fresh value.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Immutable bundle of one cue's playback settings. Only this assembly can build one, through
    /// the internal constructor. The values are stored exactly as given and nothing here checks
    /// their ranges.
    /// </summary>
    public readonly struct MjolnirSoundProfile
    {
        internal MjolnirSoundProfile(
            bool loop, float quietVolume, float loudVolume,
            float lowPitch, float highPitch,
            float minimumDistance, float maximumDistance,
            float fadeSeconds, float retriggerSeconds, int voices)
        {
            Loop = loop;
            QuietVolume = quietVolume;
            LoudVolume = loudVolume;
            LowPitch = lowPitch;
            HighPitch = highPitch;
            MinimumDistance = minimumDistance;
            MaximumDistance = maximumDistance;
            FadeSeconds = fadeSeconds;
            RetriggerSeconds = retriggerSeconds;
            Voices = voices;
        }

        /// <summary>
        /// Looping cues here always have a positive FadeSeconds and a RetriggerSeconds of 0.
        /// One-shot cues have the reverse: FadeSeconds 0 and a positive RetriggerSeconds.
        /// </summary>
        public bool Loop { get; }
        /// <summary>
        /// QuietVolume and LoudVolume are the ends Level blends between. Every one-shot cue and
        /// both ambience loops set them equal, so intensity leaves their volume unchanged.
        /// </summary>
        public float QuietVolume { get; }
        public float LoudVolume { get; }
        public float LowPitch { get; }
        public float HighPitch { get; }
        public float MinimumDistance { get; }
        public float MaximumDistance { get; }
        public float FadeSeconds { get; }
        public float RetriggerSeconds { get; }
        public int Voices { get; }
    }

    /// <summary>
    /// Result of Level: the volume and pitch for one cue at one intensity.
    /// </summary>
    public readonly struct MjolnirSoundLevel
    {
        internal MjolnirSoundLevel(float volume, float pitch)
        {
            Volume = volume;
            Pitch = pitch;
        }

        public float Volume { get; }
        public float Pitch { get; }
    }

    /// <summary>
    /// Playback ranges for the ValheimMjolnir audio library. The upstream WAVs have
    /// different peak and noise floors, so every cue gets explicit local gain.
    /// Pitch only adds urgency and texture; the dedicated sources remain
    /// sufficiently strong and tonally coherent to stand on their own.
    /// </summary>
    public static class MjolnirAudioMath
    {
        public const float ChainPitchStep = 0.06f;
        public const float ChainPitchCeiling = 0.45f;

        /// <summary>
        /// Any cue value without its own case, including values outside the enum, falls to the
        /// default: a one-shot at 0.5 volume, pitch 1, audible to 50 m, 0.1 s retrigger, one voice.
        /// </summary>
        public static MjolnirSoundProfile Profile(MjolnirSoundCue cue)
        {
            switch (cue)
            {
                // The motion loops (recall, cyclone, flight charge, heavenfall descent) have the
                // widest quiet-to-loud and pitch spans, so intensity is most audible on them.
                case MjolnirSoundCue.RecallAcceleration:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.12f,
                        loudVolume: 0.7f,
                        lowPitch: 0.8f,
                        highPitch: 1.45f,
                        minimumDistance: 3f,
                        maximumDistance: 45f,
                        fadeSeconds: 0.25f,
                        retriggerSeconds: 0f,
                        voices: 1);
                case MjolnirSoundCue.CycloneRotation:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.25f,
                        loudVolume: 0.7f,
                        lowPitch: 0.9f,
                        highPitch: 1.3f,
                        minimumDistance: 2f,
                        maximumDistance: 30f,
                        fadeSeconds: 0.3f,
                        retriggerSeconds: 0f,
                        voices: 1);
                // Four voices and a 0.045 s retrigger let barrage hits overlap closely.
                case MjolnirSoundCue.BarrageImpact:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 0.55f,
                        loudVolume: 0.55f,
                        lowPitch: 0.95f,
                        highPitch: 1.2f,
                        minimumDistance: 5f,
                        maximumDistance: 55f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.045f,
                        voices: 4);
                case MjolnirSoundCue.ThunderClap:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 1f,
                        loudVolume: 1f,
                        lowPitch: 0.85f,
                        highPitch: 1.1f,
                        minimumDistance: 10f,
                        maximumDistance: 110f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.35f,
                        voices: 2);
                case MjolnirSoundCue.HeavenfallImpact:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 1f,
                        loudVolume: 1f,
                        lowPitch: 0.8f,
                        highPitch: 1f,
                        minimumDistance: 12f,
                        maximumDistance: 120f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.5f,
                        voices: 2);
                case MjolnirSoundCue.GroundSlamImpact:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 0.9f,
                        loudVolume: 0.9f,
                        lowPitch: 0.9f,
                        highPitch: 1.05f,
                        minimumDistance: 10f,
                        maximumDistance: 100f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.5f,
                        voices: 2);
                case MjolnirSoundCue.StormLine:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 0.5f,
                        loudVolume: 0.5f,
                        lowPitch: 0.9f,
                        highPitch: 1.15f,
                        minimumDistance: 8f,
                        maximumDistance: 80f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.07f,
                        voices: 3);
                case MjolnirSoundCue.ChainJump:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: ChainPitchCeiling,
                        loudVolume: ChainPitchCeiling,
                        lowPitch: 1f,
                        highPitch: 1.2f,
                        minimumDistance: 6f,
                        maximumDistance: 60f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.05f,
                        voices: 3);
                case MjolnirSoundCue.FlightCharge:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.18f,
                        loudVolume: 0.8f,
                        lowPitch: 0.7f,
                        highPitch: 1.5f,
                        minimumDistance: 2f,
                        maximumDistance: 35f,
                        fadeSeconds: 0.15f,
                        retriggerSeconds: 0f,
                        voices: 1);
                case MjolnirSoundCue.HeavenfallDescent:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.35f,
                        loudVolume: 0.95f,
                        lowPitch: 0.85f,
                        highPitch: 1.55f,
                        minimumDistance: 3f,
                        maximumDistance: 60f,
                        fadeSeconds: 0.1f,
                        retriggerSeconds: 0f,
                        voices: 1);
                case MjolnirSoundCue.GodOfThunderActivation:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 0.9f,
                        loudVolume: 0.9f,
                        lowPitch: 0.9f,
                        highPitch: 1f,
                        minimumDistance: 10f,
                        maximumDistance: 100f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 1f,
                        voices: 1);
                case MjolnirSoundCue.GodOfThunderAmbience:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.3f,
                        loudVolume: 0.3f,
                        lowPitch: 1f,
                        highPitch: 1f,
                        minimumDistance: 4f,
                        maximumDistance: 40f,
                        fadeSeconds: 0.5f,
                        retriggerSeconds: 0f,
                        voices: 1);
                case MjolnirSoundCue.StormSummon:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 1f,
                        loudVolume: 1f,
                        lowPitch: 0.7f,
                        highPitch: 0.9f,
                        minimumDistance: 14f,
                        maximumDistance: 140f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 1f,
                        voices: 2);
                case MjolnirSoundCue.StormAmbience:
                    return new MjolnirSoundProfile(
                        loop: true,
                        quietVolume: 0.2f,
                        loudVolume: 0.2f,
                        lowPitch: 0.85f,
                        highPitch: 0.85f,
                        minimumDistance: 6f,
                        maximumDistance: 50f,
                        fadeSeconds: 1.5f,
                        retriggerSeconds: 0f,
                        voices: 1);
                default:
                    return new MjolnirSoundProfile(
                        loop: false,
                        quietVolume: 0.5f,
                        loudVolume: 0.5f,
                        lowPitch: 1f,
                        highPitch: 1f,
                        minimumDistance: 5f,
                        maximumDistance: 50f,
                        fadeSeconds: 0f,
                        retriggerSeconds: 0.1f,
                        voices: 1);
            }
        }

        /// <summary>
        /// Volume follows the square root of intensity and pitch follows intensity linearly, so
        /// volume rises early while pitch climbs steadily. For RecallAcceleration at intensity
        /// 0.25, the root is 0.5, volume is 0.12 + 0.58 × 0.5 = 0.41, and pitch is 0.8 + 0.65 ×
        /// 0.25 ≈ 0.96. NaN, infinite or out-of-range intensity is clamped to 0..1 first.
        /// </summary>
        public static MjolnirSoundLevel Level(MjolnirSoundCue cue, float intensity)
        {
            var profile = Profile(cue);
            var value = Clamp01(intensity);
            var volume = Lerp(profile.QuietVolume, profile.LoudVolume, (float)Math.Sqrt(value));
            var pitch = Lerp(profile.LowPitch, profile.HighPitch, value);
            return new MjolnirSoundLevel(volume, pitch);
        }

        /// <summary>
        /// Chain pitch rises across successive jumps. Variation is additive and
        /// narrow so quiet world-hit cues remain electric rather than generic.
        /// </summary>
        public static float ChainPitch(int index)
        {
            // Zero and negative indices give the unraised ChainJump low pitch of 1.
            if (index <= 0)
            {
                return Profile(MjolnirSoundCue.ChainJump).LowPitch;
            }
            // Adds 0.06 per jump, capped at 0.45. Index 3 gives 1.18, index 7 gives 1.42, and
            // index 8 onward stays at 1.45. This cap is separate from the ChainJump profile's
            // HighPitch of 1.2, so index 4 (1.24) and later go above it.
            var raise = Math.Min(ChainPitchCeiling, ChainPitchStep * index);
            return Profile(MjolnirSoundCue.ChainJump).LowPitch + raise;
        }

        public static bool IsAudible(MjolnirSoundCue cue, float distance)
        {
            // Inclusive at the cue's MaximumDistance, so RecallAcceleration at exactly 45 counts
            // as audible. NaN or infinite distance never counts.
            return !IsNotFinite(distance) && distance <= Profile(cue).MaximumDistance;
        }

        /// <summary>
        /// Moves linearly toward the target by deltaTime / fadeSeconds per call, so a change of 1.0
        /// takes fadeSeconds in total. It stops at the target rather than overshooting. For
        /// example, current 0.2, target 0.7, fade 0.25 and delta 0.05 give a step of 0.2, so the
        /// result is 0.4.
        /// </summary>
        public static float Approach(float current, float target, float fadeSeconds, float deltaTime)
        {
            // Non-finite current, target or delta count as 0 from here on.
            var start = Finite(current);
            var goal = Finite(target);
            var elapsed = Finite(deltaTime);
            // A fade of zero, below zero or non-finite snaps straight to the target. That is the
            // path for the one-shot profiles, whose FadeSeconds is 0.
            if (fadeSeconds <= 0f || IsNotFinite(fadeSeconds))
            {
                return goal;
            }
            // With no time elapsed, or negative time, the value holds where it was.
            if (elapsed <= 0f)
            {
                return start;
            }

            var step = elapsed / fadeSeconds;
            return goal > start ? Math.Min(goal, start + step) : Math.Max(goal, start - step);
        }

        private static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * t;
        }

        private static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        private static float Finite(float value)
        {
            return IsNotFinite(value) ? 0f : value;
        }

        /// <summary>
        /// NaN and infinities map to 0 rather than to a bound, so a NaN intensity plays at the
        /// quiet and low ends.
        /// </summary>
        private static float Clamp01(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
        }
    }
}
