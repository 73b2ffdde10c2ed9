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

namespace ValheimMjolnir.Networking
{
    // Tag: [P11.6][E9 — Netzwerk][AKTIV]
    // Owns the hammer presentation mirrors held by this peer.
    //
    // The authority peer owns the simulated hammer and stays invisible. Every exported client receives the
    // owner's corrected motion through `ZRoutedRpc` and runs the simulation result with a bounded display
    // smoothing. A mirror is presentation only — it carries no `MjolnirHammer` behaviour, cannot log a
    // hit and cannot change an inventory count — so the receiving client never has a second authority
    // competing with this peer's own hammer. The host sees every client's mirror because the ordinary
    // player view runs there too.
    internal sealed class MjolnirNetService : IDisposable
    {
        // Direct player-to-player connections appear after the server list, so peer discovery scans often.
        private const float PeerScanInterval = 1f;

        private readonly MjolnirConfig config;
        private readonly MjolnirNetLog log;
        private readonly IMjolnirWorldIdentityProvider worldIdentity;
        private readonly Func<GameObject> itemPrefab;
        private readonly MjolnirNetSession session;
        private readonly MjolnirNetTransport transport;

        // One mirror per remote hammer. Owned, like the flight emitters, by lifecycle code — never a
        // component sitting on the recipient GameObject.
        private readonly Dictionary<HammerIdentity, MjolnirRemoteHammer> mirrors
            =new Dictionary<HammerIdentity, MjolnirRemoteHammer>();

        // Flight trails of hammers other peers own. Each is a presentation emitter attached to the remote
        // wielder and owned here.
        private readonly Dictionary<long, MjolnirLightningTrailEmitter> remoteFlights
            =new Dictionary<long, MjolnirLightningTrailEmitter>();

        // Hammer-throw animations of other peers' characters. The driver is pinned to that character and
        // owned here, so every client plays the wind-up and the follow-through, not just its owner.
        private readonly Dictionary<long, MjolnirAnimationDriver> remoteGuards
            =new Dictionary<long, MjolnirAnimationDriver>();
        /// <summary>
        /// The scratch lists are reused every frame so sweeps do not allocate. evictionScratch is
        /// shared by the stale sweep and DropPeer, which never run at the same time.
        /// </summary>
        private readonly List<HammerIdentity> evictionScratch = new List<HammerIdentity>();
        private readonly List<HammerIdentity> presenceScratch = new List<HammerIdentity>();

        // Only for the once-per-second "did a player leave" comparison; never reallocated.
        private readonly List<long> departedScratch = new List<long>();
        private readonly HashSet<long> knownPeers = new HashSet<long>();
        private readonly HashSet<long> peerScanScratch = new HashSet<long>();
        private HammerIdentity localHammer;
        private bool hasLocalHammer;
        private float nextBroadcastTime;

        // Set once the local player carries the hammer; cleared on drop or at world teardown so the hammer
        // disappears from other players' counts and visuals.
        private bool localHammerPossessed;

        // Periodic liveness for the possession claim a stable hammer never renews.
        private float nextPresenceTime;
        /// <summary>
        /// This starts at zero, so the first networked tick scans peers at once.
        /// </summary>
        private float nextPeerScanTime;
        private bool wasNetworked;
        private bool disposed;

        internal static MjolnirNetService Current { get; private set; }

        /// <summary>
        /// All three conditions are read live, so a config change or a session change takes effect
        /// on the next call.
        /// </summary>
        internal bool IsActive => !disposed && config.MultiplayerEnabled.Value
            && session.Context.IsNetworked;

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Hammers currently present in the world as other peers see them. The local mirror is excluded: no
        // other client has one.
        internal int WorldHammerCount
        {
            get
            {
                if (!IsActive)
                {
                    // While inactive (disposed, multiplayer off, or not networked), this always
                    // reports exactly one hammer, whether or not the local player carries it.
                    return 1;
                }
                int remote = session.RemoteHammerCount;
                // For example, two remote hammers plus a carried local one give 3; if the local
                // one is not carried, the result is 2.
                return localHammerPossessed ? remote + 1 : remote;
            }
        }

