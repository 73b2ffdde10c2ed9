/*
 * Keeps identity data on hammer inventory items and follows those items through inventory changes.
 * A postfix on Inventory.Changed fills in missing identity keys on every hammer and quarantines
 * repeated IDs, then asks the active registry to audit the inventory if it belongs to the local
 * player. Prefixes on MoveItemToThis reposition a hammer within the same inventory when the
 * transfer policy plans an in-place move. Postfixes on the AddItem overloads report each newly
 * stored hammer to the registry. MjolnirItemIdentity reads and writes the custom-data keys all of
 * these share, and MjolnirDropCollision gives a dropped hammer a solid collider when it has none.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValheimMjolnir.Items
{
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class InventoryIdentityPatch
    {
        /// <summary>
        /// Harmony skips this patch class when Prepare returns false, which here depends on the
        /// guard and on Changed being found.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return Gameplay.MjolnirHarmonyGuard.Require("inventory identity", AccessTools.Method(typeof(Inventory), "Changed"));
        }

        [HarmonyPostfix]
        private static void EnsureMjolnirIdentity(Inventory __instance)
        {
            // Runs for every inventory, so hammers in containers get their identity data filled in
            // too.
            MjolnirItemIdentity.EnsureInventory(__instance);

            Player player = Player.m_localPlayer;
            // Comparing to null and testing `!player` both treat a destroyed Unity object as
            // absent; any inventory other than the local player's stops here.
            if (player == null || !player || player.GetInventory() != __instance)
            {
                return;
            }

            Gameplay.MjolnirActiveRegistry.Current?.AuditInventory(__instance, player);
        }
    }

    /// <summary>
    /// Makes sure a dropped hammer has collision that keeps it resting on the ground.
    /// </summary>
    internal static class MjolnirDropCollision
    {
        /// <summary>
        /// Clamp range, in metres, for each side of the fallback box collider.
        /// </summary>
        private const float MinimumExtent = 0.2f;
        private const float MaximumExtent = 1.6f;

        /// <summary>
        /// Keeps the dropped hammer physical.
        /// </summary>
        internal static void Ensure(GameObject root, BepInEx.Logging.ManualLogSource logger)
        {
            if (root == null || !root)
            {
                return;
            }

            var body = root.GetComponent<Rigidbody>();
            // Continuous detection lets a fast-moving body register ground contact that discrete
            // steps can skip past; kinematic bodies are left alone.
            if (body != null && !body.isKinematic && body.collisionDetectionMode == CollisionDetectionMode.Discrete)
            {
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }

            // Includes inactive children for the audit log, but an enabled collider component on an
            // inactive child does not count as solid. Only the objects up to the root are looked at,
            // so a prefab kept under an inactive holder still counts its own colliders.
            var colliders = root.GetComponentsInChildren<Collider>(true);
            bool solid = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                if (collider != null && collider.enabled && ActiveBelow(collider.transform, root.transform) && !collider.isTrigger)
                {
                    solid = true;
                    break;
                }
            }

            // Logged on every call, whether or not a box is added.
            logger?.LogInfo("Mjolnir drop collision audit: " + Describe(colliders) + ".");

            if (!solid)
            {
                // The box is built in the root's local space, the same space MeasureVisual reports
                // bounds in.
                Bounds bounds = MeasureVisual(root);
                var box = root.AddComponent<BoxCollider>();
                box.center = bounds.center;
                // Each side is clamped separately, e.g. a measured 0.1 x 0.9 x 2.4 m becomes 0.2 x
                // 0.9 x 1.6 m.
                box.size = new Vector3(
                    Mathf.Clamp(bounds.size.x, MinimumExtent, MaximumExtent),
                    Mathf.Clamp(bounds.size.y, MinimumExtent, MaximumExtent),
                    Mathf.Clamp(bounds.size.z, MinimumExtent, MaximumExtent));
                logger?.LogWarning("Mjolnir had no solid collider after the model swap and would have fallen " +
                    $"through the ground; added a {box.size.x:0.00} x {box.size.y:0.00} x {box.size.z:0.00} m box.");
            }
        }

        private static bool ActiveBelow(Transform node, Transform root)
        {
            for (; node != null && node != root; node = node.parent)
            {
                if (!node.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Combines every mesh under the root, including meshes on inactive children, into one box
        /// expressed in the root's local space.
        /// </summary>
        private static Bounds MeasureVisual(GameObject root)
        {
            Bounds combined = new Bounds(Vector3.zero, Vector3.zero);
            bool initialized = false;
            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                var filter = filters[i];
                if (filter == null)
                {
                    continue;
                }

                Mesh mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Bounds local = mesh.bounds;
                // The three low bits of `corner` pick min or max on x, y and z, e.g. corner 5
                // (binary 101) is (max.x, min.y, max.z); transforming all eight corners keeps
                // rotated or scaled children correct.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z);
                    Vector3 world = filter.transform.TransformPoint(point);
                    Vector3 relative = root.transform.InverseTransformPoint(world);
                    // The first corner seeds a zero-size box so the origin is not pulled into the
                    // bounds.
                    if (initialized)
                    {
                        combined.Encapsulate(relative);
                    }
                    else
                    {
                        combined = new Bounds(relative, Vector3.zero);
                        initialized = true;
                    }
                }
            }

            // With no usable mesh, falls back to a 0.2 m cube at the root's origin.
            return initialized ? combined : new Bounds(Vector3.zero, Vector3.one * MinimumExtent);
        }

        private static string Describe(Collider[] colliders)
        {
            if (colliders.Length == 0)
            {
                return "no colliders at all";
            }

            var result = new System.Text.StringBuilder();
            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                if (result.Length > 0)
                {
                    result.Append(", ");
                }

                result.Append(collider.GetType().Name)
                    .Append(" on ")
                    .Append(collider.name)
                    .Append(collider.enabled ? " (enabled" : " (disabled")
                    .Append(collider.isTrigger ? ", trigger)" : ", solid)");
            }

            // Also covers an array holding only null entries.
            return result.Length > 0 ? result.ToString() : "no colliders at all";
        }
    }

    /// <summary>
    /// Moves a Mjolnir item in place when the source and target inventory are the same, so the token is not duplicated.
    /// </summary>
    [HarmonyPatch]
    internal static class MjolnirInPlaceInventoryMovePatch
    {
        /// <summary>
        /// Built once on first use of the class; null when Changed is missing or has a required
        /// parameter, in which case the prefixes below leave repositioning to the original method.
        /// </summary>
        private static readonly System.Action<Inventory> ChangedInvoker = CreateChangedInvoker();

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
        [HarmonyPrefix]
        private static bool MoveWithinSameInventory(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Returning true runs the original method unchanged; only hammers get special
            // handling.
            if (item == null || !MjolnirItemIdentity.IsMjolnir(item))
            {
                return true;
            }

            // Scanned row by row from the top left before anything moves, so the result is the
            // first slot empty right now, or (-1, -1) when the grid is full.
            Vector2i refreshed = FindFirstFreeSlot(__instance);
            bool sourceStillStored = fromInventory.ContainsItem(item);
            // The policy decides from whether this is the same inventory, whether the source still
            // holds the item, the stack size and whether a free slot exists; any plan other than
            // InPlaceMove falls through to the original.
            var plan = Core.Identity.InventoryTokenTransferPolicy.PlanUnpositioned(
                __instance == fromInventory, sourceStillStored, item.m_stack, refreshed.x >= 0);
            if (plan != Core.Identity.InventoryTokenTransferAction.PreserveReference || ChangedInvoker == null)
            {
                return true;
            }

            // The same item object is repositioned and Changed is raised, so the identity postfix
            // above runs; returning false skips the original so no second copy of the hammer is
            // made.
            item.m_gridPos = refreshed;
            ChangedInvoker(__instance);
            LogInPlaceMove(item, sourceStillStored, refreshed);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        [HarmonyPrefix]
        private static bool MoveWithinSameInventoryAt(
            Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, int x, int y, ref bool __result)
        {
            if (item == null || !MjolnirItemIdentity.IsMjolnir(item))
            {
                return true;
            }

            // The last argument reports a free, in-range target; the bounds tests come first so
            // GetItemAt is only asked about cells inside the grid.
            var plan = Core.Identity.InventoryTokenTransferPolicy.PlanPositioned(
                __instance == fromInventory, item.m_stack, amount, x, y,
                __instance.GetWidth(), __instance.GetHeight(),
                x >= 0 && y >= 0 && x < __instance.GetWidth() && y < __instance.GetHeight() &&
                __instance.GetItemAt(x, y) == null);
            // A still-stored item needs the Changed invoker to be repositioned; without it the
            // original handles the move.
            if (plan != Core.Identity.InventoryTokenTransferAction.PreserveReference ||
                (fromInventory.ContainsItem(item) && ChangedInvoker == null))
            {
                return true;
            }

            var target = new Vector2i(x, y);
            bool sourceStillStored = fromInventory.ContainsItem(item);
            // If the source still holds the item, only its position changes; otherwise the item is
            // added at the target and AddItem's result is reported to the caller.
            if (sourceStillStored)
            {
                item.m_gridPos = target;
                ChangedInvoker(__instance);
                // __result must be set here because returning false skips the original that would
                // produce it.
                __result = true;
            }
            else
            {
                __result = __instance.AddItem(item, target);
            }

            LogInPlaceMove(item, sourceStillStored, target);
            return false;
        }

        private static Vector2i FindFirstFreeSlot(Inventory inventory)
        {
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        private static System.Action<Inventory> CreateChangedInvoker()
        {
            // Bind a parameterless Changed() directly; otherwise invoke it with the defaults of its optional parameters.
            MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
            // A null invoker disables the in-place path rather than failing when the class loads.
            if (changed == null)
            {
                return null;
            }

            ParameterInfo[] parameters = changed.GetParameters();
            if (parameters.Length == 0)
            {
                return AccessTools.MethodDelegate<System.Action<Inventory>>(changed);
            }

            object[] defaults = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOptional)
                {
                    return null;
                }

                defaults[i] = parameters[i].DefaultValue;
            }

            // Every call reuses the same defaults array through MethodInfo.Invoke.
            return inventory => changed.Invoke(inventory, defaults);
        }

        private static void LogInPlaceMove(ItemDrop.ItemData item, bool sourceStillStored, Vector2i result)
        {
            // The hash code is logged as `ref` to tell item objects apart; GetId may also fill in
            // missing identity keys as a side effect.
            Plugin.MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] in-place-move id=" + MjolnirItemIdentity.GetId(item) +
                $" ref={item.GetHashCode()} sourceStored={sourceStillStored} result={result.x},{result.y}" +
                $" keys={item.m_customData?.Count ?? 0}");
        }
    }

    /// <summary>
    /// Registers Mjolnir items as they are stored in an inventory.
    /// </summary>
    [HarmonyPatch]
    internal static class MjolnirInventoryCreationPatch
    {
        /// <summary>
        /// ContainsItem confirms this exact object was stored, not only that the add succeeded.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
        [HarmonyPostfix]
        private static void RegisterAddedHammer(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__result && __instance.ContainsItem(item) && MjolnirItemIdentity.IsMjolnir(item))
            {
                RegisterStoredHammer(__instance, item, "direct-add");
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
        [HarmonyPostfix]
        private static void RegisterPositionedHammer(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            RegisterAddedHammer(__instance, item, __result);
        }

        /// <summary>
        /// The prefix records what occupied the target cell before the add, and Harmony hands it to
        /// the postfix as __state.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        private static void CapturePositionedTarget(Inventory __instance, int x, int y, out ItemDrop.ItemData __state)
        {
            __state = __instance.GetItemAt(x, y);
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void RegisterPlacedHammer(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool __result, ItemDrop.ItemData __state)
        {
            if (!__result)
            {
                return;
            }

            ItemDrop.ItemData stored = __instance.GetItemAt(x, y);
            // An object that differs from the earlier occupant is new in that cell; it may not be
            // `item` itself, so `item` is passed as the source whose custom data is compared.
            if (stored != null && stored != __state && MjolnirItemIdentity.IsMjolnir(stored))
            {
                RegisterStoredHammer(__instance, stored, "clone-add", item);
            }
        }

        /// <summary>
        /// These overloads create an item by name and return it, or null; a non-null result is
        /// treated as a successful add.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool))]
        [HarmonyPostfix]
        private static void RegisterCreatedHammer(Inventory __instance, ItemDrop.ItemData __result)
        {
            if (__result != null)
            {
                RegisterAddedHammer(__instance, __result, true);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyPostfix]
        private static void RegisterCreatedPositionedHammer(Inventory __instance, ItemDrop.ItemData __result)
        {
            if (__result != null)
            {
                RegisterAddedHammer(__instance, __result, true);
            }
        }

        private static void RegisterStoredHammer(Inventory inventory, ItemDrop.ItemData stored, string transition, ItemDrop.ItemData source = null)
        {
            // The owner is the local player only when this is that player's inventory; any other
            // inventory registers with no owner.
            Player local = Player.m_localPlayer;
            Player owningPlayer = local != null && local && local.GetInventory() == inventory ? local : null;
            // The first time a hammer is stored, its undiscovered marker is removed.
            if (MjolnirItemIdentity.MarkDiscovered(stored))
            {
                Plugin.MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] Mjolnir discovered via " + transition + "; map tracking is now allowed.");
            }

            // Only a clone add has a source to compare against; a direct add counts as having kept
            // all custom data.
            bool retainedCustomData = source == null || Core.Identity.InventoryTokenTransferPolicy.RetainsAllCustomData(
                source.m_customData, stored.m_customData);
            Plugin.MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] " + transition +
                $" id={MjolnirItemIdentity.GetId(stored)} ref={stored.GetHashCode()} sourceRef={source?.GetHashCode()}" +
                $" owner={owningPlayer != null} keys={stored.m_customData?.Count ?? 0} persistence={retainedCustomData}");
            Gameplay.MjolnirActiveRegistry.Current?.RegisterInventoryToken(stored, inventory, owningPlayer, true);
        }
    }

    internal static class MjolnirItemIdentity
    {
        /// <summary>
        /// Custom-data keys on the item; identity, lifecycle state and ownership are all stored as
        /// these strings.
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
        /// Written to SchemaKey on items that lack it.
        /// </summary>
        internal const int ItemDataSchema = 2;

        internal static bool IsMjolnir(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // Any of three signals marks a hammer: the drop prefab name, the shared item name, or
            // an IdKey already present in custom data.
            if (string.Equals(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, "FIT_Mjolnir", StringComparison.Ordinal))
            {
                return true;
            }

            if (item.m_shared != null &&
                (string.Equals(item.m_shared.m_name, "$item_mjolnir", StringComparison.Ordinal) ||
                 string.Equals(item.m_shared.m_name, "FIT_Mjolnir", StringComparison.Ordinal)))
            {
                return true;
            }

            return item.m_customData != null && item.m_customData.ContainsKey(IdKey);
        }

        // Persisted intent is sufficient to deny mutation before a host has loaded the authority world.
        internal static bool IsWorldLocked(ItemDrop.ItemData item)
        {
            return IsMjolnir(item) && Core.Authority.HammerInventoryLockPolicy.IsPersistedWorldLock(ReadState(item));
        }

        internal static Core.Authority.HammerPersistedStateKind ReadState(ItemDrop.ItemData item)
        {
            // Ensure creates the custom-data dictionary only for hammers, so this expects a hammer
            // item.
            Ensure(item);
            item.m_customData.TryGetValue(StateKey, out string raw);
            return Core.Authority.HammerInventoryLockPolicy.ClassifyPersistedState(raw);
        }

        // Raw payload persisted on the inventory item (defaults to "Stored" when absent). This is only the visual
        // state hint and must never be treated as proof that a host-owned gameplay world is still alive.
        internal static string ReadPersistedState(ItemDrop.ItemData item)
        {
            Ensure(item);
            return item.m_customData.TryGetValue(StateKey, out string state)
                ? state
                : Core.State.MjolnirState.Stored.ToString();
        }

        internal static bool Ensure(ItemDrop.ItemData item)
        {
            if (!IsMjolnir(item))
            {
                return false;
            }

            // From here the dictionary is non-null, which GetId and the other readers depend on.
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            bool changed = false;
            // An ID must parse as a 32-digit "N" format GUID; anything else, such as "abc", is
            // replaced with a new one and flagged provisional.
            if (!item.m_customData.TryGetValue(IdKey, out string rawId) ||
                !Guid.TryParseExact(rawId, "N", out _))
            {
                item.m_customData[IdKey] = Guid.NewGuid().ToString("N");
                item.m_customData[ProvisionalKey] = "true";
                changed = true;
            }

            // Existing values are never overwritten, so an item keeps its epoch, schema and state
            // across calls.
            changed |= SetIfMissing(item.m_customData, EpochKey, "0");
            changed |= SetIfMissing(item.m_customData, SchemaKey, ItemDataSchema.ToString(CultureInfo.InvariantCulture));
            changed |= SetIfMissing(item.m_customData, StateKey, Core.State.MjolnirState.Stored.ToString());
            // Forced on every call, holding a hammer's stack at one; this is not counted as a
            // change.
            item.m_stack = 1;
            return changed;
        }

        internal static string GetId(ItemDrop.ItemData item)
        {
            Ensure(item);
            return item.m_customData[IdKey];
        }

        internal static Core.Identity.HammerIdentityParseResult ReadAuthorityIdentity(ItemDrop.ItemData item)
        {
            return item.m_customData != null
                ? Core.Identity.HammerIdentityCodec.Read(item.m_customData)
                : Core.Identity.HammerIdentityCodec.Read(new Dictionary<string, string>());
        }

        internal static void StampAuthorityIdentity(ItemDrop.ItemData item, Core.Identity.HammerIdentity identity)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            Core.Identity.HammerIdentityCodec.WriteBoundIdentity(item.m_customData, identity);
        }

        internal static string PlayerIdentity(Player player)
        {
            return player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        }

        internal static string GetHammerOwner(ItemDrop.ItemData item)
        {
            Ensure(item);

            // Preserve migrated stock data whose authoritative owner lives in the vanilla crafter field.
            if (item.m_crafterID != 0L)
            {
                // A non-zero crafter ID wins even when HammerOwnerKey holds something else, and it
                // is formatted like PlayerIdentity, so crafter 12345 matches a player whose ID is
                // 12345.
                return item.m_crafterID.ToString(CultureInfo.InvariantCulture);
            }

            return item.m_customData.TryGetValue(HammerOwnerKey, out string owner) &&
                   !string.IsNullOrWhiteSpace(owner) ? owner : null;
        }

        internal static string GetBorrower(ItemDrop.ItemData item)
        {
            Ensure(item);
            return !item.m_customData.TryGetValue(BorrowerKey, out string borrower) ||
                string.IsNullOrWhiteSpace(borrower)
                ? null
                : borrower;
        }

        internal static Core.Identity.HammerClaim ClaimFor(ItemDrop.ItemData item, Player player)
        {
            // Owned means the player is the identity persisted at binding; possession alone grants no rights.
            if (!IsMjolnir(item) || player == null || !player)
            {
                return Core.Identity.HammerClaim.None;
            }

            // Only Owned or None is ever returned here.
            if (!IsBoundTo(item, player))
            {
                return Core.Identity.HammerClaim.None;
            }

            return Core.Identity.HammerClaim.Owner;
        }

        internal static bool PermitsUse(ItemDrop.ItemData item, Player player)
        {
            // Use depends only on the claim, so holding a hammer bound to someone else gives None.
            return Core.Identity.HammerClaimPolicy.PermitsUse(ClaimFor(item, player));
        }

        internal static Core.Identity.HammerClaim RecordPossession(ItemDrop.ItemData item, Player player)
        {
            // The first player to hold an unowned hammer becomes its owner.
            if (IsMjolnir(item) && player != null && player && GetHammerOwner(item) == null)
            {
                item.m_customData[HammerOwnerKey] = PlayerIdentity(player);
            }

            return ClaimFor(item, player);
        }

        internal static bool ClearBorrower(ItemDrop.ItemData item)
        {
            if (!IsMjolnir(item))
            {
                return false;
            }

            Ensure(item);
            return item.m_customData.Remove(BorrowerKey);
        }

        internal static bool IsBoundTo(ItemDrop.ItemData item, Player player)
        {
            // Requires the owner string to match and StormRecallMemory not to report the item as
            // obsolete for this player.
            return GetHammerOwner(item) == PlayerIdentity(player) && !StormRecallMemory.Obsolete(item, player);
        }

        internal static bool IsUnbound(ItemDrop.ItemData item)
        {
            Ensure(item);
            // Reads OwnerKey, which Bind writes, not HammerOwnerKey, which GetHammerOwner reads.
            return !item.m_customData.TryGetValue(OwnerKey, out string owner) || string.IsNullOrWhiteSpace(owner);
        }

        internal static void Bind(ItemDrop.ItemData item, Player player)
        {
            // OwnerKey is written only for a player IsBoundTo already accepts, and the provisional
            // flag is cleared at the same time.
            if (!IsBoundTo(item, player))
            {
                return;
            }

            Ensure(item);
            item.m_customData[OwnerKey] = PlayerIdentity(player);
            item.m_customData.Remove(ProvisionalKey);
        }

        internal static void MarkUndiscovered(ItemDrop.ItemData item)
        {
            Ensure(item);
            item.m_customData[UndiscoveredKey] = "1";
        }

        internal static bool IsUndiscovered(ItemDrop.ItemData item)
        {
            // Returns false for a null item or missing custom data, without creating anything.
            return item?.m_customData != null && item.m_customData.ContainsKey(UndiscoveredKey);
        }

        internal static bool MarkDiscovered(ItemDrop.ItemData item)
        {
            // True only when the marker was present and removed, which lets callers log a first
            // discovery.
            return item?.m_customData != null && item.m_customData.Remove(UndiscoveredKey);
        }

        internal static int RecoverStaleWorldStates(Inventory inventory)
        {
            int recovered = 0;
            foreach (var item in inventory.GetAllItems())
            {
                if (!IsMjolnir(item))
                {
                    continue;
                }

                Core.Authority.HammerPersistedStateKind persistedKind = ReadState(item);
                // With no active registry, no live world copy is assumed.
                bool liveWorldOwned = Gameplay.MjolnirActiveRegistry.Current?.TryGetLiveWorldRepresentation(
                    item, out _, out _) ?? false;
                // The policy decides from the load boundary, the persisted state kind and whether
                // a live world copy exists; each recovered item is reset to Stored and counted.
                if (Core.Authority.HammerInventoryLockPolicy.ShouldRecoverStaleState(
                    Core.Authority.HammerInventoryRecoveryBoundary.PlayerInitialization, persistedKind, liveWorldOwned))
                {
                    string previous = ReadPersistedState(item);
                    item.m_customData[StateKey] = "Stored";
                    Plugin.MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] recovered-stale id=" +
                        GetId(item) + " persisted=" + previous + " authority=none state=Stored");
                    recovered++;
                }
            }

            return recovered;
        }

        /// <summary>
        /// Ensures identity data on every Mjolnir item and quarantines items whose ID was already seen.
        /// </summary>
        internal static int EnsureInventory(Inventory inventory)
        {
            int changed = 0;
            // A new set on every call, so duplicates are detected only within this one inventory.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in inventory.GetAllItems())
            {
                if (!IsMjolnir(item))
                {
                    continue;
                }

                if (Ensure(item))
                {
                    changed++;
                }

                string id = item.m_customData[IdKey];
                // The first item with an ID keeps it and each later one is quarantined, e.g. IDs
                // A, B, A quarantine only the third; the marker is rewritten on every pass, so a
                // quarantined item adds to the count each time.
                if (!seenIds.Add(id))
                {
                    // Never mutate a duplicate into a fresh owned hammer; mark it quarantined instead.
                    item.m_customData[QuarantineKey] = "duplicate-inventory-token";
                    Plugin.MjolnirPlugin.DebugLog?.Invoke("[EnsureInventory] Quarantined duplicate token id=" + id + ".");
                    changed++;
                }
            }

            return changed;
        }

        private static bool SetIfMissing(Dictionary<string, string> data, string key, string value)
        {
            // An existing key is kept whatever its value, and only an actual insertion counts as a
            // change.
            if (data.ContainsKey(key))
            {
                return false;
            }

            data.Add(key, value);
            return true;
        }
    }
}
