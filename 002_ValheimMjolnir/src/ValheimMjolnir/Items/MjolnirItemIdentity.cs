/*
 * Keeps a hammer's identity, claim and status data as string entries in the item's m_customData
 * dictionary. IsMjolnir decides which items count as the hammer. Ensure fills in missing identity
 * fields and is called first by most readers here, so a read can add entries and reset the stack
 * size. Two owner schemes sit side by side: HammerOwnerKey and BorrowerKey, updated by
 * RecordPossession, and OwnerKey, set by Bind. The inventory passes give each hammer a unique
 * token and reset world states that no longer have a live object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ValheimMjolnir.Core;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Plugin;

namespace ValheimMjolnir.Items
{
    internal static class MjolnirItemIdentity
    {
        /// <summary>
        /// The shared prefix keeps these entries apart from other keys held in the same
        /// m_customData dictionary.
        /// </summary>
        internal const string IdKey = "com.jalledex.valheimmjolnir.id";
        internal const string EpochKey = "com.jalledex.valheimmjolnir.epoch";
        internal const string WorldUidKey = "com.jalledex.valheimmjolnir.world_uid";
        internal const string SchemaKey = "com.jalledex.valheimmjolnir.schema";
        internal const string StateKey = "com.jalledex.valheimmjolnir.state";
        internal const string ProvisionalKey = "com.jalledex.valheimmjolnir.provisional";
        internal const string QuarantineKey = "com.jalledex.valheimmjolnir.quarantine";
        internal const string OwnerKey = "com.jalledex.valheimmjolnir.owner";
        internal const string HammerOwnerKey = "com.jalledex.valheimmjolnir.hammer_owner";
        internal const string BorrowerKey = "com.jalledex.valheimmjolnir.borrower";
        internal const string UndiscoveredKey = "com.jalledex.valheimmjolnir.undiscovered";
        /// <summary>
        /// This value is written only when SchemaKey is absent, so items already carrying an older
        /// schema value keep it here.
        /// </summary>
        internal const int ItemDataSchema = 2;

        /// <summary>
        /// Any single match is enough: the drop prefab name, the shared name (localization token or
        /// raw prefab name), or an IdKey entry already stamped on the item.
        /// </summary>
        internal static bool IsMjolnir(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.Equals(prefabName, "Jalledex_Mjolnir_Item", StringComparison.Ordinal))
                return true;
            if (item.m_shared != null)
            {
                if (string.Equals(item.m_shared.m_name, "$item_mjolnir", StringComparison.Ordinal)
                    || string.Equals(item.m_shared.m_name, "Jalledex_Mjolnir_Item", StringComparison.Ordinal))
                    return true;
            }
            if (item.m_customData != null && item.m_customData.ContainsKey(IdKey))
                return true;
            return false;
        }

        internal static bool IsWorldLocked(ItemDrop.ItemData item)
        {
            return IsMjolnir(item)
                && HammerInventoryLockPolicy.IsPersistedWorldLock(ReadState(item));
        }

        /// <summary>
        /// For a hammer, Ensure has already put Stored under StateKey if it was missing, so the
        /// classifier never sees a missing value for one.
        /// </summary>
        internal static HammerPersistedStateKind ReadState(ItemDrop.ItemData item)
        {
            Ensure(item);
            string value;
            item.m_customData.TryGetValue(StateKey, out value);
            return HammerInventoryLockPolicy.ClassifyPersistedState(value);
        }

        /// <summary>
        /// Returns the raw stored string rather than the classified kind, falling back to the
        /// Stored name.
        /// </summary>
        internal static string ReadPersistedState(ItemDrop.ItemData item)
        {
            Ensure(item);
            string value;
            return item.m_customData.TryGetValue(StateKey, out value)
                ? value : MjolnirState.Stored.ToString();
        }

        /// <summary>
        /// Returns true only when an entry was added; the stack reset at the end is not counted as
        /// a change.
        /// </summary>
        internal static bool Ensure(ItemDrop.ItemData item)
        {
            if (!IsMjolnir(item))
                return false;

            item.m_customData = item.m_customData ?? new Dictionary<string, string>();
            bool changed = false;
            string id;
            Guid parsedId;
            // The "N" format takes only 32 hex digits with no hyphens, so a hyphenated or braced
            // GUID is treated as invalid and replaced.
            if (!item.m_customData.TryGetValue(IdKey, out id) || !Guid.TryParseExact(id, "N", out parsedId))
            {
                item.m_customData[IdKey] = Guid.NewGuid().ToString("N");
                // Marks an id generated here; Bind removes the marker.
                item.m_customData[ProvisionalKey] = "true";
                changed = true;
            }
            changed |= SetIfMissing(item.m_customData, EpochKey, "0");
            changed |= SetIfMissing(item.m_customData, SchemaKey, ItemDataSchema.ToString(CultureInfo.InvariantCulture));
            changed |= SetIfMissing(item.m_customData, StateKey, MjolnirState.Stored.ToString());
            // Each hammer is a single token with one id, so a stacked item would let several
            // hammers share it.
            item.m_stack = 1;
            return changed;
        }

        internal static string GetId(ItemDrop.ItemData item)
        {
            Ensure(item);
            return item.m_customData[IdKey];
        }

        /// <summary>
        /// Does not call Ensure, so reading never changes the item; missing data is read as an
        /// empty dictionary.
        /// </summary>
        internal static HammerIdentityParseResult ReadAuthorityIdentity(ItemDrop.ItemData item)
        {
            return item.m_customData == null
                ? HammerIdentityCodec.Read(new Dictionary<string, string>())
                : HammerIdentityCodec.Read(item.m_customData);
        }

        /// <summary>
        /// Does not check IsMjolnir; the dictionary is created if needed before the codec writes
        /// into it.
        /// </summary>
        internal static void StampAuthorityIdentity(
            ItemDrop.ItemData item,
            HammerIdentity identity)
        {
            item.m_customData = item.m_customData ?? new Dictionary<string, string>();
            HammerIdentityCodec.WriteBoundIdentity(item.m_customData, identity);
        }

        /// <summary>
        /// Invariant culture keeps the numeric id free of locale separators, so the ordinal
        /// comparisons below match.
        /// </summary>
        internal static string PlayerIdentity(Player player)
        {
            return player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A blank or whitespace-only value counts as no owner and gives null.
        /// </summary>
        internal static string GetHammerOwner(ItemDrop.ItemData item)
        {
            Ensure(item);
            string owner;
            return item.m_customData.TryGetValue(HammerOwnerKey, out owner)
                && !string.IsNullOrWhiteSpace(owner)
                ? owner
                : null;
        }

        internal static string GetBorrower(ItemDrop.ItemData item)
        {
            Ensure(item);
            string borrower;
            return item.m_customData.TryGetValue(BorrowerKey, out borrower)
                && !string.IsNullOrWhiteSpace(borrower)
                ? borrower
                : null;
        }

        internal static HammerClaim ClaimFor(ItemDrop.ItemData item, Player player)
        {
            // The implicit bool test also rejects a destroyed Unity object that is not yet null.
            if (!IsMjolnir(item) || player == null || !player)
                return HammerClaim.Unknown;
            return HammerClaimPolicy.Classify(
                GetHammerOwner(item),
                GetBorrower(item),
                PlayerIdentity(player));
        }

        internal static bool PermitsUse(ItemDrop.ItemData item, Player player)
        {
            return HammerClaimPolicy.PermitsUse(ClaimFor(item, player));
        }

        /// <summary>
        /// Example: owner "100"; player 200 picks it up, so BorrowerKey becomes "200" and Borrower
        /// is returned; when player 100 picks it up again, BorrowerKey is removed and Owner is
        /// returned.
        /// </summary>
        internal static HammerClaim RecordPossession(ItemDrop.ItemData item, Player player)
        {
            if (!IsMjolnir(item) || player == null || !player)
                return HammerClaim.Unknown;

            Ensure(item);
            string playerId = PlayerIdentity(player);
            string owner = GetHammerOwner(item);
            if (string.IsNullOrWhiteSpace(owner))
            {
                // The first holder becomes owner, and any stale borrower entry is dropped.
                item.m_customData[HammerOwnerKey] = playerId;
                item.m_customData.Remove(BorrowerKey);
                MjolnirPlugin.DebugLog?.Invoke("[HammerClaim] id=" + GetId(item)
                    + " owner set to " + playerId + ".");
                return HammerClaim.Owner;
            }
            if (string.Equals(owner, playerId, StringComparison.Ordinal))
            {
                // A loan ends once the owner holds the hammer again.
                item.m_customData.Remove(BorrowerKey);
                return HammerClaim.Owner;
            }

            // Only one borrower is kept; a new non-owner holder replaces the previous one.
            item.m_customData[BorrowerKey] = playerId;
            MjolnirPlugin.DebugLog?.Invoke("[HammerClaim] id=" + GetId(item)
                + " lent to " + playerId + " by owner " + owner + ".");
            return HammerClaim.Borrower;
        }

        /// <summary>
        /// Returns true only if a borrower entry was present and removed.
        /// </summary>
        internal static bool ClearBorrower(ItemDrop.ItemData item)
        {
            if (!IsMjolnir(item))
                return false;
            Ensure(item);
            return item.m_customData.Remove(BorrowerKey);
        }

        /// <summary>
        /// Checks OwnerKey, which is separate from the HammerOwnerKey used by the claim methods.
        /// </summary>
        internal static bool IsBoundTo(ItemDrop.ItemData item, Player player)
        {
            Ensure(item);
            string owner;
            return item.m_customData.TryGetValue(OwnerKey, out owner)
                && string.Equals(owner, PlayerIdentity(player), StringComparison.Ordinal);
        }

        internal static bool IsUnbound(ItemDrop.ItemData item)
        {
            Ensure(item);
            string owner;
            return !item.m_customData.TryGetValue(OwnerKey, out owner)
                || string.IsNullOrWhiteSpace(owner);
        }

        internal static void Bind(ItemDrop.ItemData item, Player player)
        {
            Ensure(item);
            item.m_customData[OwnerKey] = PlayerIdentity(player);
            item.m_customData.Remove(ProvisionalKey);
        }

        internal static void MarkUndiscovered(ItemDrop.ItemData item)
        {
            Ensure(item);
            item.m_customData[UndiscoveredKey] = "1";
        }

        /// <summary>
        /// Only the presence of the key matters, not its value.
        /// </summary>
        internal static bool IsUndiscovered(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.ContainsKey(UndiscoveredKey);
        }

        /// <summary>
        /// Does not call Ensure; returns true only when the flag was there and was removed.
        /// </summary>
        internal static bool MarkDiscovered(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.Remove(UndiscoveredKey);
        }

        /// <summary>
        /// Returns how many hammers were reset to Stored.
        /// </summary>
        internal static int RecoverStaleWorldStates(Inventory inventory)
        {
            int recovered = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsMjolnir(item))
                    continue;
                HammerPersistedStateKind persistedState = ReadState(item);
                // With no active registry the live-representation check becomes false, so the
                // policy decides as if the hammer has no world object.
                if (!HammerInventoryLockPolicy.ShouldRecoverStaleState(
                    HammerInventoryRecoveryBoundary.InventoryLoadRecovery,
                    persistedState,
                    MjolnirActiveRegistry.Current?
                        .TryGetLiveWorldRepresentation(
                            item,
                            out HammerRepresentation unusedRepresentation,
                            out MjolnirState unusedState) ?? false))
                {
                    continue;
                }

                // Read before the overwrite so the log can show the state being replaced.
                string staleState = ReadPersistedState(item);
                item.m_customData[StateKey] = MjolnirState.Stored.ToString();
                MjolnirPlugin.DebugLog?.Invoke(
                    $"[InventoryIdentity] recovered-stale id={GetId(item)} "
                    + $"persisted={staleState} authority=none state={MjolnirState.Stored}");
                recovered++;
            }
            return recovered;
        }

        /// <summary>
        /// The count can include one item twice, once for Ensure changes and once for quarantine.
        /// </summary>
        internal static int EnsureInventory(Inventory inventory)
        {
            int changed = 0;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsMjolnir(item))
                    continue;
                if (Ensure(item))
                    changed++;
                // Ensure has just guaranteed that IdKey exists.
                string id = item.m_customData[IdKey];
                // The first hammer seen with an id keeps it; later ones with the same id are
                // marked rather than given a new id. Example: tokens A, B, A quarantine only the
                // third item.
                if (!ids.Add(id))
                {
                    item.m_customData[QuarantineKey] = "duplicate-inventory-token";
                    MjolnirPlugin.DebugLog?.Invoke(
                        $"[EnsureInventory] Quarantined duplicate token id={id}.");
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// An existing entry is left as it is, even if empty.
        /// </summary>
        private static bool SetIfMissing(
            Dictionary<string, string> data,
            string key,
            string value)
        {
            if (data.ContainsKey(key))
                return false;
            data.Add(key, value);
            return true;
        }
    }
}
