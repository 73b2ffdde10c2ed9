/*
 * A prefix on all character damage. It first cancels fall damage to a player the flight ability
 * protects, then lets the ability controller add melee lightning to any hit. For a melee hit by a
 * player holding the hammer in the right hand, it can turn the hit into a one-shot kill. When the
 * local player makes such a hit on a hostile target, it adds stored guard energy, multiplies by
 * empowerment and scales for crowds. The worthiness bonus is offered for every player attacker.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Adds optional lightning to authoritative hammer strikes.
/// </summary>
/// <remarks>
/// Character.Damage is shared by all actors, so the hammer-specific branches are tied to a player
/// attacker and a currently equipped physical Mjolnir.
/// </remarks>
[HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
internal static class ImbuementDamagePatch
{
    [HarmonyPrefix]
    private static bool AddLocalMeleeLightning(Character __instance, HitData hit)
    {
        if (__instance is Player player
            && hit.m_hitType == HitData.HitType.Fall
            && MjolnirAbilityController.Current is { } fallProtection
            && fallProtection.ProtectsFromFlightFallDamage(player))
        {
            // Returning false skips the game's damage method entirely, so no fall damage is
            // applied.
            return false;
        }

        MjolnirAbilityController.Current?.ApplyMeleeLightning(__instance, hit);

        if (hit.GetAttacker() is not Player attacker)
        {
            return true;
        }

        var weapon = attacker.RightItem;
        var isOwnedMeleeHit = !hit.m_ranged && weapon is not null && MjolnirItemIdentity.IsMjolnir(weapon);
        var oneShotKill = isOwnedMeleeHit && MjolnirAbilityController.Current?.Config.OneShotKill.Value == true;
        if (oneShotKill)
        {
            hit.m_damage.m_blunt = 99999f;
            hit.m_damage.m_lightning = 99999f;
            hit.m_toolTier = 10;
        }

        // Crowd interactions are hostile-only, player-only and weapon-verified. Charge remains
        // generic and outside this guard by `ApplyMeleeLightning`.
        if (isOwnedMeleeHit
            && attacker == Player.m_localPlayer
            && __instance is not null
            && MjolnirAbilityCommon.IsHostile(attacker, __instance))
        {
            // Guard energy is consumed only here, and it is added before the empowerment
            // multiplier, so it is scaled too. For example, blunt 50, lightning 10 and 20 stored
            // energy at 1.5 give blunt 75 and lightning 45.
            var guardedEnergy = MjolnirAbilityController.Current?.ConsumeGuardStoredEnergy() ?? 0f;
            if (guardedEnergy > 0f)
            {
                hit.m_damage.m_lightning += guardedEnergy;
                // The "0" format rounds the released energy to whole units, so 12.6 shows as 13.
                attacker.Message(
                    MessageHud.MessageType.Center,
                    string.Format(MjolnirPowerNames.Localize("$msg_mjolnir_guard_release"), guardedEnergy.ToString("0")));
            }

            var empowermentDamage = MjolnirAbilityController.Current?.Empowerment.Damage ?? 1f;
            // Without a controller the factor is 1, which leaves damage unchanged.
            if (empowermentDamage > 1f)
            {
                hit.m_damage.m_blunt *= empowermentDamage;
                hit.m_damage.m_lightning *= empowermentDamage;
            }

            if (!oneShotKill)
            {
                // Crowd scaling is skipped on a one-shot kill, so its fixed damage stays as set.
                MjolnirDamageScaling.ApplyCrowdScale(hit);
            }
        }

        // Runs for every player attacker, including ranged and non-hammer hits, and
        // isOwnedMeleeHit tells the service which kind of hit it was.
        MjolnirWorthinessService.Current?.ApplyDamageBonus(attacker, hit, isOwnedMeleeHit);
        return true;
    }
}
