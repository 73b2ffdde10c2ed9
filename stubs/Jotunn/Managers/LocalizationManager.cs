// Stand-in for Jotunn's LocalizationManager (Jotunn.Managers), written from the add-ons' calls.
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the plugins' translations and hands each word to the game's Localization, which the
    /// add-ons read through Localization.instance.Localize: the selected language's word, else
    /// the English one.
    /// </summary>
    public class LocalizationManager
    {
        public const string DefaultLanguage = "English";

        private static LocalizationManager _instance;
        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;

        /// <summary>Hands every key to the game's Localization (when it exists).</summary>
        public void ApplyToGame()
        {
            foreach (var key in _localization.Translations.Values.SelectMany(words => words.Keys).Distinct().ToList())
                ApplyToGame(DefaultLanguage, key);
        }

        /// <summary>Sets the game's word for key from the selected language, or English when that language has none.</summary>
        public void ApplyToGame(string language, string key)
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string selected = game.GetSelectedLanguage();
            if (language != selected && language != DefaultLanguage) return;
            if (_localization.Translations.TryGetValue(selected, out var words) && words.TryGetValue(key, out var text)
                || _localization.Translations.TryGetValue(DefaultLanguage, out words) && words.TryGetValue(key, out text))
                game.AddWord(key, text);
        }
    }
}
