// Stand-in for Jotunn's ItemManager (Jotunn.Managers), written from the add-ons' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Holds the custom items and adds them, with their recipes, to ObjectDB and ZNetScene.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        /// <summary>Raised after the custom items and recipes were added to ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();

        /// <summary>False for an item without a prefab or ItemDrop, or whose name is already taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogError("Cannot add an item without a prefab holding an ItemDrop");
                return false;
            }
            if (_items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning($"Item {customItem.ItemPrefab.name} was already added");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        /// <summary>Adds each item the current ObjectDB lacks to it and to ZNetScene, with its recipe.</summary>
        public void RegisterCustomItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (var item in _items.Where(i => !db.m_items.Contains(i.ItemPrefab)).ToList())
            {
                db.m_items.Add(item.ItemPrefab);
                ZNetScene scene = ZNetScene.instance;
                if (scene != null && !scene.m_prefabs.Contains(item.ItemPrefab))
                {
                    scene.m_prefabs.Add(item.ItemPrefab);
                    scene.m_namedPrefabs[ZNetScene.GetPrefabHash(item.ItemPrefab)] = item.ItemPrefab;
                }
                Recipe recipe = BuildRecipe(item);
                if (recipe != null) db.m_recipes.Add(recipe);
            }
            db.UpdateRegisters();
        }

        /// <summary>Recipe_&lt;item&gt; from the item's config, or null when it has no requirements.</summary>
        private static Recipe BuildRecipe(CustomItem item)
        {
            var config = item.ItemConfig;
            if (config?.Requirements == null || config.Requirements.Length == 0) return null;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_enabled = config.Enabled;
            recipe.m_craftingStation = Station(config.CraftingStation);
            recipe.m_repairStation = Station(config.RepairStation);
            recipe.m_minStationLevel = config.MinStationLevel;
            var resources = new List<Piece.Requirement>();
            foreach (var requirement in config.Requirements)
            {
                ItemDrop resource = PrefabManager.Instance.GetPrefab(requirement.Item)?.GetComponent<ItemDrop>();
                if (resource == null)
                {
                    Main.Log.LogWarning($"{recipe.name}: requirement {requirement.Item} is not an item; left out");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = resource, m_amount = requirement.Amount, m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover });
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }

        private static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        public void RaiseItemsRegistered() => Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
    }
}
