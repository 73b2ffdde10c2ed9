using HarmonyLib;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Adds the equipped hammer's lightning to player melee hits.
    ///
    /// Fall damage is cancelled while flight protects the player. Every hit gets the ability
    /// controller's melee lightning. A local player's melee hit with the hammer on a hostile
    /// character also releases stored guard energy, takes the empowerment damage multiplier and,
    /// unless it is a one-shot kill, the crowd scaling. Projectiles keep vanilla damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
    internal static class ImbuementDamagePatch
    {
        [HarmonyPrefix]
        private static bool AddLocalMeleeLightning(Character __instance, HitData hit)
        {
            if (__instance is Player targetPlayer && hit.m_hitType == HitData.HitType.Fall
                && (MjolnirAbilityController.Current?.ProtectsFromFlightFallDamage(targetPlayer) ?? false))
            {
                // Returning false cancels the whole Damage call, not just its fall part.
                return false;
            }

            // This runs on every hit, before the attacker check, including hits from creatures.
            MjolnirAbilityController.Current?.ApplyMeleeLightning(__instance, hit);

            var attacker = hit.GetAttacker() as Player;
            if (attacker == null)
            {
                return true;
            }

            // Only the right-hand item is checked.
            ItemDrop.ItemData weapon = attacker.RightItem;
            bool hammerMeleeHit = !hit.m_ranged
                && weapon != null
                && ValheimMjolnir.Items.MjolnirItemIdentity.IsMjolnir(weapon);
            bool oneShot = hammerMeleeHit
                && (MjolnirAbilityController.Current?.Config.OneShotKill.Value ?? false);
            if (oneShot)
            {
                hit.m_damage.m_blunt = 99999f;
                hit.m_damage.m_lightning = 99999f;
                // Both damage types are set to 99999 and the tool tier to 10, so the hit cannot
                // fall short.
                hit.m_toolTier = 10;
            }

            if (hammerMeleeHit && attacker == Player.m_localPlayer
                && __instance is Character victim
                && ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.IsHostile(attacker, victim))
            {
                // Stored guard energy is consumed on every local hammer hit against a hostile
                // target.
                float stored = MjolnirAbilityController.Current?.ConsumeGuardStoredEnergy() ?? 0f;
                if (stored > 0f)
                {
                    hit.m_damage.m_lightning += stored;
                    attacker.Message(MessageHud.MessageType.Center,
                        string.Format(ValheimMjolnir.Presentation.MjolnirPowerNames.Localize("$msg_mjolnir_guard_release"), stored.ToString("0")));
                }
                // The multiplier applies after the stored energy is added, so that energy is
                // scaled too. Lightning 20 plus stored 30 at 1.5 gives 75.
                float maximumBonus = MjolnirAbilityController.Current?.Empowerment.Damage ?? 1f;
                if (maximumBonus > 1f)
                {
                    hit.m_damage.m_blunt *= maximumBonus;
                    hit.m_damage.m_lightning *= maximumBonus;
                }

                if (!oneShot)
                {
                    // A one-shot hit skips crowd scaling, so its pinned damage is not reduced.
                    MjolnirDamageScaling.ApplyCrowdScale(hit);
                }
            }

            // The worthiness bonus runs last, on every hit with a player attacker.
            ValheimMjolnir.Worthiness.MjolnirWorthinessService
                .Current?.ApplyDamageBonus(attacker, hit, hammerMeleeHit);

            return true;
        }
    }
}
