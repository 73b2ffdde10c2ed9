using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>
/// Items, recipes, crafting and progression as a player meets them: materials spawned and picked up, crafting
/// at the game's stations, the Stormcaller reforge trial, moulds in a dungeon, old names.
/// </summary>
public class CraftingTests
{
    /// <summary>The hammer's recipe with both add-ons loaded (003's: blackforge level 6).</summary>
    private static readonly (string Prefab, int Amount)[] HammerMaterials =
    {
        ("FlametalNew", 30), ("CelestialFeather", 10), ("MoltenCore", 10), ("ProustitePowder", 10), ("FrostCore", 10),
        ("NornThread", 10), ("OrbThunderBlood", 10), ("Thunderstone", 20), ("YggdrasilWood", 30), ("Eitr", 20),
        ("Carapace", 20), ("Gold", 20), ("StaffLightning", 1),
    };

    /// <summary>Spawns the materials (times a factor, plus extra items), walks over them, then builds a blackforge with its extensions.</summary>
    private static string[] AtTheBlackforge(int factor, params string[] extra) =>
        new[] { "devcommands" }
            .Concat(extra)
            .Concat(HammerMaterials.Select(m => $"spawn {m.Prefab} {m.Amount * factor}"))
            .Concat(new[] { "wait 1.5", "key W 9", "spawn blackforge" })
            .Concat(Enumerable.Range(1, 10).Select(i => "spawn blackforge_ext" + i))
            .Concat(new[] { "key E" })
            .ToArray();

    private static string[] UpgradeTo(int quality) =>
        Enumerable.Range(2, quality - 1).SelectMany(q => new[] { "click Mjölnir " + q, "click Upgrade" }).ToArray();

    private static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    /// <summary>The output with plain line ends and without the screen positions of the HUD texts.</summary>
    internal static string Text(string output) => Regex.Replace(output.Replace("\r", ""), @"  @-?\d+,-?\d+", "");

    /// <summary>
    /// Materials for two hammers: one crafted, a second craft tried, upgrades to quality 6, then the hammer taken in
    /// hand against a greyling and a troll.
    /// </summary>
    private static readonly Lazy<string> Session = new Lazy<string>(() => HostProcess.Run(null,
        AtTheBlackforge(2).Concat(new[] { "click Craft", "click Craft", "screen", "click Mjölnir 2", "screen" })
            .Concat(UpgradeTo(6))
            .Concat(new[] { "key Escape", "key Tab", "click Mjölnir", "key Tab", "spawn Greyling", "key Mouse0", "wait 1", "screen",
                "spawn Troll", "key Mouse1 2", "screen" }).ToArray()));

    [Fact]
    public void TheHammerIsCraftedAtTheBlackforgeAndUpgradedToQualitySix()
    {
        string output = Session.Value;

        Assert.Contains("[topleft] Crafted Mjölnir", output);
        // 30 of the 60 Flametal are taken.
        Assert.Contains("[ui] Flametal\n[ui] 30/30", Text(output));
        Assert.Equal(5, Count(output, "[topleft] Upgraded Mjölnir"));
        Assert.DoesNotContain("[ui] Mjölnir 7", output);
        Assert.DoesNotContain("[exception]", output);
    }

    [Fact]
    public void ASecondHammerCannotBeCraftedWhileOneIsActive()
    {
        string output = Session.Value;

        Assert.Equal(1, Count(output, "[topleft] Crafted Mjölnir"));
        Assert.Contains("[ui] Flametal\n[ui] 30/30", Text(output));
    }

    [Fact]
    public void TheCraftedHammerOffersItsNextUpgradeAndAnnouncesTheNewAbility()
    {
        string output = Session.Value;

        Assert.Contains("[ui] Mjölnir 2", output);
        Assert.Contains("[center] New Ability Unlocked: Hammer Flight", output);
        Assert.Contains("[center] New Ability Unlocked: Thunder Guard", output);
    }

    [Fact]
    public void TheUpgradeCardNamesTheNextTierAndItsBenefits()
    {
        string output = Session.Value;

        Assert.Contains("<color=#EBC568>Iron - Level 2</color>", output);
        Assert.Contains("Tier benefits: Hammer Flight (1s).", output);
        Assert.Contains("Press [F4] to view abilities and controls.", output);
    }

    [Fact]
    public void TheHammersStatsFollowItsQuality()
    {
        string text = Text(Session.Value);

        // The quality 2 card: damage, durability, block armor and movement of that quality.
        Assert.Contains("Damage: 67\nBlock armor: 25\nMovement: +15%", text);
        Assert.Contains("Durability: 100% (300/300)", text);
        // At quality 6 a swing deals 160 and costs 11 stamina; a block has a 65% chance to be enhanced.
        Assert.Matches(@"\[damage\] \$enemy_greyling -160(\.\d)? \(0/20\)", text);
        Assert.Contains("Stamina 89/100", text);
        Assert.Contains("[hud] Enhanced Block\n[hud] 65% chance", text);
        Assert.Contains("Stormcaller block: tier=6, chance=65%", text);
    }

