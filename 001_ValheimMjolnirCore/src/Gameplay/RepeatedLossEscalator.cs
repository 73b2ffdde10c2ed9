using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct RepeatedLossSettings
    {
        /// <summary>
        /// A first withdrawal is a warning, never an exit. One quarter is a
        /// real and legible first cost without convincingly simulating ruin.
        /// </summary>
        public const float DefaultFirstShare = 0.25f;

        /// <summary>Each renewed withdrawal doubles the share.</summary>
        public const float DefaultGrowth = 2f;

        /// <summary>
        /// Ten minutes without a renewed withdrawal resets the streak.
        /// </summary>
        public const float DefaultWindowSeconds = 600f;

        public RepeatedLossSettings(
            float firstShare, float growth, float windowSeconds)
        {
            // Non-finite inputs fall back to the defaults. The floors make the first share never
            // zero and keep growth from ever shrinking a share. A window of 0 continues a streak
            // only at the same timestamp.
            FirstShare = Clamp(firstShare, 0.01f, 1f, DefaultFirstShare);
            Growth = Clamp(growth, 1f, 8f, DefaultGrowth);
            WindowSeconds = Clamp(
                windowSeconds, 0f, 3600f, DefaultWindowSeconds);
        }

        public static RepeatedLossSettings Default
            => new RepeatedLossSettings(
                DefaultFirstShare, DefaultGrowth, DefaultWindowSeconds);

        public float FirstShare { get; }
        public float Growth { get; }
        public float WindowSeconds { get; }

        private static float Clamp(
            float value, float minimum, float maximum, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? fallback
                : Math.Min(maximum, Math.Max(minimum, value));
        }
    }

    /// <summary>
    /// Each renewed withdrawal of one deed within the window costs
    /// exponentially more: 25% → 50% → 100% with the default settings.
    /// </summary>
    public sealed class RepeatedLossEscalator
    {
        private RepeatedLossSettings settings;
        private readonly Dictionary<WorthinessDeed, Streak> streaks
            = new Dictionary<WorthinessDeed, Streak>();

        public RepeatedLossEscalator(in RepeatedLossSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Replace policy values atomically; streaks remain to continue under
        /// the validated new growth/window. They can be cleared with
        /// <see cref="Reset"/>.
        /// </summary>
        public void Retune(in RepeatedLossSettings replacement)
        {
            settings = replacement;
        }

        /// <summary>
        /// The share to withdraw NOW for a denied deed. Records and advances
        /// the streak.
        /// </summary>
        public float Record(WorthinessDeed deed, float now)
        {
            if (deed == WorthinessDeed.None)
            {
                // None records nothing and returns a full share.
                return 1f;
            }

            // A non-finite time is recorded as 0.
            float moment = float.IsNaN(now) || float.IsInfinity(now) ? 0f : now;
            int repeats = 0;
            if (streaks.TryGetValue(deed, out Streak open)
                // A streak continues only inside the window; a timestamp from
                // the future (a clock that restarted) voids it.
                && moment - open.LastAt <= settings.WindowSeconds
                && moment >= open.LastAt)
            {
                repeats = open.Repeats + 1;
            }

            // Every call overwrites the streak with the current time, so the window runs from the
            // latest withdrawal, not the first.
            streaks[deed] = new Streak(moment, repeats);
            return ShareAt(repeats);
        }

        /// <summary>The share for the Nth consecutive withdrawal, before recording.</summary>
        public float ShareAt(int repeats)
        {
            // With defaults, repeats 0, 1, 2 give 0.25, 0.5, 1. The early return stops multiplying
            // once the share reaches 1, so larger repeat counts stay at 1.
            if (repeats <= 0)
            {
                return settings.FirstShare;
            }

            float share = settings.FirstShare;
            for (int withdrawn = 0; withdrawn < repeats; withdrawn++)
            {
                share *= settings.Growth;
                if (share >= 1f)
                {
                    return 1f;
                }
            }

            return Math.Min(1f, share);
        }

        /// <summary>
        /// Drop every streak. Not called on a retune: streaks continue under
        /// the new policy rather than forgiving mid-ramp, which would turn an
        /// operator's config edit into a free lesson-clearing.
        /// </summary>
        public void Reset() => streaks.Clear();

        private readonly struct Streak
        {
            internal Streak(float lastAt, int repeats)
            {
                LastAt = lastAt;
                Repeats = repeats;
            }

            internal float LastAt { get; }
            internal int Repeats { get; }
        }
    }
}
