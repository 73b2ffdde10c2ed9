/*
 * Brings a dropped hammer back to the player. TryBegin picks the nearest usable hammer on the
 * ground within the configured range, checking the registry's tracked drop first and otherwise
 * scanning every ItemDrop in the scene. It hands the hammer to MjolnirWorldItemSummon along with a
 * callback. When the flight ends, the callback Complete picks the item up, marks it as held and
 * clears world tracking. worldItemSummon is the only state kept, and it is dropped on completion
 * or once Unity has destroyed the object.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class SummonAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.summon";
        private MjolnirWorldItemSummon worldItemSummon;

        public string Id => AbilityId;
        /// <summary>
        /// Uses Unity's overloaded bool as well as the null test, so a destroyed summon object no
        /// longer counts as active.
        /// </summary>
        public bool IsActive => worldItemSummon != null && worldItemSummon;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            return player != null && player && !IsActive && context.Config.EnableSummon.Value;
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableSummon.Value)
            {
                return AbilityStartResult.Blocked;
            }
            if (!TryBegin(context, player))
            {
                return AbilityStartResult.Rejected;
            }
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Returns true without starting a new summon if one is already running.
        /// </summary>
        internal bool TryBegin(MjolnirAbilityContext context, Player player)
        {
            if (worldItemSummon != null && worldItemSummon)
            {
                return true;
            }
            ItemDrop selected = null;
            // Compares squared distances so no square root is needed. For example, a 30-unit range
            // becomes 900, and each selected candidate narrows the limit to its own distance.
            float nearestSqrRange = context.Config.LightningSummonDistance.Value * context.Config.LightningSummonDistance.Value;
            if (context.Registry.TryGetWorldDrop(out ItemDrop current) && current != null && current)
            {
                float sqrDistance = Vector3.SqrMagnitude(current.transform.position - player.transform.position);
                // The registry's tracked drop is used only if it is strictly inside the range and
                // the player passes the worthiness check.
                if (sqrDistance < nearestSqrRange && context.Worthiness.CanUse(player, current.m_itemData, false, false))
                {
                    selected = current;
                    nearestSqrRange = sqrDistance;
                }
            }
            // The scene-wide scan runs only when the tracked drop did not qualify, and it keeps
            // the nearest hammer that passes the same range and worthiness rules.
            if (selected == null)
            {
                foreach (ItemDrop candidate in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (candidate == null || !MjolnirItemIdentity.IsMjolnir(candidate.m_itemData))
                    {
                        continue;
                    }
                    float sqrDistance = Vector3.SqrMagnitude(candidate.transform.position - player.transform.position);
                    if (sqrDistance < nearestSqrRange && context.Worthiness.CanUse(player, candidate.m_itemData, false, false))
                    {
                        selected = candidate;
                        nearestSqrRange = sqrDistance;
                    }
                }
            }
            if (selected == null)
            {
                return false;
            }
            MjolnirAnimationDriver animation = context.Host.EnsureAnimation(player);
            context.Host.NextReturnSequence(true);
            worldItemSummon = MjolnirWorldItemSummon.Begin(
                player, selected, context.Config, animation,
                drop => Complete(context, drop));
            return true;
        }

        /// <summary>
        /// Runs when the summon finishes. It reads the host's current player instead of the player
        /// who started the summon. worldItemSummon is nulled first so the ability reads inactive
        /// even if pickup fails.
        /// </summary>
        private bool Complete(MjolnirAbilityContext context, ItemDrop drop)
        {
            Player player = context.Host.CurrentPlayer;
            worldItemSummon = null;
            if (player == null || !player || drop == null || !drop)
            {
                return false;
            }
            // The token is looked up only after a successful pickup. A null token covers both a
            // failed pickup and a hammer that can't be found afterwards.
            ItemDrop.ItemData token = player.Pickup(drop.gameObject, true, false)
                ? MjolnirAbilityCommon.FindToken(player)
                : null;
            if (token == null)
            {
                context.Messages.Show(player, "$msg_mjolnir_summon_failed");
                return false;
            }
            // Marks the picked-up item as held in its custom data before the registry completes
            // the catch.
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            context.Registry.CompleteCatch(token, player.GetInventory(), player);
            context.Host.ClearWorldTracking();
            MjolnirRestingSite.Current?.NotifyFirstSummon();
            return true;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            // Uses Unity's destroyed-object comparison to drop a reference whose object is already
            // gone.
            if (worldItemSummon != null && !worldItemSummon)
            {
                worldItemSummon = null;
            }
        }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        /// <summary>
        /// Only asks the summon to cancel and keeps the reference. Tick or Complete drops it later.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
            => worldItemSummon?.CancelSummon();

        /// <summary>
        /// Cancels the summon and drops the reference at once, so IsActive is false straight away.
        /// </summary>
        internal void CancelAndClear()
        {
            worldItemSummon?.CancelSummon();
            worldItemSummon = null;
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { CancelAndClear(); }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir summon force cleanup failed: {exception}");
                worldItemSummon = null;
            }
        }
    }
}
