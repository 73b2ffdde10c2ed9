/*
 * Counts how long a held hammer stays nearly still and latches IsStationary once that time reaches
 * requiredSeconds. Update is meant to run each frame. An ineligible frame, a non-finite speed, or
 * a speed at or above movementSpeed resets the count. A speed at or below stationarySpeed adds
 * time, and a speed between the two keeps the count without adding.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Owns the anti-spam latch for a stationary held-hammer gesture. Time
    /// accumulates only at or below the stationary speed; reaching the movement
    /// speed resets it.
    /// </summary>
    public sealed class StationaryHammerTracker
    {
        private readonly float requiredSeconds;
        private readonly float stationarySpeed;
        private readonly float movementSpeed;

        public StationaryHammerTracker(
            float requiredSeconds, float stationarySpeed, float movementSpeed)
        {
            if (requiredSeconds < 0f) throw new ArgumentOutOfRangeException("requiredSeconds");
            if (stationarySpeed < 0f) throw new ArgumentOutOfRangeException("stationarySpeed");
            // Requiring movementSpeed ≥ stationarySpeed keeps the hold-steady band between them
            // from being negative.
            if (movementSpeed < stationarySpeed) throw new ArgumentOutOfRangeException("movementSpeed");

            this.requiredSeconds = requiredSeconds;
            this.stationarySpeed = stationarySpeed;
            this.movementSpeed = movementSpeed;
        }

        public float StationarySeconds { get; private set; }
        public bool IsStationary { get; private set; }

        public bool Update(float deltaSeconds, float speed, bool eligible)
        {
            if (!eligible || !IsFinite(speed) || speed >= movementSpeed)
            {
                Reset();
                return false;
            }
            if (speed <= stationarySpeed)
            {
                // A negative delta adds nothing, so the count never shrinks except through Reset.
                StationarySeconds += Math.Max(0f, deltaSeconds);
            }

            // In the band between the two speeds, a reached latch stays true. With requiredSeconds
            // 0, any eligible frame below movementSpeed returns true.
            IsStationary = StationarySeconds >= requiredSeconds;
            return IsStationary;
        }

        public void Reset()
        {
            StationarySeconds = 0f;
            IsStationary = false;
        }

        private static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
