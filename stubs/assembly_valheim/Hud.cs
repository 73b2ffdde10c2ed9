// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The heads-up display: the local player's health and stamina line, what is in reach, and the list of its status effects.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_statusEffectListRoot;
    public LoadingIndicator m_loadingIndicator;
    public TMP_Text m_stats;
    public TMP_Text m_hoverName;

    readonly List<TMP_Text> m_statusEffects = new List<TMP_Text>();
    float m_staminaFlash;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (m_stats != null)
            m_stats.text = "Health " + Mathf.CeilToInt(player.GetHealth()) + "/" + Mathf.CeilToInt(player.GetMaxHealth()) +
                           "  Stamina " + Mathf.CeilToInt(player.GetStamina()) + "/" + Mathf.CeilToInt(player.GetMaxStamina()) +
                           (player.GetMaxEitr() > 0f ? "  Eitr " + Mathf.CeilToInt(player.GetEitr()) + "/" + Mathf.CeilToInt(player.GetMaxEitr()) : "") +
                           (m_staminaFlash > Time.time ? "  (out of stamina)" : "");
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        if (m_hoverName != null) m_hoverName.text = HoverText(player.FindHoverObject());
    }

    /// <summary>One line per status effect: its name and its icon text (such as the time left).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var go = new GameObject("StatusEffect", typeof(RectTransform));
            go.transform.SetParent(m_statusEffectListRoot, false);
            m_statusEffects.Add(go.AddComponent<TextMeshProUGUI>());
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            bool used = i < statusEffects.Count;
            m_statusEffects[i].gameObject.SetActive(used);
            if (!used) continue;
            var se = statusEffects[i];
            string iconText = se.GetIconText();
            m_statusEffects[i].text = Localization.instance.Localize(se.m_name) + (string.IsNullOrEmpty(iconText) ? "" : " " + iconText);
        }
    }

    /// <summary>What the thing in reach says about itself: an item's name, a station's name, a cooking station's fuel.</summary>
    static string HoverText(GameObject hover)
    {
        if (hover == null) return "";
        if (hover.GetComponent<CookingStation>() is CookingStation cooking) return cooking.GetHoverText();
        if (hover.GetComponent<ItemDrop>() is ItemDrop drop) return Localization.instance.Localize(drop.GetHoverName());
        if (hover.GetComponent<CraftingStation>() is CraftingStation station) return Localization.instance.Localize(station.m_name);
        if (hover.GetComponent<Container>() is Container container) return container.m_name;
        return "";
    }

    public void StaminaBarEmptyFlash() => m_staminaFlash = Time.time + 1f;
}

/// <summary>The spinning icon shown while the game saves or loads.</summary>
public partial class LoadingIndicator : MonoBehaviour
{
    Image m_spinner;

    void Awake() => m_spinner = GetComponentInChildren<Image>(true);
}
