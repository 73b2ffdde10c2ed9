/*
 * Keeps the local player's thrown hammer and every other player's hammer in step across a
 * networked session. Tick drives everything: each frame it re-reads the network context, and on
 * first joining it registers the transport and broadcasts a snapshot request. It then sweeps stale
 * mirrors and presence entries, rescans peers, and publishes local state on fixed throttles. The
 * Announce methods turn local gameplay events into messages built by the session and broadcast by
 * the transport. Incoming messages return through OnMessage, where the session decides whether to
 * accept each one and what action follows: creating or removing mirrored hammers, playing effects,
 * or starting and stopping remote flight trails and guard poses. Dispose tears all of this down
 * and clears Current.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Networking;

internal sealed class MjolnirNetService : IDisposable
{
    /// <summary>
    /// Set by Enable. Dispose clears it only while it still points at this instance, so disposing
    /// an older service cannot clear a newer one.
    /// </summary>
    internal static MjolnirNetService? Current { get; private set; }

    /// <summary>
    /// Every announcement is gated on this, either directly or through TryBeginAnnouncement, so
    /// nothing is sent after Dispose, with multiplayer turned off, or while the session context is
    /// offline.
    /// </summary>
    internal bool IsActive => !disposed
                              && config.MultiplayerEnabled.Value
                              && session.Context.IsNetworked;

    /// <summary>
    /// When inactive this always reports 1. Otherwise it counts the session's remote hammers plus
    /// one if the local player currently carries a hammer. For example, two remote hammers and a
    /// carried local one give 3; with the local one not carried it gives 2, and it can reach 0.
    /// </summary>
    internal int WorldHammerCount
    {
        get
        {
            if (!IsActive)
            {
                return 1;
            }

            int remote = session.RemoteHammerCount;
            return localHammerPossessed ? remote + 1 : remote;
        }
    }

    /// <summary>
    /// Seconds between peer scans, measured against Time.time.
    /// </summary>
    private const float PeerScanInterval = 1f;

    private readonly MjolnirConfig config;
    private readonly MjolnirNetLog log;
    private readonly IMjolnirWorldIdentityProvider worldIdentity;
    private readonly Func<GameObject?> itemPrefab;
    private readonly MjolnirNetSession session;
    private readonly MjolnirNetTransport transport;

    /// <summary>
    /// Mirrors are scene objects that can be destroyed outside this class, so every read also
    /// checks the Unity-null state before use.
    /// </summary>
    private readonly Dictionary<HammerIdentity, MjolnirRemoteHammer> mirrors = new();
    /// <summary>
    /// Keyed by owner peer id, the same id FindPlayerByPeer matches against a player's ZDO owner.
    /// </summary>
    private readonly Dictionary<long, MjolnirLightningTrailEmitter> remoteFlights = new();
    private readonly Dictionary<long, MjolnirAnimationDriver> remoteGuards = new();

    /// <summary>
    /// Scratch collections are reused across ticks instead of being allocated each time; the
    /// session's sweep and forget calls fill evictionScratch and presenceScratch.
    /// </summary>
    private readonly List<HammerIdentity> evictionScratch = new();
    private readonly List<HammerIdentity> presenceScratch = new();
    private readonly List<long> departedScratch = new();
    private readonly HashSet<long> knownPeers = new();
    private readonly HashSet<long> peerScanScratch = new();

    /// <summary>
    /// Last identity bound to the local player's hammer. hasLocalHammer marks it as valid and is
    /// cleared only by Dispose. localHammerPossessed is refreshed on every peer scan and says
    /// whether the player carries that hammer right now.
    /// </summary>
    private HammerIdentity localHammer;
    private bool hasLocalHammer;
    private bool localHammerPossessed;
    /// <summary>
    /// Throttle deadlines in Time.time seconds: state every 0.1 s, presence every 2 s, peer scan
    /// every PeerScanInterval.
    /// </summary>
    private float nextBroadcastTime;
    private float nextPresenceTime;
    private float nextPeerScanTime;
    /// <summary>
    /// Remembers the previous tick's networked state, so that join and leave handling each run once
    /// per transition.
    /// </summary>
    private bool wasNetworked;
    private bool disposed;

    internal MjolnirNetService(
        MjolnirConfig config,
        ManualLogSource logger,
        IMjolnirWorldIdentityProvider worldIdentity,
        Func<GameObject?> itemPrefab)
    {
        this.config = config;
        this.worldIdentity = worldIdentity;
        this.itemPrefab = itemPrefab;

        log = new MjolnirNetLog(logger, config);
        session = new MjolnirNetSession(ReadContext(worldIdentity), 256);
        // Refusals from the session are only logged. Dispose unsubscribes the handler.
        session.Rejected += OnRejected;
        // The transport hands every incoming message to OnMessage.
        transport = new MjolnirNetTransport(log, OnMessage);
    }

    internal void Enable()
    {
        // Only publishes the instance. Transport registration waits until the first networked
        // Tick.
        Current = this;
    }

    internal void Tick(MjolnirWorldActor? localActor, Player? localPlayer)
    {
        if (disposed || !config.MultiplayerEnabled.Value)
        {
            return;
        }

        // The context is re-read every tick, so role changes are picked up. For example, a listen
        // server that gains or loses its last peer switches between HostServer and Offline.
        NetPeerContext context = ReadContext(worldIdentity);
        session.UpdateContext(context);

        if (!context.IsNetworked)
        {
            // Runs only on the transition from networked to offline: mirrors and guard poses are
            // dropped and possession is reset.
            if (wasNetworked)
            {
                ClearMirrors("session ended");
                ClearRemoteGuards();
                localHammerPossessed = false;
                wasNetworked = false;
                log.Lifecycle("Left the networked session; mirrors cleared.");
            }

            return;
        }

        // When registration fails, the rest of the tick is skipped and retried on the next one.
        // wasNetworked stays false, so the join branch still runs once registration succeeds.
        if (!transport.EnsureRegistered())
        {
            return;
        }

        // On the transition into a networked session, knownPeers is emptied so the first scan
        // treats no one as departed.
        if (!wasNetworked)
        {
            wasNetworked = true;
            knownPeers.Clear();
            log.Lifecycle(
                $"Joined as {context.Role} local={context.LocalPeerId} " +
                $"server={context.ServerPeerId} world={context.WorldUid}.");

            // Ask whoever already holds a hammer to say so, rather than waiting for each one to
            // happen to throw again.
            transport.Broadcast(session.BuildSnapshotRequest(MjolnirNetClock.Now));
        }

        // ScanPeers refreshes localHammerPossessed before PublishLocalPresence reads it, so this
        // order keeps presence in step with what the player actually carries.
        SweepStaleMirrors();
        SweepStalePresence();
        ScanPeers(localPlayer);
        PublishLocalHammer(localActor, localPlayer);
        PublishLocalPresence();
    }

    internal void AnnounceThrow(MjolnirWorldActor actor, Vector3 direction, float normalizedCharge)
    {
        // Recording the identity here lets later presence messages and ownership checks in
        // OnMessage recognise this hammer.
        if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
        {
            return;
        }

        localHammer = hammer;
        hasLocalHammer = true;

        // The direction fills both the velocity and the target slots, and the charge travels as
        // the magnitude alongside the Throw code.
        MjolnirNetMessage message = session.BuildDiscreteMessage(
            MjolnirNetMessageKind.ThrowCommitted,
            hammer,
            MjolnirState.ThrownOutbound,
            MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(actor.Position),
            MjolnirNetConvert.ToNet(actor.transform.rotation),
            MjolnirNetConvert.ToNet(direction),
            MjolnirNetConvert.ToNet(direction),
            MjolnirNetClock.Now,
            MjolnirAbilityCode.Throw,
            normalizedCharge);

        Send(message);
    }

    internal void AnnounceRecall(MjolnirWorldActor actor, Vector3 recallTarget)
    {
        if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
        {
            return;
        }

        // Velocity is zero; the recall target travels in the target slot.
        MjolnirNetMessage message = session.BuildDiscreteMessage(
            MjolnirNetMessageKind.RecallStarted,
            hammer,
            MjolnirState.Recalling,
            MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(actor.Position),
            MjolnirNetConvert.ToNet(actor.transform.rotation),
            FlightVector.Zero,
            MjolnirNetConvert.ToNet(recallTarget),
            MjolnirNetClock.Now);

        Send(message);
    }

    internal void AnnounceImpact(
        ItemDrop.ItemData token,
        Vector3 point,
        Vector3 normal,
        MjolnirImpactMaterial material,
        float normalizedCharge)
    {
        if (!TryBeginAnnouncement(token, out HammerIdentity hammer))
        {
            return;
        }

        // The impact point goes in the position slot, the surface normal in the target slot and
        // the material in the detail byte. PlayRemoteImpact reads them back in that same layout.
        MjolnirNetMessage message = session.BuildDiscreteMessage(
            MjolnirNetMessageKind.ImpactConfirmed,
            hammer,
            MjolnirState.Embedded,
            MjolnirNetFlags.Embedded,
            MjolnirNetConvert.ToNet(point),
            MjolnirNetConvert.ToNet(Quaternion.identity),
            FlightVector.Zero,
            MjolnirNetConvert.ToNet(normal),
            MjolnirNetClock.Now,
            detail: (byte)material,
            magnitude: normalizedCharge);

        Send(message);
    }

    internal void AnnounceAbility(ItemDrop.ItemData token, string abilityId, Vector3 origin, float scale = 1f)
    {
        // Unknown ability ids map to None and are dropped before any identity lookup. The origin
        // fills both the position and the target slots, and the scale travels as the magnitude.
        MjolnirAbilityCode code = MjolnirAbilityCodes.FromId(abilityId);
        if (code == MjolnirAbilityCode.None || token == null)
        {
            return;
        }

        if (!TryBeginAnnouncement(token, out HammerIdentity hammer))
        {
            return;
        }

        MjolnirNetMessage message = session.BuildDiscreteMessage(
            MjolnirNetMessageKind.AbilityTriggered,
            hammer,
            MjolnirState.Held,
            MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(origin),
            MjolnirNetConvert.ToNet(Quaternion.identity),
            FlightVector.Zero,
            MjolnirNetConvert.ToNet(origin),
            MjolnirNetClock.Now,
            code,
            scale);

        Send(message);
    }

    // Guard rides the ability channel: a scale of 1 enters it on the other peers, 0 leaves it.
    internal void AnnounceGuard(ItemDrop.ItemData token, Player player, bool entering)
    {
        // Receivers treat any magnitude above 0.5 as entering, which separates the 1 and 0 sent
        // here.
        AnnounceAbility(
            token,
            "mjolnir.guard",
            player.transform.position,
            entering ? 1f : 0f);
    }

    // Every peer receives this and decides for itself whether it is the one to give the hammer back.
    internal bool AnnounceReclaim(Player player)
    {
        // The first check catches a C# null and the second a destroyed Unity object. A true result
        // means only that the request went out, not that any hammer came back.
        if (!IsActive || player == null || !player)
        {
            return false;
        }

        Send(session.BuildReclaimRequest(player.GetPlayerID(), MjolnirNetClock.Now));
        return true;
    }

    internal void AnnounceFlight(ItemDrop.ItemData token, Player player, bool entering)
    {
        if (token == null || !TryBeginAnnouncement(token, out HammerIdentity hammer))
        {
            return;
        }

        // Entering or leaving flight selects the kind, state and flags together; position and
        // rotation come from the player rather than the hammer.
        Send(session.BuildDiscreteMessage(
            entering ? MjolnirNetMessageKind.FlightEntered : MjolnirNetMessageKind.FlightExited,
            hammer,
            entering ? MjolnirState.FlightActive : MjolnirState.Held,
            entering ? MjolnirNetFlags.PlayerFlight : MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(player.transform.position),
            MjolnirNetConvert.ToNet(player.transform.rotation),
            FlightVector.Zero,
            FlightVector.Zero,
            MjolnirNetClock.Now));
    }

    internal void AnnounceReleased(ItemDrop.ItemData token, Vector3 position, bool caught)
    {
        if (token == null || !TryBeginAnnouncement(token, out HammerIdentity hammer))
        {
            return;
        }

        // A drop that was not caught goes out as a HammerReleased state message with the Unavailable state.
        // A catch goes out as a discrete HammerCaught message instead.
        if (!caught)
        {
            MjolnirNetMessage message = session.BuildStateMessage(
                MjolnirNetMessageKind.HammerReleased,
                hammer,
                MjolnirState.Unavailable,
                MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(position),
                MjolnirNetConvert.ToNet(Quaternion.identity),
                FlightVector.Zero,
                MjolnirNetClock.Now);
            Send(message);
            return;
        }

        MjolnirNetMessage caughtMessage = session.BuildDiscreteMessage(
            MjolnirNetMessageKind.HammerCaught,
            hammer,
            MjolnirState.Caught,
            MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(position),
            MjolnirNetConvert.ToNet(Quaternion.identity),
            FlightVector.Zero,
            FlightVector.Zero,
            MjolnirNetClock.Now);
        Send(caughtMessage);
    }

    public void Dispose()
    {
        // Set first, so IsActive turns false and Tick returns immediately even while the cleanup
        // below is still running.
        disposed = true;

        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }

        session.Rejected -= OnRejected;
        hasLocalHammer = false;
        localHammerPossessed = false;
        ClearMirrors("shutdown");
        ClearRemoteFlights();
        ClearRemoteGuards();
        // Mirrors, trails and guard poses are removed before the transport and session are torn
        // down.
        transport.Dispose();
        session.Reset();
    }

    /// <summary>
    /// Returns an Offline context with all ids at 0 whenever ZNet, the routed RPC instance or the
    /// world uid is unavailable.
    /// </summary>
    private static NetPeerContext ReadContext(IMjolnirWorldIdentityProvider worldIdentity)
    {
        ZNet? znet = ZNet.instance;
        ZRoutedRpc? router = ZRoutedRpc.instance;
        if (znet == null || router == null || !worldIdentity.TryGetCurrentWorldUid(out long worldUid))
        {
            return new NetPeerContext(NetPeerRole.Offline, 0, 0, 0);
        }

        bool isServer = znet.IsServer();
        bool dedicated = isServer && znet.IsDedicated();
        // Dedicated wins over host; any non-server is a Client.
        NetPeerRole role = dedicated
            ? NetPeerRole.DedicatedServer
            : isServer ? NetPeerRole.ListenServer : NetPeerRole.Client;

        // A listen server with nobody connected is a single-player world: it has no one to sync with.
        if (!dedicated && isServer && znet.GetPeers().Count == 0)
        {
            role = NetPeerRole.Offline;
        }

        // Local peer id is 0 while ZDOMan is not yet up.
        long localPeerId = ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0;
        ZNetPeer? serverPeer = znet.GetServerPeer();
        // On a server the server id is the local id; on a client it is the server peer's uid, or 0
        // when there is no server peer.
        long serverPeerId = isServer ? localPeerId : serverPeer != null ? serverPeer.m_uid : 0;

        return new NetPeerContext(role, localPeerId, serverPeerId, worldUid);
    }

    // Routed RPC stops at the sender, so non-host peers fan messages out through the authority.
    private void Send(in MjolnirNetMessage message)
    {
        // Every outbound message passes through here and gets logged, except the join-time
        // snapshot request in Tick, which goes straight to the transport.
        log.Sent(session.Context, message);
        transport.Broadcast(in message);
    }

    /// <summary>
    /// Also used to read ownership in TryReadOwnedHammer, not just before sending. It succeeds only
    /// while the service is active and the item carries an envelope with a bound identity; on
    /// failure hammer is left at its default.
    /// </summary>
    private bool TryBeginAnnouncement(ItemDrop.ItemData? token, out HammerIdentity hammer)
    {
        hammer = default;
        if (!IsActive || token == null)
        {
            return false;
        }

        HammerIdentityParseResult result = MjolnirItemIdentity.ReadAuthorityIdentity(token);
        return result.Envelope != null && result.Envelope.TryGetBoundIdentity(out hammer);
    }

    private void PublishLocalHammer(MjolnirWorldActor? actor, Player? localPlayer)
    {
        if (actor == null || !actor || localPlayer == null || !localPlayer)
        {
            return;
        }

        if (Time.time < nextBroadcastTime)
        {
            return;
        }

        // The deadline moves forward before the identity check, so a failed identity read still
        // waits the full 0.1 s before trying again.
        nextBroadcastTime = Time.time + MjolnirNetProtocol.StateBroadcastInterval;

        if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
        {
            return;
        }

        localHammer = hammer;
        hasLocalHammer = true;

        // Carries the actor's live logical state and velocity, so receivers can mirror a hammer
        // that is in flight.
        MjolnirNetFlags flags = actor.IsResting ? MjolnirNetFlags.Embedded : MjolnirNetFlags.None;
        MjolnirNetMessage message = session.BuildStateMessage(
            MjolnirNetMessageKind.HammerState,
            hammer,
            actor.LogicalState,
            flags,
            MjolnirNetConvert.ToNet(actor.Position),
            MjolnirNetConvert.ToNet(actor.transform.rotation),
            MjolnirNetConvert.ToNet(actor.Velocity),
            MjolnirNetClock.Now);

        Send(message);
    }

    // A hammer resting on its wielder announces nothing by itself, so a peer that scanned before
    // the wielder was replicated would never learn that one exists.
    private void PublishLocalPresence()
    {
        if (Time.time < nextPresenceTime)
        {
            return;
        }

        // The timer advances even when nothing is carried, so presence goes out at most every 2 s.
        nextPresenceTime = Time.time + MjolnirNetProtocol.PresenceBroadcastInterval;

        if (!localHammerPossessed || !hasLocalHammer)
        {
            // Both flags must be set: an identity seen earlier but no longer carried is not
            // announced.
            return;
        }

        MjolnirNetMessage message = session.BuildStateMessage(
            MjolnirNetMessageKind.HammerPresence,
            localHammer,
            MjolnirState.Stored,
            MjolnirNetFlags.None,
            FlightVector.Zero,
            NetRotation.Identity,
            FlightVector.Zero,
            MjolnirNetClock.Now);

        Send(message);
    }

    private void SweepStalePresence()
    {
        int dropped = session.SweepStalePresence(MjolnirNetClock.Now, presenceScratch);
        if (dropped > 0)
        {
            // The count is only logged; nothing else changes in the scene.
            log.Debug($"Dropped {dropped} stale hammer presence entr(ies).");
        }
    }

    private void SweepStaleMirrors()
    {
        if (session.SweepStaleMirrors(MjolnirNetClock.Now, evictionScratch) == 0)
        {
            return;
        }

        // The session returns the evicted identities; their scene objects are removed here.
        foreach (HammerIdentity hammer in evictionScratch)
        {
            RemoveMirror(hammer, "owner stopped publishing");
        }
    }

    private void ScanPeers(Player? localPlayer)
    {
        if (Time.time < nextPeerScanTime)
        {
            return;
        }

        nextPeerScanTime = Time.time + PeerScanInterval;
        // Possession is refreshed before the ZNet check, so it stays current even when ZNet is
        // missing.
        RememberLocalHammer(localPlayer);

        ZNet? znet = ZNet.instance;
        if (znet == null)
        {
            return;
        }

        peerScanScratch.Clear();
        List<ZNetPeer> peers = znet.GetPeers();
        for (int i = 0; i < peers.Count; i++)
        {
            ZNetPeer peer = peers[i];
            if (peer != null)
            {
                peerScanScratch.Add(peer.m_uid);
            }
        }

        // Departed peers are the known set minus the current set. For example, known {A,B} with
        // current {B,C} drops A and leaves {B,C} as known. Newly seen peers are only recorded.
        departedScratch.Clear();
        foreach (long id in knownPeers)
        {
            if (!peerScanScratch.Contains(id))
            {
                departedScratch.Add(id);
            }
        }

        for (int i = 0; i < departedScratch.Count; i++)
        {
            DropPeer(departedScratch[i]);
        }

        knownPeers.Clear();
        foreach (long id in peerScanScratch)
        {
            knownPeers.Add(id);
        }
    }

    private void RememberLocalHammer(Player? localPlayer)
    {
        if (localPlayer == null || !localPlayer)
        {
            localHammerPossessed = false;
            return;
        }

        // The right hand is checked before the inventory. When a hammer is found, its identity is
        // also passed to the session's ForgetPresence.
        if (TryReadOwnedHammer(localPlayer.RightItem, out HammerIdentity held)
            || TryFindHammerInInventory(localPlayer, out held))
        {
            localHammer = held;
            hasLocalHammer = true;
            localHammerPossessed = true;
            session.ForgetPresence(held);
            return;
        }

        // localHammer and hasLocalHammer are kept, so the last identity survives while nothing is
        // carried.
        localHammerPossessed = false;
    }

    private bool TryReadOwnedHammer(ItemDrop.ItemData? candidate, out HammerIdentity hammer)
    {
        hammer = default;
        // The identity is read only for items that IsMjolnir accepts.
        return candidate != null && MjolnirItemIdentity.IsMjolnir(candidate)
               && TryBeginAnnouncement(candidate, out hammer);
    }

    private bool TryFindHammerInInventory(Player localPlayer, out HammerIdentity hammer)
    {
        hammer = default;
        Inventory? inventory = localPlayer.GetInventory();
        if (inventory == null)
        {
            return false;
        }

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            // The first matching item in GetAllItems order wins; any other hammers are ignored.
            if (TryReadOwnedHammer(items[i], out hammer))
            {
                return true;
            }
        }

        return false;
    }

    private void DropPeer(long peerId)
    {
        // ForgetPeer returns how many hammers it dropped and fills evictionScratch with their
        // identities.
        int dropped = session.ForgetPeer(peerId, evictionScratch);

        foreach (HammerIdentity hammer in evictionScratch)
        {
            RemoveMirror(hammer, "owner disconnected");
        }

        // Trails and guard poses keyed by this peer are stopped even when no hammer was dropped.
        StopRemoteFlight(peerId);
        StopRemoteGuard(peerId);

        if (dropped > 0)
        {
            log.Lifecycle($"Peer {peerId} left; dropped {dropped} mirrored hammer(s).");
        }
    }

    private void OnMessage(MjolnirNetMessage message)
    {
        // Ownership counts only while the local player carries a hammer with the same identity as
        // the message.
        bool localOwnsIdentity = hasLocalHammer
                                 && localHammerPossessed
                                 && localHammer.Equals(message.Hammer);

        // The message is passed by reference, so the logging and actions below see it as it stands
        // after Receive.
        NetReceiveOutcome outcome = session.Receive(
            ref message,
            MjolnirNetClock.Now,
            localOwnsIdentity);

        log.Received(session.Context, message, outcome);

        if (!outcome.Accepted)
        {
            return;
        }

        // Any action not listed here is accepted but does nothing on this peer.
        switch (outcome.Action)
        {
            case NetReceiveAction.UpdateMirror:
            case NetReceiveAction.PlayThrow:
            case NetReceiveAction.PlayRecall:
                // All three actions end in the same step: the session's snapshot creates or
                // updates a mirror.
                RemoteHammerSnapshot snapshot = outcome.Snapshot;
                ApplyMirror(in snapshot);
                break;

            case NetReceiveAction.RemoveMirror:
                RemoveMirror(message.Hammer, "owner released it");
                break;

            case NetReceiveAction.PlayCatch:
                RemoveMirror(message.Hammer, "caught by its owner");
                break;

            case NetReceiveAction.PlayImpact:
                PlayRemoteImpact(in message);
                break;

            case NetReceiveAction.PlayAbility:
                PlayRemoteAbility(in message);
                break;

            case NetReceiveAction.BeginRemoteFlight:
                BeginRemoteFlight(message.OwnerPeerId);
                break;

            case NetReceiveAction.EndRemoteFlight:
                StopRemoteFlight(message.OwnerPeerId);
                break;

            case NetReceiveAction.AnswerSnapshotRequest:
                AnswerSnapshotRequest();
                break;

            case NetReceiveAction.ReleaseReclaimedHammer:
                ReleaseReclaimedHammer(message.Claimant);
                break;
        }
    }

    // This peer holds a hammer whose owner has reclaimed it.
    private void ReleaseReclaimedHammer(long claimantCharacterId)
    {
        // A claimant of 0 never releases anything.
        if (claimantCharacterId == 0)
        {
            return;
        }

        MjolnirAbilityController? abilities = MjolnirAbilityController.Current;
        // Nothing happens when no ability controller exists; the log line is written only when the
        // controller reports a release.
        if (abilities != null && abilities.ReleaseHammerToOwner(claimantCharacterId))
        {
            log.Lifecycle(
                $"Released a borrowed hammer back to character {claimantCharacterId}.");
        }
    }

    private void AnswerSnapshotRequest()
    {
        // The two replies are independent. A carried hammer is announced as presence, and a live
        // world actor is sent as a full snapshot; a peer with neither sends nothing.
        if (localHammerPossessed && hasLocalHammer)
        {
            MjolnirNetMessage localOwn = session.BuildStateMessage(
                MjolnirNetMessageKind.HammerPresence,
                localHammer,
                MjolnirState.Stored,
                MjolnirNetFlags.None,
                FlightVector.Zero,
                NetRotation.Identity,
                FlightVector.Zero,
                MjolnirNetClock.Now);
            Send(localOwn);
        }

        // Reads the registry's current live actor, which may be absent or already destroyed.
        MjolnirWorldActor? actor = MjolnirActiveRegistry.Current?.LiveActor;
        if (actor == null || !actor || !TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
        {
            return;
        }

        MjolnirNetMessage message = session.BuildStateMessage(
            MjolnirNetMessageKind.Snapshot,
            hammer,
            actor.LogicalState,
            actor.IsResting ? MjolnirNetFlags.Embedded : MjolnirNetFlags.None,
            MjolnirNetConvert.ToNet(actor.Position),
            MjolnirNetConvert.ToNet(actor.transform.rotation),
            MjolnirNetConvert.ToNet(actor.Velocity),
            MjolnirNetClock.Now);

        Send(message);
    }

    private void ApplyMirror(in RemoteHammerSnapshot snapshot)
    {
        // A dictionary entry whose object was destroyed falls through, and a new mirror replaces
        // it under the same key.
        if (mirrors.TryGetValue(snapshot.Hammer, out MjolnirRemoteHammer? mirror)
            && mirror != null && mirror)
        {
            mirror.Apply(in snapshot, MjolnirNetClock.Now);
            return;
        }

        GameObject? prefab = itemPrefab();
        MjolnirRemoteHammer created = MjolnirRemoteHammer.Create(in snapshot, prefab, config, MjolnirNetClock.Now);
        if (created == null)
        {
            // The item prefab is not registered until the game's object db has synced.
            // The next snapshot tries again, so nothing is lost by skipping for now.
            log.Warning(
                $"Cannot mirror hammer {snapshot.Hammer} owned by {snapshot.OwnerPeerId}: " +
                "the item prefab is not available yet.");
            return;
        }

        mirrors[snapshot.Hammer] = created;
        log.Debug($"Mirrored hammer {snapshot.Hammer} owned by {snapshot.OwnerPeerId}.");
    }

    private void RemoveMirror(HammerIdentity hammer, string reason)
    {
        // Unknown identities are ignored, so repeated removals do nothing.
        if (!mirrors.TryGetValue(hammer, out MjolnirRemoteHammer? mirror))
        {
            return;
        }

        // The entry is removed even when its object is already gone, so dead entries cannot
        // linger.
        mirrors.Remove(hammer);

        if (mirror != null && mirror)
        {
            mirror.Remove();
        }

        log.Debug($"Removed mirror for {hammer}: {reason}.");
    }

    private void ClearMirrors(string reason)
    {
        // Destroyed mirrors are skipped, but every entry is cleared afterwards.
        foreach (KeyValuePair<HammerIdentity, MjolnirRemoteHammer> pair in mirrors)
        {
            if (pair.Value != null && pair.Value)
            {
                pair.Value.Remove();
            }
        }

        mirrors.Clear();
        log.Debug($"Cleared every mirror: {reason}.");
    }

    private void PlayRemoteImpact(in MjolnirNetMessage message)
    {
        // The detail byte is checked against the enum before the cast, so an out-of-range value
        // plays nothing.
        if (!Enum.IsDefined(typeof(MjolnirImpactMaterial), (int)message.Detail))
        {
            return;
        }

        MjolnirEffects.CreateMaterialImpact(
            MjolnirNetConvert.ToUnity(message.Position),
            MjolnirNetConvert.ToUnity(message.Target),
            (MjolnirImpactMaterial)message.Detail,
            config,
            message.Magnitude);
    }

    private void PlayRemoteAbility(in MjolnirNetMessage message)
    {
        // Guard has no thunder to play: the other players see the wielder stepping into and out
        // of it instead.
        if (message.Ability == MjolnirAbilityCode.Guard)
        {
            // Anything above 0.5 counts as entering, so the sender's 1 begins the guard and its 0
            // ends it.
            if (message.Magnitude > 0.5f)
            {
                BeginRemoteGuard(message.OwnerPeerId);
            }
            else
            {
                StopRemoteGuard(message.OwnerPeerId);
            }

            return;
        }

        // Lightning and GroundSlam use fixed effect scales and ignore the magnitude; a slam
        // also adds a camera shake.
        if (message.Ability == MjolnirAbilityCode.Lightning)
        {
            Vector3 strikeAt = MjolnirNetConvert.ToUnity(message.Position);
            MjolnirEffects.CreateAreaLightningImpact(strikeAt, config, 1.2f);
            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, strikeAt, config, 0.9f, 0f);
            return;
        }

        if (message.Ability == MjolnirAbilityCode.GroundSlam)
        {
            Vector3 slamAt = MjolnirNetConvert.ToUnity(message.Position);
            MjolnirEffects.CreateAreaLightningImpact(slamAt, config, 1.5f);
            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, slamAt, config, 1.2f, 0f);
            MjolnirEffects.Shake(slamAt, 25f, 0.8f, config);
            return;
        }

        Vector3 at = MjolnirNetConvert.ToUnity(message.Position);
        // Every other ability scales by magnitude clamped to 0.25–2. For example, 3 becomes 2 and
        // 0.1 becomes 0.25.
        MjolnirEffects.CreateAreaLightningImpact(at, config, Mathf.Clamp(message.Magnitude, 0.25f, 2f));
    }

    private void BeginRemoteGuard(long peerId)
    {
        // When no player matches the peer, nothing is recorded, so a later stop for that peer does
        // nothing.
        Player? player = FindPlayerByPeer(peerId);
        if (player == null)
        {
            return;
        }

        MjolnirAnimationDriver driver = MjolnirAnimationDriver.GetOrCreate(player);
        driver.BeginGuard();
        // Entering again replaces the stored driver for this peer.
        remoteGuards[peerId] = driver;
    }

    private void StopRemoteGuard(long peerId)
    {
        if (!remoteGuards.TryGetValue(peerId, out MjolnirAnimationDriver driver))
        {
            return;
        }

        // The entry is removed first; EndGuard runs only while the driver object still exists.
        remoteGuards.Remove(peerId);
        if (driver != null && driver)
        {
            driver.EndGuard();
        }
    }

    private void ClearRemoteGuards()
    {
        foreach (KeyValuePair<long, MjolnirAnimationDriver> pair in remoteGuards)
        {
            if (pair.Value != null && pair.Value)
            {
                pair.Value.EndGuard();
            }
        }

        remoteGuards.Clear();
    }

    private void BeginRemoteFlight(long peerId)
    {
        Player? player = FindPlayerByPeer(peerId);
        if (player == null)
        {
            return;
        }

        // Any trail already attached for this peer is stopped before a new one is attached, so
        // repeated BeganFlight messages never stack trails.
        StopRemoteFlight(peerId);
        remoteFlights[peerId] = MjolnirLightningTrailEmitter.AttachToWielder(
            player,
            player.transform,
            config);
        log.Debug($"Remote player {peerId} entered flight.");
    }

    private void StopRemoteFlight(long peerId)
    {
        if (!remoteFlights.TryGetValue(peerId, out MjolnirLightningTrailEmitter emitter))
        {
            return;
        }

        remoteFlights.Remove(peerId);
        if (emitter != null && emitter)
        {
            emitter.Stop();
        }
    }

    private void ClearRemoteFlights()
    {
        foreach (KeyValuePair<long, MjolnirLightningTrailEmitter> pair in remoteFlights)
        {
            if (pair.Value != null && pair.Value)
            {
                pair.Value.Stop();
            }
        }

        remoteFlights.Clear();
    }

    /// <summary>
    /// Returns the first live player whose valid ZDO is owned by the given peer, or null when none
    /// matches.
    /// </summary>
    private static Player? FindPlayerByPeer(long peerId)
    {
        List<Player> players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            Player candidate = players[i];
            if (candidate == null || !candidate)
            {
                continue;
            }

            ZNetView? view = candidate.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO().GetOwner() == peerId)
            {
                return candidate;
            }
        }

        return null;
    }

    private void OnRejected(MjolnirNetMessage message, NetRejectionReason reason)
    {
        // Some refusals are the expected tail end of UDP reordering or a peer that joined our
        // world a moment after us, so they pass silently; every other one is worth a warning.
        bool expected = reason is NetRejectionReason.Stale
                                or NetRejectionReason.Duplicate
                                or NetRejectionReason.WrongWorld
                                or NetRejectionReason.NotNetworked;

        if (expected)
        {
            return;
        }

        // Unexpected refusals are logged with enough ids and sequence data to trace the sender,
        // the owner and the message.
        log.Warning(
            $"refused local={session.Context.LocalPeerId} sender={message.SenderPeerId} " +
            $"owner={message.OwnerPeerId} action={message.Kind} seq={message.Sequence} " +
            $"reason={reason}");
    }
}
