/*
 * Starts the host on fresh data folders and follows the hammer from the place it appears to the
 * moment it is lifted. One test reads the resting site from the live log and steers the player
 * there, one turns placement off through a config file written before start, and one calls the
 * hammer with the spawn command.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The world-placed hammer, the first-spawn hammer where placement is off, and the sky arrival.</summary>
public class WorldHammerTests
{
    [Fact]
    public void TheHammerRestsNearTheStartTempleAndIsLiftedThere()
    {
        // Keeping the process alive lets the test read the site from the log and then send
        // movement commands that are built from it.
        using var host = new HostProcess(HostProcess.NewDataFolder());
        Assert.True(host.WaitFor("Placed Mjolnir at its resting site"));
        // The captures are x, z, and the whole-metre distance from the start point, in that order.
        var site = Regex.Match(host.Output, @"Placed Mjolnir at its resting site \((-?[\d.]+), (-?[\d.]+)\) attempt \d+, (\d+) m from the start point");
        // Parsing with the invariant culture keeps the '.' decimal separator from the log readable
        // on any system locale.
        float x = float.Parse(site.Groups[1].Value, CultureInfo.InvariantCulture), z = float.Parse(site.Groups[2].Value, CultureInfo.InvariantCulture);
        // The site must lie between 35 and 150 m from the start, both limits included.
        Assert.InRange(int.Parse(site.Groups[3].Value), 35, 150);

        // The player starts at the temple (0, 0) and walks to the site, north or south first, then east or west.
        host.Send(FormattableString.Invariant($"key {(z > 0 ? "W" : "S")} {Math.Abs(z) / 4f:0.00}"));
        // Each leg is held for |distance| / 4 seconds, so x = -60 sends "key A 15.00"; the
        // invariant format keeps the decimal point.
        host.Send(FormattableString.Invariant($"key {(x > 0 ? "D" : "A")} {Math.Abs(x) / 4f:0.00}"));
        foreach (var line in new[] { "key E", "wait 1", "screen" }) host.Send(line);
        // Finish returns the whole captured output of the run, after the pickup and screen
        // commands.
        string output = host.Finish();

        Assert.Contains("[raven] The Fallen Hammer:", output);
        Assert.Contains("[topleft] Added Mjölnir", output);
        Assert.Contains("[hud] Mjölnir in hand", output);
    }

    [Fact]
    public void WithPlacementOffANoviceFindsTheHammerAtTheirFeet()
    {
        string data = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
        // The config is written before the host starts, so world placement is already off when the
        // first world is made.
        File.WriteAllText(Path.Combine(data, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Item]\nWorldPlacedHammer = false\n");

        string output = HostProcess.Run(data, "devcommands", "vll_mjolnir where", "key E", "wait 1", "screen");

        Assert.Contains("Spawned Mjolnir for novice player in a new world.", output);
        Assert.DoesNotContain("Placed Mjolnir at its resting site", output);
        Assert.Contains("[console] Mjolnir's world placement is off (Item.WorldPlacedHammer); there is no resting site.", output);
        Assert.Contains("[topleft] Added Mjölnir", output);
        Assert.Contains("[hud] Mjölnir in hand", output);
    }

    [Fact]
    public void SpawningTheHammerWithCheatsCallsItOutOfTheSkyInFrontOfThePlayer()
    {
        // The first spawn is sent before devcommands and the second after it, so only the second
        // one is allowed.
        string output = HostProcess.Run(null, "spawn FIT_Mjolnir", "devcommands", "spawn FIT_Mjolnir", "wait 3", "key W 1", "key E", "wait 1");

        // Without cheats the game's own refusal stands and nothing arrives.
        int cheats = output.IndexOf("[console] Cheats not enabled", StringComparison.Ordinal);
        // The refusal has to come before cheats are switched on, which ties it to the first spawn.
        Assert.True(cheats >= 0 && cheats < output.IndexOf("[console] Dev commands: True", StringComparison.Ordinal));
        // Exactly one sky call, landing at x 0.0 and z 5.5, shows that the refused spawn brought
        // nothing.
        Assert.Single(Regex.Matches(output, @"Mjolnir was called from the sky onto \(0\.0, [\d.]+, 5\.5\)"));
        Assert.Contains("[center] Mjölnir is coming.", output);
        Assert.Contains("[console] Mjolnir is coming. It strikes at (0, 6).", output);
        Assert.Contains("[raven] Mjölnir: You lifted it.", output);
        Assert.Contains("[topleft] Added Mjölnir", output);
    }
}
