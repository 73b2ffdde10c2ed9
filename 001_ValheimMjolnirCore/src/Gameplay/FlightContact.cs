/*
 * Five flight contact kinds, with None as the zero default value.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum FlightContact
    {
        None,
        Glancing,
        Direct,
        Obstruction,
        Ground
    }
}
