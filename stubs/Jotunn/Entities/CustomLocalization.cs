// Stand-in for Jotunn's CustomLocalization (Jotunn.Entities), written from the add-ons' calls.
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>Translations by language and key (keys stored without their leading "$"), handed on to the game's Localization.</summary>
    public class CustomLocalization
    {
        public readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>An English translation.</summary>
        public void AddTranslation(ref string key, string text)
        {
            string language = LocalizationManager.DefaultLanguage;
            AddTranslation(ref language, key, text);
        }

        public void AddTranslation(ref string language, string key, string text)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key)) return;
            key = key.TrimStart('$');
            if (!Translations.TryGetValue(language, out var words)) Translations[language] = words = new Dictionary<string, string>();
            words[key] = text;
            LocalizationManager.Instance.ApplyToGame(language, key);
        }

        /// <summary>Adds every "key": "text" pair of a JSON object under the language.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
                AddTranslation(ref language, pair.Key, pair.Value);
        }
    }
}
