/*
 * Who holds a lightning trail; None while it is free.
 */
namespace ValheimMjolnir.Presentation
{
    internal enum MjolnirTrailOwner
    {
        None,
        Ability,
        Flight
    }
}
