// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A workbench or forge: using it opens crafting at it; its level grows with the extensions built near it.</summary>
public partial class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_extensionRange = 5f;

    void Awake() => s_allStations.Add(this);
    void OnDestroy() => s_allStations.Remove(this);

    public static List<CraftingStation> GetAllStations() => s_allStations;

    /// <summary>1, plus one for each different extension of this station within reach.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        var kinds = new HashSet<string>();
        foreach (var extension in StationExtension.GetAll())
            if (extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name &&
                Vector3.Distance(extension.transform.position, transform.position) <= m_extensionRange)
                kinds.Add(Utils.GetPrefabName(extension.gameObject.name));
        return 1 + kinds.Count;
    }

    /// <summary>Using the station opens the crafting panel at it.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }
}

/// <summary>An extension piece (anvils, a cooler...) that raises the level of a station of its kind nearby.</summary>
public partial class StationExtension : MonoBehaviour
{
    static readonly List<StationExtension> s_all = new List<StationExtension>();

    public CraftingStation m_craftingStation;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    public static List<StationExtension> GetAll() => s_all;
}
