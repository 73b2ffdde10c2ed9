/*
 * Tracks which single Mjolnir is authoritative, whether held as an inventory token, driven by a
 * world actor or lying as a world drop, and refuses or destroys competing copies. Each Register
 * method prunes destroyed Unity references, refuses ids retired by earlier despawns and, when
 * another hammer may be current, asks HammerAuthorityAdmissionPolicy for a decision built from the
 * current representation and its liveness. It then takes over, hands off or quarantines the
 * candidate, marking rejected tokens through keys in their custom data. World-drop components
 * register through the static Current instance when initialized and unregister on destroy, and
 * snapshots give other code a read-only view of the world representation.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;
using ValheimMjolnir.Plugin;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Read-only copy of the active world hammer's id, position, speed and state; Drop is null when the
/// hammer is actor-managed.
/// </summary>
internal readonly struct MjolnirWorldSnapshot
{
    internal MjolnirWorldSnapshot(
        string hammerId,
        Vector3 position,
        float speed,
        MjolnirState state,
        ItemDrop.ItemData? token,
        ItemDrop? drop)
    {
        HammerId = hammerId;
        Position = position;
        Speed = speed;
        State = state;
        Token = token;
        Drop = drop;
    }

    internal string HammerId { get; }
    internal Vector3 Position { get; }
    internal float Speed { get; }
    internal MjolnirState State { get; }
    internal ItemDrop.ItemData? Token { get; }
    internal ItemDrop? Drop { get; }
    internal bool IsReturning =>
        State is MjolnirState.ReturningToOwner
            or MjolnirState.Reclaiming
            or MjolnirState.Summoning;
}

/// <summary>Owns the single active Mjolnir and suppresses duplicate representations.</summary>
internal sealed class MjolnirActiveRegistry : IDisposable
{
    private readonly ManualLogSource logger;
    private readonly MjolnirAuthorityGateway authority;
    /// <summary>
    /// The authoritative token; the other active fields describe where it currently lives, and
    /// ClearCurrentReferences resets all six together.
    /// </summary>
    private ItemDrop.ItemData? activeToken;
    private Inventory? activeInventory;
    private Player? activeOwner;
    private MjolnirWorldActor? activeActor;
    private MjolnirWorldDropRegistration? activeDrop;
    private string? activeId;
    /// <summary>
    /// Set during ResetForWorldRespawn and Dispose so UnregisterActor and UnregisterWorldDrop leave
    /// the fields alone while references are torn down.
    /// </summary>
    private bool replacing;
    /// <summary>
    /// Ids whose representations were despawned; any later inventory token, actor or drop with such
    /// an id is quarantined until ResetForWorldRespawn clears the set.
    /// </summary>
    private readonly HashSet<string> retiredIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids already warned about, so repeated refusals of one id log a warning once and afterwards
    /// only debug lines.
    /// </summary>
    private readonly HashSet<string> reportedRefusals = new(StringComparer.Ordinal);

    internal MjolnirActiveRegistry(ManualLogSource logger, MjolnirAuthorityGateway authority)
    {
        this.logger = logger;
        this.authority = authority;
        // The most recently constructed registry becomes the static Current used by world-drop
        // components; Dispose clears it only if it still points here.
        Current = this;
    }

    internal static MjolnirActiveRegistry? Current { get; private set; }
    internal string? ActiveId => activeId;
    /// <summary>
    /// Unity's implicit bool is false for destroyed objects, so a destroyed actor reads as null
    /// here even before pruning.
    /// </summary>
    internal MjolnirWorldActor? LiveActor => activeActor is not null && activeActor ? activeActor : null;

    /// <summary>
    /// Matches by reference or, failing that, by ordinal id, so a different token object carrying
    /// the same id still counts as active.
    /// </summary>
    internal bool IsActive(ItemDrop.ItemData? token) =>
        activeToken is not null && token is not null &&
        (ReferenceEquals(activeToken, token) || string.Equals(activeId, Items.MjolnirItemIdentity.GetId(token), StringComparison.Ordinal));

    internal bool TryGetLiveWorldRepresentation(ItemDrop.ItemData? token, out HammerRepresentation representation, out MjolnirState state)
    {
        PruneDestroyedReferences();
        representation = default;
        state = default;

        if (activeToken is null || token is null || !ReferenceEquals(activeToken, token) && !string.Equals(
                activeId,
                Items.MjolnirItemIdentity.GetId(token),
                StringComparison.Ordinal))
        {
            return false;
        }

        // The actor is checked before the drop, so it wins if both are registered; a hammer held
        // only in an inventory yields false.
        if (activeActor is not null && activeActor)
        {
            representation = HammerRepresentation.ActorManaged;
            state = activeActor!.LogicalState;
            return true;
        }

        if (activeDrop is not null && activeDrop && activeDrop!.Drop is not null && activeDrop!.Drop)
        {
            representation = HammerRepresentation.WorldDrop;
            state = activeDrop!.LogicalState;
            return true;
        }

        return false;
    }

    /// <summary>Returns the active Mjolnir only when it is bound to this player.</summary>
    internal bool TryGetLegitimatelyOwnedToken(Player? player, out ItemDrop.ItemData? token)
    {
        PruneDestroyedReferences();
        if (player is null || !player || activeToken is null)
        {
            token = null;
            return false;
        }

        // A quarantine marker on the active token withholds it even from its owner.
        if (activeToken.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine"))
        {
            token = null;
            return false;
        }

        // Any one of the three links suffices: an identity binding to the player, the player being
        // the recorded owner, or the player's inventory being the recorded one.
        var exactBinding = MjolnirItemIdentity.IsBoundTo(activeToken, player);
        var ownedByActivePlayer = activeOwner is not null && activeOwner && activeOwner == player;
        var inPlayerInventory = ReferenceEquals(activeInventory, player!.GetInventory());
        if (!exactBinding && !ownedByActivePlayer && !inPlayerInventory)
        {
            token = null;
            return false;
        }

        token = activeToken;
        return true;
    }

    internal void RegisterInventoryToken(ItemDrop.ItemData token, Inventory inventory, Player? owner, bool preferIncoming)
    {
        authority.ObserveInventoryToken(token, inventory, owner);
        // Tokens for which Ensure fails and that are not recognized as Mjolnir are ignored.
        if (!MjolnirItemIdentity.Ensure(token) && !MjolnirItemIdentity.IsMjolnir(token))
        {
            return;
        }

        PruneDestroyedReferences();
        var id = MjolnirItemIdentity.GetId(token);
        if (RefuseRetiredIdentity(token, id, "retired-inventory-token"))
        {
            return;
        }

        if (activeToken is null)
        {
            Activate(token, id, inventory, owner);
            return;
        }

        // Same reference seen again: refresh where it lives, keep the previous owner when none is
        // given, and lift any quarantine.
        if (ReferenceEquals(activeToken, token))
        {
            activeInventory = inventory;
            activeOwner = owner ?? activeOwner;
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            return;
        }

        var sameIdentity = string.Equals(activeId, id, StringComparison.Ordinal);
        // Prefer the incoming token only for a same-id pickup: a live world drop is registered and
        // the token arrives in the owner's own inventory.
        var sameInventory = sameIdentity && preferIncoming && activeDrop is not null && activeDrop && owner is not null &&
                            owner && ReferenceEquals(inventory, owner.GetInventory());
        // Traces: live world drop, same id, token in the owner's inventory gives Supersede; a
        // second same-id inventory token while the first is still held gives Quarantine; a
        // different id while an inventory token is live gives Replace; a different id while an
        // actor or drop is live gives Quarantine; a current token its inventory no longer holds
        // gives Replace.
        var currentRepresentation = CurrentRepresentation();
        var admission = HammerAuthorityAdmissionPolicy.Decide(
            true,
            IsCurrentLive(),
            currentRepresentation,
            HammerRepresentation.Inventory,
            sameIdentity,
            sameInventory);
        if (admission == HammerAuthorityAdmission.Supersede)
        {
            // Handoff keeps the identity but switches to the new reference; the world-drop
            // reference is cleared without despawning its object.
            var sourceReference = activeToken;
            activeToken = token;
            activeId = id;
            activeInventory = inventory;
            activeOwner = owner ?? activeOwner;
            activeDrop = null;
            token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            MjolnirPlugin.DebugLog?.Invoke(
                $"[Registry] Handoff id={id} sourceRef={sourceReference?.GetHashCode()} " +
                $"targetRef={token.GetHashCode()} " + $"keys={token.m_customData?.Count ?? 0}");
            return;
        }

        if (admission == HammerAuthorityAdmission.Replace)
        {
            // Replace only clears references; nothing is despawned or retired, unlike Evict below.
            ClearCurrentReferences();
            Activate(token, id, inventory, owner);
            logger.LogWarning($"Replaced a stale Mjolnir registry reference with inventory token {id}.");
            return;
        }

        if (admission == HammerAuthorityAdmission.Evict)
        {
            DespawnCurrentReferences();
            ClearCurrentReferences();
            Activate(token, id, inventory, owner);
            logger.LogWarning($"Superseded the existing Mjolnir with a new inventory token {id}.");
            return;
        }

        // Any outcome not handled above marks the incoming token invalid; the reason records
        // whether it shared the active id.
        InvalidateToken(token, sameIdentity ? "duplicate-identity" : "inactive-hammer");
    }

    /// <summary>
    /// Reconciles one inventory with the registry: picks the sanctioned Mjolnir, registers it, and
    /// quarantines the other copies.
    /// </summary>
    internal void AuditInventory(Inventory inventory, Player? owner = null)
    {
        ItemDrop.ItemData? sanctioned = null;
        ItemDrop.ItemData? quarantined = null;
        var mjolnirCount = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (!MjolnirItemIdentity.IsMjolnir(item))
            {
                continue;
            }

            mjolnirCount++;
            MjolnirItemIdentity.Ensure(item);
            var id = MjolnirItemIdentity.GetId(item);
            // An item carrying the active id is sanctioned at once; if it is a different
            // reference, scanning stops so it can be registered as a handoff.
            if (activeToken is not null && activeId is not null && string.Equals(activeId, id, StringComparison.Ordinal))
            {
                sanctioned = item;
                if (!ReferenceEquals(activeToken, item))
                {
                    break;
                }
            }

            // Otherwise the first unquarantined Mjolnir is sanctioned and the first quarantined
            // one is remembered for recovery.
            if (!item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine"))
            {
                sanctioned ??= item;
            }
            else
            {
                quarantined ??= item;
            }
        }

        // A quarantined token is recovered only when it is the sole Mjolnir here or nothing is
        // active; a stored Invalid state is reset to InInventory.
        if (sanctioned is null && quarantined is not null &&
            (mjolnirCount == 1 || activeToken is null))
        {
            quarantined.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
            if (quarantined.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out var restoredState) &&
                restoredState == MjolnirState.Invalid.ToString())
            {
                quarantined.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.InInventory.ToString();
            }
            sanctioned = quarantined;
            logger.LogInfo($"Recovered sole inventory Mjolnir token {MjolnirItemIdentity.GetId(sanctioned)} from quarantine.");
        }

        if (sanctioned is null)
        {
            // The registry's token was recorded here, is no longer found, and no world form is
            // live, so the whole active record is cleared.
            if (ReferenceEquals(activeInventory, inventory) &&
                (activeActor is null || !activeActor) &&
                (activeDrop is null || !activeDrop))
            {
                activeToken = null;
                activeInventory = null;
                activeOwner = null;
                activeId = null;
            }
            return;
        }

        // Handoff from elsewhere: no live actor or drop is registered, this audit is for a live
        // owner other than the recorded one, and this inventory is not the recorded one.
        var localInitiatedHandoff =
            activeToken is not null &&
            (activeActor is null || !activeActor) &&
            (activeDrop is null || !activeDrop) &&
            owner is not null && owner &&
            (activeOwner is null || !activeOwner || activeOwner != owner) &&
            !ReferenceEquals(activeInventory, inventory);
        var sameIdentityDifferentReference =
            activeToken is not null &&
            !ReferenceEquals(activeToken, sanctioned) &&
            activeId is not null &&
            string.Equals(activeId, MjolnirItemIdentity.GetId(sanctioned), StringComparison.Ordinal);
        // preferIncoming is raised when nothing is active, for such a handoff, or when a same-id
        // copy sits here under another reference.
        RegisterInventoryToken(sanctioned, inventory, owner, activeToken is null || localInitiatedHandoff || sameIdentityDifferentReference);
        // After registration, any Mjolnir that is neither the active reference nor carrying the
        // active id is quarantined; for instance two unquarantined different-id hammers with
        // nothing active leave the first active and mark the second single-hammer-registry.
        foreach (var item in inventory.GetAllItems())
        {
            if (MjolnirItemIdentity.IsMjolnir(item) && !ReferenceEquals(item, activeToken) &&
                (activeId is null || !string.Equals(MjolnirItemIdentity.GetId(item), activeId, StringComparison.Ordinal)))
            {
                InvalidateToken(item, "single-hammer-registry");
            }
        }
    }

    internal void RegisterActor(MjolnirWorldActor actor)
    {
        var token = actor.Token;
        authority.ObserveActor(token, actor);
        PruneDestroyedReferences();
        var id = MjolnirItemIdentity.GetId(token);

        // A quarantined token is accepted only if it is already the active one.
        if (token.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") && !ReferenceEquals(activeToken, token))
        {
            actor.InvalidateDuplicate();
            ReportRefusal(id, $"Rejected quarantined Mjolnir actor {id}.");
            return;
        }

        if (RefuseRetiredIdentity(token, id, "retired-actor"))
        {
            actor.InvalidateDuplicate();
            return;
        }

        var sameIdentity = activeToken is not null && string.Equals(activeId, id, StringComparison.Ordinal);
        // Prefer the actor only when its id is active and no actor or drop is registered, so the
        // hammer is recorded in an inventory; Unity's == treats destroyed objects as null.
        var live = sameIdentity && activeActor == null && activeDrop == null;
        var currentRepresentation = CurrentRepresentation();
        // Traces: token still held in its inventory plus a same-id actor gives Supersede, which
        // falls through to the takeover below, and Replace once the inventory no longer holds it;
        // a different id while an actor is live gives Replace; a different id while an inventory
        // token or drop is live gives Quarantine.
        var admission = HammerAuthorityAdmissionPolicy.Decide(
            activeToken is not null,
            IsCurrentLive(),
            currentRepresentation,
            HammerRepresentation.ActorManaged,
            sameIdentity,
            live);
        if (admission == HammerAuthorityAdmission.Quarantine)
        {
            InvalidateToken(token, sameIdentity ? "duplicate-actor" : "inactive-actor");
            actor.InvalidateDuplicate();
            ReportRefusal(id, $"Rejected incoming Mjolnir actor {id}; the live authority was preserved.");
            return;
        }

        if (admission == HammerAuthorityAdmission.Evict)
        {
            DespawnCurrentReferences();
            ClearCurrentReferences();
            logger.LogWarning($"Superseded the existing Mjolnir with a new actor {id}.");
        }

        if (admission == HammerAuthorityAdmission.Replace)
        {
            ClearCurrentReferences();
        }

        // Supersede, Replace and Allow all reach this takeover; activeInventory is left as it was.
        activeToken = token;
        activeId = id;
        activeOwner = actor.Owner;
        token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        activeActor = actor;
        activeDrop = null;
    }

    internal void RegisterWorldDrop(MjolnirWorldDropRegistration registration)
    {
        // Drop must already be set, which Initialize does before calling here.
        var token = registration.Drop!.m_itemData;
        authority.ObserveWorldDrop(token, registration.Drop);
        PruneDestroyedReferences();
        var id = MjolnirItemIdentity.GetId(token);
        if (RefuseRetiredIdentity(token, id, "retired-world-drop"))
        {
            registration.InvalidateDuplicate();
            return;
        }
        var sameIdentity = string.Equals(activeId, id, StringComparison.Ordinal);
        var currentRepresentation = CurrentRepresentation();
        // preferIncoming is false, so a same-id drop is quarantined whenever the current form is
        // live; example: while the recorded inventory still contains the token, a same-id drop is
        // destroyed, but once it no longer does, IsCurrentLive is false and Decide returns
        // Replace.
        var admission = HammerAuthorityAdmissionPolicy.Decide(
            activeToken is not null,
            IsCurrentLive(),
            currentRepresentation,
            HammerRepresentation.WorldDrop,
            sameIdentity,
            false);
        // A quarantine marker on the drop's token rejects it regardless of the decision; rejection
        // destroys the drop through InvalidateDuplicate.
        if (token.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") || admission == HammerAuthorityAdmission.Quarantine)
        {
            InvalidateToken(token, sameIdentity ? "duplicate-world-drop" : "inactive-world-drop");
            registration.InvalidateDuplicate();
            MjolnirPlugin.DebugLog?.Invoke($"[Registry] world-drop rejected id={id} existing={CurrentRepresentation()} " +
                $"sameIdentity={sameIdentity} result=destroyed");
            ReportRefusal(id, $"Quarantined incoming Mjolnir world drop {id}; the live authority was preserved.");
            return;
        }

        if (admission == HammerAuthorityAdmission.Evict)
        {
            DespawnCurrentReferences();
            ClearCurrentReferences();
            logger.LogWarning($"Superseded the existing Mjolnir with a new world drop {id}.");
        }

        if (admission == HammerAuthorityAdmission.Replace)
        {
            ClearCurrentReferences();
        }

        // A world drop has no inventory or owner, so those links are cleared and the token's
        // stored state becomes WorldDrop.
        activeToken = token;
        activeId = id;
        activeInventory = null;
        activeOwner = null;
        token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        activeActor = null;
        activeDrop = registration;
        SetState(token, MjolnirState.WorldDrop);
    }

    internal bool TryGetWorldDrop(out ItemDrop? drop)
    {
        PruneDestroyedReferences();
        // Returns false when no drop is registered or its ItemDrop has been destroyed.
        drop = activeDrop is not null && activeDrop ? activeDrop.Drop : null;
        return drop is not null && drop;
    }

    internal bool TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot)
    {
        PruneDestroyedReferences();
        // Actor first, then drop, matching TryGetLiveWorldRepresentation; the id falls back to the
        // token's own id if none is recorded.
        if (activeActor is not null && activeActor)
        {
            snapshot = new MjolnirWorldSnapshot(
                activeId ?? MjolnirItemIdentity.GetId(activeActor.Token),
                activeActor.Position,
                activeActor.Speed,
                activeActor.LogicalState,
                activeActor.Token,
                null);
            return true;
        }

        if (activeDrop is not null && activeDrop && activeDrop.Drop is not null && activeDrop.Drop)
        {
            snapshot = new MjolnirWorldSnapshot(
                activeId ?? MjolnirItemIdentity.GetId(activeDrop.Drop.m_itemData),
                activeDrop.transform.position,
                activeDrop.Speed,
                activeDrop.LogicalState,
                activeDrop.Drop.m_itemData,
                activeDrop.Drop);
            return true;
        }

        snapshot = default;
        return false;
    }

    internal void SetState(ItemDrop.ItemData? token, MjolnirState state)
    {
        // Tokens without custom data are skipped; the state is stored as the enum name.
        if (token?.m_customData is null)
        {
            return;
        }

        token.m_customData["com.jalledex.valheimmjolnir.state"] = state.ToString();
    }

    internal void UnregisterActor(MjolnirWorldActor actor)
    {
        // Only the actor currently held is cleared, so destroying some other actor cannot drop the
        // live reference.
        if (!replacing && activeActor == actor)
        {
            activeActor = null;
        }
    }

    internal void UnregisterWorldDrop(MjolnirWorldDropRegistration registration)
    {
        if (!replacing && activeDrop == registration)
        {
            activeDrop = null;
        }
    }

    /// <summary>
    /// Records a caught hammer directly, without consulting the admission policy or the retired
    /// set; world references are dropped first.
    /// </summary>
    internal void CompleteCatch(ItemDrop.ItemData token, Inventory inventory, Player owner)
    {
        activeActor = null;
        activeDrop = null;
        activeToken = token;
        activeId = MjolnirItemIdentity.GetId(token);
        activeInventory = inventory;
        activeOwner = owner;
        token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        SetState(token, MjolnirState.CatchPresentation);
    }

    /// <summary>
    /// Despawns whatever is current and then forgets all retired ids and reported refusals,
    /// including the id the despawn just retired.
    /// </summary>
    internal void ResetForWorldRespawn()
    {
        replacing = true;
        try
        {
            DespawnCurrentReferences();
            ClearCurrentReferences();
            retiredIds.Clear();
            reportedRefusals.Clear();
        }
        finally
        {
            replacing = false;
        }
    }

    /// <summary>
    /// Shutdown leaves world objects in place: the actor is asked to recover and a world drop only
    /// loses its summon trail before references are cleared.
    /// </summary>
    public void Dispose()
    {
        replacing = true;
        if (activeActor is not null && activeActor)
        {
            activeActor!.RecoverNow(false);
        }
        if (activeDrop is not null && activeDrop)
        {
            MjolnirEffects.RemoveSummonLightningTrail(activeDrop!.gameObject);
        }
        activeActor = null;
        activeDrop = null;
        activeToken = null;
        activeInventory = null;
        activeOwner = null;
        activeId = null;
        replacing = false;
        if (ReferenceEquals(Current, this)) {
            Current = null;
        }
    }

    private void Activate(ItemDrop.ItemData token, string id, Inventory inventory, Player? owner)
    {
        activeToken = token;
        activeId = id;
        activeInventory = inventory;
        activeOwner = owner;
        token.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
    }

    /// <summary>
    /// Live means a valid actor or drop exists, or the recorded inventory still contains the token.
    /// </summary>
    private bool IsCurrentLive()
    {
        if (activeToken is null)
        {
            return false;
        }

        if (activeActor is not null && activeActor)
        {
            return true;
        }

        if (activeDrop is not null && activeDrop)
        {
            return true;
        }

        return activeInventory is not null && activeInventory!.ContainsItem(activeToken!);
    }

    /// <summary>
    /// Falls back to Inventory even when nothing is registered, so Decide's no-current branch
    /// returns Replace for these callers.
    /// </summary>
    private HammerRepresentation CurrentRepresentation()
    {
        if (activeActor is not null && activeActor)
        {
            return HammerRepresentation.ActorManaged;
        }

        if (activeDrop is not null && activeDrop)
        {
            return HammerRepresentation.WorldDrop;
        }

        return HammerRepresentation.Inventory;
    }

    private void DespawnCurrentReferences()
    {
        // The id is retired first, so any representation of it registered later is refused until
        // ResetForWorldRespawn.
        RetireCurrentIdentity();
        var sceneAvailable = ZNetScene.instance is not null && ZNetScene.instance;
        if (activeDrop is not null && activeDrop)
        {
            var retiring = activeDrop;
            // InvalidateDuplicate may throw or already destroy the object; if it still exists it
            // is destroyed through ZNetScene when a scene exists, else through Unity.
            SuppressFailure(retiring.InvalidateDuplicate);
            if (retiring)
            {
                if (sceneAvailable)
                {
                    ZNetScene.instance!.Destroy(retiring.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(retiring.gameObject);
                }
            }
        }

        if (activeActor is not null && activeActor)
        {
            var retiringActor = activeActor;
            SuppressFailure(retiringActor.InvalidateDuplicate);
            if (retiringActor)
            {
                if (sceneAvailable)
                {
                    ZNetScene.instance!.Destroy(retiringActor.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(retiringActor.gameObject);
                }
            }
        }

        // Finally the inventory copy, if the recorded inventory still holds it, is removed.
        if (activeInventory is not null && activeToken is not null && activeInventory!.ContainsItem(activeToken!))
        {
            activeInventory!.RemoveItem(activeToken!);
        }
    }

    private void ReportRefusal(string id, string message)
    {
        if (reportedRefusals.Add(id))
        {
            logger.LogWarning(message);
        }
        else
        {
            MjolnirPlugin.DebugLog?.Invoke("[Registry] " + message);
        }
    }

    private void RetireCurrentIdentity()
    {
        if (!string.IsNullOrEmpty(activeId))
        {
            retiredIds.Add(activeId!);
        }
    }

    /// <summary>
    /// Returns true after quarantining the token when its id was retired.
    /// </summary>
    private bool RefuseRetiredIdentity(ItemDrop.ItemData token, string id, string reason)
    {
        if (!retiredIds.Contains(id))
        {
            return false;
        }

        InvalidateToken(token, reason);
        ReportRefusal(id, $"Refused a retired Mjolnir identity {id} ({reason}); the live authority was preserved.");
        return true;
    }

    /// <summary>
    /// Swallows teardown exceptions into the debug log so despawning the other references
    /// continues.
    /// </summary>
    private void SuppressFailure(Action teardown)
    {
        try
        {
            teardown();
        }
        catch (Exception exception)
        {
            MjolnirPlugin.DebugLog?.Invoke("[Registry] retirement teardown failed: " + exception.Message);
        }
    }

    private void ClearCurrentReferences()
    {
        activeActor = null;
        activeDrop = null;
        activeToken = null;
        activeInventory = null;
        activeOwner = null;
        activeId = null;
    }

    /// <summary>
    /// Ensure runs first, then a reason and the Invalid state are written under the marker keys
    /// that the Register methods and audits check.
    /// </summary>
    private static void InvalidateToken(ItemDrop.ItemData? token, string reason)
    {
        MjolnirItemIdentity.Ensure(token);
        token!.m_customData["com.jalledex.valheimmjolnir.quarantine"] = reason;
        token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Invalid.ToString();
        MjolnirPlugin.DebugLog?.Invoke($"[Registry] Invalidated token id={MjolnirItemIdentity.GetId(token)} reason={reason}");
    }

    /// <summary>
    /// Destroyed Unity objects stay non-null as C# references but test false, so they are nulled
    /// here before each query.
    /// </summary>
    private void PruneDestroyedReferences()
    {
        if (activeActor is not null && !activeActor)
        {
            activeActor = null;
        }

        if (activeDrop is not null && !activeDrop)
        {
            activeDrop = null;
        }
    }
}

/// <summary>Marks a dropped Mjolnir instance while preserving the native item drop.</summary>
internal sealed class MjolnirWorldDropRegistration : MonoBehaviour
{
    private Rigidbody? body;
    private Vector3 previousPosition;
    private float sampledSpeed;
    private bool summoning;
    private bool invalidating;
    private bool initialized;
    internal ItemDrop? Drop { get; private set; }
    /// <summary>
    /// Takes the larger of the smoothed positional speed from Update and the rigidbody's current
    /// velocity, or 0 without a rigidbody.
    /// </summary>
    internal float Speed => Mathf.Max(sampledSpeed, body != null ? body.linearVelocity.magnitude : 0f);
    internal MjolnirState LogicalState => summoning ? MjolnirState.Summoning : MjolnirState.WorldDrop;

    /// <summary>
    /// Repeated calls for the same drop, and any call after invalidation, do nothing; otherwise the
    /// drop is bound and registered, which may reject and destroy it at once.
    /// </summary>
    internal void Initialize(ItemDrop drop)
    {
        if (initialized && ReferenceEquals(Drop, drop))
        {
            return;
        }
        if (invalidating)
        {
            return;
        }
        initialized = true;
        Drop = drop;
        body = drop.GetComponent<Rigidbody>();
        previousPosition = transform.position;
        MjolnirActiveRegistry.Current?.RegisterWorldDrop(this);
    }

    internal void SetSummoning(bool value)
    {
        summoning = value;
        if (Drop is not null && Drop)
        {
            // Mirrors the flag into the token's stored state.
            MjolnirActiveRegistry.Current?.SetState(Drop.m_itemData, value ? MjolnirState.Summoning : MjolnirState.WorldDrop);
        }
    }

    internal void InvalidateDuplicate()
    {
        // The flag guards against re-entry, since registry despawns and rejections both call here.
        if (invalidating)
        {
            return;
        }
        invalidating = true;
        if (Drop is not null && Drop)
        {
            MjolnirItemIdentity.Ensure(Drop.m_itemData);
            Drop.m_itemData.m_customData["com.jalledex.valheimmjolnir.quarantine"] = "superseded-world-drop";
            Drop.m_itemData.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Invalid.ToString();
            MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            GetComponent<MjolnirWorldItemSummon>()?.CancelSummon();
            // Destroys through ZNetScene first and, if the object still exists, through Unity,
            // sanitizing the scene's instance list after each.
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance!.Destroy(Drop.gameObject);
                Compatibility.ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
            }
            if (Drop is not null && Drop && Drop.gameObject)
            {
                Destroy(Drop.gameObject);
                if (ZNetScene.instance != null)
                {
                    Compatibility.ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
                }
            }
        }
    }

    private void Update()
    {
        var delta = Time.deltaTime;
        // Frames with almost no elapsed time are skipped so the division below stays bounded.
        if (delta <= 0.0001f)
        {
            return;
        }
        var speed = Vector3.Distance(transform.position, previousPosition) / delta;
        // Exponential smoothing: from 0, moving 0.5 units in 0.02 s gives 25 units/s and a sampled
        // speed of 8.75.
        sampledSpeed = Mathf.Lerp(sampledSpeed, speed, 0.35f);
        previousPosition = transform.position;
    }

    /// <summary>
    /// The registry ignores this unless it is the registered drop.
    /// </summary>
    private void OnDestroy() => MjolnirActiveRegistry.Current?.UnregisterWorldDrop(this);
}
