/*
 * Harmony patches on Character that keep a player holding the hammer's active power free of
 * stagger and knockback when the settings ask for it. Prepare applies them only when the guard
 * accepts every target method.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirControlImmunityPatches
    {
        /// <summary>
        /// Returning false from a HarmonyPrepare method makes Harmony skip every patch in this
        /// class. Each lookup names the same overload that one of the attributes below targets, so
        /// the guard checks exactly the methods that get patched.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => MjolnirHarmonyGuard.Require(
            "held control immunity",
            AccessTools.Method(typeof(Character), nameof(Character.AddStaggerDamage), new[] { typeof(float), typeof(Vector3), typeof(HitData) }),
            AccessTools.Method(typeof(Character), nameof(Character.RPC_Stagger), new[] { typeof(long), typeof(Vector3) }),
            AccessTools.Method(typeof(Character), nameof(Character.IsStaggering)),
            AccessTools.Method(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) }),
            AccessTools.Method(typeof(Character), nameof(Character.UpdatePushback), new[] { typeof(float) }),
            AccessTools.Method(typeof(Character), nameof(Character.IsKnockedBack)));

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage), new[] { typeof(float), typeof(Vector3), typeof(HitData) })]
        [HarmonyPrefix]
        private static bool PreventStaggerBuildup(Character __instance, ref bool __result, ref float ___m_staggerDamage)
        {
            var service = MjolnirWorthinessService.Current;
            // The checks run in order and stop at the first failure, so service is tested for null
            // before its setting is read. A non-player, a missing service, the setting being off,
            // or the power not being active each returns true and lets the original method run
            // unchanged.
            if (__instance is not Player player || service == null || !service.PreventHeldStagger || !MjolnirHeldPowerState.IsActive(player))
            {
                return true;
            }

            // Clearing the stored stagger damage means buildup gathered while the power is held
            // cannot push a later hit over the stagger limit.
            ___m_staggerDamage = 0f;
            __result = false;
            // Returning false skips the original, so no stagger damage is added. __result takes
            // false as the skipped method's return value.
            return false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger), new[] { typeof(long), typeof(Vector3) })]
        [HarmonyPrefix]
        private static bool PreventForcedStagger(Character __instance)
        {
            var service = MjolnirWorthinessService.Current;
            // This returns the opposite of the same four checks, so the original RPC runs for
            // everyone except a player who has the setting on and the power active.
            return !(__instance is Player player && service != null && service.PreventHeldStagger && MjolnirHeldPowerState.IsActive(player));
        }

        [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
        [HarmonyPostfix]
        private static void IgnoreResidualStagger(Character __instance, ref bool __result, ref float ___m_staggerDamage)
        {
            var service = MjolnirWorthinessService.Current;
            // When the original already reports no stagger there is nothing to hide, so the
            // postfix leaves state alone.
            if (!__result)
            {
                return;
            }

            if (__instance is not Player player || service == null || !service.PreventHeldStagger || !MjolnirHeldPowerState.IsActive(player))
            {
                return;
            }

            // A stagger that began before the power was active would still report true. Zeroing
            // the buildup and the result makes callers treat the player as not staggering while
            // the power is held.
            ___m_staggerDamage = 0f;
            __result = false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
        [HarmonyPrefix]
        private static bool PreventPushback(Character __instance)
        {
            var service = MjolnirWorthinessService.Current;
            // This works like PreventForcedStagger but reads PreventHeldKnockback. Skipping
            // ApplyPushback stops new push force from being stored on the player.
            return !(__instance is Player player && service != null && service.PreventHeldKnockback && MjolnirHeldPowerState.IsActive(player));
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdatePushback), new[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool ClearResidualPushback(Character __instance, ref Vector3 ___m_pushForce)
        {
            var service = MjolnirWorthinessService.Current;
            if (__instance is not Player player || service == null || !service.PreventHeldKnockback || !MjolnirHeldPowerState.IsActive(player))
            {
                return true;
            }

            // Force stored before activation is dropped here instead of being applied.
            // UpdatePushback is then skipped, so the player does not move from it.
            ___m_pushForce = Vector3.zero;
            return false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.IsKnockedBack))]
        [HarmonyPostfix]
        private static void IgnoreResidualKnockback(Character __instance, ref bool __result)
        {
            var service = MjolnirWorthinessService.Current;
            // This postfix only ever turns true into false; a false result passes through
            // untouched.
            if (__result && __instance is Player player && service != null && service.PreventHeldKnockback && MjolnirHeldPowerState.IsActive(player))
            {
                __result = false;
            }
        }
    }
}
