// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A grid of item stacks (a player's bag, a chest): add with stacking, remove, move between inventories, save and load.</summary>
public partial class Inventory
{
    public Action m_onChanged;

    string m_name;
    int m_width;
    int m_height;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() { float w = 0f; foreach (var i in m_inventory) w += i.GetWeight(); return w; }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) count += i.m_stack;
        return count;
    }

    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>A stack of the same item, quality and variant with room left.</summary>
    ItemDrop.ItemData FindFreeStack(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize <= 1) return null;
        return m_inventory.Find(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality &&
                                     i.m_variant == item.m_variant && i.m_stack < i.m_shared.m_maxStackSize);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = 0;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var i in m_inventory)
                if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack || HaveEmptySlot();
    }

    /// <summary>Adds the item, first onto stacks of the same kind, then into the first empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        while (item.m_stack > 0)
        {
            var stack = FindFreeStack(item);
            if (stack == null) break;
            int moved = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        if (GetItemAt(pos.x, pos.y) != null) return AddItem(item);
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Puts amount of the item at a slot: a new stack there, or onto the same kind already there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStack = true)
    {
        if (item == null || amount < 1 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        if (there != null)
        {
            if (!allowStack || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality ||
                there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            var placed = item.Clone();
            placed.m_stack = amount;
            placed.m_equipped = false;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    /// <summary>Creates an item of the named prefab and adds it; returns it, or null when it is unknown or there is no room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        var item = CreateItem(name, stack, quality, variant, crafterID, crafterName, pickedUp);
        return item != null && AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool worldLevelBased = false, bool allowStack = true)
    {
        var item = CreateItem(name, stack, quality, variant, crafterID, crafterName, pickedUp);
        return item != null && AddItem(item, position) ? item : null;
    }

    static ItemDrop.ItemData CreateItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount of the named item, lowest quality first when none is given.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        stacks.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (var stack in stacks)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, stack.m_stack);
            stack.m_stack -= take;
            amount -= take;
            if (stack.m_stack <= 0) m_inventory.Remove(stack);
        }
        Changed();
    }

    /// <summary>Moves the whole item from another inventory into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !fromInventory.ContainsItem(item)) return;
        fromInventory.RemoveItem(item);
        if (!AddItem(item)) fromInventory.AddItem(item);
    }

    /// <summary>Moves amount of the item to a slot of this inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item)) return false;
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Raised after every change; the owner saves and redraws on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// The game's Inventory saves to a ZPackage and writes a format version before the item count;
    /// this stub writes to a BinaryWriter with no version, so its bytes are not the game's save
    /// format.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
        writer.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            writer.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            writer.Write(item.m_stack);
            writer.Write(item.m_durability);
            writer.Write(item.m_gridPos.x);
            writer.Write(item.m_gridPos.y);
            writer.Write(item.m_equipped);
            writer.Write(item.m_quality);
            writer.Write(item.m_variant);
            writer.Write(item.m_crafterID);
            writer.Write(item.m_crafterName ?? "");
            writer.Write(item.m_worldLevel);
            writer.Write(item.m_pickedUp);
            writer.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { writer.Write(pair.Key); writer.Write(pair.Value); }
        }
    }

    /// <summary>Replaces the contents with the saved items, each created with its saved data and added at its slot (unknown prefabs are dropped).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader)
    {
        m_inventory.Clear();
        // No version is read first here, unlike the game's Load, so this reader accepts only what
        // this stub's Save wrote, field for field in the same order.
        int count = reader.ReadInt32();
        for (int n = 0; n < count; n++)
        {
            string name = reader.ReadString();
            int stack = reader.ReadInt32();
            float durability = reader.ReadSingle();
            var pos = new Vector2i(reader.ReadInt32(), reader.ReadInt32());
            bool equipped = reader.ReadBoolean();
            int quality = reader.ReadInt32();
            int variant = reader.ReadInt32();
            long crafterID = reader.ReadInt64();
            string crafterName = reader.ReadString();
            int worldLevel = reader.ReadInt32();
            bool pickedUp = reader.ReadBoolean();
            var data = new Dictionary<string, string>();
            int dataCount = reader.ReadInt32();
            for (int i = 0; i < dataCount; i++) data[reader.ReadString()] = reader.ReadString();
            var item = CreateItem(name, stack, quality, variant, crafterID, crafterName, pickedUp);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            AddItem(item, pos);
        }
        Changed();
    }
}
