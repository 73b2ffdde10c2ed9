/*
 * Keeps a per-character record of the bound hammer in PlayerPrefs and can rebuild a fresh copy
 * from it when the weapon is lost. The record holds quality, durability, variant and
 * base64-encoded custom data, joined by '|'. Each rebuilt copy gets a new id, and the previous id
 * is appended to a retired list. The periodic Tick then removes any carried copy whose id is on
 * that list. Restore hands the new item to Fly, whose flight object Tick moves toward the hand
 * each frame and equips on arrival, while StormSentryVisual hides hammer renderers during guard or
 * flight and the Player.Update postfix drives all of this for the local player only.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimMjolnir.Items;

internal static class StormRecallMemory
{
    private static string last;
    /// <summary>
    /// Earliest Time.time for the next inventory scan in Tick, which limits the scan to about four
    /// times a second.
    /// </summary>
    private static float next;
    /// <summary>
    /// Non-null while a recall flight is in progress; Flying pairs it with target.
    /// </summary>
    private static GameObject visual;
    private static Player target;
    private static Vector3 start;
    private static float began;
    /// <summary>
    /// Fly recomputes this for every flight from the distance, clamped to 0.25–2.5 seconds.
    /// </summary>
    private static float flightDuration = 2.5f;
    /// <summary>
    /// Item to equip when the flight ends; Tick clears it whether or not the catch succeeds.
    /// </summary>
    private static ItemDrop.ItemData pendingCatch;
    /// <summary>
    /// Every PlayerPrefs entry is keyed by player id, so records of different characters stay
    /// apart; the .stormbreaker and .retired entries hang off the same key.
    /// </summary>
    private static string Key(Player p) => "Stormbreaker.Recovery." + p.GetPlayerID();
    /// <summary>
    /// Pipe-separated ids that are only ever appended, each with a leading '|', so splitting gives
    /// an empty first entry.
    /// </summary>
    private static string Retired(Player p) => Key(p) + ".retired";
    /// <summary>
    /// An item is obsolete when the character owns or is reforging a Stormcaller and this item
    /// isn't one, or when its id is on the retired list; a null item, player or custom data gives
    /// false.
    /// </summary>
    internal static bool Obsolete(ItemDrop.ItemData i, Player p)
    {
        if (i == null || p == null || i.m_customData == null) return false;
        if (((HasStormbreaker(p) || StormReforgeTrial.Active(p)) && !IsStormbreaker(i)) || (i.m_customData.TryGetValue("com.jalledex.valheimmjolnir.id", out var id) && PlayerPrefs.GetString(Retired(p), "").Split('|').Contains(id))) return true;
        return false;
    }
    /// <summary>
    /// Returns a status string for the player. Every refusal returns before any state changes, and
    /// an exception from the reflective calls is logged and reported as a failure.
    /// </summary>
    internal static string ClearStaleOwnership(Player p)
    {
        if (p == null || p.IsDead() || p.GetPlayerID() == 0L) return "No active character.";
        if (StormReforgeTrial.Active(p)) return "Reforge in progress. Use Recall Lost Weapon.";
        if (StormSentry.IsOwner(p) || Flying(p)) return "Finish Thunder Guard or recall before clearing ownership.";
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        if (registry == null) return "Weapon registry unavailable.";
        try
        {
            // A live flying weapon owned by this character is first pulled back to the hand; if it
            // is still live afterward, the reset stops.
            if (registry.LiveActor != null)
            {
                if (registry.LiveActor.Owner != p) return "Cannot reset another player's active weapon.";
                ValheimMjolnir.Gameplay.MjolnirAbilityController.Current?.ForceRecoverToHand();
                if (registry.LiveActor != null) return "Weapon still active. Recall it before resetting.";
            }
            var inventory = p.GetInventory();
            var owned = inventory.GetAllItems().Where(i => MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i, p)).ToList();
            // With more than one bound copy it refuses rather than choosing which copy to keep.
            if (owned.Count > 1) return "Multiple owned weapons found; reset refused.";
            // activeOwner is read by reflection; a missing field gives null and skips this check.
            var registryOwner = HarmonyLib.AccessTools.Field(registry.GetType(), "activeOwner")?.GetValue(registry) as Player;
            if (registryOwner != null && registryOwner != p) return "Cannot reset another player's registry.";
            if (owned.Count == 0 && string.IsNullOrEmpty(PlayerPrefs.GetString(Key(p), ""))) return "No saved weapon record to recover.";
            // References are cleared before re-registering. With zero bound copies only the saved
            // record remains, which Restore can rebuild.
            HarmonyLib.AccessTools.Method(registry.GetType(), "ClearCurrentReferences").Invoke(registry, null);
            // The single carried copy is un-quarantined and dropped from the registry's retiredIds
            // set if that field exists as a HashSet. It is then re-registered and saved as the
            // record.
            if (owned.Count == 1)
            {
                var item = owned[0];
                item.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
                if (HarmonyLib.AccessTools.Field(registry.GetType(), "retiredIds")?.GetValue(registry) is HashSet<string> retired) retired.Remove(MjolnirItemIdentity.GetId(item));
                registry.RegisterInventoryToken(item, inventory, p, true);
                Save(p, item);
                UnityEngine.Debug.Log("Stormcaller ownership recovery: inventory weapon re-registered");
                return "Weapon registry repaired. Existing weapon retained.";
            }
            UnityEngine.Debug.Log("Stormcaller ownership recovery: live claim cleared; saved weapon retained");
            return "Weapon registry cleared. Use Recall Lost Weapon.";
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Stormcaller ownership recovery: " + e); return "Ownership reset failed: " + e.Message; }
    }
    /// <summary>
    /// Stormcaller is recognized only by the drop prefab name, so an item without a drop prefab
    /// never counts.
    /// </summary>
    internal static bool IsStormbreaker(ItemDrop.ItemData i) => i != null && i.m_dropPrefab != null && i.m_dropPrefab.name == "FIT_Stormcaller";
    /// <summary>
    /// True if the flag is set, if the saved record's first field (quality) is exactly 7 or 8, or
    /// if the inventory holds a Stormcaller crafted by this character.
    /// </summary>
    internal static bool HasStormbreaker(Player p) => p != null && (PlayerPrefs.GetInt(Key(p) + ".stormbreaker", 0) == 1 || PlayerPrefs.GetString(Key(p), "").StartsWith("7|") || PlayerPrefs.GetString(Key(p), "").StartsWith("8|") || p.GetInventory().GetAllItems().Any(i => IsStormbreaker(i) && i.m_crafterID == p.GetPlayerID()));
    /// <summary>
    /// Once the old id is on the retired list, the next Tick removes that copy and Save refuses to
    /// record it.
    /// </summary>
    internal static void RetireForReforge(Player p, ItemDrop.ItemData old)
    {
        PlayerPrefs.SetString(Retired(p), PlayerPrefs.GetString(Retired(p), "") + "|" + MjolnirItemIdentity.GetId(old));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// The flag is set before Save, so inside Save, Obsolete already treats the character as owning
    /// a Stormcaller, and a non-Stormcaller item passed here is not saved.
    /// </summary>
    internal static void CompleteReforge(Player p, ItemDrop.ItemData item)
    {
        PlayerPrefs.SetInt(Key(p) + ".stormbreaker", 1);
        Save(p, item);
        PlayerPrefs.Save();
    }
    internal static void Promote(Player p, ItemDrop.ItemData old, ItemDrop.ItemData item)
    {
        PlayerPrefs.SetInt(Key(p) + ".stormbreaker", 1);
        PlayerPrefs.SetString(Retired(p), PlayerPrefs.GetString(Retired(p), "") + "|" + MjolnirItemIdentity.GetId(old));
        Save(p, item); PlayerPrefs.Save();
    }
    internal static bool Flying(Player p) => visual != null && target == p;
    /// <summary>
    /// Used for network sync: the flight transform while flying, and the pending item's quality, or
    /// 0 when no catch is pending.
    /// </summary>
    internal static Transform NetworkRoot => visual != null ? visual.transform : null;
    internal static int NetworkQuality => pendingCatch != null ? pendingCatch.m_quality : 0;
    /// <summary>
    /// Example: quality 3, durability 87.5, variant 0 and one custom entry become "3|87.5|0|"
    /// followed by the base64 key and value. Base64 keeps a '|' inside custom data from breaking
    /// the split in Restore.
    /// </summary>
    internal static void Save(Player p, ItemDrop.ItemData i)
    {
        if (Obsolete(i, p)) return;
        if (IsStormbreaker(i)) PlayerPrefs.SetInt(Key(p) + ".stormbreaker", 1);
        // The round-trip "R" format with invariant culture lets Restore parse back the exact float
        // whatever the locale.
        var parts = new List<string> { i.m_quality.ToString(), i.m_durability.ToString("R", CultureInfo.InvariantCulture), i.m_variant.ToString() };
        foreach (var kv in i.m_customData)
        {
            parts.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(kv.Key)));
            parts.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(kv.Value)));
        }
        var value = string.Join("|", parts);
        // Rewrites and flushes only when the record changed, since Tick calls this every quarter
        // second.
        if (PlayerPrefs.GetString(Key(p), "") != value)
        {
            PlayerPrefs.SetString(Key(p), value);
            PlayerPrefs.Save();
        }
    }
    /// <summary>
    /// Runs every frame: it first advances or finishes the flight, then at most every 0.25 s saves
    /// the carried copy and purges retired duplicates.
    /// </summary>
    internal static void Tick(Player p)
    {
        if (visual != null)
        {
            // The flight ends when its time is up, the player dies or a different player ticks.
            // The catch equips only if the same living player still holds the item.
            if (target != p || p.IsDead() || Time.time - began >= flightDuration)
            {
                StormReturnCamera.Hide(visual);
                UnityEngine.Object.Destroy(visual);
                visual = null;
                var caught = pendingCatch;
                pendingCatch = null;
                if (target == p && !p.IsDead() && caught != null && p.GetInventory().GetAllItems().Contains(caught))
                { p.EquipItem(caught, true); ValheimMjolnir.Presentation.MjolnirAnimationDriver.GetOrCreate(p).BeginCatch(); }
            }
            else
            {
                // Squaring t eases in: halfway through the duration the hammer has covered a
                // quarter of the distance. The hand position is read every frame, so the hammer
                // follows a moving player.
                var t = Mathf.Clamp01((Time.time - began) / flightDuration);
                visual.transform.position = Vector3.Lerp(start, ValheimMjolnir.Presentation.MjolnirAnimationDriver.GetOrCreate(p).HandPosition, t * t);
                visual.transform.Rotate(540f * Time.deltaTime, 360f * Time.deltaTime, 0f);
                StormReturnCamera.Track(visual, true);
            }
        }
        if (Time.time < next) return; next = Time.time + .25f;
        var inventory = p.GetInventory();
        // Quarantined and retired copies are skipped, so only an active bound copy becomes the
        // saved record.
        var retiredIds = PlayerPrefs.GetString(Retired(p), "").Split('|');
        var inventoryCopy = inventory.GetAllItems().FirstOrDefault(i => MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i, p) && !i.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") && !(!string.IsNullOrEmpty(MjolnirItemIdentity.GetId(i)) && retiredIds.Contains(MjolnirItemIdentity.GetId(i))));
        if (inventoryCopy != null)
        {
            Save(p, inventoryCopy);
            // Removes other copies owned by this player whose non-empty id is on the retired list;
            // ToList keeps the enumeration off the inventory being modified.
            foreach (var obsolete in inventory.GetAllItems().Where(x => x != inventoryCopy && MjolnirItemIdentity.IsMjolnir(x) && MjolnirItemIdentity.GetHammerOwner(x) == MjolnirItemIdentity.PlayerIdentity(p) && !string.IsNullOrEmpty(MjolnirItemIdentity.GetId(x)) && retiredIds.Contains(MjolnirItemIdentity.GetId(x))).ToList())
            {
                p.UnequipItem(obsolete, false); inventory.RemoveItem(obsolete);
                UnityEngine.Debug.Log("[Stormcaller][RECALL] removed obsolete inventory copy id=" + MjolnirItemIdentity.GetId(obsolete));
            }
        }
    }
    /// <summary>
    /// The source label is only logged. After the checks, the saved record is overwritten from the
    /// given item and Restore builds a new copy with a fresh id; this method doesn't modify the
    /// given item itself.
    /// </summary>
    internal static void RecoverNonlocal(Player p, ItemDrop.ItemData item, string source)
    {
        if (p == null || p.IsDead() || item == null || !MjolnirItemIdentity.IsMjolnir(item) || !MjolnirItemIdentity.IsBoundTo(item, p) || Obsolete(item, p)) return;
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        if (registry == null || registry.LiveActor != null) { p.Message(MessageHud.MessageType.Center, "Active flying weapon or registry unavailable"); return; }
        // A second bound copy is never created while one is already carried.
        if (p.GetInventory().GetAllItems().Any(i => MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i, p))) { p.Message(MessageHud.MessageType.Center, "Weapon already in inventory"); return; }
        string sourceId = MjolnirItemIdentity.GetId(item);
        UnityEngine.Debug.Log("[Stormcaller][RECALL] nonlocal source=" + source + " verified owned id=" + sourceId + " quality=" + item.m_quality + " durability=" + item.m_durability + "; restoring with new ID, source untouched");
        Save(p, item); Restore(p);
    }
    internal static void Restore(Player p)
    {
        // When the reforge trial handles the recall, nothing else runs.
        if (StormReforgeTrial.Recall(p)) return;
        var value = PlayerPrefs.GetString(Key(p), "");
        if (string.IsNullOrEmpty(value)) { p.Message(MessageHud.MessageType.Center, "No saved weapon record"); return; }
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        if (registry == null || registry.LiveActor != null) return;
        // A record whose quality field is 7 or 8 rebuilds as the Stormcaller prefab, anything else
        // as Mjolnir.
        var prefab = ObjectDB.instance.GetItemPrefab(value.StartsWith("7|") || value.StartsWith("8|") ? "FIT_Stormcaller" : "FIT_Mjolnir");
        if (prefab == null) return;
        var parts = value.Split('|');
        // Starts from a clone of the prefab's item data and overwrites fields from the record; a
        // malformed number makes Parse throw.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = int.Parse(parts[0]);
        item.m_durability = float.Parse(parts[1], CultureInfo.InvariantCulture);
        item.m_variant = int.Parse(parts[2]);
        item.m_crafterID = p.GetPlayerID();
        item.m_customData = new Dictionary<string, string>();
        // Custom data is read in key/value pairs after the three fixed fields; a trailing unpaired
        // entry is ignored by the i + 1 bound.
        for (int i = 3; i + 1 < parts.Length; i += 2)
            item.m_customData[System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[i]))] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[i + 1]));
        // The old id is captured before the new GUID replaces it, so the previous copy can be
        // retired and later removed by Tick.
        string oldId = MjolnirItemIdentity.GetId(item);
        item.m_customData["com.jalledex.valheimmjolnir.id"] = Guid.NewGuid().ToString("N");
        item.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        item.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
        HarmonyLib.AccessTools.Method(registry.GetType(), "ClearCurrentReferences").Invoke(registry, null);
        // On a full inventory it returns before retiring the old id or saving, so the record still
        // holds the old id.
        if (!p.GetInventory().AddItem(item)) { p.Message(MessageHud.MessageType.Center, "Inventory full"); return; }
        PlayerPrefs.SetString(Retired(p), PlayerPrefs.GetString(Retired(p), "") + "|" + oldId);
        Save(p, item);
        PlayerPrefs.Save();
        registry.RegisterInventoryToken(item, p.GetInventory(), p, true);
        UnityEngine.Debug.Log("[Stormcaller][RECALL] restored id=" + MjolnirItemIdentity.GetId(item) + " retired=" + oldId + " quality=" + item.m_quality + " durability=" + item.m_durability);
        Fly(p, item);
        p.Message(MessageHud.MessageType.Center, "Weapon restored");
    }
    /// <summary>
    /// An origin within 150 m is the start point; otherwise the hammer starts 150 m ahead and 12 m
    /// up, with a rumble. Duration is distance / 60: a 30 m flight takes 0.5 s, and the far start
    /// (about 150.5 m) clamps to 2.5 s.
    /// </summary>
    internal static void Fly(Player p, ItemDrop.ItemData i, Vector3? origin = null)
    {
        try
        {
            // Starting a new flight discards the previous flight object, and its pending item is
            // replaced without being equipped.
            if (visual != null) UnityEngine.Object.Destroy(visual);
            // The item leaves the hand for the flight; Tick re-equips it on arrival.
            visual = new GameObject("StormRecallFlight"); target = p; pendingCatch = i; p.UnequipItem(i, true); began = Time.time;
            start = origin.HasValue && Vector3.Distance(origin.Value, p.transform.position) <= 150f ? origin.Value : p.transform.position + p.transform.forward * 150f + Vector3.up * 12f;
            flightDuration = Mathf.Clamp(Vector3.Distance(start, p.transform.position) / 60f, .25f, 2.5f);
            visual.transform.position = start; if (!origin.HasValue || Vector3.Distance(origin.Value, p.transform.position) > 150f) StormThunderLegacy.RecallRumble(p.transform.position);
            // Failures in the reach animation are logged on their own, so the flight still gets
            // its model and trail.
            try { ValheimMjolnir.Presentation.MjolnirAnimationDriver.GetOrCreate(p).BeginRecall(visual.transform); } catch (Exception reach) { UnityEngine.Debug.LogWarning("Recall reach: " + reach.Message); }
            ValheimMjolnir.Presentation.MjolnirHammerVisual.Attach(i.m_dropPrefab, visual.transform);
            StormRunes.Apply(visual.transform, i);
            var trail = visual.AddComponent<TrailRenderer>(); trail.time = .35f; trail.startWidth = .18f; trail.endWidth = 0;
            var shader = Shader.Find("Sprites/Default"); if (shader != null) trail.material = new Material(shader);
            trail.startColor = new Color(.4f, .8f, 1, 1); trail.endColor = new Color(.1f, .4f, 1, 0);
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Storm recall visual: " + e); }
    }
}

internal static class StormSentryVisual
{
    /// <summary>
    /// Only renderers recorded here are re-enabled by Restore, so renderers hidden elsewhere stay
    /// hidden.
    /// </summary>
    private static readonly HashSet<Renderer> hidden = new HashSet<Renderer>();
    internal static void Restore() { foreach (var r in hidden) if (r != null) r.enabled = true; hidden.Clear(); }
    internal static void Tick(Player p)
    {
        // Outside guard and flight it restores every frame, which does nothing once the set is
        // empty.
        if (!StormSentry.IsOwner(p) && !StormRecallMemory.Flying(p)) { Restore(); return; }
        foreach (var f in p.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            bool hammer = f.sharedMesh.name == "Jalledex_Mjolnir_Mesh";
            // A mesh also counts as hammer when it sits under either named parent below the
            // player.
            for (var parent = f.transform; parent != null && parent != p.transform; parent = parent.parent) if (parent.name == "StormVisual78D" || parent.name == "StormBack78E") hammer = true;
            if (!hammer) continue;
            // Only enabled renderers are recorded, so one that was already off stays off after
            // Restore.
            foreach (var r in f.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { hidden.Add(r); r.enabled = false; }
        }
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class StormLocalVisualPatch
{
    private static float next;
    private static void Postfix(Player __instance)
    {
        // Recall, placement, visuals and saving run only for the local player.
        if (__instance != Player.m_localPlayer) return;
        StormRecallMemory.Tick(__instance);
        StormBackPlacement.Tick(__instance);
        StormSentryVisual.Tick(__instance);
        StormHolster.Tick(__instance);
        StormWeaponMode.Align(__instance);
        StormBluntSlamPose.Tick(__instance);
        // The ticks above run every frame; rune and crown sync are throttled to four times a
        // second.
        if (Time.time < next) return;
        next = Time.time + .25f;
        var item = __instance.GetInventory().GetAllItems().FirstOrDefault(i => MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i, __instance));
        if (item != null) StormRunes.Apply(__instance, item);
        StormCrownVisual.SyncHeld(__instance);
    }
}
