/*
 * Helpers write .cfg files under BepInEx/config in a fresh data folder before the host starts, so
 * the add-on reads them at start-up. Each test runs a short script, then checks both the log and
 * what the config file holds after the host has saved and stopped. ConfigValue reads a key back
 * from the written file, which shows whether the host rewrote, migrated or left the file
 * untouched.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Jobs 1-4: the hammer add-on's start and shut-down, its configuration file, key conflicts and build diagnostics.</summary>
public class LifecycleTests
{
    /// <summary>The hammer add-on's .cfg as 003 redirects it (job 59).</summary>
    internal const string HammerConfig = "odin.obdator.raja.mods.mjolnir.cfg";

    /// <summary>A new data folder holding the given .cfg files (name, text) under BepInEx/config.</summary>
    internal static string DataFolderWith(params (string File, string Text)[] files)
    {
        // The config folder is created before any file is written. WriteAllText overwrites, so a
        // file name given twice keeps the last text.
        string folder = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        foreach (var (file, text) in files) File.WriteAllText(ConfigPath(folder, file), text);
        return folder;
    }

    /// <summary>The host's output without line ends' carriage returns and without where each HUD text was drawn.</summary>
    internal static string Plain(string output) => Regex.Replace(output.Replace("\r", ""), @"  @-?\d+,-?\d+$", "", RegexOptions.Multiline);

    /// <summary>
    /// Builds the same path used when writing, so reads and writes agree on where a .cfg lives.
    /// </summary>
    internal static string ConfigPath(string folder, string file) => Path.Combine(folder, "BepInEx", "config", file);

    /// <summary>The value of a key in a .cfg section, as the file holds it.</summary>
    internal static string? ConfigValue(string folder, string file, string section, string key)
    {
        string text = File.ReadAllText(ConfigPath(folder, file));
        // The search runs from the section header to the end of the file and takes the first
        // matching key line, under Multiline so ^ and $ work per line.
        int start = text.IndexOf("[" + section + "]", System.StringComparison.Ordinal);
        Assert.True(start >= 0, "no section " + section);
        // Within a line, .* can take a trailing \r from Windows line ends, and Trim removes it.
        // For "[General]\nEnabled = false\n", key Enabled gives "false". A missing key gives null.
        Match match = Regex.Match(text.Substring(start), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    [Fact]
    public void TheServicesStartTickAndShutDownWithTheGame()
    {
        // Running vll_mjolnir where and screen gives the host frames for placing the resting site
        // and drawing the HUD.
        string output = HostProcess.Run(null, "devcommands", "vll_mjolnir where", "screen");

        Assert.Contains("Forged in Thunder local gameplay initialized.", output);
        // The resting site and the ability HUD are ticked each frame.
        Assert.Contains("Placed Mjolnir at its resting site", output);
        Assert.Contains("[hud] Stored lightning  0 / 100", output);
        Assert.DoesNotContain("Failed to shut down Mjolnir", output);
        Assert.DoesNotContain("[exception]", output);
    }

    [Fact]
    public void DisabledInTheConfigurationTheHammerStaysInert()
    {
        // Only Enabled = false is written; every other setting falls back to its default.
        string folder = DataFolderWith((HammerConfig, "[General]\nEnabled = false\n"));

        string output = HostProcess.Run(folder, "devcommands", "vll_mjolnir where", "screen");

        Assert.Contains("Forged in Thunder is disabled by configuration or schema validation.", output);
        Assert.DoesNotContain("local gameplay initialized", output);
        // The console command isn't registered while the add-on is disabled.
        Assert.Contains("[console] Unknown command vll_mjolnir", output);
        Assert.DoesNotContain("[hud]", output);
        // The value is still false afterwards, so start-up didn't rewrite it.
        Assert.Equal("false", ConfigValue(folder, HammerConfig, "General", "Enabled"));
    }

    [Fact]
    public void AnOlderConfigurationIsMigratedKeepingTheUsersValues()
    {
        // Schema 80 with one shipped default (HitCount 7), one user value (1.5) and one key that
        // later schemas drop (SnapshotRate).
        string folder = DataFolderWith((HammerConfig,
            "[General]\nConfigSchema = 80\n\n[LargeEnemyCombo]\nHitCount = 7\n\n[ThrowOrientation]\nRestingAngularDamping = 1.5\n\n[Networking]\nSnapshotRate = 12\n"));

        // A short wait is enough for start-up, which migrates and saves the file.
        string output = HostProcess.Run(folder, "wait 0.1");

        Assert.Contains("Migrating configuration schema 80 to 91.", output);
        Assert.Contains("local gameplay initialized", output);
        Assert.Equal("91", ConfigValue(folder, HammerConfig, "General", "ConfigSchema"));
        // A shipped default walks every later step (7 -> 10 -> 6 -> 8); a value the user chose stays.
        Assert.Equal("8", ConfigValue(folder, HammerConfig, "LargeEnemyCombo", "HitCount"));
        Assert.Equal("1.5", ConfigValue(folder, HammerConfig, "ThrowOrientation", "RestingAngularDamping"));
        // The dropped key is gone from the file after migration.
        Assert.DoesNotContain("SnapshotRate", File.ReadAllText(ConfigPath(folder, HammerConfig)));
    }

    [Fact]
    public void ANewerConfigurationSchemaIsRefusedAndLeftUntouched()
    {
        // Schema 99 is above the supported 91.
        string folder = DataFolderWith((HammerConfig, "[General]\nConfigSchema = 99\n"));

        string output = HostProcess.Run(folder, "devcommands", "vll_mjolnir where");

        Assert.Contains("Configuration schema 99 is newer than supported schema 91. Gameplay is disabled.", output);
        Assert.DoesNotContain("local gameplay initialized", output);
        Assert.Contains("[console] Unknown command vll_mjolnir", output);
        // The file still says 99, so it was neither migrated nor rewritten.
        Assert.Equal("99", ConfigValue(folder, HammerConfig, "General", "ConfigSchema"));
    }

    [Fact]
    public void AConflictingBindingIsReportedAtStart()
    {
        // LightningKey = H matches the default Throw / Recall key, which the other tests press as
        // H.
        string folder = DataFolderWith((HammerConfig, "[Controls]\nLightningKey = H\n"));

        string output = HostProcess.Run(folder, "wait 0.1");

        Assert.Contains("Mjolnir found 1 key binding conflict(s).", output);
        Assert.Contains("'Throw / Recall' and 'Lightning' are both bound to H", output);
    }

    [Fact]
    public void TheStartLogsTheBuildAndWhoPatchesCraftingAndBlocking()
    {
        string output = HostProcess.Run(null, "wait 0.1");

        // The build line must carry a revision, an id, a lowercase hex MVID with dashes and a
        // 64-digit uppercase SHA-256 of the DLL.
        Assert.Matches(@"\[FIT BUILD\] revision=\S+ id=\S+ .*MVID=[0-9a-f-]+ DLL_SHA256=[0-9A-F]{64}", output);
        // At quality 1, physical 31 plus lightning 12 gives melee 43.
        Assert.Contains("[STORM][DAMAGE TABLE] quality=1 physical=31 lightning=12 melee=43", output);
        // Each patched game method is logged with what patches it after "=>"; only the prefix is
        // checked.
        Assert.Contains("[FIT PATCH] InventoryGui.Void DoCrafting(Player) => ", output);
        Assert.Contains("[FIT PATCH] Humanoid.Boolean BlockAttack(HitData, Character) => ", output);
    }
}
