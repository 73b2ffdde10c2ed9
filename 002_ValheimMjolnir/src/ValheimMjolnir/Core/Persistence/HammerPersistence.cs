/*
 * Holds pure rules for keeping one hammer persisted: classifying where it is carried, planning
 * when to persist state and save, checking that carrier counts match a representation, and
 * reconciling its stable GUID identity. Each method is a switch or a short decision over its
 * arguments with no shared mutable state; the only shared member is the ordinal comparer, so id
 * comparisons are case-sensitive.
 */
using System;

namespace ValheimMjolnir.Core.Persistence;

/// <summary>Pure classification for the single-Mjolnir persistence policy.</summary>
public enum HammerRepresentation {
    Inventory,
    WorldDrop,
    ActorManaged
}

public enum HammerCarrier {
    Inventory,
    DroppedItem,
    Removed
}

public readonly record struct HammerPersistenceDecision(bool PersistState, bool SaveImmediately, bool RegisterWorldDrop);

public static class HammerPersistencePolicy {
    private static readonly StringComparer IdentityComparer = StringComparer.Ordinal;

    /// <summary>
    /// An Inventory representation counts as carried only while the inventory still contains it;
    /// ActorManaged and unknown values classify as Removed.
    /// </summary>
    public static HammerCarrier Classify(HammerRepresentation representation, bool inventoryContains) =>
        representation switch {
            HammerRepresentation.Inventory => inventoryContains ? HammerCarrier.Inventory : HammerCarrier.Removed,
            HammerRepresentation.WorldDrop => HammerCarrier.DroppedItem,
            HammerRepresentation.ActorManaged => HammerCarrier.Removed,
            _ => HammerCarrier.Removed
        };

    public static HammerPersistenceDecision PlanLegitimateCommit(HammerRepresentation representation, bool inventoryContains)
        => representation switch {
            HammerRepresentation.Inventory => new HammerPersistenceDecision(true, true, false),
            HammerRepresentation.WorldDrop => new HammerPersistenceDecision(false, true, false),
            HammerRepresentation.ActorManaged => new HammerPersistenceDecision(false, true, false),
            _ => new HammerPersistenceDecision(false, true, false)
        };

    /// <summary>
    /// Periodic sampling saves immediately only for a world drop; inventory state is persisted
    /// without forcing a save.
    /// </summary>
    public static HammerPersistenceDecision PlanPeriodicSampling(HammerRepresentation representation)
        => representation switch {
            HammerRepresentation.Inventory => new HammerPersistenceDecision(true, false, false),
            HammerRepresentation.WorldDrop => new HammerPersistenceDecision(false, true, false),
            HammerRepresentation.ActorManaged => new HammerPersistenceDecision(false, false, false),
            _ => new HammerPersistenceDecision(false, false, false)
        };

    /// <summary>
    /// True only when exactly one carrier of the matching kind exists and the other two counts are
    /// zero; for example Inventory with counts 1, 0, 1 fails.
    /// </summary>
    public static bool CarriersAreConsistent(HammerRepresentation representation, int inventoryCarrierCount, int worldDropCarrierCount, int actorCarrierCount)
        => representation switch {
            HammerRepresentation.Inventory => inventoryCarrierCount == 1 && worldDropCarrierCount == 0 && actorCarrierCount == 0,
            HammerRepresentation.WorldDrop => inventoryCarrierCount == 0 && worldDropCarrierCount == 1 && actorCarrierCount == 0,
            HammerRepresentation.ActorManaged => inventoryCarrierCount == 0 && worldDropCarrierCount == 0 && actorCarrierCount == 1,
            _ => false
        };

    /// <summary>
    /// A stable id shared with another stable item is replaced by a new GUID; otherwise
    /// picks the id in this order: a valid present stable id, then a valid stored id, then the
    /// custom id, then the stable id. Returns false when the pick is not a GUID.
    /// </summary>
    public static bool TryReconcile(
        string? storedId,
        string currentStableId,
        string? currentCustomId,
        bool stableIdPresent,
        bool sharesReferenceWithAnotherStableItem,
        out string stableId,
        out bool changed) {
        static bool IsValid(string? id) => !string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out _);

        // The stored id is trusted only if it parses as a GUID and matches the custom id exactly.
        var verifiedStoredId = IsValid(storedId) && IdentityComparer.Equals(currentCustomId, storedId)
            ? storedId!
            : null;
        // Example: stableIdPresent false, stored and custom id the same GUID, no sharing: the
        // stored id is picked, and changed is true if the current stable id differs from it. A
        // non-null custom id that is not a GUID is picked ahead of the stable id and makes the
        // call return false.
        var candidate = sharesReferenceWithAnotherStableItem
            ? Guid.NewGuid().ToString("N")
            : stableIdPresent && IsValid(currentStableId)
            ? currentStableId
            : verifiedStoredId ?? currentCustomId ?? currentStableId;

        if (string.IsNullOrWhiteSpace(candidate) || !Guid.TryParse(candidate, out _)) {
            stableId = string.Empty;
            changed = false;
            return false;
        }

        stableId = candidate;
        // A change is reported when either current id differs from the pick, so a pick matching
        // only one of the two still counts as changed.
        changed = !IdentityComparer.Equals(currentStableId, stableId) || !IdentityComparer.Equals(currentCustomId, stableId);
        return true;
    }
}
