/*
 * The material a hammer strike lands on; sent over the network as a byte, so members keep their order.
 */
namespace ValheimMjolnir.Gameplay
{
    internal enum MjolnirImpactMaterial
    {
        Terrain,
        LightWood,
        CoreWood,
        HeavyWood,
        Stone,
        ReinforcedStone,
        BlackMarble,
        IronReinforced,
        Metal,
        Ship,
        Creature,
        Protected,
        Indestructible
    }
}
