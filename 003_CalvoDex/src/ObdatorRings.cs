using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// The Obdator rings: one trinket per element, quality 1 to 4. A ring counts while it is
/// equipped, in the trinket slot or in any slot another add-on adds (see SecondTrinketSlot).
/// </summary>
internal static class ObdatorRings
{
    internal const int MaxQuality = 4;
    private const string BasePrefab = "Thunderstone";

    private static bool _registered;

    internal static string PrefabName(Element element)
    {
        return "Obdator_Ring_" + element;
    }

    /// <summary>
    /// The ring items are cloned once the vanilla prefabs exist.
    /// </summary>
    internal static void Register()
    {
        if (_registered)
            return;
        _registered = true;
        PrefabManager.OnVanillaPrefabsAvailable += AddRings;
    }

    private static void AddRings()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddRings;
        foreach (ElementDef def in ElementRegistry.All)
        {
            try
            {
                var ring = new CustomItem(PrefabName(def.Id), BasePrefab, new ItemConfig
                {
                    Name = "Obdator " + def.Name + " Ring",
                    Description = "Channels the " + def.Name.ToLowerInvariant() +
                                  " element class. Each quality above 1 adds to its damage bonus.",
                    StackSize = 1,
                    Weight = 0.1f
                });
                var shared = ring.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
                shared.m_maxQuality = MaxQuality;
                if (!ItemManager.Instance.AddItem(ring))
                    CalvoDexPlugin.Log.LogWarning("Could not register " + PrefabName(def.Id) + ".");
            }
            catch (Exception e)
            {
                CalvoDexPlugin.Log.LogError("Could not create " + PrefabName(def.Id) + ": " + e);
            }
        }
    }

    /// <summary>
    /// The highest quality among the equipped rings of that element, or 0 when none is equipped.
    /// </summary>
    internal static int GetEquippedQuality(Player player, Element element)
    {
        if (player == null || player.GetInventory() == null)
            return 0;
        string prefabName = PrefabName(element);
        int best = 0;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item != null && item.m_equipped && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                best = Mathf.Max(best, item.m_quality);
        }
        return best;
    }

    internal static bool IsEquipped(Player player, Element element)
    {
        return GetEquippedQuality(player, element) > 0;
    }

    /// <summary>
    /// The best equipped ring of any element, or 0.
    /// </summary>
    internal static int GetBestEquippedQuality(Player player)
    {
        int best = 0;
        foreach (ElementDef def in ElementRegistry.All)
            best = Mathf.Max(best, GetEquippedQuality(player, def.Id));
        return best;
    }

    /// <summary>
    /// 1 without the ring. With it, 1 + DamageBonus + DamageBonusPerLevel × (quality − 1): the
    /// defaults give 1.15 at quality 1 and 1.60 at quality 4.
    /// </summary>
    internal static float GetDamageMultiplier(Player player, Element element)
    {
        int quality = GetEquippedQuality(player, element);
        if (quality <= 0)
            return 1f;
        return 1f + CalvoDexPlugin.RingDamageBonus.Value +
               CalvoDexPlugin.RingDamageBonusPerLevel.Value * (quality - 1);
    }

    /// <summary>
    /// Puts one ring of that element and quality into the local player's inventory. The message
    /// says what happened either way.
    /// </summary>
    internal static bool TryGive(Element element, int quality, out string message)
    {
        string prefabName = PrefabName(element);
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            message = "No local player.";
            return false;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            message = prefabName + " is not registered.";
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Clamp(quality, 1, MaxQuality);
        if (!player.GetInventory().AddItem(item))
        {
            message = "Inventory full; " + prefabName + " not given.";
            return false;
        }
        message = "Gave " + item.m_shared.m_name + " (quality " + item.m_quality + ").";
        return true;
    }
}
