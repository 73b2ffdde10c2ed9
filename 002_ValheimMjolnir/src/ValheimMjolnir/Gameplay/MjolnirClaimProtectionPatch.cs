/*
 * Applies held Mjolnir powers to the game through Harmony patches: creatures can be frightened by
 * writing private BaseAI timers, stamina use and regeneration are changed, and the local camera's
 * shake is suppressed. Every patch first asks MjolnirHeldPowerState.IsActive, which needs a
 * current worthiness service and a live player who has held powers. The AI fields and method are
 * resolved once, when the type is first used. If neither timer resolves, Frighten does nothing and
 * returns false.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    internal static class MjolnirNativeAiAccess
    {
        /// <summary>
        /// Resolved once at type initialization; null when this game build has no such field, which
        /// makes Frighten use the hurt-timer fallback.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, float> FleeTimer = TryFieldRef<BaseAI, float>("m_fleeTimer");
        private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurt = TryFieldRef<BaseAI, float>("m_timeSinceHurt");
        /// <summary>
        /// Null when the method cannot be found, in which case frightening sets a timer but never
        /// alerts the AI.
        /// </summary>
        private static readonly System.Reflection.MethodInfo AlertMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        /// <summary>
        /// Shared argument array, so each reflective call reuses the same boxed true.
        /// </summary>
        private static readonly object[] AlertArguments = { true };

        /// <summary>
        /// True when either timer resolved; the alert method on its own is not enough.
        /// </summary>
        internal static bool IsAvailable => FleeTimer != null || TimeSinceHurt != null;

        internal static void LogAvailability(ManualLogSource logger)
        {
            if (FleeTimer != null)
            {
                logger.LogInfo("Mjolnir fear uses the native flee timer.");
            }
            else if (TimeSinceHurt != null)
            {
                logger.LogInfo("Mjolnir fear falls back to the native hurt timer; the flee timer was not found.");
            }
            else
            {
                logger.LogWarning("Mjolnir fear is disabled: neither the native flee timer nor the hurt timer could be resolved on this version of Valheim. See MjolnirNativeAiAccess.");
            }
        }

        /// <summary>
        /// The field is checked first, so a missing name yields null; any exception while building
        /// the accessor also yields null.
        /// </summary>
        private static AccessTools.FieldRef<TInstance, TField> TryFieldRef<TInstance, TField>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(TInstance), name) == null ? null : AccessTools.FieldRefAccess<TInstance, TField>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool Frighten(BaseAI ai, float seconds)
        {
            // The second test uses Unity's bool conversion, so an AI whose object was destroyed is
            // rejected as well; zero or negative durations are refused.
            if (ai == null || !ai || seconds <= 0f)
            {
                return false;
            }

            var accepted = false;
            if (FleeTimer != null)
            {
                // The ref return writes straight into the AI's own field.
                ref var timeRemaining = ref FleeTimer(ai);
                // Only extends fear: with 5 s remaining, a 3 s request leaves 5 s, while an 8 s
                // request sets 8 s.
                if (seconds > timeRemaining)
                {
                    timeRemaining = seconds;
                }

                accepted = true;
            }
            else if (TimeSinceHurt != null)
            {
                // Fallback that marks the AI as just hurt; the requested duration is not used on
                // this path.
                TimeSinceHurt(ai) = 0f;
                accepted = true;
            }

            // Alerting runs only after a timer was written, and exceptions from the invoke are
            // swallowed so the fear still counts as accepted.
            if (accepted && AlertMethod != null)
            {
                try { AlertMethod.Invoke(ai, AlertArguments); }
                catch (Exception) { }
            }

            return accepted;
        }
    }

    internal static class MjolnirHeldPowerState
    {
        internal static bool IsActive(Player? player)
        {
            var service = MjolnirWorthinessService.Current;
            // The Unity bool check also rejects a destroyed player.
            return player != null && player && service != null && service.HasHeldPowers(player);
        }
    }

    [HarmonyPatch]
    internal static class MjolnirStaminaPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina), new[] { typeof(float) })]
        [HarmonyPrefix]
        private static void ReduceSpend(Player __instance, ref float v)
        {
            var service = MjolnirWorthinessService.Current;
            if (service == null || !MjolnirHeldPowerState.IsActive(__instance)) return;
            if (MjolnirAbilityController.Current?.Config.NoStaminaCost.Value == true)
            {
                v = 0f;
                return;
            }

            v *= service.GetHeldStaminaCostMultiplier(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina), new[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool ReduceRequiredAmount(Player __instance, ref float amount, ref bool __result)
        {
            var service = MjolnirWorthinessService.Current;
            if (service == null || amount <= 0f || !MjolnirHeldPowerState.IsActive(__instance)) return true;
            if (MjolnirAbilityController.Current?.Config.NoStaminaCost.Value == true)
            {
                __result = true;
                return false;
            }

            // Scaling the required amount keeps this check in line with the reduced spend in
            // ReduceSpend.
            amount *= service.GetHeldStaminaCostMultiplier(__instance);
            return true;
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        [HarmonyPostfix]
        private static void BoostStaminaRegen(ref float staminaMultiplier, Character ___m_character)
        {
            if (___m_character is Player player)
            {
                var service = MjolnirWorthinessService.Current;
                if (service != null && MjolnirHeldPowerState.IsActive(player))
                {
                    float level = service.GetWorthinessLevel(player);
                    // Adds to the multiplier: worthiness 60 gives +0.3, and 100 gives +0.5.
                    staminaMultiplier += level / 100f * 0.5f;
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class MjolnirCameraImmunityPatches
    {
        /// <summary>
        /// Harmony applies this class only if MjolnirHarmonyGuard.Require accepts both resolved
        /// methods.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => MjolnirHarmonyGuard.Require(
            "held camera immunity",
            AccessTools.Method(typeof(GameCamera), nameof(GameCamera.AddShake), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(bool) }),
            AccessTools.Method(typeof(GameCamera), "UpdateCameraShake", new[] { typeof(float) }));

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(bool) })]
        [HarmonyPrefix]
        private static bool PreventNewShake()
        {
            var service = MjolnirWorthinessService.Current;
            // Returning true lets the original add shake; it is blocked only when the setting is
            // on and the local player has held powers.
            return service == null || !service.PreventHeldScreenShake || !MjolnirHeldPowerState.IsActive(Player.m_localPlayer);
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCameraShake", new[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool ClearResidualShake(ref float ___m_shakeIntensity)
        {
            var service = MjolnirWorthinessService.Current;
            if (service == null || !service.PreventHeldScreenShake || !MjolnirHeldPowerState.IsActive(Player.m_localPlayer))
            {
                return true;
            }

            // Zeroing the intensity and skipping the update stops any shake that was already
            // running.
            ___m_shakeIntensity = 0f;
            return false;
        }
    }
}
