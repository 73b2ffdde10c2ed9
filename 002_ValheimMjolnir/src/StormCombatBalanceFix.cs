/*
 * Raises the local player's animator speed by 1.15 for Mjolnir melee attacks and for a separately
 * timed slam, and the slam takes precedence. StormSlamSwingSpeed.Begin first asks StormMeleeSpeed
 * to give up its boost, and the melee postfix stands down while a slam owner is set. Both classes
 * record the speed before boosting and restore it only if the animator still runs at their own
 * boosted value, so a speed set elsewhere is left alone. Other Harmony patches hide the returning
 * hammer's colliders during the camera check, and replace recipe icons, card text, tooltips and
 * grid quality labels for the upgrade items. StormCastRecipePreview.Ensure must register its
 * recipe before Selected, IsRecipe or Show can match it.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

// A 1.15x swing-speed increase is applied to Mjolnir's ordinary melee, and to the timed
// overhead blunt slam using the attached animator's ZSyncAnimation.
internal static class StormSlamSwingSpeed
{
    /// <summary>
    /// Begin returns this value when the boost is applied and 1 when it is not. For example, a
    /// baseline speed of 1.0 becomes 1.15.
    /// </summary>
    internal const float Multiplier = 1.15f;
    /// <summary>
    /// Player whose animator currently holds the slam boost. StormMeleeSpeed.Postfix skips this
    /// player while it is set.
    /// </summary>
    private static Player owner;
    /// <summary>
    /// Network pose state, kept apart from the slam boost. NetworkSwing sets it and
    /// NetworkPoseActive reads it.
    /// </summary>
    private static Player networkOwner;
    private static ItemDrop.ItemData networkItem;
    private static float networkUntil;
    private static readonly FieldInfo animatorField =
        AccessTools.Field(typeof(Character), "m_animator");
    private static Animator animator;
    private static ZSyncAnimation sync;
    /// <summary>
    /// Speed before the boost, and the boosted value. End restores the baseline only while the
    /// animator still runs at the boosted value.
    /// </summary>
    private static float baseline;
    private static float applied;

    internal static bool ActiveFor(Player p) =>
        owner != null && owner == p;

    /// <summary>
    /// True only for the same player holding the same right-hand item object, alive and not
    /// teleporting, before the window closes.
    /// </summary>
    internal static bool NetworkPoseActive(Player p)
    {
        return p != null && p == networkOwner && p.RightItem == networkItem &&
               !p.IsDead() && !p.IsTeleporting() && Time.time < networkUntil;
    }

    internal static void NetworkSwing(Player p, float impactDelay)
    {
        networkOwner = p;
        networkItem = p.RightItem;
        // The window is impactDelay plus 0.65 s, but never less than 1.8 s. An impactDelay of 1.5
        // gives 2.15 s; an impactDelay of 0.5 gives 1.15 s, so 1.8 s is used instead.
        networkUntil = Time.time + Mathf.Max(1.8f, impactDelay + 0.65f);
    }

    internal static float Begin(Player p)
    {
        // Clears any earlier boost first, so calling Begin twice never multiplies an already
        // boosted speed.
        End();
        if (p == null) return 1f;
        // Without this step, the baseline read below could be the melee-boosted speed, and the
        // slam would stack on it: 1.0 would become 1.15 and then 1.3225.
        StormMeleeSpeed.ReleaseForSlam(p);
        // Yields null when the field was not found, because of the null-conditional operator, and
        // the method then returns 1.
        var candidateAnimator = animatorField?.GetValue(p) as Animator;
        var candidateSync = p.GetZAnim();
        // A zero or negative speed, such as a paused animator, gets no boost and leaves the state
        // unset.
        if (candidateAnimator == null || candidateSync == null || candidateAnimator.speed <= 0f)
            return 1f;
        owner = p;
        animator = candidateAnimator;
        sync = candidateSync;
        baseline = candidateAnimator.speed;
        applied = baseline * Multiplier;
        try
        {
            // If this throws, End clears the state. The animator normally still runs at the
            // baseline, so End's equality check skips the restore.
            candidateSync.SetSpeed(applied);
            return Multiplier;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SLAM][SPEED] unavailable: " + ex.Message);
            End();
            return 1f;
        }
    }

    internal static void Tick(Player p)
    {
        // Does nothing for other players or after End. During a slam it reapplies the boost
        // whenever something has changed the speed.
        if (!ActiveFor(p) || animator == null || sync == null) return;
        try
        {
            if (!Mathf.Approximately(animator.speed, applied)) sync.SetSpeed(applied);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SLAM][SPEED] update failed: " + ex.Message);
        }
    }

    internal static void End()
    {
        // Copies are taken so that the static state is cleared before the restore, even if the
        // restore throws. ActiveFor is false from here on.
        var restoreAnimator = animator;
        var restoreSync = sync;
        var oldBaseline = baseline;
        var oldApplied = applied;
        owner = null; animator = null; sync = null;
        // If other code has changed the speed since the boost, that newer value is kept.
        if (restoreAnimator == null || !Mathf.Approximately(restoreAnimator.speed, oldApplied))
            return;
        try
        {
            if (restoreSync != null) restoreSync.SetSpeed(oldBaseline);
            else restoreAnimator.speed = oldBaseline;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SLAM][SPEED] restore failed: " + ex.Message);
            // Falls back to setting the animator directly when the synced call fails.
            restoreAnimator.speed = oldBaseline;
        }
    }
}

/// <summary>
/// This postfix runs after UpdateAttack for every humanoid, but it acts only on the local player.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UpdateAttack")]
internal static class StormMeleeSpeed
{
    /// <summary>
    /// The boosted player and animator pair marks where the boost lives. baseSpeed is the value
    /// that Restore writes back.
    /// </summary>
    private static Player boosted;
    private static Animator animator;
    private static float baseSpeed;
    private static float applied;
    private static readonly FieldInfo CurrentAttack =
        AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    private static readonly FieldInfo AnimatorField =
        AccessTools.Field(typeof(Character), "m_animator");

    /// <summary>
    /// Called by StormSlamSwingSpeed.Begin, so that the slam reads an unboosted baseline.
    /// </summary>
    internal static void ReleaseForSlam(Player p)
    {
        if (boosted == p) Restore();
    }

    private static void Restore()
    {
        // Restores only if the speed is still the boosted value. The fields are cleared in either
        // case.
        if (animator != null && Mathf.Approximately(animator.speed, applied))
        {
            // Uses the player's synced animation when a player is known, and otherwise sets the
            // animator directly.
            if (boosted != null) boosted.GetZAnim()?.SetSpeed(baseSpeed);
            else animator.speed = baseSpeed;
        }
        boosted = null;
        animator = null;
    }

    private static void Postfix(Humanoid __instance)
    {
        var p = __instance as Player;
        if (p == null || p != Player.m_localPlayer) return;
        // The slam owns the animator speed for now.
        if (StormSlamSwingSpeed.ActiveFor(p)) return;
        var a = AnimatorField?.GetValue(p) as Animator;
        // The boost needs a live animator, a living player, the item passing IsStormbreaker, a
        // current attack object, InAttack, and no active blunt slam pose.
        var active = a != null && !p.IsDead() && StormRecallMemory.IsStormbreaker(p.RightItem) &&
                     CurrentAttack?.GetValue(p) != null && p.InAttack() &&
                     !StormBluntSlamPose.ActiveFor(p);
        if (!active)
        {
            if (boosted == p) Restore();
            return;
        }

        // For a new player or animator, the old boost is restored and a fresh baseline is taken.
        if (boosted != p || animator != a)
        {
            Restore();
            boosted = p;
            animator = a;
            baseSpeed = a.speed;
        }
        else if (!Mathf.Approximately(a.speed, applied))
        {
            // A speed that differs from the boosted value was set elsewhere and becomes the new
            // base. For example, if the game sets 0.8, the boost becomes 0.92 instead of reusing a
            // stale 1.15.
            baseSpeed = a.speed;
        }

        applied = baseSpeed * 1.15f;
        // Writes only on a change, so an unchanged frame makes no SetSpeed call.
        if (!Mathf.Approximately(a.speed, applied))
            p.GetZAnim()?.SetSpeed(applied);
    }
}

// While the local player's Mjolnir is returning, its colliders are disabled for the camera
// position check and enabled again afterwards.
[HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
internal static class StormCameraObstructionFix
{
    /// <summary>
    /// __state holds exactly the colliders that this prefix disabled, or null when it did nothing.
    /// </summary>
    private static void Prefix(out Collider[] __state)
    {
        __state = null;
        var actor = StormReturnCamera.ReturningActor;
        if (actor == null || actor.Owner != Player.m_localPlayer || !actor.IsReturning) return;
        // Only colliders that were already enabled are collected, including those on inactive
        // children. Colliders that were off stay off afterwards.
        __state = actor.GetComponentsInChildren<Collider>(true)
            .Where(c => c != null && c.enabled).ToArray();
        foreach (var collider in __state) collider.enabled = false;
    }

    /// <summary>
    /// The finalizer runs even if GetCameraPosition throws. Returning __exception passes it on
    /// unchanged, and destroyed colliders are skipped.
    /// </summary>
    private static System.Exception Finalizer(Collider[] __state, System.Exception __exception)
    {
        if (__state != null)
            foreach (var collider in __state)
                if (collider != null) collider.enabled = true;
        return __exception;
    }
}

// The selected recipe entry is read reflectively; its Recipe and upgrade item are found by type.
internal static class StormCraftSelection
{
    private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
    private static readonly FieldInfo selected =
        typeof(InventoryGui).GetField("m_selectedRecipe", Flags);
    private static readonly FieldInfo icon =
        typeof(InventoryGui).GetField("m_recipeIcon", Flags);
    /// <summary>
    /// Reflected members are cached for the runtime type of the selected entry and rebuilt when
    /// that type changes.
    /// </summary>
    private static System.Type pairType;
    private static System.Reflection.PropertyInfo recipeProperty;
    private static System.Reflection.PropertyInfo itemProperty;
    private static System.Reflection.FieldInfo recipeField;
    private static System.Reflection.FieldInfo itemField;

    /// <summary>
    /// Refreshes the member cache as a side effect. RecipeOf and UpgradeOf rely on it before they
    /// read the cached members.
    /// </summary>
    private static object Pair(InventoryGui gui)
    {
        var value = selected?.GetValue(gui);
        if (value == null) return null;
        var type = value.GetType();
        if (type != pairType)
        {
            pairType = type;
            // Members are matched by type, not by name, and the first match wins. Indexers are
            // excluded because GetValue would need index arguments.
            recipeProperty = type.GetProperties(Flags).FirstOrDefault(x =>
                x.PropertyType == typeof(Recipe) && x.GetIndexParameters().Length == 0);
            itemProperty = type.GetProperties(Flags).FirstOrDefault(x =>
                x.PropertyType == typeof(ItemDrop.ItemData) && x.GetIndexParameters().Length == 0);
            recipeField = type.GetFields(Flags).FirstOrDefault(x => x.FieldType == typeof(Recipe));
            itemField = type.GetFields(Flags).FirstOrDefault(x => x.FieldType == typeof(ItemDrop.ItemData));
        }
        return value;
    }

    internal static Recipe RecipeOf(InventoryGui gui)
    {
        var value = Pair(gui);
        if (value == null) return null;
        // A property that is missing or null falls back to the field of the same type.
        var result = recipeProperty?.GetValue(value);
        if (result == null) result = recipeField?.GetValue(value);
        return result as Recipe;
    }

    /// <summary>
    /// Returns the entry's ItemData member, or null when there is no selection or the member is
    /// null.
    /// </summary>
    internal static ItemDrop.ItemData UpgradeOf(InventoryGui gui)
    {
        var value = Pair(gui);
        if (value == null) return null;
        var result = itemProperty?.GetValue(value);
        if (result == null) result = itemField?.GetValue(value);
        return result as ItemDrop.ItemData;
    }

    internal static UnityEngine.UI.Image IconOf(InventoryGui gui)
    {
        return icon?.GetValue(gui) as UnityEngine.UI.Image;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class StormCraftCardRune
{
    /// <summary>
    /// Replaces the selected recipe's icon. It returns early on any missing recipe, item, shared
    /// data or icon image.
    /// </summary>
    private static void Postfix(InventoryGui __instance)
    {
        var r = StormCraftSelection.RecipeOf(__instance);
        if (r == null || r.m_item == null) return;
        var d = r.m_item.m_itemData;
        if (d == null || d.m_shared == null) return;
        var image = StormCraftSelection.IconOf(__instance);
        if (image == null) return;
        // Stormcaller always gets the conversion icon, whatever tier is selected.
        if (r.m_item.gameObject.name == "FIT_Stormcaller")
        {
            image.sprite = StormForgeConversion.Icon();
            return;
        }
        if (r.m_item.gameObject.name != "FIT_Mjolnir") return;
        var selected = StormCraftSelection.UpgradeOf(__instance);
        // The tier is the upgrade quality plus one, kept between 1 and 6. Quality 2 gives tier 3;
        // quality 6 gives 7, which is clamped to 6; no selected item gives tier 1.
        var tier = selected == null ? 1 : Mathf.Clamp(selected.m_quality + 1, 1, 6);
        var icons = d.m_shared.m_icons;
        // The first icon is the source for every tier icon.
        if (icons == null || icons.Length == 0 || icons[0] == null) return;
        var sprite = StormRunes.TierIcon(icons[0], tier);
        image.sprite = sprite;
    }
}

// Registers a level-4 Black Forge recipe for the Stormcaller Cast (mould, 15 Gold and Mjolnir)
// and makes it known to the local player at the Black Forge while a mould is carried.
internal static class StormCastRecipePreview
{
    /// <summary>
    /// The ObjectDB that holds the preview. A different instance causes the recipe to be built
    /// again.
    /// </summary>
    private static ObjectDB db;
    private static Recipe preview;

    internal static void Ensure(ObjectDB d)
    {
        if (d == null) return;
        if (db != d || preview == null)
        {
            var recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes")?.GetValue(d) as System.Collections.Generic.List<Recipe>;
            if (recipes == null) return;
            // The forge station is found through existing recipes, with "(Clone)" stripped. If no
            // recipe uses it, Ensure returns and tries again on the next call.
            var forge = recipes.Select(x => x.m_craftingStation).FirstOrDefault(x => x != null && x.gameObject.name.Replace("(Clone)", "") == "blackforge");
            var cast = d.GetItemPrefab("FIT_Stormcaller_Cast");
            var mould = d.GetItemPrefab("FIT_Stormcaller_Mould");
            var gold = d.GetItemPrefab("Gold");
            var mine = d.GetItemPrefab("FIT_Mjolnir");
            if (forge == null || cast == null || mould == null || gold == null || mine == null)
                return;
            preview = ScriptableObject.CreateInstance<Recipe>();
            preview.name = "Recipe_Stormcaller_Cast_Preview";
            preview.m_item = cast.GetComponent<ItemDrop>();
            preview.m_amount = 1;
            preview.m_enabled = true;
            preview.m_craftingStation = forge;
            preview.m_minStationLevel = 4;
            // Index 1 is Gold, so it costs 15; the mould and Mjolnir cost 1 each. No per-level
            // amount is added.
            preview.m_resources = new[] { mould, gold, mine }.Select((x, i) => new Piece.Requirement {
                m_resItem = x.GetComponent<ItemDrop>(), m_amount = i == 1 ? 15 : 1, m_amountPerLevel = 0
            }).ToArray();
            recipes.Add(preview);
            db = d;
            // Resetting last makes the next Show log its state line.
            last = null;
            UnityEngine.Debug.Log("[REFORGE][CAST PREVIEW] registered Black Forge level 4, mould + 15 Gold + owned level 6 Mjolnir; local crafting trial enabled");
        }
        var p = Player.m_localPlayer;
        if (p == null) return;
        var inv = p.GetInventory();
        var station = p.GetCurrentCraftingStation();
        // The recipe is taught only at the Black Forge, and only when the player carries a mould
        // or has the no-cost cheat on. Add is called through reflection with the cast's shared
        // name.
        if (station == null || station.gameObject.name.Replace("(Clone)", "") != "blackforge") return;
        if (p.NoCostCheat() || inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FIT_Stormcaller_Mould"))
            AccessTools.Field(typeof(Player), "m_knownRecipes")?.GetValue(p)?.GetType().GetMethod("Add")?.Invoke(
                AccessTools.Field(typeof(Player), "m_knownRecipes")?.GetValue(p), new object[] { preview.m_item.m_itemData.m_shared.m_name });
    }

    internal static bool Selected(InventoryGui gui) => IsRecipe(StormCraftSelection.RecipeOf(gui));
    /// <summary>
    /// Stays false until Ensure has built the preview.
    /// </summary>
    internal static bool IsRecipe(Recipe r) => preview != null && r == preview;

    /// <summary>
    /// Rewrites the card text, enables crafting per StormReforgeTrial.CanCast, shows Mjolnir's
    /// icons as tier 6, relabels its title and logs the state.
    /// </summary>
    internal static void Show(InventoryGui gui)
    {
        StormReforgeCard.ApplyCard(gui);
        gui.m_craftButton.interactable = StormReforgeTrial.CanCast(Player.m_localPlayer);
        var mine = ObjectDB.instance?.GetItemPrefab("FIT_Mjolnir");
        var icons = mine == null ? null : mine.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
        if (icons != null && icons.Length > 0 && icons[0] != null)
        {
            var source = icons[0]; var tier1 = StormRunes.TierIcon(source, 1); var tier6 = StormRunes.TierIcon(source, 6);
            foreach (var image in gui.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                // Only active images showing the base or tier-1 icon are candidates.
                if (!image.gameObject.activeInHierarchy || (image.sprite != source && image.sprite != tier1)) continue;
                // Only replace an icon inside a nearby container that shows Mjolnir's title
                // and holds no other Mjolnir icon.
                var cursor = image.transform.parent;
                // Climbs at most three ancestors, and never past the GUI root.
                for (int depth = 0; depth < 3 && cursor != null && cursor != gui.transform; depth++, cursor = cursor.parent)
                {
                    if (!cursor.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.gameObject.activeInHierarchy &&
                            (t.text == "Mjolnir" || t.text == "Mjölnir" || t.text == "Mjolnir (Lv 6)")))
                        continue;
                    // A container with more than one matching icon is skipped, so that a
                    // neighbouring icon is not changed by mistake.
                    if (cursor.GetComponentsInChildren<UnityEngine.UI.Image>(true)
                            .Count(x => x.sprite == source || x.sprite == tier1) > 1) continue;
                    image.sprite = tier6;
                    break;
                }
            }
        }
        var p = Player.m_localPlayer; if (p == null) return;
        var inv = p.GetInventory(); var st = p.GetCurrentCraftingStation();
        var owned = StormForgeConversion.Owned(p) != null;
        // All three known title spellings are rewritten to one label.
        foreach (var t in gui.GetComponentsInChildren<TMPro.TMP_Text>(true))
            if (t.gameObject.activeInHierarchy && (t.text == "Mjolnir" || t.text == "Mjölnir" || t.text == "Mjolnir (Lv 6)"))
                t.text = "Mjolnir (Lv. 6)";
        // A state summary with station, level, ownership, mould and gold stack counts, and the
        // cheat flag.
        string s = "station=" + (st == null ? "none" : st.gameObject.name) + " level=" + (st == null ? 0 : st.GetLevel(true)) +
            " ownedLv6=" + owned +
            " mould=" + inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FIT_Stormcaller_Mould").Sum(i => i.m_stack) +
            " gold=" + inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Gold").Sum(i => i.m_stack) +
            " nocost=" + p.NoCostCheat() + " executionLocked=false";
        // Logs only when the summary changes, which avoids one line per frame. last is updated
        // inside the same expression.
        if (last != s) UnityEngine.Debug.Log("[REFORGE][CAST PREVIEW] " + (last = s));
    }
    private static string last;
}

internal static class StormReforgeCard
{
    /// <summary>
    /// Matches on the prefab name with "(Clone)" removed or on the shared name. It returns null for
    /// other items, so callers keep their own text.
    /// </summary>
    internal static string Text(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return null;
        string prefab = item.m_dropPrefab == null ? "" : item.m_dropPrefab.name.Replace("(Clone)", "");
        string name = item.m_shared.m_name;
        string text;
        if (prefab == "FIT_Stormcaller_Cast" || name == "Stormcaller Cast")
            text =
                "The reforged metal of Mjolnir, prepared for the Frost Foundry. A greater weapon is beginning to take shape.\n" +
                "<color=#94D68A>Next step: Stormcaller Axe Head</color>\n\n" +
                "Liquid Frost: <color=orange>10</color> total\n" +
                "Cooling time: <color=orange>100s</color> while fueled\n" +
                "Ownership: Bound to the original Mjolnir owner.";
        else if (prefab == "FIT_Stormcaller_Mould" || name == "Stormcaller Mould")
            text =
                "An ancient stone mould discovered in the Winding Tunnels. Its shape hints at a weapon yet to be forged.\n" +
                "<color=#94D68A>Next step: Stormcaller Cast</color>\n" +
                "Black Forge level 4: this mould, 15 Bloodgold and an owned level 6 Mjolnir (consumed).\n" +
                "Ownership: Unbound; freely tradeable.";
        else if (prefab == "FIT_Stormcaller_AxeHead" || name == "Stormcaller Axe Head")
            text =
                "A finished metal head awaiting living wood. Something powerful stirs within the forged metal.\n" +
                "<color=#94D68A>Next step: Assemble Stormcaller</color>\n" +
                "Combine with a Level 5 Root Staff at a level 5 Galdr Table.\n" +
                "Ownership: Bound to the original Mjolnir owner.";
        else
            return null;
        // The weight uses invariant culture with one decimal, so 2.5 gives "2.5" and 12 gives
        // "12.0" in any locale.
        return text + "\n\nWeight: <color=orange>" +
               item.m_shared.m_weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "</color>";
    }

    internal static void ApplyCard(InventoryGui gui)
    {
        string text = Text(StormCraftSelection.RecipeOf(gui)?.m_item?.m_itemData);
        if (text == null) return;
        // The card may be TextMeshPro or legacy UI text, and both are handled.
        var card = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription")?.GetValue(gui);
        var tmp = card as TMPro.TMP_Text;
        if (tmp != null) tmp.text = text;
        else if (card is UnityEngine.UI.Text legacy) legacy.text = text;
    }
}

/// <summary>
/// Targets the GetTooltip overload with these six parameters.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] {
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
})]
internal static class StormReforgeTooltip
{
    // Runs after other postfixes, so this replacement is the final tooltip.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData __0, ref string __result)
    {
        // Null keeps the tooltip already built.
        string text = StormReforgeCard.Text(__0);
        if (text != null) __result = text;
    }
}

[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
internal static class StormCrownGridLabel
{
    private static readonly System.Reflection.FieldInfo Inv =
        AccessTools.Field(typeof(InventoryGrid), "m_inventory");
    private static readonly System.Reflection.FieldInfo Width =
        AccessTools.Field(typeof(InventoryGrid), "m_width");
    private static readonly System.Reflection.MethodInfo Element =
        AccessTools.Method(typeof(InventoryGrid), "GetElement", new[] { typeof(int), typeof(int), typeof(int) }, null);
    /// <summary>
    /// Static, so only the first failure in a session is logged.
    /// </summary>
    private static bool warned;

    private static void Postfix(InventoryGrid __instance)
    {
        try
        {
            if (!(Inv?.GetValue(__instance) is Inventory inventory) || Width == null || Element == null)
                return;
            int width = (int)Width.GetValue(__instance);
            // A zero or unreadable width skips all labels.
            if (width <= 0) return;
            foreach (var item in inventory.GetAllItems())
            {
                if (!StormRecallMemory.IsStormbreaker(item)) continue;
                // The slot element is fetched by the item's grid position and the grid width.
                object element = Element.Invoke(__instance, new object[] { item.m_gridPos.x, item.m_gridPos.y, width });
                if (element == null) continue;
                // Looked up on each element's runtime type every time, which tolerates differing
                // element types.
                var field = AccessTools.Field(element.GetType(), "m_quality");
                if (!(field?.GetValue(element) is TMPro.TMP_Text label) || label == null) continue;
                // Quality 8 or more shows "2"; lower quality clears and hides the label. Quality 7
                // hides it, and quality 8 shows "2".
                label.text = item.m_quality >= 8 ? "2" : "";
                label.gameObject.SetActive(item.m_quality >= 8);
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions never escape the grid update, and only the first one is logged.
            if (!warned) { warned = true; Debug.LogWarning("[CROWN][GRID] " + ex.Message); }
        }
    }
}
