using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// Runs in three phases that each keep IsActive true: a held wind-up, a released swing waiting
    /// to land, and a recovery window after landing.
    /// </summary>
    internal sealed class OverheadSlamAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.overheadslam";
        private const string DrainId = "mjolnir.overheadslam.charge";
        private const float GroundProbeDistance = 2f;

        private Player chargingPlayer;
        /// <summary>
        /// -1 means no wind-up. Time.time is never negative, so it cannot be mistaken for a real
        /// start time.
        /// </summary>
        private float chargeStart = -1f;
        /// <summary>
        /// Cancel zeroes this, so IsActive can drop before the recovery window would have ended.
        /// </summary>
        private float recoveryUntil;

        // Seconds an impact swing may stay unresolved before it is abandoned
        // rather than resolved. See TickSwing, where an unlanded swing is
        // deliberately cleared without applying the impact.
        private const float AbandonSwingAfterSeconds = 3f;

        /// <summary>
        /// Reused on every probe to avoid allocation. RaycastNonAlloc fills at most 16 hits and
        /// drops the rest.
        /// </summary>
        private readonly UnityEngine.RaycastHit[] groundProbeHits = new UnityEngine.RaycastHit[16];

        // A swing released from the wind-up, resolved once it lands.
        private float swingLandsAt = -1f;
        private Player swingPlayer;
        private OverheadSlamProfile swingProfile;

        public string Id => AbilityId;

        /// <summary>
        /// Covers all three phases, so CanStart and Start refuse from the wind-up until recovery
        /// ends.
        /// </summary>
        public bool IsActive => chargeStart >= 0f || IsSwingPending || UnityEngine.Time.time < recoveryUntil;

        internal bool IsCharging => chargeStart >= 0f;

        internal float ChargeSeconds => chargeStart >= 0f ? UnityEngine.Time.time - chargeStart : -1f;

        // True between the wind-up releasing and the end of the swing's landing window.
        private bool IsSwingPending => swingLandsAt >= 0f && UnityEngine.Time.time <= swingLandsAt + AbandonSwingAfterSeconds;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // The second test uses Unity's overloaded bool, so a destroyed player also counts as
            // absent.
            if (player is null || !player || IsActive || !context.Config.EnableOverheadSlam.Value) { return false; }
            return AbilityGate.CanStart(context, player, AbilityId, player.RightItem, requireOwnership: true)
                && player.IsOnGround() && !player.IsSwimming();
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player is null || !player) { return AbilityStartResult.InvalidState; }
            if (!context.Config.EnableOverheadSlam.Value) { return AbilityStartResult.Rejected; }
            if (IsActive) { return AbilityStartResult.Rejected; }

            AbilityStartResult? gate = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, requireOwnership: true, requireReady: true);
            if (gate is { } refused) { return refused; }

            if (!player.IsOnGround() || player.IsSwimming())
            {
                context.Messages.Show(player, "$msg_mjolnir_need_ground");
                return AbilityStartResult.Blocked;
            }

            // Stamina is only checked here. It is paid at release, so the charge drain can still
            // leave too little by then.
            if (!context.Stamina.CanPay(player, context.Config.OverheadSlamStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            chargingPlayer = player;
            chargeStart = UnityEngine.Time.time;
            // Every path that ends the wind-up has to go through ClearCharge, or this drain keeps
            // running.
            context.Stamina.BeginDrain(DrainId, context.Config.OverheadSlamChargeStaminaPerSecond.Value);
            return AbilityStartResult.Started;
        }

        // Hold the binding to wind up, release to strike, cancel to drop the charge.
        // The alternate cast chord is not accepted here.
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            // An alternate cast held down belongs to another gesture, not this
            // ability's tap. Drop any pending charge rather than releasing it
            // into an accidental swing.
            if (modifierHeld)
            {
                if (chargeStart >= 0f) { ClearCharge(context); }
                return;
            }

            // Begin the wind-up from the ability's own key, with the same gates as Start.
            if (context.Input.IsDown(context.Input.OverheadSlam) && chargeStart < 0f && !IsSwingPending)
            {
                // Returns whether or not Start succeeded, so a refused start is never released in
                // the same frame.
                Start(context);
                return;
            }

            if (chargeStart < 0f) { return; }

            // Switching player, losing the hammer from the right hand or entering water drops the
            // charge without firing.
            if (chargingPlayer != player || !MjolnirAbilityCommon.CanContinueThrow(player) || player.RightItem is null
                || !MjolnirItemIdentity.IsMjolnir(player.RightItem) || player.IsSwimming())
            {
                ClearCharge(context);
                return;
            }

            if (context.Input.IsDown(context.Input.CancelAbility))
            {
                ClearCharge(context);
                return;
            }

            // Release fires; holding only charges.
            if (context.Input.IsUp(context.Input.OverheadSlam) || !context.Input.IsPressed(context.Input.OverheadSlam))
            {
                Fire(context, player, UnityEngine.Time.time - chargeStart);
            }
        }

        private void Fire(MjolnirAbilityContext context, Player player, float heldSeconds)
        {
            // The stage is taken from heldSeconds before ClearCharge resets chargeStart. Clearing
            // first means every return below has already stopped the drain.
            OverheadSlamStage stage = ClassifyHold(context.Config, heldSeconds);
            ClearCharge(context);

            // A briefer hold than the lowest rung is refused entirely: no swing, no
            // stamina, no cooldown.
            if (stage == OverheadSlamStage.None) { return; }

            // Ground is checked at release as well as when the swing lands.
            if (!TryResolveSurface(player, out UnityEngine.RaycastHit resolvedHit))
            {
                context.Messages.Show(player, "$msg_mjolnir_need_ground");
                return;
            }

            // If payment fails here, the charge is already gone. No swing, cooldown or animation
            // follows.
            if (!context.Stamina.TryPay(player, context.Config.OverheadSlamStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return;
            }

            OverheadSlamProfile profile = OverheadSlamMath.Build(stage,
                context.Config.OverheadSlamMinimumRadius.Value, context.Config.OverheadSlamMaximumRadius.Value,
                context.Config.OverheadSlamMinimumDamage.Value, context.Config.OverheadSlamMaximumDamage.Value,
                context.Config.OverheadSlamMinimumStagger.Value, context.Config.OverheadSlamMaximumStagger.Value,
                context.Config.OverheadSlamMinimumKnockback.Value, context.Config.OverheadSlamMaximumKnockback.Value,
                context.Config.OverheadSlamCraterRadius.Value, context.Config.OverheadSlamCraterDepth.Value);
            // The cooldown and stamina are spent before landing. A swing later abandoned or
            // landing off the ground does not refund them.
            context.Cooldowns.Start(AbilityId, context.Config.OverheadSlamCooldown.Value);

            // A failed borrowed animation is only logged, and the swing still goes ahead.
            try { MjolnirBorrowedAnimation.TryPlay(player, context.Config.OverheadSlamAnimationDonor.Value, context.Logger); }
            catch (Exception exception) { context.Logger.LogWarning($"Mjolnir overhead slam animation failed: {exception}"); }

            swingPlayer = player;
            swingProfile = profile;
            // The strike lands after a short delay. The cooldown above is already running - the wind-up is
            // committed at release while the hit lands slightly later.
            swingLandsAt = UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, context.Config.OverheadSlamImpactDelay.Value);
            context.Logger.LogDebug($"Mjolnir overhead slam swing started at {stage}.");
        }

        // Runs every frame from Tick. The swing carries its profile, fixed at release,
        // and resolves only once swingLandsAt has elapsed within the abandonment
        // window. An interrupted swing (death, teleport) is cleared without
        // detonating, as is a swing that outlived its landing window.
        private void TickSwing(MjolnirAbilityContext context)
        {
            if (swingLandsAt < 0f) { return; }

            Player player = swingPlayer;
            if (player is null || !player || player.IsDead() || player.IsTeleporting())
            {
                ClearSwing();
                return;
            }

            // IsSwingPending holds from the release until just past landing,
            // while this method resolves only once the landing time has
            // actually elapsed. A valid player whose window is still open is
            // waiting, not abandoned.
            if (!IsSwingPending)
            {
                // Reached only when no Tick ran from the landing time until 3 s after it.
                context.Logger.LogWarning("Mjolnir overhead slam swing outlived its landing window and was abandoned.");
                ClearSwing();
                return;
            }

            if (UnityEngine.Time.time < swingLandsAt) { return; }

            OverheadSlamProfile profile = swingProfile;
            // Cleared before resolving so the impact is applied once. Recovery starts even if the
            // surface check below fails.
            ClearSwing();
            recoveryUntil = UnityEngine.Time.time + context.Config.OverheadSlamRecoverySeconds.Value;

            // Water, a hole, open air, or standing on a creature leaves no
            // valid crater: refuse before any detonation and tell the player.
            if (!TryResolveSurface(player, out UnityEngine.RaycastHit resolvedHit))
            {
                context.Messages.Show(player, "$msg_mjolnir_need_ground");
                return;
            }

            UnityEngine.Vector3 center = resolvedHit.point;
            // A near-zero normal (length below about 0.03) falls back to straight up.
            UnityEngine.Vector3 surfaceNormal = resolvedHit.normal.sqrMagnitude > 0.001f ? resolvedHit.normal.normalized : UnityEngine.Vector3.up;
            context.Logger.LogDebug($"Mjolnir overhead slam landed at {profile.Stage} on {center}.");
            ApplyImpact(context, player, center, profile);
            DeployGroundLightning(context, player, center, profile);
            Present(context, player, center, surfaceNormal, profile);
        }

        private static void DeployGroundLightning(MjolnirAbilityContext context, Player player, UnityEngine.Vector3 center, OverheadSlamProfile profile)
        {
            // Rifts get a quarter of the slam's stagger. The last argument grows with stage: a
            // scale of 1 gives 0.7 + 0.5 = 1.2.
            context.Impact.DeployRadialLightning(player, center, profile.LightningBranches, profile.Radius,
                context.Config.OverheadSlamLightningRadius.Value, context.Config.OverheadSlamLightningDamage.Value,
                profile.Stagger * 0.25f, 0.7f + 0.5f * OverheadSlamMath.StageScale(profile.Stage));
        }

        private static void ApplyImpact(MjolnirAbilityContext context, Player player, UnityEngine.Vector3 center, OverheadSlamProfile profile)
        {
            try
            {
                context.Impact.DamageDestructiblesAt(player, center, profile.Radius, profile.Damage, false, profile.Stagger, profile.Knockback, mjolnirDamage: true, lightning: false, options: default);

                // Skill and noise are granted only if the damage call above did not throw.
                player.RaiseSkill(Skills.SkillType.Clubs, 2f);
                player.AddNoise(100f);
            }
            catch (Exception exception)
            {
                context.Logger.LogError($"Mjolnir overhead slam impact failed: {exception}");
            }
        }

        private static void Present(MjolnirAbilityContext context, Player player, UnityEngine.Vector3 center, UnityEngine.Vector3 surfaceNormal, OverheadSlamProfile profile)
        {
            try
            {
                // The crater is enabled only when both its depth and its radius are positive.
                MjolnirTerrainCrater.TryCreate(center, new CraterProfile(profile.CraterDepth > 0f && profile.CraterRadius > 0f, OverheadSlamMath.StageScale(profile.Stage), profile.CraterRadius, profile.CraterDepth));
                MjolnirEffects.CreateSlamImpact(center, surfaceNormal, context.Config, true);
                // Worthiness is divided by 100, e.g. a level of 50 passes 0.5.
                MjolnirFearWave.Apply(center, context.Worthiness.GetWorthinessLevel(player) / 100f, OverheadSlamMath.StageScale(profile.Stage), context.Config);
                MjolnirEffects.CreateAreaLightningImpact(center, context.Config, 0.9f);
                // Relies on stage enum ordering: only Charged and the stages after it add the
                // double pulse.
                if (profile.Stage >= OverheadSlamStage.Charged)
                {
                    MjolnirEffects.CreateOverheadSlamDoublePulse(center, surfaceNormal, profile.Radius, context.Config);
                }
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                // Shake reaches three slam radii, e.g. a radius of 4 shakes out to 12.
                MjolnirEffects.Shake(center, profile.Radius * 3f, 1.1f, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir overhead slam presentation failed: {exception}");
            }
        }

        // Strike the ground the player is standing on: a short downward probe from
        // just above the feet, ignoring the player's own colliders, steep faces and
        // other characters.
        private bool TryResolveSurface(Player player, out UnityEngine.RaycastHit resolvedHit)
        {
            resolvedHit = default;
            // A player who is airborne at release or at landing gets no surface.
            if (!player.IsOnGround()) { return false; }

            UnityEngine.RaycastHit[] hits = groundProbeHits;
            // Starts 0.65 above the feet and reaches 2 down, so it covers surfaces from 0.65 above
            // to 1.35 below the feet. Triggers are ignored.
            int count = UnityEngine.Physics.RaycastNonAlloc(
                player.transform.position + UnityEngine.Vector3.up * 0.65f,
                UnityEngine.Vector3.down,
                hits,
                GroundProbeDistance,
                UnityEngine.Physics.DefaultRaycastLayers,
                UnityEngine.QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                UnityEngine.RaycastHit hit = hits[index];
                // Hit order is not assumed, so the nearest is kept explicitly. A normal.y under
                // 0.25 rejects faces steeper than about 75.5 degrees.
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.25f || hit.collider.transform.IsChildOf(player.transform)) { continue; }
                // Another character standing under the player is not ground.
                if (hit.collider.GetComponentInParent<Character>() != null) { continue; }
                nearest = hit.distance;
                resolvedHit = hit;
            }

            return nearest < float.MaxValue;
        }

        // Maps the hold duration onto the configured charge stages.
        private static OverheadSlamStage ClassifyHold(MjolnirConfig config, float heldSeconds)
        {
            return OverheadSlamMath.ClassifyHold(heldSeconds,
                config.OverheadSlamBracedSeconds.Value, config.OverheadSlamChargedSeconds.Value,
                config.OverheadSlamThunderousSeconds.Value);
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            TickSwing(context);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }

        public void Release(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // Fires any held charge with the same stage thresholds as a key release, so a hold too
            // short for the lowest stage is still refused.
            if (player is not null && player && chargeStart >= 0f) { Fire(context, player, UnityEngine.Time.time - chargeStart); }
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            ClearCharge(context);
            ClearSwing();
            recoveryUntil = 0f;
        }

        private void ClearSwing()
        {
            swingPlayer = null;
            swingProfile = default;
            swingLandsAt = -1f;
        }

        private void ClearCharge(MjolnirAbilityContext context)
        {
            chargingPlayer = null;
            chargeStart = -1f;
            context.Stamina.StopDrain(DrainId);
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            // Cancel clears through ClearCharge, which also stops the drain.
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir overhead slam force cleanup failed: {exception}");
                // Fallback when Cancel throws: the state is reset directly so IsActive no longer
                // holds the ability.
                chargingPlayer = null;
                chargeStart = -1f;
                swingPlayer = null;
                swingLandsAt = -1f;
                recoveryUntil = 0f;
            }
        }
    }
}
