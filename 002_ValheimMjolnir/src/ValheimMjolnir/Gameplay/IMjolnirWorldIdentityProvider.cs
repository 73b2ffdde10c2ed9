/*
 * Tells which world is loaded, by its save UID; false while no world is known.
 */
namespace ValheimMjolnir.Gameplay;

internal interface IMjolnirWorldIdentityProvider
{
    bool TryGetCurrentWorldUid(out long worldUid);
}
