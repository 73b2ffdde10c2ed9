// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The raven's tutorial texts: shown once per character (unless forced) while tutorials are on.</summary>
public partial class Tutorial : MonoBehaviour
{
    [Serializable]
    public partial class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance { get; private set; }

    public List<TutorialText> m_texts = new List<TutorialText>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The raven speaks the named text, once per character unless forced.</summary>
    public void ShowText(string name, bool force)
    {
        var text = m_texts.Find(t => t.m_name == name);
        var player = Player.m_localPlayer;
        if (text == null || !Raven.m_tutorialsEnabled || player == null) return;
        if (!player.MarkTutorialShown(name) && !force) return;
        ValheimStandIn.GameWorld.Show("raven", Localization.instance.Localize(text.m_topic) + ": " + Localization.instance.Localize(text.m_text));
    }
}

/// <summary>The raven that brings the tutorials; tutorials can be turned off in the settings.</summary>
public partial class Raven : MonoBehaviour
{
    public static bool m_tutorialsEnabled = true;
}
