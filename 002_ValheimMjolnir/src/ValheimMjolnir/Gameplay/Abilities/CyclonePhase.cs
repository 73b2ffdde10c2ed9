/*
 * What the cyclone is doing; None while it is not running.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum CyclonePhase
    {
        None,
        Orbiting,
        Chaining
    }
}
