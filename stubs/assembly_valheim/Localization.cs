// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>The words of the selected language: "$token" keys replaced by their text.</summary>
public partial class Localization
{
    static Localization s_instance;
    static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    /// <summary>The words of the messages the game itself shows.</summary>
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "msg_added", "Added" }, { "msg_crafted", "Crafted" }, { "msg_upgraded", "Upgraded" }, { "msg_repaired", "Repaired" },
        { "msg_doesnotneedrepair", "Nothing needs repair" }, { "msg_nocookitems", "Nothing to put in" }, { "msg_cantaddmore", "Can't add more" },
    };
    string m_language = "English";

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds (or replaces) the text of a key, given without its "$".</summary>
    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces every known $token in the text; unknown ones stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}
