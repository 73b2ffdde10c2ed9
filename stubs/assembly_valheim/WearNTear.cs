// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.

/// <summary>A building piece's wear: its material and health; every damage type counts and the piece breaks at zero.</summary>
public partial class WearNTear : ValheimStandIn.StructureHealth
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public MaterialType m_materialType;
    public float m_health = 100f;

    protected override float MaxHealth => m_health;
    protected override float DamageFrom(HitData hit) => hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
}
