/*
 * Registers the Root Staff item by copying a donor club prefab, builds its workbench recipe once
 * every material prefab resolves, and uses Harmony patches to override per-quality costs, station
 * levels and damage. The GetAvailableRecipes patch is the driver: before the local player's list
 * is built it calls EnsureRecipe and the discovery helpers, and afterwards it adds upgrade recipes
 * for owned hammers. Recipe, db and the Requirements map are shared state: the cost and
 * station-level patches only act on the objects EnsureRecipe registered. RegisterEarly must
 * succeed first, because EnsureRecipe returns early until the prefab exists in ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.UI;

internal static class StormGroot
{
    /// <summary>
    /// Name is the display name that Is matches; Prefab is the GameObject name that EnsureRecipe
    /// looks up in ObjectDB.
    /// </summary>
    internal const string Prefab = "FIT_Root_Staff", Name = "Root Staff";
    internal const float MovementBonus = .10f;
    internal static GameObject PrefabObject;
    static GameObject holder;
    static ObjectDB db;
    internal static Recipe Recipe;
    static CraftingStation workbench;
    static string lastRegistration;
    /// <summary>
    /// Every per-quality table is read through Ix, so slot 0 holds quality 1 and slot 4 holds
    /// quality 5.
    /// </summary>
    internal static readonly int[] Dur = { 50, 70, 90, 110, 125 };
    internal static readonly int[] RootChance = { 20, 20, 30, 40, 50 }, HealChance = { 15, 15, 20, 25, 30 }, ProtectChance = { 20, 20, 30, 40, 50 }, HealPct = { 5, 5, 7, 9, 11 }, ProtectDuration = { 120, 120, 180, 240, 300 }, Regen = { 10, 10, 8, 6, 4 };
    /// <summary>
    /// Mats[q-1] and Amounts[q-1] are parallel by position, so quality 2 costs ElderBark=15 and
    /// Tar=5.
    /// </summary>
    static readonly string[][] Mats = { new[] { "FineWood", "RoundLog", "ElderBark", "Root" }, new[] { "ElderBark", "Tar" }, new[] { "YggdrasilWood", "Sap" }, new[] { "Blackwood", "Bloodstone" }, new[] { "Frostwood", "WrithanRoot" } };
    static readonly int[][] Amounts = { new[] { 10, 10, 5, 2 }, new[] { 15, 5 }, new[] { 15, 5 }, new[] { 15, 5 }, new[]{15,5} };
    /// <summary>
    /// Minimum workbench level per quality: quality 1 needs 3, quality 2 needs 4, and qualities 3
    /// to 5 need 5.
    /// </summary>
    static readonly int[] Levels = { 3, 4, 5, 5, 5 };
    /// <summary>
    /// Keyed by the Requirement objects built in EnsureRecipe, so the GetAmount patch only rewrites
    /// amounts for this recipe's resources.
    /// </summary>
    static readonly Dictionary<Piece.Requirement, int[]> Requirements = new Dictionary<Piece.Requirement, int[]>();
    /// <summary>
    /// Out-of-range qualities are clamped rather than rejected: q=0 gives index 0 and q=7 gives
    /// index 4.
    /// </summary>
    internal static int Ix(int q) { return Mathf.Clamp(q, 1, 5) - 1; }
    /// <summary>
    /// Matches the current display name, the older name "Groot", or the drop prefab's name.
    /// </summary>
    internal static bool Is(ItemDrop.ItemData i) { return i != null && i.m_shared != null && (i.m_shared.m_name == Name || i.m_shared.m_name == "Groot" || (i.m_dropPrefab && i.m_dropPrefab.name == Prefab)); }
    /// <summary>
    /// Quality 1 deals 70 blunt, the same as the base damage set in RegisterEarly; quality 2 and
    /// above deal 100.
    /// </summary>
    internal static int Melee(int q) { return q > 1 ? 100 : 70; }
    internal static int Shot(int q) { return q > 1 ? 50 : 35; }
    internal static int Level(int q) { return Levels[Ix(q)]; }
    internal static CraftingStation Station(int q) { return workbench; }
    /// <summary>
    /// "(Clone)" is stripped from both names so that a placed workbench instance matches the
    /// station object the recipe stores.
    /// </summary>
    internal static bool AtStation(Player p, int q) { var a = Station(q); var b = p?.GetCurrentCraftingStation(); return a != null && b != null && b.gameObject.name.Replace("(Clone)", "") == a.gameObject.name.Replace("(Clone)", ""); }
    /// <summary>
    /// Returns false for any requirement not registered here, so the GetAmount patch falls through
    /// to the native amount.
    /// </summary>
    internal static bool Amount(Piece.Requirement r, int q, out int value) { value = 0; int[] a; if (!Requirements.TryGetValue(r, out a)) return false; value = a[Ix(q)]; return true; }
    /// <summary>
    /// MemberwiseClone is protected, so it is called through reflection; the copy is shallow and
    /// nested objects stay shared.
    /// </summary>
    static object Clone(object o) { var m = AccessTools.Method(typeof(object), "MemberwiseClone"); return m.Invoke(o, null); }

    internal static void RegisterEarly()
    {
        // Calling this again after a successful registration has no effect.
        if (PrefabObject) return;
        var donor = PrefabManager.Instance.GetPrefab("Club");
        if (!donor) throw new InvalidOperationException("Club donor unavailable");
        // The holder is inactive, so the copied prefab under it never runs in the scene;
        // DontDestroyOnLoad keeps it across scene loads.
        holder = new GameObject("Root Staff prefab holder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        var prefab = UnityEngine.Object.Instantiate(donor, holder.transform); prefab.name = Prefab;
        var item = prefab.GetComponent<ItemDrop>().m_itemData; item.m_dropPrefab = prefab; item.m_shared = (ItemDrop.ItemData.SharedData)Clone(item.m_shared);
        var s = item.m_shared; s.m_name = Name; s.m_description = "Living wood. Melee can entangle and heal; blocking with Root Staff or the Shield of Roots alongside it may protect allies. Secondary attack fires a root. Regenerates while unequipped.";
        // The per-level growth fields are zeroed, so durability stays at 50 and damage varies only
        // through the GetDamage patch.
        s.m_movementModifier = MovementBonus; s.m_maxQuality = 5; s.m_maxDurability = 50; s.m_durabilityPerLevel = 0; s.m_useDurability = true; s.m_useDurabilityDrain = 1; s.m_durabilityDrain = 0; s.m_damages = new HitData.DamageTypes { m_blunt = 70 }; s.m_damagesPerLevel = new HitData.DamageTypes(); item.m_quality = 1; item.m_durability = 50;
        // If the model build throws, the item keeps the club's visuals and registration continues.
        try { StormModel.BuildGroot(prefab); }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Root Staff model fallback to Club: " + e.Message); }
        // The constructor is chosen by shape: a GameObject, then a bool, then only parameters that
        // are reference types or have defaults, so it can be called with defaults or nulls.
        var constructor = typeof(CustomItem).GetConstructors().First(c => { var p = c.GetParameters(); return p.Length >= 2 && p[0].ParameterType == typeof(GameObject) && p[1].ParameterType == typeof(bool) && p.Skip(2).All(x => !x.ParameterType.IsValueType || x.HasDefaultValue); });
        var arguments = constructor.GetParameters().Select((a, n) => n == 0 ? (object)prefab : n == 1 ? false : a.HasDefaultValue ? a.DefaultValue : null).ToArray();
        // PrefabObject is set only after Jotunn accepts the item, so a throw here leaves a later
        // call free to retry.
        if (!ItemManager.Instance.AddItem((CustomItem)constructor.Invoke(arguments))) throw new InvalidOperationException("Jotunn rejected Root Staff");
        PrefabObject = prefab;
        UnityEngine.Debug.Log("Root Staff registered with Jotunn; movementModifier=" + s.m_movementModifier + " (+10% equipped, all qualities)");
    }

    /// <summary>
    /// Looks up by exact prefab name first; the two fallbacks search by other names, and null marks
    /// the material as unresolved, which blocks the recipe.
    /// </summary>
    static GameObject MaterialPrefab(ObjectDB d, string name)
    {
        var found = d.GetItemPrefab(name); if (found) return found;
        if (name == "Bloodstone")
        {
            var static_bloodstone = d.GetItemPrefab("GemstoneRed"); if (static_bloodstone) return static_bloodstone;
            // Scans the private item list and compares localized display names without regard to
            // case.
            var items = AccessTools.Field(typeof(ObjectDB), "m_items")?.GetValue(d) as List<GameObject>; if (items == null) return null;
            return items.FirstOrDefault(g => g && g.GetComponent<ItemDrop>() && Localization.instance != null && Localization.instance.Localize(g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).Equals("Bloodstone", StringComparison.OrdinalIgnoreCase));
        }
        if (name == "WrithanRoot")
        {
            var items = AccessTools.Field(typeof(ObjectDB), "m_items")?.GetValue(d) as List<GameObject>; if (items == null) return null;
            // Accepts a prefab whose name contains both "writhan" and "root", or whose localized
            // name contains "Writhan Root".
            return items.FirstOrDefault(g => g && g.GetComponent<ItemDrop>() && ((g.name.IndexOf("writhan", StringComparison.OrdinalIgnoreCase) >= 0 && g.name.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0 ) || Localization.instance.Localize(g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).IndexOf("Writhan Root", StringComparison.OrdinalIgnoreCase) >= 0));
        }
        return null;
    }

    internal static bool IsRecipe(Recipe r) { return r != null && r.m_item != null && Is(r.m_item.m_itemData); }
    /// <summary>
    /// Produces text such as "ElderBark=15, Tar=5" for q=2, which the rule log prints next to the
    /// amounts the recipe actually reports.
    /// </summary>
    internal static string Costs(int q) { return q >= 1 && q <= 5 ? string.Join(", ", Mats[q - 1].Select((m, n) => m + "=" + Amounts[q - 1][n])) : "invalid quality"; }
    /// <summary>
    /// Skips a message identical to the previous one, so a retry that keeps failing logs only once.
    /// </summary>
    static void Registration(string message) { if (lastRegistration == message) return; lastRegistration = message; UnityEngine.Debug.Log("[Forged in Thunder 0.4.2Y][ROOT STAFF][REGISTER] " + message); }

    internal static void EnsureRecipe()
    {
        var d = ObjectDB.instance;
        // Does nothing until RegisterEarly's prefab is present in this ObjectDB.
        if (d == null || d.GetItemPrefab(Prefab) == null) return;
        var recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes")?.GetValue(d) as List<Recipe>; if (recipes == null) return;
        // Rebuilds when ObjectDB was replaced, when no recipe exists yet, or when the recipe has
        // been removed from the list.
        if (db != d || Recipe == null || !recipes.Contains(Recipe))
        {
            workbench = recipes.Select(r => r.m_craftingStation).FirstOrDefault(x => x != null && x.gameObject.name.Replace("(Clone)", "") == "piece_workbench");
            if (workbench == null) { Registration("BLOCKED: workbench not located"); return; }
            var resources = new List<Piece.Requirement>();
            var localAmounts = new Dictionary<Piece.Requirement, int[]>();
            var missing = new List<string>();
            // Each distinct material becomes one Requirement carrying a five-slot amount array;
            // ElderBark, for example, gets [5,15,0,0,0].
            foreach (var mat in Mats.SelectMany(x => x).Distinct())
            {
                var prefab = MaterialPrefab(d, mat); var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { missing.Add(mat); continue; }
                var amounts = new int[5]; for (int q = 0; q < 5; q++) { int i = Array.IndexOf(Mats[q], mat); if (i >= 0) amounts[q] = Amounts[q][i]; }
                // m_amount holds the quality-1 amount and can be 0; amounts for other qualities
                // come from the GetAmount patch.
                var req = new Piece.Requirement { m_resItem = drop, m_amount = amounts[0], m_amountPerLevel = 0 };
                resources.Add(req); localAmounts[req] = amounts;
            }
            // Nothing is changed on failure, so the previous Requirements and recipe stay in place
            // until a later call resolves every material.
            if (missing.Count > 0) { Registration("BLOCKED: unresolved prefabs: " + string.Join(", ", missing) + "; no incomplete recipe published; will retry"); return; }
            // Any existing Root Staff recipe is removed first, so the list never holds two of
            // them.
            recipes.RemoveAll(r => IsRecipe(r));
            // Requirements is replaced only after every material resolved, which drops keys from
            // an earlier build.
            Requirements.Clear(); foreach (var pair in localAmounts) Requirements[pair.Key] = pair.Value;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_RootStaff"; Recipe.m_item = d.GetItemPrefab(Prefab).GetComponent<ItemDrop>(); Recipe.m_amount = 1; Recipe.m_enabled = true;
            Recipe.m_craftingStation = workbench; Recipe.m_repairStation = workbench; Recipe.m_minStationLevel = 3; Recipe.m_resources = resources.ToArray();
            // Clearing lastRegistration makes sure the success line is logged even when it matches
            // an earlier message.
            recipes.Add(Recipe); db = d; lastRegistration = null;
            Registration("ObjectDB=" + d.GetInstanceID() + " active=" + recipes.Contains(Recipe) + " duplicates=" + recipes.Count(IsRecipe) + " station=" + workbench.gameObject.name + " resolved=" + string.Join(", ", resources.Select(r => r.m_resItem.gameObject.name)));
            for (int q = 1; q <= 5; q++)
            {
                // A separate copy per iteration keeps each log line's lambda tied to its own
                // quality.
                int tier = q;
                UnityEngine.Debug.Log("[Forged in Thunder 0.4.2Y][ROOT STAFF][RULE] quality=" + q + " stationLevel=" + Recipe.GetRequiredStationLevel(q) + " expected=" + Costs(q) + " actual=" + string.Join(", ", Recipe.m_resources.Where(r => r.GetAmount(tier) > 0).Select(r => r.m_resItem.gameObject.name + "=" + r.GetAmount(tier))));
            }
        }
        var p = Player.m_localPlayer;
        // Knowledge is granted only after a successful build on the current ObjectDB.
        if (p == null || Recipe == null || db != d || !recipes.Contains(Recipe)) return;
        var known = AccessTools.Field(typeof(Player), "m_knownRecipes")?.GetValue(p) as HashSet<string>;
        var materials = AccessTools.Field(typeof(Player), "m_knownMaterial")?.GetValue(p) as HashSet<string>;
        if (known == null) return;
        // Unlocks on the legacy "Groot" entry, on carrying a staff, or on carrying or having
        // discovered any material with a nonzero quality-1 amount; adding to the set twice has no
        // extra effect.
        if (known.Contains("Groot") || p.GetInventory().GetAllItems().Any(Is) ||
            Recipe.m_resources.Any(r => r.m_amount > 0 && (p.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name) ||
            (materials != null && materials.Contains(r.m_resItem.m_itemData.m_shared.m_name))))) known.Add(Name);
    }

    /// <summary>
    /// Requires quality 1 to 5, a recipe built for the current ObjectDB, and presence at the
    /// workbench; the station level is checked only when the no-cost cheat is off.
    /// </summary>
    internal static bool Valid(Player p, int q) { return p != null && q >= 1 && q <= 5 && Recipe != null && db == ObjectDB.instance && AtStation(p, q) && (p.NoCostCheat() || p.GetCurrentCraftingStation().GetLevel(true) >= Level(q)); }

    internal static int Quality(MethodBase m, object[] args, int fallback)
    {
        // Picks the first int parameter whose name contains "quality" and whose argument is
        // positive; a call passing 0 falls back, for example to the item's own quality.
        var p = m.GetParameters(); for (int i = 0; i < p.Length; i++) if (p[i].ParameterType == typeof(int) && p[i].Name.IndexOf("quality", StringComparison.OrdinalIgnoreCase) >= 0 && (int)args[i] > 0) return (int)args[i];
        return fallback;
    }
}
/// <summary>
/// Acts only for the local player: the prefix builds recipes and learns upgrades before the list is
/// made, and the postfix adds owned upgrades and logs the list state.
/// </summary>
[HarmonyPatch(typeof(Player), "GetAvailableRecipes")] static class GrootRecipeRegister { static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) { StormGroot.EnsureRecipe(); StormCastRecipePreview.Ensure(ObjectDB.instance); StormReforgeTrial.EnsureFinal(ObjectDB.instance); StormUpgradeDiscovery.Learn(__instance); } } static void Postfix(Player __instance, ref List<Recipe> __0) { if (__instance != Player.m_localPlayer) return; StormUpgradeDiscovery.IncludeOwnedUpgrades(__instance,__0); var s=__instance.GetCurrentCraftingStation(); StormGrootDiagnostics.Once("LIST","station="+(s==null?"none":s.gameObject.name)+" nocost="+__instance.NoCostCheat()+" available="+(__0!=null&&__0.Any(StormGroot.IsRecipe))+" carried="+StormGrootDiagnostics.Qualities(__instance)); } }

/// <summary>
/// Makes the next upgrade recipe visible and learnable for hammers the player owns and is bound to.
/// </summary>
internal static class StormUpgradeDiscovery
{
    static readonly FieldInfo Recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes"), Known = AccessTools.Field(typeof(Player), "m_knownRecipes");
    static string last;
    /// <summary>
    /// Requires the local player with a nonzero ID and an inventory.
    /// </summary>
    static bool Local(Player p){ return p != null && p == Player.m_localPlayer && p.GetPlayerID() != 0L && p.GetInventory() != null; }
    static string Prefab(ItemDrop.ItemData i){ return StormReforgeTrial.Prefab(i); }
    /// <summary>
    /// An item counts as owned only if it has custom data, lacks the quarantine key, and passes the
    /// binding check against this player.
    /// </summary>
    static bool Owned(Player p, ItemDrop.ItemData i){ return i != null && i.m_customData != null && !i.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") && ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(i, p); }
    static bool HammerRecipe(Recipe r){ return r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject.name == "FIT_Mjolnir"; }
    /// <summary>
    /// The final recipe must also carry a resource whose m_amountPerLevel equals the exact value
    /// checked here.
    /// </summary>
    static bool FinalRecipe(Recipe r){ return r != null && r.m_enabled && StormReforgeTrial.IsFinalRecipe(r) && r.m_resources != null && r.m_resources.Any(x=>x != null && x.m_amountPerLevel == StormReforgeTrial.FinalUpgradeMarker); }
    static bool Previous(Player p, Recipe r, int target)
    {
        if (!Local(p)) return false;
        // Target quality 4, for example, needs a bound hammer of quality 3 in the inventory.
        if (HammerRecipe(r) && target >= 2 && target <= 6) return p.GetInventory().GetAllItems().Any(i=>Prefab(i)=="FIT_Mjolnir" && i.m_quality==target-1 && Owned(p,i));
        // Target 8 of the final recipe needs a bound quality-7 "FIT_Stormcaller".
        if (FinalRecipe(r) && target == 8) return p.GetInventory().GetAllItems().Any(i=>Prefab(i)=="FIT_Stormcaller" && i.m_quality==7 && Owned(p,i));
        return false;
    }
    static IEnumerable<Recipe> ActiveRecipes()
    {
        var db = ObjectDB.instance; if (db == null) yield break;
        // Yields nothing when the recipe field cannot be read.
        foreach (var item in (Recipes != null && Recipes.GetValue(db) is List<Recipe> list)?list:new List<Recipe>()) yield return item;
    }
    static int Target(Player p, Recipe r)
    {
        // Tries the highest target first and returns 0 when no owned item qualifies.
        for (int q=8;q>=2;--q) if (Previous(p,r,q)) return q;
        return 0;
    }
    static bool CorrectStation(Player p, Recipe r)
    {
        var station=p.GetCurrentCraftingStation();
        return station!=null && r.m_craftingStation!=null && station.gameObject.name.Replace("(Clone)", "")==r.m_craftingStation.gameObject.name.Replace("(Clone)", "");
    }
    internal static void Learn(Player p)
    {
        // Legacy knowledge is migrated first; an item name is logged only when it is newly added
        // to the known set.
        if (!Local(p)) return; FitLegacyNames.MigrateKnowledge(p); var k = Known != null ? Known.GetValue(p) as HashSet<string> : null; if (k == null) return;
        foreach (var r in ActiveRecipes())
        {
            if (!HammerRecipe(r) && !FinalRecipe(r)) continue; int q=Target(p,r); if (q==0) continue;
            var n=r.m_item.m_itemData.m_shared.m_name; if(k.Add(n)) UnityEngine.Debug.Log("[PROGRESSION][RECIPE LEARNED] character="+p.GetPlayerID()+" item="+n+" nextQuality="+q);
        }
    }
    internal static void IncludeOwnedUpgrades(Player p, List<Recipe> available)
    {
        if(!Local(p)||available==null) return; var out_=new List<string>();
        foreach(var r in ActiveRecipes())
        {
            // A recipe is added only at its own crafting station and only once.
            if(!HammerRecipe(r)&&!FinalRecipe(r)) continue; int q=Target(p,r); if(q==0||!CorrectStation(p,r)) continue; if(!available.Contains(r)) available.Add(r);
            out_.Add(r.name+" target="+q+" visible=True requirements="+string.Join(",",r.m_resources.Where(x=>x!=null&&x.GetAmount(q)>0).Select(x=>x.m_resItem.gameObject.name+":"+x.GetAmount(q))));
        }
        // Logs only when the summary text changes, and never for an empty summary.
        var text=p.GetPlayerID()+" "+string.Join("; ",out_); if(text!=last){last=text;if(out_.Count>0)UnityEngine.Debug.Log("[PROGRESSION][UPGRADE LIST] "+text);}
    }
    internal static bool CanDiscover(Player p,Recipe r,int q){ return Previous(p,r,q) && CorrectStation(p,r); }
}
/// <summary>
/// The snapshot runs first and its errors are caught, so crafting proceeds with a null state; the
/// postfix runs last and learns again after the craft.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "DoCrafting", new Type[]{ typeof(Player) })]
static class StormUpgradeLearnAfterCraft { [HarmonyPriority(Priority.First)] static void Prefix(Player __0, out int[] __state) { __state = null; try { __state = StormMenuDiscovery.Snapshot(__0); } catch (Exception e) { UnityEngine.Debug.LogWarning("[PROGRESSION][MENU DISCOVERY] snapshot: " + e.Message); } } [HarmonyPriority(Priority.Last)] static void Postfix(Player __0, int[] __state){ StormUpgradeDiscovery.Learn(__0); StormMenuDiscovery.AfterCraft(__0, __state); } }
/// <summary>
/// Only turns a false result into true, and only for discovery calls where the bool parameter is
/// named "discover".
/// </summary>
[HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
static class StormUpgradeDiscoveryRequirements { [HarmonyPriority(Priority.Last)] static void Postfix(Player __instance, MethodBase __originalMethod, Recipe __0, bool __1, int __2, ref bool __result) { if (__result || __1 == false || !string.Equals(__originalMethod.GetParameters()[1].Name, "discover", StringComparison.OrdinalIgnoreCase)) return; if (StormUpgradeDiscovery.CanDiscover(__instance,__0,__2)) __result=true; } }

[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList", new Type[]{typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool)})]
static class GrootUpgradeListFilter
{
    static bool Prefix(Player __0, Recipe __1, ItemDrop.ItemData __2, bool __3)
    {
        // Recipe rows other than the staff's are left to the native code.
        if(!StormGroot.IsRecipe(__1)) return true;
        // A null item means a fresh craft (quality 1); otherwise the row upgrades to the next
        // quality, so quality 5 gives target 6, which is hidden.
        int target=__2==null?1:__2.m_quality+1;
        bool visible=target<=5&&StormGroot.AtStation(__0,target); StormGrootDiagnostics.Once("ROW-"+target,"target="+target+" visible="+visible+" nativeCanCraft="+__3+" nocost="+__0.NoCostCheat());
        // Returning false skips the native method, so the row is not added.
        return visible;
    }
}
/// <summary>
/// For a registered requirement the stored amount replaces the native one: ElderBark gives 15 at
/// quality 2 and 0 at quality 3.
/// </summary>
[HarmonyPatch(typeof(Piece.Requirement), "GetAmount", new Type[]{typeof(int)})] static class GrootAmounts { static bool Prefix(Piece.Requirement __instance, int __0, ref int __result){ int v; if(!StormGroot.Amount(__instance,__0,out v)) return true; __result=v; return false; } }
/// <summary>
/// Replaces the recipe's single minimum level with the per-quality Levels table.
/// </summary>
[HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel", new Type[] { typeof(int) })] static class GrootStationLevel { static void Postfix(Recipe __instance, int __0, ref int __result) { if (StormGroot.IsRecipe(__instance)) __result = StormGroot.Level(__0); } }
[HarmonyPatch] static class GrootDamage
{
    /// <summary>
    /// Patches every instance overload named GetDamage that returns DamageTypes.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "GetDamage" && m.ReturnType == typeof(HitData.DamageTypes)).Cast<MethodBase>();
    }
    static void Postfix(ItemDrop.ItemData __instance, MethodBase __originalMethod, object[] __args, ref HitData.DamageTypes __result)
    {
        // Replaces all damage with blunt only, using the quality found in the call's arguments or
        // the item's own quality.
        if (StormGroot.Is(__instance)) __result = new HitData.DamageTypes { m_blunt = StormGroot.Melee(StormGroot.Quality(__originalMethod, __args, __instance.m_quality)) };
    }
}
