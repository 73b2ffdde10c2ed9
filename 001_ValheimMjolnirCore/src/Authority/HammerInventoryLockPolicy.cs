/*
 * Decides whether a drop, equip or move of the hammer item is blocked while the hammer is out in
 * the world, judged by its persisted state or by a live world object. Decide narrows the live flag
 * to world representations and packs the inputs into a HammerInventoryLockDecision. That struct's
 * properties compute blocking and stale-state recovery from the policy's static helpers.
 * ClassifyPersistedState turns a stored string into the enum those helpers take.
 */
using ValheimMjolnir.Core.Persistence;

namespace ValheimMjolnir.Core.Authority
{
    /// <summary>
    /// Immutable record of one decision's inputs; ShouldBlock, IsAllowed and
    /// ShouldRecoverStaleState are recomputed on each read, not stored.
    /// </summary>
    public readonly struct HammerInventoryLockDecision
    {
        internal HammerInventoryLockDecision(
            HammerInventoryOperation operation,
            HammerPersistedStateKind persistedState,
            HammerRepresentation activeRepresentation,
            bool hasLiveWorldRepresentation,
            bool sameInventory)
        {
            Operation = operation;
            PersistedState = persistedState;
            // When built by Decide, this is WorldItemDrop or LocalActor if a world representation
            // is live, and None otherwise.
            ActiveRepresentation = activeRepresentation;
            HasLiveWorldRepresentation = hasLiveWorldRepresentation;
            SameInventory = sameInventory;
        }

        public HammerInventoryOperation Operation { get; }
        public HammerPersistedStateKind PersistedState { get; }
        public HammerRepresentation ActiveRepresentation { get; }
        public bool HasLiveWorldRepresentation { get; }
        public bool SameInventory { get; }

        public bool PersistedStateIsWorldLocked => HammerInventoryLockPolicy.IsPersistedWorldLock(PersistedState);

        /// <summary>
        /// Always passes the PlayerInitialization boundary, so this is true only when the persisted
        /// state is a world lock and no live world representation was seen.
        /// </summary>
        public bool ShouldRecoverStaleState => HammerInventoryLockPolicy.ShouldRecoverStaleState(
            HammerInventoryRecoveryBoundary.PlayerInitialization,
            PersistedState,
            HasLiveWorldRepresentation);

        /// <summary>
        /// Blocks when either signal puts the hammer in the world, except for a move within the
        /// same inventory. Example: persisted Embedded with Move and sameInventory true is allowed;
        /// the same with Drop, Equip, or a move across inventories is blocked.
        /// </summary>
        public bool ShouldBlock =>
            (PersistedStateIsWorldLocked || HasLiveWorldRepresentation) &&
            (Operation != HammerInventoryOperation.Move || !SameInventory);

        public bool IsAllowed => !ShouldBlock;
    }

    public static class HammerInventoryLockPolicy
    {
        public static HammerInventoryLockDecision Decide(
            HammerInventoryOperation operation,
            HammerPersistedStateKind persistedState,
            bool hasLiveWorldRepresentation,
            HammerRepresentation activeRepresentation,
            bool sameInventory = false)
        {
            // A live flag paired with an inventory-side representation such as InventoryToken
            // counts as not live. It then neither blocks nor prevents stale-state recovery.
            var liveInWorld = hasLiveWorldRepresentation && IsWorldRepresentation(activeRepresentation);
            return new HammerInventoryLockDecision(
                operation,
                persistedState,
                liveInWorld ? activeRepresentation : HammerRepresentation.None,
                liveInWorld,
                sameInventory);
        }

        public static bool IsWorldRepresentation(HammerRepresentation representation)
            => representation == HammerRepresentation.WorldItemDrop ||
               representation == HammerRepresentation.LocalActor;

