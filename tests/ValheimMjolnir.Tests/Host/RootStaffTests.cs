/*
 * Drives the host through crafting and combat scripts and checks the Root Staff's stats, upgrade
 * gating and powers in the captured output. Crafting output is flattened by CraftingTests.Text
 * before multi-line HUD and UI matches.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The Root Staff: its workbench recipe and upgrade levels, and its powers in a fight.</summary>
public class RootStaffTests
{
    [Fact]
    public void TheRootStaffIsCraftedAtWorkbenchLevelThreeAndUpgradedOnlyAtLevelFour()
    {
        // The workbench gets two extensions before crafting, and the first Upgrade is clicked
        // before the third extension exists, so that attempt has to fail.
        string output = HostProcess.Run(null, "devcommands", "spawn FineWood 10", "spawn RoundLog 10", "spawn ElderBark 20",
            "spawn Root 2", "spawn Tar 5", "wait 1.5", "key W 4", "spawn piece_workbench", "spawn piece_workbench_ext1",
            "spawn piece_workbench_ext2", "key E", "click Root Staff", "click Craft", "screen", "click Root Staff 2", "click Upgrade",
            "spawn piece_workbench_ext3", "click Root Staff 2", "screen", "click Upgrade");

        Assert.Contains("[topleft] Crafted Root Staff", output);
        Assert.Contains("Damage: 70", output);
        Assert.Contains("Durability: 100% (50/50)", output);
        Assert.Contains("Movement: +10%", output);
        // Level 2 costs 15 ancient bark and 5 tar: the craft left 15 of the 20.
        Assert.Contains("[ui] Ancient bark\n[ui] 15/15", CraftingTests.Text(output));
        Assert.Contains("Root Staff - Level 2", output);
        Assert.Contains("Damage: 100", output);
        Assert.Contains("Durability: 100% (70/70)", output);
        // Exactly one upgrade message, and it must come after the third extension is spawned,
        // which shows the earlier click did nothing.
        Assert.Single(Regex.Matches(output, Regex.Escape("[topleft] Upgraded Root Staff")));
        Assert.True(output.IndexOf("[topleft] Upgraded Root Staff") > output.IndexOf("> spawn piece_workbench_ext3"));
    }

    [Fact]
    public void TheRootStaffShootsRootsEntanglesHealsShieldsAndRegrowsWhileStowed()
    {
        // The staff is spawned with a trailing 5; the log later reports tier=5 for its powers.
        string output = HostProcess.Run(null, "devcommands", "spawn FIT_Root_Staff 1 5", "wait 1.2", "key W 0.6",
            "key Mouse2", "wait 0.5", "screen", "spawn Greyling 8", "key Mouse0", "wait 0.8", "key Mouse0", "wait 0.8",
            "spawn Greyling 2", "key Mouse1 3", "screen", "key Tab", "click Root Staff", "key Tab", "wait 9", "screen");
        string text = CraftingTests.Text(output);

        // Root shot: its cooldown, 10 stamina and 2 durability.
        Assert.Contains("[hud] Root Shot\n[hud] 2s", text);
        // Stamina falls from 100 to 90, the root shot's 10-point cost.
        Assert.Contains("[ui] Health 100/100  Stamina 90/100", text);
        Assert.Contains("[hud] 48 / 125", text);
        // The Greyling's health is shown as 0 of 20 after the hit.
        Assert.Contains("[damage] $enemy_greyling -100 (0/20)", text);
        Assert.Contains("Root Staff Entangling Roots activated, tier=5", text);
        Assert.Contains("Healing Bloom activated, tier=5", text);
        // The shield shows full at 50 / 50, with a timer from 4:50 to 4:59.
        Assert.Matches(@"\[hud\] Root Guardian\n\[hud\] 50 / 50 4:5\d", text);
        Assert.Contains("[ROOT GUARDIAN] absorbed=6", text);
        // Stowed, the staff regains a point of durability every 4 s at quality 5.
        Assert.Contains("[hud] Restoring\n[hud] Durability\n[hud] 47 / 125", text);
    }
}
