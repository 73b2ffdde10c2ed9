/*
 * Runs as its own BepInEx plugin and moves the Mjolnir plugin's config to a different file in the
 * config folder. The path is fixed when a ConfigFile is constructed, so this only works if Mjolnir
 * has not loaded yet. Awake first makes sure the new file exists, or copies it from the legacy
 * file. It then patches the ConfigFile constructor to rewrite the path for Mjolnir's GUID, and
 * finally renames the legacy file to a unique .old name. Any failure before patching leaves
 * Mjolnir on its default path.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CalvoDex;

/// <summary>
/// Redirects Mjolnir's BepInEx config file to a Obdator-owned path. On first use
/// it copies the legacy config file into the new location, then archives the
/// legacy file.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, "1.5.1")]
public sealed class ObdatorConfigRedirectPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "__obdator.raja.mods.config";
    public const string PluginName = "Obdator Config Redirect";

    internal const string MjolnirGuid = "com.jalledex.valheimmjolnir";
    internal const string NewFileName = "odin.obdator.raja.mods.mjolnir.cfg";
    private const string OldFileName = MjolnirGuid + ".cfg";

    private Harmony? _harmony;

    private void Awake()
    {
        try
        {
            // Once Mjolnir is loaded, its ConfigFile already exists, so patching the constructor
            // would change nothing.
            if (Chainloader.PluginInfos.ContainsKey(MjolnirGuid))
            {
                Logger.LogWarning("Mjolnir is already loaded; config path redirect skipped. Mjolnir keeps its previous config path.");
                return;
            }

            var oldPath = Path.Combine(Paths.ConfigPath, OldFileName);
            var newPath = Path.Combine(Paths.ConfigPath, NewFileName);
            // The constructor patch is installed only if the new file is ready or may be created
            // by Mjolnir.
            if (!TryPrepareNewConfig(oldPath, newPath, out var message))
            {
                Logger.LogWarning("Mjolnir config path redirect disabled; " +
                                  "the plugin keeps its default path. " +
                                  message);
                return;
            }

            _harmony = new Harmony("__obdator.raja.mods.config.harmony");
            // Patches only the single constructor patch class, not every Harmony class in the
            // assembly.
            _harmony.PatchAll(typeof(MjolnirConfigPathPatch));

            Logger.LogInfo($"Mjolnir config path redirected to {newPath}" +
                           (string.IsNullOrEmpty(message) ? string.Empty : $" ({message})"));

            // Runs on every successful redirect. A legacy file sitting beside an already existing
            // new file is therefore moved aside without being merged.
            ArchiveLegacyConfig(oldPath);
        }
        catch (Exception e)
        {
            Logger.LogError("Mjolnir config path redirect failed; " +
                            "the plugin keeps its default path: " + e);
        }
    }

    private void OnDestroy()
    {
        // Removes the patches made under this Harmony id; _harmony is null when the redirect was
        // skipped.
        _harmony?.UnpatchSelf();
    }

    /// <summary>
    /// Returns false only when the new file exists but cannot be read, or when an I/O error occurs.
    /// It returns true with an empty message when the new file already exists or there is no legacy
    /// file.
    /// </summary>
    private static bool TryPrepareNewConfig(string oldPath, string newPath, out string message)
    {
        message = string.Empty;

        try
        {
            if (File.Exists(newPath))
            {
                // The new file is authoritative once present. Never overwrite
                // an existing Obdator config with the legacy config.
                if (!CanRead(newPath))
                {
                    message = $"new config exists but is not readable: {newPath}";
                    return false;
                }

                return true;
            }

            if (!File.Exists(oldPath))
                return true; // no legacy config: Mjolnir creates odin-prefixed defaults

            // With overwrite false, a file appearing at newPath in the meantime makes Copy throw,
            // which is reported as a failure.
            File.Copy(oldPath, newPath, overwrite: false);
            message = "migrated legacy config";
            return true;
        }
        catch (Exception e)
        {
            message = $"could not prepare {newPath}: {e.Message}";
            return false;
        }
    }

    private void ArchiveLegacyConfig(string oldPath)
    {
        if (!File.Exists(oldPath))
            return;

        // Yields name.old, then name.old.1, name.old.2, and so on, taking the first free name.
        var backupPath = UniqueBackupPath(oldPath);
        try
        {
            File.Move(oldPath, backupPath);
            Logger.LogInfo($"Mjolnir legacy config archived at {backupPath}");
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Could not archive legacy Mjolnir config at {oldPath}: {e.Message}");
        }
    }

    private static string UniqueBackupPath(string path)
    {
        var candidate = path + ".old";
        // Both files and directories are checked, because File.Move fails if either already
        // occupies the target name.
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
            return candidate;

        var index = 1;
        while (true)
        {
            candidate = path + $".old.{index}";
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
            index++;
        }
    }

    private static bool CanRead(string path)
    {
        try
        {
            // Opening and immediately disposing the file tests read access without reading any
            // content.
            using (File.OpenRead(path))
            {
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Targets the ConfigFile(string, bool, BepInPlugin) constructor, which receives the owning
/// plugin's metadata.
/// </summary>
[HarmonyPatch(typeof(ConfigFile), MethodType.Constructor, typeof(string), typeof(bool), typeof(BepInPlugin))]
internal static class MjolnirConfigPathPatch
{
    /// <summary>
    /// Priority.Last makes this prefix run after others, so its path is the one the constructor
    /// receives.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(ref string configPath, BepInPlugin ownerMetadata)
    {
        // Only Mjolnir's config is redirected, matched by exact GUID; config files with no owner
        // metadata are left alone.
        if (ownerMetadata is null ||
            !string.Equals(ownerMetadata.GUID, ObdatorConfigRedirectPlugin.MjolnirGuid, StringComparison.Ordinal))
        {
            return;
        }

        configPath = Path.Combine(Paths.ConfigPath, ObdatorConfigRedirectPlugin.NewFileName);
    }
}
