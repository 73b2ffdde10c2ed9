/*
 * Runs the game host with scripted commands and checks its captured text for what holding the
 * hammer does without input: stored lightning, a softened fall, halved blows, and a cooldown that
 * carries over when a second run reuses the first run's data folder.
 */
using System.Text.RegularExpressions;
using Xunit;
using static ValheimMjolnir.Tests.Host.PowerTests;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Jobs 32 and 33: what holding the hammer does on its own, and cooldowns across a restart.</summary>
public class PassiveTests
{
    [Fact]
    public void TheHeldHammerStoresLightningSoftensFallsAndTheStormHalvesBlows()
    {
        string output = Play("dungeon", "key W 2", "wait 34", "wait 200", "screen", "key LeftAlt+B 4", "wait 3", "spawn Greyling", "wait 3",
            "vll_mjolnir status");

        // A fall from the dungeon floor costs a bare player all 100 health.
        Assert.Matches(@"\[damage\] Player -[1-9]\d?(\.\d)? \(", After(output, "> dungeon"));
        // Two spaces precede a two-digit value from 10 to 99, so the store must be neither empty
        // nor full: "Stored lightning  42 / 100" matches, while "5 / 100" and "100 / 100" do not.
        Assert.Matches(@"\[hud\] Stored lightning  [1-9]\d / 100", output);
        Assert.Contains("empowered=yes via storm", output);
        Assert.Contains("[damage] Player -3 ", After(output, "> spawn Greyling"));

        // A fresh run with no data folder, so nothing from the first run carries into this check.
        output = HostProcess.Run(null, AtQualitySix("key Y 3", "pos", "wait 10", "pos"));
        // The second coordinate must read 44 to 49.x when the position is printed after the Y key.
        Assert.Matches(@"Player position \(X,Y,Z\): \([-\d.]+, 4[4-9]\.", After(output, "> pos"));
        Assert.DoesNotContain("[damage] Player", After(output, "> key Y 3"));
    }

    [Fact]
    public void ACooldownOutlivesARestartAndRefusesThePower()
    {
        string data = HostProcess.NewDataFolder();
        string first = HostProcess.Run(data, [.. Lift, "wait 200", "key LeftAlt+Y", "wait 1"]);
        Assert.Contains("ability=mjolnir.godofthunder remaining=", first);

        // Sharing the folder with the first run means the God of Thunder cooldown is read back
        // from saved data rather than started anew.
        string second = HostProcess.Run(data, "wait 1", "vll_mjolnir recover", "screen", "key LeftAlt+Y", "wait 1");
        // Removing carriage returns lets the regex's \n match on either line ending; the HUD line
        // after the power's name must show a time such as "12.5s".
        Assert.Matches(new Regex(@"\[hud\] God of Thunder[^\n]*\n\[hud\] \d+\.\ds"), second.Replace("\r", ""));
        Assert.Contains("[center] Mjölnir's lightning is still recharging.", second);
    }
}
