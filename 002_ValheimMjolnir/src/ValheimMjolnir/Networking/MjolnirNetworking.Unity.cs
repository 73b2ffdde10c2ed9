using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Plugin;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Networking
{
    /// <summary>Valheim's routed-RPC binding. One plugin-owned message, no inventory data.</summary>
    internal sealed class MjolnirNetTransport : IDisposable
    {
        private static MjolnirNetTransport active;
        private static bool registered;
        private static ZRoutedRpc registeredRpc;

        private readonly MjolnirNetLog log;
        private Action<MjolnirNetMessage> received;
        private bool disposed;

        internal MjolnirNetTransport(MjolnirNetLog log, Action<MjolnirNetMessage> received)
        {
            this.log = log;
            this.received = received;
            // The static RPC handler delivers only to the most recently constructed transport.
            active = this;
        }

        internal static bool IsAvailable
        {
            get { return ZRoutedRpc.instance != null; }
        }

        /// <summary>Registers once the RPC instance exists. Safe to call repeatedly.</summary>
        internal bool EnsureRegistered()
        {
            if (disposed) return false;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            // Registration is per RPC instance. The instance check comes first, so nothing registers
            // before ZRoutedRpc exists, and later calls on the same instance return without
            // registering again.
            if (registered && ReferenceEquals(registeredRpc, rpc)) return true;

            rpc.Register<ZPackage>("ValheimMjolnir.Net.v1", OnRoutedMessage);
            registered = true;
            registeredRpc = rpc;
            log.Lifecycle("Registered routed RPC ValheimMjolnir.Net.v1.");
            return true;
        }

        internal void Broadcast(in MjolnirNetMessage message)
        {
            Send(ZRoutedRpc.Everybody, message);
        }

        internal void Send(long targetPeerId, in MjolnirNetMessage message)
        {
            if (disposed) return;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            try
            {
                // Every message is encoded into a fixed-size buffer, and the whole array is sent,
                // so all packets have the same length.
                byte[] bytes = new byte[139];
                MjolnirNetCodec.Encode(message, bytes);
                rpc.InvokeRoutedRPC(targetPeerId, "ValheimMjolnir.Net.v1", new ZPackage(bytes));
            }
            catch (Exception e)
            {
                // Send failures are logged and swallowed, so callers never see an exception from
                // networking.
                log.Error("Failed to send " + message.Kind + ": " + e.Message);
            }
        }

        public void Dispose()
        {
            disposed = true;
            received = null;
            // Only clears the static handler target when it is still this instance, so disposing
            // an older transport never detaches a newer one.
            if (ReferenceEquals(active, this)) active = null;
        }

        private static void OnRoutedMessage(long sender, ZPackage package)
        {
            // The registered handler is static, so it resolves the current transport on every
            // call.
            MjolnirNetTransport target = active;
            if (target == null || target.disposed || target.received == null) return;

            // A modder or a version-skewed peer can send anything. Nothing in it may throw into
            // Valheim's RPC dispatch.
            try
            {
                byte[] source = package != null ? package.GetArray() : null;
                // A null package decodes as zero bytes and is left to the codec to reject.
                NetDecodeResult decoded = MjolnirNetCodec.Decode(source, source != null ? source.Length : 0);
                if (!decoded.Success)
                {
                    // Rejected input is expected from other peers, so it is logged at debug level
                    // rather than as an error.
                    target.log.Debug("recv sender=" + sender + " discarded: " + decoded.Failure + ".");
                    return;
                }
                // The handler runs inside the try, so its exceptions are contained too.
                target.received.Invoke(decoded.Message);
            }
            catch (Exception e)
            {
                target.log.Error("Failed to handle a routed message from " + sender + ": " + e);
            }
        }
    }

    /// <summary>Mjölnir's Valheim Unity types behind portable snapshots.</summary>
    internal static class MjolnirNetConvert
    {
        internal static Vector3 ToUnity(FlightVector value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        internal static FlightVector ToNet(Vector3 value)
        {
            return new FlightVector(value.x, value.y, value.z);
        }

        internal static Quaternion ToUnity(NetRotation value)
        {
            // Unity's constructor order is x, y, z, w, matching the snapshot fields.
            return new Quaternion(value.X, value.Y, value.Z, value.W);
        }

        internal static NetRotation ToNet(Quaternion value)
        {
            return new NetRotation(value.x, value.y, value.z, value.w);
        }
    }

    /// <summary>
    /// A real <c>Mjolnir_Item</c> kept for each hammer another player is within interest of.
    /// It is the visual only, and all of it is destroyed the moment the remote hammer leaves
    /// or stops being simulated.
    /// </summary>
    internal sealed class MjolnirRemoteHammer : MonoBehaviour
    {
        /// <summary>How fast the visual converges on the reported pose, in 1/seconds.</summary>
        private const float ConvergenceRate = 14f;

        private RemoteHammerSnapshot snapshot;
        private double appliedAtSeconds;
        private MjolnirLightningTrailEmitter trail;

        internal RemoteHammerSnapshot Snapshot
        {
            get { return snapshot; }
        }

        /// <summary>
        /// Null when a <c>Mjolnir_Item</c> object is not yet available: a remote hammer that is
        /// already within reach on first sighting waits for the snapshot cache retry instead.
        /// </summary>
        internal static MjolnirRemoteHammer Create(in RemoteHammerSnapshot initial, GameObject itemPrefab,
            ValheimMjolnir.Configuration.MjolnirConfig config, double nowSeconds)
        {
            // Returns before any GameObject exists, so a missing prefab leaves nothing behind.
            if (itemPrefab == null) return null;

            // The root starts at the reported pose, so the first Update does not ease in from the
            // world origin.
            GameObject root = new GameObject("Jalledex_Mjolnir_World_Mirror");
            root.transform.SetPositionAndRotation(MjolnirNetConvert.ToUnity(initial.Position),
                MjolnirNetConvert.ToUnity(initial.Rotation));

            MjolnirHammerVisual.Attach(itemPrefab, root.transform);

            MjolnirRemoteHammer remote = root.AddComponent<MjolnirRemoteHammer>();
            remote.snapshot = initial;
            remote.appliedAtSeconds = nowSeconds;
            remote.trail = MjolnirLightningTrailEmitter.AttachToHammer(root, config);
            // The same persistent lightning a local hammer gets: without it the other player's
            // Mjölnir floats through the world as a dark artifact.
            MjolnirEffects.AddPersistentHammerLightning(root, config);
            return remote;
        }

        internal void Apply(in RemoteHammerSnapshot updated, double nowSeconds)
        {
            snapshot = updated;
            appliedAtSeconds = nowSeconds;
        }

        internal void RefreshVisual(GameObject itemPrefab)
        {
            MjolnirHammerVisual.Attach(itemPrefab, transform);
        }

        internal void Remove()
        {
            trail?.Stop();
            trail = null;
            // The trail is stopped before the root is destroyed. Destroy takes effect at the end
            // of the frame.
            Destroy(gameObject);
        }

        private void Update()
        {
            // Extrapolate from the last report, then ease toward that estimate over a few frames
            // so a jittery link looks like one smoothed path rather than twice the packet rate.
            double age = MjolnirNetClock.Now - appliedAtSeconds;
            Vector3 target = MjolnirNetConvert.ToUnity(snapshot.Extrapolate(age, 0.5f));
            Quaternion targetRotation = MjolnirNetConvert.ToUnity(snapshot.Rotation);

            // Frame-rate independent easing: at 60 fps blend is 1 - e^(-14 × 0.0167) ≈ 0.21, which
            // leaves 79% of the gap each frame. At 30 fps it is ≈ 0.37, leaving 63%, the same as
            // two 60 fps frames (0.79² ≈ 0.63).
            float blend = 1f - Mathf.Exp(-ConvergenceRate * Time.deltaTime);
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, target, blend),
                Quaternion.Slerp(transform.rotation, targetRotation, blend));
        }
    }

    internal static class MjolnirNetClock
    {
        internal static double Now
        {
            get { return Time.timeAsDouble; }
        }
    }
}

