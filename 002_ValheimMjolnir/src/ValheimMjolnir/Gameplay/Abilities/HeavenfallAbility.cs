/*
 * Runs a dive from flight onto a ground point under the crosshair, with an area impact on landing.
 * Start requires the player to be the current flight owner and to pass the shared gate. It then
 * finds ground with the lightning ray, checks height and range, pays stamina, starts the cooldown,
 * stops flight and makes the body kinematic. Each Tick moves the player on a straight line from
 * launch to target and sphere-sweeps the step, so an obstacle ends the dive early at the hit
 * point. Land restores physics, clears the dive state, then applies damage and effects scaled by
 * launch height. Death, Cancel and ForceCleanup restore physics and clear state without any
 * impact.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class HeavenfallAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.heavenfall";
        private Player owner;
        private ItemDrop.ItemData token;
        private Vector3 launch;
        private Vector3 target;
        private float started;
        private float descentSeconds;
        private float heightScale;
        /// <summary>
        /// This holds the body's kinematic flag from before the dive, so Restore can put it back
        /// rather than force it off.
        /// </summary>
        private bool wasKinematic;
        private bool resolved;
        /// <summary>
        /// This buffer is reused by every sweep; SphereCastNonAlloc reports at most 16 hits, and
        /// any beyond that are dropped.
        /// </summary>
        private readonly RaycastHit[] sweepHits = new RaycastHit[16];
        private Presentation.MjolnirLoopingSound descent;

        public string Id => AbilityId;
        public bool IsActive => owner != null;
        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // Heavenfall can only begin while this player holds the host's flight, with no dive
            // already running.
            return player != null && player && owner == null
                && context.Config.EnableHeavenfall.Value
                && context.Host.FlightOwner == player
                && AbilityGate.CanStart(context, player, AbilityId,
                    player.RightItem, requireInventory: true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player) return AbilityStartResult.InvalidState;
            if (!context.Config.EnableHeavenfall.Value || owner != null) return AbilityStartResult.Rejected;
            if (context.Host.FlightOwner != player) return AbilityStartResult.Blocked;

            ItemDrop.ItemData item = player.RightItem;
            // The shared gate's refusal result is passed back unchanged.
            var refusal = AbilityGate.Refuse(context, player, AbilityId, item, requireInventory: true, allowRecoverableDamage: true);
            if (refusal.HasValue) return refusal.Value;
            if (!TryAcquireTarget(context, out Vector3 acquired))
            {
                context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
                return AbilityStartResult.InvalidState;
            }

            Vector3 origin = player.transform.position;
            // Height is the vertical drop and range is measured flat: at y 80 over ground at y 30,
            // the height is 50 whatever the horizontal gap.
            float height = origin.y - acquired.y;
            float horizontalDistance = Vector3.Distance(
                new Vector3(origin.x, 0f, origin.z),
                new Vector3(acquired.x, 0f, acquired.z));
            HeavenfallRejection rejection = HeavenfallMath.Validate(height,
                horizontalDistance,
                context.Config.HeavenfallMinimumHeight.Value,
                context.Config.HeavenfallMaximumHeight.Value,
                context.Config.HeavenfallRange.Value);
            if (rejection != HeavenfallRejection.None)
            {
                // An out-of-range target shows the busy message; every other rejection shows the
                // invalid-ground message.
                context.Messages.Show(player, rejection == HeavenfallRejection.OutOfRange
                    ? "$msg_mjolnir_busy" : "$msg_mjolnir_invalid_ground");
                return AbilityStartResult.Blocked;
            }
            if (!context.Stamina.CanPay(player, context.Config.HeavenfallStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            // Stamina and cooldown are spent here, and later failures in the effects do not refund
            // them.
            context.Stamina.Pay(player, context.Config.HeavenfallStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.HeavenfallCooldown.Value);
            owner = player;
            token = item;
            launch = origin;
            target = acquired;
            started = Time.time;
            // The floor of 0.05 s keeps the descent time positive even when the configured value
            // is zero or negative.
            descentSeconds = Mathf.Max(0.05f, context.Config.HeavenfallDescentSeconds.Value);
            heightScale = HeavenfallMath.HeightScale(height,
                context.Config.HeavenfallMinimumHeight.Value,
                context.Config.HeavenfallMaximumHeight.Value);
            resolved = false;
            context.Host.StopFlight(true, false);
            context.Host.BeginTouchdownProtection(player,
                context.Config.HeavenfallProtectionSeconds.Value);
            // A kinematic body with zero velocity stops physics from fighting the position that
            // Tick writes each frame.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                wasKinematic = body.isKinematic;
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            // Failures in the marker or sound are only logged, and the dive still counts as
            // started.
            try
            {
                Presentation.MjolnirEffects.CreateSlamRing(target, Vector3.up,
                    context.Config.HeavenfallRadius.Value, context.Config);
                Presentation.MjolnirEffects.CreateLightningBolt(origin, target,
                    context.Config, 1.1f);
                descent = Presentation.MjolnirLoopingSound.Attach(Core.Gameplay.MjolnirSoundCue.HeavenfallDescent,
                    player.transform, context.Config);
                // The descent sound starts silent and Tick raises its level with progress.
                descent?.SetLevel(0f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir Heavenfall marker failed: {exception}");
            }
            context.Logger.LogDebug($"Mjolnir Heavenfall committed from {height:0.0}m onto {target}.");
            return AbilityStartResult.Started;
        }

        private static bool TryAcquireTarget(MjolnirAbilityContext context,
            out Vector3 acquired)
        {
            acquired = default;
            if (!MjolnirAbilityCommon
                .TryGetCameraCrosshairRay(out Ray ray))
                return false;

            // The ray reaches as far as the maximum height plus the range, for example 60 + 40 =
            // 100 m.
            float maximumDistance = context.Config.HeavenfallMaximumHeight.Value
                + context.Config.HeavenfallRange.Value;
            RaycastHit[] hits = context.Impact.QueryLightningRay(ray.origin,
                ray.direction, maximumDistance, out int count);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance >= nearest)
                    continue;
                // A normal with y below 0.30 is a surface steeper than about 72.5°, so walls and
                // overhangs are skipped as landing points.
                if (hit.normal.y < 0.30f)
                    continue;
                if (context.Impact.ShouldIgnoreLightningCollider(hit.collider,
                    true))
                    continue;
                // The nearest hit that passes all the filters wins, so hit order in the array does
                // not matter.
                nearest = hit.distance;
                acquired = hit.point;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// This only previews the target; nothing is paid and no state changes.
        /// </summary>
        internal bool TryPreviewTarget(MjolnirAbilityContext context,
            out Vector3 point)
        {
            point = default;
            return owner == null
                && context.Config.EnableHeavenfall.Value
                && TryAcquireTarget(context, out point);
        }

        internal void TickInput(MjolnirAbilityContext context,
            Player player, bool modifierHeld)
        {
            // The dive uses the Lightning key only when the modifier is not held, and only when no
            // dive is running.
            if (!modifierHeld
                && context.Input.IsDown(context.Input.Lightning)
                && owner == null)
                Start(context);
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            Player player = owner;
            if (player == null) return;
            // A destroyed or dead owner ends the dive with physics restored and no impact.
            if (!player || player.IsDead())
            {
                Restore(context, player);
                Clear();
                return;
            }

            float elapsed = Time.time - started;
            float progress = HeavenfallMath.DescentProgress(elapsed, descentSeconds);
            // The path is a straight line from launch to target, and HeavenfallMath maps elapsed
            // time to progress along it.
            Vector3 next = Vector3.Lerp(launch, target, progress);
            descent?.SetLevel(progress);
            // This frame's step is swept before moving; a hit lands the player at the blocking
            // point instead of the target.
            if (TrySweepBlocked(player, next, out Vector3 blockedAt))
            {
                Land(context, player, blockedAt);
                return;
            }
            player.transform.position = next;
            // Landing at the target happens once HeavenfallMath reports that the descent time is
            // over.
            if (HeavenfallMath.HasLanded(elapsed, descentSeconds))
                Land(context, player, target);
        }

        private bool TrySweepBlocked(Player player, Vector3 next,
            out Vector3 blockedAt)
        {
            blockedAt = default;
            Vector3 from = player.transform.position;
            Vector3 delta = next - from;
            float distance = delta.magnitude;
            if (distance <= 0.001f) return false;
            const float probeRadius = 0.5f;
            // The mask skips layer 2, Unity's built-in Ignore Raycast layer.
            int mask = ~(1 << 2);
            int count = Physics.SphereCastNonAlloc(from, probeRadius,
                delta / distance, sweepHits, distance, mask,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = sweepHits[i];
                // The player's own colliders and any Character are skipped, so creatures in the
                // path do not stop the descent; only scenery does.
                if (hit.collider == null || hit.collider.isTrigger
                    || hit.distance >= nearest
                    || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() != null)
                    continue;
                nearest = hit.distance;
                blockedAt = hit.point;
            }
            return nearest < float.MaxValue;
        }

        private void Land(MjolnirAbilityContext context, Player player,
            Vector3 point)
        {
            // After Land, Clear resets resolved and owner together, so later Ticks stop at the
            // owner check.
            if (resolved) return;
            resolved = true;
            // The scale and token are copied first because Clear resets heightScale to 1 and nulls
            // the token.
            float highAltitudeScale = heightScale;
            ItemDrop.ItemData completedToken = token;
            Restore(context, player);
            // The player is placed 0.1 m above the impact point so they do not start inside the
            // ground.
            player.transform.position = new Vector3(point.x, point.y + 0.1f, point.z);
            Clear();
            try
            {
                // Radius, damage and stagger grow with heightScale, but knockback does not.
                context.Impact.DamageDestructiblesAt(player, point,
                    context.Config.HeavenfallRadius.Value * highAltitudeScale,
                    context.Config.HeavenfallDamage.Value * highAltitudeScale,
                    false, context.Config.HeavenfallStagger.Value * highAltitudeScale,
                    context.Config.HeavenfallKnockback.Value, true, false);
                player.RaiseSkill(Skills.SkillType.Clubs, 3f);
                player.AddNoise(120f);
            }
            catch (Exception exception)
            {
                context.Logger.LogError($"Mjolnir Heavenfall impact failed: {exception}");
            }
            try
            {
                Presentation.MjolnirAudio.PlayHeavenfallLanding(point, context.Config, highAltitudeScale);
            }
            catch (Exception exception)
            { context.Logger.LogWarning($"Mjolnir Heavenfall thunder failed: {exception}"); }
            try
            {
                if (completedToken != null)
                    completedToken.m_shared.m_hitTerrainEffect.Create(point,
                        Quaternion.identity, null);
                Presentation.MjolnirEffects.CreateSlamImpact(point, Vector3.up,
                    context.Config, false);
                Presentation.MjolnirEffects.CreateSlamRing(point, Vector3.up,
                    context.Config.HeavenfallRadius.Value * highAltitudeScale,
                    context.Config);
                Presentation.MjolnirEffects.Shake(point, 60f, 1.8f, context.Config);
                // Branches are capped at 12 and spread evenly around the ring: with 6, they sit
                // 60° apart at the scaled radius.
                int branches = Mathf.Clamp(context.Config.HeavenfallBranches.Value, 0, 12);
                for (int i = 0; i < branches; i++)
                {
                    float angle = i * Mathf.PI * 2f / Mathf.Max(1, branches);
                    Vector3 branchTarget = point + new Vector3(
                        Mathf.Cos(angle) * context.Config.HeavenfallRadius.Value * highAltitudeScale,
                        0f,
                        Mathf.Sin(angle) * context.Config.HeavenfallRadius.Value * highAltitudeScale);
                    Presentation.MjolnirEffects.CreateLightningBolt(
                        point + Vector3.up * 2f, branchTarget, context.Config, 0.55f);
                }
            }
            catch (Exception exception)
            { context.Logger.LogWarning($"Mjolnir Heavenfall presentation failed: {exception}"); }
        }

        private void Restore(MjolnirAbilityContext context, Player player)
        {
            // The Unity bool check skips restore for a destroyed player, whose body cannot be
            // touched.
            if (player == null || !player) return;
            try
            {
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.isKinematic = wasKinematic;
                    body.linearVelocity = Vector3.zero;
                }
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir Heavenfall could not restore physics: {exception}");
            }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        /// <summary>
        /// Release does nothing, so a dive cannot be stopped by letting go of the key once it has
        /// started.
        /// </summary>
        public void Release(MjolnirAbilityContext context) { }
        /// <summary>
        /// This resets every dive field to its idle value and releases the looping sound, so the
        /// next Start begins fresh.
        /// </summary>
        private void Clear()
        {
            owner = null; token = null; launch = Vector3.zero; target = Vector3.zero;
            started = 0f; descentSeconds = 0f; heightScale = 1f; wasKinematic = false; resolved = false;
            descent?.Release(); descent = null;
        }
        /// <summary>
        /// Cancelling skips the impact and does not refund the stamina or cooldown spent in Start.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Player player = owner;
            if (player == null) return;
            Restore(context, player);
            Clear();
        }
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            // If Cancel throws, Clear still runs, so the ability never stays marked active.
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir Heavenfall force cleanup failed: {exception}");
                Clear();
            }
        }
    }
}