        /// <summary>
        /// Matching is exact and case-sensitive. Null, empty and any unlisted spelling map to
        /// Unknown, which is not a world lock and so never blocks on its own.
        /// </summary>
        public static HammerPersistedStateKind ClassifyPersistedState(string rawState)
        {
            if (string.IsNullOrEmpty(rawState))
            {
                return HammerPersistedStateKind.Unknown;
            }

            switch (rawState)
            {
                case "Stored": return HammerPersistedStateKind.Stored;
                case "Held": return HammerPersistedStateKind.Held;
                case "Equipped": return HammerPersistedStateKind.Equipped;
                case "Charging": return HammerPersistedStateKind.Charging;
                case "ChargingThrow": return HammerPersistedStateKind.ChargingThrow;
                case "ThrownOutbound": return HammerPersistedStateKind.ThrownOutbound;
                case "Embedded": return HammerPersistedStateKind.Embedded;
                case "Recalling": return HammerPersistedStateKind.Recalling;
                case "Returning": return HammerPersistedStateKind.Returning;
                case "Dropped": return HammerPersistedStateKind.Dropped;
                case "LightningSummoned": return HammerPersistedStateKind.LightningSummoned;
                case "CrosshairControlled": return HammerPersistedStateKind.CrosshairControlled;
                case "Levitating": return HammerPersistedStateKind.Levitating;
                case "Caught": return HammerPersistedStateKind.Caught;
                case "Unavailable": return HammerPersistedStateKind.Unavailable;
                case "Orbiting": return HammerPersistedStateKind.Orbiting;
                case "Planted": return HammerPersistedStateKind.Planted;
                case "EmbeddedInEnemy": return HammerPersistedStateKind.EmbeddedInEnemy;
                default: return HammerPersistedStateKind.Unknown;
            }
        }

        /// <summary>
        /// Only PlayerInitialization can trigger recovery; the InventoryChanged boundary always
        /// yields false.
        /// </summary>
        public static bool ShouldRecoverStaleState(
            HammerInventoryRecoveryBoundary boundary,
            HammerPersistedStateKind persistedState,
            bool hasLiveWorldRepresentation)
        {
            return boundary == HammerInventoryRecoveryBoundary.PlayerInitialization &&
                   IsPersistedWorldLock(persistedState) &&
                   !hasLiveWorldRepresentation;
        }

        /// <summary>
        /// Twelve states lock. Unknown, Stored, Held, Equipped, Charging, Caught and Unavailable do
        /// not; note that Charging is free while ChargingThrow locks.
        /// </summary>
        public static bool IsPersistedWorldLock(HammerPersistedStateKind state)
        {
            switch (state)
            {
                case HammerPersistedStateKind.ChargingThrow:
                case HammerPersistedStateKind.ThrownOutbound:
                case HammerPersistedStateKind.Embedded:
                case HammerPersistedStateKind.Recalling:
                case HammerPersistedStateKind.Returning:
                case HammerPersistedStateKind.Dropped:
                case HammerPersistedStateKind.LightningSummoned:
                case HammerPersistedStateKind.CrosshairControlled:
                case HammerPersistedStateKind.Levitating:
                case HammerPersistedStateKind.Orbiting:
                case HammerPersistedStateKind.Planted:
                case HammerPersistedStateKind.EmbeddedInEnemy:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Only Move can escape a block, and only when the source and target inventory are the same.
    /// </summary>
    public enum HammerInventoryOperation
    {
        Drop,
        Equip,
        Move
    }

    /// <summary>
    /// PlayerInitialization is the only value ShouldRecoverStaleState accepts.
    /// </summary>
    public enum HammerInventoryRecoveryBoundary
    {
        InventoryChanged,
        PlayerInitialization
    }

    /// <summary>
    /// Every member except Unknown has a matching string case in ClassifyPersistedState; Unknown is
    /// the fallback and the zero default.
    /// </summary>
    public enum HammerPersistedStateKind
    {
        Unknown,
        Stored,
        Held,
        Equipped,
        Charging,
        ChargingThrow,
        ThrownOutbound,
        Embedded,
        Recalling,
        Returning,
        Dropped,
        LightningSummoned,
        CrosshairControlled,
        Levitating,
        Caught,
        Unavailable,
        Orbiting,
        Planted,
        EmbeddedInEnemy
    }
}
