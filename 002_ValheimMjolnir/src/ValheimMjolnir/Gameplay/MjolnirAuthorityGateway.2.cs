/*
 * Keeps one shadow authority session for the current world and routes hammer command previews and
 * token observations through it. The session is created on demand from the world UID reported by
 * IMjolnirWorldIdentityProvider. It is replaced when that UID changes, and dropped when authority
 * mode is Off, no world is known, or the gateway is disposed. A caller takes a Preview for a
 * command and later passes it to Commit or Abandon. Inventory, actor and world-drop sightings go
 * to ObserveCandidate, and new mismatches are logged. With no session, previews carry a null core
 * and ShouldProceed is true.
 */
using BepInEx.Logging;
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// A seam-aware authority preview. Without a session it answers <c>true</c>, so commands
    /// proceed as before.
    /// </summary>
    internal sealed class MjolnirAuthorityPreview
    {
        internal MjolnirAuthorityPreview(AuthorityPreview core)
        {
            Core = core;
        }
        internal AuthorityPreview Core { get; }
        /// <summary>
        /// A null core means no session judged the command, so it proceeds.
        /// </summary>
        internal bool ShouldProceed => Core?.ShouldProceed ?? true;
    }

    /// <summary>Structured shadow status for diagnostics.</summary>
    internal readonly struct MjolnirAuthorityStatus
    {
        internal MjolnirAuthorityStatus(bool worldKnown, long worldUid, AuthorityShadowStatus shadow)
        {
            WorldKnown = worldKnown;
            WorldUid = worldUid;
            Shadow = shadow;
        }

        internal bool WorldKnown { get; }
        internal long WorldUid { get; }
        internal AuthorityShadowStatus Shadow { get; }
    }

    /// <summary>
    /// Singular gateway around the shadow authority session, kept per current world.
    /// </summary>
    internal sealed class MjolnirAuthorityGateway : IDisposable
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly IMjolnirWorldIdentityProvider worldIdentity;
        private HammerShadowAuthoritySession session;
        private long sessionWorldUid;
        private bool disposed;

        internal MjolnirAuthorityGateway(MjolnirConfig config, ManualLogSource logger, IMjolnirWorldIdentityProvider worldIdentity)
        {
            this.config = config;
            this.logger = logger;
            this.worldIdentity = worldIdentity;
        }

        internal MjolnirAuthorityPreview Preview(ItemDrop.ItemData token, MjolnirCommand command, string source)
        {
            // GetSession may create or switch the session here. Enforcement is requested only in
            // Enforce mode.
            var core = GetSession()?.Preview(
                MjolnirItemIdentity.ReadAuthorityIdentity(token),
                command, source, config.AuthorityMode.Value == MjolnirAuthorityMode.Enforce);
            return new MjolnirAuthorityPreview(core);
        }

        internal void Commit(MjolnirAuthorityPreview preview)
        {
            // Previews made without a session do nothing on commit.
            if (preview.Core == null) return;
            // Uses the stored session directly, so Commit never creates or switches a session. It
            // is null-safe when there is none.
            var result = session?.Commit(preview.Core);
            if (result != null && !result.Accepted)
                logger.LogWarning($"Mjolnir shadow authority commit mismatch: {result.Failure}.");
        }

        internal void Abandon(MjolnirAuthorityPreview preview, string reason)
        {
            if (preview.Core != null) session?.Abandon(preview.Core, reason);
        }

        internal void ObserveInventoryToken(ItemDrop.ItemData token, Inventory inventory, Player owner)
        {
            Observe(token, AuthorityCandidateKind.Inventory, "inventory");

            var activeSession = GetSession();
            // The extra equip step runs only for the token in the owner's right hand.
            if (activeSession == null || owner == null || owner.RightItem != token) return;
            var authoritativeSnapshot = activeSession.GetStatus().Snapshot;
            // It proceeds only when the authoritative state says the hammer is Unowned.
            if (authoritativeSnapshot == null || authoritativeSnapshot.RuntimeState.Hammer != MjolnirHammerState.Unowned)
                return;
            var preview = activeSession.Preview(
                MjolnirItemIdentity.ReadAuthorityIdentity(token),
                MjolnirCommand.EquipHammer, "equipped-inventory-observation", false);
            activeSession.Commit(preview);
        }

        internal void ObserveActor(ItemDrop.ItemData token, MjolnirWorldActor actor)
        {
            Observe(token, AuthorityCandidateKind.Actor, "actor");
        }

        internal void ObserveWorldDrop(ItemDrop.ItemData token, ItemDrop drop)
        {
            Observe(token, AuthorityCandidateKind.WorldDrop, "world-drop");
        }

        internal MjolnirAuthorityStatus GetStatus()
        {
            var activeSession = GetSession();
            if (activeSession != null)
                return new MjolnirAuthorityStatus(true, activeSession.WorldUid, activeSession.GetStatus());
            // With no session, the status still reports whether a world is known, but Shadow is
            // null.
            var knownWorld = worldIdentity.TryGetCurrentWorldUid(out var worldUid);
            return new MjolnirAuthorityStatus(knownWorld, worldUid, null);
        }

        internal void ResetCurrentWorld()
        {
            // The next GetSession call starts a fresh session, even for the same world.
            session = null;
            sessionWorldUid = 0;
        }

        public void Dispose()
        {
            // Permanent: after this, GetSession always returns null.
            disposed = true;
            session = null;
            sessionWorldUid = 0;
        }

        private void Observe(ItemDrop.ItemData token, AuthorityCandidateKind kind, string source)
        {
            var activeSession = GetSession();
            if (activeSession == null) return;
            // The token counts as quarantined when this key is present in its custom data.
            var quarantined = token.m_customData != null && token.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine");
            var observation = activeSession.ObserveCandidate(
                MjolnirItemIdentity.ReadAuthorityIdentity(token), kind, quarantined);
            if (observation.IsNewMismatch)
                logger.LogWarning($"Mjolnir shadow authority observed {observation.Outcome} from {source}.");
        }

        private HammerShadowAuthoritySession GetSession()
        {
            // Clearing on Off means that turning authority back on starts a fresh session.
            if (disposed || config.AuthorityMode.Value == MjolnirAuthorityMode.Off)
            {
                session = null;
                sessionWorldUid = 0;
                return null;
            }

            if (!worldIdentity.TryGetCurrentWorldUid(out var currentWorldUid))
            {
                session = null;
                sessionWorldUid = 0;
                return null;
            }

            // A new world UID discards the old session's state.
            if (session == null || sessionWorldUid != currentWorldUid)
            {
                session = new HammerShadowAuthoritySession(currentWorldUid);
                sessionWorldUid = currentWorldUid;
                logger.LogInfo($"Mjolnir shadow authority started for world {currentWorldUid}.");
            }
            return session;
        }
    }
}
