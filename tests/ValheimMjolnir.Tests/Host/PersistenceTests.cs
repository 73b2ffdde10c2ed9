using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Job 58: what the jobs save is there when the host starts again on the same data folder.</summary>
public class PersistenceTests
{
    /// <summary>The hammer's settings menu, opened with the companion's shortcut (enabled in its .cfg).</summary>
    const string Menu = "key LeftControl+LeftAlt+F10";

    [Fact]
    public void PlayerAndItemDataWorldKeysPlayerPrefsAndTheCfgSurviveARestart()
    {
        string data = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(data, "BepInEx", "config", "odin.obdator.raja.mods.cfg"), "[Mjolnir Menu]\nEnabled = true\n");

        string first = HostProcess.Run(data, "devcommands", "vll_worthiness 100", "wait 15", "spawn FIT_Mjolnir", "wait 8", "key W 1",
            "key E", "wait 1", "vll_mjolnir recover", Menu, "click Holster: Displayed", "click HUD Settings", "click Worthiness: On");
        Assert.Contains("[raven] Nothing More Is Asked", first);

        string hammer = Regex.Match(first, @"\[InventoryIdentity\] direct-add id=(\w+)").Groups[1].Value;

        string second = HostProcess.Run(data, "devcommands", "vll_mjolnir status", Menu, "screen", "click HUD Settings", "screen");
        // Player data: the worthiness; item data: the hammer keeps its identity, and is still in hand.
        Assert.Contains("worthiness=100 (ThorApproved)", second);
        Assert.Contains("[InventoryIdentity] direct-add id=" + hammer + " ", second);
        Assert.Contains("[hud] Mjölnir in hand", second);
        // PlayerPrefs: the hidden holster; the .cfg: the worthiness line turned off.
        Assert.Contains("[ui] Holster: Hidden", second);
        Assert.Contains("[ui] Worthiness: Off", second);

        // World keys: another character in the same world finds the raven's remark spent, so the headline stands.
        using var other = new HostProcess(data, "--player", "Carol");
        foreach (var line in new[] { "devcommands", "vll_worthiness 100", "wait 15" }) other.Send(line);
        string third = other.Finish();
        Assert.Contains("[center] Mjölnir accepts you further.\nThor Approved", third.Replace("\r", ""));
        Assert.DoesNotContain("[raven]", third);
        Assert.DoesNotContain("[exception]", first + second + third);
    }
}
