/*
 * Holds a global testing switch for power cooldowns, which two cheat console commands turn on and
 * off. Each command also bumps Epoch, so code that saved an earlier epoch can tell the switch has
 * changed since.
 */
using Jotunn.Entities;
using System.Collections.Generic;

internal static class StormPowerTest {
    internal static bool Enabled;
    internal static int Epoch;
    /// <summary>
    /// While the switch is on, any duration passed in becomes 10 seconds, so 600 becomes 10.
    /// </summary>
    internal static float Duration(float normal) => Enabled ? 10f : normal;
}

internal sealed class StormPowerCommand : ConsoleCommand {
    private readonly bool enable;
    internal StormPowerCommand(bool value) { enable = value; }
    public override string Name => enable ? "fit_power_10" : "fit_power_reset";
    public override string Help => "Testing cooldown override";
    public override bool IsCheat => true;
    public override List<string> CommandOptionList() => new List<string>();
    public override void Run(string[] args, Terminal context) {
        StormPowerTest.Enabled = enable; StormPowerTest.Epoch++;
        context.AddString(enable ? "Testing cooldowns: 10s" : "Normal cooldowns restored");
    }
}
