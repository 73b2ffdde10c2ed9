// Stand-in for Jotunn's CustomItem (Jotunn.Entities), written from the add-ons' calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item prefab that ItemManager adds to the game, with the recipe its ItemConfig describes.</summary>
    public class CustomItem
    {
        /// <summary>Wraps a prefab the caller built; fixReference is kept for the callers' signature (there are no placeholder references to fix here).</summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>Clones basePrefabName under the new name and applies the config to its item data.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
            ItemConfig = itemConfig;
            if (ItemDrop == null || itemConfig == null) return;
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.StackSize.HasValue) shared.m_maxStackSize = itemConfig.StackSize.Value;
            if (itemConfig.Weight.HasValue) shared.m_weight = itemConfig.Weight.Value;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }
}
