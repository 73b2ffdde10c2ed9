using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// For novice players (total skill below 15), drops Mjolnir in front of the local player the
    /// first time they spawn in a world. A global key keeps the drop to once per world.
    /// </summary>
    [HarmonyPatch]
    internal static class FirstSpawnMjolnirPatch
    {
        private const string SpawnedKey = "jalledex_mjolnir_spawned_start";

        /// <summary>
        /// When true, the first-spawn drop never happens.
        /// </summary>
        internal static bool SupersededByWorldPlacement { get; set; }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void OnSpawnedPostfix(Player __instance)
        {
            // Only the local player's spawn counts. Other players' OnSpawned calls are ignored.
            if (SupersededByWorldPlacement || __instance != Player.m_localPlayer
                || ZoneSystem.instance == null)
            {
                return;
            }

            // Player.OnSpawned also fires when the local player respawns, not just on first
            // spawn - this global key makes the drop happen once per world.
            if (ZoneSystem.instance.GetGlobalKey(SpawnedKey))
            {
                return;
            }

            if (!IsNovicePlayer(__instance))
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab("Jalledex_Mjolnir_Item");
            if (prefab != null)
            {
                // The drop point is 2 m in front of the player and 1.5 m above.
                Vector3 spawnPos = __instance.transform.position +
                                 __instance.transform.forward * 2f +
                                 Vector3.up * 1.5f;

                var itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // Intentionally non-stacking: each drop is a singleton item.
                    ItemDrop.DropItem(itemDrop.m_itemData, 1, spawnPos, __instance.transform.rotation);
                }

                // The key is set even when the prefab has no ItemDrop, so every later spawn skips
                // the drop. A missing prefab leaves the key unset.
                ZoneSystem.instance.SetGlobalKey(SpawnedKey);
                Jotunn.Logger.LogInfo("Spawned Mjolnir for novice player in a new world.");
            }
        }

        private static bool IsNovicePlayer(Player player)
        {
            Skills skills = player.GetSkills();
            if (skills == null)
            {
                // A player with no skills object counts as a novice.
                return true;
            }

            float totalSkill = 0f;
            foreach (Skills.Skill skill in skills.GetSkillList())
            {
                totalSkill += skill.m_level;
            }
            // This is the sum of all skill levels. Three skills at level 5 total 15, which is no
            // longer a novice.
            return totalSkill < 15f;
        }
    }
}
