// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A building piece: its build requirements and who placed it.</summary>
public partial class Piece : MonoBehaviour
{
    /// <summary>One material of a recipe or piece: the item, the amount for the first quality and per upgrade.</summary>
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount a quality needs: the base amount at the first, the per-level amount for each upgrade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;
}
