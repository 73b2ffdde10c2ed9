/*
 * Harmony prefixes on GameCamera that suppress screen shake while the local player holds the
 * hammer's active power and the setting asks for it. Prepare applies the patches only when the
 * guard accepts both target methods. Blocking AddShake stops new shake from starting, while
 * zeroing the intensity in UpdateCameraShake clears shake that was already running.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirCameraImmunityPatches
    {
        [HarmonyPrepare]
        private static bool Prepare() => MjolnirHarmonyGuard.Require(
            "held camera immunity",
            AccessTools.Method(typeof(GameCamera), "AddShake",
                new[] { typeof(Vector3), typeof(float), typeof(float), typeof(bool) }),
            AccessTools.Method(typeof(GameCamera), "UpdateCameraShake", new[] { typeof(float) }));

        [HarmonyPatch(typeof(GameCamera), "AddShake",
            new[] { typeof(Vector3), typeof(float), typeof(float), typeof(bool) })]
        [HarmonyPrefix]
        private static bool PreventNewShake()
        {
            MjolnirWorthinessService service = MjolnirWorthinessService.Current;
            return service == null || !service.PreventHeldScreenShake
                || !MjolnirHeldPowerState.IsActive(Player.m_localPlayer);
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCameraShake", new[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool ClearResidualShake(ref float ___m_shakeIntensity)
        {
            MjolnirWorthinessService service = MjolnirWorthinessService.Current;
            if (service == null || !service.PreventHeldScreenShake
                || !MjolnirHeldPowerState.IsActive(Player.m_localPlayer))
            {
                return true;
            }
            ___m_shakeIntensity = 0f;
            return false;
        }
    }
}
