/*
 * Builds the tier text for the hammer and its Stormcaller forms and splices it into tooltips and
 * the crafting panel's recipe description. ReplaceDescription first removes any tier block and
 * tool lines it inserted earlier, and both copies of the item's base description. It then puts the
 * fresh block for the resolved tier at the top, so running it again on text it already changed
 * gives no duplicates. Tiers 1 to 6 belong to the hammer and 7 to 8 to Stormcaller. Two postfixes
 * call it, one on the item tooltip and one on the crafting panel. The panel postfix hands
 * non-weapon recipes to StormReforgeCard instead.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Items;
using ValheimMjolnir.UI;
namespace ValheimMjolnir;
internal static class StormTierDescription
{
    /// <summary>
    /// The entry at index q-1 is the lore line for tier q. Describe relies on this array and
    /// TierBenefits each having exactly eight entries in the same order.
    /// </summary>
    private static readonly string[] TierLore =
    {
        "A compact hammer bound to its wielder. Even in bronze, a strange power stirs within the metal.",
        "Harness the momentum of Mjolnir to carry yourself through the air.",
        "Silver awakens finer control of the hammer and strengthens its defense.",
        "The force of the storm can now be driven into the earth itself.",
        "Refined Eitr channels the storm toward distant foes.",
        "Flametal awakens a guardian of thunder. Rumors speak of a mould hidden far to the north, and a greater weapon waiting to be forged.",
        "Forged from Mjolnir and living wood, Stormcaller combines the crushing strength of a hammer with the edge of an axe. Assembly requires a Level 5 Root Staff, which is consumed. Yet its true potential remains a mystery.",
        "The Crown Jewel awakens the full power hidden within Stormcaller. The long path is finally complete."
    };
    private static readonly string[] TierBenefits =
    {
        "Throw / Recall; charged throws (10s to full charge).",
        "Hammer Flight (1s).",
        "Hammer Control; Enhanced Block (20%); Flight 2s.",
        "Thunder Quake; Flight 3s; Enhanced Block 35%.",
        "Lightning Strike; Flight 4s; Enhanced Block 50%.",
        "Thunder Guard; Flight 5s; Enhanced Block 65%. Ready for reforging.",
        "Storm Cleaver (axe mode), Bring the Thunder, personal Bifrost; Flight 6s; Enhanced Block 80%. Travel with any inventory contents.",
        "Party Bifrost; 2x special ability damage; half stamina and cooldowns; 1,100 durability; +10% movement; 12s flight."
    };
    /// <summary>
    /// True for the tier 7 item, found by its shared name, or for anything StormRecallMemory
    /// reports as a Stormbreaker.
    /// </summary>
    internal static bool IsStorm(ItemDrop.ItemData i) => i?.m_shared?.m_name == "Stormcaller" || StormRecallMemory.IsStormbreaker(i);
    internal static bool IsWeapon(ItemDrop.ItemData i) => i?.m_shared != null && (i.m_shared.m_name == "$item_jalledex_mjolnir" || IsStorm(i));
    /// <summary>
    /// A positive q, such as the quality asked for in a tooltip, takes priority over the item's own
    /// quality. The result is then limited to the item's tier range. For example, a Stormcaller
    /// with quality 1 resolves to 7, and a hammer passed q 9 resolves to 6.
    /// </summary>
    internal static int Quality(ItemDrop.ItemData i, int q)
    {
        int level = q > 0 ? q : i.m_quality;
        return IsStorm(i) ? Mathf.Clamp(level, 7, 8) : Mathf.Clamp(level, 1, 6);
    }
    internal static string Describe(int q)
    {
        // The clamp keeps the q-1 lookups into the three arrays within bounds.
        q = Mathf.Clamp(q, 1, 8);
        string[] mjolnir = { "Bronze", "Iron", "Silver", "Black Metal", "Refined Eitr", "Flametal" };
        // For example, q 4 gives "Black Metal - Level 4", q 7 gives "Stormcaller" and q 8 gives
        // "Stormcaller 2".
        string name = q >= 7 ? (q == 7 ? "Stormcaller" : "Stormcaller 2") : mjolnir[q - 1] + " - Level " + q;
        // The "Standard throw" figure prints Melee(q), the physical plus lightning value, with no
        // decimals. For q 1 the line reads "Standard throw: 43 | Full charge: 75".
        return $"<color=#EBC568>{name}</color>\n{TierLore[q - 1]}\n<color=#94D68A>Tier benefits: {TierBenefits[q - 1]}</color>\n" + $"Standard throw: {StormDamage.Melee(q):0} | Full charge: {StormDamage.ThrowCap(q):0}\n";
    }
    internal static string ReplaceDescription(ItemDrop.ItemData i, int q, string existing)
    {
        string d = existing ?? "";
        string raw = i.m_shared.m_description; string loc = Localization.instance == null ? raw : Localization.instance.Localize(raw);
        // Removes a whole four-line block that was inserted earlier: the title, the lore, the
        // benefits and the damage line. It accepts either "Base melee:" or "Standard throw:" as
        // the start of the damage line.
        d = Regex.Replace(d, @"<color=#EBC568>[^\r\n]*</color>\r?\n[^\r\n]*\r?\n<color=#94D68A>Tier benefits:[^\r\n]*</color>\r?\n(?:Base melee:|Standard throw:)[^\r\n]*(?:\r?\n)?", "");
        // Catches leftover benefit and damage lines that no longer have the colour tag in front of
        // them, so partial remnants are not kept.
        d = Regex.Replace(d, @"Tier benefits:[^\r\n]*(?:\r?\n)(?:Base melee:|Standard throw:)[^\r\n]*(?:\r?\n)?", "");
        // Removes the Hammer Control and Bifrost lines added by an earlier pass, so they are not
        // repeated below the new block.
        d = Regex.Replace(d, @"<color=#94D68A>(?:Hammer Control: remotely guide the hammer using the configured ability key\.|Summon the Bifrost: travel to a selected map destination\.[^<]*)</color>\r?\n?", "");
        // Both the localized and the raw base description are removed, whichever form the incoming
        // text used.
        if (!string.IsNullOrEmpty(loc)) d = d.Replace(loc, "");
        if (!string.IsNullOrEmpty(raw)) d = d.Replace(raw, "");
        int level = Quality(i, q);
        // Hammer Control is listed from tier 3 upward, and the Bifrost line only at tiers 7 and 8.
        // Tier 8 adds the sentence about players in the ring.
        string tools = level >= 3 ? "\n<color=#94D68A>Hammer Control: remotely guide the hammer using the configured ability key.</color>\n" : "";
        if (level >= 7) tools += "<color=#94D68A>Summon the Bifrost: travel to a selected map destination." + (level >= 8 ? " Players inside the ring can travel with you." : "") + "</color>\n";
        // Leading blank lines and spaces left in the remaining text are trimmed, so exactly one
        // blank line separates the new block from it.
        return Describe(level) + tools + "\n" + d.TrimStart('\r', '\n', ' ');
    }
}
/// <summary>
/// Targets the six-parameter GetTooltip overload. In the postfix, __0 is the item and __1 is the
/// quality to display.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class StormWeaponTierTooltip
{
    // Priority.Last makes this postfix run after other postfixes, so it rewrites their final
    // output. The result is then passed through StormMenuDiscovery.Reminder.
    [HarmonyPriority(Priority.Last)] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { if (StormTierDescription.IsWeapon(__0)) __result = StormMenuDiscovery.Reminder(StormTierDescription.ReplaceDescription(__0, __1, __result)); }
}
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) })]
internal static class StormWeaponTierRecipe
{
    [HarmonyPriority(Priority.Last)] private static void Postfix(InventoryGui __instance)
    {
        // Recipes that do not produce a hammer or Stormcaller skip the tier text and go to
        // StormReforgeCard.ApplyCard.
        var item = StormCraftSelection.RecipeOf(__instance)?.m_item?.m_itemData; if (!StormTierDescription.IsWeapon(item)) { StormReforgeCard.ApplyCard(__instance); return; }
        // A fresh craft shows tier 7 for Stormcaller and tier 1 for the hammer. An upgrade shows
        // the next quality, so upgrading a quality 3 hammer shows tier 4.
        var upgrade = StormCraftSelection.UpgradeOf(__instance); int q = upgrade == null ? (StormTierDescription.IsStorm(item) ? 7 : 1) : upgrade.m_quality + 1;
        // The description may be a TextMeshPro or a legacy UI Text, so both types are handled. The
        // field name is used exactly as written.
        object tooltip = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription")?.GetValue(__instance);
        if (tooltip is TMPro.TMP_Text tmp) tmp.text = StormTierDescription.ReplaceDescription(item, q, tmp.text);
        else if (tooltip is UnityEngine.UI.Text old) old.text = StormTierDescription.ReplaceDescription(item, q, old.text);
    }
}
