using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Identity;

namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Orders messages per sender, hammer and message kind.
///
/// Each stream is kept strictly monotonic: a repeated sequence number is a
/// duplicate and a lower one is stale.
/// </summary>
public sealed class NetSequenceGate
{
    /// <summary>
    /// There is one entry per sender, hammer and kind stream. Only ForgetSender and Clear ever
    /// shrink it.
    /// </summary>
    private readonly Dictionary<Key, long> highest = new Dictionary<Key, long>();

    /// <summary>
    /// Gets the count of tracked streams.
    /// </summary>
    public int TrackedStreams => highest.Count;

    /// <summary>
    /// Admit in place.
    /// </summary>
    /// <param name="message">The message to check.</param>
    /// <returns>An admission result.</returns>
    public NetRejectionReason Admit(in MjolnirNetMessage message)
    {
        if (message.Sequence == 0L)
        {
            // Sequence zero declares the peer has no ordering opinion on its
            // own messages. Allowed, and it cannot move the stream backwards
            // because it never touches the recorded high-water mark.
            return NetRejectionReason.None;
        }

        // Negative sequences are not special. They are recorded and compared like any other
        // nonzero value.
        Key key = new Key(message.SenderPeerId, message.Hammer, message.Kind);

        // The first message of a stream is accepted at any value and becomes the mark. If it is
        // 1000, a later 999 is Stale.
        if (!highest.TryGetValue(key, out long previous))
        {
            highest[key] = message.Sequence;
            return NetRejectionReason.None;
        }

        // Example with a recorded 7: a new 7 is Duplicate, 6 is Stale, and 9 is accepted and
        // recorded. Gaps are allowed.
        if (message.Sequence == previous)
        {
            return NetRejectionReason.Duplicate;
        }

        if (message.Sequence < previous)
        {
            return NetRejectionReason.Stale;
        }

        highest[key] = message.Sequence;
        return NetRejectionReason.None;
    }

    /// <summary>
    /// Drop all remembered position for one sender.
    ///
    /// A reconnecting peer restarts its sequence near zero, and keeping its
    /// old high-water mark would reject its messages until it climbed past it.
    /// </summary>
    /// <param name="senderPeerId">The sender whose streams should be forgotten.</param>
    /// <returns>The count removed.</returns>
    public int ForgetSender(long senderPeerId)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        // The list is created lazily, so an unknown sender allocates nothing.
        List<Key> doomed = null;
        foreach (KeyValuePair<Key, long> entry in highest)
        {
            if (entry.Key.Sender == senderPeerId)
            {
                (doomed ?? (doomed = new List<Key>())).Add(entry.Key);
            }
        }

        if (doomed == null)
        {
            return 0;
        }

        for (int i = 0; i < doomed.Count; i++)
        {
            highest.Remove(doomed[i]);
        }

        return doomed.Count;
    }

    /// <summary>Drop all sequence state.</summary>
    public void Clear()
    {
        highest.Clear();
    }

    /// <summary>
    /// The key holds the whole HammerIdentity. After NextEpoch the same hammer starts a fresh
    /// stream with no high-water mark.
    /// </summary>
    private readonly struct Key : IEquatable<Key>
    {
        internal Key(long sender, HammerIdentity hammer, MjolnirNetMessageKind kind)
        {
            Sender = sender;
            Hammer = hammer;
            Kind = kind;
        }

        internal long Sender { get; }
        internal HammerIdentity Hammer { get; }
        internal MjolnirNetMessageKind Kind { get; }

        public bool Equals(Key other)
        {
            return Sender == other.Sender && Kind == other.Kind && Hammer.Equals(other.Hammer);
        }

        public override bool Equals(object obj)
        {
            return obj is Key other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Sender.GetHashCode();
                hash = hash * 397 ^ Hammer.GetHashCode();
                hash = hash * 397 ^ (int)Kind;
                return hash;
            }
        }
    }
}
