/*
 * Turns recorded worthiness deeds into player feedback. The constructor subscribes to the
 * service's DeedRecorded event. Each deed plays its raven cue on the current resting site at once,
 * then may be queued as a message. Messages are queued only when notifications are on, the change
 * is at least 0.1 and fewer than eight are waiting. Each Tick call shows at most one queued
 * message, once the configured spacing has passed. Dispose unsubscribes and drops anything still
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Presentation
{
    // Turns deeds the worthiness service recorded into local feedback: a one-line message and a raven
    // gesture. Consecutive messages are spaced so they do not cover one another.
    internal sealed class MjolnirDeedNotifier : IDisposable
    {
        private readonly MjolnirConfig config;
        private readonly MjolnirWorthinessService worthiness;
        private readonly Queue<Pending> queued = new Queue<Pending>();
        /// <summary>
        /// Game time before which Tick shows nothing; it starts at zero, so the first queued
        /// message appears on the first Tick.
        /// </summary>
        private float nextMessage;

        internal MjolnirDeedNotifier(MjolnirConfig config, MjolnirWorthinessService worthiness)
        {
            this.config = config;
            this.worthiness = worthiness;
            // The service keeps a reference to this notifier and keeps calling it until Dispose
            // removes this handler.
            worthiness.DeedRecorded += OnDeedRecorded;
        }

        internal void Tick()
        {
            if (queued.Count == 0 || UnityEngine.Time.time < nextMessage)
            {
                return;
            }

            // A negative spacing is clamped to zero, which lets one message out per Tick call;
            // e.g. spacing 1.5 at time 10 holds the next message until 11.5.
            nextMessage = UnityEngine.Time.time + Math.Max(0f, config.DeedNotificationSpacing.Value);
            Pending next = queued.Dequeue();
            Show(next.Player, next.Deed, next.Delta);
        }

        public void Dispose()
        {
            worthiness.DeedRecorded -= OnDeedRecorded;
            // Dropping waiting entries keeps a later Tick from showing stale deeds.
            queued.Clear();
        }

        /// <summary>
        /// Deeds not listed here map to MjolnirRavenCue.None.
        /// </summary>
        private static MjolnirRavenCue CueFor(WorthinessDeed deed)
        {
            switch (deed)
            {
                case WorthinessDeed.KillTroll: return MjolnirRavenCue.TrollCulled;
                case WorthinessDeed.KillFuling: return MjolnirRavenCue.FulingFelled;
                case WorthinessDeed.ClearLair: return MjolnirRavenCue.LairCleared;
                case WorthinessDeed.DiscoverShrine: return MjolnirRavenCue.ShrineRekindled;
                case WorthinessDeed.DiscoverTemple: return MjolnirRavenCue.SanctumFound;
                case WorthinessDeed.DiscoverBiome: return MjolnirRavenCue.BiomeAttuned;
                case WorthinessDeed.KillBoss: return MjolnirRavenCue.BossesSlain;
                case WorthinessDeed.SurviveNight: return MjolnirRavenCue.NightVigil;
                default: return MjolnirRavenCue.None;
            }
        }

        private void OnDeedRecorded(Player player, WorthinessDeed deed, float delta)
        {
            // The cue runs before every filter below, so it plays even when the message is
            // suppressed, too small or dropped; with no current resting site it is skipped.
            MjolnirRestingSite.Current?.Notify(CueFor(deed));

            if (!config.ShowDeedNotifications.Value || config.Messages.Value == MjolnirMessageDetail.None)
            {
                return;
            }

            // A magnitude below one printed point rounds to a meaningless "+0.0"; the raven cue still plays.
            if (Math.Abs(delta) < 0.1f)
            {
                return;
            }

            // Eight waiting messages is the cap.
            if (queued.Count >= 8)
            {
                // A burst larger than the feed can show drops the excess.
                return;
            }

            queued.Enqueue(new Pending(player, deed, delta));
        }

        private static void Show(Player player, WorthinessDeed deed, float delta)
        {
            // Any exception while building or sending the message is caught here, so Tick carries
            // on.
            try
            {
                // The implicit bool test is Unity's destroyed-object check, because the player may
                // be gone by the time a queued entry is shown.
                if (player == null || !player)
                {
                    return;
                }

                string line = MjolnirPowerNames.Localize(MjolnirPowerNames.DeedToken(deed));
                if (string.IsNullOrEmpty(line))
                {
                    return;
                }

                // For delta -2.34 this yields "-" and "2.3", so the line ends in "  -2.3"; the
                // invariant culture keeps the decimal point a dot.
                string sign = delta >= 0f ? "+" : "-";
                string magnitude = Math.Abs(delta).ToString("0.0", CultureInfo.InvariantCulture);
                player.Message(MessageHud.MessageType.TopLeft, line + "  " + sign + magnitude);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Holds the event arguments until Tick can show them.
        /// </summary>
        private readonly struct Pending
        {
            internal Pending(Player player, WorthinessDeed deed, float delta)
            {
                Player = player;
                Deed = deed;
                Delta = delta;
            }

            internal Player Player { get; }

            internal WorthinessDeed Deed { get; }

            internal float Delta { get; }
        }
    }
}
