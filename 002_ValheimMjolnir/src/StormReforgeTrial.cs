/*
 * Runs a per-character staged reforge. A bound hammer plus a mould and gold becomes a bound Cast.
 * A Frost Foundry cooking station cools the Cast into an Axe Head, and the head plus a level 5
 * Root Staff becomes the finished axe, which one Crown Jewel can raise by a quality level.
 * Progress lives in a Record saved in PlayerPrefs under the player ID, and every part carries the
 * owner identity and the record's token, so only the current copy matches. Inventory swaps go
 * through Exchange with rollback; foundry work reuses the station's native slot, fuel and
 * conversion by reflection, guarded by a job marker and a short lease on the station's ZDO, with
 * ownership handed over by RPC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class StormReforgeTrial
{
    /// <summary>
    /// Custom-data keys written onto every Cast and Axe Head by Part; Matches compares both against
    /// the player's identity and the current record token.
    /// </summary>
    private const string OwnerKey = "stormbreaker.reforge.owner";
    private const string TokenKey = "stormbreaker.reforge.token";
    /// <summary>
    /// Record phases: Cast and Head mean the part is in the inventory, while Processing means the
    /// Cast sits in a foundry slot and PartPrefab falls back to the Cast prefab for it.
    /// </summary>
    private const string Cast = "cast", Head = "head", Processing = "processing";
    /// <summary>
    /// Set only while Exchange or the part-adding blocks in UseFoundry and Recall change the
    /// inventory; Exchange refuses to start while it is set.
    /// </summary>
    private static bool busy;
    /// <summary>
    /// The ObjectDB that FinalRecipe was built for; CanUpgradeFinal rejects the recipe once the
    /// live database is a different instance.
    /// </summary>
    private static ObjectDB finalDb;
    internal static Recipe FinalRecipe;
    /// <summary>
    /// Sentinel m_amountPerLevel values that mark the two kinds of requirement in FinalRecipe;
    /// CanUpgradeFinal looks for the upgrade marker to know the Crown Jewel requirement was
    /// resolved.
    /// </summary>
    internal const int FinalBaseMarker = 810001;
    internal const int FinalUpgradeMarker = 820001;
    /// <summary>
    /// PlayerPrefs key per player ID, so the record is stored on this machine rather than in the
    /// character's items.
    /// </summary>
    private static string Key(Player p) { return "Stormbreaker.ReforgeStage." + p.GetPlayerID(); }
    private const string JobKey = "stormbreaker.reforge.job";
    /// <summary>
    /// Full cooling time in seconds; ClampNativeTime stops elapsed time at this value and turns
    /// each unit of fuel into 10 seconds, so a full cycle needs 10 units.
    /// </summary>
    private const float NativeSeconds = 100f;
    /// <summary>
    /// Reflected bindings for partial-stack removal; Exchange falls back to decrementing the stack
    /// and calling Changed when the first is missing, and refuses partial costs when both are
    /// missing.
    /// </summary>
    private static readonly MethodInfo RemoveAmount = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) });
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", Type.EmptyTypes);
    /// <summary>
    /// Persisted reforge state: Phase, the Token stamped on the current part, Snapshot of the
    /// hammer's custom data, Station key of the foundry used, and Due.
    /// </summary>
    internal sealed class Record
    {
        internal string Phase, Token, Snapshot, Station;
        internal long Due;
        /// <summary>
        /// Joins five fields with '|'. Snapshot is already Base64 and Token is a hex GUID, so only
        /// Station needs encoding to keep '|' out of it; Read relies on getting exactly five fields
        /// back.
        /// </summary>
        internal string Encode()
        {
            return string.Join("|", new[] { Phase, Token, Snapshot, Enc(Station), Due.ToString(CultureInfo.InvariantCulture) });
        }
    }
    sealed class Cost { internal ItemDrop.ItemData Item; internal int Amount; }
    /// <summary>
    /// Base64 of UTF-8 text, with null treated as empty; the output never contains '|' or ':',
    /// which lets Snapshot and Decode use those as separators.
    /// </summary>
    static string Enc(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? "")); }
    static string Dec(string s) { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
    /// <summary>
    /// Returns null for no player, an unassigned player ID, no stored value or a malformed value; a
    /// malformed value is logged but left in PlayerPrefs, so Active still reports true for it.
    /// </summary>
    static Record Read(Player p)
    {
        if (p == null || p.GetPlayerID() == 0) return null;
        var raw = PlayerPrefs.GetString(Key(p), "");
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var f = raw.Split('|');
            if (f.Length != 5) throw new FormatException("stage fields");
            return new Record { Phase = f[0], Token = f[1], Snapshot = f[2], Station = Dec(f[3]), Due = long.Parse(f[4], CultureInfo.InvariantCulture) };
        }
        catch (Exception ex) { Debug.LogError("[REFORGE][RECORD] invalid record; " + ex.Message); return null; }
    }

    /// <summary>
    /// Private CookingStation and ZDO members bound by name; any that fail to bind leave Authority
    /// false, which blocks every foundry action that needs ownership.
    /// </summary>
    private static readonly MethodInfo GetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
    private readonly static MethodInfo SetFuel = AccessTools.Method(typeof(CookingStation), "SetFuel", new[] { typeof(float) });
    private static readonly MethodInfo FreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
    private static readonly MethodInfo SlotRead = AccessTools.Method(typeof(CookingStation), "GetSlot");
    private static readonly MethodInfo SlotWrite = AccessTools.Method(typeof(CookingStation), "SetSlot");
    private static readonly MethodInfo AddNative = AccessTools.Method(typeof(CookingStation), "RPC_AddItem", new[] { typeof(long), typeof(string), typeof(bool) });
    private static readonly MethodInfo Visual = AccessTools.Method(typeof(CookingStation), "UpdateVisual", new[] { typeof(bool) });
    private static readonly FieldInfo Conversions = AccessTools.Field(typeof(CookingStation), "m_conversion");
    private static readonly MethodInfo SetStationOwner = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
    /// <summary>
    /// Remembers which ZNetViews already have the authority RPC registered; a weak table lets
    /// destroyed stations drop out without being kept alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZNetView, object> authorityRoutes = new System.Runtime.CompilerServices.ConditionalWeakTable<ZNetView, object>();
    private const string AuthorityRpc = "FITFoundryAuthority42W";
    /// <summary>
    /// ZDO string holding "peer|expiryTicks", written by Lease and read by LeasePeer to reserve the
    /// station for one peer for 12 seconds.
    /// </summary>
    private const string LeaseKey = "stormbreaker.reforge.lease";
    /// <summary>
    /// Action codes sent through the authority RPC; GrantAuthority rejects values outside 1 to 3.
    /// </summary>
    private const int InsertAction = 1, CollectAction = 2, RecallAction = 3;
    /// <summary>
    /// Per-station client bookkeeping for an outstanding ownership request: Next throttles resends,
    /// Until is how long the request counts as pending, and Action and Marker identify which
    /// request it was.
    /// </summary>
    private sealed class PendingAuthority { internal float Until, Next; internal int Action; internal string Marker; }
    private readonly static System.Runtime.CompilerServices.ConditionalWeakTable<CookingStation, PendingAuthority> authorityRequests = new System.Runtime.CompilerServices.ConditionalWeakTable<CookingStation, PendingAuthority>();
    sealed class NativeSlot { internal string Name; internal float Time; internal string Status; }
    /// <summary>
    /// True whenever any record string is stored, even one Read cannot parse.
    /// </summary>
    internal static bool Active(Player p) { return p != null && !string.IsNullOrEmpty(PlayerPrefs.GetString(Key(p), "")); }
    /// <summary>
    /// Passing null deletes the record; Save is called every time so a stage change survives a
    /// crash right after the inventory change.
    /// </summary>
    static void Write(Player p, Record r)
    {
        if (r == null) PlayerPrefs.DeleteKey(Key(p)); else PlayerPrefs.SetString(Key(p), r.Encode());
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Encodes every custom-data key and value in Base64, joins the pairs as "key:value" with '|',
    /// then encodes the whole string again; Decode reverses the three levels.
    /// </summary>
    static string Snapshot(ItemDrop.ItemData i)
    {
        return Enc(string.Join("|", i.m_customData.Select(k => Enc(k.Key) + ":" + Enc(k.Value)).ToArray()));
    }
    /// <summary>
    /// Splitting on '|' and ':' is sound because Base64 text contains neither; an empty snapshot
    /// yields one empty piece, which is skipped, so an item with no custom data decodes to an empty
    /// dictionary.
    /// </summary>
    static Dictionary<string, string> Decode(string snapshot)
    {
        var d = new Dictionary<string, string>();
        foreach (var pair in Dec(snapshot).Split('|'))
        {
            if (string.IsNullOrEmpty(pair)) continue;
            var kv = pair.Split(':');
            d.Add(Dec(kv[0]), Dec(kv[1]));
        }
        return d;
    }
    internal static string Prefab(ItemDrop.ItemData i)
    {
        return i?.m_dropPrefab == null ? "" : i.m_dropPrefab.name.Replace("(Clone)", "");
    }
    static string Data(ItemDrop.ItemData i, string key)
    {
        return i?.m_customData != null && i.m_customData.TryGetValue(key, out var v) ? v : "";
    }
    static string PlayerId(Player p) { return ValheimMjolnir.Items.MjolnirItemIdentity.PlayerIdentity(p); }
    internal static bool IsPart(ItemDrop.ItemData i) { return Prefab(i) == "FIT_Stormcaller_Cast" || Prefab(i) == "FIT_Stormcaller_AxeHead"; }
    static string PartPrefab(string phase) { return phase == Head ? "FIT_Stormcaller_AxeHead" : "FIT_Stormcaller_Cast"; }
    /// <summary>
    /// A Processing record never matches, because its part is held by the foundry rather than
    /// carried; otherwise prefab, owner identity and token must all agree with the record.
    /// </summary>
    static bool Matches(ItemDrop.ItemData i, Player p, Record r)
    {
        return r != null && r.Phase != Processing && Prefab(i) == PartPrefab(r.Phase) &&
            Data(i, OwnerKey) == PlayerId(p) && Data(i, TokenKey) == r.Token;
    }
    /// <summary>
    /// Items that are not reforge parts, or parts without an owner, are always allowed. An owned
    /// part is allowed only when it matches this player's current record and no other matching copy
    /// is already in the inventory, which keeps at most one live part per character.
    /// </summary>
    internal static bool CanAcquire(ItemDrop.ItemData i, Player p)
    {
        if (!IsPart(i) || string.IsNullOrEmpty(Data(i, OwnerKey))) return true;
        return p != null && Matches(i, p, Read(p)) &&
            !p.GetInventory().GetAllItems().Any(x => !ReferenceEquals(x, i) && Matches(x, p, Read(p)));
    }
    static ItemDrop.ItemData Find(Player p, Record r)
    {
        return p.GetInventory().GetAllItems().FirstOrDefault(i => Matches(i, p, r));
    }
    /// <summary>
    /// Builds a fresh single-quality-1 part from the prefab for the record's phase and stamps it
    /// with the owner identity and the record token; returns null when the ObjectDB or prefab is
    /// unavailable.
    /// </summary>
    static ItemDrop.ItemData Part(Player p, Record r)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(PartPrefab(r.Phase));
        if (prefab == null) return null;
        var d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        d.m_dropPrefab = prefab;
        d.m_stack = 1;
        d.m_quality = 1;
        d.m_crafterID = p.GetPlayerID();
        d.m_customData = new Dictionary<string, string> { { OwnerKey, PlayerId(p) }, { TokenKey, r.Token } };
        return d;
    }
    /// <summary>
    /// Rebuilds the finished axe at quality 7 and 550 durability from the hammer's snapshotted
    /// custom data, so bindings carried on the hammer move to the axe.
    /// </summary>
    static ItemDrop.ItemData Weapon(Player p, Record r)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab("FIT_Stormcaller");
        if (prefab == null) return null;
        var w = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        w.m_dropPrefab = prefab;
        w.m_quality = 7;
        w.m_stack = 1;
        w.m_durability = 550f;
        w.m_crafterID = p.GetPlayerID();
        w.m_customData = Decode(r.Snapshot);
        // A new identity GUID and the "Stored" state are set, and two flags are removed, so the
        // result does not inherit the hammer's identity or those markers.
        w.m_customData["com.jalledex.valheimmjolnir.id"] = Guid.NewGuid().ToString("N");
        w.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
        w.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        w.m_customData.Remove("com.jalledex.valheimmjolnir.provisional");
        return w;
    }
    static void Tell(Player p, string s)
    {
        p.Message(MessageHud.MessageType.Center, s);
        Debug.Log("[REFORGE][TRIAL] " + s);
    }
    /// <summary>
    /// Limits every stage to the local, living player with an assigned ID.
    /// </summary>
    static bool Local(Player p)
    {
        return p != null && p == Player.m_localPlayer && !p.IsDead() && p.GetPlayerID() != 0;
    }
    /// <summary>
    /// Compares the current crafting station by prefab name without the "(Clone)" suffix, and
    /// accepts any level at or above the one required.
    /// </summary>
    static bool Station(Player p, string name, int level)
    {
        var s = p?.GetCurrentCraftingStation();
        return s != null && s.gameObject.name.Replace("(Clone)", "") == name && s.GetLevel() >= level;
    }
    /// <summary>
    /// Requires a hammer registry with no live thrown actor, no recall in flight and no sentry
    /// owned by this player, so no part of the weapon is in use in the world.
    /// </summary>
    static bool Idle(Player p)
    {
        var r = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        return r != null && r.LiveActor == null && !StormRecallMemory.Flying(p) && !StormSentry.IsOwner(p);
    }
    static int Count(Inventory inv, string prefab)
    {
        return inv.GetAllItems().Where(i => Prefab(i) == prefab).Sum(i => i.m_stack);
    }
    static Cost One(ItemDrop.ItemData i) { return new Cost { Item = i, Amount = 1 }; }
    /// <summary>
    /// Takes from matching stacks in inventory order until the amount is covered. Example: 15 Gold
    /// across stacks of 10 and 8 gives costs of 10 and 5. Returns null when the inventory holds too
    /// little, and only then.
    /// </summary>
    static List<Cost> Materials(Inventory inv, string prefab, int amount)
    {
        var result = new List<Cost>();
        foreach (var i in inv.GetAllItems().Where(i => Prefab(i) == prefab))
        {
            int n = Math.Min(amount, i.m_stack);
            if (n > 0) result.Add(new Cost { Item = i, Amount = n });
            amount -= n;
            if (amount == 0) break;
        }
        return amount == 0 ? result : null;
    }
    internal static bool Busy { get { return busy; } }
    /// <summary>
    /// Removes each cost and then adds output as one step: every cost is checked first, and if any
    /// removal misbehaves or the output does not fit, the removed amounts are added back from
    /// clones taken before removal.
    /// </summary>
    static bool Exchange(Player p, List<Cost> costs, ItemDrop.ItemData output)
    {
        var inv = p.GetInventory();
        if (busy || costs.Any(c => c.Item == null || !inv.GetAllItems().Contains(c.Item) || c.Amount < 1 || c.Item.m_stack < c.Amount)) return false;
        // A partial-stack cost cannot be taken when neither the reflected RemoveItem(item, amount)
        // nor Changed is bound, so the swap is refused before anything moves.
        if (costs.Any(c => c.Item.m_stack > c.Amount) && RemoveAmount == null && Changed == null) return false;
        var removed = new List<ItemDrop.ItemData>();
        busy = true;
        try
        {
            foreach (var c in costs)
            {
                int original = c.Item.m_stack;
                var copy = c.Item.Clone();
                copy.m_stack = c.Amount;
                // The hammer and the Root Staff may be equipped; unequipping first keeps an
                // equipped slot from pointing at an item that is about to leave the inventory.
                if (Prefab(c.Item) == "FIT_Mjolnir" || StormGroot.Is(c.Item))
                    p.UnequipItem(c.Item, false);
                // A full stack is removed as an item; a partial one is reduced by the reflected
                // overload, or by decrementing m_stack and raising Changed by hand.
                if (original == c.Amount)
                    inv.RemoveItem(c.Item);
                else if (RemoveAmount != null)
                    RemoveAmount.Invoke(inv, new object[] { c.Item, c.Amount });
                else
                {
                    c.Item.m_stack -= c.Amount;
                    Changed.Invoke(inv, null);
                }
                // After removal the item must either remain with exactly original minus amount, or
                // be gone because the whole stack was taken; anything else aborts and triggers the
                // rollback.
                if ((inv.GetAllItems().Contains(c.Item) && c.Item.m_stack != original - c.Amount) ||
                    (!inv.GetAllItems().Contains(c.Item) && original != c.Amount))
                    throw new InvalidOperationException("ingredient removal mismatch");
                removed.Add(copy);
            }
            // A null output means a pure consumption, as in UpgradeFinal and foundry insertion.
            if (output != null && !inv.AddItem(output)) throw new InvalidOperationException("no inventory room for output");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[REFORGE][ROLLBACK] " + ex);
            // Restores the clone copies, each holding the amount removed, rather than the original
            // objects; a failed restore is only logged.
            foreach (var copy in removed)
                if (!inv.AddItem(copy)) Debug.LogError("[REFORGE][ROLLBACK] failed to restore " + Prefab(copy));
            return false;
        }
        finally { busy = false; }
    }
    /// <summary>
    /// All gates for the first stage: no record yet, no finished weapon already held, the hammer
    /// idle, Black Forge level 4, an owned hammer, one mould and 15 Gold.
    /// </summary>
    internal static bool CanCast(Player p)
    {
        return Local(p) && !Active(p) && !StormRecallMemory.HasStormbreaker(p) && Idle(p) && Station(p, "blackforge", StormReforgeFoundation.CastForgeLevel) &&
            StormForgeConversion.Owned(p) != null && Count(p.GetInventory(), "FIT_Stormcaller_Mould") >= 1 && Count(p.GetInventory(), "Gold") >= StormReforgeFoundation.CastBloodGold;
    }
    /// <summary>
    /// Consumes the hammer, one mould and 15 Gold for a bound Cast, then records the Cast phase.
    /// The record is written only after Exchange succeeds, so a failed swap leaves the player with
    /// no reforge in progress.
    /// </summary>
    internal static void CraftCast(Player p)
    {
        if (!CanCast(p))
        {
            if (p != null) Tell(p, "Requires Black Forge level 4, an owned level 6 Mjolnir, mould and 15 Bloodgold.");
            return;
        }
        var inv = p.GetInventory();
        var axe = StormForgeConversion.Owned(p);
        var gold = Materials(inv, "Gold", StormReforgeFoundation.CastBloodGold);
        var mould = Materials(inv, "FIT_Stormcaller_Mould", 1);
        if (gold == null || mould == null) return;
        // A new token ties the Cast to this record; the hammer's custom data is kept in Snapshot
        // so CraftFinal can carry it over to the axe.
        var record = new Record { Phase = Cast, Token = Guid.NewGuid().ToString("N"), Snapshot = Snapshot(axe), Station = "" };
        var part = Part(p, record);
        if (part == null) return;
        var costs = new List<Cost> { One(axe) };
        costs.AddRange(mould);
        costs.AddRange(gold);
        if (!Exchange(p, costs, part))
        {
            Tell(p, "Cast crafting failed; check inventory and log.");
            return;
        }
        Write(p, record);
        StormRecallMemory.RetireForReforge(p, axe);
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        // Drops the registry's cached references by reflection, since the hammer they pointed at
        // has just been consumed.
        AccessTools.Method(registry.GetType(), "ClearCurrentReferences").Invoke(registry, null);
        Tell(p, "Stormcaller Cast forged and bound to this character.");
        Debug.Log("[REFORGE][STAGE] hammer -> cast owner=" + PlayerId(p) + " token=" + record.Token);
    }
    /// <summary>
    /// Requires the local, idle, non-teleporting player with no reforge in progress, a Galdr Table
    /// at level 5, and a FinalRecipe built for the current ObjectDB whose Crown Jewel requirement
    /// was resolved.
    /// </summary>
    internal static bool CanUpgradeFinal(Player p, ItemDrop.ItemData item)
    {
        if (!(Local(p) && Idle(p) && !p.IsTeleporting() && !Active(p) &&
            Station(p, "piece_magetable", StormReforgeFoundation.FinalGaldrLevel) && FinalRecipe != null && finalDb == ObjectDB.instance)) return false;
        // EnsureFinal adds the upgrade-marker requirement only when the Crown Jewel prefab exists,
        // so its absence disables upgrading.
        if (!FinalRecipe.m_resources.Any(r => r.m_amountPerLevel == FinalUpgradeMarker)) return false;
        return item != null && Prefab(item) == "FIT_Stormcaller" && item.m_quality == 7 &&
            ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(item, p) && !StormRecallMemory.Obsolete(item, p) &&
            !item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") && p.GetInventory().GetAllItems().Contains(item) &&
            Count(p.GetInventory(), "CrownJewel") >= 1;
    }
    /// <summary>
    /// Raises a bound quality 7 Stormcaller to quality 8 in place for one Crown Jewel, doubling
    /// durability up to 1100. Example: 550 becomes 1100, and 700 is also capped at 1100.
    /// </summary>
    internal static void UpgradeFinal(Player p, ItemDrop.ItemData item)
    {
        if (!CanUpgradeFinal(p, item))
        {
            if (p != null) Tell(p, "Requires Galdr Table level 5, your level 1 Stormcaller and one Crown Jewel.");
            return;
        }
        var costs = Materials(p.GetInventory(), "CrownJewel", 1);
        if (costs == null) return;
        int before = Count(p.GetInventory(), "CrownJewel");
        var identity = ValheimMjolnir.Items.MjolnirItemIdentity.GetId(item);
        if (!Exchange(p, costs, null))
        {
            Tell(p, "Stormcaller upgrade failed; check inventory and log.");
            return;
        }
        item.m_quality = 8;
        // The same item object is modified, so its identity data stays; the log compares identity
        // before and after to confirm that.
        item.m_durability = Mathf.Min(1100f, item.m_durability * 2f);
        StormRecallMemory.Save(p, item);
        Tell(p, "Stormcaller 2 forged!");
        Debug.Log("[REFORGE][UPGRADE] quality=8 jewelConsumed=" + (before - Count(p.GetInventory(), "CrownJewel")) +
            " identityPreserved=" + (ValheimMjolnir.Items.MjolnirItemIdentity.GetId(item) == identity) + " durability=" + item.m_durability);
    }
    /// <summary>
    /// Adds the final assembly recipe to the given ObjectDB, rebuilding it when the database
    /// instance changed or its recipe list lost the recipe, then teaches the recipe to a local
    /// player holding a head or the finished axe.
    /// </summary>
    internal static void EnsureFinal(ObjectDB d)
    {
        if (d == null) return;
        var recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes")?.GetValue(d) as List<Recipe>;
        if (recipes == null) return;
        // The Galdr Table reference is borrowed from the first existing recipe crafted there; if
        // that station or the axe, head or staff prefab is missing, nothing is built and
        // FinalRecipe keeps its previous value.
        if (finalDb != d || FinalRecipe == null || !recipes.Contains(FinalRecipe))
        {
            var station = recipes.Select(r => r.m_craftingStation).FirstOrDefault(x =>
                x != null && x.gameObject.name.Replace("(Clone)", "") == "piece_magetable");
            var axe = d.GetItemPrefab("FIT_Stormcaller");
            var head = d.GetItemPrefab("FIT_Stormcaller_AxeHead");
            var root = d.GetItemPrefab("FIT_Root_Staff");
            var jewel = d.GetItemPrefab("CrownJewel");
            if (station == null || axe == null || head == null || root == null) return;
            FinalRecipe = ScriptableObject.CreateInstance<Recipe>();
            FinalRecipe.name = "Recipe_Stormcaller_Reforge_Final";
            FinalRecipe.m_item = axe.GetComponent<ItemDrop>();
            FinalRecipe.m_amount = 1;
            FinalRecipe.m_enabled = true;
            FinalRecipe.m_craftingStation = station;
            FinalRecipe.m_repairStation = station;
            FinalRecipe.m_minStationLevel = StormReforgeFoundation.FinalGaldrLevel;
            // The head and staff are listed with the base marker; CraftFinal carries out the
            // assembly itself rather than through this requirement list.
            var resources = new List<Piece.Requirement> {
                new Piece.Requirement { m_resItem = head.GetComponent<ItemDrop>(), m_amount = 1, m_amountPerLevel = FinalBaseMarker },
                new Piece.Requirement { m_resItem = root.GetComponent<ItemDrop>(), m_amount = 1, m_amountPerLevel = FinalBaseMarker }};
            // The Crown Jewel costs nothing at base level and is tagged with the upgrade marker
            // that CanUpgradeFinal searches for.
            if (jewel != null)
                resources.Add(new Piece.Requirement { m_resItem = jewel.GetComponent<ItemDrop>(), m_amount = 0, m_amountPerLevel = FinalUpgradeMarker });
            else Debug.LogWarning("[REFORGE][UPGRADE] CrownJewel unresolved; upgrade disabled until database is reloaded");
            FinalRecipe.m_resources = resources.ToArray();
            recipes.Add(FinalRecipe);
            finalDb = d;
            Debug.Log("[REFORGE][RECIPE] Galdr level 5: owned axe head + Level 5 Root Staff");
        }
        var player = Player.m_localPlayer;
        if (player != null)
        {
            // The recipe is added to known recipes by the item's shared name only once the player
            // holds a head or the finished axe.
            bool award = player.GetInventory().GetAllItems().Any(i =>
                Prefab(i) == "FIT_Stormcaller_AxeHead" || Prefab(i) == "FIT_Stormcaller");
            if (award)
                (AccessTools.Field(typeof(Player), "m_knownRecipes")?.GetValue(player) as HashSet<string>)?.Add(FinalRecipe.m_item.m_itemData.m_shared.m_name);
        }
    }
    internal static bool HasOwnedHead(Player p)
    {
        if (p == null) return false;
        var r = Read(p);
        return r != null && r.Phase == Head && Find(p, r) != null;
    }
    /// <summary>
    /// Final assembly needs a Head record whose matching head is in the inventory, an owned Root
    /// Staff and a level 5 Galdr Table.
    /// </summary>
    internal static bool CanFinal(Player p)
    {
        if (!Local(p) || !Idle(p) || !Station(p, "piece_magetable", StormReforgeFoundation.FinalGaldrLevel)) return false;
        var r = Read(p);
        return r != null && r.Phase == Head && Find(p, r) != null && StormForgeConversion.Groot(p) != null;
    }
    /// <summary>
    /// Swaps the bound head and a quality 5 Root Staff for the rebuilt axe, then clears the record
    /// and registers the new axe with the hammer registry.
    /// </summary>
    internal static void CraftFinal(Player p)
    {
        if (!CanFinal(p))
        {
            if (p != null) Tell(p, "Requires Galdr Table level 5, your reforged axe head and a Level 5 Root Staff.");
            return;
        }
        var r = Read(p);
        var head = Find(p, r);
        var groot = StormForgeConversion.Groot(p);
        // CanFinal only checks that a staff exists; its quality is checked here before anything is
        // consumed.
        if (groot == null || groot.m_quality != 5) { Tell(p, "A Level 5 Root Staff is required."); return; }
        var weapon = Weapon(p, r);
        if (weapon == null) return;
        if (!Exchange(p, new List<Cost> { One(head), One(groot) }, weapon))
        {
            Tell(p, "Final assembly failed; check inventory and log.");
            return;
        }
        var resultId = ValheimMjolnir.Items.MjolnirItemIdentity.GetId(weapon);
        // The output is found again in the inventory by its new identity GUID, so the later calls
        // receive the inventory's instance.
        weapon = p.GetInventory().GetAllItems().FirstOrDefault(i => Prefab(i) == "FIT_Stormcaller" && Data(i, "com.jalledex.valheimmjolnir.id") == resultId);
        if (weapon == null)
        {
            Tell(p, "Final assembly output could not be verified; check log.");
            return;
        }
        StormRecallMemory.CompleteReforge(p, weapon);
        // The record is deleted only after the axe is confirmed in the inventory, leaving the head
        // record in place when verification fails.
        Write(p, null);
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        AccessTools.Method(registry.GetType(), "ClearCurrentReferences").Invoke(registry, null);
        registry.RegisterInventoryToken(weapon, p.GetInventory(), p, true);
        Tell(p, "Stormcaller forged!");
        Debug.Log("[REFORGE][STAGE] head -> weapon owner=" + PlayerId(p) + " grootQualityConsumed=" + groot.m_quality);
    }
    internal static bool IsFinal(InventoryGui gui) {
        return IsFinalRecipe(StormCraftSelection.RecipeOf(gui));
    }
    internal static bool IsFinalRecipe(Recipe r) {
        return FinalRecipe != null && r == FinalRecipe;
    }
    /// <summary>
    /// Rejects NaN, infinities and negatives; zero is valid and means cooling is paused.
    /// </summary>
    internal static bool ValidFuel(float fuel) { return !float.IsNaN(fuel) && !float.IsInfinity(fuel) && fuel >= 0f; }
    static string FuelText(float fuel) { return fuel.ToString("0.###", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Swaps the hover text's whole-number fuel for the exact value. Example: fuel 2.35 gives Ceil
    /// 3, so "3/" becomes "2.35/"; if the rounded form does not appear, the text is left as is.
    /// </summary>
    internal static void PreciseFuelHover(CookingStation s, ref string text)
    {
        if (!IsFoundry(s) || GetFuel == null || string.IsNullOrEmpty(text)) return;
        var fuel = (float)GetFuel.Invoke(s, null);
        if (float.IsNaN(fuel) || float.IsInfinity(fuel)) return;
        var rounded = Mathf.Ceil(fuel) + "/";
        text = text.Replace(rounded, FuelText(fuel) + "/");
    }
    internal static bool IsFoundry(CookingStation s)
    {
        return s != null && s.gameObject.name.Replace("(Clone)", "") == "piece_FrostFoundry";
    }
    /// <summary>
    /// Identifies a foundry by world UID plus its exact position, written in round-trip format so
    /// it compares equal across sessions; it is empty without a valid ZDO or world UID, and
    /// UseFoundry refuses insertion then.
    /// </summary>
    static string StationKey(CookingStation s) {
        var z = s.GetComponent<ZNetView>(); var p = s.transform.position;
        long uid = ZNet.instance == null ? 0 : ValheimMjolnir.Gameplay.ValheimWorldIdentityProvider.ReadWorldUid(ZNet.instance);
        return z != null && z.GetZDO() != null && uid != 0 ? uid + ":" + p.x.ToString("R", CultureInfo.InvariantCulture) + "," + p.y.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture) : "";
    }
    /// <summary>
    /// True only when this client owns the station's ZDO and every reflected station method bound,
    /// which is the precondition for touching slot, fuel or job data.
    /// </summary>
    static bool Authority(CookingStation s) { var z = s.GetComponent<ZNetView>(); return z != null && z.IsValid() && z.IsOwner() && GetFuel != null && SetFuel != null && FreeSlot != null && SlotRead != null && SlotWrite != null && AddNative != null && Visual != null; }
    /// <summary>
    /// Job marker "identity|token"; GrantAuthority checks its identity prefix against the
    /// requesting player.
    /// </summary>
    static string Marker(Player p, Record r) { return PlayerId(p) + "|" + r.Token; }
    /// <summary>
    /// Network peer that owns the player's ZDO, or 0 when it has no valid view.
    /// </summary>
    static long Peer(Player p) { var z = p == null ? null : p.GetComponent<ZNetView>(); return z != null && z.IsValid() ? z.GetZDO().GetOwner() : 0; }
    /// <summary>
    /// Returns the leasing peer only while the stored expiry lies in the future; an empty,
    /// malformed or expired lease gives 0, meaning free.
    /// </summary>
    static long LeasePeer(CookingStation s) {
        var parts = (StationZdo(s)?.GetString(LeaseKey, "") ?? "").Split('|');
        long peer, until;
        return parts.Length == 2 && long.TryParse(parts[0], out peer) && long.TryParse(parts[1], out until) && until > DateTime.UtcNow.Ticks ? peer : 0;
    }
    /// <summary>
    /// Reserves the station for peer until 12 seconds from now, in UTC ticks.
    /// </summary>
    static void Lease(CookingStation s, long peer) { var z = StationZdo(s); if (z != null) z.Set(LeaseKey, peer + "|" + DateTime.UtcNow.AddSeconds(12).Ticks); }
    /// <summary>
    /// Registers the authority RPC once per network view; both the station's owner, which answers
    /// requests, and a requester need it.
    /// </summary>
    internal static void RegisterAuthority(CookingStation s)
    {
        if (!IsFoundry(s)) return;
        var z = s.GetComponent<ZNetView>();
        if (z == null || !z.IsValid() || authorityRoutes.TryGetValue(z, out _)) return;
        z.Register<int,string>(AuthorityRpc, (sender, action, marker) => { GrantAuthority(s, sender, action, marker); });
        authorityRoutes.Add(z, new object());
    }
    /// <summary>
    /// Runs on the current station owner. It accepts a request only from a living player within 8
    /// m, or 160 m for recall, whose identity begins the marker, while the lease is free or already
    /// the sender's. It then leases the station and transfers ZDO ownership.
    /// </summary>
    static void GrantAuthority(CookingStation s, long sender, int action, string marker)
    {
        try
        {
            if (!Authority(s) || sender == 0 || SetStationOwner == null || action < InsertAction ||action > RecallAction || string.IsNullOrEmpty(marker)) return;
            var actor = Character.GetAllCharacters().OfType<Player>().FirstOrDefault(x =>
                Peer(x) == sender && !x.IsDead() && Vector3.Distance(x.transform.position, s.transform.position) <= (action == RecallAction ? 160f : 8f));
            if (actor == null || !marker.StartsWith(PlayerId(actor) + "|", StringComparison.Ordinal)) return;
            long owner = LeasePeer(s);
            if (owner != 0 && owner != sender) {
                Debug.Log("[REFORGE][AUTHORITY] denied: station reserved for peer=" + owner);
                return;
            }
            var job = Job(s);
            // Insertion needs no job, free slot 0 and the cast conversion; collect and recall need
            // the station's job to be exactly the sender's marker.
            if (action == InsertAction) { if (!string.IsNullOrEmpty(job) || (int)FreeSlot.Invoke(s, null) != 0 || !EnsureConversion(s)) { Debug.Log("[REFORGE][AUTHORITY] denied: occupied or missing conversion"); return; } }
            else if (job != marker) { Debug.Log("[REFORGE][AUTHORITY] denied: bound job mismatch"); return; }
            Lease(s, sender);
            // The lease is written before ownership moves, so the requester sees itself as lease
            // holder once it becomes owner.
            SetStationOwner.Invoke(StationZdo(s), new object[] { sender });
            Debug.Log("[REFORGE][AUTHORITY] granted peer=" + sender + " action=" + action + " station=" + StationKey(s));
        } catch (Exception ex) { Debug.LogWarning("[REFORGE][AUTHORITY] grant failed: " + ex); }
    }
    /// <summary>
    /// Client side of the handshake: returns true only when this client already owns the station.
    /// Otherwise it asks the owner, or claims an unowned station, and returns false so the player
    /// must interact again.
    /// </summary>
    static bool AcquireAuthority(CookingStation s, Player p, int action, string marker)
    {
        RegisterAuthority(s);
        var z = s.GetComponent<ZNetView>(); long me = Peer(p);
        if (z == null || !z.IsValid() || me == 0) { Tell(p, "Frost Foundry network state unavailable. Try again."); return false; }
        long lease = LeasePeer(s);
        var request = authorityRequests.GetValue(s, _ => new PendingAuthority());
        // A live lease held by another peer blocks every action, including by a client that
        // already owns the station.
        if (lease != 0 && lease != me) { Tell(p, "Frost Foundry is reserved for another player. Try again shortly."); return false; }
        if (Authority(s)) {
            // Ownership arrived but the lease does not yet show this peer while the same request
            // is pending, so the caller waits rather than acting on partly synced state.
            if (request.Until > Time.unscaledTime && request.Action == action && request.Marker == marker && lease != me) {
                Tell(p, "Waiting for Frost Foundry network state. Try again."); return false;
            }
            request.Until = 0; return true;
        }
        if (z.IsOwner()) { Tell(p, "Frost Foundry native methods unavailable; check log."); Debug.LogWarning("[REFORGE][AUTHORITY] station owned locally but native method binding failed"); return false; }
        long owner = z.GetZDO().GetOwner();
        // An unowned station is claimed directly; the claim shows up on a later interaction.
        if (owner == 0) { z.ClaimOwnership(); Debug.Log("[REFORGE][AUTHORITY] requested unowned station=" + StationKey(s)); Tell(p, "Frost Foundry ownership requested. Try again."); return false; }
        if (SetStationOwner == null) { Tell(p, "Frost Foundry ownership transfer unavailable; check log."); Debug.LogWarning("[REFORGE][AUTHORITY] ZDO.SetOwner(long) missing"); return false; }
        // The RPC is resent at most once a second for the same action and marker, and the request
        // counts as pending for 12 seconds.
        if (Time.unscaledTime >= request.Next || request.Action != action || request.Marker != marker) {
            request.Next = Time.unscaledTime + 1f; request.Until = Time.unscaledTime + 12f; request.Action = action; request.Marker = marker;
            z.InvokeRPC(owner, AuthorityRpc, new object[] { action, marker });
            Debug.Log("[REFORGE][AUTHORITY] requested peer=" + me + " current=" + owner + " action=" + action + " station=" + StationKey(s));
        }
        Tell(p, "Requesting Frost Foundry access. Press interact again shortly."); return false;
    }
    /// <summary>
    /// Only the owner writes to the ZDO, so a non-owner leaves the lease to expire after 12
    /// seconds.
    /// </summary>
    static void ReleaseLease(CookingStation s) { if (Authority(s)) StationZdo(s)?.Set(LeaseKey, ""); }
    static ZDO StationZdo(CookingStation s)
    {
        var z = s == null ? null : s.GetComponent<ZNetView>();
        return z != null && z.IsValid() ? z.GetZDO() : null;
    }
    /// <summary>
    /// Job marker on the station's ZDO; empty means no reforge job is bound to this foundry.
    /// </summary>
    static string Job(CookingStation s) { return StationZdo(s)?.GetString(JobKey, "") ?? ""; }
    static void Mark(CookingStation s, string value) { StationZdo(s)?.Set(JobKey, value); }
    static bool CustomName(string n) {
        return FitLegacyNames.Canonical(n) == "FIT_Stormcaller_Cast" ||
            FitLegacyNames.Canonical(n) == "FIT_Stormcaller_AxeHead";
    }
    /// <summary>
    /// Calls GetSlot for slot 0 with its out parameters, reading the name (canonicalised through
    /// FitLegacyNames), elapsed time and status from the argument array after the call.
    /// </summary>
    static NativeSlot Slot(CookingStation s)
    {
        var a = new object[] { 0, null, 0f, null, false };
        SlotRead.Invoke(s, a);
        return new NativeSlot { Name = FitLegacyNames.Canonical(a[1] as string), Time = (float)a[2], Status = a[3]?.ToString() ?? "" };
    }
    /// <summary>
    /// Makes sure the station's conversion list turns the Cast into the Axe Head. An existing Cast
    /// entry counts only if it yields that head; otherwise a new entry is built by reflection on
    /// the list's element type.
    /// </summary>
    static bool EnsureConversion(CookingStation s)
    {
        if (Conversions == null) return false;
        var items = Conversions.GetValue(s) as System.Collections.IList;
        if (items == null) return false;
        var type = Conversions.FieldType.GetGenericArguments()[0];
        var from = AccessTools.Field(type, "m_from"); var to = AccessTools.Field(type, "m_to"); var time = AccessTools.Field(type, "m_cookTime");
        if (from == null || to == null || time == null) return false;
        var original = ObjectDB.instance?.GetItemPrefab("FIT_Stormcaller_Cast")?.GetComponent<ItemDrop>();
        var result = ObjectDB.instance?.GetItemPrefab("FIT_Stormcaller_AxeHead")?.GetComponent<ItemDrop>();
        if (original == null || result == null) return false;
        foreach (var item in items) {
            var existing = from.GetValue(item) as ItemDrop;
            if (existing != null && existing.gameObject.name == "FIT_Stormcaller_Cast") return ReferenceEquals(to.GetValue(item), result);
        }
        var conversion = Activator.CreateInstance(type, true);
        from.SetValue(conversion, original); to.SetValue(conversion, result);
        // Cook time sits just below the 100-second cap that ClampNativeTime enforces, so the
        // capped elapsed time can still reach it.
        time.SetValue(conversion, NativeSeconds - .001f);
        items.Add(conversion);
        Debug.Log("[REFORGE][NATIVE] conversion registered on " + s.name + " duration=100s fuelRate=10s/unit");
        return true;
    }
    /// <summary>
    /// Owner only: empties slot 0 when it holds a Cast or Axe Head, clears the job marker and turns
    /// the cooking visual off.
    /// </summary>
    static void ClearNative(CookingStation s)
    {
        if (!Authority(s)) return;
        if (CustomName(Slot(s).Name))
        {
            // The status enum is resolved from SetSlot's own parameter type, since that enum is
            // not referenced directly.
            var status = Enum.Parse(SlotWrite.GetParameters()[3].ParameterType, "NotDone");
            SlotWrite.Invoke(s, new[] { (object)0, "", 0f, status, false, 0L });
        }
        Mark(s, "");
        Visual.Invoke(s, new[] { (object)false });
    }
    /// <summary>
    /// Returns true for normal stations or foundries without a job. For a job owned by the local
    /// player, any record that no longer matches it (wrong phase, a Due value, another station or
    /// another token) clears the station. It returns false when the conversion cannot be ensured or
    /// an exception occurs.
    /// </summary>
    internal static bool NativeUpdate(CookingStation s)
    {
        if (!IsFoundry(s)) return true;
        RegisterAuthority(s);
        if (string.IsNullOrEmpty(Job(s))) return true;
        try
        {
            if (!EnsureConversion(s)) return false;
            var p = Player.m_localPlayer;
            var key = Job(s);
            if (p != null && Authority(s) && key.StartsWith(PlayerId(p) + "|", StringComparison.Ordinal))
            {
                var r = Read(p);
                if (r == null || r.Phase != Processing || r.Due != 0 || r.Station != StationKey(s) ||
                    Marker(p, r) != key) { ClearNative(s); Debug.Log("[REFORGE][NATIVE] cleared obsolete station job"); }
            }
            return true;
        }
        catch (Exception ex) { Debug.LogWarning("[REFORGE][NATIVE UPDATE] " + ex); return false; }
    }
    /// <summary>
    /// Limits how much time a cooling Cast may gain in one step to the remaining cooling and to
    /// what the fuel covers at 10 seconds per unit. Example: elapsed 95 with fuel 2 gives a cap of
    /// min(5, 20) = 5; elapsed 40 with fuel 0.3 gives 3; zero fuel gives 0.
    /// </summary>
    internal static void ClampNativeTime(CookingStation s, ref float delta)
    {
        if (!IsFoundry(s) || string.IsNullOrEmpty(Job(s)) || !Authority(s)) return;
        var slot = Slot(s);
        if (slot.Name != "FIT_Stormcaller_Cast" || slot.Status != "NotDone") return;
        float fuel = (float)GetFuel.Invoke(s, null);
        delta = Mathf.Clamp(delta, 0f, Mathf.Max(0f, Mathf.Min(NativeSeconds - slot.Time, fuel * 10f)));
    }
    /// <summary>
    /// Raised only around the reflected RPC_AddItem call in UseFoundry, so AllowNativeAdd admits
    /// the Cast from that call alone.
    /// </summary>
    static bool addingNative;
    /// <summary>
    /// On a foundry, ordinary items are allowed only while no job is bound, and the Cast or Axe
    /// Head only during UseFoundry's own insertion.
    /// </summary>
    internal static bool AllowNativeAdd(CookingStation s, string name)
    {
        return !IsFoundry(s) || ((!CustomName(name) && string.IsNullOrEmpty(Job(s))) || addingNative && name == "FIT_Stormcaller_Cast");
    }
    /// <summary>
    /// A foundry holding a bound job refuses removal from its slot; Recall and collection clear the
    /// job first.
    /// </summary>
    internal static bool AllowNativeRemoval(CookingStation s) { return !IsFoundry(s) || string.IsNullOrEmpty(Job(s)); }
    /// <summary>
    /// A foundry never spawns a Cast or Axe Head as a dropped item, so the head can only leave
    /// through collection.
    /// </summary>
    internal static bool AllowNativeSpawn(CookingStation s, string name) { return !IsFoundry(s) || !CustomName(name); }
    /// <summary>
    /// Clears the slot and marker when a foundry holding a job is destroyed and this client owns
    /// it.
    /// </summary>
    internal static void NativeDestroyed(CookingStation s)
    {
        if (IsFoundry(s) && !string.IsNullOrEmpty(Job(s)) && Authority(s)) ClearNative(s);
    }
    /// <summary>
    /// Handles a local player's foundry interaction: collecting a finished head, showing cooling
    /// progress, or inserting the bound Cast. It returns true for cases it does not handle; when it
    /// handles one it returns false and reports success through result.
    /// </summary>
    internal static bool UseFoundry(CookingStation s, Humanoid user, ItemDrop.ItemData item, bool explicitItem, ref bool result)
    {
        if (!IsFoundry(s) || !(user is Player p && Local(p))) return true;
        var r = Read(p);
        string station = StationKey(s), job = Job(s);
        // Fuel offered explicitly is left to the station's own handling, so refuelling works
        // during cooling.
        if (explicitItem && Prefab(item) == "FrozenFuel") return true;
        // Collection path: this player's record says its Cast is cooling in this very foundry.
        if (r != null && r.Phase == Processing && r.Station == station)
        {
            result = false;
            // A nonzero Due marks a record that this foundry flow cannot resume, so only recall is
            // offered.
            if (r.Due != 0) { Tell(p, "Previous trial Cast: use Recall Lost Weapon, refill fuel, then place it again."); return false; }
            if (job != Marker(p, r)) { Tell(p, "Foundry job unavailable. Use Recall Lost Weapon to recover your Cast."); return false; }
            if (explicitItem) { Tell(p, "Stormcaller Cast is processing."); return false; }
            // The job is checked again after ownership arrives, because it may have changed while
            // the request was in flight.
            if (!AcquireAuthority(s, p, CollectAction, Marker(p, r))) return false;
            if (Job(s) != Marker(p, r)) { Tell(p, "Foundry job changed. Try again or recall."); return false; }
            var native = Slot(s);
            // Until the slot shows a finished Axe Head, only progress is reported, using remaining
            // = 100 minus elapsed, rounded up. Example: elapsed 61.2 reports 39s.
            if (native.Name != "FIT_Stormcaller_AxeHead" || native.Status != "Done")
            {
                float remaining = Mathf.Max(0f, NativeSeconds - native.Time); float fuel = (float)GetFuel.Invoke(s, null);
                Tell(p, (fuel <= 0 ? "Cooling paused — add Liquid Frost. " : "Stormcaller Cast cooling: ") +
                    Mathf.CeilToInt(remaining) + "s remaining.");
                Debug.Log("[REFORGE][FUEL] status=" + (fuel <= 0 ? "paused" : "cooling") + " fuel=" + fuel +
                    " elapsed=" + native.Time + " remaining=" + remaining); return false;
            }
            // The head gets a new token; the snapshot passes through unchanged for the final
            // assembly.
            var head = new Record { Phase = Head, Token = Guid.NewGuid().ToString("N"), Snapshot = r.Snapshot, Station = "" };
            var part = Part(p, head); if (part == null) return false;
            // If the inventory is full nothing else changes, so the head stays in the slot and
            // collection can be retried.
            busy = true; try { if (!p.GetInventory().AddItem(part)) { Tell(p, "Inventory full."); return false; } }
            finally { busy = false; }
            Write(p, head); ClearNative(s); ReleaseLease(s); Tell(p, "Stormcaller Axe Head recovered from Frost Foundry.");
            Debug.Log("[REFORGE][STAGE] native processing -> head owner=" + PlayerId(p) + " fuelRemaining=" + GetFuel.Invoke(s, null));
            result = true; return false;
        }
        // Any other bound job, including another player's, blocks this foundry for everything
        // except fuel.
        if (!string.IsNullOrEmpty(job)) { Tell(p, "This Foundry has a bound reforge job."); result = false; return false; }
        // Without an explicit item, the player's own matching Cast is used if the record is in the
        // Cast phase; otherwise the interaction is not handled here.
        if (!explicitItem)
        {
            if (r == null || r.Phase != Cast) return true;
            item = Find(p, r);
            if (item == null) return true;
        }
        if (Prefab(item) != "FIT_Stormcaller_Cast") return true;
        result = false;
        if (r == null || r.Phase != Cast || !Matches(item, p, r) || !p.GetInventory().GetAllItems().Contains(item))
        { Tell(p, "Requires your own reforged Stormcaller Cast."); return false; }
        if (string.IsNullOrEmpty(station)) { Tell(p, "Frost Foundry station identity unavailable."); return false; }
        if (!AcquireAuthority(s, p, InsertAction, Marker(p, r))) return false;
        // Occupancy and conversion are checked again after ownership is acquired, since the
        // station's state may have changed meanwhile.
        if (!string.IsNullOrEmpty(Job(s)) || (int)FreeSlot.Invoke(s, null) != 0) { Tell(p, "Frost Foundry is occupied."); return false; }
        if (!EnsureConversion(s)) { Tell(p, "Frost Foundry conversion unavailable; check log."); return false; }
        float fuelBefore = (float)GetFuel.Invoke(s, null);
        if (!ValidFuel(fuelBefore)) { Tell(p, "Frost Foundry fuel state invalid; check log."); Debug.LogWarning("[REFORGE][FUEL] invalid stored fuel=" + fuelBefore); return false; }
        Debug.Log("[REFORGE][FUEL] insertion fuel=" + fuelBefore.ToString("R", CultureInfo.InvariantCulture) + " minimum=0 totalForFullCycle=10");
        // Keeps the Cast's token, so Marker(p, next) equals the marker placed on the station.
        var next = new Record { Phase = Processing, Token = r.Token, Snapshot = r.Snapshot, Station = station, Due = 0 };
        try
        {
            // The job is marked before the native add, and addingNative is reset in finally so the
            // bypass cannot outlive this call.
            Mark(s, Marker(p, next)); addingNative = true; try { AddNative.Invoke(s, new object[] { StationZdo(s).GetOwner(), "FIT_Stormcaller_Cast", false }); } finally { addingNative = false; }
            var inserted = Slot(s);
            // The slot is checked after the native add; if it did not take the Cast, the job is
            // cleared and the Cast stays in the inventory.
            if (inserted.Name != "FIT_Stormcaller_Cast" || inserted.Status != "NotDone") { ClearNative(s); Tell(p, "Native Foundry rejected the Cast."); return false; }
            // The Cast is removed only after the station holds it; if removal fails the station is
            // cleared again, so the Cast is never in both places or neither.
            if (!Exchange(p, new List<Cost> { One(item) }, null)) { ClearNative(s); Tell(p, "Could not place the Cast."); return false; }
            Write(p, next);
            Visual.Invoke(s, new[] { (object)(fuelBefore > 0) });
            ReleaseLease(s);
        } catch (Exception ex) { addingNative = false; Debug.LogWarning("[REFORGE][NATIVE INSERT] " + ex); Tell(p, "Foundry insertion failed; check log or recall."); return false; }
        Tell(p, fuelBefore > 0 ? "Stormcaller Cast cooling in Frost Foundry." : "Stormcaller Cast placed. Add Liquid Frost to start cooling.");
        Debug.Log("[REFORGE][STAGE] cast -> native processing fuelBefore=" + fuelBefore + " slot=" + Slot(s).Name);
        result = true; return false;
    }
    /// <summary>
    /// Recreates the current stage's part with a rotated token, which makes every older copy stop
    /// matching. Returns false only when no reforge is active; every other outcome counts as
    /// handled.
    /// </summary>
    internal static bool Recall(Player p)
    {
        if (!Active(p)) return false;
        var r = Read(p);
        if (r == null) { Tell(p, "Reforge recovery record could not be read."); return true; }
        if (Find(p, r) != null) { Tell(p, "Reforge component already in inventory."); return true; }
        CookingStation owner = null;
        if (r.Phase == Processing && r.Due == 0)
        {
            // A cooling Cast is looked up among loaded foundries by station key and job marker;
            // when found, ownership must be acquired, within 160 m, before its slot is cleared.
            owner = UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.InstanceID).FirstOrDefault(x => IsFoundry(x) && StationKey(x) == r.Station && Job(x) == Marker(p, r));
            if (owner != null && (!AcquireAuthority(owner, p, RecallAction, Marker(p, r)) || Job(owner) != Marker(p, r))) return true;
        }
        // A cooling Cast is recalled as a Cast, so any cooling progress and fuel already used are
        // lost.
        var phase = r.Phase == Processing ? Cast : r.Phase;
        var recalled = new Record { Phase = phase, Token = Guid.NewGuid().ToString("N"), Snapshot = r.Snapshot, Station = "" };
        var part = Part(p, recalled);
        if (part == null) return true;
        // Stale copies with the old token are gathered from world drops and from container
        // inventories read by reflection.
        var matches = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID).Where(d => d != null && Matches(d.m_itemData, p, r)).ToList();
        var stored = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.InstanceID)
            .Select(c => new { Container = c, Inventory = AccessTools.Field(typeof(Container), "m_inventory")?.GetValue(c) as Inventory })
            .Where(x => x.Inventory != null)
            .SelectMany(x => x.Inventory.GetAllItems().Where(a => Matches(a, p, r)).Select(a => new { x.Container, x.Inventory, Item = a }))
            .ToList();
        // More than one stale copy leaves it unclear which to remove, so recall refuses.
        if (matches.Count + stored.Count > 1) { Tell(p, "Multiple matching components found; recall refused."); return true; }
        var d = matches.FirstOrDefault();
        var owned = stored.FirstOrDefault();
        var z = d != null ? d.GetComponent<ZNetView>() : owned == null ? null : owned.Container.GetComponent<ZNetView>();
        // A stale copy is removed only where this client owns the drop or container, and this is
        // checked before anything changes.
        if ((d != null || owned != null) && (z == null || !z.IsValid() || !z.IsOwner())) { Tell(p, "Component not locally authoritative."); return true; }
        // The new part is added first; if it does not fit, the record, station and stale copies
        // are left untouched.
        busy = true; try { if (!p.GetInventory().AddItem(part)) { Tell(p, "Inventory full."); return true; } }
        finally { busy = false; }
        // Writing the rotated token is what makes the old copies stop matching, even if they are
        // never found or destroyed.
        Write(p, recalled);
        if (owner != null) { ClearNative(owner); ReleaseLease(owner); }
        if (d != null) ZNetScene.instance.Destroy(d.gameObject);
        if (owned != null) owned.Inventory.RemoveItem(owned.Item);
        Tell(p, r.Phase == Processing ? "Foundry processing canceled; Cast recalled. Used Liquid Frost was not refunded." : "Reforge component recalled.");
        Debug.Log("[REFORGE][RECALL] phase=" + phase + " rotated token; stale copies rejected");
        return true;
    }
}
