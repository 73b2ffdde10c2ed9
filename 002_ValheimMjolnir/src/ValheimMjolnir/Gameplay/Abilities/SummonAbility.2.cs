/*
 * Pulls a Mjolnir lying in the world toward the player. TryBegin looks for the closest usable drop
 * within the configured distance, checking the registry's tracked drop first and scanning every
 * ItemDrop in the scene only when that one is not chosen. It then starts a MjolnirWorldItemSummon
 * whose callback, Complete, picks the item up and marks it held. The summon reference is the only
 * state. It counts as active only while it is a live Unity object, and Tick drops it once that
 * object has been destroyed.
 */
using System;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class SummonAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.summon";

        private MjolnirWorldItemSummon worldItemSummon;

        public string Id => AbilityId;
        /// <summary>
        /// Uses Unity's object truth test, so a summon that has been destroyed counts as inactive
        /// even though the reference is still set.
        /// </summary>
        public bool IsActive => worldItemSummon != null && worldItemSummon;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            return player is not null && player && !IsActive && context.Config.EnableSummon.Value;
        }

        // Reports a refusal explicitly when no summon could begin.
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player is null || !player) { return AbilityStartResult.InvalidState; }
            if (!context.Config.EnableSummon.Value) { return AbilityStartResult.Blocked; }
            // Rejected here means no target was found in range.
            if (!TryBegin(context, player)) { return AbilityStartResult.Rejected; }
            return AbilityStartResult.Started;
        }

        // Begins a summon toward the nearest usable Mjolnir lying in the world within range,
        // preferring the tracked world drop.
        internal bool TryBegin(MjolnirAbilityContext context, Player player)
        {
            // A summon is already underway; report it as begun.
            if (worldItemSummon != null && worldItemSummon) { return true; }

            ItemDrop target = null;
            // Distances are compared squared. For example, a range of 30 gives 900, so a drop 20
            // units away (400) qualifies.
            float closest = context.Config.LightningSummonDistance.Value * context.Config.LightningSummonDistance.Value;
            if (context.Registry.TryGetWorldDrop(out ItemDrop worldDrop) && worldDrop is not null && worldDrop)
            {
                float distance = UnityEngine.Vector3.SqrMagnitude(worldDrop.transform.position - player.transform.position);
                // The tracked drop has to be both in range and usable by this player. Otherwise
                // the scene scan below runs.
                if (distance < closest && context.Worthiness.CanUse(player, worldDrop.m_itemData))
                {
                    target = worldDrop;
                    closest = distance;
                }
            }

            // The scene-wide scan can see the tracked drop again, and the same checks apply to it
            // there.
            if (target == null)
            {
                ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None);
                foreach (ItemDrop drop in drops)
                {
                    if (drop == null || !ValheimMjolnir.Items.MjolnirItemIdentity.IsMjolnir(drop.m_itemData)) { continue; }
                    float distance = UnityEngine.Vector3.SqrMagnitude(drop.transform.position - player.transform.position);
                    // The comparison is strict, so on equal distances the earlier candidate is
                    // kept.
                    if (distance >= closest || !context.Worthiness.CanUse(player, drop.m_itemData)) { continue; }
                    target = drop;
                    closest = distance;
                }
            }

            if (target == null) { return false; }

            ValheimMjolnir.Presentation.MjolnirAnimationDriver animation = context.Host.EnsureAnimation(player);
            context.Host.NextReturnSequence(instant: true);
            // The callback captures this context, and Complete runs whenever the summon reports
            // its arrival.
            worldItemSummon = MjolnirWorldItemSummon.Begin(player, target, context.Config, animation, drop => Complete(context, drop));
            return true;
        }

        // Called by the summon when it arrives; seats the summoned Mjolnir in the player's hand.
        private bool Complete(MjolnirAbilityContext context, ItemDrop drop)
        {
            Player player = context.Host.CurrentPlayer;
            // The reference is cleared before any check, so a failed completion still ends the
            // active summon.
            worldItemSummon = null;
            if (player is null || !player || drop is null || !drop) { return false; }

            // A token is looked up only when Pickup succeeds. A failed pickup or a missing token
            // shows the failure message.
            ItemDrop.ItemData token = player.Pickup(drop.gameObject, true, false) ? MjolnirAbilityCommon.FindToken(player) : null;
            if (token is null) { context.Messages.Show(player, "$msg_mjolnir_summon_failed"); return false; }

            // The held state is written to the token before CompleteCatch runs.
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            context.Registry.CompleteCatch(token, player.GetInventory(), player);
            context.Host.ClearWorldTracking();
            MjolnirRestingSite.Current?.NotifyFirstSummon();
            return true;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            // Once the Unity object has been destroyed, the stale reference is released here.
            if (worldItemSummon != null && !worldItemSummon) { worldItemSummon = null; }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        /// <summary>
        /// Cancel keeps the reference and relies on Tick to drop it later, while CancelAndClear
        /// releases it at once.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) { worldItemSummon?.CancelSummon(); }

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
                // If CancelSummon throws, the reference is still dropped, so IsActive becomes
                // false.
                worldItemSummon = null;
            }
        }
    }
}
