// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's stack of popups: the top one is shown with its header, text and buttons.</summary>
public partial class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup s_instance;
    readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    public TMP_Text m_header;
    public TMP_Text m_text;
    public Button m_yesButton;
    public Button m_noButton;
    public GameObject m_panel;

    void Awake()
    {
        s_instance = this;
        m_yesButton.onClick.AddListener(() => (m_popups.Count > 0 ? m_popups.Peek() as YesNoPopup : null)?.m_yesCallback?.Invoke());
        m_noButton.onClick.AddListener(() => (m_popups.Count > 0 ? m_popups.Peek() as YesNoPopup : null)?.m_noCallback?.Invoke());
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsAvailable() => s_instance != null;

    public static bool IsVisible() => s_instance != null && s_instance.m_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (s_instance == null) return;
        s_instance.m_popups.Push(popup);
        s_instance.ShowTop();
    }

    public static void Pop()
    {
        if (s_instance == null || s_instance.m_popups.Count == 0) return;
        s_instance.m_popups.Pop();
        s_instance.ShowTop();
    }

    void ShowTop()
    {
        var top = m_popups.Count > 0 ? m_popups.Peek() : null;
        m_panel.SetActive(top != null);
        if (top == null) return;
        m_header.text = top.m_header;
        m_text.text = top.m_text;
        ValheimStandIn.GameWorld.Show("popup", top.m_header + ": " + top.m_text);
    }
}

/// <summary>A popup: a header and a text.</summary>
public abstract partial class PopupBase
{
    public string m_header;
    public string m_text;
}

/// <summary>A popup asking yes or no, with what each answer does.</summary>
public partial class YesNoPopup : PopupBase
{
    public Action m_yesCallback;
    public Action m_noCallback;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}
