/*
 * Turns worthiness deeds into local feedback. Every recorded deed notifies the current resting
 * site with its raven cue, and qualifying deeds are queued as top-left player messages. The
 * constructor subscribes to DeedRecorded, and Dispose unsubscribes and empties the queue. Tick
 * must be called regularly. It shows at most one queued message per call, then waits the
 * configured spacing before the next one.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Presentation;

using Deed = ValheimMjolnir.Core.Gameplay.WorthinessDeed;

/// <summary>
/// Local feedback for recorded worthiness deeds: a raven cue for the resting site
/// and one short message per deed, spaced out and capped at eight queued, so a long
/// combat does not spam.
/// </summary>
internal sealed class MjolnirDeedNotifier : IDisposable
{
    private readonly MjolnirConfig config;
    private readonly MjolnirWorthinessService worthiness;
    private readonly Queue<Pending> queued = [];
    /// <summary>
    /// Tick shows nothing before this time. It starts at 0, so the first queued message appears on
    /// the next Tick.
    /// </summary>
    private float nextMessage;

    internal MjolnirDeedNotifier(MjolnirConfig config, MjolnirWorthinessService worthiness)
    {
        this.config = config;
        this.worthiness = worthiness;
        worthiness.DeedRecorded += OnDeedRecorded;
    }

    internal void Tick()
    {
        if (queued.Count == 0 || Time.time < nextMessage)
        {
            return;
        }

        // A negative spacing counts as zero.
        nextMessage = Time.time + Math.Max(0f, config.DeedNotificationSpacing.Value);
        Pending pending = queued.Dequeue();
        Show(pending.Player, pending.Deed, pending.Delta);
    }

    private static ValheimMjolnir.Core.Gameplay.MjolnirRavenCue CueFor(Deed deed)
    {
        return deed switch
        {
            Deed.FelledAGuardian => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.GuardianFelled,
            Deed.StruckHelplessCreature => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.StruckHelpless,
            Deed.DiedInHubris => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.DiedInHubris,
            Deed.SparedFleeingFoe => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.SparedFoe,
            Deed.ShieldedAnother => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.ShieldedAnother,
            Deed.HeldTheLine => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.HeldTheLine,
            Deed.DefeatedStrongerFoe => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.FelledStrongerFoe,
            Deed.DiedFighting => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.DiedFighting,
            _ => ValheimMjolnir.Core.Gameplay.MjolnirRavenCue.None
        };
    }

    private void OnDeedRecorded(Player player, Deed deed, float delta)
    {
        // The cue goes out for every deed, before the message filters below. Deeds without a
        // mapping send None.
        ValheimMjolnir.Gameplay.MjolnirRestingSite.Current?.Notify(CueFor(deed));
        // Drops the message when notifications or messages are off, when the change is smaller
        // than 0.1, or when eight are already waiting. A dropped deed is never queued later.
        if (!config.ShowDeedNotifications.Value
            || config.Messages.Value == ValheimMjolnir.Contracts.MessageMode.Off
            || Math.Abs(delta) < 0.1f
            || queued.Count >= 8)
        {
            return;
        }

        queued.Enqueue(new Pending(player, deed, delta));
    }

    private static void Show(Player player, Deed deed, float delta)
    {
        try
        {
            // A queued player may have been destroyed by the time its message comes up.
            if (player == null || !player)
            {
                return;
            }

            string label = MjolnirPowerNames.Localize(MjolnirPowerNames.DeedToken(deed));
            if (string.IsNullOrEmpty(label))
            {
                return;
            }

            // The sign and the absolute value are formatted separately, with invariant culture.
            // For example, delta -1.34 shows the label, two spaces, then -1.3.
            string sign = delta >= 0 ? "+" : "-";
            string amount = Math.Abs(delta).ToString("0.0", CultureInfo.InvariantCulture);
            player.Message(MessageHud.MessageType.TopLeft, $"{label}  {sign}{amount}");
        }
        catch (Exception)
        {
            // Feedback is optional; never let it break gameplay.
        }
    }

    public void Dispose()
    {
        worthiness.DeedRecorded -= OnDeedRecorded;
        queued.Clear();
    }

    private readonly struct Pending
    {
        internal Player Player { get; }
        internal Deed Deed { get; }
        internal float Delta { get; }

        internal Pending(Player player, Deed deed, float delta)
        {
            Player = player;
            Deed = deed;
            Delta = delta;
        }
    }
}
