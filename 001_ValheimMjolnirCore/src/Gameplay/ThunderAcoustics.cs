using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Deterministic math for the gap between a lightning flash and its
    /// thunder: the flash is seen at once while the sound lags by distance.
    /// </summary>
    public static class ThunderAcoustics
    {
        /// <summary>
        /// Speed of sound in metres per second (sea-level reference).
        /// </summary>
        public const float SpeedOfSound = 343f;

        /// <summary>
        /// Hard cap on the flash-to-thunder gap, so distant strikes are not
        /// announced several seconds late.
        /// </summary>
        public const float MaximumDelaySeconds = 6f;

        /// <summary>
        /// Finite, non-negative, capped seconds between flash and rumble
        /// for a strike at the given distance. NaN and non-positive
        /// distances announce immediately.
        /// </summary>
        public static float DelaySeconds(float distance)
        {
            // Positive infinity passes this check and lands on the cap below.
            if (float.IsNaN(distance) || distance <= 0f)
            {
                return 0f;
            }

            // Example: 686 m gives 2 s, and the 6 s cap is reached at 2058 m.
            float raw = distance / SpeedOfSound;
            return raw > MaximumDelaySeconds ? MaximumDelaySeconds : raw;
        }

        /// <summary>
        /// Perceived loudness from 0 to 1 with quadratic falloff, reaching
        /// zero at the audible range.
        /// </summary>
        public static float Volume(float distance, float audibleRange)
        {
            if (audibleRange <= 0f || float.IsNaN(distance))
            {
                return 0f;
            }

            if (distance <= 0f)
            {
                return 1f;
            }

            if (distance >= audibleRange)
            {
                return 0f;
            }

            // Example: half the audible range gives t 0.5 and volume 0.25.
            float t = 1f - distance / audibleRange;
            return t * t;
        }

        /// <summary>
        /// True when the strike's loudness is above a perceptual floor.
        /// </summary>
        public static bool IsAudible(float distance, float audibleRange)
        {
            // A volume above 0.01 means t is above 0.1, so strikes beyond 90% of the range are
            // inaudible. Keep this floor in step with TryResolve.
            return Volume(distance, audibleRange) > 0.01f;
        }

        /// <summary>
        /// Resolves delay and loudness together; returns false with both
        /// zeroed when the strike is not audible.
        /// </summary>
        public static bool TryResolve(
            float distance,
            float audibleRange,
            out float delaySeconds,
            out float volume)
        {
            volume = Volume(distance, audibleRange);
            // This is the same 0.01 floor as IsAudible, so the two always agree.
            if (volume <= 0.01f)
            {
                delaySeconds = 0f;
                volume = 0f;
                return false;
            }

            delaySeconds = DelaySeconds(distance);
            return true;
        }

        /// <summary>
        /// Pitch scale by distance: 1 nearby, falling linearly to 0.65 at
        /// the audible range. Non-positive distance keeps the native pitch.
        /// </summary>
        public static float PitchScale(float distance, float audibleRange)
        {
            if (audibleRange <= 0f || distance <= 0f || float.IsNaN(distance))
            {
                return 1f;
            }

            float t = distance / audibleRange;
            if (t > 1f)
            {
                t = 1f;
            }

            // Example: half the range gives 1 - 0.175 = 0.825.
            return 1f - 0.35f * t;
        }

        /// <summary>
        /// Distance between two flight positions.
        /// </summary>
        public static float Distance(FlightVector from, FlightVector to)
        {
            return (to - from).Magnitude;
        }

        /// <summary>
        /// Round a resolved delay to a grid (default 50 ms). Non-positive
        /// delays become zero; a non-positive grid leaves the delay as is.
        /// </summary>
        public static float Quantize(float delaySeconds, float grid = 0.05f)
        {
            if (grid <= 0f || delaySeconds <= 0f)
            {
                return delaySeconds <= 0f ? 0f : delaySeconds;
            }

            // Example: 0.537 s is 10.74 grid steps, which rounds to 11 and gives 0.55 s. Midpoints
            // round away from zero.
            return (float)(Math.Round(delaySeconds / grid, MidpointRounding.AwayFromZero) * grid);
        }
    }
}
