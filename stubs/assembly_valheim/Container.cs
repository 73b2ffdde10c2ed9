// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.IO;
using UnityEngine;

/// <summary>A chest: an inventory kept in its network object, opened by using the chest.</summary>
public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;

    Inventory m_inventory;
    ZNetView m_nview;
    bool m_loading;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Unlike Valheim, this stub has no check for a ward, a private chest or another user: any
        // use by the local player opens it.
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        Load();
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    void Save()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) m_inventory.Save(writer);
        m_nview.GetZDO().Set("items", Convert.ToBase64String(stream.ToArray()));
    }

    void Load()
    {
        string data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("items", "") : "";
        if (data == "") return;
        m_loading = true;
        try { m_inventory.Load(new BinaryReader(new MemoryStream(Convert.FromBase64String(data)))); }
        finally { m_loading = false; }
    }
}
