using System;
using System.IO;
using UnityEngine;

namespace CalvoDex.NorseFx;

/// <summary>
/// Loads norsefx.bundle, placed beside this plugin's assembly, on first use while the Norse FX
/// option is on. A missing bundle or asset gives null, and callers fall back to the plain effect.
/// </summary>
internal static class NorseFxResolver
{
    private const string BundleFileName = "norsefx.bundle";

    private static AssetBundle _bundle;
    private static bool _loadTried;

    private static string BundlePath =>
        Path.Combine(Path.GetDirectoryName(typeof(NorseFxResolver).Assembly.Location) ?? string.Empty, BundleFileName);

    internal static bool BundlePresent => File.Exists(BundlePath);

    internal static GameObject GetPrefab(string assetName)
    {
        AssetBundle bundle = Load();
        return bundle != null ? bundle.LoadAsset<GameObject>(assetName) : null;
    }

    internal static AudioClip GetClip(string assetName)
    {
        AssetBundle bundle = Load();
        return bundle != null ? bundle.LoadAsset<AudioClip>(assetName) : null;
    }

    /// <summary>
    /// Loading is tried once per session; a failure is logged and the vanilla fallback stays.
    /// </summary>
    private static AssetBundle Load()
    {
        if (_loadTried || CalvoDexPlugin.EnableNorseFx == null || !CalvoDexPlugin.EnableNorseFx.Value)
            return _bundle;
        _loadTried = true;
        if (!BundlePresent)
            return null;
        try
        {
            _bundle = AssetBundle.LoadFromFile(BundlePath);
        }
        catch (Exception e)
        {
            CalvoDexPlugin.Log.LogWarning("Could not load " + BundleFileName + ": " + e.Message);
        }
        return _bundle;
    }

    internal static void Unload()
    {
        if (_bundle != null)
            _bundle.Unload(false);
        _bundle = null;
        _loadTried = false;
    }
}
