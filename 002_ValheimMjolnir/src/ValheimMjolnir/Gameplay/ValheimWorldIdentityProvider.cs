/*
 * Reads the current world's UID from ZNet's non-public m_world field through Harmony reflection,
 * and treats 0 as no world.
 */
using System.Reflection;
using HarmonyLib;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// The current world's UID is the save identity, not the login character. While no world is
/// known the provider reports not-ready rather than fabricating an identity.
/// </summary>
internal sealed class ValheimWorldIdentityProvider : IMjolnirWorldIdentityProvider
{
    private static readonly FieldInfo? WorldField = AccessTools.Field(typeof(ZNet), "m_world");

    public bool TryGetCurrentWorldUid(out long worldUid)
    {
        ZNet network = ZNet.instance;
        worldUid = network == null ? 0L : ReadWorldUid(network);
        return worldUid != 0L;
    }

    internal static long ReadWorldUid(ZNet network)
    {
        if (WorldField == null) { return 0L; }
        // The field's static flag decides whether the instance is passed. A missing field, a null
        // world or a non-World value all yield 0, which TryGetCurrentWorldUid reports as not
        // ready.
        World? world = WorldField.GetValue(WorldField.IsStatic ? null : network) as World;
        return world?.m_uid ?? 0L;
    }
}
