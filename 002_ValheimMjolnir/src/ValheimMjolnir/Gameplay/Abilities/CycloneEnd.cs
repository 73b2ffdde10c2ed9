/*
 * How a cyclone ended: its full run, spent charge, or an interruption.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum CycloneEnd
    {
        Completed,
        Exhausted,
        Interrupted
    }
}
