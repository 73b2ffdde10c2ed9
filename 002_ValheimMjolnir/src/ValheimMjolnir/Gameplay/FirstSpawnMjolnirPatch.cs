/*
 * After the local player spawns, drops one hammer in front of them. This happens only if the world
 * has not yet recorded a starting hammer, no other placement has taken over, and the player's
 * skills are low. A world global key records the drop, so it happens at most once per world rather
 * than once per player.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Places one hammer beside a novice player who has no recoverable hammer yet.
/// </summary>
[HarmonyPatch]
internal static class FirstSpawnMjolnirPatch
{
    // Keep the established key name: changing it would make older progressed worlds place
    // an otherwise unneeded starting hammer.
    private const string SpawnedKey = "jalledex_mjolnir_spawned_start";

    /// <summary>
    /// Set when the hammer has already been placed in the world by other means, so no starting
    /// hammer is spawned in front of the player.
    /// </summary>
    internal static bool SupersededByWorldPlacement { get; set; }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyPostfix]
    private static void OnSpawnedPostfix(Player __instance)
    {
        // Spawns of remote players are ignored, and so is a world without a zone system.
        if (SupersededByWorldPlacement || __instance != Player.m_localPlayer || ZoneSystem.instance == null)
        {
            return;
        }

        if (ZoneSystem.instance.GetGlobalKey(SpawnedKey))
        {
            return;
        }

        if (!IsNovicePlayer(__instance))
        {
            return;
        }

        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("FIT_Mjolnir");
        if (prefab != null)
        {
            // The hammer appears two metres ahead of the player and 1.5 metres up, with the
            // player's rotation.
            var spawnPosition = __instance.transform.position + (__instance.transform.forward * 2f) + (Vector3.up * 1.5f);
            var item = prefab.GetComponent<ItemDrop>();
            if (item != null)
            {
                ItemDrop.DropItem(item.m_itemData, 1, spawnPosition, __instance.transform.rotation);
            }

            // The key is set only inside the prefab check, so a world where the prefab is missing
            // tries again on the next spawn.
            ZoneSystem.instance.SetGlobalKey(SpawnedKey);
            Jotunn.Logger.LogInfo("Spawned Mjolnir for novice player in a new world.");
        }
    }

    private static bool IsNovicePlayer(Player player)
    {
        var skills = player.GetSkills();
        if (skills == null)
        {
            // With no skills object, the player is treated as a novice.
            return true;
        }

        var totalLevel = 0f;
        foreach (var skill in skills.GetSkillList())
        {
            totalLevel += skill.m_level;
        }

        // The sum of all skill levels decides: a total of 14.9 counts as novice, while 15 or more
        // does not.
        return totalLevel < 15f;
    }
}
