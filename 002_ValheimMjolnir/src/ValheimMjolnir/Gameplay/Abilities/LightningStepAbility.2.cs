/*
 * Performs a short physics dash, the Lightning Step, that damages hostile characters along its
 * path. Start checks conflicts, player state, worthiness, cooldown and stamina, and gets an
 * authority preview. It then picks a direction that blends camera-relative input with current
 * momentum, commits the authority and records the pre-dash velocity and start height. On each
 * physics step FixedTick asks for speed times the step time, capped at the remaining range. Sweep
 * sphere-casts that distance, shortens it at solid geometry or large targets, strikes hostile
 * characters once each, and sets the rigidbody velocity so the body covers that distance in one
 * step. Stop commits a completion command, restores the pre-dash velocity with the horizontal part
 * capped, and resets every field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class LightningStepAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.lightningstep";
        /// <summary>
        /// Radius of both the dash sphere cast and the endpoint overlap, each centred 0.9 m above
        /// the body position.
        /// </summary>
        const float Radius = 0.42f;

        Player owner;
        ItemDrop.ItemData token;
        /// <summary>
        /// Fixed 24-entry buffers. A full buffer is taken to mean the hits may have been cut off,
        /// and the code switches to the allocating query instead.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];
        readonly Collider[] overlapHits = new Collider[24];
        /// <summary>
        /// Instance ids of characters already struck during this dash, so each one is damaged at
        /// most once.
        /// </summary>
        readonly HashSet<int> struck = new HashSet<int>();
        Vector3 direction;
        float remaining;
        /// <summary>
        /// Body height at the start of the dash. Sweep clamps each step's destination to this
        /// height plus or minus the vertical limit.
        /// </summary>
        float startHeight;
        /// <summary>
        /// Velocity captured before the dash. Stop restores it.
        /// </summary>
        float preservedVerticalVelocity;
        Vector3 preservedHorizontalVelocity;
        MjolnirAuthorityPreview authorityPreview;
        float nextTrailAt;
        /// <summary>
        /// These flags make each saturation warning log only once per ability instance.
        /// </summary>
        bool warnedSweepSaturation;
        bool warnedOverlapSaturation;

        public string Id { get { return AbilityId; } }
        public bool IsActive { get { return owner != null; } }
        internal Player Owner { get { return owner; } }

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            return player != null && player && context.Config.EnableLightningStep.Value &&
                AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // A dash that is already running rejects a new Start instead of restarting it.
            if (player == null || !player || !context.Config.EnableLightningStep.Value || IsActive)
                return AbilityStartResult.Rejected;
            if (!AbilityConflictRules.CanStart(AbilityId, context.State.Ability,
                    context.State.Hammer) || player.IsSwimming() || player.IsTeleporting() ||
                player.IsStaggering() ||
                (!context.Config.LightningStepAllowAirborne.Value && !player.IsOnGround()))
                return AbilityStartResult.Blocked;
            if (!context.Worthiness.CanUse(player, player.RightItem, true, true) ||
                !context.IsTierUnlocked(AbilityId)) return AbilityStartResult.NotUnlocked;
            if (!context.Cooldowns.IsReady(AbilityId))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");
                return AbilityStartResult.Blocked;
            }
            if (!context.Stamina.CanPay(player, context.Config.LightningStepStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            // The authority preview is taken before any state changes. If the direction turns out
            // unusable, it is abandoned rather than committed.
            MjolnirAuthorityPreview preview = context.Authority.Preview(context.Token,
                MjolnirCommand.LightningStepStarted, "Start");
            if (!preview.ShouldProceed) return AbilityStartResult.Blocked;

            direction = ResolveDirection(player, context.Config.LightningStepMomentumBlend.Value);
            // The vertical tilt is clamped before normalizing. For example, (0, 0.6, 0.8) becomes
            // (0, 0.25, 0.8), which normalizes to about (0, 0.298, 0.955).
            direction.y = Mathf.Clamp(direction.y, -0.25f, 0.25f);
            direction.Normalize();
            // The blend can cancel out: intended (1,0,0), momentum (-1,0,0) and a blend of 0.5
            // give a zero vector, and Normalize leaves that at zero.
            if (direction.sqrMagnitude < 0.001f)
            {
                context.Authority.Abandon(preview, "lightning-step-no-direction");
                return AbilityStartResult.Blocked;
            }
            // Read before StopFlight so that the preserved velocity is the one the player had when
            // casting.
            Vector3 originalVelocity = player.GetVelocity();
            // Once the authority is committed, any exception goes to Stop, which sends the
            // completion command and clears the partial state.
            try
            {
                if (context.Host.FlightOwner == player) context.Host.StopFlight();
                token = context.Token;
                authorityPreview = preview;
                context.Authority.Commit(preview);
                owner = player;
                remaining = context.Config.LightningStepRange.Value;
                startHeight = player.transform.position.y;
                preservedVerticalVelocity = originalVelocity.y;
                preservedHorizontalVelocity = new Vector3(originalVelocity.x, 0f, originalVelocity.z);
                struck.Clear();
                context.Stamina.Pay(player, context.Config.LightningStepStamina.Value);
                context.Cooldowns.Start(AbilityId, context.Config.LightningStepCooldown.Value);
                player.AddNoise(35f);
                MjolnirEffects.CreateAreaLightningImpact(player.transform.position,
                    context.Config, 0.35f);
                MjolnirNetService.Current?.AnnounceAbility(context.Token, AbilityId,
                    player.transform.position, 0.35f);
                context.Logger.LogDebug(string.Format(
                    "Mjolnir Lightning Step committed for {0:0.0} m along {1}.", remaining, direction));
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir Lightning Step start failed: " + exception);
                Stop(context);
                return AbilityStartResult.Rejected;
            }
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Only checks for cancellation here. All movement happens in FixedTick.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            Player player = owner;
            if (player == null || !player || player.IsDead() || player.IsTeleporting() ||
                !context.AcceptsGameplayInput) Stop(context);
        }

        /// <summary>
        /// Moves the body for one physics step and returns how much of the requested distance was
        /// used. A return of 0 makes FixedTick stop the dash.
        /// </summary>
        float Sweep(MjolnirAbilityContext context, Player player, float distance,
            float fixedDeltaTime)
        {
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return 0f;
            Vector3 start = body.position;
            Vector3 sphereOrigin = start + Vector3.up * 0.9f;
            // Preserved vertical velocity is added every step, so someone who was falling keeps
            // descending within the vertical limit.
            Vector3 dashDestination = start + direction * distance +
                Vector3.up * (preservedVerticalVelocity * fixedDeltaTime);
            dashDestination.y = Mathf.Clamp(dashDestination.y,
                startHeight - context.Config.LightningStepVerticalLimit.Value,
                startHeight + context.Config.LightningStepVerticalLimit.Value);
            Vector3 delta = dashDestination - start;
            float travel = delta.magnitude;
            if (travel <= 0.0001f) return 0f;
            Vector3 dashDirection = delta / travel;
            float allowed = travel;
            int hitCount = Physics.SphereCastNonAlloc(sphereOrigin, Radius, dashDirection,
                hits, travel, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            RaycastHit[] hitBuffer = hits;
            // A full buffer may have dropped hits, so the query is repeated with SphereCastAll,
            // which returns every hit.
            if (hitCount == hits.Length)
            {
                if (!warnedSweepSaturation)
                {
                    context.Logger.LogWarning("Mjolnir Lightning Step sweep buffer saturated; using complete fallback.");
                    warnedSweepSaturation = true;
                }
                hitBuffer = Physics.SphereCastAll(sphereOrigin, Radius, dashDirection,
                    travel, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ?? Array.Empty<RaycastHit>();
                hitCount = hitBuffer.Length;
            }
            // First pass: geometry shortens the allowed travel to 0.08 m before the hit, for
            // example a hit at 1.5 m allows 1.42 m. Large targets do the same unless passing them
            // is enabled. A large target is a boss, or a character whose parent Rigidbody has a
            // mass above 250.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hitBuffer[i];
                Collider collider = hit.collider;
                if (collider == null || collider.isTrigger ||
                    collider.transform.IsChildOf(player.transform)) continue;
                Character target = collider.GetComponentInParent<Character>();
                if (target != null && target) {
                    bool largeTarget = target.IsBoss() || (target.GetComponentInParent<Rigidbody>() is Rigidbody targetBody && targetBody.mass > 250f);
                    if (largeTarget && !context.Config.LightningStepPassLargeTargets.Value) allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - 0.08f));
                }
                else allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - 0.08f));
            }
            // Second pass: strikes every character the dash may pass, meaning within the allowed
            // travel plus the 0.08 m margin. This includes characters right at the stopping point.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hitBuffer[i];
                Character target = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                bool largeTarget = target != null && target && (target.IsBoss() || (target.GetComponentInParent<Rigidbody>() is Rigidbody targetBody && targetBody.mass > 250f));
                if (target != null && target && (!largeTarget || context.Config.LightningStepPassLargeTargets.Value) && hit.distance <= allowed + 0.08f) Strike(context, player, target);
            }
            Vector3 dashEnd = start + dashDirection * allowed;
            // If the shortened endpoint still overlaps something solid, the step moves nothing and
            // the dash ends.
            if (EndpointBlocked(context, player, dashEnd, context.Config.LightningStepPassLargeTargets.Value)) return 0f;
            // Velocity is set so the body covers the allowed travel in one step. For example, 0.5
            // m in a 0.02 s step gives 25 m/s.
            body.linearVelocity = dashDirection * (allowed / Mathf.Max(0.001f, fixedDeltaTime));
            if (Time.time >= nextTrailAt)
            {
                MjolnirEffects.CreateSilentLightningBolt(start + Vector3.up,
                    dashEnd + Vector3.up, context.Config, 0.22f);
                nextTrailAt = Time.time + 0.04f;
            }
            // Scales the requested distance by the fraction of travel allowed. For example, a
            // request of 0.6 with travel 0.6 and allowed 0.3 returns 0.3.
            return distance * Mathf.Clamp01(allowed / travel);
        }

        /// <summary>
        /// Checks the capsule-height point at the dash end. Passing large targets skips every
        /// character. Otherwise a character counts as passable only if it is not a boss and a
        /// parent Rigidbody with mass at most 250 is found, so a character without a Rigidbody
        /// blocks.
        /// </summary>
        bool EndpointBlocked(MjolnirAbilityContext context, Player player, Vector3 point, bool passLargeTargets)
        {
            int hitCount = Physics.OverlapSphereNonAlloc(point + Vector3.up * 0.9f,
                Radius, overlapHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Collider[] overlaps = overlapHits;
            if (hitCount == overlapHits.Length)
            {
                if (!warnedOverlapSaturation)
                {
                    context.Logger.LogWarning("Mjolnir Lightning Step overlap buffer saturated; using complete fallback.");
                    warnedOverlapSaturation = true;
                }
                overlaps = Physics.OverlapSphere(point + Vector3.up * 0.9f, Radius, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore) ?? Array.Empty<Collider>();
                hitCount = overlaps.Length;
            }
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = overlaps[i];
                if (collider == null || collider.isTrigger ||
                    collider.transform.IsChildOf(player.transform)) continue;
                Character target = collider.GetComponentInParent<Character>();
                if (target != null && target)
                {
                    if (passLargeTargets) continue;
                    bool smallTarget = !target.IsBoss() && target.GetComponentInParent<Rigidbody>() is Rigidbody body && body.mass <= 250f;
                    if (smallTarget) continue;
                }
                return true;
            }
            return false;
        }

        void Strike(MjolnirAbilityContext context, Player player, Character target)
        {
            // Non-hostile targets and repeat hits return early. The id is recorded even when both
            // damage and stagger are configured to zero.
            if (!MjolnirAbilityCommon.IsHostile(player, target) ||
                !struck.Add(target.GetInstanceID())) return;
            if (context.Config.LightningStepDamage.Value <= 0f &&
                context.Config.LightningStepStagger.Value <= 0f) return;
            context.Impact.DamageCharacter(player, target, target.GetCenterPoint(),
                context.Config.LightningStepDamage.Value, 0f, 0f, false,
                context.Config.LightningStepStagger.Value, true);
        }

        /// <summary>
        /// Reads the stick axes first and falls back to the keyboard axes separately for each axis
        /// near zero. This input is turned into a flat camera-relative direction, or the flat look
        /// direction, or transform.forward if neither is usable. The result is then lerped toward
        /// the flat velocity direction by momentumBlend: a blend of 0 keeps the input direction and
        /// 1 follows momentum.
        /// </summary>
        static Vector3 ResolveDirection(Player player, float momentumBlend)
        {
            Vector3 look = player.GetLookDir();
            Vector3 lookFlat = new Vector3(look.x, 0f, look.z);
            float x = ZInput.GetJoyLeftStickX(), y = ZInput.GetJoyLeftStickY();
            if (Mathf.Abs(x) < 0.01f) x = UnityEngine.Input.GetAxisRaw("Horizontal");
            if (Mathf.Abs(y) < 0.01f) y = UnityEngine.Input.GetAxisRaw("Vertical");
            Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
            Vector3 cameraInput = camera != null
                ? camera.transform.right * x + camera.transform.forward * y : Vector3.zero;
            cameraInput.y = 0f;
            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            Vector3 intended = cameraInput.sqrMagnitude > 0.01f ? cameraInput.normalized
                : (lookFlat.sqrMagnitude > 0.001f ? lookFlat.normalized : player.transform.forward);
            return Vector3.Lerp(intended,
                velocity.sqrMagnitude > 0.01f ? velocity.normalized : intended, momentumBlend);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
            Player player = owner;
            if (player == null || !player || player.IsDead() || player.IsTeleporting() ||
                !context.AcceptsGameplayInput) { Stop(context); return; }
            // The step request is capped at the remaining range. For example, speed 30 with a 0.02
            // s step asks for 0.6 m, but only 0.4 m if that much range is left.
            float requested = Mathf.Min(remaining, context.Config.LightningStepSpeed.Value *
                Mathf.Max(0f, fixedDeltaTime));
            if (requested <= 0f) { Stop(context); return; }
            float moved = Sweep(context, player, requested, fixedDeltaTime);
            remaining -= moved;
            // The dash ends when a step is blocked, with almost no movement, or when the range is
            // used up.
            if (moved <= 0.001f || remaining <= 0.001f) Stop(context);
        }

        public void Release(MjolnirAbilityContext context) { }
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) { Stop(context); }

        /// <summary>
        /// If Stop throws, the fallback still clears the fields that IsActive and the authority
        /// flow depend on.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { Stop(context); }
            catch
            {
                owner = null;
                token = null;
                remaining = 0f;
                authorityPreview = null;
                struck.Clear();
            }
        }

        void Stop(MjolnirAbilityContext context)
        {
            Player player = owner;
            ItemDrop.ItemData itemToken = token;
            try
            {
                // A completion command is sent only for a dash whose start was committed.
                if (authorityPreview != null && itemToken != null)
                {
                    MjolnirAuthorityPreview completion = context.Authority.Preview(itemToken,
                        MjolnirCommand.LightningStepStopped, "Stop");
                    if (completion.ShouldProceed) context.Authority.Commit(completion);
                    else context.Authority.Abandon(completion, "lightning-step-completion-rejected");
                }
                if (player != null && player)
                {
                    Rigidbody body = player.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic)
                    {
                        // The horizontal part of the restored velocity is capped at the smaller of
                        // step speed and 20 m/s. For example, 25 m/s before the dash with a speed
                        // of 30 comes back as 20 m/s.
                        Vector3 preservedHorizontal = Vector3.ClampMagnitude(
                            preservedHorizontalVelocity,
                            Mathf.Min(context.Config.LightningStepSpeed.Value, 20f));
                        body.linearVelocity = preservedHorizontal +
                            Vector3.up * preservedVerticalVelocity;
                    }
                }
            }
            finally
            {
                if (player != null)
                    context.Logger.LogDebug("Mjolnir Lightning Step completed and restored pre-step momentum.");
                owner = null;
                token = null;
                direction = Vector3.zero;
                remaining = 0f;
                startHeight = 0f;
                preservedVerticalVelocity = 0f;
                preservedHorizontalVelocity = Vector3.zero;
                authorityPreview = null;
                struck.Clear();
            }
        }
    }
}
