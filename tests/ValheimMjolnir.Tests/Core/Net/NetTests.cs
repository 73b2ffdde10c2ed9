/*
 * Drives network sessions through the binary codec and the receive path: a client sender with id
 * 11 and a listen-server receiver with id 1, both in world 42. Messages are encoded and decoded
 * before receipt, and each round trip must return an equal message, so the tests cover the wire
 * format as well as admission. They check duplicate and stale detection, per-field decode
 * failures, every admission refusal reason, mirror upkeep and eviction, reclaim and snapshot
 * requests, ownership transfer and the ability code mapping. Sessions keep mirrors and claimed ids
 * between calls, so receive order within a test matters.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Core.State;
using Xunit;

namespace ValheimMjolnir.Tests.Core.Net;

public class NetTests
{
    /// <summary>
    /// Server is both the receiver's own id and the server id in every context; Thrower is the
    /// sender's id.
    /// </summary>
    private const long World = 42, Server = 1, Thrower = 11;
    private readonly HammerIdentity hammer = new HammerIdentity(Guid.NewGuid(), 0, World);
    private readonly MjolnirNetSession sender = new MjolnirNetSession(new NetPeerContext(NetPeerRole.Client, Thrower, Server, World));
    private readonly MjolnirNetSession receiver = new MjolnirNetSession(new NetPeerContext(NetPeerRole.ListenServer, Server, Server, World));

    [Fact]
    public void AThrowCrossesTheWireOnceAndItsRepeatIsRefused()
    {
        var throwMessage = sender.BuildDiscreteMessage(MjolnirNetMessageKind.ThrowCommitted, hammer, MjolnirState.ThrownOutbound,
            MjolnirNetFlags.None, new FlightVector(1f, 2f, 3f), NetRotation.Identity, new FlightVector(0f, 0f, 20f), FlightVector.Zero, 5d);

        // The first receipt plays the throw, carries a snapshot at the sent position, and records
        // one mirror and one remote hammer.
        var first = receiver.Receive(RoundTrip(throwMessage), 5d, ownsLocally: false);
        Assert.Equal(NetReceiveAction.PlayThrow, first.Action);
        Assert.True(first.HasSnapshot);
        Assert.Equal(new FlightVector(1f, 2f, 3f), first.Snapshot.Position);
        Assert.Equal(1, receiver.MirrorCount);
        Assert.Equal(1, receiver.RemoteHammerCount);

        var rejected = new List<NetRejectionReason>();
        // The handler is attached only after the first receipt, so it collects exactly the two
        // refusals that follow.
        receiver.Rejected += (_, reason) => rejected.Add(reason);
        Assert.Equal(NetRejectionReason.Duplicate, receiver.Receive(RoundTrip(throwMessage), 5.1d, false).Reason);
        // A resend under a new sequence still carries the claimed activation id.
        Assert.Equal(NetRejectionReason.Duplicate, receiver.Receive(throwMessage.WithKind(throwMessage.Kind, throwMessage.Sequence + 1), 5.2d, false).Reason);
        Assert.Equal(new[] { NetRejectionReason.Duplicate, NetRejectionReason.Duplicate }, rejected);
    }

    /// <summary>
    /// Each row overwrites one byte of a valid HammerState frame and expects that decode failure.
    /// The length checks below run on the same corrupted buffer and still report Truncated or
    /// MalformedLength, so length is judged before any field.
    /// </summary>
    [Theory]
    [InlineData(63, 20, NetDecodeFailure.FieldOutOfRange)]
    [InlineData(2, 15, NetDecodeFailure.FieldOutOfRange)]
    [InlineData(2, 0, NetDecodeFailure.FieldOutOfRange)]
    [InlineData(64, 16, NetDecodeFailure.FieldOutOfRange)]
    [InlineData(0, 9, NetDecodeFailure.VersionMismatch)]
    [InlineData(76, 0x7F, NetDecodeFailure.NonFiniteGeometry)]
    public void DecodeRefusesAFrameWithAFieldOutOfRange(int offset, byte value, NetDecodeFailure expected)
    {
        var buffer = Encode(sender.BuildStateMessage(MjolnirNetMessageKind.HammerState, hammer, MjolnirState.Unavailable,
            MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero, 0d));
        Assert.True(MjolnirNetCodec.Decode(buffer, MjolnirNetCodec.MessageBytes).Success);
        if (expected == NetDecodeFailure.NonFiniteGeometry) buffer[offset - 1] = 0xC0; // position.Z becomes NaN
        buffer[offset] = value;

        Assert.Equal(expected, MjolnirNetCodec.Decode(buffer, MjolnirNetCodec.MessageBytes).Failure);
        Assert.Equal(NetDecodeFailure.Truncated, MjolnirNetCodec.Decode(buffer, MjolnirNetCodec.MessageBytes - 1).Failure);
        Assert.Equal(NetDecodeFailure.MalformedLength, MjolnirNetCodec.Decode(buffer, MjolnirNetProtocol.MaximumMessageBytes + 1).Failure);
    }

    /// <summary>
    /// Each row breaks one admission condition. The receiver's own id is 2 for a client and Server
    /// otherwise. A refused frame is never accepted and carries no action.
    /// </summary>
    [Theory]
    [InlineData(NetPeerRole.Offline, MjolnirNetMessageKind.HammerState, Thrower, Thrower, World, 0L, false, NetRejectionReason.NotNetworked)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.SnapshotRequest, Thrower, Thrower, World, 0L, false, NetRejectionReason.ScopeMismatch)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.HammerState, Thrower, Thrower, 7L, 0L, false, NetRejectionReason.WrongWorld)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.HammerState, Server, Server, World, 0L, false, NetRejectionReason.SelfEcho)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.RecallStarted, Thrower, Thrower, World, 0L, false, NetRejectionReason.MissingActivationId)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.AbilityTriggered, Thrower, Thrower, World, 9L, false, NetRejectionReason.UnknownAbility)]
    [InlineData(NetPeerRole.Client, MjolnirNetMessageKind.OwnershipTransferred, Thrower, Thrower, World, 9L, false, NetRejectionReason.ServerOnly)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.HammerState, Thrower, 12L, World, 0L, false, NetRejectionReason.NotOwner)]
    [InlineData(NetPeerRole.ListenServer, MjolnirNetMessageKind.HammerState, Thrower, Thrower, World, 0L, true, NetRejectionReason.ForeignClaimOnLocalHammer)]
    [InlineData(NetPeerRole.DedicatedServer, MjolnirNetMessageKind.HammerState, Thrower, Thrower, World, 0L, false, NetRejectionReason.NoLocalPlayer)]
    public void AdmissionRefusesFramesThatMayNotSpeakForTheHammer(NetPeerRole role, MjolnirNetMessageKind kind, long senderId,
        long ownerId, long world, long activation, bool ownsLocally, NetRejectionReason expected)
    {
        var session = new MjolnirNetSession(new NetPeerContext(role, role == NetPeerRole.Client ? 2 : Server, Server, World));
        var message = new MjolnirNetMessage(MjolnirNetProtocol.Version, kind, new HammerIdentity(hammer.HammerId, 0, world), senderId,
            ownerId, 1, 0d, MjolnirState.Dropped, MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero,
            FlightVector.Zero, activation, MjolnirAbilityCode.None, 0f);

        var outcome = session.Receive(message, 0d, ownsLocally);
        Assert.False(outcome.Accepted);
        Assert.Equal(expected, outcome.Reason);
        Assert.Equal(NetReceiveAction.None, outcome.Action);
    }

    [Fact]
    public void OlderStateFramesAreStaleAndAQuietMirrorIsSweptAway()
    {
        // Built after the older frame, the newer one is received first, which makes the older one
        // Stale; the mirror keeps Embedded.
        var older = State(MjolnirState.Dropped, MjolnirNetFlags.Grounded);
        var newer = State(MjolnirState.Embedded, MjolnirNetFlags.Embedded);
        Assert.Equal(NetReceiveAction.UpdateMirror, receiver.Receive(RoundTrip(newer), 10d, false).Action);
        Assert.Equal(NetRejectionReason.Stale, receiver.Receive(RoundTrip(older), 10d, false).Reason);
        Assert.True(receiver.TryGetMirror(hammer, out var mirror));
        Assert.Equal(MjolnirState.Embedded, mirror.State);

        // A late-join replay of a flight change only refreshes the mirror.
        var replay = sender.BuildDiscreteMessage(MjolnirNetMessageKind.FlightEntered, hammer, MjolnirState.Dropped,
            MjolnirNetFlags.LateJoinReplay, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero, FlightVector.Zero, 10d);
        // Because of the LateJoinReplay flag, this flight change only refreshes the mirror instead
        // of triggering flight playback.
        Assert.Equal(NetReceiveAction.UpdateMirror, receiver.Receive(RoundTrip(replay), 10.5d, false).Action);

        var evicted = new List<HammerIdentity>();
        // The mirror was last updated at 10.5, so a sweep at 11.4 keeps it and one at 11.5 evicts
        // it, adding the hammer to the list.
        Assert.Equal(0, receiver.SweepStaleMirrors(11.4d, evicted));
        Assert.Equal(1, receiver.SweepStaleMirrors(11.5d, evicted));
        Assert.Equal(hammer, evicted[0]);

        // A Stored state asks for the mirror to be removed rather than updated, and the count
        // stays 0.
        var stored = receiver.Receive(RoundTrip(State(MjolnirState.Stored, MjolnirNetFlags.None)), 12d, false);
        Assert.Equal(NetReceiveAction.RemoveMirror, stored.Action);
        Assert.Equal(0, receiver.MirrorCount);
    }

    [Fact]
    public void AReclaimRequestNamesItsClaimantAndRecordsNoPresence()
    {
        // The claimant 777 survives WithFlags and the wire. Receipt releases the reclaimed hammer
        // without counting a remote hammer.
        var request = sender.BuildReclaimRequest(777L, 3d);
        Assert.Equal(777L, request.WithFlags(MjolnirNetFlags.Grounded).Claimant);

        var received = RoundTrip(request);
        Assert.Equal(777L, received.Claimant);
        Assert.Equal(NetReceiveAction.ReleaseReclaimedHammer, receiver.Receive(received, 3d, false).Action);
        Assert.Equal(0, receiver.RemoteHammerCount);
        // A snapshot request is answered because this peer owns the hammer locally.
        Assert.Equal(NetReceiveAction.AnswerSnapshotRequest, receiver.Receive(RoundTrip(sender.BuildSnapshotRequest(3d)), 3d, true).Action);
    }

    [Fact]
    public void AnOwnershipTransferToThisPeerEndsItsMirror()
    {
        // The client's own id is Server (1) and the server's is 5. The transfer names the client
        // as the new owner, so the client drops its mirror and its remote-hammer count. The
        // activation id comes from the server session.
        var server = new MjolnirNetSession(new NetPeerContext(NetPeerRole.DedicatedServer, 5, 5, World));
        var client = new MjolnirNetSession(new NetPeerContext(NetPeerRole.Client, Server, 5, World));
        client.Receive(RoundTrip(State(MjolnirState.Dropped, MjolnirNetFlags.None)), 1d, false);
        Assert.Equal(1, client.MirrorCount);

        var transfer = new MjolnirNetMessage(MjolnirNetProtocol.Version, MjolnirNetMessageKind.OwnershipTransferred, hammer, 5, Server,
            1, 2d, MjolnirState.Dropped, MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero,
            FlightVector.Zero, server.NextActivationId(), MjolnirAbilityCode.None, 0f);
        Assert.Equal(NetReceiveAction.ApplyOwnershipTransfer, client.Receive(RoundTrip(transfer), 2d, false).Action);
        Assert.Equal(0, client.MirrorCount);
        Assert.Equal(0, client.RemoteHammerCount);
    }

    [Fact]
    public void AbilityCodesMapToLedgerIdsBothWays()
    {
        // Every code except None is known, and ToId followed by FromId returns the same code, so a
        // new code must be mapped in both directions.
        foreach (MjolnirAbilityCode code in Enum.GetValues(typeof(MjolnirAbilityCode)))
        {
            Assert.Equal(code != MjolnirAbilityCode.None, MjolnirAbilityCodes.IsKnown(code));
            Assert.Equal(code, MjolnirAbilityCodes.FromId(MjolnirAbilityCodes.ToId(code)));
        }
    }

    private MjolnirNetMessage State(MjolnirState state, MjolnirNetFlags flags) =>
        sender.BuildStateMessage(MjolnirNetMessageKind.HammerState, hammer, state, flags, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero, 0d);

    private static byte[] Encode(MjolnirNetMessage message)
    {
        // Frames have a fixed size: Encode must write exactly MessageBytes into a buffer of the
        // protocol maximum.
        var buffer = new byte[MjolnirNetProtocol.MaximumMessageBytes];
        Assert.Equal(MjolnirNetCodec.MessageBytes, MjolnirNetCodec.Encode(message, buffer));
        return buffer;
    }

    private static MjolnirNetMessage RoundTrip(MjolnirNetMessage message)
    {
        // Equality with the original message shows the codec kept every field. If decoding fails,
        // the failure name becomes the assertion message.
        var decoded = MjolnirNetCodec.Decode(Encode(message), MjolnirNetCodec.MessageBytes);
        Assert.True(decoded.Success, decoded.Failure.ToString());
        Assert.Equal(message, decoded.Message);
        return decoded.Message;
    }
}
