/*
 * Five subject categories, with Hostile as the zero default value.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum FearSubject
    {
        Hostile,
        Tamed,
        Boss,
        Player,
        Nearby
    }
}
