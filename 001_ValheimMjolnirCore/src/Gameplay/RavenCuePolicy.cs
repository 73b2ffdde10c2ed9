using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Per-player bookkeeping for Huginn's cues: a cue is spoken at most once
    /// EVER, and at most one Huginn line exists at a time. The state is in-memory.
    /// </summary>
    public sealed class RavenCuePolicy
    {
        /// <summary>
        /// Minimum time between two spoken cues.
        /// </summary>
        public const float MinimumGapSeconds = 20f;

        /// <summary>
        /// Grows only through MarkSpent and Commit and shrinks only on Reset, so a cue stays spent
        /// for this object's lifetime.
        /// </summary>
        private readonly HashSet<MjolnirRavenCue> spent = new HashSet<MjolnirRavenCue>();
        /// <summary>
        /// Starts at negative infinity, so the very first cue always passes the gap check.
        /// </summary>
        private double lastSpokenAt = double.NegativeInfinity;

        /// <summary>
        /// Every cue that has a translation key; None is not listed.
        /// </summary>
        public static IReadOnlyList<MjolnirRavenCue> All { get; } = new[]
        {
            MjolnirRavenCue.SightedHammer, MjolnirRavenCue.RefusedByHammer,
            MjolnirRavenCue.LiftedHammer, MjolnirRavenCue.FirstFlight,
            MjolnirRavenCue.FirstStorm, MjolnirRavenCue.FullyWorthy,
            MjolnirRavenCue.FirstThrow, MjolnirRavenCue.FirstLeap,
            MjolnirRavenCue.GodOfThunder, MjolnirRavenCue.GuardianFelled,
            MjolnirRavenCue.StruckHelpless, MjolnirRavenCue.DiedInHubris,
            MjolnirRavenCue.WorthinessLost, MjolnirRavenCue.FirstSummon,
            MjolnirRavenCue.SparedFoe, MjolnirRavenCue.ShieldedAnother,
            MjolnirRavenCue.HeldTheLine, MjolnirRavenCue.FelledStrongerFoe,
            MjolnirRavenCue.DiedFighting
        };

        public int SpentCount => spent.Count;

        /// <summary>
        /// Marks a cue as spent without starting the cooldown.
        /// </summary>
        public void MarkSpent(MjolnirRavenCue cue)
        {
            // None is never stored, so it cannot inflate SpentCount.
            if (cue != MjolnirRavenCue.None)
            {
                spent.Add(cue);
            }
        }

        public bool IsSpent(MjolnirRavenCue cue) => spent.Contains(cue);

        public bool CanSpeak(MjolnirRavenCue cue, double nowSeconds)
        {
            // If the clock moves backwards past the last spoken time, the difference goes negative
            // and every cue waits until the clock passes lastSpokenAt + 20 again.
            return cue != MjolnirRavenCue.None
                && !spent.Contains(cue)
                && nowSeconds - lastSpokenAt >= MinimumGapSeconds;
        }

        /// <summary>
        /// Spend the cue and refresh the one-line cooldown only after its Huginn
        /// message has actually been sent.
        /// </summary>
        public void Commit(MjolnirRavenCue cue, double nowSeconds)
        {
            if (cue == MjolnirRavenCue.None)
            {
                return;
            }

            // Commit does not check CanSpeak. Callers that skip CanSpeak still spend the cue and
            // restart the gap.
            spent.Add(cue);
            lastSpokenAt = nowSeconds;
        }

        /// <summary>
        /// Spends the cue; false means it was already spent or a previous Huginn
        /// line is still within <see cref="MinimumGapSeconds"/>. Composite UI cues
        /// that want their actual message to decide the timestamp use
        /// <see cref="CanSpeak"/> and <see cref="Commit"/>.
        /// </summary>
        public bool TrySpeak(MjolnirRavenCue cue, double nowSeconds)
        {
            if (!CanSpeak(cue, nowSeconds))
            {
                return false;
            }
            Commit(cue, nowSeconds);
            return true;
        }

        public void Reset()
        {
            spent.Clear();
            // Clears both the spent set and the gap, so any cue can speak at once afterwards.
            lastSpokenAt = double.NegativeInfinity;
        }

        /// <summary>
        /// The translation key of each cue; empty for a cue without one.
        /// </summary>
        public static string KeyFor(MjolnirRavenCue cue) => cue switch
        {
            MjolnirRavenCue.SightedHammer => "raven_sighted",
            MjolnirRavenCue.RefusedByHammer => "raven_refused",
            MjolnirRavenCue.LiftedHammer => "raven_lifted",
            MjolnirRavenCue.FirstFlight => "raven_flight",
            MjolnirRavenCue.FirstStorm => "raven_storm",
            MjolnirRavenCue.FullyWorthy => "raven_worthy",
            MjolnirRavenCue.FirstThrow => "raven_throw",
            MjolnirRavenCue.FirstLeap => "raven_leap",
            MjolnirRavenCue.GodOfThunder => "raven_godofthunder",
            MjolnirRavenCue.GuardianFelled => "raven_guardian",
            MjolnirRavenCue.StruckHelpless => "raven_helpless",
            MjolnirRavenCue.DiedInHubris => "raven_hubris",
            MjolnirRavenCue.WorthinessLost => "raven_lost",
            MjolnirRavenCue.FirstSummon => "raven_summon",
            MjolnirRavenCue.SparedFoe => "raven_spared",
            MjolnirRavenCue.ShieldedAnother => "raven_shielded",
            MjolnirRavenCue.HeldTheLine => "raven_heldline",
            MjolnirRavenCue.FelledStrongerFoe => "raven_stronger",
            MjolnirRavenCue.DiedFighting => "raven_diedfighting",
            _ => string.Empty
        };
    }
}
