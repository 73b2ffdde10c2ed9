// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The item prefabs, recipes and status effects of the game, looked up by name or by the name's hash.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the name-hash map after items were added, and tells each item its drop prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            // An item knows the prefab it drops as.
            var drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItemPrefab(string name, out GameObject prefab) => (prefab = GetItemPrefab(name)) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItemPrefab(int hash, out GameObject prefab) => (prefab = GetItemPrefab(hash)) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);

    /// <summary>The recipe that makes this item (by its shared name), or null.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}
