/*
 * Tracks, for one peer, the remote hammers it has heard about, and stamps the local peer's
 * outgoing messages. Receive passes each decoded frame through the admission policy, then the
 * sequence gate, then the activation gate for discrete kinds. It then records presence and maps
 * the kind to a NetReceiveAction while updating the mirror table. The Build methods fill sender,
 * owner, per-hammer sequence and, for discrete kinds, a fresh activation id from the current
 * context. Receive never evicts by age, so the caller must call both sweeps: SweepStaleMirrors
 * drops mirrors after one second of silence, and SweepStalePresence drops presence after seven.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Net
{
    /// <summary>
    /// One peer's view of the in-flight hammer family: transmits updates and applies decoded
    /// messages through <see cref="MjolnirNetAdmissionPolicy"/>.
    ///
    /// What it deliberately does not own: launch, mounting, geometry, damage and recovery. Those
    /// stay in the single-player weapon path, so multiplayer code cannot become a second
    /// authority over a player's body or health.
    /// </summary>
    public sealed class MjolnirNetSession
    {
        /// <summary>
        /// Remembers claimed activation ids so each discrete event acts once; its size comes from
        /// activationMemory.
        /// </summary>
        private readonly NetActivationGate activations;
        private NetPeerContext context;
        /// <summary>
        /// Counter behind NextActivationId. Reset does not clear it, so ids keep rising across
        /// worlds.
        /// </summary>
        private long nextActivationId;
        /// <summary>
        /// Latest snapshot per remote hammer, stamped with the receiver's clock; written by
        /// ApplyState and TransferOwnership.
        /// </summary>
        private readonly Dictionary<HammerIdentity, RemoteHammerSnapshot> mirrors = new Dictionary<HammerIdentity, RemoteHammerSnapshot>();
        /// <summary>
        /// Owner and last-heard time per remote hammer. It is refreshed by every admitted frame
        /// that is not session-scoped and whose owner is another peer, including HammerPresence.
        /// </summary>
        private readonly Dictionary<HammerIdentity, PresenceRecord> presence = new Dictionary<HammerIdentity, PresenceRecord>();
        /// <summary>
        /// Outbound sequence counter per hammer identity, used by NextSequence.
        /// </summary>
        private readonly Dictionary<HammerIdentity, long> outboundSequences = new Dictionary<HammerIdentity, long>();
        private readonly NetSequenceGate sequences = new NetSequenceGate();

        /// <summary>
        /// activationMemory sets how many claimed ids are remembered; NetActivationGate raises any
        /// value below 1 to 1.
        /// </summary>
        public MjolnirNetSession(NetPeerContext context, int activationMemory = 256)
        {
            this.context = context;
            activations = new NetActivationGate(activationMemory);
        }

        public NetPeerContext Context { get { return context; } }
        public int MirrorCount { get { return mirrors.Count; } }
        public int RemoteHammerCount { get { return presence.Count; } }

        /// <summary>
        /// Fired for every frame that fails admission, with its reason. Validation without a
        /// visible signal hides exactly the failures a co-op integration test needs to see.
        /// </summary>
        public event Action<MjolnirNetMessage, NetRejectionReason> Rejected;

        /// <summary>
        /// Only a change of world, local peer id or role wipes session memory. Any other context
        /// change applies in place and keeps mirrors and counters.
        /// </summary>
        public void UpdateContext(NetPeerContext updated)
        {
            bool identityChanged = updated.WorldUid != context.WorldUid
                                   || updated.LocalPeerId != context.LocalPeerId
                                   || updated.Role != context.Role;
            context = updated;
            if (identityChanged) Reset();
        }

        /// <summary>Forget every mirror and duplicate record, for example on a new world.</summary>
        public void Reset()
        {
            // Clearing outboundSequences restarts every hammer's sequence at 1. Clearing sequences
            // and activations lets frames and ids seen before the reset be admitted again.
            mirrors.Clear();
            presence.Clear();
            outboundSequences.Clear();
            sequences.Clear();
            activations.Clear();
        }

        /// <summary>
        /// Admit one decoded frame and report what to do with it.
        ///
        /// <paramref name="ownsLocally"/> is the caller's statement about whether this peer holds
        /// the single-player hammer; when true, inbound throws / recalls / flight are refused so
        /// a second copy can never drive the same hammer.
        /// </summary>
        public NetReceiveOutcome Receive(in MjolnirNetMessage message, double nowSeconds, bool ownsLocally)
        {
            // The order matters: a frame refused by policy or by sequence never claims its
            // activation id, so a later copy with a newer sequence can still act.
            NetAdmissionResult admission = MjolnirNetAdmissionPolicy.Evaluate(message, context, ownsLocally);
            if (!admission.Accepted)
            {
                return Refuse(message, admission.Reason);
            }

            NetRejectionReason ordering = sequences.Admit(message);
            if (ordering != NetRejectionReason.Accepted)
            {
                return Refuse(message, ordering);
            }

            // A discrete frame with activation id 0 cannot claim, so it is reported as Duplicate,
            // the same as a repeat.
            if (MjolnirNetProtocol.IsDiscrete(message.Kind) && !activations.TryClaim(message.ActivationId))
            {
                return Refuse(message, NetRejectionReason.Duplicate);
            }

            // Session-scoped requests name no real hammer, and hammers this peer owns need no
            // presence, so neither is recorded.
            if (!MjolnirNetProtocol.IsSessionScoped(message.Kind) && message.OwnerPeerId != context.LocalPeerId)
            {
                presence[message.Hammer] = new PresenceRecord(message.OwnerPeerId, nowSeconds);
            }

            switch (message.Kind)
            {
                // Requests produce only an action; no mirror is touched.
                case MjolnirNetMessageKind.SnapshotRequest:
                    return NetReceiveOutcome.Act(NetReceiveAction.AnswerSnapshotRequest);

                case MjolnirNetMessageKind.ReclaimRequested:
                    return NetReceiveOutcome.Act(NetReceiveAction.ReleaseReclaimedHammer);

                case MjolnirNetMessageKind.HammerPresence:
                    return NetReceiveOutcome.Act(NetReceiveAction.None);

                // Snapshots and periodic state both refresh the mirror; Snapshot frames carry
                // LateJoinReplay, which BuildStateMessage adds.
                case MjolnirNetMessageKind.Snapshot:
                case MjolnirNetMessageKind.HammerState:
                    return ApplyState(message, nowSeconds, NetReceiveAction.UpdateMirror);

                case MjolnirNetMessageKind.ThrowCommitted:
                    return ApplyState(message, nowSeconds, NetReceiveAction.PlayThrow);

                case MjolnirNetMessageKind.RecallStarted:
                    return ApplyState(message, nowSeconds, NetReceiveAction.PlayRecall);

                // A catch removes the mirror but leaves the presence record to expire or be
                // refreshed.
                case MjolnirNetMessageKind.HammerCaught:
                    Forget(message.Hammer);
                    return NetReceiveOutcome.Act(NetReceiveAction.PlayCatch);

                case MjolnirNetMessageKind.HammerReleased:
                    Forget(message.Hammer);
                    return NetReceiveOutcome.Act(NetReceiveAction.RemoveMirror);

                // ApplyState's outcome is dropped here. The mirror is updated, or removed if the
                // hammer left the world, and the caller is told PlayImpact with no snapshot.
                case MjolnirNetMessageKind.ImpactConfirmed:
                    ApplyState(message, nowSeconds, NetReceiveAction.UpdateMirror);
                    return NetReceiveOutcome.Act(NetReceiveAction.PlayImpact);

                // Abilities change no stored state; only the action is reported.
                case MjolnirNetMessageKind.AbilityTriggered:
                    return NetReceiveOutcome.Act(NetReceiveAction.PlayAbility);

                case MjolnirNetMessageKind.FlightEntered:
                    return ApplyState(message, nowSeconds, NetReceiveAction.BeginRemoteFlight);

                case MjolnirNetMessageKind.FlightExited:
                    return ApplyState(message, nowSeconds, NetReceiveAction.EndRemoteFlight);

                // The mirror is re-owned or dropped before the caller hears of the transfer.
                case MjolnirNetMessageKind.OwnershipTransferred:
                    TransferOwnership(message, nowSeconds);
                    return NetReceiveOutcome.Act(NetReceiveAction.ApplyOwnershipTransfer);

                default:
                    return Refuse(message, NetRejectionReason.UnknownKind);
            }
        }

        public bool TryGetMirror(HammerIdentity hammer, out RemoteHammerSnapshot snapshot)
        {
            return mirrors.TryGetValue(hammer, out snapshot);
        }

        /// <summary>
        /// A live view of the dictionary: enumerating it while Receive, a sweep or ForgetPeer
        /// changes mirrors throws InvalidOperationException.
        /// </summary>
        public IEnumerable<RemoteHammerSnapshot> Mirrors { get { return mirrors.Values; } }

        /// <summary>
        /// Drop mirrors that have gone silent past their wall, writing the evicted hammers into
        /// <paramref name="evicted"/> so the caller can tear their presentation down.
        ///
        /// A hammer that thought it was flying when its thrower vanished is otherwise frozen
        /// forever.
        /// </summary>
        public int SweepStaleMirrors(double nowSeconds, List<HammerIdentity> evicted)
        {
            if (evicted == null)
            {
                throw new ArgumentNullException(nameof(evicted));
            }

            evicted.Clear();
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // during its own enumeration throws.
            foreach (KeyValuePair<HammerIdentity, RemoteHammerSnapshot> entry in mirrors)
            {
                // Age is measured on the receiver's clock. Example: a mirror updated at 10.0 is
                // evicted by a sweep at 11.0, since its age of 1.0 reaches MirrorStaleSeconds.
                if (nowSeconds - entry.Value.UpdatedAtSeconds >= MjolnirNetProtocol.MirrorStaleSeconds)
                {
                    evicted.Add(entry.Key);
                }
            }

            for (int index = 0; index < evicted.Count; index++)
            {
                Forget(evicted[index]);
            }

            return evicted.Count;
        }

        /// <summary>
        /// Drop every mirror whose owner is the departing peer, along with that peer's presence
        /// and sequence memory.
        /// </summary>
        public int ForgetPeer(long peerId, List<HammerIdentity> evicted)
        {
            if (evicted == null)
            {
                throw new ArgumentNullException(nameof(evicted));
            }

            evicted.Clear();
            foreach (KeyValuePair<HammerIdentity, RemoteHammerSnapshot> entry in mirrors)
            {
                // Mirrors are matched by the owner they recorded, while sequence memory below is
                // dropped by sender id.
                if (entry.Value.OwnerPeerId == peerId)
                {
                    evicted.Add(entry.Key);
                }
            }

            for (int index = 0; index < evicted.Count; index++)
            {
                mirrors.Remove(evicted[index]);
            }

            ForgetPeerPresence(peerId);
            sequences.ForgetSender(peerId);
            // The count covers mirrors only; presence records removed for the peer are not
            // counted.
            return evicted.Count;
        }

        /// <summary>
        /// Drop presence records that have gone silent, writing the evicted hammers into
        /// <paramref name="evicted"/>.
        /// </summary>
        public int SweepStalePresence(double nowSeconds, List<HammerIdentity> evicted)
        {
            if (evicted == null)
            {
                throw new ArgumentNullException(nameof(evicted));
            }

            evicted.Clear();
            foreach (KeyValuePair<HammerIdentity, PresenceRecord> entry in presence)
            {
                // A record last refreshed at 3.0 is dropped by a sweep at 10.0 or later.
                if (nowSeconds - entry.Value.UpdatedAtSeconds >= MjolnirNetProtocol.PresenceStaleSeconds)
                {
                    evicted.Add(entry.Key);
                }
            }

            for (int index = 0; index < evicted.Count; index++)
            {
                presence.Remove(evicted[index]);
            }

            return evicted.Count;
        }

        /// <summary>Forget one hammer's presence; true when a record existed.</summary>
        public bool ForgetPresence(HammerIdentity hammer)
        {
            return presence.Remove(hammer);
        }

        private void ForgetPeerPresence(long peerId)
        {
            // The list is allocated only when some record matches, so a peer with no hammers costs
            // no allocation.
            List<HammerIdentity> departed = null;
            foreach (KeyValuePair<HammerIdentity, PresenceRecord> entry in presence)
            {
                if (entry.Value.OwnerPeerId == peerId)
                {
                    if (departed == null)
                    {
                        departed = new List<HammerIdentity>();
                    }
                    departed.Add(entry.Key);
                }
            }

            if (departed == null)
            {
                return;
            }

            for (int index = 0; index < departed.Count; index++)
            {
                presence.Remove(departed[index]);
            }
        }

        public MjolnirNetMessage BuildSnapshotRequest(double nowSeconds)
        {
            // Snapshot and reclaim requests share this placeholder identity (epoch 0, current
            // world), so their sequences come from one counter.
            var hammer = new HammerIdentity(MjolnirNetProtocol.SessionHammerId, 0, context.WorldUid);
            // Owner is NoPeer and the activation id is 0; a snapshot request is not discrete, so
            // it claims nothing on receipt.
            return new MjolnirNetMessage(
                MjolnirNetProtocol.Version,
                MjolnirNetMessageKind.SnapshotRequest,
                hammer,
                context.LocalPeerId,
                MjolnirNetProtocol.NoPeer,
                NextSequence(hammer),
                nowSeconds,
                MjolnirState.Unavailable,
                MjolnirNetFlags.None,
                FlightVector.Zero,
                NetRotation.Identity,
                FlightVector.Zero,
                FlightVector.Zero,
                0L,
                MjolnirAbilityCode.None,
                0f);
        }

        /// <summary>
        /// A reclaim request is discrete, so it gets a fresh activation id; the receiving session
        /// turns it into ReleaseReclaimedHammer.
        /// </summary>
        public MjolnirNetMessage BuildReclaimRequest(long claimantCharacterId, double nowSeconds)
        {
            var hammer = new HammerIdentity(MjolnirNetProtocol.SessionHammerId, 0, context.WorldUid);
            return new MjolnirNetMessage(
                MjolnirNetProtocol.Version,
                MjolnirNetMessageKind.ReclaimRequested,
                hammer,
                context.LocalPeerId,
                context.LocalPeerId,
                NextSequence(hammer),
                nowSeconds,
                MjolnirState.Unavailable,
                MjolnirNetFlags.None,
                FlightVector.Zero,
                NetRotation.Identity,
                FlightVector.Zero,
                FlightVector.Zero,
                NextActivationId(),
                MjolnirAbilityCode.None,
                0f,
                0,
                claimantCharacterId);
        }

        public MjolnirNetMessage BuildStateMessage(
            MjolnirNetMessageKind kind,
            HammerIdentity hammer,
            MjolnirState state,
            MjolnirNetFlags flags,
            FlightVector position,
            NetRotation rotation,
            FlightVector velocity,
            double nowSeconds)
        {
            // Snapshot messages are always marked LateJoinReplay, whatever flags the caller
            // passed.
            if (kind == MjolnirNetMessageKind.Snapshot)
            {
                flags |= MjolnirNetFlags.LateJoinReplay;
            }

            // Target, activation id, ability and magnitude are left empty. With activation id 0, a
            // discrete kind sent through here is refused as Duplicate on receipt.
            return new MjolnirNetMessage(
                MjolnirNetProtocol.Version,
                kind,
                hammer,
                context.LocalPeerId,
                context.LocalPeerId,
                NextSequence(hammer),
                nowSeconds,
                state,
                flags,
                position,
                rotation,
                velocity,
                FlightVector.Zero,
                0L,
                MjolnirAbilityCode.None,
                0f);
        }

        /// <summary>
        /// Each call draws a new activation id, so a resend must reuse the built message.
        /// Rebuilding it would create a second event that the receiver's gate cannot match to the
        /// first.
        /// </summary>
        public MjolnirNetMessage BuildDiscreteMessage(
            MjolnirNetMessageKind kind,
            HammerIdentity hammer,
            MjolnirState state,
            MjolnirNetFlags flags,
            FlightVector position,
            NetRotation rotation,
            FlightVector velocity,
            FlightVector target,
            double nowSeconds,
            MjolnirAbilityCode ability = MjolnirAbilityCode.None,
            float magnitude = 0f,
            byte detail = 0)
        {
            return new MjolnirNetMessage(
                MjolnirNetProtocol.Version,
                kind,
                hammer,
                context.LocalPeerId,
                context.LocalPeerId,
                NextSequence(hammer),
                nowSeconds,
                state,
                flags,
                position,
                rotation,
                velocity,
                target,
                NextActivationId(),
                ability,
                magnitude,
                detail);
        }

        /// <summary>Embeds the peer, counts locally.</summary>
        public long NextActivationId()
        {
            // Bits 40 to 63 hold the low 24 bits of the local peer id, and the low 40 bits hold
            // the counter. Example: peer 0x12345678 on its first call gives 0x3456780000000001.
            nextActivationId++;
            return ((context.LocalPeerId & 0x00FFFFFFL) << 40) | (nextActivationId & 0xFFFFFFFFFFL);
        }

        /// <summary>Refuse one inbound frame; single choke so every path reports the same way.</summary>
        private NetReceiveOutcome Refuse(in MjolnirNetMessage message, NetRejectionReason reason)
        {
            // Handlers run synchronously before the rejection is returned; with no subscribers,
            // only the outcome is produced.
            Rejected?.Invoke(message, reason);
            return NetReceiveOutcome.Reject(reason);
        }

        private long NextSequence(HammerIdentity hammer)
        {
            long value;
            // A missing key leaves value at 0, so a hammer's first sequence is 1.
            outboundSequences.TryGetValue(hammer, out value);
            value += 1;
            outboundSequences[hammer] = value;
            return value;
        }

        private NetReceiveOutcome ApplyState(in MjolnirNetMessage message, double nowSeconds, NetReceiveAction action)
        {
            // The rotation is normalized, and the stamp is the receiver's nowSeconds rather than
            // SentAtSeconds, so staleness never mixes the two clocks.
            var snapshot = new RemoteHammerSnapshot(
                message.Hammer,
                message.OwnerPeerId,
                message.State,
                message.Flags,
                message.Position,
                message.Rotation.Normalized,
                message.Velocity,
                nowSeconds);

            // A hammer that has left the world clears its mirror rather than chasing home.
            if (!snapshot.IsInWorld)
            {
                Forget(message.Hammer);
                // A plain update becomes RemoveMirror; any other action is passed through with the
                // out-of-world snapshot.
                return NetReceiveOutcome.Act(action == NetReceiveAction.UpdateMirror ? NetReceiveAction.RemoveMirror : action, snapshot);
            }

            mirrors[message.Hammer] = snapshot;
            // A late-join replay of a throw, recall or flight change only refreshes the mirror, so
            // the caller gets UpdateMirror instead of the action it would otherwise play.
            if ((message.Flags & MjolnirNetFlags.LateJoinReplay) != 0 && action != NetReceiveAction.UpdateMirror)
            {
                return NetReceiveOutcome.Act(NetReceiveAction.UpdateMirror, snapshot);
            }

            return NetReceiveOutcome.Act(action, snapshot);
        }

        private void TransferOwnership(in MjolnirNetMessage message, double nowSeconds)
        {
            RemoteHammerSnapshot existing;
            // With no mirror there is nothing to re-own, but Receive still reports
            // ApplyOwnershipTransfer.
            if (!mirrors.TryGetValue(message.Hammer, out existing))
            {
                return;
            }

            if (message.OwnerPeerId == context.LocalPeerId)
            {
                // The hammer is ours now; there is nothing left to mirror.
                Forget(message.Hammer);
                presence.Remove(message.Hammer);
                return;
            }

            // The pose is kept from the old mirror, but the timestamp is refreshed, so the
            // stale-mirror clock restarts.
            mirrors[message.Hammer] = new RemoteHammerSnapshot(
                existing.Hammer,
                message.OwnerPeerId,
                existing.State,
                existing.Flags,
                existing.Position,
                existing.Rotation,
                existing.Velocity,
                nowSeconds);
        }

        private void Forget(HammerIdentity hammer)
        {
            // Drops only the mirror; presence records are removed separately.
            mirrors.Remove(hammer);
        }

        /// <summary>
        /// Owner and last-heard time for one remote hammer, on the receiver's clock.
        /// </summary>
        private readonly struct PresenceRecord
        {
            internal PresenceRecord(long ownerPeerId, double updatedAtSeconds)
            {
                OwnerPeerId = ownerPeerId;
                UpdatedAtSeconds = updatedAtSeconds;
            }

            internal long OwnerPeerId { get; }
            internal double UpdatedAtSeconds { get; }
        }
    }
}
