// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>How an item is crafted: its materials per quality, the station and the station level it needs.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station level a quality needs: the minimum for the first, one more for each upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}
