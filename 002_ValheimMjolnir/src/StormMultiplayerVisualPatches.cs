/*
 * Hooks three game methods so players' hammer poses reach other players. Every character's Awake
 * registers players, and the local player's Update drives a per-frame tick. After each animation
 * driver's LateUpdate, that player's pose and weapon state are sent, and then the late visual step
 * runs.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Presentation;

[HarmonyPatch(typeof(Character), "Awake")]
internal static class StormMultiplayerVisualRegister {
    private static void Postfix(Character __instance) {
        if (__instance is Player player) StormMultiplayerVisual.Register(player);
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class StormMultiplayerVisualTick {
    private static void Postfix(Player __instance) {
        if (__instance == Player.m_localPlayer) StormMultiplayerVisual.Tick(__instance);
    }
}

[HarmonyPatch(typeof(MjolnirAnimationDriver), "LateUpdate")]
internal static class StormRemoteSpinLate {
    private static void Postfix(MjolnirAnimationDriver __instance) {
        Player player = __instance.GetComponent<Player>();
        if (player != null) {
            bool slam = StormSlamSwingSpeed.NetworkPoseActive(player) || StormBluntSlamPose.ActiveFor(player);
            bool pose = __instance.FitNetworkPose || StormBifrostPose.LightningActive(player) || GrootCastPose.Active(player);
            // The pose is sent only while neither the lightning pose nor the cast pose is active,
            // but weapon state and the late step still run every frame.
            if (!StormBifrostPose.LightningActive(player) && !GrootCastPose.Active(player)) StormMultiplayerVisual.SendPose(player, __instance.FitNetworkPose || slam);
            StormMultiplayerVisual.SendWeapon(player, slam, pose, __instance.FitFlightHeldModel);
            StormMultiplayerVisual.Late(player);
        }
    }
}
