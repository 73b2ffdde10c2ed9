/*
 * Drives the game host with scripted console lines (keys, waits, spawns, clicks) and checks its
 * printed output for each hammer power. Each test starts from the Lift script, so the hammer is in
 * hand before the test's own lines run. PlayWithSettings first writes a settings file into a fresh
 * data folder, and AtQualitySix puts a forge upgrade ahead of the lines. After cuts the output at
 * a marker, so an assertion only sees text printed from a given command onward.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Jobs 23-26: the hammer's powers, pressed as a player presses them with the hammer in hand.</summary>
public class PowerTests
{
    /// <summary>A worthy player calls the hammer from the sky, walks to it and lifts it.</summary>
    internal static readonly string[] Lift = { "devcommands", "vll_worthiness 100", "spawn FIT_Mjolnir", "wait 8", "key W 1", "key E", "vll_mjolnir recover", "wait 1" };

    /// <summary>
    /// The collection expression joins Lift and the caller's lines into one script; null is passed
    /// where PlayWithSettings passes its own data folder.
    /// </summary>
    internal static string Play(params string[] lines) => HostProcess.Run(null, [.. Lift, .. lines]);

    /// <summary>Play, with the hammer's settings file written first.</summary>
    private static string PlayWithSettings(string settings, params string[] lines)
    {
        string folder = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The settings text is written verbatim under BepInEx/config before Run is called, in the
        // section-and-key form the tests supply.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), settings);
        return HostProcess.Run(folder, [.. Lift, .. lines]);
    }

    /// <summary>The lifted hammer upgraded to quality 6 at a blackforge with its ten extensions, then a step back.</summary>
    internal static string[] AtQualitySix(params string[] lines) =>
    [
        .. Lift, "spawn blackforge", .. Enumerable.Range(1, 10).Select(i => "spawn blackforge_ext" + i), "key E",
        .. Enumerable.Range(2, 5).SelectMany(q => new[] { "click Mjölnir " + q, "click Upgrade" }), "key Escape", "key S 1", .. lines,
    ];

    /// <summary>The text printed after the first line that contains the marker.</summary>
    internal static string After(string output, string marker) => output.Substring(output.IndexOf(marker, StringComparison.Ordinal));

    [Fact]
    public void ModifierPowersStrikeFoesAndForceTheStorm()
    {
        string output = Play("wait 200", "key LeftAlt+B 4", "vll_mjolnir status", "spawn Greyling 2", "wait 4",
            "key LeftAlt+G 2", "key LeftAlt+H", "key LeftAlt+J", "wait 1", "screen",
            "wait 200", "spawn Greyling", "key LeftAlt+Y", "wait 3", "screen");

        Assert.Contains("summonedStorm=active", output);
        Assert.Contains("forcing ThunderStorm", output);
        // Cutting at "> spawn Greyling 2" means only damage printed after those foes appear can
        // satisfy this check. If a marker never printed, IndexOf gives -1 and Substring throws,
        // failing the test.
        Assert.Contains("[damage] $enemy_greyling", After(output, "> spawn Greyling 2"));
        foreach (var power in new[] { "Thunder Clap", "Storm Line", "Lightning Pillars" })
            Assert.Contains("[hud] " + power, output);
        // The Alt+Y slice keeps the earlier Greyling damage from counting toward God of Thunder.
        string godOfThunder = After(output, "> key LeftAlt+Y");
        Assert.Contains("[ui] God of Thunder", godOfThunder);
        Assert.Contains("[damage] $enemy_greyling", godOfThunder);
    }

    [Fact]
    public void AStormNamedInAnotherCaseArrivesAndEmpowers()
    {
        string output = PlayWithSettings("[SummonStorm]\nEnvironmentName = thunderstorm\n", "wait 200", "key LeftAlt+B 4", "wait 6", "vll_mjolnir status");

        // The settings name the storm in lower case, yet the status must report ThunderStorm as
        // forced and empowering.
        Assert.Contains("forcing ThunderStorm), empowered=yes via storm", output);
    }

    [Fact]
    public void ThrownHammerPowersChainSpinAndComboALargeCreature()
    {
        string output = Play("spawn Troll", "key H 0.3", "wait 0.3", "key LeftAlt+G", "key LeftAlt+H", "wait 0.5", "screen");
        Assert.Contains("[damage] $enemy_troll", After(output, "> key LeftAlt+G"));
        Assert.Contains("Mjölnir Tempest", output);

        output = Play("spawn Troll", "key H 0.3", "wait 0.3", "key LeftAlt+J", "wait 1");
        Assert.Contains("large-target combo activated: target=Troll", output);
        Assert.Contains("[damage] $enemy_troll", After(output, "> key LeftAlt+J"));

        // With the combo off, a barrage whose foe dies carries its last hits on to the troll.
        output = PlayWithSettings("[LargeEnemyCombo]\nEnabled = false\n[MultiAngleBarrage]\nAerialFinisherChance = 0\n",
            "spawn Greyling 1 30", "key H 0.3", "wait 0.3", "key LeftAlt+J", "spawn Troll", "key S 10");
        // Only troll damage printed after the retarget line counts, so a hit before the barrage
        // switched foes does not pass.
        Assert.Contains("[damage] $enemy_troll", After(output, "barrage retargeted Troll"));
    }

    [Fact]
    public void InFlightPowersPullSpearStepAndChargeAndTheGuardHolds()
    {
        // AtQualitySix places the forge, the upgrades and the step back first, so these keys run
        // with the hammer at quality 6.
        string output = HostProcess.Run(null, AtQualitySix("key Y 1", "key H 0.5", "wait 0.2", "key LeftAlt+G", "key LeftAlt+Alpha5",
            "wait 1", "spawn Troll", "key LeftAlt+Alpha6 3"));
        Assert.Contains("converted to directional pull", output);
        Assert.Contains("Thunder Spear fired", output);
        Assert.Contains("Lightning Step committed", After(output, "> key LeftAlt+Alpha5"));
        string guard = After(output, "> key LeftAlt+Alpha6");
        Assert.Contains("[damage] Player -", guard);
        // The guard must let some damage through, but not exactly 50. The trailing space means
        // "-12.5 " passes while "-50 " fails.
        Assert.DoesNotContain("[damage] Player -50 ", guard);

        // G in flight is Heavenfall, whose target the level crosshair cannot find; Alt+H charges.
        output = HostProcess.Run(null, AtQualitySix("key Y 1", "key G", "key LeftAlt+H", "wait 1"));
        // G is pressed in flight with the crosshair left level, and the check is made only on text
        // after that key.
        Assert.Contains("[center] The lightning cannot find open ground there.", After(output, "> key G"));
        Assert.Contains("flight charge launched", output);
    }

    [Fact]
    public void HeavenfallStrikesTheFoeThePlayerLooksDownAtFromHigh()
    {
        // Y and Space are held for three seconds before the mouse turns the view sharply down and
        // G is pressed.
        string output = HostProcess.Run(null, AtQualitySix("spawn Greyling", "press Y+Space", "wait 3", "release Space", "mouse 0 -400", "key G", "wait 2"));
        Assert.Contains("Mjolnir Heavenfall committed", output);
        // The regex accepts any decimal amount, but the bracketed text must read exactly 0/20.
        Assert.Matches(@"\[damage\] \$enemy_greyling -[\d.]+ \(0/20\)", After(output, "> key G"));
    }

    [Fact]
    public void DirectKeyPowersStepLeapAndPlantTheRod()
    {
        // Alt+3 is pressed twice, before and after the throw, which is where the refusal and the
        // planted rod come from.
        string output = Play("key LeftAlt+Alpha5", "wait 1", "key Y 0.1", "wait 2", "key LeftAlt+Alpha3", "key LeftAlt+Alpha2",
            "key H 0.3", "wait 1", "key LeftAlt+Alpha3", "wait 0.5", "screen");

        Assert.Contains("Lightning Step committed", output);
        Assert.Contains("assisted leap pulling", output);
        Assert.Contains("[center] Throw Mjölnir first", output);
        Assert.Contains("[center] Equip Stormcaller first.", output);
        Assert.Contains("[hud] Mjölnir planted  ·  Grounded Lightning Rod", output);
    }

    [Fact]
    public void APowerAboveThePlayersTierIsRefused()
    {
        string output = Play("vll_worthiness 20", "key LeftAlt+G", "wait 1", "screen");

        // At worthiness 20 the refusal names both the required tier and the player's current one,
        // and no Thunder Clap reaches the HUD.
        Assert.Contains("[center] Mjölnir requires Thunder Wielder. You are Mjölnir Responds.", output);
        Assert.DoesNotContain("[hud] Thunder Clap", output);
    }
}
