using BepInEx.Bootstrap;
using HarmonyLib;

namespace CalvoDex;

/// <summary>
/// The second trinket slot is custom slot 1 of ExtraSlotsCustomSlots, which its own config must
/// enable. A ring equipped there counts like one in the trinket slot, because ObdatorRings reads
/// every equipped item; without that add-on there is no second slot.
/// </summary>
internal static class SecondTrinketSlot
{
    private const string CustomSlotsGuid = "shudnal.ExtraSlotsCustomSlots";

    internal static void Apply(Harmony harmony)
    {
        if (!CalvoDexPlugin.EnableSecondTrinketSlot.Value)
            return;
        if (!Chainloader.PluginInfos.ContainsKey(CustomSlotsGuid))
        {
            CalvoDexPlugin.Log.LogInfo("Second trinket slot unavailable: ExtraSlotsCustomSlots is not loaded.");
            return;
        }
        CalvoDexPlugin.Log.LogInfo("Second trinket slot: an Obdator ring in ExtraSlotsCustomSlots custom slot 1 counts as equipped.");
    }
}
