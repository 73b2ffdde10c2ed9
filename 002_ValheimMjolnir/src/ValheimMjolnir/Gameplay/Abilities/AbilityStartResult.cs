/*
 * The answer to an ability's Start: it started, or the first reason it did not.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum AbilityStartResult
    {
        Started,
        Rejected,
        Blocked,
        InvalidState,
        NotUnlocked,
        InsufficientStamina
    }
}
