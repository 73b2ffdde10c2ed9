// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A cooking station or foundry: items put in its slots turn into their conversion after the cook time while it
/// has fuel; finished items are taken out by using it. Slots and fuel live in its network object, which its owner
/// writes: a player using it asks the owner through the station's RPCs.
/// </summary>
public partial class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 10f;
    public bool m_useFuel = true;
    public Transform m_spawnPoint;
    public GameObject m_haveFuelObject;

    Transform[] m_slots = new Transform[0];
    ZNetView m_nview;
    float m_lastUpdate = -1f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var slots = new List<Transform>();
        for (int i = 0; transform.Find("slot" + i) is Transform slot; i++) slots.Add(slot);
        m_slots = slots.ToArray();
        if (m_nview != null)
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
            m_nview.Register<float>("RPC_AddFuel", (sender, amount) => SetFuel(GetFuel() + amount));
        }
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    /// <summary>The owner advances every slot by the time passed while there is fuel, and burns the fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCooking()
    {
        if (Zdo == null || !m_nview.IsOwner()) return;
        float dt = GetDeltaTime();
        float fuel = GetFuel();
        bool burning = !m_useFuel || fuel > 0f;
        if (burning)
        {
            for (int i = 0; i < m_slots.Length; i++)
            {
                GetSlot(i, out string item, out float time, out Status status, out bool byPlayer);
                if (item == "" || status != Status.NotDone) continue;
                var conversion = GetConversion(item);
                if (conversion == null) continue;
                time += dt;
                if (time >= conversion.m_cookTime) SetSlot(i, conversion.m_to.gameObject.name, time, Status.Done, byPlayer, 0L);
                else SetSlot(i, item, time, Status.NotDone, byPlayer, 0L);
            }
            if (m_useFuel && HasCooking()) SetFuel(Mathf.Max(0f, fuel - dt / m_secPerFuel));
        }
        UpdateVisual(GetFuel() > 0f);
    }

    bool HasCooking()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status == Status.NotDone) return true;
        }
        return false;
    }

    /// <summary>Seconds since the last cooking update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetDeltaTime()
    {
        float now = Time.time;
        float dt = m_lastUpdate < 0f ? 0f : now - m_lastUpdate;
        m_lastUpdate = now;
        return Mathf.Max(0f, dt);
    }

    ItemConversion GetConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    bool IsItemAllowed(string itemName) => GetConversion(itemName) != null;

    public float GetFuel() => Zdo != null ? Zdo.GetFloat("fuel", 0f) : 0f;

    public void SetFuel(float fuel) { if (Zdo != null) Zdo.Set("fuel", fuel); }

    int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "") return i;
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool byPlayer)
    {
        var zdo = Zdo;
        itemName = zdo != null ? zdo.GetString("slot" + slot, "") : "";
        cookedTime = zdo != null ? zdo.GetFloat("slot" + slot + "_time", 0f) : 0f;
        status = zdo != null ? (Status)zdo.GetInt("slot" + slot + "_status", 0) : Status.NotDone;
        byPlayer = zdo != null && zdo.GetBool("slot" + slot + "_player", false);
    }

    void SetSlot(int slot, string itemName, float cookedTime, Status status, bool byPlayer, long playerID)
    {
        var zdo = Zdo;
        if (zdo == null) return;
        zdo.Set("slot" + slot, itemName ?? "");
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
        zdo.Set("slot" + slot + "_player", byPlayer);
    }

    /// <summary>Puts the item into the first free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_AddItem(long sender, string itemName, bool byPlayer)
    {
        if (!IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone, byPlayer, sender);
        UpdateVisual(GetFuel() > 0f);
    }

    /// <summary>Hands out the finished items of every slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item == "" || status != Status.Done) continue;
            SpawnItem(item, i, userPoint, false);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L);
        }
        UpdateVisual(GetFuel() > 0f);
    }

    /// <summary>The finished item appears at the station for the player to pick up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnItem(string name, int slot, Vector3 userPoint, bool byPlayer)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        Instantiate(prefab, Vector3.Lerp(at, userPoint, 0.5f), Quaternion.identity);
    }

    /// <summary>When the station is destroyed its slot items come out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DropAllItems()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "") continue;
            SpawnItem(item, i, transform.position, false);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L);
        }
    }

    void UpdateVisual(bool fueled)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            SetSlotVisual(i, item);
        }
        if (m_haveFuelObject != null) m_haveFuelObject.SetActive(fueled);
    }

    /// <summary>Shows a copy of the item's "attach_cook" model in the slot (nothing for an empty slot).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetSlotVisual(int slot, string item)
    {
        var holder = m_slots[slot];
        var current = holder.childCount > 0 ? holder.GetChild(0) : null;
        if (current != null && current.name == item) return;
        if (current != null) Destroy(current.gameObject);
        if (string.IsNullOrEmpty(item)) return;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        var model = prefab != null ? prefab.transform.Find("attach_cook") : null;
        var visual = model != null ? Instantiate(model.gameObject, holder, false) : new GameObject();
        visual.transform.SetParent(holder, false);
        visual.name = item;
    }

    /// <summary>Using the station: take out finished items, else put in something cookable from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status == Status.Done)
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
                return true;
            }
        }
        return OnInteract(user);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnInteract(Humanoid user)
    {
        foreach (var item in user.GetInventory().GetAllItems())
            if (item.m_dropPrefab != null && IsItemAllowed(item.m_dropPrefab.name)) return OnUseItem(user, item);
        if (user is Player player) player.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
        return false;
    }

    /// <summary>Using an item on the station: fuel is added, a cookable item goes into a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1) { if (user is Player full) full.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel", 1f);
            return true;
        }
        return OnUseItem(user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name) || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, true);
        return true;
    }

    public string GetHoverText() => OnHoverFuelSwitch();

    /// <summary>The hover text of the fuel switch: the fuel left out of the most it holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    string OnHoverFuelSwitch()
    {
        string fuelName = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuelName + " " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")");
    }
}
