/*
 * Logs every rock area-damage call by the local player with pickaxe damage of at least 249,
 * recording the rock's name, the area index, the damage and the call's result.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;

[HarmonyPatch(typeof(MineRock5), "DamageArea")]
static class StormQuakeNativeAudit
{
    static void Postfix(MineRock5 __instance, int __0, HitData __1, bool __result)
    {
        if (__1 == null || __1.m_damage.m_pickaxe < 249f ||
            __1.GetAttacker() != Player.m_localPlayer) return;
        Debug.Log("[ENVIRONMENT][QUAKE][NATIVE] rock=" + __instance.gameObject.name +
            " area=" + __0 + " damage=" + __1.m_damage.m_pickaxe + " result=" + __result);
    }
}
