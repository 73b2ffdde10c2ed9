// Stand-in for Jotunn's InputManager (Jotunn.Managers), written from the add-ons' calls.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the plugins' buttons by name. The keyboard shortcuts stay with the plugins (they read
    /// them from BepInEx); only gamepad bindings would reach ZInput, and these buttons carry none.
    /// </summary>
    public class InputManager
    {
        private static InputManager _instance;
        public static InputManager Instance => _instance ?? (_instance = new InputManager());

        private readonly Dictionary<string, ButtonConfig> _buttons = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig button)
        {
            if (string.IsNullOrEmpty(button?.Name))
            {
                Main.Log.LogWarning($"{modGuid}: a button needs a name");
                return;
            }
            if (_buttons.ContainsKey(button.Name)) Main.Log.LogWarning($"{modGuid}: button {button.Name} replaces an earlier one");
            _buttons[button.Name] = button;
        }
    }
}
