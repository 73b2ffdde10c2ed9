/*
 * Hooks Valheim's incoming-damage RPC so that, for the local player only, the current Mjolnir
 * ability controller can cancel fall damage during flight, adjust the hit through passives, guard
 * it and be notified of it. It also reads the current world's uid by reflection. Harmony applies
 * the prefix only if Prepare accepts the resolved RPC_Damage overload.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirIncomingDamagePatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            // The returned bool decides whether Harmony applies this class's patches. The guard
            // gets a label and the method lookup result.
            return MjolnirHarmonyGuard.Require(
                "owner-local incoming damage",
                AccessTools.Method(
                    typeof(Character),
                    "RPC_Damage",
                    new Type[] { typeof(long), typeof(HitData) }));
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage",
            new Type[] { typeof(long), typeof(HitData) })]
        [HarmonyPrefix]
        private static bool ApplyOwnerLocalDefenses(
            Character __instance, HitData hit)
        {
            Player player = __instance as Player;
            // Non-player characters and remote players pass through untouched, and returning true
            // lets the original RPC_Damage run.
            if (object.ReferenceEquals(player, null) ||
                player != Player.m_localPlayer) return true;

            // Returning false skips the original method, so the fall hit is dropped entirely.
            if (hit.m_hitType == HitData.HitType.Fall &&
                MjolnirAbilityController.Current != null &&
                MjolnirAbilityController.Current.ProtectsFromFlightFallDamage(
                    player)) return false;

            // These three calls share one hit object, so each later call sees whatever earlier
            // ones changed in it.
            MjolnirAbilityController.Current?.Passives.ApplyIncoming(player, hit);
            MjolnirAbilityController.Current?.TryGuardIncomingDamage(player, hit);
            MjolnirAbilityController.Current?.NotifyIncomingDamage(player, hit);
            return true;
        }
    }

    internal sealed class ValheimWorldIdentityProvider :
        IMjolnirWorldIdentityProvider
    {
        private static readonly FieldInfo WorldField =
            AccessTools.Field(typeof(ZNet), "m_world");

        public bool TryGetCurrentWorldUid(out long worldUid)
        {
            ZNet network = ZNet.instance;
            worldUid = network == null ? 0L : ReadWorldUid(network);
            // Zero doubles as "unknown", so a world whose uid is 0 is reported as unavailable.
            return worldUid != 0L;
        }

        internal static long ReadWorldUid(ZNet network)
        {
            if (WorldField == null) return 0L;
            // A value that is not a World also yields 0.
            World world = WorldField.GetValue(
                WorldField.IsStatic ? null : network) as World;

            return world == null ? 0L : world.m_uid;
        }
    }
}
