/*
 * Harmony prefixes and a postfix on the game's stamina methods. UseStamina and HaveStamina see the
 * cost halved when the current storm-block item is quality 8 or more. Then, while the hammer's
 * held power is active, the cost is zeroed by the no-cost option or else scaled by the worthiness
 * multiplier. The regeneration postfix adds a bonus that grows with worthiness.
 */
using HarmonyLib;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay;

[HarmonyPatch]
internal static class MjolnirStaminaPatches
{
    /// <summary>
    /// Reduces stamina spend: halved for a blocking item of quality 8 or more,
    /// then scaled by the worthiness multiplier, or removed entirely when
    /// stamina costs are switched off, while the hammer is held.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina), typeof(float))]
    [HarmonyPrefix]
    private static void ReduceSpend(Player __instance, ref float v)
    {
        // While StormBlockRules marks an extra payment, the spend is charged unreduced.
        if (StormBlockRules.PayingExtra) {
            return;
        }

        // The pattern match handles a null current block or a null item in one test.
        if (StormBlockRules.Current?.Item?.m_quality is int qualityTier && qualityTier >= 8) {
            v *= 0.5f;
        }

        MjolnirWorthinessService? worthiness = MjolnirWorthinessService.Current;
        if (worthiness != null && MjolnirHeldPowerState.IsActive(__instance)) {
            MjolnirAbilityController? abilities = MjolnirAbilityController.Current;
            if (abilities != null && abilities.Config.NoStaminaCost.Value) {
                v = 0f;
                return;
            }

            // For example, a cost of 20 with quality 8 becomes 10, and a multiplier of 0.6 then
            // makes it 6.
            v *= worthiness.GetHeldStaminaCostMultiplier(__instance);
        }
    }

    /// <summary>
    /// Same reduction for the stamina *check* (tools require stamina to
    /// start, not just to finish).
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina), typeof(float))]
    [HarmonyPrefix]
    private static bool ReduceRequiredAmount(Player __instance, ref float amount, ref bool __result)
    {
        if (StormBlockRules.Current?.Item?.m_quality is int qualityTier && qualityTier >= 8) {
            amount *= 0.5f;
        }

        MjolnirWorthinessService? worthiness = MjolnirWorthinessService.Current;
        // Zero or negative amounts skip the worthiness path and reach the original check only
        // halved, if halved at all.
        if (worthiness != null && amount > 0f && MjolnirHeldPowerState.IsActive(__instance)) {
            MjolnirAbilityController? abilities = MjolnirAbilityController.Current;
            if (abilities != null && abilities.Config.NoStaminaCost.Value) {
                // Returning false skips the original check and uses the forced true result.
                __result = true;
                return false;
            }

            amount *= worthiness.GetHeldStaminaCostMultiplier(__instance);
        }

        return true;
    }

    /// <summary>
    /// Stamina regenerates faster with worthiness while the hammer is held.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    [HarmonyPostfix]
    private static void BoostStaminaRegen(ref float staminaMultiplier, Character ___m_character)
    {
        // Only players get the bonus. Harmony injects the private m_character field by name.
        if (___m_character is not Player owner) {
            return;
        }

        MjolnirWorthinessService? worthiness = MjolnirWorthinessService.Current;
        if (worthiness == null || !MjolnirHeldPowerState.IsActive(owner)) {
            return;
        }

        float level = worthiness.GetWorthinessLevel(owner);
        // Adds half of level/100; for example, level 60 adds 0.3 to the multiplier.
        staminaMultiplier += level / 100f * 0.5f;
    }
}
