/*
 * Runs the host and checks how the worthiness score is earned, stored and used: kills raise a
 * ledger saved in the character file, the progression mode gates lifting, a higher score raises
 * hit damage, tiers are announced once, and death costs score. Several tests reuse one data folder
 * so that a second run, or the saved profile, shows what persisted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The living worthiness ledger, the worthiness modes and damage bonus, tier unlocks, deed messages and raven cues.</summary>
public class WorthinessTests
{
    /// <summary>
    /// Shared opening: enables cheats, calls the hammer down, steps to it and lifts it.
    /// </summary>
    private static readonly string[] LiftArrivingHammer = { "devcommands", "spawn FIT_Mjolnir", "wait 3", "key W 1", "key E", "wait 1" };

    /// <summary>
    /// The character file is read raw and decoded as UTF-8, so that a regex can find the ledger
    /// entry among the binary bytes.
    /// </summary>
    private static string Profile(string data) => Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(data, "characters", "Player.fch")));

    /// <summary>
    /// Parses with the invariant culture so '.' decimals from the log and profile parse on any
    /// locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void FellingAStrongerFoeRaisesTheLedgerKeptInPlayerData()
    {
        string data = HostProcess.NewDataFolder();
        // Four swings, 1.2 s apart, at the spawned Greyling, followed by a final 2 s wait.
        string output = HostProcess.Run(data, LiftArrivingHammer.Concat(new[] { "spawn Greyling 1 7" })
            .Concat(Enumerable.Repeat(new[] { "key Mouse0", "wait 1.2" }, 4).SelectMany(l => l)).Concat(new[] { "wait 2" }).ToArray());

        Assert.Contains("(0/140)", output);
        Assert.Contains("[topleft] You felled something greater than yourself.  +1.4", output);
        // The unescaped '.' accepts any single byte between the key and its number in the saved
        // profile.
        var ledger = Regex.Match(Profile(data), @"mjolnir_worthiness_ledger.(\d+(\.\d+)?)");
        // The saved ledger must fall between 13.3 and 13.5.
        Assert.InRange(Number(ledger.Groups[1].Value), 13.3f, 13.5f);
    }

    [Fact]
    public void ProgressionModeRefusesANewcomerUntilASavedLevelAllowsIt()
    {
        string data = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(data, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Worthiness]\nMode = ProgressionBased\n");

        // The first E comes before the override and is expected to fail; the second E comes after
        // worthiness is set to 50.
        string output = HostProcess.Run(data, "devcommands", "spawn FIT_Mjolnir", "wait 3", "key W 1", "key E", "wait 1", "vll_worthiness 50", "key E", "wait 1");

        int refused = output.IndexOf("[raven] It Will Not Move:", StringComparison.Ordinal);
        int set = output.IndexOf("[console] Mjolnir worthiness overridden to 50", StringComparison.Ordinal);
        Assert.True(refused >= 0 && refused < set);
        // Adding the hammer has to follow the override, so it was the saved level that let the
        // lift succeed.
        Assert.True(output.IndexOf("[topleft] Added Mjölnir", StringComparison.Ordinal) > set);
    }

    [Fact]
    public void AWorthierWielderStrikesHarder()
    {
        string output = HostProcess.Run(null, LiftArrivingHammer.Concat(new[]
        {
            "spawn Greyling", "key Mouse0", "wait 1.2", "vll_worthiness 90", "spawn Greyling", "key Mouse0", "wait 1.2",
        }).ToArray());

        // Each Greyling hit is parsed into a number, in the order it was logged.
        var hits = Regex.Matches(output, @"\[damage\] \$enemy_greyling -([\d.]+) ").Select(m => Number(m.Groups[1].Value)).ToList();
        Assert.Equal(2, hits.Count);
        // The second hit must exceed the first by more than 20 percent: 10 then 12.5 passes, while
        // 10 then 12 fails.
        Assert.True(hits[1] > hits[0] * 1.2f);
    }

    [Fact]
    public void EachTierReachedIsAnnouncedOnceWithItsPowers()
    {
        string data = HostProcess.NewDataFolder();
        // Setting worthiness to 40 passes through two tiers in one step, and the wait leaves time
        // for both announcements.
        string output = HostProcess.Run(data, "devcommands", "vll_worthiness 40", "wait 6");

        int responds = output.IndexOf("[center] Mjölnir accepts you further.\nMjölnir Responds", StringComparison.Ordinal);
        int wielder = output.IndexOf("[center] Mjölnir accepts you further.\nThunder Wielder", StringComparison.Ordinal);
        Assert.True(responds >= 0 && responds < wielder);
        Assert.Contains("[topleft] Power unlocked:  Assisted Leap", output);
        Assert.Contains("[topleft] Power unlocked:  Thunder Clap", output);
        // The Storm Bearer tier is not reached at 40, so its name must not appear.
        Assert.DoesNotContain("Storm Bearer", output);

        // A second run on the same data folder must not announce any tier again, which shows the
        // announced tiers were saved.
        Assert.DoesNotContain("accepts you further", HostProcess.Run(data, "wait 3"));
    }

    [Fact]
    public void DyingInBattleIsToldAsADeedAndByTheRaven()
    {
        // The Troll spawned beside the player is left to kill them within 4 s, which produces the
        // death, the raven cue and the -0.2 deed.
        string output = HostProcess.Run(null, "devcommands", "spawn Troll", "wait 4");

        Assert.Contains("[center] You died", output);
        Assert.Contains("[raven] Dead on Your Feet:", output);
        Assert.Contains("[topleft] You fell in battle.  -0.2", output);
    }
}
