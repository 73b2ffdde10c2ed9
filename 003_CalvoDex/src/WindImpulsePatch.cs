using System;
using HarmonyLib;
using MT.Magia;

namespace CalvoDex;

/// <summary>
/// Adds the selected element's strike to the Wind Impulse / Wind Boost dash VFX. In Replace mode
/// the wind VFX is skipped whenever the strike was spawned, that is, when its ring is equipped.
/// </summary>
[HarmonyPatch(typeof(WindImpulseVfx), nameof(WindImpulseVfx.Spawn))]
internal static class WindImpulsePatch
{
    private static bool Prefix(Player player)
    {
        bool spawned = CalvoDexPlugin.TrySpawnElementStrike(player);
        return !(spawned && string.Equals(CalvoDexPlugin.Mode.Value, "Replace", StringComparison.OrdinalIgnoreCase));
    }
}
