using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Throttles map-pin work without hiding the self-marker long enough for it to
    /// be mistaken for a missing per-player registration.
    /// </summary>
    public sealed class MapMarkerUpdateThrottle
    {
        private float nextUpdateAt;

        /// <summary>
        /// Returns true when the visible pin should be moved. The caller keeps its
        /// own last-applied position; stationary heartbeats simply decline.
        /// </summary>
        public bool ShouldRefresh(
            float now, float intervalSeconds, bool positionChanged, bool force = false)
        {
            // force skips the wait. Any call past the gate restarts the interval even when the
            // position is unchanged and false is returned, so a stationary heartbeat still uses up
            // the slot.
            if (!force && now < this.nextUpdateAt)
            {
                return false;
            }

            this.nextUpdateAt = now + Math.Max(0f, intervalSeconds);
            return positionChanged;
        }

        public void Reset()
        {
            // Zero lets the next call at any non-negative time pass.
            this.nextUpdateAt = 0f;
        }
    }
}
