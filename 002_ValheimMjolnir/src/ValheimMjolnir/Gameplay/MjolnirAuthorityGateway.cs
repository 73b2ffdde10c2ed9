/*
 * Connects game item events to a per-world HammerShadowAuthoritySession. GetSession creates the
 * session lazily for the current world id. It drops the session whenever the mode is Disabled, the
 * gateway is disposed or no world is known, so every caller must cope with having no session.
 * Commands pass through Preview and then Commit or Abandon, while inventory, actor and world-drop
 * sightings pass through Observe. The two small wrapper types carry a preview and a status back to
 * callers.
 */
using System;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay
{
    internal sealed class MjolnirAuthorityGateway : IDisposable
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly IMjolnirWorldIdentityProvider worldIdentity;
        private HammerShadowAuthoritySession session;
        private long sessionWorldUid;
        private bool disposed;

        internal MjolnirAuthorityGateway(MjolnirConfig config, ManualLogSource logger,
            IMjolnirWorldIdentityProvider worldIdentity)
        {
            this.config = config;
            this.logger = logger;
            this.worldIdentity = worldIdentity;
        }

        /// <summary>
        /// With no session, returns a wrapper around a null core. Such a preview proceeds, and
        /// Commit and Abandon ignore it.
        /// </summary>
        internal MjolnirAuthorityPreview Preview(ItemDrop.ItemData token,
            MjolnirCommand command, string source = null)
        {
            HammerShadowAuthoritySession current = GetSession();
            if (current == null)
            {
                return new MjolnirAuthorityPreview(null);
            }
            bool shadow = config.AuthorityMode.Value == MjolnirAuthorityMode.Enforce;
            return new MjolnirAuthorityPreview(current.Preview(
                MjolnirItemIdentity.ReadAuthorityIdentity(token),
                command, source, shadow));
        }

        internal void Commit(MjolnirAuthorityPreview preview)
        {
            if (preview.Core == null)
            {
                return;
            }
            // A rejected commit is only logged. Nothing done by the caller is undone here.
            LedgerCommandResult result = session?.Commit(preview.Core);
            if (result != null && !result.Accepted)
            {
                logger.LogWarning($"Mjolnir shadow authority commit mismatch: {result.Failure}.");
            }
        }

        internal void Abandon(MjolnirAuthorityPreview preview, string reason)
        {
            if (preview.Core != null)
            {
                session?.Abandon(preview.Core, reason);
            }
        }

        /// <summary>
        /// Records the sighting first. Then, if this token is the owner's right-hand item while the
        /// ledger still places the hammer in its pre-equip inventory state, an Equip command is
        /// previewed and committed at once.
        /// </summary>
        internal void ObserveInventoryToken(ItemDrop.ItemData token, Inventory inventory,
            Player owner)
        {
            Observe(token, AuthorityCandidateKind.InventoryToken, "inventory");
            HammerShadowAuthoritySession current = GetSession();
            if (current == null || owner == null || !owner || owner.RightItem != token)
            {
                return;
            }
            LedgerSnapshot snapshot = current.GetStatus().Snapshot;
            if (snapshot?.RuntimeState.Hammer == MjolnirHammerState.Stored)
            {
                var preview = current.Preview(
                    MjolnirItemIdentity.ReadAuthorityIdentity(token),
                    MjolnirCommand.Equip, "equipped-inventory-observation",
                    false);
                current.Commit(preview);
            }
        }

        internal void ObserveActor(ItemDrop.ItemData token, MjolnirWorldActor actor)
        {
            Observe(token, AuthorityCandidateKind.LocalActor, "actor");
        }

        internal void ObserveWorldDrop(ItemDrop.ItemData token, ItemDrop drop)
        {
            Observe(token, AuthorityCandidateKind.WorldDrop, "world-drop");
        }

        internal MjolnirAuthorityStatus GetStatus()
        {
            HammerShadowAuthoritySession current = GetSession();
            if (current != null)
            {
                return new MjolnirAuthorityStatus(true, current.WorldUid, current.GetStatus());
            }
            return new MjolnirAuthorityStatus(
                worldIdentity.TryGetCurrentWorldUid(out long activeWorld), activeWorld, null);
        }

        /// <summary>
        /// Drops the session so that the next call builds a fresh one for whichever world is
        /// current then.
        /// </summary>
        internal void ResetCurrentWorld()
        {
            session = null;
            sessionWorldUid = 0;
        }

        public void Dispose()
        {
            disposed = true;
            session = null;
            sessionWorldUid = 0;
        }

        /// <summary>
        /// The token counts as quarantined when its custom data holds the quarantine key. Only a
        /// new mismatch is logged, so repeated sightings stay quiet.
        /// </summary>
        private void Observe(ItemDrop.ItemData token, AuthorityCandidateKind kind,
            string source)
        {
            HammerShadowAuthoritySession current = GetSession();
            if (current == null)
            {
                return;
            }
            AuthorityCandidateObservation observation = current.ObserveCandidate(
                MjolnirItemIdentity.ReadAuthorityIdentity(token), kind,
                token.m_customData != null && token.m_customData.ContainsKey(
                    "com.jalledex.valheimmjolnir.quarantine"));
            if (observation.IsNewMismatch)
            {
                logger.LogWarning($"Mjolnir shadow authority observed {observation.Outcome} from {source}.");
            }
            // The world's hammer carries the identity the ledger holds for it, bound to this world.
            if (observation.Outcome is AuthorityObservationOutcome.ProvisionalSelected
                or AuthorityObservationOutcome.DuplicateRepresentation)
            {
                MjolnirItemIdentity.StampAuthorityIdentity(token, observation.Identity.Value);
            }
        }

        /// <summary>
        /// A change of world id replaces the session, so ledger state never carries from one world
        /// to another. For example, loading world 42 after world 7 starts a new session for 42.
        /// </summary>
        private HammerShadowAuthoritySession GetSession()
        {
            if (disposed || config.AuthorityMode.Value == MjolnirAuthorityMode.Disabled)
            {
                session = null;
                sessionWorldUid = 0;
                return null;
            }
            if (!worldIdentity.TryGetCurrentWorldUid(out long worldUid))
            {
                session = null;
                sessionWorldUid = 0;
                return null;
            }
            if (session == null || sessionWorldUid != worldUid)
            {
                session = new HammerShadowAuthoritySession(worldUid);
                sessionWorldUid = worldUid;
                logger.LogInfo($"Mjolnir shadow authority started for world {worldUid}.");
            }
            return session;
        }
    }

    internal sealed class MjolnirAuthorityPreview
    {
        internal AuthorityPreview Core { get; }
        /// <summary>
        /// With no core the preview proceeds, so a disabled or worldless authority never blocks an
        /// action.
        /// </summary>
        internal bool ShouldProceed => Core?.ShouldProceed ?? true;

        internal MjolnirAuthorityPreview(AuthorityPreview core)
        {
            Core = core;
        }
    }

    /// <summary>
    /// When a session exists, WorldKnown is true and Shadow is filled. Otherwise the world id comes
    /// straight from the provider and Shadow is null.
    /// </summary>
    internal readonly struct MjolnirAuthorityStatus
    {
        internal bool WorldKnown { get; }
        internal long WorldUid { get; }
        internal AuthorityShadowStatus Shadow { get; }
        internal MjolnirAuthorityStatus(bool worldKnown, long worldUid,
            AuthorityShadowStatus shadow)
        {
            WorldKnown = worldKnown;
            WorldUid = worldUid;
            Shadow = shadow;
        }
    }
}
