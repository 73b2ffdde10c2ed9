/*
 * Applies the local player's hammer defences to incoming hits through a prefix on
 * Character.RPC_Damage. Fall hits covered by flight-fall protection are dropped entirely; all
 * others pass through passives, guarding and notification in turn before the game handles them.
 */
using HarmonyLib;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirIncomingDamagePatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return MjolnirHarmonyGuard.Require(
                "owner-local incoming damage",
                AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }));
        }

        // Ownership admits only the player running this local simulation. Multiplayer validation remains with
        // Valheim ownership, Ward/PrivateArea ownership, faction/pvp rules, and HitData.m_attacker provenance.
        [HarmonyPatch(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) })]
        [HarmonyPrefix]
        private static bool ApplyOwnerLocalDefenses(Character __instance, HitData hit)
        {
            var player = __instance as Player;
            // Other characters and remote players go to the game unchanged.
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            if (hit.m_hitType == HitData.HitType.Fall)
            {
                var protection = MjolnirAbilityController.Current;
                if (protection != null && protection.ProtectsFromFlightFallDamage(player))
                {
                    // Returning false skips RPC_Damage for this hit, so no fall damage or hit
                    // handling follows.
                    return false;
                }
            }

            // All three receive the same HitData in this order, so guarding sees the hit after
            // passives have handled it; with no controller all three are skipped.
            MjolnirAbilityController.Current?.Passives.ApplyIncoming(player, hit);
            MjolnirAbilityController.Current?.TryGuardIncomingDamage(player, hit);
            MjolnirAbilityController.Current?.NotifyIncomingDamage(player, hit);
            return true;
        }
    }
}
