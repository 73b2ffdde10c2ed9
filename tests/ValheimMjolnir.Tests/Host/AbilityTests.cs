/*
 * Drives the real host process with typed input lines and asserts on its printed text: HUD lines,
 * damage logs, centre messages and positions from the pos command. WithTheHammer puts a fixed
 * setup script before each test's lines. Heights, After and Screen cut pieces out of the output,
 * and RunUntil steps two hosts side by side for the multiplayer case. Each test strips "\r" from
 * the output first, because the cutting helpers search for "\n".
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>
/// The hammer's powers as a player uses them: keys pressed in the host with the hammer in hand (called from the sky,
/// lifted, upgraded to quality 6 at a blackforge) and what the player sees come back.
/// </summary>
public class AbilityTests
{
    /// <summary>A worthy player lifts the hammer (it goes to the hand), upgrades it to quality 6, steps aside onto flat ground, then types the lines.</summary>
    private static string WithTheHammer(params string[] lines) => HostProcess.Run(null,
        new[] { "devcommands", "vll_worthiness 100", "spawn FIT_Mjolnir", "wait 4", "key W 1", "key E", "spawn blackforge" }
            .Concat(Enumerable.Range(1, 10).Select(i => "spawn blackforge_ext" + i)).Append("key E")
            .Concat(Enumerable.Range(2, 5).SelectMany(q => new[] { "click Mjölnir " + q, "click Upgrade" }))
            .Concat(new[] { "key Escape", "key A 3", "key S 1" }).Concat(lines).ToArray());

    /// <summary>The heights the pos command printed, in order.</summary>
    private static float[] Heights(string output) => Regex.Matches(output, @"Player position \(X,Y,Z\): \(\S+, (\S+), \S+\)")
        .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>What the host printed after the n-th (from 1) echo of the typed line.</summary>
    private static string After(string output, string line, int n = 1)
    {
        // Starting at -1 makes the first search begin at index 0; each later search starts one
        // past the previous match, so the loop lands on the n-th echo.
        int at = -1;
        // Including the trailing newline keeps "screen" from matching an echo such as "screen at".
        // If fewer than n echoes exist, IndexOf gives -1 and the Substring call throws, which
        // fails the test.
        for (int i = 0; i < n; i++) at = output.IndexOf("> " + line + "\n", at + 1, StringComparison.Ordinal);
        return output.Substring(at);
    }

    /// <summary>Lets both hosts run half a second at a time until the first prints the text (at most 20 s).</summary>
    private static bool RunUntil(HostProcess host, HostProcess other, string text)
    {
        // 40 rounds of half a second give the 20-second ceiling.
        for (int i = 0; i < 40; i++)
        {
            // Both hosts are advanced each round so neither falls behind while the other is waited
            // on.
            host.Send("wait 0.5");
            other.Send("wait 0.5");
            if (host.WaitFor(text, 1)) return true;
        }
        return false;
    }

    /// <summary>
    /// The slice runs from the n-th "screen" echo up to the next echoed command, so it holds only
    /// that screen's dump.
    /// </summary>
    private static string Screen(string output, int n) => After(output, "screen", n).Split("\n> ")[0];

    [Fact]
    public void AThrowCratersTheGroundAndAChargedThrowStrikesTheCreatureAndTheStructureBehindIt()
    {
        // The script prints a baseline height, throws, walks eight steps printing a height after
        // each, then makes a second throw and a 7-second charged throw at a greyling with a
        // workbench behind it.
        string output = WithTheHammer(new[] { "pos", "key H 0.1", "wait 3" }
            .Concat(Enumerable.Repeat(new[] { "key W 1", "pos" }, 8).SelectMany(l => l))
            .Concat(new[] { "key H 0.1", "wait 3", "spawn piece_workbench", "key S 1", "spawn Greyling 1 5", "key H 7", "wait 3" })
            .ToArray()).Replace("\r", "");

        float[] heights = Heights(output);
        // Skip(1) leaves out the baseline; one later height more than 0.3 below it shows the throw
        // dug a crater.
        Assert.Contains(heights.Skip(1), h => h < heights[0] - 0.3f);
        string charged = After(output, "key H 7");
        // Holding H for 7 seconds must report charge=0.700 in the output that follows.
        Assert.Contains("charge=0.700", charged);
        // Both the creature and the structure must show a damage line ending in (0/100).
        Assert.Matches(@"\[damage\] \$enemy_greyling -[\d.]+ \(0/100\)", charged);
        Assert.Matches(@"\[damage\] \$piece_workbench -[\d.]+ \(0/100\)", charged);
        Assert.DoesNotContain("[exception]", output);
    }

    [Fact]
    public void TheRecalledHammerIsCaughtAndCancelStopsARecallMidway()
    {
        // The script throws (embedded), recalls (caught into the hand), throws again, then recalls
        // and presses X 0.05 s later, so the third screen shows the hammer embedded again.
        string output = WithTheHammer("key H 0.1", "wait 2", "screen", "key H 0.1", "wait 3", "screen",
            "key H 0.1", "wait 2", "key H 0.05", "key X 0.05", "wait 3", "screen").Replace("\r", "");

        Assert.Contains("[hud] Mjölnir embedded", Screen(output, 1));
        Assert.Contains("[hud] Mjölnir in hand", Screen(output, 2));
        Assert.Contains("[hud] Mjölnir embedded", Screen(output, 3));
    }

    [Fact]
    public void AnOwnerWithoutTheHammerCallsItHomeFromTheOtherPeer()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        // owner host can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
        listener.Stop();
        string peerFolder = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(peerFolder, "BepInEx", "config"));
        // Debug logging for the multiplayer section makes the peer print the action= lines the
        // final regex reads.
        File.WriteAllText(Path.Combine(peerFolder, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Multiplayer]\nLogLevel = Debug\n");
        using var owner = new HostProcess(HostProcess.NewDataFolder(), "--listen", port);
        Assert.True(owner.WaitFor("Listening for clients"));
        using var peer = new HostProcess(peerFolder, "--player", "Bob", "--connect", "127.0.0.1:" + port);
        // The peer can only join while the owner host is also being advanced, hence RunUntil
        // rather than a plain wait.
        Assert.True(RunUntil(peer, owner, "Joined as Client"));
        owner.Send("key H 0.1");
        Assert.True(owner.WaitFor("[center] You call for Mjölnir."));

        Assert.True(RunUntil(peer, owner, "action=ReclaimRequested"));
        // The owner is finished first, then the peer's full output is checked.
        owner.Finish();
        // The peer log must show the reclaim request followed by its acceptance and the release of
        // the hammer.
        Assert.Matches("action=ReclaimRequested .* accepted action=ReleaseReclaimedHammer", peer.Finish());
    }

    [Fact]
    public void LightningStrikesTheCreatureAndCoolsDown()
    {
        string output = WithTheHammer("spawn Greyling 1 5", "key G 0.1", "wait 1", "screen").Replace("\r", "");

        Assert.Matches(@"\[damage\] \$enemy_greyling -[\d.]+ \(0/100\)", output);
        Assert.Contains("Lightning Strike bolt 1/", output);
        // The second HUD line after the lightning entry must read 8:00 right after the strike.
        Assert.Matches(@"\[hud\] Lightning Strike[^\n]*\n\[hud\] 8:00", Screen(output, 1));
    }

    [Fact]
    public void FlightRisesOnStaminaAndLandsSoftly()
    {
        // Holding Y with Space for 3 seconds lifts the player; the second pos comes after 6 more
        // seconds, once the flight has landed.
        string output = WithTheHammer("pos", "key Y+Space 3", "pos", "screen", "wait 6", "pos", "screen").Replace("\r", "");

        float[] heights = Heights(output);
        // The first flight height must be more than 10 above the start.
        Assert.True(heights[1] > heights[0] + 10f, string.Join(", ", heights));
        Assert.Matches(@"Stamina [1-9]\d/100", Screen(output, 1));
        Assert.Contains("[hud] Mjölnir in hand  ·  Flight\n", Screen(output, 1));
        // Precision 1 compares the landing height with the start to one decimal place.
        Assert.Equal(heights[0], heights[2], 1);
        // Full health after landing shows the descent caused no fall damage.
        Assert.Contains("Health 100/100", Screen(output, 2));
        // Landed, the flight has ended: the hammer is only in hand again.
        Assert.Contains("[hud] Mjölnir in hand\n", Screen(output, 2));
    }

    [Fact]
    public void TheThrownHammerFliesToTheCrosshairAndHovers()
    {
        string output = WithTheHammer("key H 0.1", "wait 2", "key J 0.1", "wait 0.5", "screen", "wait 6", "screen").Replace("\r", "");

        Assert.Contains("[center] Mjolnir obeys.", output);
        Assert.Contains("[hud] Mjölnir commanded", Screen(output, 1));
        Assert.Contains("[hud] Mjölnir hovering", Screen(output, 2));
    }

    [Fact]
    public void TheOverheadSlamStrikesAroundCratersTheGroundAndScattersTheCreature()
    {
        // B held for 5.2 seconds charges the slam and Mouse0 releases it. The greyling is spawned
        // with arguments 1 50 and reaches the player during the charge.
        string output = WithTheHammer("pos", "spawn Greyling 1 50", "key B 5.2", "key Mouse0 0.1", "wait 1.5", "pos", "wait 3", "screen")
            .Replace("\r", "");

        // Everything from "overhead slam landed" onward counts as after the impact.
        string landed = output.Substring(output.IndexOf("overhead slam landed", StringComparison.Ordinal));
        Assert.Matches(@"\[damage\] \$enemy_greyling -[\d.]+ \(\d", landed);
        float[] heights = Heights(output);
        // The second height, taken after the slam, must be more than 0.3 below the first.
        Assert.True(heights[1] < heights[0] - 0.3f, string.Join(", ", heights));
        // The greyling hit the player while the slam charged; frightened, it keeps away afterwards.
        Assert.Contains("[damage] Player", After(output, "key B 5.2"));
        // Only the text from the landing up to the next screen command must be free of hits on the
        // player.
        Assert.DoesNotContain("[damage] Player", landed.Substring(0, landed.IndexOf("> screen", StringComparison.Ordinal)));
    }

    [Fact]
    public void CancelStopsTheSlamChargeTheHammerControlAndTheFlight()
    {
        // Five screens check the slam charge, its cancel, the hammer still hovering after a
        // cancel, flight in progress, and the hand state after the flight is cancelled.
        string output = WithTheHammer("key B 1", "screen", "key X 0.1", "screen",
            "key H 0.1", "wait 2", "key J 0.1", "wait 0.3", "key X 0.1", "screen", "key H 0.1", "wait 3",
            "key Y+Space 1.5", "screen", "key X 0.1", "pos", "screen").Replace("\r", "");

        Assert.Matches(@"\[hud\] Thunder Quake[^\n]*\n\[hud\] Charge", Screen(output, 1));
        Assert.Matches(@"\[hud\] Thunder Quake[^\n]*\n\[hud\] Ready", Screen(output, 2));
        Assert.Contains("[hud] Mjölnir hovering", Screen(output, 3));
        Assert.Contains("[hud] Mjölnir in hand  ·  Flight", Screen(output, 4));
        // The script's only pos comes right after the flight was cancelled, so heights[0] is the
        // altitude then, above 45.
        Assert.True(Heights(output)[0] > 45f);
        // The rest of the "Mjölnir in hand" HUD line on the fifth screen must no longer mention
        // Flight.
        Assert.DoesNotContain("Flight", Screen(output, 5).Split("[hud] Mjölnir in hand")[1].Split('\n')[0]);
    }

    [Fact]
    public void AnUnworthyWielderCannotThrow()
    {
        // Dropping worthiness to 0 after the setup is what makes the throw fail.
        string output = WithTheHammer("vll_worthiness 0", "key H 1", "wait 2", "screen").Replace("\r", "");

        // No throw log line appears, and the HUD still shows the hammer in hand.
        Assert.DoesNotContain("Stormcaller throw:", output);
        Assert.Contains("[hud] Mjölnir in hand", Screen(output, 1));
    }
}
