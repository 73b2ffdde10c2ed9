// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>Small helpers the add-ons call.</summary>
public static partial class Utils
{
    /// <summary>The camera the player looks through: the game camera's, else the engine's main camera.</summary>
    public static Camera GetMainCamera()
    {
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        return camera != null ? camera : Camera.main;
    }

    /// <summary>An instance's prefab name: the name up to a "(Clone)" suffix, trimmed.</summary>
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : null);
}
