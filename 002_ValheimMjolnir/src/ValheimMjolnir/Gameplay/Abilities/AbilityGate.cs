/*
 * Decides whether a player may start a hammer ability. It checks, in order, that the held item is
 * a Mjolnir the player is worthy of, that nothing running conflicts with the ability or hammer
 * state, that the ability's tier is unlocked, and that its cooldown is ready. Refuse reports the
 * first failing reason and shows the tier or cooldown message. CanStart runs the same checks
 * silently as a yes-or-no query.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal static class AbilityGate
    {
        /// <summary>
        /// Returns null when the ability may start, otherwise the refusal. A missing or non-Mjolnir
        /// token fails before any message is shown. requireInventory and allowRecoverableDamage
        /// name the caller's situation; the checks below are the same either way.
        /// </summary>
        internal static AbilityStartResult? Refuse(
            MjolnirAbilityContext context,
            Player player,
            string abilityId,
            ItemDrop.ItemData token,
            bool bindIfAllowed = false,
            bool checkCooldown = true,
            bool requireInventory = false,
            bool allowRecoverableDamage = false)
        {
            if (token == null
                || !MjolnirItemIdentity.IsMjolnir(token)
                || !context.Worthiness.CanUse(player, token, bindIfAllowed, true))
            {
                return AbilityStartResult.NotUnlocked;
            }

            if (!AbilityConflictRules.CanStart(abilityId, context.State.Ability, context.State.Hammer))
            {
                return AbilityStartResult.Blocked;
            }

            if (!context.IsTierUnlocked(abilityId))
            {
                context.ShowTierRefusal(player, abilityId);
                return AbilityStartResult.NotUnlocked;
            }

            if (checkCooldown && !context.Cooldowns.IsReady(abilityId))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");
                return AbilityStartResult.Blocked;
            }
            return null;
        }

        /// <summary>
        /// Passes false for both worthiness flags, where Refuse passes the caller's bind flag and
        /// true. It shows no message on any failure. requireMotionlessHold and requireInventory
        /// name the caller's situation; the checks are the same either way.
        /// </summary>
        internal static bool CanStart(
            MjolnirAbilityContext context,
            Player player,
            string abilityId,
            ItemDrop.ItemData token,
            bool checkCooldown = true,
            bool requireMotionlessHold = false,
            bool requireInventory = false)
        {
            return token != null
                && MjolnirItemIdentity.IsMjolnir(token)
                && context.Worthiness.CanUse(player, token, false, false)
                && AbilityConflictRules.CanStart(
                    abilityId,
                    context.State.Ability,
                    context.State.Hammer)
                && context.IsTierUnlocked(abilityId)
                && (!checkCooldown || context.Cooldowns.IsReady(abilityId));
        }
    }
}
