// Stand-in for Jotunn's config classes (Jotunn.Configs), written from the add-ons' calls.
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>How a custom item is named, described and crafted; unset values keep the cloned prefab's.</summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int? StackSize { get; set; }
        public float? Weight { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>One ingredient of a recipe, by item prefab name.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    /// <summary>The prefab names of the game's crafting stations that the add-ons name.</summary>
    public static class CraftingStations
    {
        public const string Forge = "forge";

        public static AcceptableValueList<string> GetAcceptableValueList() =>
            new AcceptableValueList<string>("piece_workbench", Forge, "blackforge", "piece_magetable");
    }

    /// <summary>A button a plugin registers: its name, the shortcut that presses it and its key-hint token.</summary>
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyboardShortcut> ShortcutConfig { get; set; }
        public string HintToken { get; set; }
        public bool BlockOtherInputs { get; set; }
    }
}
