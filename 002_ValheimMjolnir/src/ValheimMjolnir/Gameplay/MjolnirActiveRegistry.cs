/*
 * Keeps one authoritative hammer per character session by holding a single active token plus
 * whichever live form carries it: an inventory slot, a flying actor, or a world drop. Every
 * register and audit entry point prunes destroyed Unity objects and refuses retired identities. It
 * then asks HammerAuthorityAdmissionPolicy whether the incoming copy is rejected, takes over,
 * migrates the identity or supersedes the current hammer. Refused copies are quarantined by
 * writing a reason and an invalidated state into the item's custom data. Superseded hammers are
 * despawned and their identity retired, so any later arrival of that identity is refused. The most
 * recently constructed registry is published through Current until it is disposed.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;
using ValheimMjolnir.Plugin;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    internal sealed class MjolnirActiveRegistry : IDisposable
    {
        private readonly ManualLogSource logger;
        private readonly MjolnirAuthorityGateway authority;
        /// <summary>
        /// Identities of despawned hammers; any token, actor or drop that arrives carrying one is
        /// quarantined. Only ResetForWorldRespawn empties this set.
        /// </summary>
        private readonly HashSet<string> retiredIds = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// Identities already warned about, so repeated refusals of the same id go to the debug log
        /// instead of the warning log.
        /// </summary>
        private readonly HashSet<string> reportedRefusals = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// The one admitted token; the other active fields describe where it currently lives and
        /// are cleared together by ClearCurrentReferences.
        /// </summary>
        private ItemDrop.ItemData? activeToken;
        private Inventory? activeInventory;
        private Player? activeOwner;
        private MjolnirWorldActor? activeActor;
        private MjolnirWorldDropRegistration? activeDrop;
        private string? activeId;
        /// <summary>
        /// Set while the registry tears itself down, so Unregister calls do not alter the fields
        /// mid-teardown.
        /// </summary>
        private bool replacing;
        /// <summary>
        /// Player identity of the character this session's state belongs to; a change of character
        /// wipes all active references.
        /// </summary>
        private string? craftingSessionOwner;

        internal static MjolnirActiveRegistry? Current { get; private set; }

        internal MjolnirActiveRegistry(
            ManualLogSource logger,
            MjolnirAuthorityGateway authority)
        {
            this.logger = logger;
            this.authority = authority;
            // The newest instance replaces any earlier one; Dispose clears Current only if it
            // still points here.
            Current = this;
        }

        /// <summary>
        /// True for the active reference itself or for any replica carrying the same identity
        /// string; false when either side is null.
        /// </summary>
        internal bool IsActive(ItemDrop.ItemData? token)
        {
            if (this.activeToken is null || token is null)
            {
                return false;
            }

            return ReferenceEquals(this.activeToken, token) ||
                string.Equals(this.activeId, MjolnirItemIdentity.GetId(token), StringComparison.Ordinal);
        }

        // Prefer the live presentation because its physical state and owner are
        // current, but require the token replica to carry the same identity.
        internal bool TryGetLiveWorldRepresentation(ItemDrop.ItemData? token,
            out HammerRepresentation representation, out MjolnirState state)
        {
            // Pruning first means a destroyed actor or drop falls through to a false result rather
            // than reporting stale state.
            PruneDestroyedReferences();
            // These defaults only matter on a false result, because true is returned only for a
            // live actor or drop, never for an inventory-held hammer.
            representation = HammerRepresentation.None;
            state = MjolnirState.Stored;
            if (this.activeToken is null || token is null ||
                (!ReferenceEquals(this.activeToken, token) &&
                    !string.Equals(this.activeId, MjolnirItemIdentity.GetId(token), StringComparison.Ordinal)))
            {
                return false;
            }

            // The is-null test bypasses Unity's overloaded equality, and the bool conversion then
            // rejects destroyed objects; an actor wins over a drop if both are set.
            if (!(this.activeActor is null) && this.activeActor)
            {
                representation = HammerRepresentation.InventoryTokenAndLocalActor;
                state = this.activeActor.LogicalState;
                return true;
            }

            if (!(this.activeDrop is null) && this.activeDrop &&
                !(this.activeDrop.Drop is null) && this.activeDrop.Drop)
            {
                representation = HammerRepresentation.WorldItemDrop;
                state = this.activeDrop.LogicalState;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolve the session's known-good hammer through a non-destructive
        /// ownership audit.
        /// </summary>
        internal bool TryGetLegitimatelyOwnedToken(Player? player,
            out ItemDrop.ItemData? token)
        {
            // Refused when the player is missing or destroyed, when nothing is active, or when the
            // active token itself carries a quarantine marker.
            PruneDestroyedReferences();
            if (player is null || !player ||
                this.activeToken is null ||
                this.activeToken.m_customData.ContainsKey(
                    "com.jalledex.valheimmjolnir.quarantine"))
            {
                token = null;
                return false;
            }

            bool boundToPlayer = MjolnirItemIdentity.IsBoundTo(this.activeToken, player);
            bool sameOwnerReplica = this.activeOwner is not null && this.activeOwner &&
                ReferenceEquals(this.activeOwner, player);
            bool sameInventoryReplica =
                ReferenceEquals(this.activeInventory, player.GetInventory());
            // Any one of three signals is enough: the item is bound to the player, the recorded
            // owner is this player, or the recorded inventory is this player's inventory.
            if (!boundToPlayer && !sameOwnerReplica && !sameInventoryReplica)
            {
                token = null;
                return false;
            }

            token = this.activeToken;
            return true;
        }

        internal void RegisterInventoryToken(ItemDrop.ItemData token, Inventory inventory, Player owner, bool preferIncoming)
        {
            // Only tokens that sit in the owner's own inventory and are bound to that owner are
            // considered; anything else is ignored without being quarantined.
            if (owner == null || !ReferenceEquals(owner.GetInventory(), inventory) ||
                !MjolnirItemIdentity.IsBoundTo(token, owner))
            {
                return;
            }

            string ownerIdentity = MjolnirItemIdentity.PlayerIdentity(owner);
            if (this.craftingSessionOwner != ownerIdentity)
            {
                // A different character must never inherit the previous
                // character's summon authority.
                ClearCurrentReferences();
                this.craftingSessionOwner = ownerIdentity;
            }

            // The authority gateway observes the token before identity assignment and before any
            // refusal, so it sees retired and duplicate copies too.
            this.authority.ObserveInventoryToken(token, inventory, owner);
            // Ensure may assign an identity; the token is ignored only when it neither received
            // one nor already counts as a Mjolnir.
            if (!MjolnirItemIdentity.Ensure(token) && !MjolnirItemIdentity.IsMjolnir(token))
            {
                return;
            }

            PruneDestroyedReferences();
            string id = MjolnirItemIdentity.GetId(token);
            if (RefuseRetiredIdentity(token, id, "retired-inventory-token"))
            {
                return;
            }

            // With nothing active, the incoming token is admitted outright without consulting the
            // policy.
            if (this.activeToken is null)
            {
                Activate(token, id, inventory, owner);
                return;
            }

            // The same object seen again only refreshes where it lives; stored again, it is no
            // longer the world drop it was picked up from.
            if (ReferenceEquals(this.activeToken, token))
            {
                this.activeInventory = inventory;
                this.activeOwner = owner ?? this.activeOwner;
                this.activeDrop = null;
                // The active token itself is re-admitted, so any quarantine
                // marker on it is cleared.
                token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
                return;
            }

            // Only one token may remain active; the admission policy decides
            // between the current and the incoming one.
            bool sameIdentity = string.Equals(this.activeId, id, System.StringComparison.Ordinal);
            // exactPlayerDrop holds when the active hammer is a live world drop, the same identity
            // shows up in the owner's inventory, and the caller asked to prefer the incoming copy.
            bool exactPlayerDrop = sameIdentity && preferIncoming &&
                !(this.activeDrop is null) && this.activeDrop &&
                owner is not null && owner && ReferenceEquals(inventory, owner.GetInventory());
            // The first argument is always true here because an active token exists at this point;
            // the incoming form is always Inventory.
            HammerAuthorityAdmission admission = HammerAuthorityAdmissionPolicy.Decide(
                true, IsCurrentLive(), CurrentRepresentation(), HammerRepresentation.InventoryToken,
                sameIdentity, exactPlayerDrop);
            switch (admission)
            {
                // Handoff keeps the identity but moves it to the new object; the old reference is
                // neither despawned nor quarantined, and the world-drop link is cleared.
                case HammerAuthorityAdmission.Handoff:
                    ItemDrop.ItemData? old = this.activeToken;
                    this.activeToken = token;
                    this.activeId = id;
                    this.activeInventory = inventory;
                    this.activeOwner = owner ?? this.activeOwner;
                    this.activeDrop = null;
                    token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
                    MjolnirPlugin.DebugLog?.Invoke(
                        $"[Registry] Handoff id={id} sourceRef={old?.GetHashCode()} " +
                        $"targetRef={token.GetHashCode()} " +
                        $"keys={token.m_customData?.Count ?? 0}");
                    break;
                // Migration forgets the current references without destroying them.
                case HammerAuthorityAdmission.ReplaceStale:
                    ClearCurrentReferences();
                    Activate(token, id, inventory, owner);
                    this.logger.LogWarning("Replaced a stale Mjolnir registry reference with inventory token " + id + ".");
                    break;
                // Supersede destroys the current forms and retires their identity before adopting
                // the incoming token, so the old identity is refused from then on.
                case HammerAuthorityAdmission.SupersedeExisting:
                    DespawnCurrentReferences();
                    ClearCurrentReferences();
                    Activate(token, id, inventory, owner);
                    this.logger.LogWarning("Superseded the existing Mjolnir with a new inventory token " + id + ".");
                    break;
                // Rejection and any unhandled result quarantine the incoming token, with a reason
                // that tells a same-identity duplicate from a foreign hammer.
                default:
                    InvalidateToken(token, sameIdentity ? "duplicate-identity" : "inactive-hammer");
                    break;
            }
        }

        /// <summary>
        /// Scans one inventory for bound hammers, picks one to register, and quarantines the
        /// others; only the owner's own inventory is audited.
        /// </summary>
        internal void AuditInventory(Inventory inventory, Player? owner = null)
        {
            if (owner == null || !ReferenceEquals(owner.GetInventory(), inventory))
            {
                return;
            }

            string ownerIdentity = MjolnirItemIdentity.PlayerIdentity(owner);
            // This is the same character-switch reset as in RegisterInventoryToken, but here it is
            // also logged.
            if (this.craftingSessionOwner != ownerIdentity)
            {
                ClearCurrentReferences();
                this.craftingSessionOwner = ownerIdentity;
                this.logger.LogInfo("Stormcaller character registry session reset: " +
                    ownerIdentity);
            }

            ItemDrop.ItemData? selected = null;
            ItemDrop.ItemData? recovered = null;
            // Counts bound hammers whether or not they are quarantined, so the recovery rule below
            // can tell a lone hammer from one among several.
            int bound = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!MjolnirItemIdentity.IsMjolnir(item) ||
                    !MjolnirItemIdentity.IsBoundTo(item, owner) ||
                    !MjolnirItemIdentity.IsBoundTo(item, owner))
                {
                    continue;
                }

                bound++;
                MjolnirItemIdentity.Ensure(item);
                string itemId = MjolnirItemIdentity.GetId(item);
                // Example: with the active object X and a replica Y of the same id both present,
                // if X comes first it is selected and the scan goes on, then Y replaces it and
                // stops the scan. If Y comes first, the scan stops at once. Either way the replica
                // is preferred.
                if (this.activeToken is not null && this.activeId is not null &&
                    string.Equals(this.activeId, itemId, StringComparison.Ordinal))
                {
                    // A replica carrying the active identity is selected as the
                    // authority slot.
                    selected = item;
                    if (!ReferenceEquals(this.activeToken, item))
                    {
                        break;
                    }
                }
                else if (!item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine"))
                {
                    // Otherwise the first unquarantined bound hammer is kept as a fallback; a
                    // later match on the active identity still overrides it.
                    selected ??= item;
                }
                else
                {
                    // Quarantined hammers are remembered only as a last resort.
                    recovered ??= item;
                }
            }

            if (selected is null && recovered is not null)
            {
                // When only quarantined tokens are present, a sole bound one (or
                // any one while nothing is active) is released from quarantine.
                if (bound == 1 || this.activeToken is null)
                {
                    recovered.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
                    // An invalidated state written by InvalidateToken is reset to Stored
                    // so the recovered hammer no longer reads as invalidated; any other state is
                    // kept.
                    if (recovered.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string? recoveredState) &&
                        recoveredState == MjolnirState.Unavailable.ToString())
                    {
                        recovered.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Stored.ToString();
                    }
                    selected = recovered;
                    this.logger.LogInfo("Recovered sole inventory Mjolnir token " + MjolnirItemIdentity.GetId(selected) + " from quarantine.");
                }
            }

            if (selected is null)
            {
                // No candidate: if the active token was recorded in this inventory and has no live
                // actor or drop, the registry forgets it, but the session owner is kept.
                if (ReferenceEquals(this.activeInventory, inventory) &&
                    (this.activeActor is null || !this.activeActor) &&
                    (this.activeDrop is null || !this.activeDrop))
                {
                    this.activeToken = null;
                    this.activeInventory = null;
                    this.activeOwner = null;
                    this.activeId = null;
                }
                return;
            }

            // True when the active token has no live world form and is recorded against a
            // different owner and a different inventory from the ones being audited.
            bool activeMissingFromInventory = this.activeToken is not null &&
                (this.activeActor is null || !this.activeActor) &&
                (this.activeDrop is null || !this.activeDrop) &&
                owner is not null && owner &&
                (this.activeOwner is null || !this.activeOwner ||
                    !ReferenceEquals(this.activeOwner, owner)) &&
                !ReferenceEquals(this.activeInventory, inventory);
            // True when the selected item is a different object that carries the active identity,
            // that is, a replica.
            bool migratesIdentity = this.activeToken is not null &&
                !ReferenceEquals(this.activeToken, selected) &&
                this.activeId is not null &&
                string.Equals(this.activeId, MjolnirItemIdentity.GetId(selected), StringComparison.Ordinal);
            // preferIncoming only feeds the exactPlayerDrop test in RegisterInventoryToken. It is
            // true when nothing is active or when either condition above holds.
            RegisterInventoryToken(selected, inventory, owner,
                this.activeToken is null || activeMissingFromInventory || migratesIdentity);
            // Every other bound Mjolnir in the inventory that does not carry the
            // active identity is invalidated.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!MjolnirItemIdentity.IsMjolnir(item) ||
                    !MjolnirItemIdentity.IsBoundTo(item, owner) ||
                    ReferenceEquals(item, this.activeToken))
                {
                    continue;
                }

                if (this.activeId is null ||
                    !string.Equals(MjolnirItemIdentity.GetId(item), this.activeId,
                        StringComparison.Ordinal))
                {
                    InvalidateToken(item, "single-hammer-registry");
                }
            }
        }

        /// <summary>
        /// Admits a flying actor; binding is checked against the actor's own owner rather than the
        /// local player.
        /// </summary>
        internal void RegisterActor(MjolnirWorldActor actor)
        {
            ItemDrop.ItemData token = actor.Token;
            if (actor.Owner == null || !MjolnirItemIdentity.IsBoundTo(token, actor.Owner))
            {
                return;
            }
            this.authority.ObserveActor(token, actor);

            PruneDestroyedReferences();
            string id = MjolnirItemIdentity.GetId(token);
            // A quarantined token may still drive an actor only when it is the active token
            // itself.
            if (token.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") &&
                !ReferenceEquals(this.activeToken, token))
            {
                actor.InvalidateDuplicate();
                ReportRefusal(id, "Rejected quarantined Mjolnir actor " + id + ".");
                return;
            }
            if (RefuseRetiredIdentity(token, id, "retired-actor"))
            {
                actor.InvalidateDuplicate();
                return;
            }

            // A same-identity actor arriving while no actor or drop is registered
            // is a late reference to the active hammer.
            bool sameIdentity = this.activeToken is not null &&
                string.Equals(this.activeId, id, StringComparison.Ordinal);
            bool inactiveLateReference = sameIdentity && this.activeActor is null &&
                this.activeDrop is null;
            // Unlike the inventory path, the first argument reflects whether anything is active at
            // all.
            HammerAuthorityAdmission admission = HammerAuthorityAdmissionPolicy.Decide(
                this.activeToken is not null, IsCurrentLive(), CurrentRepresentation(),
                HammerRepresentation.InventoryTokenAndLocalActor, sameIdentity, inactiveLateReference);
            // Only rejection returns; every other result, including transfer, falls through and
            // adopts the actor.
            switch (admission)
            {
                case HammerAuthorityAdmission.RejectIncoming:
                    InvalidateToken(token, sameIdentity ? "duplicate-actor" : "inactive-actor");
                    actor.InvalidateDuplicate();
                    ReportRefusal(id, "Rejected incoming Mjolnir actor " + id + "; the live authority was preserved.");
                    return;
                case HammerAuthorityAdmission.SupersedeExisting:
                    DespawnCurrentReferences();
                    ClearCurrentReferences();
                    this.logger.LogWarning("Superseded the existing Mjolnir with a new actor " + id + ".");
                    break;
                case HammerAuthorityAdmission.ReplaceStale:
                    ClearCurrentReferences();
                    break;
            }

            // Adoption records the actor's owner and clears any drop link, but leaves the recorded
            // inventory in place and writes no state.
            this.activeToken = token;
            this.activeId = id;
            this.activeOwner = actor.Owner;
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            this.activeActor = actor;
            this.activeDrop = null;
        }

        /// <summary>
        /// Admits a ground drop; binding is checked against the local player, and nothing happens
        /// when there is no local player.
        /// </summary>
        internal void RegisterWorldDrop(MjolnirWorldDropRegistration registration)
        {
            ItemDrop.ItemData token = registration.Drop.m_itemData;
            Player? player = Player.m_localPlayer;
            if (player == null || !MjolnirItemIdentity.IsBoundTo(token, player))
            {
                return;
            }
            this.authority.ObserveWorldDrop(token, registration.Drop);

            PruneDestroyedReferences();
            string id = MjolnirItemIdentity.GetId(token);
            if (RefuseRetiredIdentity(token, id, "retired-world-drop"))
            {
                registration.InvalidateDuplicate();
                return;
            }
            bool sameIdentity = string.Equals(this.activeId, id, StringComparison.Ordinal);

            // The policy runs before the quarantine check, but a quarantined incoming drop is
            // rejected whatever the policy decides.
            HammerAuthorityAdmission admission = HammerAuthorityAdmissionPolicy.Decide(
                this.activeToken is not null, IsCurrentLive(), CurrentRepresentation(),
                HammerRepresentation.WorldItemDrop, sameIdentity, false);
            if (token.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") ||
                admission == HammerAuthorityAdmission.RejectIncoming)
            {
                InvalidateToken(token, sameIdentity ? "duplicate-world-drop" : "inactive-world-drop");
                registration.InvalidateDuplicate();
                MjolnirPlugin.DebugLog?.Invoke(
                    $"[Registry] world-drop rejected id={id} existing={CurrentRepresentation()} " +
                    $"sameIdentity={sameIdentity} result=destroyed");
                ReportRefusal(id, "Quarantined incoming Mjolnir world drop " + id + "; the live authority was preserved.");
                return;
            }
            if (admission == HammerAuthorityAdmission.SupersedeExisting)
            {
                DespawnCurrentReferences();
                ClearCurrentReferences();
                this.logger.LogWarning("Superseded the existing Mjolnir with a new world drop " + id + ".");
            }
            if (admission == HammerAuthorityAdmission.ReplaceStale)
            {
                ClearCurrentReferences();
            }

            // A drop has no inventory or owner, so both are cleared, and the token's state is
            // written as Dropped.
            this.activeToken = token;
            this.activeId = id;
            this.activeInventory = null;
            this.activeOwner = null;
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            this.activeActor = null;
            this.activeDrop = registration;
            SetState(token, MjolnirState.Dropped);
        }

        /// <summary>
        /// Yields the active drop's ItemDrop only while both the registration and its ItemDrop
        /// still exist.
        /// </summary>
        internal bool TryGetWorldDrop(out ItemDrop? drop)
        {
            PruneDestroyedReferences();
            drop = !(this.activeDrop is null) && this.activeDrop ? this.activeDrop.Drop : null;
            return !(drop is null) && drop;
        }

        /// <summary>
        /// The actor takes priority over the drop, and the actor snapshot carries no ItemDrop;
        /// activeId is used when set, otherwise the identity is read from the token.
        /// </summary>
        internal bool TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot)
        {
            PruneDestroyedReferences();
            if (!(this.activeActor is null) && this.activeActor)
            {
                snapshot = new MjolnirWorldSnapshot(
                    this.activeId ?? MjolnirItemIdentity.GetId(this.activeActor.Token),
                    this.activeActor.Position,
                    this.activeActor.Speed,
                    this.activeActor.LogicalState,
                    this.activeActor.Token,
                    null);
                return true;
            }

            if (!(this.activeDrop is null) && this.activeDrop && !(this.activeDrop.Drop is null) && this.activeDrop.Drop)
            {
                snapshot = new MjolnirWorldSnapshot(
                    this.activeId ?? MjolnirItemIdentity.GetId(this.activeDrop.Drop.m_itemData),
                    this.activeDrop.transform.position,
                    this.activeDrop.Speed,
                    this.activeDrop.LogicalState,
                    this.activeDrop.Drop.m_itemData,
                    this.activeDrop.Drop);
                return true;
            }

            snapshot = default;
            return false;
        }

        /// <summary>
        /// Writes the enum name of the state into the item's custom data; does nothing for a null
        /// token or a missing data dictionary.
        /// </summary>
        internal void SetState(ItemDrop.ItemData? token, MjolnirState state)
        {
            if (token?.m_customData is not null)
            {
                token.m_customData["com.jalledex.valheimmjolnir.state"] = state.ToString();
            }
        }

        internal void UnregisterActor(MjolnirWorldActor actor)
        {
            // Ignored during teardown; only the currently registered actor is cleared, so
            // unregistering an older actor leaves the active one in place.
            if (!this.replacing && ReferenceEquals(this.activeActor, actor))
            {
                this.activeActor = null;
            }
        }

        internal void UnregisterWorldDrop(MjolnirWorldDropRegistration registration)
        {
            if (!this.replacing && ReferenceEquals(this.activeDrop, registration))
            {
                this.activeDrop = null;
            }
        }

        /// <summary>
        /// Adopts the caught token directly, with no admission or retired-identity check, and marks
        /// it Caught.
        /// </summary>
        internal void CompleteCatch(ItemDrop.ItemData token, Inventory inventory, Player owner)
        {
            this.activeActor = null;
            this.activeDrop = null;
            this.activeToken = token;
            this.activeId = MjolnirItemIdentity.GetId(token);
            this.activeInventory = inventory;
            this.activeOwner = owner;
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            SetState(token, MjolnirState.Caught);
        }

        internal void ResetForWorldRespawn()
        {
            this.replacing = true;
            try
            {
                // Despawning retires the current identity first, but retiredIds is cleared
                // afterwards, so even that identity is accepted again after the reset.
                DespawnCurrentReferences();
                ClearCurrentReferences();
                this.retiredIds.Clear();
                this.reportedRefusals.Clear();
            }
            finally
            {
                this.replacing = false;
            }
        }

        /// <summary>
        /// A claim needs a live active hammer that is either bound to the player or whose recorded
        /// hammer owner equals the player's identity string.
        /// </summary>
        internal bool HasLiveCraftingClaim(Player? player)
        {
            PruneDestroyedReferences();
            return this.activeToken is not null && IsCurrentLive() &&
                (MjolnirItemIdentity.IsBoundTo(this.activeToken, player) ||
                 string.Equals(MjolnirItemIdentity.GetHammerOwner(this.activeToken),
                     MjolnirItemIdentity.PlayerIdentity(player),
                     StringComparison.Ordinal));
        }

        /// <summary>
        /// Null for a destroyed actor as well as for an unset one.
        /// </summary>
        internal MjolnirWorldActor? LiveActor =>
            this.activeActor is not null && this.activeActor ? this.activeActor : null;

        internal string? ActiveId => this.activeId;

        /// <summary>
        /// The actor is recovered and the drop's lightning trail is removed, but neither object is
        /// destroyed, and retired and reported ids are kept.
        /// </summary>
        public void Dispose()
        {
            this.replacing = true;
            if (!(this.activeActor is null) && this.activeActor)
            {
                this.activeActor.RecoverNow(false);
            }
            if (!(this.activeDrop is null) && this.activeDrop)
            {
                MjolnirEffects.RemoveSummonLightningTrail(this.activeDrop.gameObject);
            }
            this.activeActor = null;
            this.activeDrop = null;
            this.activeToken = null;
            this.activeInventory = null;
            this.activeOwner = null;
            this.activeId = null;
            this.replacing = false;
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }

        /// <summary>
        /// Sets only the inventory-side fields; actor and drop links are left as they are, so
        /// callers clear them first when needed.
        /// </summary>
        private void Activate(ItemDrop.ItemData token, string id, Inventory inventory, Player? owner)
        {
            this.activeToken = token;
            this.activeId = id;
            this.activeInventory = inventory;
            this.activeOwner = owner;
            // A token admitted from an inventory is no longer quarantined.
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        }

        /// <summary>
        /// An inventory-held token counts as live only while that inventory still contains it; a
        /// live actor or drop counts regardless.
        /// </summary>
        private bool IsCurrentLive()
        {
            if (this.activeToken is null)
            {
                return false;
            }

            return (!(this.activeActor is null) && this.activeActor) ||
                (!(this.activeDrop is null) && this.activeDrop) ||
                (!(this.activeInventory is null) && this.activeInventory.ContainsItem(this.activeToken));
        }

        /// <summary>
        /// Falls back to None (carried) whenever no live actor or drop exists, even if no inventory is
        /// recorded.
        /// </summary>
        private HammerRepresentation CurrentRepresentation()
        {
            if (!(this.activeActor is null) && this.activeActor)
            {
                return HammerRepresentation.InventoryTokenAndLocalActor;
            }
            return !(this.activeDrop is null) && this.activeDrop ?
                HammerRepresentation.WorldItemDrop : HammerRepresentation.None;
        }

        /// <summary>
        /// Retires the identity before anything is destroyed, so any later arrival of it is
        /// refused. Fields are not cleared here, and every caller follows with
        /// ClearCurrentReferences.
        /// </summary>
        private void DespawnCurrentReferences()
        {
            RetireCurrentIdentity();
            // Networked objects are destroyed through ZNetScene when one exists, otherwise through
            // plain Unity destruction.
            ZNetScene? scene = ZNetScene.instance;
            bool hasScene = !(scene is null) && scene;
            if (!(this.activeDrop is null) && this.activeDrop)
            {
                MjolnirWorldDropRegistration retiringDrop = this.activeDrop;
                // A failure while invalidating must not prevent the object from
                // being destroyed.
                SuppressFailure(() => retiringDrop.InvalidateDuplicate());
                // Checked again because the invalidation step may already have destroyed the
                // object.
                if (retiringDrop)
                {
                    if (hasScene) { scene!.Destroy(retiringDrop.gameObject); }
                    else { UnityEngine.Object.Destroy(retiringDrop.gameObject); }
                }
            }
            if (!(this.activeActor is null) && this.activeActor)
            {
                MjolnirWorldActor retiringActor = this.activeActor;
                SuppressFailure(() => retiringActor.InvalidateDuplicate());
                if (retiringActor)
                {
                    if (hasScene) { scene!.Destroy(retiringActor.gameObject); }
                    else { UnityEngine.Object.Destroy(retiringActor.gameObject); }
                }
            }
            // The inventory copy is removed as well, so a superseded hammer leaves no form behind.
            if (!(this.activeInventory is null) && !(this.activeToken is null) &&
                this.activeInventory.ContainsItem(this.activeToken))
            {
                this.activeInventory.RemoveItem(this.activeToken);
            }
        }

        /// <summary>
        /// Example: the first refusal of an id logs a warning, while the second and later refusals
        /// for that id go only to the debug log until ResetForWorldRespawn.
        /// </summary>
        private void ReportRefusal(string id, string message)
        {
            if (this.reportedRefusals.Add(id))
            {
                this.logger.LogWarning(message);
                return;
            }

            MjolnirPlugin.DebugLog?.Invoke("[Registry] " + message);
        }

        private void RetireCurrentIdentity()
        {
            if (!string.IsNullOrEmpty(this.activeId))
            {
                this.retiredIds.Add(this.activeId!);
            }
        }

        /// <summary>
        /// Returns true after quarantining the token; callers that hold an actor or drop wrapper
        /// invalidate it as well.
        /// </summary>
        private bool RefuseRetiredIdentity(ItemDrop.ItemData token, string id,
            string reason)
        {
            if (!this.retiredIds.Contains(id))
            {
                return false;
            }

            InvalidateToken(token, reason);
            ReportRefusal(id, "Refused a retired Mjolnir identity " + id + " (" +
                reason + "); the live authority was preserved.");
            return true;
        }

        private void SuppressFailure(Action teardown)
        {
            try
            {
                teardown();
            }
            catch (Exception error)
            {
                // A teardown failure must not stop the retirement.
                MjolnirPlugin.DebugLog?.Invoke(
                    "[Registry] retirement teardown failed: " + error.Message);
            }
        }

        private void ClearCurrentReferences()
        {
            this.activeActor = null;
            this.activeDrop = null;
            this.activeToken = null;
            this.activeInventory = null;
            this.activeOwner = null;
            this.activeId = null;
        }

        /// <summary>
        /// The quarantine value holds the reason string, while this class only tests whether the
        /// key is present.
        /// </summary>
        private static void InvalidateToken(ItemDrop.ItemData token, string reason)
        {
            // Make sure the token carries an identity before it is marked.
            MjolnirItemIdentity.Ensure(token);
            token.m_customData["com.jalledex.valheimmjolnir.quarantine"] = reason;
            token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Unavailable.ToString();
            MjolnirPlugin.DebugLog?.Invoke("[Registry] Invalidated token id=" +
                MjolnirItemIdentity.GetId(token) + " reason=" + reason);
        }

        /// <summary>
        /// Drops references to destroyed Unity objects; is-null is true only for a real null, and
        /// the bool test catches destroyed objects.
        /// </summary>
        private void PruneDestroyedReferences()
        {
            if (!(this.activeActor is null) && !this.activeActor)
            {
                this.activeActor = null;
            }
            if (!(this.activeDrop is null) && !this.activeDrop)
            {
                this.activeDrop = null;
            }
        }
    }
}
