/*
 * Creates two material items, a mould and a cast, and offers checks and a console report for them.
 * RegisterEarly clones a donor item prefab for each part under one hidden holder object, rewrites
 * the clone's item data and hands it to Jotunn. VerifyRegistration checks whether both parts
 * reached ObjectDB and the ZNetScene prefab table. Audit, run from the console command, logs
 * matching items, prefabs, game types and nearby components without changing them. The two part
 * prefabs are static fields, so repeated calls reuse them rather than cloning again.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

internal static class StormReforgeFoundation
{
    internal const string CastPrefab = "FIT_Stormcaller_Cast";
    internal const string MoldPrefab = "FIT_Stormcaller_Mould";
    internal const int GuaranteedChance = 100;
    internal const int SecondChance = 50;
    internal const int ThirdChance = 25;
    internal const int CastBloodGold = 15;
    internal const int CastHammerTier = 6;
    internal const int CastForgeLevel = 4;
    internal const int FoundryFuel = 10;
    internal const int FinalGaldrLevel = 5;
    /// <summary>
    /// The two registered fields stay null until their part succeeds, so a failed part is tried
    /// again on the next RegisterEarly call; holder parents both clones.
    /// </summary>
    private static GameObject holder, registered, registeredMold;
    /// <summary>
    /// Last status string VerifyRegistration logged, kept so an unchanged result is not logged
    /// again.
    /// </summary>
    private static string lastStatus;
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    internal static void RegisterEarly()
    {
        if (holder == null)
        {
            holder = new GameObject("Stormcaller reforge prefab holder");
            // Clones parented under this inactive holder are inactive in the hierarchy, so they
            // exist only as templates and never act in the scene.
            holder.SetActive(false);
            // Keeps the holder, and with it both registered clones, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        // Each part has its own try block, so a failure registering the mould still lets the cast
        // be registered, and the error is only logged.
        try { if (registeredMold == null) { registeredMold = RegisterPart(MoldPrefab, "MoldAxe", "Stormcaller Mould", "An ancient stone mould for reforging Mjolnir.", FoundryFuel, 2f, "ReforgeMold"); } }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[REFORGE][MOLD ERROR] " + e); }
        try { if (registered == null) { registered = RegisterPart(CastPrefab, "AxeGoldUncooked", "Stormcaller Cast", "A prepared casting form for the Frost Foundry. Bound to its creator after reforging.", 1, 4f, "ReforgeCast"); } }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[REFORGE][CAST ERROR] " + e); }
    }
    /// <summary>
    /// Takes stack, weight and model for the new item; any exception, from a missing donor to
    /// Jotunn rejecting the item, reaches the caller's catch in RegisterEarly.
    /// </summary>
    private static GameObject RegisterPart(string prefab, string donorName, string label, string description, int stack, float weight, string model)
    {
        var donor = PrefabManager.Instance.GetPrefab(donorName);
        // Falls back to the "Stone" prefab when the named donor is absent; only if both are
        // missing does registration throw.
        if (donor == null) donor = PrefabManager.Instance.GetPrefab("Stone");
        if (donor == null) throw new InvalidOperationException("Reforge donor unavailable: " + donorName);
        var g = UnityEngine.Object.Instantiate(donor, holder.transform);
        // Renaming drops the "(Clone)" suffix Instantiate adds, so the object's name is the prefab
        // name the database lookups use.
        g.name = prefab;
        var item = g.GetComponent<ItemDrop>();
        // Only the mould is set to be picked up automatically; the cast keeps whatever its donor
        // had.
        if (prefab == MoldPrefab) item.m_autoPickup = true;
        var data = item.m_itemData;
        // Points the item's drop prefab at the clone rather than the donor, so dropped copies
        // spawn as the new part.
        data.m_dropPrefab = g;
        // MemberwiseClone makes a shallow copy of the donor's shared data, so the edits below
        // don't change the donor item; reference fields inside it still point at the donor's
        // objects.
        data.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(data.m_shared, null);
        var shared = data.m_shared;
        shared.m_name = label;
        shared.m_description = description;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = stack;
        shared.m_useDurability = false;
        // Clearing both damage sets, movement modifier and durability makes the clone act as a
        // plain material.
        shared.m_damages = default(HitData.DamageTypes);
        shared.m_damagesPerLevel = default(HitData.DamageTypes);
        shared.m_movementModifier = 0f;
        shared.m_maxQuality = 1;
        shared.m_weight = weight;
        data.m_stack = 1;
        data.m_quality = 1;
        // A fresh dictionary, so custom data written to this item is never shared with the
        // donor's.
        data.m_customData = new System.Collections.Generic.Dictionary<string, string>();
        // Crafter ID zero leaves the part without a creator.
        data.m_crafterID = 0L;
        StormModel.BuildReforgePart(g, model);
        // Logs the mould's pickup flag and the layer of each enabled, non-trigger collider, to
        // show what it can be touched through.
        if (prefab == MoldPrefab) UnityEngine.Debug.Log("[REFORGE][MOULD PICKUP] autoPickup=" + item.m_autoPickup + " colliderLayers=" + string.Join(",", g.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).Select(c => LayerMask.LayerToName(c.gameObject.layer))));
        // Finds a CustomItem constructor by shape: a GameObject then a bool, with every later
        // parameter either a reference type or one that has a default; First throws if none fits.
        var ctor = typeof(CustomItem).GetConstructors().First(c => { var p = c.GetParameters(); return p.Length >= 2 && p[0].ParameterType == typeof(GameObject) && p[1].ParameterType == typeof(bool) && p.Skip(2).All(x => !x.ParameterType.IsValueType || x.HasDefaultValue); });
        // Builds the argument list: the clone, false, then each remaining parameter's default
        // value, or null where it has none.
        var args = ctor.GetParameters().Select((a, n) => n == 0 ? (object)g : n == 1 ? false : (a.HasDefaultValue ? a.DefaultValue : null)).ToArray();
        // A rejected item aborts this part with an exception, so its field stays null and the next
        // RegisterEarly tries again.
        if (!ItemManager.Instance.AddItem((CustomItem)ctor.Invoke(args))) throw new InvalidOperationException("Jotunn rejected " + prefab);
        UnityEngine.Debug.Log("[REFORGE][PART] registered=" + prefab + " donor=" + donor.name + " unbound=true testOnly=true");
        return g;
    }
    internal static void VerifyRegistration()
    {
        // Does nothing until ObjectDB exists; ZNetScene may still be missing, and then both scene
        // checks report false.
        var db = ObjectDB.instance;
        if (db == null) return;
        var scene = ZNetScene.instance;
        FitLegacyNames.InstallAliases(db, scene);
        // Reads ZNetScene's private named-prefab table, keyed by each name's stable hash, which is
        // why the names below are hashed before ContainsKey.
        var named = scene == null ? null : AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as System.Collections.Generic.Dictionary<int, GameObject>;
        var status = "db=" + db.GetInstanceID() + " moldDB=" + (db.GetItemPrefab(MoldPrefab) != null) + " castDB=" + (db.GetItemPrefab(CastPrefab) != null) + " moldScene=" + (named != null && named.ContainsKey(StringExtensionMethods.GetStableHashCode(MoldPrefab))) + " castScene=" + (named != null && named.ContainsKey(StringExtensionMethods.GetStableHashCode(CastPrefab)));
        // Logs only when some flag changed, so repeated calls with the same result stay silent.
        if (status != lastStatus) { lastStatus = status; UnityEngine.Debug.Log("[REFORGE][REGISTER VERIFY] " + status); }
    }
    /// <summary>
    /// Case-insensitive substring test against any term; a null value never matches. Example:
    /// "SmelterFoundry" matches "foundry".
    /// </summary>
    private static bool Match(string value, params string[] terms) => value != null && terms.Any(t => value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
    private static string Describe(Component c) => c == null ? "null" : c.GetType().Name;
    private static string Signature(MethodInfo m) => m.ReturnType.Name + " " + m.Name + "(" + string.Join(",", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name)) + ")";
    /// <summary>
    /// Logs the fields a type declares itself, then the methods whose names contain any of the
    /// listed terms.
    /// </summary>
    private static void TypeInfo(Type t)
    {
        UnityEngine.Debug.Log("[REFORGE][TYPE] " + t.FullName + " fields=" + string.Join(", ", t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Select(f => f.FieldType.Name + " " + f.Name)));
        UnityEngine.Debug.Log("[REFORGE][METHODS] " + t.FullName + " " + string.Join("; ", t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => Match(m.Name, "spawn", "generate", "room", "fuel", "mold", "ore", "process", "update", "interact", "item", "destroy", "craft", "place", "queue", "save", "load", "rpc", "drop", "product", "output", "awake", "cook", "slot", "done", "status", "burn", "fuel")).Select(Signature)));
    }
    private static string FieldValue(Component c, FieldInfo f)
    {
        try
        {
            var v = f.GetValue(c);
            if (v == null) return "null";
            // Uses Unity's equality, so a destroyed object reports "null" instead of a name.
            if (v is UnityEngine.Object u) return u == null ? "null" : u.name;
            // Collections report only their count, not their contents.
            if (v is System.Collections.ICollection collection) return "count=" + collection.Count;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v.ToString();
            // Other values give just their type name, which keeps the log short.
            return t.Name;
        }
        catch { return "unreadable"; }
    }
    /// <summary>
    /// Logs every component on the object, then for components whose type name matches a term, logs
    /// the values of the fields whose names match a term.
    /// </summary>
    private static void Inspect(GameObject g)
    {
        if (g == null) return;
        // Null entries are filtered out before any type name is read.
        var comps = g.GetComponents<Component>().Where(c => c != null).ToArray();
        UnityEngine.Debug.Log("[REFORGE][PREFAB] " + g.name + " components=" + string.Join(",", comps.Select(Describe)));
        foreach (var c in comps.Where(c => Match(c.GetType().Name, "smelter", "foundry", "cookingstation", "mold", "dungeon", "room", "container", "itemstand", "craftingstation")))
        {
            var fields = c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            UnityEngine.Debug.Log("[REFORGE][VALUES] " + g.name + " " + c.GetType().Name + " " + string.Join("; ", fields.Where(f => Match(f.Name, "fuel", "mold", "ore", "item", "sec", "max", "conversion", "name", "room", "level", "dungeon", "template", "spawn", "output", "queue", "cook", "slot", "done", "status", "burn")).Select(f => f.Name + "=" + FieldValue(c, f))));
        }
    }
    internal static void Audit(Terminal context)
    {
        // The numbers in this line are fixed text; it prints them whatever the constants hold.
        UnityEngine.Debug.Log("[REFORGE][BEGIN] phase=read-only spec=100/50/25; cast=15 blood gold+mold+owned tier6; blackforge=4; foundryFuel=10; galdr=5");
        try
        {
            var local = Player.m_localPlayer; var db = ObjectDB.instance; var scene = ZNetScene.instance;
            // Needs ObjectDB, ZNetScene and a local player, so it runs only inside a loaded world.
            if (db == null || scene == null || local == null) { context.AddString("Enter a world before running fit_reforge_audit."); return; }
            // Reads ObjectDB's item list by reflection; if the field is missing or of another
            // type, the item scan is skipped.
            if (typeof(ObjectDB).GetField("m_items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(db) is System.Collections.Generic.List<GameObject> items)
                foreach (var item in items.Where(x => x != null))
                {
                    // Labels are localized when Localization exists, so a match can come from the
                    // prefab name or the label the player sees.
                    var id = item.GetComponent<ItemDrop>(); if (id == null) continue; var raw = id.m_itemData.m_shared.m_name; var label = Localization.instance == null ? raw : Localization.instance.Localize(raw);
                    if (Match(item.name, "gold", "frost", "mold", "cast", "stormbreaker") || Match(label, "blood gold", "liquid frost", "mold")) UnityEngine.Debug.Log("[REFORGE][ITEM] prefab=" + item.name + " label=" + label + " token=" + raw);
                }
            if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) is System.Collections.Generic.Dictionary<int, GameObject> named)
                foreach (var root in named.Values.Where(x => x != null).Where(x => Match(x.name, "foundry", "winding", "tunnel", "deepnorth", "galdr", "blackforge", "dungeon")).OrderBy(x => x.name).Take(250)) Inspect(root);
            // Scans every type in the assembly that defines Player, by name pattern plus four
            // exact names.
            foreach (var type in typeof(Player).Assembly.GetTypes().Where(t => Match(t.Name, "foundry", "smelter", "cookingstation", "mold", "dungeongenerator", "dungeondb") || t.Name == "Room" || t.Name == "RoomData" || t.Name == "RandomSpawn" || t.Name == "ItemStand").OrderBy(t => t.Name)) TypeInfo(type);
            UnityEngine.Debug.Log("[REFORGE][POSITION] " + local.transform.position);
            StormDungeonMoulds.Audit(local);
            // Lists up to 100 matching behaviours within 100 units of the player, nearest first.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(c => c != null && Vector3.Distance(c.transform.position, local.transform.position) < 100f && Match(c.GetType().Name, "foundry", "smelter", "cookingstation", "dungeongenerator", "room", "container", "itemstand")).OrderBy(c => Vector3.Distance(c.transform.position, local.transform.position)).Take(100))
                UnityEngine.Debug.Log("[REFORGE][NEARBY] type=" + c.GetType().Name + " object=" + c.gameObject.name + " parent=" + (c.transform.parent == null ? "none" : c.transform.parent.name) + " position=" + c.transform.position);
            // Repeats the ObjectDB presence check for both parts, to close the report.
            UnityEngine.Debug.Log("[REFORGE][END] castInObjectDB=" + (db.GetItemPrefab(CastPrefab) != null) + " moldInObjectDB=" + (db.GetItemPrefab(MoldPrefab) != null) + " readOnly=true");
            context.AddString("Stormcaller native integration audit written to LogOutput.log. No items or fuel changed.");
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[REFORGE][AUDIT ERROR] " + e); context.AddString("Audit incomplete; see LogOutput.log."); }
    }
}

/// <summary>
/// Console command that runs the read-only audit; it is flagged as a cheat and takes no options, so
/// its arguments are ignored.
/// </summary>
internal sealed class StormReforgeAuditCommand : ConsoleCommand
{
    public override string Name => "fit_reforge_audit";
    public override string Help => "Read-only Stormcaller dungeon and Foundry integration diagnostics";
    public override bool IsCheat => true;
    public override System.Collections.Generic.List<string> CommandOptionList() => new System.Collections.Generic.List<string>();
    public override void Run(string[] args, Terminal context) => StormReforgeFoundation.Audit(context);
}
