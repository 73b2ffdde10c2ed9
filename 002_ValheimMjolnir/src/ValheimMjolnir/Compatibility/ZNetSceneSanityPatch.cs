/*
 * Keeps the network scene's instance table free of views that were destroyed behind its back.
 * Copying a networked prefab for display and destroying the copied ZNetView, or destroying a drop
 * through the scene, can leave an entry whose view is gone; SanitizeInstances drops every such
 * entry so the scene neither serves nor updates a dead view. The table is the scene's non-public
 * m_instances, read through Harmony reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValheimMjolnir.Compatibility;

internal static class ZNetSceneSanityPatch
{
    private static readonly FieldInfo? InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
    private static readonly List<ZDO> Stale = new();

    internal static void SanitizeInstances(ZNetScene scene)
    {
        if (scene == null || InstancesField == null
            || InstancesField.GetValue(scene) is not Dictionary<ZDO, ZNetView> instances)
        {
            return;
        }

        // The engine's null test also catches a destroyed view behind a live reference.
        Stale.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
        {
            if (pair.Value == null || !pair.Value)
            {
                Stale.Add(pair.Key);
            }
        }
        foreach (ZDO zdo in Stale)
        {
            instances.Remove(zdo);
        }
        Stale.Clear();
    }
}