namespace ValheimMjolnir.Items
{
    /// <summary>
    /// After every inventory change, ensures Mjölnir identity data and audits the active
    /// registry against that inventory.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class InventoryIdentityPatch
    {
        /// <summary>
        /// Returning false skips the patch when Changed cannot be found.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return MjolnirHarmonyGuard.Require("inventory identity", AccessTools.Method(typeof(Inventory), "Changed"));
        }

        [HarmonyPostfix]
        private static void EnsureMjolnirIdentity(Inventory __instance)
        {
            // Identity is ensured for every inventory, even when there is no local player to audit
            // against.
            MjolnirItemIdentity.EnsureInventory(__instance);

            Player player = Player.m_localPlayer;
            // The second test catches a destroyed Unity object that still compares non-null in C#.
            if (player == null || !player) return;

            // The player is passed only for the local player's own inventory; chests and other
            // inventories are audited ownerless.
            MjolnirActiveRegistry.Current?.AuditInventory(__instance,
                ReferenceEquals(player.GetInventory(), __instance) ? player : null);
        }
    }

    /// <summary>
    /// Registers Mjölnir whenever an AddItem overload stores it in an inventory, including
    /// clones placed at a slot and newly created items.
    /// </summary>
    [HarmonyPatch]
    internal static class MjolnirInventoryCreationPatch
    {
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        private static void RegisterAddedHammer(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            // A successful add can merge the item into an existing stack, so the item object
            // itself is only registered if the inventory now contains it.
            if (__result && __instance.ContainsItem(item) && MjolnirItemIdentity.IsMjolnir(item))
                RegisterStoredHammer(__instance, item, "direct-add");
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPostfix]
        private static void RegisterPositionedHammer(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            RegisterAddedHammer(__instance, item, __result);
        }

        // Several AddItem stack branches can move the source item to the target slot instead of
        // cloning it. Only a changed object at the target proves ownership passed to the new
        // stack; combining into existing stack must not receive the source's secret token.
        [HarmonyPatch(typeof(Inventory), "AddItem",
            new Type[]
            {
                typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
            })]
        [HarmonyPrefix]
        private static void CapturePositionedTarget(Inventory __instance, int x, int y,
            out ItemDrop.ItemData __state)
        {
            // Records the slot occupant before the original runs, so the postfix can tell a newly
            // placed object from a stack that already held the slot.
            __state = __instance.GetItemAt(x, y);
        }

        [HarmonyPatch(typeof(Inventory), "AddItem",
            new Type[]
            {
                typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
            })]
        [HarmonyPostfix]
        private static void RegisterPlacedHammer(Inventory __instance, ItemDrop.ItemData item, int x, int y,
            bool __result, ItemDrop.ItemData __state)
        {
            if (!__result) return;

            ItemDrop.ItemData placed = __instance.GetItemAt(x, y);
            // Only a different object at the slot means a new stack took the item. If the occupant
            // is the same as before the add, the add combined into an existing stack and nothing
            // is registered.
            if (placed != null && !ReferenceEquals(placed, __state) && MjolnirItemIdentity.IsMjolnir(placed))
                RegisterStoredHammer(__instance, placed, "clone-add", item);
        }

        [HarmonyPatch(typeof(Inventory), "AddItem",
            new Type[]
            {
                typeof(string), typeof(int), typeof(int), typeof(int),
                typeof(long), typeof(string), typeof(bool), typeof(bool)
            })]
        [HarmonyPostfix]
        private static void RegisterCreatedHammer(Inventory __instance, ItemDrop.ItemData __result)
        {
            // A non-null result means the item was created and stored, so success is passed as
            // true.
            if (__result != null) RegisterAddedHammer(__instance, __result, true);
        }

        [HarmonyPatch(typeof(Inventory), "AddItem",
            new Type[]
            {
                typeof(string), typeof(int), typeof(int), typeof(int),
                typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
            })]
        [HarmonyPostfix]
        private static void RegisterCreatedPositionedHammer(Inventory __instance, ItemDrop.ItemData __result)
        {
            if (__result != null) RegisterAddedHammer(__instance, __result, true);
        }

        private static void RegisterStoredHammer(Inventory inventory, ItemDrop.ItemData stored,
            string transition, ItemDrop.ItemData source = null)
        {
            Player player = Player.m_localPlayer;
            Player owningPlayer = player != null && player && ReferenceEquals(player.GetInventory(), inventory)
                ? player
                : null;
            if (MjolnirItemIdentity.MarkDiscovered(stored))
                MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] Mjolnir discovered via " +
                    transition + "; map tracking is now allowed.");
            // Only reported in the log; registration below proceeds regardless.
            bool persistenceRetained = source == null ||
                InventoryTokenTransferPolicy.RetainsAllCustomData(source.m_customData, stored.m_customData);
            MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] " + transition +
                " id=" + MjolnirItemIdentity.GetId(stored) +
                " ref=" + stored.GetHashCode() +
                " sourceRef=" + (source != null ? (int?)source.GetHashCode() : null) +
                " owner=" + (owningPlayer != null) +
                " keys=" + (stored.m_customData?.Count ?? 0) +
                " persistence=" + persistenceRetained);
            // Registers even when no player owns the inventory.
            MjolnirActiveRegistry.Current?.RegisterInventoryToken(stored, inventory, owningPlayer, true);
        }
    }

    /// <summary>
    /// Inventory.MoveItemToThis rejects a source inventory before checking whether the object is
    /// already stored there. For Mjölnir only, allow the same inventory's own move path so the
    /// original reference is kept, then restamp that same object.
    /// </summary>
    [HarmonyPatch]
    internal static class MjolnirInPlaceInventoryMovePatch
    {
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static bool MoveWithinSameInventory(Inventory __instance,
            Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (item == null || !MjolnirItemIdentity.IsMjolnir(item)) return true;

            // This public overload auto-selects the first free slot, so a two-argument AddItem
            // measures only vacancy. Apply its same-inventory move without calling AddItem.
            Vector2i target = FindFirstFreeSlot(__instance);
            bool sourceStillStored = fromInventory.ContainsItem(item);
            // Falls back to the original whenever the policy does not choose PreserveObjectMove or
            // Changed could not be bound, since the in-place path depends on it.
            if (InventoryTokenTransferPolicy.PlanUnpositioned(
                    ReferenceEquals(__instance, fromInventory), sourceStillStored, item.m_stack,
                    target.x >= 0) !=
                InventoryTokenTransferAction.PreserveObjectMove || ChangedInvoker == null)
                return true;

            // Only the grid position changes, so the same object reference keeps its custom data.
            item.m_gridPos = target;
            // Calling Changed through the delegate still runs Harmony patches on it, so
            // InventoryIdentityPatch re-ensures identity and audits after the in-place move.
            ChangedInvoker(__instance);
            LogInPlaceMove(item, sourceStillStored, target);
            // Returning false skips the original MoveItemToThis, so the item is neither removed
            // nor cloned.
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            new Type[]
            {
                typeof(Inventory), typeof(ItemDrop.ItemData),
                typeof(int), typeof(int), typeof(int)
            })]
        [HarmonyPrefix]
        private static bool MoveWithinSameInventoryAt(Inventory __instance,
            Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y,
            ref bool __result)
        {
            // ChangedInvoker is only required on the in-place branch (source still stored). The
            // AddItem branch works without it.
            if (item == null || !MjolnirItemIdentity.IsMjolnir(item) ||
                InventoryTokenTransferPolicy.PlanPositioned(
                    ReferenceEquals(__instance, fromInventory), item.m_stack, amount, x, y,
                    __instance.GetWidth(), __instance.GetHeight(),
                    x >= 0 && y >= 0 && x < __instance.GetWidth() && y < __instance.GetHeight() &&
                    __instance.GetItemAt(x, y) == null) !=
                    InventoryTokenTransferAction.PreserveObjectMove ||
                (fromInventory.ContainsItem(item) && ChangedInvoker == null)) return true;

            Vector2i target = new Vector2i(x, y);
            bool sourceStillStored = fromInventory.ContainsItem(item);
            // Reaching here with the source still stored means the plan already judged this a
            // same-inventory move of a single item.
            if (sourceStillStored)
            {
                // Valheim removes the whole source object and then calls positioned AddItem. If
                // that source inventory were full for a drag to a target slot it now owns, the add
                // fails after the source copy was removed. Mutate the same object in place instead;
                // it has one slot by definition, so no width or stacking check is needed.
                item.m_gridPos = target;
                ChangedInvoker(__instance);
                __result = true;
            }
            else
            {
                // Source inventory changed, so this is the normal object-preserving add path. Use
                // the full bounds-checked AddItem logic for combine/move/swap without bypassing the
                // destination inventory's size.
                __result = __instance.AddItem(item, target);
            }

            LogInPlaceMove(item, sourceStillStored, target);

            return false;
        }

        private static Vector2i FindFirstFreeSlot(Inventory inventory)
        {
            // Row-major scan: the leftmost free slot of the topmost row with a vacancy wins.
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);

            // (-1, -1) marks a full inventory. The caller treats target.x >= 0 as the vacancy
            // flag.
            return new Vector2i(-1, -1);
        }

        private static Action<Inventory> CreateChangedInvoker()
        {
            MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
            if (changed == null) return null;

            ParameterInfo[] parameters = changed.GetParameters();
            // With no bound instance the delegate is open, so the inventory is passed as its first
            // argument.
            if (parameters.Length == 0)
                return AccessTools.MethodDelegate<Action<Inventory>>(changed, null, true);

            // Newer Valheim variants may add an internal optional parameter. Reference each default
            // once rather than passing 0 for strict overloads or null for value-typed parameters.
            object[] defaults = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // A required parameter has no default to supply. The method then returns null, and
                // both move patches defer to the original.
                if (!parameters[i].IsOptional) return null;
                defaults[i] = parameters[i].DefaultValue;
            }
            return inventory => changed.Invoke(inventory, defaults);
        }

        private static void LogInPlaceMove(ItemDrop.ItemData item, bool sourceStillStored,
            Vector2i result)
        {
            MjolnirPlugin.DebugLog?.Invoke("[InventoryIdentity] in-place-move id=" +
                MjolnirItemIdentity.GetId(item) + " ref=" + item.GetHashCode() +
                " sourceStored=" + sourceStillStored +
                " result=" + result.x + "," + result.y +
                " keys=" + (item.m_customData?.Count ?? 0));
        }

        /// <summary>
        /// Built once, on first use of the class. Null means Changed was missing or had a required
        /// parameter.
        /// </summary>
        private static readonly Action<Inventory> ChangedInvoker = CreateChangedInvoker();
    }

    /// <summary>
    /// Ensures a dropped Mjölnir can support itself and collide with the world.
    ///
    /// A dropped root that carries only the model's meshes has no solid collider and falls
    /// through the terrain. A dynamic rigidbody is switched to continuous collision detection,
    /// and when no enabled solid collider exists a box measured from the visual meshes is added.
    /// </summary>
    internal static class MjolnirDropCollision
    {
        private const float MinimumExtent = 0.2f;
        private const float MaximumExtent = 1.6f;

        internal static void Ensure(GameObject root, ManualLogSource logger)
        {
            if (root == null || !root) return;

            Rigidbody body = root.GetComponent<Rigidbody>();
            // Only dynamic bodies still on Discrete are switched. Kinematic bodies and an already
            // continuous mode are left as they are.
            if (body != null && !body.isKinematic && body.collisionDetectionMode == CollisionDetectionMode.Discrete)
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Inactive children are included so the audit log lists every collider.
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            bool hasSolidCollider = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].enabled && !colliders[i].isTrigger)
                {
                    hasSolidCollider = true;
                    break;
                }
            }

            if (logger != null)
                logger.LogInfo("Mjolnir drop collision audit: " + Describe(colliders) + ".");
            // The audit is logged on every call, even when a solid collider already exists.
            if (hasSolidCollider) return;

            Bounds bounds = MeasureVisual(root);
            BoxCollider fallback = root.AddComponent<BoxCollider>();
            fallback.center = bounds.center;
            // Each side is clamped to 0.2–1.6 m. A 0.05 m thick mesh yields 0.2, and a 2.4 m one
            // yields 1.6.
            fallback.size = new Vector3(
                Mathf.Clamp(bounds.size.x, MinimumExtent, MaximumExtent),
                Mathf.Clamp(bounds.size.y, MinimumExtent, MaximumExtent),
                Mathf.Clamp(bounds.size.z, MinimumExtent, MaximumExtent));
            if (logger != null)
                logger.LogWarning("Mjolnir had no solid collider after the model swap and would have fallen " +
                    string.Format("through the ground; added a {0:0.00} x {1:0.00} x {2:0.00} m box.",
                        fallback.size.x, fallback.size.y, fallback.size.z));
        }

        private static Bounds MeasureVisual(GameObject root)
        {
            Bounds local = new Bounds(Vector3.zero, Vector3.zero);
            bool measured = false;
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int filterIndex = 0; filterIndex < filters.Length; filterIndex++)
            {
                MeshFilter filter = filters[filterIndex];
                if (filter == null) continue;
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;

                Bounds bounds = mesh.bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z);
                    // Mesh bounds are in the filter's own space. All eight corners go through
                    // world space into root space, so rotated, offset or scaled children are
                    // enclosed in the frame the root's BoxCollider uses.
                    Vector3 transformed = root.transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                    if (measured) local.Encapsulate(transformed);
                    else
                    {
                        // The first corner seeds the bounds. Encapsulating from the zero-size
                        // starting value would stretch the box to always include the root origin.
                        local = new Bounds(transformed, Vector3.zero);
                        measured = true;
                    }
                }
            }

            // Without any mesh, a 0.2 m cube at the root origin is used.
            if (!measured)
                return new Bounds(Vector3.zero, Vector3.one * MinimumExtent);
            return local;
        }

        private static string Describe(Collider[] colliders)
        {
            if (colliders.Length == 0) return "no colliders at all";
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null) continue;
                if (output.Length > 0) output.Append(", ");
                output.Append(colliders[i].GetType().Name).Append(" on ").Append(colliders[i].name)
                    .Append(colliders[i].enabled ? " (enabled" : " (disabled")
                    .Append(colliders[i].isTrigger ? ", trigger)" : ", solid)");
            }
            // If every entry was null, this reports the same text as an empty array.
            return output.Length > 0 ? output.ToString() : "no colliders at all";
        }
    }
}