    [Fact]
    public void WithoutAllTheMaterialsNothingIsCraftedAndNothingIsTaken()
    {
        var lines = AtTheBlackforge(1).Select(l => l == "spawn FlametalNew 30" ? "spawn FlametalNew 12" : l);
        string output = HostProcess.Run(null, lines.Concat(new[] { "click Craft", "screen" }).ToArray());

        Assert.Contains("[ui] Flametal\n[ui] 12/30", Text(output));
        Assert.DoesNotContain("Crafted Mjölnir", output);
    }

    [Fact]
    public void TheStormcallerReforgeTrialRunsFromCastToCrownJewel()
    {
        var lines = AtTheBlackforge(1, "spawn FrozenFuel 10", "spawn FIT_Stormcaller_Mould", "spawn Gold 15", "spawn CrownJewel",
                "spawn FIT_Root_Staff 1 5")
            .Concat(new[] { "click Craft" }).Concat(UpgradeTo(6))
            .Concat(new[] { "click Stormcaller Cast", "click Craft", "key Escape", "key W 1", "spawn piece_FrostFoundry" })
            .Concat(Enumerable.Repeat("key Alpha1", 10))
            .Concat(new[] { "key E", "wait 101", "key E", "key W 1", "spawn piece_magetable" })
            .Concat(Enumerable.Range(1, 4).Select(i => "spawn piece_magetable_ext" + i))
            .Concat(new[] { "key E", "click Stormcaller", "click Craft", "click Stormcaller 8", "click Upgrade", "screen" });
        string output = HostProcess.Run(null, lines.ToArray());

        Assert.Contains("[center] Stormcaller Cast forged and bound to this character.", output);
        Assert.Contains("[center] Stormcaller Cast cooling in Frost Foundry.", output);
        Assert.Contains("[center] Stormcaller Axe Head recovered from Frost Foundry.", output);
        Assert.Contains("[center] Stormcaller forged!", output);
        Assert.Contains("[center] Stormcaller 2 forged!", output);
        Assert.DoesNotContain("[ui] Crown jewel", output.Substring(output.LastIndexOf("> screen", StringComparison.Ordinal)));
    }

    [Fact]
    public void TheCompanionItemsAreRegisteredBeforeASavedInventoryLoads()
    {
        string folder = HostProcess.NewDataFolder();
        // Under the Ornate model, whose mesh serves the Stormcaller as donor.
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Presentation]\nModel = Ornate\n");
        string[] items = { "FIT_Root_Staff", "FIT_Stormcaller_AxeHead", "FIT_Stormcaller_Mould", "FIT_Stormcaller_Cast", "FIT_Stormcaller" };
        HostProcess.Run(folder, new[] { "devcommands" }.Concat(items.Select(i => "spawn " + i))
            .Concat(new[] { "wait 1.2", "key W 0.6", "key E" }).ToArray());
        string output = HostProcess.Run(folder, "key Tab", "screen");

        foreach (var name in new[] { "Root Staff", "Stormcaller Axe Head", "Stormcaller Mould", "Stormcaller Cast", "Stormcaller" })
            Assert.Contains("[ui] " + name + "\n", Text(output));
    }

    [Fact]
    public void OldItemAndCommandNamesReachTheCurrentOnes()
    {
        string output = HostProcess.Run(null, "devcommands", "spawn Jalledex_Groot_Item", "wait 1.2", "key W 0.6", "storm_reforge_audit");

        Assert.Contains("[console] Spawning object FIT_Root_Staff", output);
        Assert.Contains("[topleft] Added Root Staff", output);
        Assert.Contains("[console] Stormcaller native integration audit written to LogOutput.log.", output);
        // 003 finds the hammer's recipe under the hammer's old prefab name.
        Assert.Contains("Mjolnir recipe overridden: blackforge level 6, 13 requirements.", output);
    }

    [Fact]
    public void MouldsAreLaidInTheRoomsOfADungeon()
    {
        string output = HostProcess.Run(null, "devcommands", "dungeon", "wait 7", "key D 7.3", "key E");

        Assert.Matches(@"\[REFORGE\]\[MOULD SPAWN\] 1/\d room=hole_(room|corridor)", output);
        // The first lies at x 31.5, on its room's floor: the player walks the floors to just out of auto-pickup reach and uses it.
        Assert.Contains("[topleft] Added Stormcaller Mould", output.Substring(output.IndexOf("> key E", StringComparison.Ordinal)));
    }
}
