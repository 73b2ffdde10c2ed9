/*
 * Defines the protocol constants and the immutable message record that the codec frames and the
 * session builds and admits. MjolnirNetProtocol classifies message kinds. Session-scoped kinds use
 * a shared placeholder hammer identity, and discrete kinds must claim an activation id before the
 * session acts on them. MjolnirNetMessage holds one frame's fields, with copy helpers, value
 * equality and a finiteness check that Decode runs before it accepts a frame.
 */
using System;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Net
{
    public static class MjolnirNetProtocol
    {
        /// <summary>
        /// Written first in every frame; Decode refuses any other value, so peers on different
        /// versions exchange nothing.
        /// </summary>
        public const ushort Version = 2;
        public const string RpcName = "ValheimMjolnir.Net.v1";
        /// <summary>
        /// Upper bound on the length Decode accepts; the fixed frame of MessageBytes (139) fits
        /// within it.
        /// </summary>
        public const int MaximumMessageBytes = 256;

        /// <summary>Flying-state rebroadcast cadence, in seconds.</summary>
        public const float StateBroadcastInterval = 0.1f;
        /// <summary>A mirror with no message for this long is evicted.</summary>
        public const float MirrorStaleSeconds = 1f;
        /// <summary>
        /// With a 2 s cadence and a 7 s wall, a record refreshed at t=0 survives lost broadcasts at
        /// 2 and 4 s if the 6 s one arrives. If that one is also lost, a sweep at 7 s or later
        /// drops the record.
        /// </summary>
        public const float PresenceBroadcastInterval = 2f;
        public const float PresenceStaleSeconds = 7f;
        /// <summary>
        /// Fills the owner field of a snapshot request, which belongs to no peer.
        /// </summary>
        public const long NoPeer = 0L;
        public const long EveryPeer = 0L;

        /// <summary>Identity used by snapshot and reclaim requests, which carry no hammer of their own.</summary>
        public static readonly Guid SessionHammerId = new Guid("6a1d0f4c-9b3e-4a27-8f51-0e1c7b6d24aa");

        /// <summary>
        /// These two kinds carry SessionHammerId instead of a real hammer, so Receive records no
        /// presence for them.
        /// </summary>
        public static bool IsSessionScoped(MjolnirNetMessageKind kind)
        {
            return kind == MjolnirNetMessageKind.SnapshotRequest
                   || kind == MjolnirNetMessageKind.ReclaimRequested;
        }

        /// <summary>Discrete events, each deduplicated by its activation id.</summary>
        public static bool IsDiscrete(MjolnirNetMessageKind kind)
        {
            // Receive drops any of these whose activation id was already claimed or is zero, so
            // they must carry an id from NextActivationId. BuildDiscreteMessage and
            // BuildReclaimRequest supply one; BuildStateMessage does not.
            switch (kind)
            {
                case MjolnirNetMessageKind.ThrowCommitted:
                case MjolnirNetMessageKind.RecallStarted:
                case MjolnirNetMessageKind.HammerCaught:
                case MjolnirNetMessageKind.ImpactConfirmed:
                case MjolnirNetMessageKind.AbilityTriggered:
                case MjolnirNetMessageKind.FlightEntered:
                case MjolnirNetMessageKind.FlightExited:
                case MjolnirNetMessageKind.OwnershipTransferred:
                case MjolnirNetMessageKind.ReclaimRequested:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// One network message of the shared hammer protocol.
    ///
    /// Every message carries the sender, the owner the sender believes is current, a per-sender
    /// monotonic sequence and the send time, because the transport refuses neither duplicates
    /// nor reordering. The sequence is assigned by <see cref="MjolnirNetSession"/>, not
    /// by the caller.
    ///
    /// The sender send time and the receiver clock are in different epochs. Logic here uses
    /// receiver time for age and never subtracts the two; the send time is a smoothing hint only.
    /// </summary>
    public readonly struct MjolnirNetMessage : IEquatable<MjolnirNetMessage>
    {
        /// <summary>
        /// Stores the values as given, with no validation; range and finiteness checks live in
        /// Decode and in the session's admission path. claimant defaults to 0, and every builder
        /// except BuildReclaimRequest leaves it there.
        /// </summary>
        public MjolnirNetMessage(
            ushort version,
            MjolnirNetMessageKind kind,
            HammerIdentity hammer,
            long senderPeerId,
            long ownerPeerId,
            long sequence,
            double sentAtSeconds,
            MjolnirState state,
            MjolnirNetFlags flags,
            FlightVector position,
            NetRotation rotation,
            FlightVector velocity,
            FlightVector target,
            long activationId,
            MjolnirAbilityCode ability,
            float magnitude,
            byte detail = 0, long claimant = 0L)
        {
            Version = version;
            Kind = kind;
            Hammer = hammer;
            SenderPeerId = senderPeerId;
            OwnerPeerId = ownerPeerId;
            Sequence = sequence;
            SentAtSeconds = sentAtSeconds;
            State = state;
            Flags = flags;
            Position = position;
            Rotation = rotation;
            Velocity = velocity;
            Target = target;
            ActivationId = activationId;
            Ability = ability;
            Magnitude = magnitude;
            Detail = detail;
            Claimant = claimant;
        }

        /// <summary>The character a reclaim request names. Zero for every other kind.</summary>
        public long Claimant { get; }
        public ushort Version { get; }
        public MjolnirNetMessageKind Kind { get; }
        public HammerIdentity Hammer { get; }
        public long SenderPeerId { get; }
        public long OwnerPeerId { get; }
        /// <summary>
        /// The session fills this from one counter per hammer identity, starting at 1.
        /// </summary>
        public long Sequence { get; }
        public double SentAtSeconds { get; }
        public MjolnirState State { get; }
        public MjolnirNetFlags Flags { get; }
        public FlightVector Position { get; }
        public NetRotation Rotation { get; }
        public FlightVector Velocity { get; }
        public FlightVector Target { get; }
        /// <summary>
        /// Zero marks a message with no activation, such as a state update or a snapshot request.
        /// </summary>
        public long ActivationId { get; }
        public MjolnirAbilityCode Ability { get; }
        public float Magnitude { get; }
        public byte Detail { get; }

        /// <summary>
        /// Rotation is not covered here; Decode checks it separately through NetRotation.IsValid.
        /// One NaN or infinite component in any vector fails the whole check.
        /// </summary>
        public bool HasFiniteGeometry => IsFinite(Position) && IsFinite(Velocity) && IsFinite(Target)
                                         && !(float.IsNaN(Magnitude) || float.IsInfinity(Magnitude))
                                         && !(double.IsNaN(SentAtSeconds) || double.IsInfinity(SentAtSeconds));

        /// <summary>
        /// Copies every other field unchanged, including Sequence, so the copy has the same
        /// sequence number as the original.
        /// </summary>
        public MjolnirNetMessage WithFlags(MjolnirNetFlags flags)
        {
            return new MjolnirNetMessage(Version, Kind, Hammer, SenderPeerId, OwnerPeerId, Sequence, SentAtSeconds,
                State, flags, Position, Rotation, Velocity, Target, ActivationId, Ability, Magnitude, Detail, Claimant);
        }

        /// <summary>
        /// Replaces kind and sequence together, so the message under its new kind gets its own
        /// place in the sender's order. Sender, owner and activation id are kept.
        /// </summary>
        public MjolnirNetMessage WithKind(MjolnirNetMessageKind kind, long sequence)
        {
            return new MjolnirNetMessage(Version, kind, Hammer, SenderPeerId, OwnerPeerId, sequence, SentAtSeconds,
                State, Flags, Position, Rotation, Velocity, Target, ActivationId, Ability, Magnitude, Detail, Claimant);
        }

        /// <summary>
        /// SentAtSeconds and Magnitude compare with Equals, so two NaN values count as equal here,
        /// unlike with the == operator.
        /// </summary>
        public bool Equals(MjolnirNetMessage other)
        {
            return Version == other.Version
                   && Kind == other.Kind
                   && Hammer.Equals(other.Hammer)
                   && SenderPeerId == other.SenderPeerId
                   && OwnerPeerId == other.OwnerPeerId
                   && Sequence == other.Sequence
                   && SentAtSeconds.Equals(other.SentAtSeconds)
                   && State == other.State
                   && Flags == other.Flags
                   && Position.Equals(other.Position)
                   && Rotation.Equals(other.Rotation)
                   && Velocity.Equals(other.Velocity)
                   && Target.Equals(other.Target)
                   && ActivationId == other.ActivationId
                   && Ability == other.Ability
                   && Magnitude.Equals(other.Magnitude)
                   && Detail == other.Detail
                   && Claimant == other.Claimant;
        }

        public override bool Equals(object obj)
        {
            return obj is MjolnirNetMessage other && Equals(other);
        }

        /// <summary>
        /// Hashes only kind, hammer, sender, sequence and activation id, all of which Equals also
        /// compares. The unchecked block keeps the 397 multiplications wrapping, even in a checked
        /// build.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)Kind * 397 ^ Hammer.GetHashCode();
                hash = hash * 397 ^ SenderPeerId.GetHashCode();
                hash = hash * 397 ^ Sequence.GetHashCode();
                return hash * 397 ^ ActivationId.GetHashCode();
            }
        }

        /// <summary>
        /// Prints kind, hammer, owner, sender, sequence and state only; geometry and activation
        /// fields are left out.
        /// </summary>
        public override string ToString()
        {
            return $"{Kind} hammer={Hammer} owner={OwnerPeerId} sender={SenderPeerId} seq={Sequence} state={State}";
        }

        /// <summary>
        /// Each component must be neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(FlightVector value)
        {
            return !(float.IsNaN(value.X) || float.IsInfinity(value.X))
                   && !(float.IsNaN(value.Y) || float.IsInfinity(value.Y))
                   && !(float.IsNaN(value.Z) || float.IsInfinity(value.Z));
        }
    }
}
