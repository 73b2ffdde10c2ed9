// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The quick-slot bar: the eight slots of the first inventory row (keys 1-8).</summary>
public partial class HotkeyBar : MonoBehaviour
{
    public partial class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public GameObject m_equiped;
    }

    readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    readonly List<ElementData> m_elements = new List<ElementData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var player = Player.m_localPlayer;
        m_items.Clear();
        if (player == null || player.IsDead()) return;
        for (int slot = 0; slot < 8; slot++) m_items.Add(player.GetInventory().GetItemAt(slot, 0));
        while (m_elements.Count < 8)
        {
            var go = ValheimStandIn.GameUI.Rect(transform, "Hotkey" + (m_elements.Count + 1), new Vector2(64f, 64f));
            m_elements.Add(new ElementData
            {
                m_go = go,
                m_icon = ValheimStandIn.GameUI.Image(go.transform, "icon"),
                m_amount = ValheimStandIn.GameUI.Text(go.transform, "amount", ""),
                m_equiped = ValheimStandIn.GameUI.Rect(go.transform, "equiped", new Vector2(64f, 4f)),
            });
        }
        for (int slot = 0; slot < 8; slot++)
        {
            var item = m_items[slot];
            var e = m_elements[slot];
            e.m_icon.enabled = item != null;
            e.m_amount.text = "";
            e.m_equiped.SetActive(false);
            if (item == null) continue;
            e.m_icon.sprite = item.GetIcon();
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            e.m_equiped.SetActive(item.m_equipped);
        }
    }

    /// <summary>Each filled slot shows its item's icon (named, for the host's `screen`).</summary>
    void OnGUI()
    {
        for (int slot = 0; slot < m_elements.Count; slot++)
            if (m_elements[slot].m_icon.enabled && m_elements[slot].m_icon.sprite != null)
                GUI.Label(new Rect(0f, 0f, 64f, 64f), $"hotbar {slot + 1}: {m_elements[slot].m_icon.sprite.name}");
    }
}
