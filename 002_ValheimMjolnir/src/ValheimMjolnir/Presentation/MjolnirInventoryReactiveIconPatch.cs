/*
 * Two Harmony patches make Mjolnir's icon follow its current state in the inventory grid and in
 * the quick-slot bar. The transpiler rewrites the first virtual call to ItemData.GetIcon inside
 * InventoryGrid.UpdateGui into a static call to MjolnirReactiveIconPresenter.GetInventorySprite,
 * and passes every other instruction through unchanged. The HotkeyBar postfix runs after each
 * vanilla Update. For each slot that has an item, it swaps in the sprite for the hammer's current
 * state whenever that differs from the one shown.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Replaces the one inventory icon read in UpdateGui with Mjolnir's live icon.
    /// The inventory grid remains completely vanilla outside that expression.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class MjolnirInventoryReactiveIconPatch
    {
        /// <summary>
        /// Instructions are streamed lazily and rewritten in place. Only the first matching call is
        /// changed, so any later GetIcon read in UpdateGui keeps its vanilla behaviour.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(
                typeof(ItemDrop.ItemData),
                nameof(ItemDrop.ItemData.GetIcon));
            var replacement = AccessTools.Method(
                typeof(MjolnirReactiveIconPresenter),
                nameof(MjolnirReactiveIconPresenter.GetInventorySprite));
            bool replaced = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced
                    && instruction.opcode == OpCodes.Callvirt
                    && object.Equals(instruction.operand, original))
                {
                    // Callvirt becomes Call because the replacement is static. The ItemData
                    // reference already on the stack becomes the replacement's first argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced = true;
                }

                yield return instruction;
            }

            // This runs only after every instruction has been yielded, so the warning is logged at
            // most once per time the patch is applied.
            if (!replaced)
            {
                UnityEngine.Debug.LogWarning(
                    "[ValheimMjolnir] Inventory icon hook found no "
                    + "ItemData.GetIcon call; the hotbar icon will remain reactive.");
            }
        }
    }

    /// <summary>
    /// Refreshes only the pre-existing quick-slot icons with Mjolnir. Their native
    /// updater leaves item icons untouched and this postfix does not allocate each
    /// controller frame.
    /// </summary>
    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    internal static class MjolnirHotkeyBarReactiveIconPatch
    {
        /// <summary>
        /// The triple-underscore parameters are Harmony's injection of the private m_items and
        /// m_elements fields.
        /// </summary>
        private static void Postfix(
            HotkeyBar __instance,
            List<ItemDrop.ItemData> ___m_items,
            List<HotkeyBar.ElementData> ___m_elements)
        {
            // The bar is checked both with a C# null check and with Unity's bool conversion, so a
            // destroyed bar is also skipped. Without a local player there is no state to choose a
            // sprite from.
            if (__instance == null || !__instance || Player.m_localPlayer == null)
            {
                return;
            }
            if (___m_items == null || ___m_elements == null)
            {
                return;
            }

            // Items and elements are paired by index. Taking the smaller count keeps either list
            // from being read past its end; for example, 8 items and 6 elements gives 6.
            int elementCount = System.Math.Min(___m_items.Count, ___m_elements.Count);
            for (int index = 0; index < elementCount; index++)
            {
                ItemDrop.ItemData item = ___m_items[index];
                HotkeyBar.ElementData element = ___m_elements[index];
                if (item == null || element == null || element.m_icon == null || !element.m_icon
                    || !MjolnirItemIdentity.IsMjolnir(item))
                {
                    continue;
                }
                var sprite = MjolnirReactiveIconPresenter.GetSpriteForCurrentState(
                    Player.m_localPlayer, item);
                // The sprite is assigned only when it changes, so an icon that is already current
                // is not touched every frame.
                if (sprite != null && element.m_icon.sprite != sprite)
                {
                    element.m_icon.sprite = sprite;
                }
            }
        }
    }
}
