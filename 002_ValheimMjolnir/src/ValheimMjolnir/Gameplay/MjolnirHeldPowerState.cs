/*
 * True only for a live, non-destroyed player who has held powers while a worthiness service
 * exists.
 */
using UnityEngine;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    internal static class MjolnirHeldPowerState
    {
        internal static bool IsActive(Player player)
        {
            var worthiness = MjolnirWorthinessService.Current;
            return player != null && player && worthiness != null && worthiness.HasHeldPowers(player);
        }
    }
}
