// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Terrain paint kinds.</summary>
public partial class TerrainModifier : MonoBehaviour
{
    /// <summary>
    /// Only Dirt exists here; the game's enum also has Cultivate, Paved and other paint kinds.
    /// </summary>
    public enum PaintType { Dirt }
}

/// <summary>A terrain operation: settings applied to the ground at the operation object's position.</summary>
public partial class TerrainOp : MonoBehaviour
{
    /// <summary>While set, no terrain operation runs.</summary>
    public static bool m_forceDisableTerrainOps;

    /// <summary>
    /// This stub has no Awake, so unlike the game's TerrainOp, which applies itself to the ground
    /// when it wakes, these settings take effect only through TerrainComp.ApplyOperation.
    /// </summary>
    public Settings m_settings = new Settings();

    public partial class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public bool m_square;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_halfOffset;
        public bool m_rotation;
        public bool m_sides;

        /// <summary>Writes the settings for the terrain's owner (prefab is the operation's object).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg, GameObject prefab)
        {
            pkg.Write(m_levelOffset); pkg.Write(m_level); pkg.Write(m_raise); pkg.Write(m_raiseRadius);
            pkg.Write(m_raisePower); pkg.Write(m_raiseDelta); pkg.Write(m_smooth); pkg.Write(m_square);
            pkg.Write(m_paintCleared); pkg.Write(m_paintHeightCheck); pkg.Write((int)m_paintType); pkg.Write(m_paintRadius);
            pkg.Write(m_paintStrength); pkg.Write(m_paintExp); pkg.Write(m_halfOffset); pkg.Write(m_rotation); pkg.Write(m_sides);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            return new Settings
            {
                m_levelOffset = pkg.ReadSingle(), m_level = pkg.ReadBool(), m_raise = pkg.ReadBool(), m_raiseRadius = pkg.ReadSingle(),
                m_raisePower = pkg.ReadSingle(), m_raiseDelta = pkg.ReadSingle(), m_smooth = pkg.ReadBool(), m_square = pkg.ReadBool(),
                m_paintCleared = pkg.ReadBool(), m_paintHeightCheck = pkg.ReadBool(), m_paintType = (TerrainModifier.PaintType)pkg.ReadInt(),
                m_paintRadius = pkg.ReadSingle(), m_paintStrength = pkg.ReadSingle(), m_paintExp = pkg.ReadSingle(),
                m_halfOffset = pkg.ReadBool(), m_rotation = pkg.ReadBool(), m_sides = pkg.ReadBool(),
            };
        }
    }
}
