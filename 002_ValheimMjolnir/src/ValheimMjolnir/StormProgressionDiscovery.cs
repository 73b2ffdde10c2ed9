/*
 * Decides whether a character has reached the final upgrade and stores a per-character flag in
 * PlayerPrefs once that is true. The check passes if the character owns a Stormbreaker, carries a
 * CrownJewel item, or has the jewel's item name in the player's known-material set. After the flag
 * is saved, later calls return true at once without checking again.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValheimMjolnir;
internal static class StormProgressionDiscovery
{
    /// <summary>
    /// The field is read through reflection, so if it is missing this is null and the
    /// known-material fallback finds nothing.
    /// </summary>
    private static readonly FieldInfo KnownMaterial = AccessTools.Field(typeof(Player), "m_knownMaterial");
    internal static bool Revealed(Player p)
    {
        // A null player or a player ID of 0 returns false before any key is built, so no flag is
        // ever stored under ID 0.
        if (p == null || p.GetPlayerID() == 0L) return false;
        string key = "Stormbreaker.CrownDiscovered.v1." + p.GetPlayerID();
        // Once set, the flag stays true even if the hammer or jewel is later lost.
        if (PlayerPrefs.GetInt(key, 0) == 1) return true;
        bool forged = StormRecallMemory.HasStormbreaker(p);
        // Unity adds "(Clone)" to the names of spawned objects, so the suffix is removed before
        // comparing against the prefab name.
        var inv = p.GetInventory(); bool carried = inv != null && inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Replace("(Clone)", "") == "CrownJewel");
        // If no jewel is in the inventory, the check falls back to whether the jewel's shared name
        // token was ever recorded as a known material.
        if (!carried && ObjectDB.instance != null)
        {
            var prefab = ObjectDB.instance.GetItemPrefab("CrownJewel"); string name = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            var known = KnownMaterial?.GetValue(p) as System.Collections.Generic.HashSet<string>;
            carried = known != null && !string.IsNullOrEmpty(name) && known.Contains(name);
        }
        if (!forged && !carried) return false;
        // Save writes the flag right away, so it persists even if the game does not save
        // PlayerPrefs on exit.
        PlayerPrefs.SetInt(key, 1); PlayerPrefs.Save();
        UnityEngine.Debug.Log("[PROGRESSION][CROWN DISCOVERY] character=" + p.GetPlayerID() + " forged=" + forged + " jewel=" + carried);
        return true;
    }
}
