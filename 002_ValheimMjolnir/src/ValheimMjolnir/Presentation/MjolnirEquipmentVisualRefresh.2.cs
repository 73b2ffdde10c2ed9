/*
 * Uses reflection on private VisEquipment fields to find and refresh slots that show the Mjolnir
 * item. A slot counts as Mjolnir when its cached item hash equals the stable hash of the item
 * name. TryGetRightBackMjolnir reads the right-back slot's hash and then its instance. RefreshAll
 * zeroes every matching cached hash on each VisEquipment that belongs to a valid scene, then calls
 * CustomUpdate on it. A zeroed hash no longer matches the equipped item.
 */
using BepInEx;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using ValheimMjolnir.Compatibility;
using System;
using System.Reflection;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Presentation
{
    internal static class MjolnirEquipmentVisualRefresh
    {
        /// <summary>
        /// Left, right, left-back and right-back slots. Any field not found is stored as null and
        /// skipped in RefreshAll.
        /// </summary>
        private static readonly FieldInfo[] CurrentItemHashes =
        {
            AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash")
        };
        private static readonly FieldInfo CurrentRightBackItemHash = AccessTools.Field(
            typeof(VisEquipment),
            "m_currentRightBackItemHash");
        private static readonly FieldInfo RightBackItemInstance = AccessTools.Field(
            typeof(VisEquipment),
            "m_rightBackItemInstance");

        internal static bool TryGetRightBackMjolnir(VisEquipment equipment, out GameObject instance)
        {
            instance = null;
            // The null test catches real null references and the Unity bool test catches destroyed
            // objects. If either reflected field is missing, the method returns false.
            if (equipment == null || !equipment || CurrentRightBackItemHash == null ||
                RightBackItemInstance == null)
            {
                return false;
            }

            try
            {
                int stableHash = "Jalledex_Mjolnir_Item".GetStableHashCode();
                // The unboxing cast assumes the field holds an int. Any other type throws, and the
                // catch below turns that into false.
                if ((int)CurrentRightBackItemHash.GetValue(equipment) != stableHash)
                {
                    return false;
                }
                instance = RightBackItemInstance.GetValue(equipment) as GameObject;
                // The instance must be a live GameObject. A destroyed or non-GameObject value
                // gives false, with instance possibly set to that value.
                return instance != null && instance;
            }
            catch
            {
                instance = null;
                return false;
            }
        }

        internal static int RefreshAll(ManualLogSource logger)
        {
            int stableHash = "Jalledex_Mjolnir_Item".GetStableHashCode();
            int refreshed = 0;
            foreach (VisEquipment equipment in Resources.FindObjectsOfTypeAll<VisEquipment>())
            {
                // FindObjectsOfTypeAll also returns prefabs and assets that are not in a loaded
                // scene. The scene check skips them, so only live equipment is touched.
                if (equipment == null || !equipment || !equipment.gameObject.scene.IsValid())
                {
                    continue;
                }

                try
                {
                    bool changed = false;
                    foreach (FieldInfo field in CurrentItemHashes)
                    {
                        if (field != null && (int)field.GetValue(equipment) == stableHash)
                        {
                            // Every matching slot on the same equipment is cleared. A character
                            // holding Mjolnir in two slots is counted once.
                            field.SetValue(equipment, 0);
                            changed = true;
                        }
                    }

                    if (!changed)
                    {
                        continue;
                    }

                    // A zero delta with the current time makes it update right away, while its
                    // cached hashes no longer match.
                    equipment.CustomUpdate(0f, Time.time);
                    refreshed++;
                }
                catch (Exception exception)
                {
                    // A failure on one equipment is logged and the loop moves to the next one. The
                    // failed equipment is not counted.
                    logger.LogWarning(
                        "Could not refresh one equipped Mjolnir visual: " + exception.Message);
                }
            }

            // Counts equipment that had at least one slot cleared and updated without throwing.
            return refreshed;
        }
    }
}
