/*
 * Reads and resets private item-hash fields of VisEquipment through reflection.
 * TryGetRightBackMjolnir returns the object in the right back slot only when that slot's hash,
 * passed through FitLegacyNames.Canonical, equals the FIT_Mjolnir hash. RefreshAll scans every
 * VisEquipment that belongs to a valid scene. It zeroes any of four slot hashes equal to that
 * hash, runs the equipment update once and returns how many equipments it reset.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Refreshes equipped Mjölnir visuals by clearing the cached item hashes so the
    /// native equipment is rebuilt.
    /// </summary>
    internal static class MjolnirEquipmentVisualRefresh
    {
        /// <summary>
        /// AccessTools.Field yields null when a field is not found, and every use checks for null,
        /// so a missing field is skipped rather than throwing.
        /// </summary>
        private static readonly FieldInfo[] CurrentItemHashes =
        {
            AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash"),
            AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash")
        };

        private static readonly FieldInfo CurrentRightBackItemHash =
            AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash");

        private static readonly FieldInfo RightBackItemInstance =
            AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");

        internal static bool TryGetRightBackMjolnir(VisEquipment equipment, out GameObject instance)
        {
            instance = null;
            // Both checks on equipment matter: the second uses Unity's bool conversion, which also
            // catches a destroyed object that is not yet C# null.
            if (equipment == null || !equipment || CurrentRightBackItemHash == null || RightBackItemInstance == null)
            {
                return false;
            }

            // Any reflection or cast failure ends as false with instance cleared, never as an
            // exception to the caller.
            try
            {
                int current = FitLegacyNames.Canonical((int)CurrentRightBackItemHash.GetValue(equipment));
                if (current != "FIT_Mjolnir".GetStableHashCode())
                {
                    return false;
                }

                instance = RightBackItemInstance.GetValue(equipment) as GameObject;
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
            int clean = "FIT_Mjolnir".GetStableHashCode();
            int refreshed = 0;
            // FindObjectsOfTypeAll also returns objects that are in no loaded scene, such as
            // prefabs; the scene check below skips them.
            VisEquipment[] equipments = Resources.FindObjectsOfTypeAll<VisEquipment>();

            foreach (VisEquipment equipment in equipments)
            {
                if (equipment == null || !equipment)
                {
                    continue;
                }

                if (!equipment.gameObject.scene.IsValid())
                {
                    continue;
                }

                try
                {
                    bool changed = false;
                    foreach (FieldInfo field in CurrentItemHashes)
                    {
                        // Only fields holding exactly the FIT_Mjolnir hash are cleared, and any
                        // other item in the same slots is left untouched.
                        if (field != null && (int)field.GetValue(equipment) == clean)
                        {
                            field.SetValue(equipment, 0);
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        // CustomUpdate runs the equipment update immediately with a zero time
                        // step, so the cleared slots are evaluated during this call.
                        equipment.CustomUpdate(0f, Time.time);
                        refreshed++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one equipment is logged and the loop continues; that equipment
                    // is not counted as refreshed.
                    logger.LogWarning("Could not refresh one equipped Mjolnir visual: " + ex.Message);
                }
            }

            return refreshed;
        }
    }
}
