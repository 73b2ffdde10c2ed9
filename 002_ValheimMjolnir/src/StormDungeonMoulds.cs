/*
 * Polls the local player on every frame through a Harmony postfix on Player.Update. Once the
 * player has stayed at a height of 3000 or more for five seconds without dying, teleporting or
 * loading, it looks once a second for the nearest DG_Hole dungeon generator within 180 units.
 * Place rolls a mould count for that dungeon from its position and stores it in the dungeon's ZDO
 * under Key. It then tries one room per call in a seeded order and appends each filled room's key
 * to the record. Per-dungeon cursor, retry and status maps are static, keyed by instance ID, and
 * cleared by ResetScan. Audit only writes the same state to the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Player), "Update")]
internal static class StormDungeonMouldTick
{
    /// <summary>
    /// If Player has no parameterless Update, this returns false and Harmony skips the patch.
    /// </summary>
    private static bool Prepare() => AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes) != null;
    private static void Postfix(Player __instance) => StormDungeonMoulds.Tick(__instance);
}

internal static class StormDungeonMoulds
{
    /// <summary>
    /// If the field is missing this is null, and Transitioning then treats the player as not
    /// loading.
    /// </summary>
    private static readonly FieldInfo Loading = AccessTools.Field(typeof(Player), "m_isLoading");

    /// <summary>
    /// The stored value has the form "count|roomKey|roomKey...", as written by Place and read by
    /// Parse.
    /// </summary>
    private const string Key = "stormbreaker.mould.discovery.v1";
    private static float nextScan;
    private static float stableSince;
    private static Player scanPlayer;
    private static bool insideStable;

    /// <summary>
    /// The "is true" pattern also yields false when the field is missing or its value is not a
    /// bool.
    /// </summary>
    private static bool Transitioning(Player p)
    {
        return p.IsTeleporting() || Loading?.GetValue(p) is true;
    }

    /// <summary>
    /// Only the in-memory progress is cleared, so the room cursor starts again at 0. The ZDO record
    /// is untouched, so rooms already placed are still skipped afterwards.
    /// </summary>
    private static void ResetScan()
    {
        insideStable = false;
        stableSince = 0f;
        nextScan = 0f;
        RoomCursor.Clear();
        RetryAfter.Clear();
        LastStatus.Clear();
        lastScan = null;
    }
    /// <summary>
    /// If either field is missing, Eligible excludes no rooms on that ground.
    /// </summary>
    private static readonly FieldInfo Entrance = AccessTools.Field(typeof(Room), "m_entrance");
    private static readonly FieldInfo EndCap = AccessTools.Field(typeof(Room), "m_endCap");
    /// <summary>
    /// Instance IDs only hold within the running session, so these maps never go into the save.
    /// </summary>
    private static readonly Dictionary<int, int> RoomCursor = new();
    private static readonly Dictionary<int, float> RetryAfter = new();
    private static readonly Dictionary<int, string> LastStatus = new();
    /// <summary>
    /// A line is logged only when a dungeon's message changes, so the once-a-second scans do not
    /// repeat identical lines.
    /// </summary>
    private static void Status(DungeonGenerator d, string value)
    {
        int id = d.GetInstanceID();
        if (LastStatus.TryGetValue(id, out string old) && old == value) return;
        LastStatus[id] = value;
        Debug.Log("[REFORGE][MOULD SCAN] dungeon=" + d.transform.position + " " + value);
    }

    private static string lastScan;
    private static void ScanStatus(string value)
    {
        // Works like Status, but for the single global detection line.
        if (lastScan == value) return;
        lastScan = value;
        Debug.Log("[REFORGE][MOULD DETECT] " + value);
    }

    /// <summary>
    /// Strips the "(Clone)" suffix that Unity adds to instantiated objects, so copies still match
    /// by their base name.
    /// </summary>
    private static bool IsHole(DungeonGenerator d) => d != null && d.gameObject.name.Replace("(Clone)", "") == "DG_Hole";

    /// <summary>
    /// Position is kept to a tenth of a unit. For example, "hole_room1" at (1.234, 5, -2.06) gives
    /// "hole_room1:12,50,-21".
    /// </summary>
    private static string RoomKey(Room r)
    {
        Vector3 p = r.transform.position;
        return r.name + ":" + Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.y * 10f) + "," + Mathf.RoundToInt(p.z * 10f);
    }

    /// <summary>
    /// Position is rounded to whole units before mixing, so the same dungeon position always gives
    /// the same seed.
    /// </summary>
    private static int Seed(DungeonGenerator d)
    {
        Vector3 p = d.transform.position;
        return Mathf.RoundToInt(p.x) * 73856093 ^ Mathf.RoundToInt(p.y) * 19349663 ^ Mathf.RoundToInt(p.z) * 83492791 ^ 5339714;
    }

    /// <summary>
    /// The first mould is certain, the second needs a draw below 50 and the third a draw below 25.
    /// For example, draws 30 and 80 give 1+1+0 = 2.
    /// </summary>
    internal static int Count(int second, int third) => 1 + (second < StormReforgeFoundation.SecondChance ? 1 : 0) + (third < StormReforgeFoundation.ThirdChance ? 1 : 0);

    private static int Roll(DungeonGenerator d)
    {
        // Takes the first two draws of a generator seeded from position, so a re-roll for the same
        // dungeon repeats the count.
        var r = new System.Random(Seed(d));
        int second = r.Next(100); int third = r.Next(100);
        return Count(second, third);
    }

    /// <summary>
    /// Empty segments are dropped, so "3|a||b" reads as count 3 with [a, b]. The record is rejected
    /// if the count is outside 1 to 3, if there are more keys than the count, or if a key repeats
    /// ("2|a|a").
    /// </summary>
    private static bool Parse(string data, out int count, out List<string> used)
    {
        count = 0; used = new List<string>();
        string[] p = data.Split('|');
        if (p.Length < 1 || !int.TryParse(p[0], out count) || count < 1 || count > 3) return false;
        used.AddRange(p.Skip(1).Where(x => x.Length > 0));
        return used.Count <= count && used.Distinct().Count() == used.Count;
    }

    private static bool Eligible(Room r)
    {
        // A room needs an active GameObject, must not be an entrance or end cap, and its name must
        // start with hole_room or hole_corridor, ignoring case.
        return r != null && r.gameObject.activeInHierarchy && Entrance?.GetValue(r) is not true && EndCap?.GetValue(r) is not true &&
            (r.name.StartsWith("hole_room", StringComparison.OrdinalIgnoreCase) || r.name.StartsWith("hole_corridor", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryFloor(Room room, Vector3 origin, float distance, out Vector3 position)
    {
        position = Vector3.zero;
        // RaycastAll returns hits in no set order, so they are sorted nearest first. All layers
        // count, and triggers are ignored.
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, distance, ~0, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance).ToArray();
        foreach (RaycastHit hit in hits)
        {
            // Characters and dropped items are passed over, so a standing player or loose item
            // does not hide the floor beneath it.
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<global::ItemDrop>() != null) continue;
            // The first solid hit decides the result: it must belong to this room and face mostly
            // upward (normal.y of at least .7).
            if (!hit.collider.transform.IsChildOf(room.transform) || hit.normal.y < .7f) return false;
            Vector3 p = hit.point + Vector3.up * .25f;
            // The sphere is centred .5 above the surface with radius .22, so any collider between
            // .28 and .72 above the floor rejects the spot.
            if (Physics.CheckSphere(p + Vector3.up * .25f, .22f, ~0, QueryTriggerInteraction.Ignore)) return false;
            // A ray from .47 up to 1.17 above the surface rejects spots under low ceilings or
            // overhangs.
            if (Physics.Raycast(p + Vector3.up * .22f, Vector3.up, .7f, ~0, QueryTriggerInteraction.Ignore)) return false;
            position = p; return true;
        }
        return false;
    }

    /// <summary>
    /// First probes inward from each doorway, then falls back to a grid around the room origin. It
    /// returns the first spot that TryFloor accepts.
    /// </summary>
    private static bool Floor(Room r, out Vector3 position)
    {
        position = Vector3.zero;
        Vector3 c = r.transform.position;
        var connections = r.GetComponentsInChildren<RoomConnection>(true);
        foreach (RoomConnection c0 in connections)
        {
            Vector3 p = c0.transform.position;
            // This is the horizontal vector from the connection to the room origin. Skipping
            // lengths below about .32 avoids normalising a near-zero vector.
            Vector3 flat = new Vector3(c.x - p.x, 0f, c.z - p.z);
            if (flat.sqrMagnitude < .1f) continue;
            Vector3 inward = flat.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, inward);
            float[] near = { 1.5f, 2.5f, 3.5f, 5f, 6f };
            float[] widths = { 0f, 1f, -1f, 2f, -2f };
            // Each connection gets 25 probes, nearest depth first and the centre line before the
            // side offsets. For example, with a distance of 3 only depths 1.5, 2.5 and 3.5 are
            // tried.
            foreach (float depth in near) foreach (float width in widths)
            {
                if (depth > flat.magnitude + .5f) continue; // corridor/room origin can be outside tiny spaces; centre pass covers them
                // Rays start 1.5 above the probe point and reach 2.5 below it.
                Vector3 origin = p + inward * depth + side * width + Vector3.up * 1.5f;
                if (TryFloor(r, origin, 4f, out position)) return true;
            }
        }
        // The fallback runs at each distinct connection height plus the origin height. Each height
        // gets 49 probes on a 2-unit grid out to ±6.
        float[] heights = connections.Select(rc => rc.transform.position.y).Concat(new[] { c.y }).Distinct().ToArray();
        float[] offsets = { 0f, 2f, -2f, 4f, -4f, 6f, -6f };
        foreach (float h in heights)
            foreach (float ox in offsets)
                foreach (float oz in offsets)
                    if (TryFloor(r, new Vector3(c.x + ox, h + 1.5f, c.z + oz), 4f, out position)) return true;
        return false;
    }

    private static void Place(DungeonGenerator d)
    {
        var view = d.GetComponent<ZNetView>();
        // Only the owning peer writes the record and spawns, so other clients in the same dungeon
        // do not place copies.
        if (view == null || !view.IsValid() || !view.IsOwner()) { Status(d, "no local authority valid=" + (view != null && view.IsValid())); return; }
        ZDO zdo = view.GetZDO();
        if (zdo == null) { Status(d, "no ZDO"); return; }

        string record = zdo.GetString(Key, "");
        int planned; List<string> placed;
        if (record.Length > 0)
        {
            if (!Parse(record, out planned, out placed)) { Status(d, "invalid saved record=" + record); return; }
            // A full record ends placement for this dungeon for good. A partial one resumes with
            // its saved count.
            if (placed.Count == planned) { Status(d, "already placed=" + placed.Count + "/" + planned + " record=" + record); return; }
        }
        else
        {
            planned = Roll(d);
            placed = new List<string>();
        }

        GameObject prefab = ZNetScene.instance?.GetPrefab("FIT_Stormcaller_Mould");
        if (prefab == null || prefab.GetComponent<global::ItemDrop>() == null || prefab.GetComponent<ZNetView>() == null)
        { Status(d, "network mould prefab unavailable"); return; }

        var allRooms = d.GetComponentsInChildren<Room>(true);
        // Rooms are first sorted by key, so the rank draws below are assigned in an order that
        // does not depend on hierarchy order.
        List<Room> rooms = allRooms.Where(Eligible).OrderBy(RoomKey, StringComparer.Ordinal).ToList();
        if (rooms.Count == 0)
        { Status(d, "no eligible rooms all=" + allRooms.Length + " names=" + string.Join(",", allRooms.Select(r => r.name).Distinct())); return; }
        int missed = 0;
        var rng = new System.Random(Seed(d) ^ 0x253914);
        // hole_room entries come before hole_corridor ones. Within each group the order is set by
        // the seeded ranks.
        var order = rooms.Select(r => new { Room = r, Priority = r.name.StartsWith("hole_room", StringComparison.OrdinalIgnoreCase) ? 0 : 1, Rank = rng.Next() })
            .OrderBy(x => x.Priority).ThenBy(x => x.Rank).Select(x => x.Room).ToList();
        if (record.Length == 0)
        {
            // The count is saved before any spawn, so a reload reads the same count even if
            // nothing was placed yet.
            zdo.Set(Key, planned.ToString(CultureInfo.InvariantCulture));
            Debug.Log("[REFORGE][MOULD ROLL] dungeon=" + d.transform.position + " planned=" + planned + " chances=100/50/25 eligibleRooms=" + rooms.Count);
        }

        int dungeon = d.GetInstanceID();
        float now = Time.realtimeSinceStartup;
        if (RetryAfter.TryGetValue(dungeon, out float retryAt) && now < retryAt) return;
        int cursor = RoomCursor.TryGetValue(dungeon, out int saved) ? saved : 0;
        // After the last room the cursor goes back to 0 and the dungeon waits 20 seconds. The next
        // pass skips filled rooms through the placed-key check.
        if (cursor >= order.Count)
        {
            RoomCursor[dungeon] = 0;
            RetryAfter[dungeon] = now + 20f;
            Status(d, "placement pass exhausted; retry in 20s; placed=" + placed.Count + "/" + planned);
            return;
        }
        // Handles at most one room per call, which means one per second through Tick.
        foreach (Room r in order.Skip(cursor).Take(1))
        {
            // The cursor moves on before the checks, so a rejected room is not tried again until
            // the next pass.
            RoomCursor[dungeon] = cursor + 1;
            if (placed.Count >= planned) break;
            string key = RoomKey(r);
            if (placed.Contains(key)) continue;
            // Brings physics up to date with recent transform changes before the floor probes.
            Physics.SyncTransforms();
            if (!Floor(r, out Vector3 floor))
            {
                missed++;
                Status(d, "room rejected=" + key + " cursor=" + (cursor + 1) + "/" + order.Count + " placed=" + placed.Count + "/" + planned);
                continue;
            }
            // The rotation draw continues the same seeded sequence that was used for the ranks.
            GameObject go = UnityEngine.Object.Instantiate(prefab, floor, Quaternion.Euler(0f, rng.Next(360), 0f));
            var item = go.GetComponent<global::ItemDrop>();
            var netView = go.GetComponent<ZNetView>();
            // A failed spawn is destroyed before anything is recorded, so that room stays open for
            // later.
            if (item == null || netView == null || !netView.IsValid()) { UnityEngine.Object.Destroy(go); Debug.LogWarning("[REFORGE][MOULD] invalid network spawn; retry later"); return; }
            placed.Add(key);
            // The whole list is written each time, for example "2|hole_room1:12,50,-21" after the
            // first of two.
            zdo.Set(Key, planned.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("|", placed));
            Debug.Log("[REFORGE][MOULD SPAWN] " + placed.Count + "/" + planned + " room=" + key + " position=" + floor + " unbound=true");
        }
        if (missed == 0) Status(d, "placed=" + placed.Count + "/" + planned + " eligibleRooms=" + rooms.Count + " cursor=" + (cursor + 1) + " record=" + zdo.GetString(Key, ""));
    }

    /// <summary>
    /// Runs only for the local player. Any exception is logged and delays the next scan by 20
    /// seconds.
    /// </summary>
    internal static void Tick(Player p)
    {
        if (p == null || p != Player.m_localPlayer) return;
        try
        {
            // A new player object means the in-memory scan state belongs to someone else, so it is
            // reset.
            if (scanPlayer != p) { ResetScan(); scanPlayer = p; }
            bool transitioning = Transitioning(p);
            if (p.IsDead() || transitioning || p.transform.position.y < 3000f || ZNetScene.instance == null)
            {
                // Logs and resets only on the first frame after leaving a stable interior, not on
                // every frame.
                if (insideStable)
                {
                    Debug.Log("[REFORGE][MOULD TRANSITION] suspended teleport=" + transitioning + " position=" + p.transform.position);
                    ResetScan();
                }
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (!insideStable)
            {
                insideStable = true;
                stableSince = now;
                Debug.Log("[REFORGE][MOULD TRANSITION] interior detected; waiting 5s before scanning");
                // The first frame inside only starts the five-second wait.
                return;
            }
            if (now - stableSince < 5f || now < nextScan) return;
            nextScan = now + 1f;
            DungeonGenerator[] nearby = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None).Where(d => d != null && Vector3.Distance(d.transform.position, p.transform.position) < 180f).ToArray();
            ScanStatus("near=" + nearby.Length + " names=" + string.Join(",", nearby.Select(d => d.name).Distinct()) +
                " holes=" + nearby.Count(IsHole));
            DungeonGenerator dungeon = nearby.Where(IsHole).OrderBy(d => Vector3.Distance(d.transform.position, p.transform.position)).FirstOrDefault();
            // The transition state is checked again because FindObjectsByType and the logging ran
            // in between.
            if (dungeon != null && !Transitioning(p)) Place(dungeon);
        }
        catch (Exception e) { nextScan = Time.realtimeSinceStartup + 20f; Debug.LogWarning("[REFORGE][MOULD ERROR] " + e); }
    }
    /// <summary>
    /// Logs the nearest eight generators with their authority and record, or "not rolled". For
    /// holes within 180 units it lists the eligible rooms, then any live moulds nearby. It never
    /// places anything.
    /// </summary>
    internal static void Audit(Player p)
    {
        if (p == null) return;
        if (Transitioning(p)) { Debug.Log("[REFORGE][MOULD AUDIT] skipped during teleport/loading"); return; }
        DungeonGenerator[] generators = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None);
        Debug.Log("[REFORGE][MOULD AUDIT] player=" + p.transform.position + " generators=" + generators.Length + " heightGate=" + (p.transform.position.y >= 3000f));
        foreach (DungeonGenerator d in generators.OrderBy(d2 => Vector3.Distance(d2.transform.position, p.transform.position)).Take(8))
        {
            var view = d.GetComponent<ZNetView>();
            ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
            Room[] rooms = d.GetComponentsInChildren<Room>(true);
            Room[] eligible = rooms.Where(Eligible).ToArray();
            Debug.Log("[REFORGE][MOULD AUDIT] name=" + d.name + " dungeon=" + d.transform.position + " distance=" + Vector3.Distance(p.transform.position, d.transform.position) + " isHole=" + IsHole(d) + " authority=" + (view != null && view.IsValid() && view.IsOwner()) + " record=" + (zdo == null ? "no ZDO" : zdo.GetString(Key, "not rolled")) + " rooms=" + rooms.Length + " eligible=" + eligible.Length);
            if (IsHole(d) && Vector3.Distance(p.transform.position, d.transform.position) <= 180f)
            {
                foreach (Room r in eligible)
                    Debug.Log("[REFORGE][MOULD ROOM] room=" + RoomKey(r) + " connections=" + r.GetComponentsInChildren<RoomConnection>(true).Length + " colliders=" + r.GetComponentsInChildren<Collider>(false).Length);
                Debug.Log("[REFORGE][MOULD AUDIT] floor results are logged incrementally by automatic placement; audit performs no floor raycasts");
            }
        }
        // Live moulds are recognised by their drop prefab name without the "(Clone)" suffix.
        foreach (global::ItemDrop i in UnityEngine.Object.FindObjectsByType<global::ItemDrop>(FindObjectsSortMode.None))
            if (i != null && i.m_itemData?.m_dropPrefab != null && i.m_itemData.m_dropPrefab.name.Replace("(Clone)", "") == "FIT_Stormcaller_Mould" && Vector3.Distance(p.transform.position, i.transform.position) < 180f)
                Debug.Log("[REFORGE][MOULD LIVE] position=" + i.transform.position + " distance=" + Vector3.Distance(p.transform.position, i.transform.position));
    }
}
