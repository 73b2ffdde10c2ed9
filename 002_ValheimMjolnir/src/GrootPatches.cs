/*
 * Harmony patches that wire the root staff into the game's character, combat, crafting and UI
 * methods. Character Awake registers each character with GrootPowers. The Damage, ApplyDamage,
 * CustomFixedUpdate and Player Update hooks let GrootPowers see hits, reduce damage through
 * shields, freeze characters and tick. BlockAttack lowers staff wear during a block and triggers
 * block powers, and a secondary StartAttack becomes a root shot. Crafting is gated twice: the
 * recipe preview disables the craft button and DoCrafting refuses the craft, and a finalizer then
 * compares inventory counts against the expected outcome. Tooltips and the recipe description get
 * a tier card prepended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.UI;

[HarmonyPatch(typeof(Character), "Awake")]
internal static class GrootRpcInit
{
    /// <summary>
    /// When Prepare returns false, Harmony skips this patch.
    /// </summary>
    static bool Prepare() => AccessTools.Method(typeof(Character), "Awake", Type.EmptyTypes) != null;
    /// <summary>
    /// Any failure in registration is reduced to a warning, so Character Awake still completes.
    /// </summary>
    static void Postfix(Character __instance) { try { GrootPowers.Register(__instance); } catch (Exception e) { Debug.LogWarning("Root Staff RPC: " + e.Message); } }
}
[HarmonyPatch(typeof(Character), "Damage", new[] { typeof(HitData) })]
internal static class GrootMeleeProc
{
    // As a prefix, this sees the hit before the original Damage runs. __0 is that method's HitData
    // argument.
    static void Prefix(Character __instance, HitData __0) { try { GrootPowers.Hit(__instance, __0); } catch (Exception e) { Debug.LogWarning("Root Staff melee: " + e.Message); } }
}
[HarmonyPatch]
internal static class GrootProtectionDamage
{
    static System.Reflection.MethodBase TargetMethod()
    {
        // Takes the first declared ApplyDamage whose first parameter is HitData, whatever its
        // other parameters are.
        return AccessTools.GetDeclaredMethods(typeof(Character)).FirstOrDefault(m => m.Name == "ApplyDamage" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(HitData));
    }
    static bool Prepare()
    {
        bool found = TargetMethod() != null;
        // Returning false leaves shield absorption uninstalled instead of failing the whole patch
        // pass.
        if (!found) Debug.LogError("[ROOT GUARDIAN] Native ApplyDamage signature missing; shield absorption not installed.");
        return found;
    }
    static void Prefix(Character __instance, HitData __0) { GrootPowers.Reduce(__instance, __0); }
}
[HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) })]
internal static class GrootBlockProc
{
    internal const float BlockWearMultiplier = 0.5f;
    // Installs the patch only when BlockAttack returns bool, because the Postfix reads __result as
    // one.
    static bool Prepare() => AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) })?.ReturnType == typeof(bool);
    internal sealed class BlockState
    {
        internal ItemDrop.ItemData Blocker;
        internal ItemDrop.ItemData Held;
        internal float OldDrain;
        internal float Before;
        internal bool Adjusted;
    }
    // State stays null for anyone but the local player. For a local player whose blocker is not
    // the staff, state is created but not Adjusted, so the Postfix can still call Block.
    static void Prefix(Humanoid __instance, out BlockState __state)
    {
        __state = null;
        if (!(__instance is Player p) || p != Player.m_localPlayer) return;
        __state = new BlockState { Blocker = __instance.GetCurrentBlocker(), Held = __instance.GetRightItem() };
        ItemDrop.ItemData blocker = __state.Blocker;
        if (!StormGroot.Is(blocker)) return;
        __state.OldDrain = blocker.m_shared.m_useDurabilityDrain;
        __state.Before = blocker.m_durability;
        __state.Adjusted = true;
        // Example: a drain of 1.0 becomes 0.5 only for the duration of the original call.
        blocker.m_shared.m_useDurabilityDrain = __state.OldDrain * BlockWearMultiplier;
    }
    static void Postfix(Humanoid __instance, bool __result, BlockState __state)
    {
        // The drain is restored before Block runs, so Block sees the normal value.
        Restore(__state);
        if (__result && __state != null && __instance is Player p) GrootPowers.Block(p, __state.Blocker, __state.Held);
    }
    static void Restore(BlockState state)
    {
        if (state == null || !state.Adjusted) return;
        // Clearing the flag first makes the Finalizer's later Restore a no-op once the Postfix has
        // already restored.
        state.Adjusted = false;
        ItemDrop.ItemData blocker = state.Blocker;
        blocker.m_shared.m_useDurabilityDrain = state.OldDrain;
        Debug.Log("[ROOT STAFF][BLOCK WEAR] before=" + state.Before + " after=" + blocker.m_durability + " loss=" + (state.Before - blocker.m_durability) + " drainMultiplier=" + BlockWearMultiplier);
    }
    // Also restores the drain when the original throws and the Postfix never runs. The exception
    // is returned unchanged, so it still propagates.
    static Exception Finalizer(Exception __exception, BlockState __state)
    {
        Restore(__state);
        return __exception;
    }
}
[HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
internal static class GrootFreeze
{
    static bool Prepare() => AccessTools.Method(typeof(Character), "CustomFixedUpdate") != null;
    static void Postfix(Character __instance) { GrootPowers.Freeze(__instance); }
}
[HarmonyPatch(typeof(Player), "Update")]
internal static class GrootTick
{
    static bool Prepare() => AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes) != null;
    static void Postfix(Player __instance) { GrootPowers.Tick(__instance); }
}
[HarmonyPatch]
internal static class GrootSecondary
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // Patches every StartAttack overload that returns bool and takes at least one bool
        // parameter.
        return typeof(Humanoid).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Where(m => m.Name == "StartAttack" && m.ReturnType == typeof(bool) && m.GetParameters().Any(p => p.ParameterType == typeof(bool))).Cast<System.Reflection.MethodBase>();
    }
    /// <summary>
    /// Returning false skips the original method, and __result becomes its return value.
    /// </summary>
    static bool Prefix(Humanoid __instance, System.Reflection.MethodBase __originalMethod, object[] __args, ref bool __result)
    {
        if (!(__instance is Player p) || p != Player.m_localPlayer) return true;
        ItemDrop.ItemData held = __instance.GetRightItem();
        if (!StormGroot.Is(held)) return true;
        var parameters = __originalMethod.GetParameters();
        // Locates the secondary-attack flag by parameter name, case-insensitively. The result is
        // -1 if no such parameter exists.
        int index = Array.FindIndex(parameters, x => x.ParameterType == typeof(bool) && x.Name.IndexOf("secondary", StringComparison.OrdinalIgnoreCase) >= 0);
        // While the cast pose is active, every attack is refused, primary attacks included,
        // because this check comes before the secondary test.
        if (GrootCastPose.Active(p)) { __result = false; return false; }
        // Primary attacks, and overloads without a secondary flag, run the original StartAttack
        // normally.
        if (index < 0 || !(bool)__args[index]) return true;
        __result = GrootPowers.Shoot(p, held);
        return false;
    }
}
internal static class StormGrootDiagnostics
{
    /// <summary>
    /// Holds the last message logged for each stage.
    /// </summary>
    static readonly Dictionary<string, string> Last = new Dictionary<string, string>();
    internal static void Once(string stage, string message)
    {
        // An identical repeat for a stage is dropped. A changed message is logged and replaces the
        // stored one, so switching back to an earlier message logs again.
        if (Last.TryGetValue(stage, out string old) && old == message) return;
        Last[stage] = message;
        Debug.Log("[Forged in Thunder 0.4.2Y][ROOT STAFF][" + stage + "] " + message);
    }
    /// <summary>
    /// Lists the quality of each staff stack, sorted, for example "1,1,3".
    /// </summary>
    internal static string Qualities(Player p) { return string.Join(",", p.GetInventory().GetAllItems().Where(StormGroot.Is).Select(i => i.m_quality).OrderBy(q => q)); }
    internal static int CountTier(Player p, int q) { return p.GetInventory().GetAllItems().Where(i => StormGroot.Is(i) && i.m_quality == q).Sum(i => i.m_stack); }
    /// <summary>
    /// Matches on the shared name of the requirement's item and sums every matching stack.
    /// </summary>
    internal static int Count(Player p, Piece.Requirement r) { return p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name).Sum(i => i.m_stack); }
    internal static string Describe(Player p, Recipe r, int q)
    {
        CraftingStation station = p.GetCurrentCraftingStation();
        // Materials appear as "name:have/need" and cover only the requirements with a positive
        // amount at tier q.
        return "target=" + q + " station=" + (station == null ? "none" : station.gameObject.name) + " actualLevel=" + (station == null ? 0 : station.GetLevel(true)) + " requiredLevel=" + StormGroot.Level(q) + " nocost=" + p.NoCostCheat() + " validStation=" + StormGroot.Valid(p, q) + " materials=" + string.Join(", ", r.m_resources.Where(x => x.GetAmount(q) > 0).Select(x => x.m_resItem.gameObject.name + ":" + Count(p, x) + "/" + x.GetAmount(q)));
    }
}
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) })]
internal static class GrootCraftPreview
{
    static void Postfix(InventoryGui __instance, Player __0)
    {
        Recipe recipe = StormCraftSelection.RecipeOf(__instance);
        if (!StormGroot.IsRecipe(recipe) || __0 == null) return;
        ItemDrop.ItemData upgrade = StormCraftSelection.UpgradeOf(__instance);
        // A new craft targets tier 1, and upgrading a quality-2 staff targets tier 3.
        int q = upgrade == null ? 1 : upgrade.m_quality + 1;
        // This only ever disables the button and never re-enables it.
        if (!StormGroot.Valid(__0, q)) __instance.m_craftButton.interactable = false;
        // Once keeps repeated updates with an unchanged state from logging again.
        StormGrootDiagnostics.Once("SELECT", StormGrootDiagnostics.Describe(__0, recipe, q) + " button=" + __instance.m_craftButton.interactable);
    }
}
[HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
internal static class GrootCraftGuard
{
    // These private fields hold the pending craft, so they are read by reflection.
    static readonly System.Reflection.FieldInfo PendingRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    static readonly System.Reflection.FieldInfo PendingItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    static readonly System.Reflection.FieldInfo Multi = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    static readonly System.Reflection.FieldInfo MultiAmount = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
    internal sealed class Attempt
    {
        internal Player P; internal int Q, Before, OldBefore, Multiplier; internal bool NoCost, Allowed; internal Dictionary<Piece.Requirement, int> Counts;
    }
    static bool Prefix(InventoryGui __instance, Player __0, out Attempt __state)
    {
        __state = null;
        Recipe r = PendingRecipe.GetValue(__instance) as Recipe;
        // Other recipes run untouched with a null state, which the Finalizer ignores.
        if (!StormGroot.IsRecipe(r)) return true;
        ItemDrop.ItemData upgrade = PendingItem.GetValue(__instance) as ItemDrop.ItemData; int q = upgrade == null ? 1 : upgrade.m_quality + 1;
        Player p = __0;
        if (p == null) return false; // Safe no-op until the local player exists.
        // The multi-craft amount applies only to new crafts with multi-crafting on. It is clamped
        // to at least 1, so an amount of 0 counts as 1.
        int multiplier = upgrade == null && (bool)Multi.GetValue(__instance) ? Math.Max(1, (int)MultiAmount.GetValue(__instance)) : 1;
        // Counts are snapshotted before crafting so the Finalizer can compute differences.
        __state = new Attempt { P = p, Q = q, Before = StormGrootDiagnostics.CountTier(p, q), OldBefore = q > 1 ? StormGrootDiagnostics.CountTier(p, q - 1) : 0, Multiplier = multiplier,
            NoCost = p.NoCostCheat(), Counts = r.m_resources.Where(x => x.GetAmount(q) > 0).ToDictionary(x => x, x => StormGrootDiagnostics.Count(p, x)) };
        // An upgrade also requires the chosen item to still be in the inventory.
        __state.Allowed = StormGroot.Valid(p, q) && (upgrade == null || p.GetInventory().GetAllItems().Contains(upgrade));
        Debug.Log("[Forged in Thunder 0.4.2Y][ROOT STAFF][EXECUTE] " + StormGrootDiagnostics.Describe(p, r, q) + " quantity=" + multiplier + " guard=" + __state.Allowed);
        if (!__state.Allowed) p.Message(MessageHud.MessageType.Center, "Root Staff requires the correct Workbench level.");
        // Returning false skips DoCrafting. The Finalizer still runs and reports the attempt as
        // BLOCKED.
        return __state.Allowed;
    }
    static Exception Finalizer(Attempt __state, Exception __exception)
    {
        if (__state == null) return __exception;
        try
        {
            int gained = StormGrootDiagnostics.CountTier(__state.P, __state.Q) - __state.Before;
            // For an upgrade, counts how many staffs of the previous tier disappeared.
            int oldLost = __state.Q > 1 ? __state.OldBefore - StormGrootDiagnostics.CountTier(__state.P, __state.Q - 1) : 0;
            bool exact = true; var lines = new List<string>();
            foreach (var pair in __state.Counts)
            {
                // Example: an amount of 4 at multiplier 3 expects 12 spent, or 0 under the no-cost
                // cheat.
                int after = StormGrootDiagnostics.Count(__state.P, pair.Key); int spent = pair.Key.GetAmount(__state.Q) * __state.Multiplier;
                int before = pair.Value; int actual = before - after; int expected = __state.NoCost ? 0 : spent;
                exact &= actual == expected; lines.Add(pair.Key.m_resItem.gameObject.name + "=" + actual + "/" + expected);
            }
            // An upgrade to tier 3 verifies only with exactly one tier-3 staff gained, exactly one
            // tier-2 staff lost and every material spent as expected.
            bool verified = __state.Allowed && __exception == null && gained == __state.Multiplier && (__state.Q == 1 || oldLost == 1) && exact;
            Debug.Log("[Forged in Thunder 0.4.2Y][ROOT STAFF][RESULT] target=" + __state.Q + " gained=" + gained + " oldTierLost=" + oldLost + " consumed/expected=" + string.Join(", ", lines) + " result=" + (verified ? "VERIFIED" : __state.Allowed ? "NOT VERIFIED" : "BLOCKED") + " exception=" + (__exception == null ? "none" : __exception.GetType().Name));
        }
        catch (Exception e) { Debug.LogWarning("[Forged in Thunder 0.4.2Y][ROOT STAFF][RESULT] diagnostic error: " + e); }
        // The original exception, if any, is passed on unchanged.
        return __exception;
    }
}
internal static class GrootTierCard
{
    internal static string Replace(ItemDrop.ItemData item, int quality, string existing)
    {
        const string LoreYggdrasil = "A living staff that entangles foes, heals allies and protects nearby players. Its living wood regenerates while unequipped.";
        const string LoreStrengthened = "Strengthened living wood improves combat damage, durability and Root armor protection.";
        const string LoreAwakened = "Yggdrasil wood awakens deeper strength: more reliable powers and faster regeneration.";
        const string LoreAshlands = "Ashlands materials reinforce the living wood, strengthening healing and protection.";
        const string LoreFull = "The living staff has reached its full strength. Its ancient roots may yet serve a greater purpose.";
        string[] lore = { LoreYggdrasil, LoreStrengthened, LoreAwakened, LoreAshlands, LoreFull };
        // Ix maps the quality to the index into the lore and stat arrays. The displayed level is
        // that index plus one.
        int ix = StormGroot.Ix(quality);
        int display = ix + 1;
        string result = existing ?? "";

        // Strips a card prepended by an earlier call, from its header through the Living Armor
        // line plus one optional blank line, so repeated calls do not stack cards.
        result = System.Text.RegularExpressions.Regex.Replace(
            result,
            @"(?s)<color=#EBC568>Root Staff - Level [1-5]</color>.*?Living Armor:[^\r\n]*\r?\n(?:\r?\n)?",
            "");
        // Removes the item description in both its localized and raw forms, so the lore text takes
        // its place.
        string localized = Localization.instance == null ? item.m_shared.m_description : Localization.instance.Localize(item.m_shared.m_description);
        if (!string.IsNullOrEmpty(localized)) result = result.Replace(localized, "");
        if (!string.IsNullOrEmpty(item.m_shared.m_description)) result = result.Replace(item.m_shared.m_description, "");

        // The shield duration is divided by 60 for display in minutes. Armor grows by 24 per index
        // step, so index 2 shows +48.
        return "<color=#EBC568>Root Staff - Level " + display + "</color>\n" + lore[ix] + "\n<color=#94D68A>Tier benefits:</color>\nMelee / Root Shot: " + StormGroot.Melee(display) + " / " + StormGroot.Shot(display) + " (Root Shot: 10 stamina, 2 durability, 2s cooldown)\nEntangling Roots: " + StormGroot.RootChance[ix] + "% chance, 5s\nHealing Bloom: " + StormGroot.HealChance[ix] + "% chance, " + StormGroot.HealPct[ix] + "% health, 40m, 10s cooldown\nRoot Guardian: " + StormGroot.ProtectChance[ix] + "% chance, 50 damage shield, 40m, " + (StormGroot.ProtectDuration[ix] / 60) + " min, 30s cooldown; refresh restores capacity and time (staff or Shield of Roots with staff equipped)\nLiving Wood: +1 durability / " + StormGroot.Regen[ix] + "s unequipped; max " + StormGroot.Dur[ix] + "\nLiving Armor: +" + 24 * ix + " armor with full Root armor and staff carried. Full set: +10 percentage points to ability chances, 20% less Root Shot stamina, 25% faster regeneration.\n\n" + result.TrimStart('\r', '\n', ' ');
    }
}
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class GrootTooltip
{
    // __1 is the quality argument. A value of 0 or less falls back to the item's own quality.
    static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
    {
        if (!StormGroot.Is(__0)) return;
        __result = StormMenuDiscovery.Reminder(GrootTierCard.Replace(__0, __1 > 0 ? __1 : __0.m_quality, __result));
    }
}
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) })]
internal static class GrootTierRecipeCard
{
    // Priority 0 runs this after the other UpdateRecipe postfixes, so the card is applied to their
    // final description text.
    [HarmonyPriority(0)]
    static void Postfix(InventoryGui __instance)
    {
        Recipe recipe = StormCraftSelection.RecipeOf(__instance);
        if (!StormGroot.IsRecipe(recipe)) return;
        ItemDrop.ItemData item = recipe.m_item.m_itemData;
        ItemDrop.ItemData upgrade = StormCraftSelection.UpgradeOf(__instance);
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        // The field name is used as it stands. The label may be a TextMeshPro or a legacy UI Text,
        // so both are handled.
        var field = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
        object label = field == null ? null : field.GetValue(__instance);
        if (label is TMPro.TMP_Text tmp) { tmp.text = GrootTierCard.Replace(item, quality, tmp.text); return; }
        if (label is UnityEngine.UI.Text text) text.text = GrootTierCard.Replace(item, quality, text.text);
    }
}
