// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The grid of slots showing an inventory: each slot's item name, icon, stack size, quality and durability; a slot is clicked to use it.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public TMP_Text m_quality;
        public TMP_Text m_durability;
        public GameObject m_equiped;
    }

    public Action<InventoryGrid, ItemDrop.ItemData> m_onSelected;

    Inventory m_inventory;
    int m_width;
    int m_height;
    readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory.GetWidth() != m_width || inventory.GetHeight() != m_height) CreateElements(inventory.GetWidth(), inventory.GetHeight());
        UpdateGui(player, dragItem);
    }

    void CreateElements(int width, int height)
    {
        foreach (var e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var pos = new Vector2i(x, y);
                var button = ValheimStandIn.GameUI.Button(transform, "Slot" + x + "_" + y, "");
                button.onClick.AddListener(() => OnClick(pos));
                var go = button.gameObject;
                m_elements.Add(new Element
                {
                    m_pos = pos,
                    m_go = go,
                    m_icon = ValheimStandIn.GameUI.Image(go.transform, "icon"),
                    m_amount = ValheimStandIn.GameUI.Text(go.transform, "amount", ""),
                    m_quality = ValheimStandIn.GameUI.Text(go.transform, "quality", ""),
                    m_durability = ValheimStandIn.GameUI.Text(go.transform, "durability", ""),
                    m_equiped = ValheimStandIn.GameUI.Rect(go.transform, "equiped", new Vector2(64f, 4f)),
                });
            }
    }

    void OnClick(Vector2i pos)
    {
        var item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (item != null) m_onSelected?.Invoke(this, item);
    }

    Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>Redraws every slot from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        foreach (var e in m_elements)
        {
            e.m_icon.sprite = null;
            e.m_icon.enabled = false;
            e.m_amount.text = "";
            e.m_quality.text = "";
            e.m_durability.text = "";
            e.m_equiped.SetActive(false);
            Label(e, "");
        }
        if (m_inventory == null) return;
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, m_width);
            if (e == null) continue;
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.enabled = item != dragItem;
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.text = item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            // Every item that uses durability gets a percent text here, even when it is at full;
            // the game instead shows a durability bar, and only on items below their maximum.
            e.m_durability.text = item.m_shared.m_useDurability ? Mathf.CeilToInt(item.m_durability / item.GetMaxDurability() * 100f) + "%" : "";
            e.m_equiped.SetActive(player != null && item.m_equipped);
            Label(e, Localization.instance.Localize(item.m_shared.m_name));
        }
    }

    static void Label(Element e, string text) => e.m_go.transform.Find("Text").GetComponent<TMP_Text>().text = text;
}
