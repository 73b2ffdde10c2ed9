/*
 * Runs a held guard stance for the Mjolnir item that cuts incoming damage from the front and can
 * bank energy for later use. Start checks the enable flag, ability conflicts, worthiness, tier
 * unlock and a small stamina floor, then commits a BeginGuard authority command before it starts
 * the stamina drain, the pose and the remote announcement. TickInput starts the guard on a key
 * press and cancels it once the key, the held item or the throw state no longer fits, and Tick
 * ends it when the owner or token changes. TryGuard is called for each incoming hit. Every exit
 * path goes through Complete, which tears down each part on its own and sends CompleteGuard.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class GuardAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.guard";
        private const string DrainId = "mjolnir.guard.drain";
        /// <summary>
        /// A non-null owner marks the guard as running; token is the item it was started with and
        /// is compared against the right hand in Tick.
        /// </summary>
        private Player owner;
        private ItemDrop.ItemData token;
        private float startedAt;
        /// <summary>
        /// Complete does not clear this value, so energy carries over between guards until
        /// ConsumeStoredEnergy or ResetStoredEnergy zeroes it.
        /// </summary>
        private float storedEnergy;
        private MjolnirAuthorityPreview authorityPreview;

        public string Id => AbilityId;
        /// <summary>
        /// The second check uses Unity's overloaded bool, so a destroyed Player also counts as
        /// inactive.
        /// </summary>
        public bool IsActive => owner != null && owner;
        internal float StoredEnergy => storedEnergy;
        /// <summary>
        /// This reads and clears in one step, so banked energy can be spent only once; later calls
        /// return 0 until more is absorbed.
        /// </summary>
        internal float ConsumeStoredEnergy() { float value = storedEnergy; storedEnergy = 0f; return value; }
        internal void ResetStoredEnergy() => storedEnergy = 0f;

        public bool CanStart(MjolnirAbilityContext context)
        {
            return context.Config.EnableGuard.Value && !IsActive
                && context.HasHeldToken
                && AbilityConflictRules.CanStart(AbilityId,
                    context.State.Ability, context.State.Hammer);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            if (!CanStart(context) || context.Player == null || context.Token == null)
                return AbilityStartResult.Blocked;
            if (!context.Worthiness.CanUse(context.Player, context.Token, true, true) || !context.IsTierUnlocked(AbilityId))
            {
                context.ShowTierRefusal(context.Player, AbilityId);
                return AbilityStartResult.NotUnlocked;
            }
            // The 0.01 check only makes sure there is some stamina left; the real cost is the
            // per-second drain plus a fee for each hit absorbed.
            if (!context.Stamina.CanPay(context.Player, 0.01f))
                return AbilityStartResult.InsufficientStamina;
            // The preview is abandoned on refusal or committed below; Complete later sends
            // CompleteGuard to pair with this BeginGuard.
            authorityPreview = context.Authority.Preview(context.Token, Core.State.MjolnirCommand.BeginGuard, "guard-start");
            if (!authorityPreview.ShouldProceed)
            {
                context.Authority.Abandon(authorityPreview, "guard-blocked");
                authorityPreview = null;
                return AbilityStartResult.Blocked;
            }

            // These fields are set before Commit so that, if a later step throws, Complete still
            // sees the token and sends the matching CompleteGuard.
            owner = context.Player;
            token = context.Token;
            startedAt = Time.time;
            try
            {
                context.Authority.Commit(authorityPreview);
                context.Stamina.BeginDrain(DrainId,
                    context.Config.GuardStaminaPerSecond.Value);
                context.Host.EnsureAnimation(owner).BeginGuard();
                Networking.MjolnirNetService.Current?.AnnounceGuard(token, owner, true);
                context.Logger.LogDebug("Mjolnir Guard entered; authority, drain, pose, and remote presentation are active.");
                return AbilityStartResult.Started;
            }
            catch
            {
                // Any failure after this point unwinds the drain, pose, announcement and authority
                // together, and the caller sees InvalidState.
                Complete(context);
                return AbilityStartResult.InvalidState;
            }
        }

        internal void TickInput(MjolnirAbilityContext context,
            Player player)
        {
            // IsDown fires on the press edge, so a held key does not restart the guard after it
            // has been cancelled.
            if (!IsActive && context.Input.IsDown(context.Input.Guard))
                Start(context);
            if (!IsActive)
                return;
            // Once active, the guard holds only while this player keeps the Guard key pressed, can
            // still continue a throw, and keeps a Mjolnir in the right hand.
            if (owner != player || !context.Input.IsPressed(context.Input.Guard)
                || !MjolnirAbilityCommon.CanContinueThrow(player)
                || player.RightItem == null
                || !Items.MjolnirItemIdentity.IsMjolnir(player.RightItem))
                Cancel(context, AbilityCancelReason.Conflict);
        }

        internal bool TryGuard(MjolnirAbilityContext context, Player player,
            HitData hit)
        {
            MjolnirConfig config = context.Config;
            Services.MjolnirStaminaService stamina = context.Stamina;
            if (!IsActive || owner != player ||
                hit.m_hitType == HitData.HitType.Fall)
                return false;

            // With a live attacker, the direction points toward the attacker. Otherwise it reduces
            // to -m_dir, pointing back where the hit came from.
            Character attacker = hit.GetAttacker();
            Vector3 incomingDirection = (attacker != null && attacker
                ? attacker.transform.position
                : player.transform.position - hit.m_dir)
                - player.transform.position;
            incomingDirection.y = 0f;
            // Vertical offset is dropped first, so a hit from almost straight above or below
            // (under 0.1 m horizontal) is not guarded.
            if (incomingDirection.sqrMagnitude < 0.01f)
                return false;
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            // GuardAngle is the full cone width: at 120, hits within 60° on either side of facing
            // are guarded.
            if (Vector3.Angle(facing, incomingDirection) >
                config.GuardAngle.Value * 0.5f)
                return false;
            // If the player cannot pay for the hit, the guard ends and this hit passes through
            // with no reduction.
            if (!stamina.TryPay(player, config.GuardAbsorptionStamina.Value))
            {
                Complete(context);
                return false;
            }

            // Example: mitigation 0.6 gives a physical factor of 0.4. With an elemental multiplier
            // of 0.5, fire, frost, poison and spirit get 1 - 0.3 = 0.7.
            float finalMitigation = 1f - Mathf.Clamp01(
                config.GuardMitigation.Value);
            float magicMitigation = 1f - Mathf.Clamp01(
                config.GuardMitigation.Value * config.GuardElementalMultiplier.Value);
            float lightningMitigation = 1f - Mathf.Clamp01(
                config.GuardMitigation.Value * config.GuardLightningMultiplier.Value);
            // bossScale blends from no reduction (0) to full reduction (1). For a boss with
            // multiplier 0.5, physical damage is scaled by Lerp(1, 0.4, 0.5) = 0.7. Non-bosses
            // always get the full factor.
            float bossScale = attacker != null && attacker.IsBoss()
                ? Mathf.Clamp01(config.GuardBossMultiplier.Value) : 1f;
            float before = TotalDamage(hit);
            hit.m_damage.m_blunt *= Mathf.Lerp(1f, finalMitigation, bossScale);
            hit.m_damage.m_slash *= Mathf.Lerp(1f, finalMitigation, bossScale);
            hit.m_damage.m_pierce *= Mathf.Lerp(1f, finalMitigation, bossScale);
            hit.m_damage.m_chop *= Mathf.Lerp(1f, finalMitigation, bossScale);
            hit.m_damage.m_pickaxe *= Mathf.Lerp(1f, finalMitigation, bossScale);
            hit.m_damage.m_lightning *= Mathf.Lerp(1f, lightningMitigation, bossScale);
            hit.m_damage.m_fire *= Mathf.Lerp(1f, magicMitigation, bossScale);
            hit.m_damage.m_frost *= Mathf.Lerp(1f, magicMitigation, bossScale);
            hit.m_damage.m_poison *= Mathf.Lerp(1f, magicMitigation, bossScale);
            hit.m_damage.m_spirit *= Mathf.Lerp(1f, magicMitigation, bossScale);
            float absorbed = before - TotalDamage(hit);
            // In the perfect window, absorbed damage times the conversion is added up to the cap.
            // Example: stored 80, absorbed 40, conversion 0.5, cap 100 gives 100. At the cap
            // nothing grows, so no message is shown.
            if (Time.time - startedAt <= config.GuardPerfectWindow.Value && absorbed > 0f)
            {
                float previous = storedEnergy;
                storedEnergy = Mathf.Min(Mathf.Max(0f, config.GuardChargeCap.Value), storedEnergy + absorbed * Mathf.Max(0f, config.GuardChargeConversion.Value));
                if (storedEnergy > previous) player.Message(MessageHud.MessageType.Center, string.Format(Presentation.MjolnirPowerNames.Localize("$msg_mjolnir_perfect_guard"), storedEnergy.ToString("0"), config.GuardChargeCap.Value.ToString("0")));
            }
            return true;
        }

        /// <summary>
        /// Sums the ten damage types that TryGuard scales and floors the result at zero, so
        /// absorbed is the drop across exactly those types.
        /// </summary>
        private static float TotalDamage(HitData hit)
        {
            return Mathf.Max(0f, hit.m_damage.m_blunt + hit.m_damage.m_slash
                + hit.m_damage.m_pierce + hit.m_damage.m_chop
                + hit.m_damage.m_pickaxe + hit.m_damage.m_fire
                + hit.m_damage.m_frost + hit.m_damage.m_lightning
                + hit.m_damage.m_poison + hit.m_damage.m_spirit);
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            // A local copy tells an inactive guard (null) apart from a destroyed player, which the
            // Unity bool check below catches.
            Player activeOwner = owner;
            if (activeOwner == null)
                return;
            // The guard ends if the player is destroyed, the context switches player, input is not
            // accepted, or the right-hand item differs from the guarded token.
            if (!activeOwner || context.Player != activeOwner
                || !context.AcceptsGameplayInput ||
                activeOwner.RightItem != token || token == null
                || !Items.MjolnirItemIdentity.IsMjolnir(token))
                Complete(context);
        }

        public void FixedTick(MjolnirAbilityContext context,
            float fixedDeltaTime) { }
        /// <summary>
        /// Release, Cancel and ForceCleanup all end the same way, and the cancel reason is not
        /// used.
        /// </summary>
        public void Release(MjolnirAbilityContext context) => Complete(context);
        public void Cancel(MjolnirAbilityContext context,
            AbilityCancelReason reason) => Complete(context);
        public void ForceCleanup(MjolnirAbilityContext context) => Complete(context);

        /// <summary>
        /// Fields are cleared first. A repeat call on an inactive guard still stops the drain and
        /// ends the pose, but sends no announcement and no CompleteGuard.
        /// </summary>
        private void Complete(MjolnirAbilityContext context)
        {
            Player completedOwner = owner;
            ItemDrop.ItemData completedToken = token;
            owner = null;
            token = null;
            startedAt = 0f;
            // The start preview was already committed, so it is just dropped here rather than
            // abandoned.
            authorityPreview = null;
            try { context.Stamina.StopDrain(DrainId); }
            catch (Exception exception)
            { context.Logger.LogWarning($"Mjolnir Guard stamina cleanup failed: {exception}"); }
            try { context.Host.Animation?.EndGuard(); }
            catch (Exception exception)
            { context.Logger.LogWarning($"Mjolnir Guard pose cleanup failed: {exception}"); }
            try
            {
                if (completedOwner != null && completedOwner && completedToken != null)
                    Networking.MjolnirNetService.Current?.AnnounceGuard(completedToken, completedOwner, false);
            }
            catch (Exception exception)
            { context.Logger.LogWarning($"Mjolnir Guard remote cleanup failed: {exception}"); }
            try
            {
                if (completedToken != null)
                {
                    // CompleteGuard goes through its own preview, and a rejected preview is
                    // abandoned instead of committed.
                    var completion = context.Authority.Preview(completedToken, Core.State.MjolnirCommand.CompleteGuard, "guard-complete");
                    if (completion.ShouldProceed) context.Authority.Commit(completion);
                    else context.Authority.Abandon(completion, "guard-complete-rejected");
                }
            }
            catch (Exception exception) { context.Logger.LogWarning($"Mjolnir Guard authority cleanup failed: {exception}"); }
            if (completedOwner != null)
                context.Logger.LogDebug("Mjolnir Guard exited and released all runtime state.");
        }
    }
}
