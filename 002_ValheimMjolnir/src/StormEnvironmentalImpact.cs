/*
 * Turns a storm-hammer impact into native damage on world objects around the impact point, sent
 * through each object's own Damage call. Apply is the entry point: outside slash chopping it runs
 * Quake, which hits rock formations and rock-like destructibles with pickaxe damage at once and
 * again over ten follow-up passes. With slash held at quality 7 or more it hits trees, logs and
 * stumps with chop damage instead, and starts FollowParts to catch pieces that appear later. Every
 * hit goes through Hit, which finds a surface point with SurfacePoint, checks Allowed, and asks
 * for ownership of unowned networked objects before sending damage. The follow-up coroutines run
 * on the player and stop once the player dies, teleports, moves more than 20 units from the impact
 * or stops being the local player.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Gameplay;

/// <summary>
/// Native storm-hammer damage for world objects.
/// </summary>
internal static class StormEnvironmentalImpact
{
    /// <summary>
    /// Holds the stub prefab names seen on trees struck so far, compared without case. It only
    /// grows, and it lets IsStump recognise stumps whose names contain neither "stump" nor "stub".
    /// </summary>
    private static readonly HashSet<string> StubNames =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reflected handle to the private stub prefab field of TreeBase. If the field is absent it is
    /// null, and RememberStub's null-conditional read then records nothing.
    /// </summary>
    private static readonly FieldInfo StubPrefab =
        AccessTools.Field(typeof(TreeBase), "m_stubPrefab");

    /// <summary>
    /// Gives the impact radius by item quality: 0.375 per step from quality 4 to 7, then a jump to
    /// 5 at quality 8 and above. Below quality 4 it returns 0, and Apply then does nothing.
    /// </summary>
    internal static float Radius(int q)
    {
        if (q >= 8) return 5f;
        if (q == 7) return 1.5f;   // replaced by ChopRadius() while slashing
        if (q == 6) return 1.125f;
        if (q == 5) return 0.75f;
        if (q == 4) return 0.375f;
        return 0f;
    }

    /// <summary>
    /// Gives the mining amount per rock section and the total budget per proxy. It doubles each
    /// step from 100 at quality 4 to 800 at quality 7, then jumps to 2500, and unlike Damage it is
    /// not scaled.
    /// </summary>
    internal static float MiningDamage(int q)
    {
        if (q >= 8) return 2500f;
        if (q == 7) return 800f;
        if (q == 6) return 400f;
        if (q == 5) return 200f;
        if (q == 4) return 100f;
        return 0f;
    }

    /// <summary>
    /// Replaces Radius(q) while slashing, which Apply only allows from quality 7 up. Quality 7
    /// therefore chops within 2 and quality 8 or more within 5.
    /// </summary>
    internal static float ChopRadius(int q)
    {
        return q >= 8 ? 5f : 2f;
    }

    internal static float Damage(int q)
    {
        // Sets the base chop amount for the quality, for example 500 at quality 5, before it is
        // scaled by StormDamage.DamageFactor(q).
        float table = q >= 8 ? 2500f :
                      q == 7 ? 1000f :
                      q == 6 ? 1000f :
                      q == 5 ? 500f :
                      q == 4 ? 250f : 0f;
        return table * StormDamage.DamageFactor(q);
    }

    // The client discovers objects; their owner applies the damage. This matches
    // Valheim's destructible and tree RPC ownership.
    internal static void Apply(Player p, Vector3 center)
    {
        // Only the local player's own impacts are handled, so each impact is processed once, by
        // the client that made it. RightItem is needed for its quality.
        if (p == null || p != Player.m_localPlayer || p.RightItem == null) return;

        int q          = p.RightItem.m_quality;
        float radius   = Radius(q);
        float damage   = Damage(q);
        // Returns before the slash check, so a quality under 4 reaches neither mode.
        if (radius <= 0f) return;
        // Quality below 7 always mines, even while slash is held.
        bool slashing = q >= 7 && StormWeaponMode.SlashHeld(p);
        if (slashing)
        {
            radius = ChopRadius(q);
        }
        try
        {
            if (!slashing)
            {
                // Mining ignores Damage(q) and uses MiningDamage(q) instead.
                Quake(p, center, radius, MiningDamage(q));
                return;
            }
            // seenAreas collects the ids of objects already damaged and becomes FollowParts' sent
            // set. seenParts holds logs and stumps that existed before the swing. treeSources
            // holds positions that new pieces must lie near to be adopted.
            var seenAreas = new HashSet<int>();
            var seenParts = new HashSet<int>();
            var tracked = new Dictionary<int, Component>();
            var treeSources = new List<Vector3>();
            Collider[] early = Nearby(center, radius);
            // Records the stub prefab names of trees in range before any of them is damaged, so
            // the stumps they leave behind are recognised later.
            foreach (Collider col in early) RememberStub(Target(col));

            // Remember parts that already exist so the follow-up only tracks
            // pieces produced by this swing.
            foreach (Collider col in Nearby(center, radius + 12f))
            {
                Component t = Target(col);
                // IsLog and IsStump both return false on null, so a null target never reaches
                // GetInstanceID.
                if ((IsLog(t) || IsStump(t)) && t != null)
                    seenParts.Add(t.GetInstanceID());
            }

            int nativeHits = 0, stumpHits = 0;
            foreach (Collider col in early)
            {
                Component t = Target(col);
                // IsTree also accepts logs and stumps already lying in range, so they take a hit
                // in this first pass too.
                if (!IsTree(t) || col == null || !col.enabled) continue;
                // OverlapSphere can return colliders that only touch the sphere, so each
                // collider's bounds must also lie within the radius. Both sides are squared: a
                // radius of 2 allows a squared distance up to 4.
                if (col.bounds.SqrDistance(center) > radius * radius) continue;
                int id = t.GetInstanceID();
                // Each object is hit once even when several of its colliders overlap. An object
                // refused by Allowed is never tracked.
                if (tracked.ContainsKey(id) ||
                    !Allowed(p, t, SurfacePoint(col, center))) continue;
                tracked[id] = t;
                Vector3 treePosition = t.transform.position;
                bool isStump = IsStump(t);
                // Stump positions are never used as sources, so pieces are only tied to trees and
                // logs.
                if (!isStump) treeSources.Add(treePosition);
                // When the hit fails, the object stays tracked but not in seenAreas, so
                // FollowParts retries it.
                if (Hit(p, t, col, center, damage, true))
                {
                    seenAreas.Add(id);
                    nativeHits++;
                    if (isStump) stumpHits++;
                }
            }
            if (tracked.Count > 0)
            {
                // The sets are handed over by reference, and the coroutine keeps changing
                // seenAreas and treeSources after Apply returns.
                p.StartCoroutine(FollowParts(p, center, radius, damage,
                    seenAreas, seenParts, tracked, treeSources));
            }
            Debug.Log("[ENVIRONMENT] ability=Storm Cleaver quality=" + q +
                " radius=" + radius + " damage=" + damage +
                " nativeHits=" + nativeHits + " stumps=" + stumpHits +
                " initial=" + tracked.Count + " terrainDeformation=false");
        }
        catch (System.Exception e) { Debug.LogWarning("[ENVIRONMENT] impact: " + e); }
    }

    /// <summary>
    /// Lists the six directions from which SurfacePoint probes a concave collider from outside its
    /// bounds.
    /// </summary>
    private static readonly Vector3[] Axes =
    {
        Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back
    };

    /// <summary>
    /// Reflected handles to the private hit-area lists of both rock types. NativeSections reads
    /// whichever one matches the rock.
    /// </summary>
    private static readonly FieldInfo Rock5Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly FieldInfo RockAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");

    /// <summary>
    /// Yields the colliders registered as hit sections of a rock, whether the list holds colliders
    /// directly or items that carry an m_collider field. It yields nothing when the field is
    /// missing or its value is not enumerable.
    /// </summary>
    private static IEnumerable<Collider> NativeSections(Component rock)
    {
        FieldInfo field = rock is MineRock5 ? Rock5Areas : RockAreas;
        if (!(field?.GetValue(rock) is IEnumerable areas)) yield break;
        foreach (object item in areas)
        {
            if (item is Collider direct && direct != null)
            {
                yield return direct;
                continue;
            }
            if (item == null) continue;

            // Never copy vanilla's private HitArea struct; ask the actual item
            // for its private collider reference instead.
            var colliderField = AccessTools.Field(item.GetType(), "m_collider");
            // The field is looked up on each item's own runtime type. Items without a collider
            // field are skipped.
            if (colliderField?.GetValue(item) is Collider c && c != null) yield return c;
        }
    }

    /// <summary>
    /// Runs as a diagnostic only when an impact hit nothing. It logs up to the 16 nearest colliders
    /// in range with their layer, bounds, parent and the behaviours above them, cutting each list
    /// off near 350 characters. Errors are logged, not thrown.
    /// </summary>
    private static void AuditEmptyQuake(Vector3 center, float radius)
    {
        try
        {
            Collider[] overlaps = Nearby(center, radius);
            // Null colliders get MaxValue, so they sort last.
            System.Array.Sort(overlaps, (a, b) =>
            {
                float ad = a == null ? float.MaxValue : a.bounds.SqrDistance(center);
                float bd = b == null ? float.MaxValue : b.bounds.SqrDistance(center);
                return ad.CompareTo(bd);
            });
            int shown = 0;
            foreach (Collider col in overlaps)
            {
                if (col == null || shown >= 16) continue;
                var chain = new System.Text.StringBuilder();
                foreach (MonoBehaviour behaviour in col.GetComponentsInParent<MonoBehaviour>(true))
                {
                    if (behaviour == null || chain.Length >= 350) continue;
                    chain.Append(behaviour.GetType().Name).Append('@')
                         .Append(behaviour.gameObject.name).Append(';');
                }
                Debug.Log("[ENVIRONMENT][QUAKE][EMPTY] collider=" + col.name +
                    " layer=" + LayerMask.LayerToName(col.gameObject.layer) +
                    " bounds=" + col.bounds +
                    " parent=" + (col.transform.parent != null ? col.transform.parent.name : "none") +
                    " components=" + chain);
                shown++;
            }
            Debug.Log("[ENVIRONMENT][QUAKE][EMPTY] overlapCount=" + overlaps.Length +
                " reported=" + shown);
        }
        catch (System.Exception e)
        { Debug.LogWarning("[ENVIRONMENT][QUAKE][EMPTY] diagnostic: " + e.Message); }
    }

    /// <summary>
    /// Hits every registered rock section within the radius and returns the number of new hits. The
    /// shared seen set holds section collider ids for the whole quake, including its follow-up
    /// passes. Later passes therefore only hit sections that were refused, unowned or absent
    /// before, and no section is hit twice.
    /// </summary>
    private static int ScanSections(Player p, Vector3 center, float radius, float damage,
        HashSet<int> seen, Component contact)
    {
        var components = new HashSet<Component>();
        foreach (Collider col in Nearby(center, radius))
        {
            Component t = Target(col);
            if (IsRock(t)) components.Add(t);
        }
        // Backstop for a rock whose registered collider is momentarily absent
        // or whose impact overlap does not include every registered section.
        foreach (MineRock5 r in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
        { if (r != null) components.Add(r); }
        // Every loaded rock is gathered whatever its distance, so reach is decided per section
        // below rather than per rock.
        foreach (MineRock r in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
        { if (r != null) components.Add(r); }

        int hits = 0;
        // The rock being struck goes first, then the others by distance.
        var ordered = new List<Component>(components);
        var distances = new Dictionary<Component, float>();
        // A rock's distance is the squared distance to its nearest enabled, active section. Rocks
        // with no such section get infinity and sort last.
        foreach (Component rockComponent in ordered)
        {
            float distance = float.PositiveInfinity;
            if (rockComponent != null)
            {
                foreach (Collider col in NativeSections(rockComponent))
                {
                    if (col != null && col.enabled && col.gameObject.activeInHierarchy)
                        distance = Mathf.Min(distance, col.bounds.SqrDistance(center));
                }
            }
            distances[rockComponent] = distance;
        }
        ordered.Sort((a, b) =>
        {
            // The contact rock always comes first, even if another rock is nearer: squared
            // distances of 9 for the contact and 1 for the other still put the contact first.
            int primaryOrder = (a == contact ? 0 : 1).CompareTo(b == contact ? 0 : 1);
            if (primaryOrder == 0) return distances[a].CompareTo(distances[b]);
            return primaryOrder;
        });
        foreach (Component t in ordered)
        {
            if (t == null) continue;
            var cols = new List<Collider>(NativeSections(t));
            // A rock with no registered sections falls back to its own non-trigger child
            // colliders. Only colliders whose Target resolves back to this rock are kept, so
            // colliders of nested targets are left out.
            if (cols.Count == 0)
            {
                foreach (Collider child in t.GetComponentsInChildren<Collider>(false))
                {
                    if (child != null && !child.isTrigger && Target(child) == t) cols.Add(child);
                }
            }
            // Within a rock, the sections nearest the impact are hit first.
            cols.Sort((a, b) =>
            {
                float ad = a == null ? float.MaxValue : a.bounds.SqrDistance(center);
                float bd = b == null ? float.MaxValue : b.bounds.SqrDistance(center);
                return ad.CompareTo(bd);
            });
            foreach (Collider col in cols)
            {
                // t is checked again for each section, because a destroyed Unity object compares
                // equal to null and the rock may be destroyed partway through the loop.
                if (t == null || col == null || !col.enabled ||
                    !col.gameObject.activeInHierarchy) continue;
                if (col.bounds.SqrDistance(center) > radius * radius) continue;
                int area = col.GetInstanceID();
                if (seen.Contains(area)) continue;
                try
                {
                    // A section is marked as seen only when Hit returns true. A refusal, such as
                    // an ownership request, leaves the section open for the next pass.
                    if (Hit(p, t, col, center, damage, false))
                    {
                        seen.Add(area);
                        hits++;
                    }
                }
                catch (System.Exception e) { Debug.LogWarning("[ENVIRONMENT][QUAKE] section: " + e.Message); }
            }
        }
        return hits;
    }

    // One impact fans out natively to every nearby persistent rock. Proxies and
    // sections are re-evaluated over a few follow-up passes.
    private static int Quake(Player p, Vector3 center, float radius, float damage)
    {
        // proxyBudgets maps each proxy id to the damage already dealt to it, and sections is the
        // seen set. FinishQuake keeps both, so budgets and section hits carry across all passes.
        var proxyBudgets = new Dictionary<int, float>();
        var sections = new HashSet<int>();
        // The contact is the rock or proxy directly under the impact, and it gets hit first in
        // both scans.
        Component contact = ContactRock(center);
        int hits = PrimeProxies(p, center, radius, damage, false, proxyBudgets, contact);
        int sectionHits = ScanSections(p, center, radius, damage, sections, contact);
        // The diagnostic runs only when this first pass hit nothing. Follow-up passes never
        // trigger it.
        if (hits + sectionHits == 0) AuditEmptyQuake(center, radius);
        p.StartCoroutine(FinishQuake(p, center, radius, damage, proxyBudgets, sections));
        Debug.Log("[ENVIRONMENT][QUAKE] phase=impact center=" + center.ToString("F2") +
            " primary=" + (contact != null ? contact.gameObject.name : "none") +
            " proxyHits=" + hits +
            " sections=" + sectionHits + " radius=" + radius +
            " perSection=" + damage);
        return hits + sectionHits;
    }

    /// <summary>
    /// Repeats the proxy and section scans in ten passes 0.2 s apart, about two seconds in all,
    /// with the same budgets and seen set. The contact is found again each pass, because the
    /// formation under the point may have changed. A failure in one pass is logged and the next
    /// pass still runs.
    /// </summary>
    private static IEnumerator FinishQuake(Player p, Vector3 center, float radius,
        float damage, Dictionary<int, float> proxyBudgets, HashSet<int> sections)
    {
        for (int pass = 0; pass < 10; pass++)
        {
            yield return new WaitForSeconds(0.20f);
            if (p == null || p != Player.m_localPlayer || p.IsDead() ||
                p.IsTeleporting() || Vector3.Distance(p.transform.position, center) > 20f)
                yield break;
            int proxyHits = 0, sectionHits = 0;
            try
            {
                Component contact = ContactRock(center);
                // full is true here, so each proxy may take whatever remains of its budget.
                proxyHits = PrimeProxies(p, center, radius, damage, true, proxyBudgets, contact);
                sectionHits = ScanSections(p, center, radius, damage, sections, contact);
            }
            catch (System.Exception e) { Debug.LogWarning("[ENVIRONMENT][QUAKE] follow: " + e.Message); }
            if (proxyHits + sectionHits > 0)
                Debug.Log("[ENVIRONMENT][QUAKE] follow pass=" + pass +
                    " proxyHits=" + proxyHits + " sections=" + sectionHits);
        }
    }

    /// <summary>
    /// Runs sixty passes 0.2 s apart, about twelve seconds. Each pass adopts new logs and stumps
    /// near a known source, then sends one chop hit to each tracked object not yet in sent. Any hit
    /// object that is not a stump becomes a new source, so pieces that split off logs are followed
    /// too.
    /// </summary>
    private static IEnumerator FollowParts(
        Player p, Vector3 center, float radius, float damage,
        HashSet<int> sent, HashSet<int> existingParts,
        Dictionary<int, Component> initial, List<Vector3> sources)
    {
        // Works on a copy, so adopting new pieces does not change the dictionary Apply built.
        var tracked = new Dictionary<int, Component>(initial);
        // Logs and stumps appear after their source tree falls; follow-up
        // passes pick them up as they settle.
        for (int pass = 0; pass < 60; pass++)
        {
            yield return new WaitForSeconds(0.20f);
            if (p == null || p != Player.m_localPlayer || p.IsDead() ||
                p.IsTeleporting() || Vector3.Distance(p.transform.position, center) > 20f)
                yield break;
            try
            {
                int logs = 0, stumps = 0, remainingTrees = 0, pending = 0;
                foreach (Collider col in Nearby(center, radius + 12f))
                {
                    Component t = Target(col);
                    if (!(IsLog(t) || IsStump(t))) continue;
                    int id = t.GetInstanceID();
                    // Pieces that existed before the swing, and pieces already tracked, are
                    // skipped.
                    if (tracked.ContainsKey(id) || existingParts.Contains(id)) continue;
                    bool fromOwnedTree = false;
                    // A piece is adopted only if its bounds lie within 8 units of some source,
                    // that is at a squared distance of 64 or less.
                    foreach (Vector3 source in sources)
                    {
                        // Ignore an entirely different nearby tree. Localized
                        // parts appear soon after their source trees.
                        if (col.bounds.SqrDistance(source) <= 8f * 8f)
                        { fromOwnedTree = true; break; }
                    }
                    if (!fromOwnedTree ||
                        !Allowed(p, t, SurfacePoint(col, center))) continue;
                    tracked[id] = t;
                }
                foreach (KeyValuePair<int, Component> item in tracked)
                {
                    Component t = item.Value;
                    if (t == null || sent.Contains(item.Key)) continue;
                    Collider col = null;
                    float best = float.PositiveInfinity;
                    // Picks the object's nearest enabled, non-trigger collider whose Target is the
                    // object itself.
                    foreach (Collider candidate in t.GetComponentsInChildren<Collider>(false))
                    {
                        if (candidate == null || !candidate.enabled ||
                            candidate.isTrigger || Target(candidate) != t) continue;
                        float d = candidate.bounds.SqrDistance(center);
                        if (d < best) { best = d; col = candidate; }
                    }
                    // Keep tracking parts that are out of reach or not yet hit;
                    // a later pass may still reach them.
                    if (col == null || best > (radius + 12f) * (radius + 12f))
                    { pending++; continue; }
                    // The type and position are read before Hit, because the hit may destroy the
                    // object.
                    bool wasStump = IsStump(t);
                    bool wasLog = IsLog(t);
                    Vector3 position = t.transform.position;
                    if (Hit(p, t, col, center, damage, true))
                    {
                        sent.Add(item.Key);
                        if (wasStump) stumps++;
                        else
                        {
                            // The position of a hit tree or log becomes a source, so pieces it
                            // splits into are adopted in later passes.
                            sources.Add(position);
                            if (wasLog) logs++;
                            else remainingTrees++;
                        }
                    }
                    else pending++;
                }
                // Passes that only have pending objects are logged every tenth pass.
                if (logs + stumps + remainingTrees > 0 || (pending > 0 && pass % 10 == 0))
                    Debug.Log("[ENVIRONMENT][CLEAVER] follow pass=" + pass +
                        " trees=" + remainingTrees + " logs=" + logs +
                        " stumps=" + stumps + " pending=" + pending +
                        " sent=" + sent.Count);
            }
            catch (System.Exception e) { Debug.LogWarning("[ENVIRONMENT][CLEAVER] follow-up: " + e.Message); }
        }
        // Counts tracked objects still alive after the last pass.
        int loaded = 0;
        foreach (var item in tracked) if (item.Value != null) loaded++;
        Debug.Log("[ENVIRONMENT][CLEAVER] completed tracked=" + tracked.Count +
            " sent=" + sent.Count +
            " remainingLoaded=" + loaded + " nativeDrops=true");
    }

    private static Collider[] Nearby(Vector3 center, float radius)
    {
        // Every layer but Ignore Raycast; triggers are skipped.
        return Physics.OverlapSphere(center, radius,
            ~(1 << 2), QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Resolves a collider to the damage target above it in a fixed priority: rock types, then
    /// TreeBase, TreeLog, any Destructible, and finally any IDestructible. A collider under both a
    /// tree and a rock resolves to the rock, and the result is null when nothing matches.
    /// </summary>
    private static Component Target(Collider col)
    {
        if (col == null) return null;
        var five = col.GetComponentInParent<MineRock5>(); if (five != null) return five;
        var rock = col.GetComponentInParent<MineRock>(); if (rock != null) return rock;
        var tree = col.GetComponentInParent<TreeBase>(); if (tree != null) return tree;
        var log = col.GetComponentInParent<TreeLog>(); if (log != null) return log;
        // Pine/Oak TreeStump is a Destructible, not a TreeBase.
        var dest = col.GetComponentInParent<Destructible>();
        if (dest != null) return dest;
        // The result is null when no IDestructible is found or the one found is not a Component.
        return col.GetComponentInParent(typeof(IDestructible)) as Component;
    }

    private static bool IsRock(Component t)
    {
        return t is MineRock5 || t is MineRock;
    }

    // A plain Destructible that stands in for a rock formation: a known rock
    // prefab, or one whose spawned object holds a mineable rock.
    private static bool IsRockProxy(Component t)
    {
        // Building pieces and stumps are never proxies.
        if (!(t is Destructible) || t.GetComponentInParent<Piece>() != null || IsStump(t)) return false;
        string name = PrefabName(t.gameObject.name);
        if (name.Equals("Rock_3", System.StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Rock_4", System.StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("rock4_", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Otherwise, any GameObject field of Destructible, public or private, whose referenced
        // object contains a mineable rock marks this as a proxy. The fields are reflected on every
        // call.
        foreach (FieldInfo field in typeof(Destructible).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        {
            if (!typeof(GameObject).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(t) is GameObject spawned && spawned != null &&
                (spawned.GetComponentInChildren<MineRock5>(true) != null ||
                 spawned.GetComponentInChildren<MineRock>(true) != null))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Casts a ray of length 0.7 downward from 0.35 above the impact, covering 0.35 on either side
    /// of it, and keeps the rock or proxy hit nearest the center. The starting 0.36 is a squared
    /// distance, so only hits within 0.6 count, and the result is null if none qualifies.
    /// </summary>
    private static Component ContactRock(Vector3 center)
    {
        Component best = null;
        float bestDistance = 0.36f;
        foreach (RaycastHit hit in Physics.RaycastAll(center + Vector3.up * 0.35f, Vector3.down,
            0.7f, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            Component t = Target(hit.collider);
            if (!IsRock(t) && !IsRockProxy(t)) continue;
            float d = (hit.point - center).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        return best;
    }

    // Proxies take a small share of the budget on contact and the rest in
    // follow-up passes, never more than the budget in total.
    private static int PrimeProxies(Player p, Vector3 center, float radius, float budget,
        bool full, Dictionary<int, float> spent, Component contact)
    {
        int hits = 0;
        // Keeps one collider per proxy, the one whose bounds are nearest the center. On a tie, the
        // collider found first is kept.
        var nearest = new Dictionary<Component, Collider>();
        foreach (Collider col in Nearby(center, radius))
        {
            Component t = Target(col);
            if (!IsRockProxy(t) || col == null || !col.enabled) continue;
            float d = col.bounds.SqrDistance(center);
            if (d > radius * radius) continue;
            if (nearest.TryGetValue(t, out Collider known) &&
                !(d < known.bounds.SqrDistance(center))) continue;
            nearest[t] = col;
        }
        var ordered = new List<KeyValuePair<Component, Collider>>(nearest);
        ordered.Sort((a, b) =>
        {
            int primaryOrder = (a.Key == contact ? 0 : 1).CompareTo(b.Key == contact ? 0 : 1);
            if (primaryOrder == 0)
                return a.Value.bounds.SqrDistance(center).CompareTo(b.Value.bounds.SqrDistance(center));
            return primaryOrder;
        });
        foreach (KeyValuePair<Component, Collider> item in ordered)
        {
            Component t = item.Key;
            Collider col = item.Value;
            if (t == null || col == null || !col.enabled) continue;
            int id = t.GetInstanceID();
            spent.TryGetValue(id, out float used);
            // The contact pass deals the smaller of 50 and 8% of the budget, and a follow pass
            // deals whatever remains. With a budget of 800, 8% is 64, so contact deals 50, the
            // first follow pass 750, and later passes 0. With a budget of 200, contact deals 16
            // and the follow pass 184.
            float amount = Mathf.Min(budget - used, full ? budget : Mathf.Min(50f, budget * 0.08f));
            // A spent budget or a failed hit charges nothing, so a refused proxy keeps its full
            // remainder.
            if (amount <= 0f || !Hit(p, t, col, center, amount, false)) continue;
            spent[id] = used + amount;
            hits++;
            Debug.Log("[ENVIRONMENT][QUAKE][PROXY] name=" + t.gameObject.name +
                " damage=" + amount + " phase=" + (full ? "follow" : "contact") +
                " primary=" + (t == contact));
        }
        return hits;
    }

    private static bool IsLog(Component t)
    {
        // Matches the exact type name only, so subclasses are not counted as logs.
        return t != null && t.GetType().Name == "TreeLog";
    }

    /// <summary>
    /// Removes "(Clone)" so instance names match prefab names, for example when comparing against
    /// StubNames.
    /// </summary>
    private static string PrefabName(string name)
    {
        return name.Replace("(Clone)", "").Trim();
    }

    private static void RememberStub(Component t)
    {
        if (!(t is TreeBase)) return;
        if (StubPrefab?.GetValue(t) is GameObject stub && stub != null)
            StubNames.Add(PrefabName(stub.name));
    }

    /// <summary>
    /// Counts as a stump any IDestructible whose type is named TreeStump, or whose prefab name
    /// matches a recorded stub. It also counts any Destructible whose name contains "stump" or
    /// "stub", in any case.
    /// </summary>
    private static bool IsStump(Component t)
    {
        if (t == null || !(t is IDestructible)) return false;
        if (t.GetType().Name == "TreeStump") return true;
        string name = PrefabName(t.gameObject.name);
        if (StubNames.Contains(name)) return true;
        return t is Destructible &&
            (name.IndexOf("stump", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
             name.IndexOf("stub", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Requires the exact type name TreeBase, so subclasses only count if they are logs or stumps.
    /// </summary>
    private static bool IsTree(Component t)
    {
        return t != null && (t.GetType().Name == "TreeBase" || IsLog(t) || IsStump(t));
    }

    /// <summary>
    /// All four checks must pass: the target is not part of a building piece, not under a
    /// Character, PrivateArea.CheckAccess allows the point, and MjolnirProtectionApi.Allows agrees.
    /// </summary>
    private static bool Allowed(Player p, Component t, Vector3 point)
    {
        return t != null &&
            t.GetComponentInParent<Piece>() == null &&
            t.GetComponentInParent<Character>() == null &&
            PrivateArea.CheckAccess(point, 0f, false, true) &&
            MjolnirProtectionApi.Allows(p, t, point);
    }

    /// <summary>
    /// Picks where on the collider the hit lands. If the bounds come within 0.4 of the center (a
    /// squared distance of 0.16), a short downward ray from 0.35 above finds the spot directly
    /// under the impact. Primitive and convex colliders then use ClosestPoint, which Unity supports
    /// only for those shapes.
    /// </summary>
    private static Vector3 SurfacePoint(Collider col, Vector3 center)
    {
        Bounds bounds = col.bounds;
        if (bounds.SqrDistance(center) < 0.16f &&
            col.Raycast(new Ray(center + Vector3.up * 0.35f, Vector3.down), out RaycastHit down, 0.7f))
            return down.point;
        var mesh = col as MeshCollider;
        if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider ||
            (mesh != null && mesh.convex))
            return col.ClosestPoint(center);
        // Concave meshes: probe inward along each axis and keep the closest surface hit.
        Vector3 best = bounds.ClosestPoint(center);
        float bestDistance = float.PositiveInfinity;
        // Half the bounds diagonal plus 1 puts each ray origin outside the bounds, and a length of
        // twice that crosses the whole box.
        float reach = bounds.extents.magnitude + 1f;
        foreach (Vector3 axis in Axes)
        {
            Vector3 origin = bounds.center + axis * reach;
            if (!col.Raycast(new Ray(origin, -axis), out RaycastHit hit, reach * 2f)) continue;
            float d = (hit.point - center).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = hit.point; }
        }
        // If no probe hits, the closest point on the bounds is returned.
        return best;
    }

    /// <summary>
    /// Builds a HitData at the surface point and passes it to the target's own Damage. Returns true
    /// once the hit is sent. Returns false when the target is not IDestructible, access is refused,
    /// or a networked target has no valid ZDO or no owner yet. For an unowned object it requests
    /// ownership and returns false, so the caller's next pass retries it.
    /// </summary>
    private static bool Hit(Player p, Component t, Collider col, Vector3 center, float damage, bool chop)
    {
        if (col == null || !col.enabled || t == null) return false;
        if (!(t is IDestructible destructible)) return false;
        Vector3 point = SurfacePoint(col, center);
        if (!Allowed(p, t, point)) return false;

        // Only rocks and proxies go through this ownership route when mining. Other targets with
        // chop false skip it.
        if (!chop && (IsRock(t) || IsRockProxy(t)))
        {
            ZNetView view = t.GetComponentInParent<ZNetView>();
            if (view != null)
            {
                if (!view.IsValid() || view.GetZDO() == null) return false;
                if (view.GetZDO().GetOwner() == 0L)
                {
                    view.ClaimOwnership();
                    Debug.Log("[ENVIRONMENT][QUAKE][OWNER] requested unowned rock=" + t.gameObject.name);
                    return false;
                }
                Debug.Log("[ENVIRONMENT][QUAKE][ROUTE] rock=" + t.gameObject.name +
                    " section=" + col.name + " owner=" + view.GetZDO().GetOwner() +
                    " local=" + view.IsOwner() + " damage=" + damage);
            }
        }
        if (chop)
        {
            ZNetView view = t.GetComponentInParent<ZNetView>();
            if (view != null)
            {
                if (!view.IsValid() || view.GetZDO() == null) return false;
                if (view.GetZDO().GetOwner() == 0L)
                {
                    view.ClaimOwnership();
                    Debug.Log("[ENVIRONMENT][CLEAVER][OWNER] requested unowned resource=" + t.gameObject.name);
                    return false;
                }
                Debug.Log("[ENVIRONMENT][CLEAVER][ROUTE] resource=" + t.gameObject.name +
                    " owner=" + view.GetZDO().GetOwner() +
                    " local=" + view.IsOwner() + " damage=" + damage);
            }
        }

        // The hit points from the impact toward the surface, and falls back to straight down when
        // the surface point sits on the center.
        Vector3 dir = (point - center).normalized;
        if (dir.sqrMagnitude < 0.001f) dir = Vector3.down;
        var hit = new HitData
        {
            m_point = point,
            m_dir = dir,
            m_hitCollider = col,
            m_radius = 0f,
            m_toolTier = 4,
            m_pushForce = 0f,
            m_dodgeable = false,
            m_blockable = false,
            m_hitType = HitData.HitType.PlayerHit,
            m_itemLevel = (short)(p.RightItem != null ? p.RightItem.m_quality : 1)
        };
        if (chop)
        {
            hit.m_damage.m_chop = damage;
            if (IsStump(t))
            {
                // Stumps take plain damage instead of chop.
                hit.m_damage.m_chop = 0f;
                hit.m_damage.m_damage = damage;
            }
        }
        else
        {
            // Mining carries pickaxe damage and the Pickaxes skill. The item's world level is
            // clamped into the byte range before it is stored.
            hit.m_damage.m_pickaxe = damage;
            hit.m_skill = Skills.SkillType.Pickaxes;
            if (p.RightItem != null)
                hit.m_itemWorldLevel = (byte)Mathf.Clamp(p.RightItem.m_worldLevel, 0, 255);
        }
        // Records the player as the attacker of the hit.
        hit.SetAttacker(p);
        if (!chop && damage == 1f)
        {
            ZNetView view = t.GetComponentInParent<ZNetView>();
            Debug.Log("[ENVIRONMENT][QUAKE] prime rock=" + t.gameObject.name +
                " section=" + col.name +
                " validView=" + (view != null && view.IsValid()) +
                " localOwner=" + (view != null && view.IsValid() && view.IsOwner()) +
                " networkOwner=" + (view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L) +
                " point=" + point.ToString("F2"));
        }
        destructible.Damage(hit);
        return true;
    }
}
