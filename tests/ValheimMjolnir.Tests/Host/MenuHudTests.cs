/*
 * Runs the example host as its own process with scripted lines, then checks its printed output.
 * Each test slices that output at the host's echo of a typed line ("> " plus the line), using
 * After and Between, so each check looks only at what one stretch of input produced. The lines
 * that lift the hammer come from ConsoleCommandTests, and the data-folder and config helpers come
 * from LifecycleTests.
 */
using System;
using System.Linq;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Jobs 50-53: the settings menu, the HUD, the map pins and the messages.</summary>
public class MenuHudTests
{
    /// <summary>
    /// Searches for the first echo of the line only. If the line never appears, IndexOf gives -1
    /// and Substring throws, which fails the test.
    /// </summary>
    static string After(string output, string line) => output.Substring(output.IndexOf("> " + line, StringComparison.Ordinal));

    /// <summary>
    /// Gives the text from the first echo of `from` up to the first echo of `to` that comes after
    /// it. For "click Yes" and "click G", that is just what the Yes click printed.
    /// </summary>
    static string Between(string output, string from, string to)
    {
        string rest = After(output, from);
        return rest.Substring(0, rest.IndexOf("> " + to, StringComparison.Ordinal));
    }

    [Fact]
    public void TheSettingsMenuRebindsTogglesResetsAndGivesTheInputBack()
    {
        // With 003 loaded the menu opens only where 003's config allows it, on 003's own shortcut (job 65).
        string folder = LifecycleTests.DataFolderWith(("odin.obdator.raja.mods.cfg", "[Mjolnir Menu]\nEnabled = true\n"));
        // The shortcut is typed three times. After and Between find its first echo, so `open`
        // covers the first opening.
        const string menuKey = "key LeftControl+LeftAlt+F10";

        string output = LifecycleTests.Plain(HostProcess.Run(folder, ConsoleCommandTests.LiftTheHammer.Concat(new[]
        {
            menuKey, "screen", "click H", "key G", "click Yes", "click G", "key K", "key K 0.5", "screen", "click HUD Settings", "click Show native HUD: On",
            "click Return to F4 settings", menuKey, "screen", "key K 0.5", "wait 1", "screen",
            menuKey, "click Reset Key Bindings", "key Escape", "screen",
        }).ToArray()));

        // The menu as first printed, before any rebinding.
        string open = Between(output, menuKey, "click H");
        Assert.Contains("[ui] ABILITY SPECIFICATIONS", open);
        Assert.Contains("[ui] <color=#FFC65A>MJOLNIR — TIER 1/6</color>", open);
        Assert.Contains("[ui] Throw / Recall\n[ui] H", open);
        // A conflicting key is asked about; kept, the conflict is reported at once (job 3).
        Assert.Contains("[popup] Binding conflict: G is also assigned to Lightning Strike. Keep this conflict?", output);
        Assert.Contains("'Throw / Recall' and 'Lightning' are both bound to G", Between(output, "click Yes", "click G"));
        // While the menu is open, the new key is captured and does not throw.
        string whileOpen = Between(output, "click H", "click HUD Settings");
        Assert.Contains("[ui] Throw / Recall is now bound to K.", whileOpen);
        Assert.DoesNotContain("Stormcaller throw:", whileOpen);
        // Two "key K 0.5" lines are typed. Only the second one is followed by "wait 1", so this
        // anchor picks the later press, made after the menu is reopened.
        string closed = Between(output, "key K 0.5\n> wait 1", "click Reset Key Bindings");
        Assert.DoesNotContain("[ui] ABILITY SPECIFICATIONS", closed);
        Assert.Contains("Stormcaller throw:", closed);
        // The native HUD toggle hid the ability panel's stored-lightning meter.
        Assert.DoesNotContain("[hud] Stored lightning", closed);
        Assert.DoesNotContain("[ui] ABILITY SPECIFICATIONS", After(output, "key Escape"));
        // Resetting the bindings undoes the K rebind, so the saved key is H again. The HUD toggle
        // is not undone, so the panel stays off.
        Assert.Equal("H", LifecycleTests.ConfigValue(folder, LifecycleTests.HammerConfig, "Controls", "ThrowRecallKey"));
        Assert.Equal("false", LifecycleTests.ConfigValue(folder, LifecycleTests.HammerConfig, "HUD", "ShowAbilityPanel"));
    }

    [Fact]
    public void TheHudShowsTheHammersAbilityRows()
    {
        string output = LifecycleTests.Plain(HostProcess.Run(null, ConsoleCommandTests.LiftTheHammer.Append("screen").ToArray()));

        string screen = After(output, "screen");
        Assert.Contains("[hud] Mjolnir 1\n[hud] Throw / Recall\n[hud] Ready\n", screen);
        Assert.Contains("[hud] Mjölnir in hand", screen);
        Assert.Contains("[hud] Stored lightning  0 / 100", screen);
    }

    [Fact]
    public void TheMapPinsAndTheHotbarIconFollowTheHammer()
    {
        string output = LifecycleTests.Plain(HostProcess.Run(null, ConsoleCommandTests.LiftTheHammer.Concat(new[]
        {
            "vll_mjolnir where", "key M", "screen", "key H 0.5", "wait 1.1", "screen",
        }).ToArray()));

        // Captures the signed integer X and Z that the "where" command reports.
        var site = System.Text.RegularExpressions.Regex.Match(output, @"Mjolnir rests at \((-?\d+), (-?\d+)\)");
        Assert.True(site.Success);
        // Both pins carry the add-on's own map marker.
        const string marker = " Jalledex_Mjolnir_WhiteSvgMapMarker";
        string sitePin = $"[hud] pin Mjölnir ({site.Groups[1].Value}, {site.Groups[2].Value}){marker}";
        string before = Between(output, "key M", "key H 0.5");
        Assert.Contains(sitePin, before);
        // Exactly one pin line before the throw: the resting-site pin.
        Assert.Single(before.Split('\n'), line => line.StartsWith("[hud] pin "));
        Assert.Contains("[hud] hotbar 1: Jalledex_Mjolnir_Icon_Ready_Tier1", before);
        // The thrown hammer gets its own pin where it lands.
        string after = After(output, "wait 1.1");
        Assert.Contains(sitePin, after);
        Assert.Contains("[hud] hotbar 1: Jalledex_Mjolnir_Icon_Away", after);
        // After landing there are two marked pins. TrimEnd lets a trailing carriage return or
        // space still match the marker.
        Assert.Equal(2, after.Split('\n').Count(line => line.StartsWith("[hud] pin Mjölnir") && line.TrimEnd().EndsWith(marker)));
    }

    [Fact]
    public void MessagesReachTheCentreTheTopLeftAndTheRavenOncePerCooldown()
    {
        // G is pressed twice in a row, so the second press falls inside the first message's
        // cooldown.
        string output = LifecycleTests.Plain(HostProcess.Run(null, ConsoleCommandTests.LiftTheHammer.Concat(new[] { "key G", "key G" }).ToArray()));

        Assert.Contains("[center] Mjölnir is coming.", output);
        Assert.Contains("[topleft] Power unlocked:  Assisted Leap", output);
        Assert.Contains("[raven] Mjölnir: You lifted it.", output);
        // A refused power is told once; the same message waits out its cooldown.
        Assert.Single(After(output, "key G").Split('\n'), line => line.StartsWith("[center] Ability locked at Bronze level."));
    }
}