        internal MjolnirNetService(
            MjolnirConfig config,
            ManualLogSource logger,
            IMjolnirWorldIdentityProvider worldIdentity,
            Func<GameObject> itemPrefab)
        {
            this.config = config;
            this.worldIdentity = worldIdentity;
            this.itemPrefab = itemPrefab;
            log = new MjolnirNetLog(logger, config);
            // The context is read once here so the session has one before the first Tick; Tick
            // replaces it every frame.
            session = new MjolnirNetSession(ReadContext(worldIdentity), 256);
            session.Rejected += OnRejected;
            transport = new MjolnirNetTransport(log, OnMessage);
        }

        internal void Enable()
        {
            // Current is published here, not in the constructor.
            Current = this;
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Called once per frame from the ability tick. Cheap while idle: one network presence probe per
        // frame, one broadcast slot per tenth of a second, no allocation and no array scan.
        internal void Tick(MjolnirWorldActor localActor, Player localPlayer)
        {
            if (disposed || !config.MultiplayerEnabled.Value)
            {
                return;
            }
            // The context is re-read every frame and handed to the session before any early
            // return. That lets IsActive and the session's own checks follow a host leaving or a
            // peer joining within one frame.
            NetPeerContext context = ReadContext(worldIdentity);
            session.UpdateContext(context);

            if (!context.IsNetworked)
            {
                // A drop back to a single player must not leave visuals of a departed peer behind.
                if (wasNetworked)
                {
                    ClearMirrors("session ended");
                    ClearRemoteFlights();
                    ClearRemoteGuards();
                    // Possession is cleared so that no keepalive or snapshot answer claims the
                    // hammer when a session starts again, until a scan confirms it.
                    localHammerPossessed = false;
                    wasNetworked = false;
                    log.Lifecycle("Left the networked session; mirrors cleared.");
                }
                return;
            }
            // Until the transport registers, this returns before wasNetworked is set, so the join
            // log and the snapshot request wait and fire on the first frame that registers.
            if (!transport.EnsureRegistered())
            {
                return;
            }
            if (!wasNetworked)
            {
                wasNetworked = true;
                // Each join starts with an empty baseline. The first scan then records the current
                // peers instead of reporting players from an earlier session as departed.
                knownPeers.Clear();
                log.Lifecycle(
                    $"Joined as {context.Role} local={context.LocalPeerId} "
                    + $"server={context.ServerPeerId} world={context.WorldUid}.");
                // The snapshot request goes out once per join. Peers answer only for hammers they
                // drive themselves.
                transport.Broadcast(session.BuildSnapshotRequest(MjolnirNetClock.Now));
            }

            SweepStaleMirrors();
            SweepStalePresence();
            ScanPeers(localPlayer);
            PublishLocalHammer(localActor, localPlayer);
            PublishLocalPresence();
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Locally driven throw, sent the instant the hammer leaves the hand so every other client sees it
        // leave. Direction and release charge travel with it, which is what lets those clients play their
        // own copy of the throw cue at that distance. An untokened hammer (scene preview) has no
        // identity and is not announced.
        internal void AnnounceThrow(MjolnirWorldActor actor, Vector3 direction, float normalizedCharge)
        {
            if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
            {
                return;
            }
            // Recording the identity at the throw lets the keepalive and the possessedHit test use
            // it before the next state broadcast.
            localHammer = hammer;
            hasLocalHammer = true;
            MjolnirNetMessage message = session.BuildDiscreteMessage(
                MjolnirNetMessageKind.Throw, hammer, MjolnirState.Flying, MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(actor.Position),
                MjolnirNetConvert.ToNet(actor.transform.rotation),
                MjolnirNetConvert.ToNet(direction), MjolnirNetConvert.ToNet(direction),
                MjolnirNetClock.Now, MjolnirAbilityCode.Throw, normalizedCharge);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        internal void AnnounceRecall(MjolnirWorldActor actor, Vector3 recallTarget)
        {
            if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
            {
                return;
            }
            MjolnirNetMessage message = session.BuildDiscreteMessage(
                MjolnirNetMessageKind.Recall, hammer, MjolnirState.Recalling, MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(actor.Position),
                MjolnirNetConvert.ToNet(actor.transform.rotation), FlightVector.Zero,
                MjolnirNetConvert.ToNet(recallTarget), MjolnirNetClock.Now);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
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
            MjolnirNetMessage message = session.BuildDiscreteMessage(
                MjolnirNetMessageKind.Impact, hammer, MjolnirState.Impact, MjolnirNetFlags.Landed,
                MjolnirNetConvert.ToNet(point), MjolnirNetConvert.ToNet(Quaternion.identity),
                FlightVector.Zero, MjolnirNetConvert.ToNet(normal), MjolnirNetClock.Now,
                detail: (byte)material, magnitude: normalizedCharge);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Announces a local ability at its authoritative point. The code travels verbatim; a future build's
        // new code simply finds no registered effect on a peer that does not have one.
        internal void AnnounceAbility(
            ItemDrop.ItemData token,
            string abilityId,
            Vector3 origin,
            float scale = 1f)
        {
            MjolnirAbilityCode code = MjolnirAbilityCodes.FromId(abilityId);
            // An unknown id maps to None and sends nothing.
            if (code == MjolnirAbilityCode.None || token == null
                || !TryBeginAnnouncement(token, out HammerIdentity hammer))
            {
                return;
            }
            MjolnirNetMessage message = session.BuildDiscreteMessage(
                MjolnirNetMessageKind.Ability, hammer, MjolnirState.Idle, MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(origin), MjolnirNetConvert.ToNet(Quaternion.identity),
                FlightVector.Zero, MjolnirNetConvert.ToNet(origin), MjolnirNetClock.Now,
                code, scale);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        internal void AnnounceGuard(ItemDrop.ItemData token, Player player, bool entering)
        {
            // A guard travels as an ability with scale 1 for entering and 0 for leaving. The
            // receiver splits the two at a magnitude of 0.5.
            AnnounceAbility(token, "mjolnir.guard", player.transform.position, entering ? 1f : 0f);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Ends a borrowed-hammer possession held on another peer. The answer is the owner's own
        // authoritative state already in flight, so the borrower gains nothing it could not already
        // derive. An unauthorised request is refused by the owner and changes nothing.
        internal bool AnnounceReclaim(Player player)
        {
            // Unity's bool test also catches a destroyed player. A true result means only that the
            // request was sent, not that it was granted.
            if (!IsActive || player == null || !player)
            {
                return false;
            }
            MjolnirNetMessage message = session.BuildReclaimRequest(
                player.GetPlayerID(), MjolnirNetClock.Now);
            Send(in message);
            return true;
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Tells other peers that this hammer's owner is riding it. Sent on entry AND exit rather than
        // inferred from streamed motion, because a hover above the ground is indistinguishable from
        // throw-arc physics — the same reason the possession marker above it exists.
        internal void AnnounceFlight(ItemDrop.ItemData token, Player player, bool entering)
        {
            if (token == null || !TryBeginAnnouncement(token, out HammerIdentity hammer))
            {
                return;
            }
            MjolnirNetMessage message = session.BuildDiscreteMessage(
                entering ? MjolnirNetMessageKind.Attach : MjolnirNetMessageKind.Detach, hammer,
                entering ? MjolnirState.Attached : MjolnirState.Idle,
                entering ? MjolnirNetFlags.Possessed : MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(player.transform.position),
                MjolnirNetConvert.ToNet(player.transform.rotation),
                FlightVector.Zero, FlightVector.Zero, MjolnirNetClock.Now);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // `caught` true starts the authoritative magnetic return; false is a hammer simply laid down in the
        // world and must be announced as dormant so a peer's stale return direction cannot resurrect it.
        internal void AnnounceReleased(ItemDrop.ItemData token, Vector3 position, bool caught)
        {
            if (token == null || !TryBeginAnnouncement(token, out HammerIdentity hammer))
            {
                return;
            }
            if (caught)
            {
                MjolnirNetMessage message = session.BuildDiscreteMessage(
                    MjolnirNetMessageKind.Return, hammer, MjolnirState.Returning,
                    MjolnirNetFlags.None, MjolnirNetConvert.ToNet(position),
                    MjolnirNetConvert.ToNet(Quaternion.identity), FlightVector.Zero,
                    FlightVector.Zero, MjolnirNetClock.Now);
                Send(in message);
                return;
            }
            MjolnirNetMessage dormant = session.BuildStateMessage(
                MjolnirNetMessageKind.Drop, hammer, MjolnirState.Dormant, MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(position), MjolnirNetConvert.ToNet(Quaternion.identity),
                FlightVector.Zero, MjolnirNetClock.Now);
            Send(in dormant);
        }

        public void Dispose()
        {
            // This is set first, so IsActive turns false and any Tick or announcement that reaches
            // this instance during teardown returns early.
            disposed = true;
            // Current is cleared only while it still points here, so a newer service that has
            // already been enabled stays published.
            if (Current == this)
            {
                Current = null;
            }
            // This pairs with the subscription in the constructor, so a rejected message cannot
            // call back into a disposed service.
            session.Rejected -= OnRejected;
            hasLocalHammer = false;
            localHammerPossessed = false;
            ClearMirrors("shutdown");
            ClearRemoteFlights();
            ClearRemoteGuards();
            transport.Dispose();
            session.Reset();
        }

        private static NetPeerContext ReadContext(IMjolnirWorldIdentityProvider worldIdentity)
        {
            ZNet zNet = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without ZNet, the routed RPC, or a world uid, the peer acts as a single client whose
            // peer, server and world ids are all zero.
            if (zNet == null || rpc == null
                || !worldIdentity.TryGetCurrentWorldUid(out long worldUid))
            {
                return new NetPeerContext(
                    NetPeerRole.SingleClient, 0L, 0L, 0L);
            }
            bool server = zNet.IsServer();
            // The dedicated check is made only on a server.
            bool dedicated = server && zNet.IsDedicated();
            NetPeerRole role = dedicated
                ? NetPeerRole.DedicatedServer
                : server ? NetPeerRole.ListenHost : NetPeerRole.Client;
            // A listen-server startup also reports a server; only treat it as networked with somebody to
            // talk to, so a solo world never broadcasts.
            if (!dedicated && zNet.GetPeers().Count == 0 && server)
            {
                role = NetPeerRole.SingleClient;
            }
            // The local peer id is the ZDOMan session id, or 0 while ZDOMan does not exist.
            long localPeerId = ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L;
            ZNetPeer serverPeer = zNet.GetServerPeer();
            // On the server, the server id is this peer's own id. A client uses its server peer's
            // uid, or 0 when it has none.
            long serverPeerId = server ? localPeerId
                : serverPeer != null ? serverPeer.m_uid : 0L;
            return new NetPeerContext(role, localPeerId, serverPeerId, worldUid);
        }

        private void Send(in MjolnirNetMessage message)
        {
            NetPeerContext context = session.Context;
            log.Sent(in context, in message);
            transport.Broadcast(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        private bool TryBeginAnnouncement(ItemDrop.ItemData token, out HammerIdentity hammer)
        {
            hammer = default(HammerIdentity);
            // Every announcement funnels through here, so outside an active session, or for a
            // token without a bound identity, all of them are skipped silently.
            if (!IsActive || token == null)
            {
                return false;
            }
            HammerIdentityParseResult parsed = MjolnirItemIdentity.ReadAuthorityIdentity(token);
            return parsed.Envelope != null && parsed.Envelope.TryGetBoundIdentity(ref hammer);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Broadcasts the local authoritative motion at most every tenth of a second, and stops outright
        // the moment the local player lets the hammer go dormant — every other client then removes its
        // mirror, which is precisely how a drop becomes visible everywhere.
        private void PublishLocalHammer(MjolnirWorldActor actor, Player localPlayer)
        {
            if (actor == null || !actor || localPlayer == null || !localPlayer)
            {
                return;
            }
            if (Time.time < nextBroadcastTime)
            {
                return;
            }
            // The slot is booked before the identity check, so a hammer without a bound identity
            // still waits the full interval before the next try. For example, a send at 5.03 s
            // books the next one for 5.13 s, which caps the stream at ten state messages per
            // second.
            nextBroadcastTime = Time.time + 0.1f;
            if (!TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
            {
                return;
            }
            localHammer = hammer;
            hasLocalHammer = true;
            // A resting actor is marked Landed in the stream.
            MjolnirNetFlags flags = actor.IsResting ? MjolnirNetFlags.Landed : MjolnirNetFlags.None;
            MjolnirNetMessage message = session.BuildStateMessage(
                MjolnirNetMessageKind.State, hammer, actor.LogicalState, flags,
                MjolnirNetConvert.ToNet(actor.Position),
                MjolnirNetConvert.ToNet(actor.transform.rotation),
                MjolnirNetConvert.ToNet(actor.Velocity),
                MjolnirNetClock.Now);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Renews the possession claim of a stable-state hammer. The motion broadcast above stops whenever
        // the hammer is exempt from the publish cap — in particular a hammer hanging on the wielder's
        // back — so nothing rides that cadence to keep the claim alive through a long possession. This
        // is the dedicated keepalive, throttled the same way the ownership refresh is.
        private void PublishLocalPresence()
        {
            if (Time.time < nextPresenceTime)
            {
                return;
            }
            // The timer advances even when nothing is sent, so a hammer picked up mid-interval can
            // wait up to 2 s for its first keepalive.
            nextPresenceTime = Time.time + 2f;
            // Both flags are required, so nothing is sent before an identity has been read at
            // least once.
            if (!localHammerPossessed || !hasLocalHammer)
            {
                return;
            }
            MjolnirNetMessage message = session.BuildStateMessage(
                MjolnirNetMessageKind.Present, localHammer, MjolnirState.None,
                MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero,
                MjolnirNetClock.Now);
            Send(in message);
        }

        private void SweepStalePresence()
        {
            int expired = session.SweepStalePresence(MjolnirNetClock.Now, presenceScratch);
            if (expired > 0)
            {
                log.Debug($"Dropped {expired} stale hammer presence entr(ies).");
            }
        }

        private void SweepStaleMirrors()
        {
            // The session fills evictionScratch with the identities whose mirrors it has expired.
            if (session.SweepStaleMirrors(MjolnirNetClock.Now, evictionScratch) == 0)
            {
                return;
            }
            for (int i = 0; i < evictionScratch.Count; i++)
            {
                RemoveMirror(evictionScratch[i], "owner stopped publishing");
            }
        }

        private void ScanPeers(Player localPlayer)
        {
            if (Time.time < nextPeerScanTime)
            {
                return;
            }
            nextPeerScanTime = Time.time + PeerScanInterval;

            // Possession is refreshed here, at the once-per-second scan cadence and before the
            // ZNet check, so it updates even when ZNet is missing. Tick calls this before both
            // publish steps, so those publishes always see the refreshed flag.
            RememberLocalHammer(localPlayer);
            ZNet zNet = ZNet.instance;
            if (zNet == null)
            {
                return;
            }
            peerScanScratch.Clear();
            List<ZNetPeer> peers = zNet.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer != null)
                {
                    peerScanScratch.Add(peer.m_uid);
                }
            }
            // Anyone the host already streams to, which avoids a per-frame temporary list while still
            // discovering direct peers that were accepted after the server snapshot.
            departedScratch.Clear();
            // Departures are collected first and dropped afterwards, so DropPeer never runs while
            // knownPeers is being enumerated.
            foreach (long uid in knownPeers)
            {
                if (!peerScanScratch.Contains(uid))
                {
                    departedScratch.Add(uid);
                }
            }
            for (int i = 0; i < departedScratch.Count; i++)
            {
                DropPeer(departedScratch[i]);
            }
            // The readonly set is refilled in place rather than swapped, so both sets keep their
            // storage from scan to scan.
            knownPeers.Clear();
            foreach (long uid in peerScanScratch)
            {
                knownPeers.Add(uid);
            }
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Keeps the possession flag in step with the local inventory BEFORE anything is announced, so a
        // router event that arrives in the same frame as a hammer move cannot read a stale answer.
        private void RememberLocalHammer(Player localPlayer)
        {
            if (localPlayer == null || !localPlayer)
            {
                localHammerPossessed = false;
                return;
            }
            // The right hand is checked before the inventory. Among inventory items, the first
            // Mjolnir with a bound identity wins.
            if (TryReadOwnedHammer(((Humanoid)localPlayer).RightItem, out HammerIdentity fromHand)
                || TryFindHammerInInventory(localPlayer, out fromHand))
            {
                localHammer = fromHand;
                hasLocalHammer = true;
                localHammerPossessed = true;
                // Clears any presence entry the session holds for this identity, since this peer
                // now carries it.
                session.ForgetPresence(fromHand);
                return;
            }
            // Only the flag is cleared here; localHammer and hasLocalHammer keep the last
            // identity. Both the presence keepalive and the snapshot answer also require
            // localHammerPossessed, so that identity is not announced as carried.
            localHammerPossessed = false;
        }

        private bool TryReadOwnedHammer(ItemDrop.ItemData candidate, out HammerIdentity hammer)
        {
            hammer = default(HammerIdentity);
            // The Mjolnir check comes before identity parsing, so other items are never parsed.
            return candidate != null
                && MjolnirItemIdentity.IsMjolnir(candidate)
                && TryBeginAnnouncement(candidate, out hammer);
        }

        private bool TryFindHammerInInventory(Player localPlayer, out HammerIdentity hammer)
        {
            hammer = default(HammerIdentity);
            Inventory inventory = ((Humanoid)localPlayer).GetInventory();
            if (inventory == null)
            {
                return false;
            }
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (TryReadOwnedHammer(items[i], out hammer))
                {
                    return true;
                }
            }
            return false;
        }

        private void DropPeer(long peerId)
        {
            // ForgetPeer refills evictionScratch, the same list SweepStaleMirrors uses, and the
            // loop reads that list rather than the returned count. Flight and guard visuals are
            // stopped for every departed peer, even one that owned no mirror.
            int removed = session.ForgetPeer(peerId, evictionScratch);
            for (int i = 0; i < evictionScratch.Count; i++)
            {
                RemoveMirror(evictionScratch[i], "owner disconnected");
            }
            StopRemoteFlight(peerId);
            StopRemoteGuard(peerId);
            if (removed > 0)
            {
                log.Lifecycle(
                    $"Peer {peerId} left; dropped {removed} mirrored hammer(s).");
            }
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        private void OnMessage(MjolnirNetMessage message)
        {
            // This is true only for a message about the hammer this peer carries right now, as
            // last confirmed by RememberLocalHammer. The session gets it as a separate input to
            // its decision.
            bool possessedHit = hasLocalHammer && localHammerPossessed
                && localHammer.Equals(message.Hammer);
            // The message goes by ref, and the log and the switch below read it after Receive, so
            // they see any field the session changes.
            NetReceiveOutcome outcome = session.Receive(
                ref message, MjolnirNetClock.Now, possessedHit);
            NetPeerContext context = session.Context;
            log.Received(in context, in message, in outcome);
            // Rejected messages end here; their logging is left to OnRejected.
            if (!outcome.Accepted)
            {
                return;
            }
            // Any other accepted action has no effect here.
            switch (outcome.Action)
            {
                case NetReceiveAction.ApplyMotion:
                case NetReceiveAction.ApplyFlightBegan:
                case NetReceiveAction.ApplyFlightEnded:
                    ApplyMirror(outcome.Snapshot);
                    return;
                case NetReceiveAction.RemoveDormant:
                    RemoveMirror(message.Hammer, "owner released it");
                    return;
                case NetReceiveAction.RemoveCaught:
                    RemoveMirror(message.Hammer, "caught by its owner");
                    return;
                case NetReceiveAction.PlayImpact:
                    PlayRemoteImpact(in message);
                    return;
                case NetReceiveAction.PlayAbility:
                    PlayRemoteAbility(in message);
                    return;
                case NetReceiveAction.FlightBegan:
                    BeginRemoteFlight(message.OwnerPeerId);
                    return;
                case NetReceiveAction.FlightEnded:
                    StopRemoteFlight(message.OwnerPeerId);
                    return;
                case NetReceiveAction.AnswerSnapshotRequest:
                    AnswerSnapshotRequest();
                    return;
                case NetReceiveAction.LoseTakenHammer:
                    ReleaseReclaimedHammer(message.Claimant);
                    return;
            }
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // An authorised reclaim names its signed claimant. Stand down only if that claimant still
        // controls the presentation owner's hand Mjolnir; otherwise the signed envelope is ignored.
        private void ReleaseReclaimedHammer(long claimantCharacterId)
        {
            // A zero claimant, or a missing ability controller, ends here with no effect.
            if (claimantCharacterId != 0L
                && MjolnirAbilityController.Current is { } controller)
            {
                if (controller.ReleaseHammerToOwner(claimantCharacterId))
                {
                    log.Lifecycle(
                        $"Released a borrowed hammer back to character {claimantCharacterId}.");
                }
            }
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // A peer that just loaded asks once for the current picture. Only hammers we are locally driving
        // are answered for — relaying somebody else's mirror could publish a stale copy that disagrees
        // with its rightful owner's, and the originating peer would only have to correct it again.
        private void AnswerSnapshotRequest()
        {
            // Possession is sent first and on its own, so a peer that carries the hammer but has
            // no live world actor answers with a Present message only.
            if (localHammerPossessed && hasLocalHammer)
            {
                MjolnirNetMessage possession = session.BuildStateMessage(
                    MjolnirNetMessageKind.Present, localHammer, MjolnirState.None,
                    MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity,
                    FlightVector.Zero, MjolnirNetClock.Now);
                Send(in possession);
            }
            MjolnirWorldActor actor = MjolnirActiveRegistry.Current?.LiveActor;
            if (actor == null || !actor
                || !TryBeginAnnouncement(actor.Token, out HammerIdentity hammer))
            {
                return;
            }
            MjolnirNetMessage message = session.BuildStateMessage(
                MjolnirNetMessageKind.Snapshot, hammer, actor.LogicalState,
                actor.IsResting ? MjolnirNetFlags.Landed : MjolnirNetFlags.None,
                MjolnirNetConvert.ToNet(actor.Position),
                MjolnirNetConvert.ToNet(actor.transform.rotation),
                MjolnirNetConvert.ToNet(actor.Velocity), MjolnirNetClock.Now);
            Send(in message);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        private void ApplyMirror(in RemoteHammerSnapshot snapshot)
        {
            // A mirror whose GameObject was destroyed fails Unity's bool test and is rebuilt. The
            // new mirror then overwrites the dictionary entry.
            if (mirrors.TryGetValue(snapshot.Hammer, out MjolnirRemoteHammer existing)
                && existing != null && existing)
            {
                existing.Apply(in snapshot, MjolnirNetClock.Now);
                return;
            }
            // The prefab delegate is called on every creation, so a prefab that becomes available
            // later is picked up without rebuilding the service.
            GameObject prefab = itemPrefab();
            MjolnirRemoteHammer mirror = MjolnirRemoteHammer.Create(
                in snapshot, prefab, config, MjolnirNetClock.Now);
            if (mirror == null)
            {
                // The item prefab is not catalogued yet (early in the very first round). The next snapshot
                // retries, so nothing is lost — only the first frame's appearance.
                log.Warning(
                    $"Cannot mirror hammer {snapshot.Hammer} owned by {snapshot.OwnerPeerId}: "
                    + "the item prefab is not available yet.");
                return;
            }
            mirrors[snapshot.Hammer] = mirror;
            log.Debug($"Mirrored hammer {snapshot.Hammer} owned by {snapshot.OwnerPeerId}.");
        }

        private void RemoveMirror(HammerIdentity hammer, string reason)
        {
            if (!mirrors.TryGetValue(hammer, out MjolnirRemoteHammer mirror))
            {
                return;
            }
            // The entry is removed even when its GameObject is already destroyed, so a dead mirror
            // is never looked up again.
            mirrors.Remove(hammer);
            if (mirror != null && mirror)
            {
                mirror.Remove();
            }
            log.Debug($"Removed mirror for {hammer}: {reason}.");
        }

        private void ClearMirrors(string reason)
        {
            // Only the GameObjects are removed during enumeration. The dictionary is emptied once
            // afterwards, because removing entries inside the foreach would throw.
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
            // An unknown material byte is dropped rather than cast into an undefined enum value.
            if (!Enum.IsDefined(typeof(MjolnirImpactMaterial), (int)message.Detail))
            {
                return;
            }
            MjolnirEffects.CreateMaterialImpact(
                MjolnirNetConvert.ToUnity(message.Position),
                MjolnirNetConvert.ToUnity(message.Target),
                (MjolnirImpactMaterial)message.Detail,
                config, message.Magnitude);
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Plays another peer's ability at its authoritative point so every client sees and hears the flash,
        // not only the firing owner. Never changes that character's state: the strike animation and the
        // guard drive on the mirrored wielder are presentation only, so a client with no Mjolnir of its own
        // cannot influence another player's movement through them.
        private void PlayRemoteAbility(in MjolnirNetMessage message)
        {
            MjolnirAbilityCode code = message.Ability;
            if (code == MjolnirAbilityCode.Guard)
            {
                // This threshold separates the 1 and 0 that AnnounceGuard sends.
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
            if (code == MjolnirAbilityCode.Quake)
            {
                // Feedback on every client that sees the cast. Screen shake is local and distance-faded in
                // effect, so a distant client barely registers it; it never reaches the wielder twice —
                // the casting client drives its own shake when it fires the rise.
                Vector3 position = MjolnirNetConvert.ToUnity(message.Position);
                MjolnirEffects.CreateAreaLightningImpact(position, config, 1.2f);
                MjolnirAudio.Play(MjolnirSoundCue.Impact, position, config, 0.9f);
                return;
            }
            if (code == MjolnirAbilityCode.Summon)
            {
                // The marking is driven by the wielder's own dials, which aggro does not stream — there is
                // nothing to animate elsewhere. A flash so the nearby clients know the Thunderstorm was
                // called, which is the part that is shared.
                Vector3 position = MjolnirNetConvert.ToUnity(message.Position);
                MjolnirEffects.CreateAreaLightningImpact(position, config, 1.5f);
                MjolnirAudio.Play(MjolnirSoundCue.Impact, position, config, 1.2f);
                MjolnirEffects.Shake(position, 25f, 0.8f, config);
                return;
            }
            // Magnitude is clamped to 0.25–2; for example, 5 plays at 2 and 0 plays at 0.25.
            MjolnirEffects.CreateAreaLightningImpact(
                MjolnirNetConvert.ToUnity(message.Position), config,
                Mathf.Clamp(message.Magnitude, 0.25f, 2f));
        }

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Pins a guard driver to another peer's character, opening at once so wielders are never in
        // different stances. Idempotent against a repeated message.
        private void BeginRemoteGuard(long peerId)
        {
            // With no loaded character for the peer, no guard starts and nothing retries it; the
            // next guard message is the next chance.
            Player wielder = FindPlayerByPeer(peerId);
            if (wielder == null)
            {
                return;
            }
            MjolnirAnimationDriver driver = MjolnirAnimationDriver.GetOrCreate(wielder);
            driver.BeginGuard();
            // GetOrCreate reuses the driver already on the character, so a repeated message only
            // overwrites the entry with the same driver.
            remoteGuards[peerId] = driver;
        }

        private void StopRemoteGuard(long peerId)
        {
            if (!remoteGuards.TryGetValue(peerId, out MjolnirAnimationDriver driver))
            {
                return;
            }
            // The entry is removed first, so a destroyed driver is still forgotten.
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

        // Tag: [P11.6][E9 — Netzwerk][AKTIV]
        // Pins a flight trail to the character of this peer. The old trail is stopped first so a
        // re-announcement cannot double up.
        private void BeginRemoteFlight(long peerId)
        {
            Player wielder = FindPlayerByPeer(peerId);
            if (wielder == null)
            {
                // The character is not present yet. The hammer's own mirror catches the possession on its
                // next packet, so a later announcement for this peer will find the wielder and attach then.
                return;
            }
            // The old trail is replaced only once the wielder is found; an announcement with no
            // wielder leaves any existing trail running.
            StopRemoteFlight(peerId);
            remoteFlights[peerId] = MjolnirLightningTrailEmitter.AttachToWielder(
                wielder, wielder.transform, config);
            log.Debug($"Remote player {peerId} entered flight.");
        }

        private void StopRemoteFlight(long peerId)
        {
            if (!remoteFlights.TryGetValue(peerId, out MjolnirLightningTrailEmitter trail))
            {
                return;
            }
            remoteFlights.Remove(peerId);
            if (trail != null && trail)
            {
                trail.Stop();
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

        private static Player FindPlayerByPeer(long peerId)
        {
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player candidate = players[i];
                if (candidate == null || !candidate)
                {
                    continue;
                }
                ZNetView view = candidate.GetComponent<ZNetView>();
                // A player matches when its ZDO owner equals the peer id, and the view is checked
                // for validity before GetZDO is read. The result is null when no loaded character
                // matches.
                if (view != null && view.IsValid() && view.GetZDO().GetOwner() == peerId)
                {
                    return candidate;
                }
            }
            return null;
        }

        private void OnRejected(MjolnirNetMessage message, NetRejectionReason reason)
        {
            // Churn rejections are the expected steady state of manual scene movement and of two clients
            // each momentarily owning a hammer, so they are debug-only everywhere else too. Everything that
            // is still logged here means the identity pipeline changed under us at runtime, which would
            // otherwise only show up as a remote hammer that silently never appears.
            if (reason == NetRejectionReason.NotNetworked
                || reason == NetRejectionReason.OwnVoice
                || reason == NetRejectionReason.StaleState
                || reason == NetRejectionReason.DuplicateSequence)
            {
                return;
            }
            log.Warning(
                $"refused local={session.Context.LocalPeerId} sender={message.SenderPeerId} "
                + $"owner={message.OwnerPeerId} action={message.Kind} seq={message.Sequence} "
                + $"reason={reason}");
        }
    }
}
