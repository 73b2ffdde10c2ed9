/*
 * Drives the console commands through the host and asserts on the console, HUD and top-left lines
 * they print. LiftTheHammer is a shared setup script that gives the player the hammer before the
 * commands run. Each test starts its own host run, so nothing carries between them.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>
/// Jobs 46-49: the console commands. With 003 loaded, fit_mjolnir and fit_worthiness answer as vll_mjolnir and
/// vll_worthiness, which hand the typed words to the same command objects (job 64).
/// </summary>
public class ConsoleCommandTests
{
    /// <summary>Cheats on, full worthiness, the hammer called from the sky and lifted (into the hand) from where it strikes.</summary>
    internal static readonly string[] LiftTheHammer =
        { "devcommands", "vll_worthiness 100", "spawn FIT_Mjolnir", "wait 6", "key W 1", "key E", "wait 1" };

    [Fact]
    public void FitWorthinessSetsTheLevelClampedAndRefusesANonNumber()
    {
        // "abc" is refused, and 500 is clamped to 100.
        string output = HostProcess.Run(null, "devcommands", "vll_worthiness abc", "vll_worthiness 500", "wait 2");

        Assert.Contains("[console] Invalid level format. Please provide a number.", output);
        Assert.Contains("[console] Mjolnir worthiness set to 100. Deed progression is active.", output);
        // The new level takes effect: the first tier's power is announced.
        Assert.Contains("[topleft] Power unlocked:  Assisted Leap", output);
    }

    [Fact]
    public void FitMjolnirCallsShowsRecoversAndResetsTheHammer()
    {
        // After status, unbind and a throw, recover brings the hammer back. Reset, where and
        // status then run on the reset hammer.
        string output = HostProcess.Run(null, LiftTheHammer.Concat(new[]
        {
            "vll_mjolnir status", "vll_mjolnir unbind", "key H 0.5", "wait 1", "vll_mjolnir recover", "screen",
            "vll_mjolnir reset", "vll_mjolnir where", "vll_mjolnir status",
        }).ToArray());

        Assert.Contains("[console] Mjolnir is coming. It strikes at (", output);
        Assert.Contains("worthiness=100 (ThorApproved)", output);
        Assert.Contains("[console] Your Mjolnir carries no owner binding.", output);
        Assert.Contains("[console] Mjolnir recovered to your hand.", output);
        // Only the output after recover is searched, since the hand HUD line already appeared
        // during setup.
        Assert.Contains("[hud] Mjölnir in hand", output.Substring(output.IndexOf("> vll_mjolnir recover", System.StringComparison.Ordinal)));
        // The reset removes one inventory copy.
        Assert.Matches(@"\[console\] Mjolnir reset at \(-?[\d.]+, -?[\d.]+\); removed 1 inventory copy\.", output);
        Assert.Matches(@"\[console\] Mjolnir rests at \(-?\d+, -?\d+\), \d+ m from the start temple; placed\.", output);
        // After the reset, status finds no hammer in the local inventory.
        Assert.Contains("[console] Mjolnir: no local inventory token.", output);
    }

    [Fact]
    public void FitMjolnirAnswersAMistakeWithItsUsage()
    {
        // The first spawn runs before cheats are on, so it is refused. "bogus" and a bare
        // "vll_mjolnir" each print the usage. Recover with no hammer must fail.
        string output = HostProcess.Run(null, "vll_mjolnir spawn", "devcommands", "vll_mjolnir bogus", "vll_mjolnir", "vll_mjolnir recover");

        Assert.Contains("[console] Cheats not enabled", output);
        string usage = "[console] Usage: fit_mjolnir <status|where|spawn|recover|reset|unbind>";
        // Lines are trimmed before the exact compare so a trailing "\r" still counts, and exactly
        // two usage lines are expected.
        Assert.Equal(2, output.Split('\n').Count(line => line.TrimEnd() == usage));
        Assert.Contains("[console] Mjolnir could not be recovered to your hand.", output);
        // The refused spawn never calls the hammer.
        Assert.DoesNotContain("Mjolnir is coming.", output);
    }

    [Fact]
    public void FitPower10ShortensTheCooldownAndFitPowerResetDropsIt()
    {
        // A 6-second charged throw after fit_power_10 starts the shortened cooldown;
        // fit_power_reset then restores normal cooldowns.
        string output = LifecycleTests.Plain(HostProcess.Run(null, LiftTheHammer.Concat(new[]
        {
            "fit_power_10", "key H 6", "wait 0.5", "screen", "fit_power_reset", "wait 0.2", "screen",
        }).ToArray()));

        Assert.Contains("[console] Testing cooldowns: 10s", output);
        Assert.Contains("Charged throw cooldown started.", output);
        int reset = output.IndexOf("> fit_power_reset", System.StringComparison.Ordinal);
        // Before the reset, the Throw / Recall HUD entry shows the 10s cooldown.
        Assert.Contains("[hud] Throw / Recall\n[hud] 10s", output.Substring(0, reset));
        Assert.Contains("[console] Normal cooldowns restored", output);
        // After the reset, the same entry shows Recall in place of a timer.
        Assert.Contains("[hud] Throw / Recall\n[hud] Recall", output.Substring(reset));
    }

    [Fact]
    public void FitReforgeAuditReportsTheFoundryWithoutChangingAnything()
    {
        string data = HostProcess.NewDataFolder();
        string output = HostProcess.Run(data, "devcommands", "fit_reforge_audit");

        // The start marker is read from LogOutput.log in the data folder, while the other markers
        // are checked in the process output.
        Assert.Contains("[REFORGE][BEGIN] phase=read-only", File.ReadAllText(Path.Combine(data, "BepInEx", "LogOutput.log")));
        Assert.Contains("[REFORGE][PREFAB] piece_FrostFoundry components=", output);
        Assert.Contains("[REFORGE][END]", output);
        Assert.Contains("[console] Stormcaller native integration audit written to LogOutput.log. No items or fuel changed.", output);
    }
}
