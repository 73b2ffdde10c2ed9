/*
 * Drives the host with the companion plugin loaded beside the hammer plugin. Some tests write
 * config files into a fresh data folder's BepInEx/config before start; others edit them while a
 * host runs. The asserts cover config migration and default replacement, ring and impact effects,
 * the forge recipe, console commands, the menu shortcut, HUD placement and hot reload. Value reads
 * a key back from a cfg file, and Lines joins script fragments.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The companion plugin (003) beside the hammer plugin, run as a player would through the host.</summary>
public class CompanionTests
{
    /// <summary>
    /// HammerCfg, LegacyCfg and CompanionCfg are the file names the plugins read and write inside
    /// the config folder.
    /// </summary>
    const string HammerCfg = "odin.obdator.raja.mods.mjolnir.cfg";
    const string LegacyCfg = "com.jalledex.valheimmjolnir.cfg";
    const string CompanionCfg = "odin.obdator.raja.mods.cfg";
    /// <summary>
    /// The ring is given, then picked in the inventory opened and closed with Tab.
    /// </summary>
    static readonly string[] EquipLightningRing = { "devcommands", "vll_ring give lightning 4", "key Tab", "click Obdator Lightning Ring", "key Tab" };
    /// <summary>
    /// The hammer is called with a cheat, given four seconds to arrive, then walked to and taken
    /// with E.
    /// </summary>
    static readonly string[] TakeHammer = { "devcommands", "spawn FIT_Mjolnir", "wait 4", "key W 1", "key E", "wait 1" };

    /// <summary>
    /// CreateDirectory returns the existing folder if it is already there, so tests can call this
    /// before any write.
    /// </summary>
    static string ConfigFolder(string data) => Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config")).FullName;

    /// <summary>
    /// The lazy run of non-bracket characters stops at the next section header, so only a key
    /// inside the named section matches. A missing key gives an empty string, because a failed
    /// match's group value is empty.
    /// </summary>
    static string Value(string cfg, string section, string key) =>
        Regex.Match(File.ReadAllText(cfg), @"^\[" + section + @"\][^\[]*?^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

    static string[] Lines(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void TheHammerConfigMovesToTheCompanionFileAndTheLegacyFileIsArchived()
    {
        string data = HostProcess.NewDataFolder(), config = ConfigFolder(data);
        // Only a legacy file exists, holding one changed value, MaximumRadius 5.
        File.WriteAllText(Path.Combine(config, LegacyCfg), "[TerrainImpact]\n\nMaximumRadius = 5\n");

        string output = HostProcess.Run(data);

        // The log line must name the new hammer cfg path and report the migration.
        Assert.Contains("Mjolnir config path redirected to " + Path.Combine(config, HammerCfg) + " (migrated legacy config)", output);
        Assert.False(File.Exists(Path.Combine(config, LegacyCfg)));
        // The legacy file is renamed with ".old" rather than deleted.
        Assert.True(File.Exists(Path.Combine(config, LegacyCfg + ".old")));
        // The migrated file keeps the legacy file's 5.
        Assert.Equal("5", Value(Path.Combine(config, HammerCfg), "TerrainImpact", "MaximumRadius"));
    }

    [Fact]
    public void ShippedDefaultsReplaceOnlyValuesStillAtTheirDefaults()
    {
        string data = HostProcess.NewDataFolder(), config = ConfigFolder(data);
        File.WriteAllText(Path.Combine(config, HammerCfg), "[TerrainImpact]\n\nMaximumRadius = 5\n");
        File.WriteAllText(Path.Combine(config, CompanionCfg), "[Mjolnir Impact]\n\nRadius = 5\nDamageAmount = 100\n");

        HostProcess.Run(data);

        string hammer = Path.Combine(config, HammerCfg), companion = Path.Combine(config, CompanionCfg);
        // The written 5 is kept, while keys absent from the file appear with 6 and 250.
        Assert.Equal("5", Value(hammer, "TerrainImpact", "MaximumRadius"));
        Assert.Equal("6", Value(hammer, "TerrainImpact", "MaximumDepth"));
        Assert.Equal("250", Value(hammer, "Throwing", "ImpactDamage"));
        // In the companion file, Radius 5 becomes 8 while DamageAmount stays at the written 100.
        Assert.Equal("8", Value(companion, "Mjolnir Impact", "Radius"));
        Assert.Equal("100", Value(companion, "Mjolnir Impact", "DamageAmount"));
    }

    [Fact]
    public void ALongFallWithTheLightningRingStrikesTheEnemiesWhereThePlayerLands()
    {
        // The dungeon sits 5000 m up; the player walks off its floor and lands near the Greyling spawned below.
        string data = HostProcess.NewDataFolder();
        // A landing radius of 10 is written before start so the strike reaches the greyling
        // spawned below.
        File.WriteAllText(Path.Combine(ConfigFolder(data), CompanionCfg), "[General]\n\nLandingThunderRadius = 10\n");
        // Waiting 34 seconds covers the fall from the dungeon floor to the ground.
        string output = HostProcess.Run(data, Lines(EquipLightningRing, new[] { "spawn Greyling", "dungeon", "key W 2", "wait 34" }));

        Assert.Matches(@"\[damage\] \$enemy_greyling -12\.8 ", output);
        // The player takes 100 damage and is left at 0/100.
        Assert.Contains("[damage] Player -100 (0/100)", output);
    }

    [Fact]
    public void AThrownHammerStrikesLightningAroundItsImpactAndHitsStructuresUnlessProtected()
    {
        string Throw(bool damagePlayerStructures)
        {
            string data = HostProcess.NewDataFolder();
            // bool.ToString gives "True" or "False", so it is lowered to the cfg's spelling.
            File.WriteAllText(Path.Combine(ConfigFolder(data), CompanionCfg), "[Mjolnir Impact]\n\nDamagePlayerStructures = " + damagePlayerStructures.ToString().ToLowerInvariant() + "\n");
            // The hammer hits the first Greyling; the second one and the workbench stand in the strike's radius.
            return HostProcess.Run(data, Lines(TakeHammer, new[] { "spawn piece_workbench", "spawn Greyling 2", "key S 1", "key H 0.5", "wait 3", "key W 1", "key E", "screen" }));
        }

        // Each call uses its own data folder and host run, so the two settings cannot affect each
        // other.
        string unprotected = Throw(true), protectedPieces = Throw(false);

        Assert.Matches(@"\[damage\] \$enemy_greyling -25\d\.\d ", unprotected);
        // After the throw the player walks forward and presses E; when structure damage is on, the
        // workbench's UI does not appear.
        Assert.DoesNotContain("[ui] piece_workbench", unprotected);
        Assert.Matches(@"\[damage\] \$enemy_greyling -25\d\.\d ", protectedPieces);
        // With player structures protected, pressing E still opens the workbench UI.
        Assert.Contains("[ui] piece_workbench", protectedPieces);
    }

    [Fact]
    public void TheHammerRecipeMovesToTheBlackForgeWithTheCompanionsMaterials()
    {
        string[] materials = { "FlametalNew", "CelestialFeather", "MoltenCore", "ProustitePowder", "FrostCore", "NornThread", "OrbThunderBlood",
            "Thunderstone", "YggdrasilWood", "Eitr", "Carapace", "Gold", "StaffLightning" };

        // Every material is spawned at the player, then the player steps forward, spawns a
        // blackforge and interacts with it.
        string output = HostProcess.Run(null, Lines(new[] { "devcommands" }, materials.Select(m => "spawn " + m).ToArray(),
            new[] { "wait 1.5", "key W 0.5", "spawn blackforge", "key E", "screen" }));

        // Only the text after the screen command is searched, so the earlier spawn output cannot
        // match.
        string forge = output.Substring(output.IndexOf("> screen"));
        Assert.Contains("[ui] blackforge", forge);
        Assert.Contains("[ui] Mjölnir", forge);
        // Flametal must show the count 1/30 in the recipe's requirement list.
        Assert.Contains("[ui] Flametal\n[ui] 1/30", forge.Replace("\r", ""));
    }

    [Fact]
    public void TheCompanionCommandsReplaceTheHammerCommands()
    {
        string output = HostProcess.Run(null, "devcommands", "vll_mjolnir status", "vll_worthiness 5", "fit_mjolnir status", "fit_worthiness 2",
            "vll_ring list", "vll_ring give lightning 9", "key Tab", "screen");

        Assert.Contains("[console] Mjolnir: no local inventory token.", output);
        Assert.Contains("[console] Mjolnir worthiness set to 5.", output);
        // In this run the fit_ names print as unknown commands while the vll_ names answer.
        Assert.Contains("[console] Unknown command fit_mjolnir", output);
        Assert.Contains("[console] Unknown command fit_worthiness", output);
        Assert.Contains("[console] Obdator rings: lightning, rock, fire, poison, ice.", output);
        Assert.Contains("[console] Gave Obdator Lightning Ring (quality 4).", output);
        Assert.Contains("[ui] Obdator Lightning Ring", output);
    }

    [Fact]
    public void AnUnknownRingNameGivesNothing()
    {
        string output = HostProcess.Run(null, "devcommands", "vll_ring give wind 2", "key Tab", "screen");

        Assert.Contains("[console] Unknown element. Use lightning, rock, fire, poison, ice, or all.", output);
        // The search starts at the inventory step, after the console's own reply that also names
        // the ring family.
        Assert.DoesNotContain("Obdator", output.Substring(output.IndexOf("> key Tab")));
    }

    [Fact]
    public void TheHammerMenuOpensOnlyWhenEnabledAndOnlyWithItsOwnShortcut()
    {
        string data = HostProcess.NewDataFolder();
        using var host = new HostProcess(data);
        host.Send("key F4");
        host.Send("key LeftControl+LeftAlt+F10");
        host.Send("screen");
        // Waiting for the screen echo ensures both keys were handled with the menu disabled before
        // the file is edited.
        Assert.True(host.WaitFor("> screen"));
        string cfg = Path.Combine(data, "BepInEx", "config", CompanionCfg);
        // The group keeps everything from the [Mjolnir Menu] header up to its Enabled key, so only
        // that section's Enabled flips to true.
        File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), @"(\[Mjolnir Menu\][^\[]*?)Enabled = false", "${1}Enabled = true"));
        host.Send("wait 1");
        // The host must report the hot reload before the keys are pressed again, or they would
        // meet the old setting.
        Assert.True(host.WaitFor("Config hot-reloaded"));
        host.Send("key F4");
        host.Send("screen");
        host.Send("key LeftControl+LeftAlt+F10");
        host.Send("screen");
        string output = host.Finish();

        string[] screens = output.Split("> screen");
        // Three screen commands split the output into four pieces; piece 1 is before enabling,
        // piece 2 after F4, piece 3 after the shortcut.
        Assert.Equal(4, screens.Length);
        Assert.DoesNotContain("ABILITY SPECIFICATIONS", screens[1]);
        Assert.DoesNotContain("ABILITY SPECIFICATIONS", screens[2]);
        Assert.Contains("ABILITY SPECIFICATIONS", screens[3]);
    }

    [Fact]
    public void TheHammerHudSitsAtTheConfiguredBottomRightMargins()
    {
        string data = HostProcess.NewDataFolder();
        File.WriteAllText(Path.Combine(ConfigFolder(data), CompanionCfg), "[Mjolnir HUD]\n\nRightMargin = 100\nBottomMargin = 200\n");

        // "screen at" prints each HUD line with its screen coordinates after "@".
        string output = HostProcess.Run(data, "screen at");

        // The panel (250 px wide) ends 100 px from the right edge of the 1920x1080 screen and at least 200 px above its bottom.
        var at = Regex.Match(output, @"\[hud\] Stored lightning .* @(\d+),(\d+)");
        Assert.True(at.Success, output);
        // 1920 minus the 100 margin minus the 250 panel width gives 1570; the range allows 10 px
        // of slack.
        Assert.InRange(int.Parse(at.Groups[1].Value), 1570, 1580);
        // 1080 minus the 200 bottom margin gives 880 as the highest allowed y.
        Assert.InRange(int.Parse(at.Groups[2].Value), 540, 880);
    }

    [Fact]
    public void AltFWithARingChargesAndReleasesWindImpulseWithoutAStaffAndTheStaffCastStrikesToo()
    {
        // The staff is picked up into the hand; MT's own cast with it (Z) passes through 003's Wind Impulse patch.
        string output = HostProcess.Run(null, Lines(EquipLightningRing, new[] { "spawn StaffLightning", "wait 1.5", "key W 0.5",
            "key LeftAlt+F 1.5", "screen", "wait 2", "spawn Greyling", "key Z" }));

        Assert.Contains("[topleft] Skill improved ElementalMagic (1)", output);
        var eitr = Regex.Match(output, @"\[ui\] Health .* Eitr (\d+)/100");
        // The Wind Impulse cast must leave Eitr between 55 and 70 of 100.
        Assert.InRange(int.Parse(eitr.Groups[1].Value), 55, 70);
        // Damage must appear after Z is pressed, from the staff's own cast.
        Assert.Contains("[damage] $enemy_greyling", output.Substring(output.IndexOf("> key Z")));
    }

    [Fact]
    public void TheElementMenuPicksTheStrikeElementAndTheCfgReloadsFromDisk()
    {
        string data = HostProcess.NewDataFolder();
        using var host = new HostProcess(data);
        // Semicolon opens the element menu, Fire is clicked, and a charged Alt+F is released near
        // a greyling.
        foreach (var line in Lines(EquipLightningRing, new[] { "key Semicolon", "screen", "click Fire", "spawn Greyling", "key LeftAlt+F 1.5" }))
            host.Send(line);
        host.Send("wait 2");
        // Waiting for the echo makes sure the click was handled and written to the cfg before it
        // is read.
        Assert.True(host.WaitFor("> wait 2"));
        string cfg = Path.Combine(data, "BepInEx", "config", CompanionCfg);
        // Picking Fire must have been saved to disk as the value "Feu".
        Assert.Equal("Feu", Value(cfg, "General", "SelectedElement"));
        // Both the menu key and the saved element are changed on disk while the host runs; the
        // reload message confirms the new key was read.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("MenuKey = Semicolon", "MenuKey = F7").Replace("SelectedElement = Feu", "SelectedElement = Foudre"));
        host.Send("wait 1");
        Assert.True(host.WaitFor("Config hot-reloaded (MenuKey=F7)."));
        host.Send("key LeftAlt+F 1.5");
        host.Send("key F7");
        host.Send("screen");
        string output = host.Finish();

        Assert.Contains("[hud] Element class: Lightning", output);
        // The slice runs from the Fire click to the reload message: while that element is
        // selected, the greyling takes no damage.
        string fire = output.Substring(output.IndexOf("> click Fire"), output.IndexOf("Config hot-reloaded (MenuKey=F7)") - output.IndexOf("> click Fire"));
        Assert.DoesNotContain("$enemy_greyling", fire);
        // After the reload, the element from the file is in use: the greyling is hit and the HUD
        // shows Lightning.
        string lightning = output.Substring(output.IndexOf("Config hot-reloaded (MenuKey=F7)"));
        Assert.Contains("[damage] $enemy_greyling", lightning);
        Assert.Contains("[hud] Element class: Lightning", lightning);
    }
}
