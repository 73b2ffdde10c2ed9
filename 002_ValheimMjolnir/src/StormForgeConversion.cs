/*
 * Forges the Stormcaller at the Black Forge from a bound level-6 Mjolnir, an axe head item and a
 * level-5 staff, and keeps the item's icons in step. Register runs before every recipe list
 * rebuild. It builds or reuses a cloned prefab and inserts it into the ObjectDB item list, the
 * ObjectDB hash map and the scene prefab map. It creates the recipes once per ObjectDB and marks
 * them known for the local player. The recipe-panel postfix enables the craft button through
 * Ready, and the DoCrafting prefix routes to Craft, which swaps the ingredients for the new item.
 * Static caches hold the sprites, the recipes, the ObjectDB they belong to and the early prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

/// <summary>
/// Patching UpdateRecipeList makes Register run on every list refresh, so a new ObjectDB, for
/// example after loading another world, is picked up through the db comparison.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
static class StormForgeConversion
{
    internal const string Prefab = "FIT_Stormcaller";
    /// <summary>
    /// The sprites are decoded once. recipe, headRecipe and db are rebuilt only when
    /// ObjectDB.instance changes. holder is an inactive, persistent parent for cloned prefabs, and
    /// earlyPrefab is the prefab from RegisterEarly that Register reuses.
    /// </summary>
    static Sprite stormIcon, crownIcon; static Recipe recipe, headRecipe; static ObjectDB db; static GameObject holder, earlyPrefab;
    /// <summary>
    /// Below quality 8 this returns the base Stormcaller icon. At 8 it decodes the crown sprite
    /// from an embedded raw RGBA resource and caches it.
    /// </summary>
    internal static Sprite CrownIcon(int quality)
    {
        if (quality < 8) return Icon();
        if (crownIcon != null) return crownIcon;
        using (var s = typeof(StormForgeConversion).Assembly.GetManifestResourceStream("Storm79.CrownIcon41E.rgba"))
        using (var r = new BinaryReader(s))
        {
            var bytes = r.ReadBytes(128 * 128 * 4);
            // A resource shorter than 128×128×4 = 65536 bytes falls back to the base icon instead
            // of loading a partial texture.
            if (bytes.Length != 128 * 128 * 4) return Icon();
            // No mipmaps, so the raw data must be exactly one 128×128 RGBA32 level.
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(bytes); texture.Apply();
            crownIcon = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
            crownIcon.name = "Stormcaller Level 2 Crown Jewel"; return crownIcon;
        }
    }
    /// <summary>
    /// Decodes the base sprite from an embedded raw RGBA resource on the first call and returns the
    /// cached sprite afterwards, with its pivot at the centre.
    /// </summary>
    internal static Sprite Icon()
    {
        if (stormIcon != null) return stormIcon;
        using (var s = typeof(StormForgeConversion).Assembly.GetManifestResourceStream("Storm79.StormIcon78C.rgba"))
        using (var r = new BinaryReader(s))
        {
            var bytes = r.ReadBytes(128 * 128 * 4);
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.LoadRawTextureData(bytes); t.Apply();
            stormIcon = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f)); return stormIcon;
        }
    }
    /// <summary>
    /// Registers the prefab with Jotunn's item manager before a character loads; later calls return
    /// once earlyPrefab is set. The CustomItem constructor is found by reflection: the first one
    /// taking a GameObject then a bool, whose remaining parameters are reference types or have
    /// defaults.
    /// </summary>
    internal static void RegisterEarly(GameObject original)
    {
        if (earlyPrefab != null) return;
        GameObject prefab = earlyPrefab != null ? earlyPrefab : BuildPrefab(original);
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon() };
        var ctor = typeof(CustomItem).GetConstructors().FirstOrDefault(c =>
        {
            var p = c.GetParameters();
            return p.Length >= 2 && p[0].ParameterType == typeof(GameObject) && p[1].ParameterType == typeof(bool) &&
                p.Skip(2).All(x => !x.ParameterType.IsValueType || x.HasDefaultValue);
        });
        if (ctor == null) throw new InvalidOperationException("Stormcaller CustomItem constructor missing");
        // Argument 0 is the prefab and argument 1 is false; every later argument gets its declared
        // default, or null.
        var values = ctor.GetParameters().Select((a, n) => n == 0 ? (object)prefab : n == 1 ? false : a.HasDefaultValue ? a.DefaultValue : null).ToArray();
        // earlyPrefab is set only after AddItem succeeds, so a rejected item leaves the guard open
        // for another attempt.
        var item = (CustomItem)ctor.Invoke(values); if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jotunn rejected Stormcaller"); earlyPrefab = prefab; Debug.Log("Stormcaller registered with Jotunn before character load");
    }
    /// <summary>
    /// Clones the item under an inactive holder that persists across scene loads, so the copy is
    /// never live in the world. SharedData is shallow-copied with MemberwiseClone before any edit,
    /// so the name, stats and icons set here do not change the source item's shared data.
    /// </summary>
    static GameObject BuildPrefab(GameObject original)
    {
        if (holder == null) { holder = new GameObject("Stormcaller prefab holder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
        GameObject go = UnityEngine.Object.Instantiate(original, holder.transform); go.name = Prefab;
        ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData;
        // The drop prefab points at the clone, so dropped or saved instances resolve to the
        // Stormcaller and not to the source item.
        d.m_dropPrefab = go;
        d.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(d.m_shared, null);
        d.m_shared.m_name = "Stormcaller";
        d.m_shared.m_description = "Reforged from an owned axe head and a Level 5 Root Staff. Assembled at the Galdr Table.";
        d.m_shared.m_maxQuality = 8;
        d.m_shared.m_blockPower = 80f;
        d.m_shared.m_blockPowerPerLevel = 0f;
        d.m_shared.m_deflectionForce = 70f;
        d.m_shared.m_deflectionForcePerLevel = 0f;
        d.m_shared.m_timedBlockBonus = 2f;
        // Default quality is 7 of a maximum 8. Durability gains nothing per level, so it stays 550
        // at every quality.
        d.m_quality = 7;
        d.m_shared.m_canBeReparied = true;
        d.m_shared.m_maxDurability = 550f;
        d.m_shared.m_durabilityPerLevel = 0f;
        d.m_shared.m_blockPower = 30f;
        d.m_shared.m_blockPowerPerLevel = 0f;
        d.m_shared.m_deflectionForce = 40f;
        d.m_shared.m_deflectionForcePerLevel = 0f;
        d.m_shared.m_movementModifier = 0f;
        d.m_durability = 550f;
        // If the Battleaxe prefab exists, its item type, animation state and both attack templates
        // are copied.
        GameObject donor = PrefabManager.Instance.GetPrefab("Battleaxe");
        if (donor != null)
        {
            ItemDrop.ItemData.SharedData donorShared =
                donor.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData dst = d.m_shared;

            dst.m_itemType = donorShared.m_itemType;
            dst.m_animationState = donorShared.m_animationState;

            foreach (string field in new[] { "m_attack", "m_secondaryAttack" })
            {
                FieldInfo f = AccessTools.Field(dst.GetType(), field);
                object source = f.GetValue(donorShared);

                // Each attack is shallow-cloned before its stamina is set to 12, so the
                // Battleaxe's own attack objects are left untouched.
                if (source != null)
                {
                    object clone = AccessTools.Method(
                        typeof(object), "MemberwiseClone")
                        .Invoke(source, null);

                    FieldInfo stamina =
                        AccessTools.Field(clone.GetType(), "m_attackStamina");

                    if (stamina != null)
                        stamina.SetValue(clone, 12f);

                    f.SetValue(dst, clone);
                }
            }

            StormModel.BuildNativeStorm(go, donor);
            Debug.Log(
                "Stormcaller: native Battleaxe animation and attack templates applied");
        }
        else
        {
            Debug.LogWarning("Stormcaller: Battleaxe donor missing");
        }
        // Without the donor, only mesh filters with the named mesh, inactive children included, go
        // to StormModel.Apply.
        if (donor == null)
            foreach (MeshFilter m in go.GetComponentsInChildren<MeshFilter>(true))
                if (m.sharedMesh != null && m.sharedMesh.name == "Jalledex_Mjolnir_Mesh")
                    StormModel.Apply(m, true);
        return go;
    }
    static void Prefix() => Register();
    /// <summary>
    /// Returns quietly while no ObjectDB exists. Recipes are rebuilt only when the ObjectDB
    /// instance differs from db or no recipe exists, so repeated refreshes reuse them. Passing
    /// discover as false registers without touching the local player's known recipes.
    /// </summary>
    internal static void Register(bool discover = true)
    {
        ObjectDB currentDb = ObjectDB.instance;
        if (currentDb == null) return;
        StormReforgeFoundation.VerifyRegistration();
        StormCastRecipePreview.Ensure(currentDb);
        StormReforgeTrial.EnsureFinal(currentDb);
        var recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes").GetValue(currentDb) as List<Recipe>;
        if (recipes == null) return;
        var mjolnir = currentDb.GetItemPrefab("FIT_Mjolnir"); if (mjolnir == null) return;
        if (db != currentDb || recipe == null)
        {
            // The Black Forge is taken from existing recipes' crafting stations, matched by name
            // with any (Clone) suffix stripped.
            CraftingStation blackForge = recipes.Select(r => r.m_craftingStation).FirstOrDefault(x => x != null && x.gameObject.name.Replace("(Clone)", "") == "blackforge");
            if (blackForge == null) { Debug.LogWarning("Stormcaller: Black Forge station missing"); return; }
            var sourceNames = new[] { "FIT_Stormcaller_AxeHead", "FIT_Root_Staff", "FIT_Mjolnir" };
            var sources = sourceNames.Select(n => currentDb.GetItemPrefab(n)).ToArray();
            // Every early return here happens before db is assigned, so the next refresh retries
            // the whole build.
            if (sources.Any(x => x == null)) { Debug.LogWarning("Stormcaller: missing ingredient prefab"); return; }
            GameObject prefab = currentDb.GetItemPrefab(Prefab);
            // A missing prefab is added to both the item list and the hash map under the stable
            // hash of its name, so lookups by name and by hash both find it.
            if (prefab == null)
            {
                prefab = earlyPrefab != null ? earlyPrefab : BuildPrefab(mjolnir);
                var items = AccessTools.Field(typeof(ObjectDB), "m_items").GetValue(currentDb) as List<GameObject>;
                if (items == null) { Debug.LogError("Stormcaller: ObjectDB item list missing"); return; }
                items.Add(prefab);
                var byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(currentDb) as Dictionary<int, GameObject>;
                if (byHash == null) { Debug.LogError("Stormcaller: ObjectDB item hash map missing"); return; }
                byHash[Prefab.GetStableHashCode()] = prefab;
                Debug.Log("Stormcaller item hash registered");
            }
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon() };
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Stormcaller"; recipe.m_item = prefab.GetComponent<ItemDrop>(); recipe.m_amount = 1; recipe.m_enabled = false;
            recipe.m_craftingStation = blackForge;
            recipe.m_repairStation = blackForge;
            recipe.m_minStationLevel = 1;
            // Each ingredient costs one, and m_amountPerLevel of zero keeps that cost at every
            // level.
            int[] amounts = { 1, 1, 1 };
            recipe.m_resources = sources.Select((m, i) => new Piece.Requirement { m_resItem = m.GetComponent<ItemDrop>(), m_amount = amounts[i], m_amountPerLevel = 0 }).ToArray();
            var headSourceNames = new[] { "Gold", "Frostwood", "FrostCore" };
            var headSources = headSourceNames.Select(n => currentDb.GetItemPrefab(n)).ToArray();
            // The axe head recipe exists only when Gold, Frostwood and FrostCore all exist. Its
            // costs are 25, 10 and 5 in that order, and it is appended to the ObjectDB recipe
            // list.
            if (headSources.All(x => x != null))
            {
                headRecipe = ScriptableObject.CreateInstance<Recipe>();
                headRecipe.name = "Recipe_Stormcaller_AxeHead"; headRecipe.m_item = sources[0].GetComponent<ItemDrop>(); headRecipe.m_amount = 1; headRecipe.m_enabled = false;
                headRecipe.m_craftingStation = blackForge;
                headRecipe.m_minStationLevel = 1;
                int[] costs = { 25, 10, 5 };
                headRecipe.m_resources = headSources.Select((m, i) => new Piece.Requirement { m_resItem = m.GetComponent<ItemDrop>(), m_amount = costs[i], m_amountPerLevel = 0 }).ToArray();
                recipes.Add(headRecipe);
            }
            db = currentDb;
            Debug.Log("[REFORGE] retired prototype recipes disabled; local reforge trial registered separately");
        }
        var scene = ZNetScene.instance;
        if (scene != null)
        {
            var namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
            var recipeGameObject = recipe.m_item.gameObject;
            int stormHash = Prefab.GetStableHashCode();
            // The hash is added only when absent, so repeated calls never throw on a duplicate
            // key.
            if (namedPrefabs != null && !namedPrefabs.ContainsKey(stormHash)) namedPrefabs.Add(stormHash, recipeGameObject);
        }
        if (!discover) return;
        var p = Player.m_localPlayer; if (p == null) return;
        var known=AccessTools.Field(typeof(Player),"m_knownRecipes")?.GetValue(p) as HashSet<string>;
        var materials = AccessTools.Field(typeof(Player), "m_knownMaterial")?.GetValue(p) as HashSet<string>;
        // The axe head recipe becomes known once it is enabled and the player carries, or has
        // discovered as a material, any one of its resources, matched by shared name.
        if (known!=null && headRecipe!=null && headRecipe.m_enabled && headRecipe.m_resources.Any(r =>
            p.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name) ||
            (materials != null && materials.Contains(r.m_resItem.m_itemData.m_shared.m_name)))) known.Add("Stormcaller Axe Head");
        // Known recipes form a HashSet, so re-adding on every refresh has no effect.
        if (known != null && recipe.m_enabled && Owned(p) != null) known.Add("Stormcaller");
    }
    /// <summary>
    /// Compares against the cached recipe object, so another recipe for the same item does not
    /// count.
    /// </summary>
    internal static bool Selected(InventoryGui gui) => recipe != null && StormCraftSelection.RecipeOf(gui) == recipe;
    /// <summary>
    /// Finds the first item at exactly quality 6 whose prefab is FIT_Mjolnir and that is identified
    /// as Mjolnir and bound to this player. A level-7 Mjolnir does not qualify.
    /// </summary>
    internal static ItemDrop.ItemData Owned(Player p) => p.GetInventory().GetAllItems().FirstOrDefault(i =>
        i.m_quality == 6 && StormReforgeTrial.Prefab(i) == "FIT_Mjolnir" &&
        MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i, p));
    /// <summary>
    /// The no-cost cheat skips the station check in Craft.
    /// </summary>
    internal static bool Free(Player p) => p != null && p.NoCostCheat();
    internal static ItemDrop.ItemData Head(Player p)
    {
        return p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FIT_Stormcaller_AxeHead");
    }
    /// <summary>
    /// Only a staff at exactly quality 5 qualifies.
    /// </summary>
    internal static ItemDrop.ItemData Groot(Player p)
    {
        if (p == null) return null;
        return p.GetInventory().GetAllItems().FirstOrDefault(i =>
            StormGroot.Is(i) && i.m_quality == 5);
    }
    /// <summary>
    /// Both the craft button and Craft use this gate. It fails if the player already has a
    /// Stormbreaker according to StormRecallMemory.
    /// </summary>
    internal static bool Ready(Player p)
    {
        return p != null && recipe != null && recipe.m_enabled && !StormRecallMemory.HasStormbreaker(p) &&
            Owned(p) != null && Head(p) != null && Groot(p) != null;
    }
    /// <summary>
    /// Returning false skips the game's DoCrafting and true lets it run. Cast-preview and
    /// final-trial recipes go to StormReforgeTrial. Mjolnir crafting is blocked while a trial is
    /// active, the axe head recipe is always blocked, and unrelated recipes fall through to the
    /// game.
    /// </summary>
    internal static bool Craft(InventoryGui gui)
    {
        // A craft already in progress takes precedence over the current list selection.
        var active = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe")?.GetValue(gui) as Recipe;
        var selected = active ?? StormCraftSelection.RecipeOf(gui);
        if (StormCastRecipePreview.IsRecipe(selected))
        {
            StormReforgeTrial.CraftCast(Player.m_localPlayer); return false;
        }
        if (StormReforgeTrial.IsFinalRecipe(selected))
        {
            // For an in-progress craft the upgrade target comes from m_craftUpgradeItem, otherwise
            // from the selection. A null target means a fresh final craft.
            var target = active != null ? AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem")?.GetValue(gui) as ItemDrop.ItemData : StormCraftSelection.UpgradeOf(gui);
            if (target != null) StormReforgeTrial.UpgradeFinal(Player.m_localPlayer, target); else StormReforgeTrial.CraftFinal(Player.m_localPlayer);
            return false;
        }
        if (StormReforgeTrial.Active(Player.m_localPlayer) && selected?.m_item?.gameObject.name == "FIT_Mjolnir") return false;
        if (headRecipe != null && StormCraftSelection.RecipeOf(gui) == headRecipe) return false;
        if (!Selected(gui)) return true;
        var p = Player.m_localPlayer; if (!Ready(p)) return false;
        var station = p.GetCurrentCraftingStation();
        // Except under the no-cost cheat, the player must be at a blackforge station.
        if (!Free(p))
            if (station == null || station.gameObject.name.Replace("(Clone)", "") != "blackforge") return false;
        var inventory = p.GetInventory();
        var core = Owned(p);
        var head = Head(p);
        var groot = Groot(p);
        var registry = ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        // Crafting is refused when there is no registry or the registry has a live actor.
        if (registry == null || registry.LiveActor != null) return false;
        // The new item is cloned from the prefab's item data at quality 7 with 550 durability. It
        // copies the core's custom data into a new dictionary, gets a fresh identity GUID and
        // drops the quarantine entry.
        ItemDrop.ItemData weapon = recipe.m_item.m_itemData.Clone(); weapon.m_dropPrefab = recipe.m_item.gameObject; weapon.m_quality = 7;
        weapon.m_durability = 550f;
        weapon.m_customData = new Dictionary<string, string>(core.m_customData);
        weapon.m_crafterID = p.GetPlayerID();
        weapon.m_customData["com.jalledex.valheimmjolnir.id"] = Guid.NewGuid().ToString("N");
        weapon.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine");
        // The core is removed before the registry references are cleared and the weapon is added.
        // If AddItem fails, the core is put back and re-registered, and the staff and head are
        // kept.
        p.UnequipItem(core, false); inventory.RemoveItem(core);
        AccessTools.Method(registry.GetType(), "ClearCurrentReferences").Invoke(registry, null);
        if (!inventory.AddItem(weapon)) { inventory.AddItem(core); registry.RegisterInventoryToken(core, inventory, p, true); return false; }
        // The staff and head are consumed only after the weapon is safely in the inventory.
        p.UnequipItem(groot, false); inventory.RemoveItem(groot); inventory.RemoveItem(head);
        StormRecallMemory.Promote(p, core, weapon);
        registry.RegisterInventoryToken(weapon, inventory, p, true);
        p.Message(MessageHud.MessageType.Center, "Stormcaller forged");
        return false;
    }
}
/// <summary>
/// Runs after the recipe panel refreshes. Cast-preview and final-trial recipes use their own button
/// rules, and for the Stormcaller recipe the button follows Ready.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")] static class StormForgeButton
{
    static void Postfix(InventoryGui __instance)
    {
        if (StormCastRecipePreview.Selected(__instance)) { StormCastRecipePreview.Show(__instance); return; }
        if (StormReforgeTrial.IsFinal(__instance))
        {
            var target = StormCraftSelection.UpgradeOf(__instance);
            __instance.m_craftButton.interactable = target == null
                ? StormReforgeTrial.CanFinal(Player.m_localPlayer)
                : StormReforgeTrial.CanUpgradeFinal(Player.m_localPlayer, target);
            return;
        }
        if (!StormForgeConversion.Selected(__instance)) return;
        var p = Player.m_localPlayer;
        __instance.m_craftButton.interactable = StormForgeConversion.Ready(p);
        // Visible TextMeshPro and legacy UI labels reading Mjolnir, with or without the umlaut,
        // are relabelled to show the level 6 requirement. Rewriting an already relabelled label
        // leaves it unchanged.
        foreach (var label in __instance.GetComponentsInChildren<TMP_Text>(true))
            if (label.gameObject.activeInHierarchy)
            {
                string n = label.text;
                if (n == "Mjolnir" || n == "Mjölnir" || n == "Mjolnir (Lv 6)")
                    label.text = "Mjolnir (Lv 6)";
            }
        foreach (var label in __instance.GetComponentsInChildren<Text>(true))
            if (label.gameObject.activeInHierarchy)
            {
                string n = label.text;
                if (n == "Mjolnir" || n == "Mjölnir" || n == "Mjolnir (Lv 6)")
                    label.text = "Mjolnir (Lv 6)";
            }
    }
}
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")] static class StormForgeCraft
{
    /// <summary>
    /// Craft's return value decides whether the game's own crafting runs.
    /// </summary>
    static bool Prefix(InventoryGui __instance) => StormForgeConversion.Craft(__instance);
}
[HarmonyPatch(typeof(MjolnirReactiveIconPresenter), "GetSpriteForCurrentState")]
static class StormReactiveIcon
{
    /// <summary>
    /// __1 is the item argument. Stormcaller items get the base or crown icon by quality, and the
    /// original method is skipped.
    /// </summary>
    static bool Prefix(ItemDrop.ItemData __1, ref Sprite __result)
    {
        if (__1?.m_shared?.m_name != "Stormcaller") return true;
        __result = StormForgeConversion.CrownIcon(__1.m_quality);
        return false;
    }
    /// <summary>
    /// Harmony still runs this postfix after a skipped original. Mjolnir items that are not
    /// Stormbreakers get the tier icon for their quality.
    /// </summary>
    static void Postfix(ItemDrop.ItemData __1, ref Sprite __result)
    {
        if (__1 != null && !StormRecallMemory.IsStormbreaker(__1) && MjolnirItemIdentity.IsMjolnir(__1))
            __result = StormRunes.TierIcon(__result, __1.m_quality);
    }
}
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon", new Type[0])]
static class StormTierInventoryIcon
{
    /// <summary>
    /// Each part is logged once, whether it succeeds or fails, so frequent GetIcon calls do not
    /// flood the log.
    /// </summary>
    static readonly HashSet<string> loggedParts = new HashSet<string>();

    static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        if (__instance == null) return;

        string prefab = __instance.m_dropPrefab == null
            ? ""
            : __instance.m_dropPrefab.name.Replace("(Clone)", "");

        string sharedName = __instance.m_shared?.m_name;

        // Parts are matched by prefab name with (Clone) removed, or by shared display name.
        string part =
            prefab == "FIT_Stormcaller_AxeHead" || sharedName == "Stormcaller Axe Head"
                ? "AxeHead"
                : prefab == "FIT_Stormcaller_Mould" || sharedName == "Stormcaller Mould"
                    ? "ReforgeMold"
                    : prefab == "FIT_Stormcaller_Cast" || sharedName == "Stormcaller Cast"
                        ? "ReforgeCast"
                        : null;

        if (part != null)
        {
            try
            {
                Sprite sprite = StormModel.PartIcon(part);
                if (sprite != null)
                {
                    __result = sprite;

                    // The sprite is also written into the shared icons, so code reading m_icons
                    // directly sees it. The comparison avoids reallocating the array on every
                    // call.
                    if (__instance.m_shared != null &&
                        (__instance.m_shared.m_icons == null ||
                         __instance.m_shared.m_icons.Length != 1 ||
                         __instance.m_shared.m_icons[0] != sprite))
                    {
                        __instance.m_shared.m_icons = new[] { sprite };
                    }

                    if (loggedParts.Add(part))
                        Debug.Log("[REFORGE][ICON] prefab=" + prefab + " sprite=" + sprite.name);
                }
            }
            catch (Exception e)
            {
                if (loggedParts.Add(part))
                    Debug.LogWarning("[REFORGE][ICON ERROR] " + part + " " + e.Message);
            }

            return;
        }

        if (StormRecallMemory.IsStormbreaker(__instance))
        {
            __result = StormForgeConversion.CrownIcon(__instance.m_quality);
            return;
        }

        if (!StormRecallMemory.IsStormbreaker(__instance) &&
            (MjolnirItemIdentity.IsMjolnir(__instance) ||
             sharedName == "$item_jalledex_mjolnir"))
        {
            // Quality is clamped to 1–6, so a quality-8 item gets the tier-6 icon and quality 0
            // gets tier 1.
            __result = StormRunes.TierIcon(__result, Mathf.Clamp(__instance.m_quality, 1, 6));
        }
    }
}
