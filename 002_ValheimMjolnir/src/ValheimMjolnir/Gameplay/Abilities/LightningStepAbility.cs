/*
 * Moves the wielder in a lightning dash over physics steps. Each `FixedTick` allows at most speed
 * times step time of the remaining distance and hands it to `Sweep`. `Sweep` sphere-casts ahead,
 * shortens the move at blocking geometry or large creatures, strikes hostile characters once each,
 * and drives the rigidbody's velocity to cover the safe distance in one step. The dash ends when
 * progress stalls, the distance is spent, or the owner becomes invalid. `Stop` then resolves the
 * authority completion, restores the saved momentum and clears all dash state.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.State;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class LightningStepAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.lightningstep";
    /// <summary>
    /// Shared by the forward sweep and the endpoint overlap, both centred 0.9 units above the body
    /// position.
    /// </summary>
    private const float Radius = 0.42f;
    private Player owner;
    private ItemDrop.ItemData token;
    private Vector3 direction;
    private float remaining;
    private float startHeight;
    private float preservedVerticalVelocity;
    private Vector3 preservedHorizontalVelocity;
    private MjolnirAuthorityPreview authorityPreview;
    /// <summary>
    /// Reused fixed buffers; a result that fills one is treated as possibly truncated.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[24];
    private readonly Collider[] overlapHits = new Collider[24];
    /// <summary>
    /// Instance ids of characters already struck during this dash, so each takes damage once;
    /// `Stop` clears it.
    /// </summary>
    private readonly HashSet<int> struck = new();
    private float nextTrailAt;
    /// <summary>
    /// Each saturation warning is logged once per ability instance; `Stop` does not reset these
    /// flags.
    /// </summary>
    private bool warnedSweepSaturation;
    private bool warnedOverlapSaturation;

    public string Id => AbilityId;
    /// <summary>
    /// The dash counts as running exactly while an owner is held.
    /// </summary>
    public bool IsActive => owner != null;
    internal Player Owner => owner;

    public bool CanStart(MjolnirAbilityContext context)
    {
        Player candidate = context.Player;
        return candidate != null && candidate && context.Config.EnableLightningStep.Value
            && ValheimMjolnir.Core.Gameplay.AbilityConflictRules.CanStart(
                AbilityId, context.State.Ability, context.State.Hammer);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || !player || !context.Config.EnableLightningStep.Value || IsActive)
            return AbilityStartResult.Rejected;
        if (!ValheimMjolnir.Core.Gameplay.AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer)
            || player.IsSwimming() || player.IsTeleporting() || player.IsStaggering()
            || (!context.Config.LightningStepAllowAirborne.Value && !player.IsOnGround()))
            return AbilityStartResult.Blocked;
        if (!context.Worthiness.CanUse(player, player.RightItem, true, true) || !context.IsTierUnlocked(AbilityId))
            return AbilityStartResult.NotUnlocked;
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
        // The authority preview is the last gate: nothing is committed, paid or started before it
        // proceeds.
        MjolnirAuthorityPreview preview = context.Authority.Preview(context.Token, MjolnirCommand.BeginLightningStep, nameof(Start));
        if (!preview.ShouldProceed)
            return AbilityStartResult.Blocked;

        direction = ResolveDirection(player, context.Config.LightningStepMomentumBlend.Value);
        direction.y = Mathf.Clamp(direction.y, -0.25f, 0.25f);
        direction.Normalize();
        // Opposite input and momentum can cancel to zero; that preview is abandoned, not left open.
        if (direction.sqrMagnitude < 0.001f)
        {
            context.Authority.Abandon(preview, "lightning-step-no-direction");
            return AbilityStartResult.Blocked;
        }
        // Read before flight is stopped, so Stop restores the velocity from before the dash.
        Vector3 originalVelocity = player.GetVelocity();
        // If anything below throws, Stop sends the completion and resets, so a half-started dash
        // does not stay active.
        try
        {
            if (context.Host.FlightOwner == player)
                context.Host.StopFlight(true, false);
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
            MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config, 0.35f);
            Networking.MjolnirNetService.Current?.AnnounceAbility(context.Token, AbilityId, player.transform.position, 0.35f);
            context.Logger.LogDebug($"Mjolnir Lightning Step committed for {remaining:0.0} m along {direction}.");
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
    /// Repeats the validity checks every frame, so the dash also ends between physics steps when
    /// input is no longer accepted.
    /// </summary>
    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player player = owner;
        if (player == null || !player || player.IsDead() || player.IsTeleporting() || !context.AcceptsGameplayInput)
            Stop(context);
    }

    /// <summary>
    /// Returns how far the dash advanced, in units of the requested `distance`. Example: with
    /// distance 0.5, vertical motion stretching the move to 0.6, and a safe distance of 0.3, it
    /// returns 0.5 × 0.5 = 0.25.
    /// </summary>
    private float Sweep(MjolnirAbilityContext context, Player player, float distance, float fixedDeltaTime)
    {
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic)
            return 0f;

        Vector3 start = body.position;
        Vector3 head = start + Vector3.up * 0.9f;
        // The saved vertical velocity carries through the step, then the height is clamped to a
        // band around `startHeight`. With a start height of 10 and a limit of 2, the end height
        // stays within 8 to 12.
        Vector3 end = start + direction * distance
            + Vector3.up * (preservedVerticalVelocity * fixedDeltaTime);
        float minimumHeight = startHeight - context.Config.LightningStepVerticalLimit.Value;
        float maximumHeight = startHeight + context.Config.LightningStepVerticalLimit.Value;
        end.y = Mathf.Clamp(end.y, minimumHeight, maximumHeight);
        Vector3 movement = end - start;
        float movementDistance = movement.magnitude;
        // A near-zero move returns 0, which `FixedTick` treats as a stall and ends the dash.
        if (movementDistance <= 0.0001f)
            return 0f;

        Vector3 movementDirection = movement / movementDistance;
        float safeDistance = movementDistance;
        int hitCount = Physics.SphereCastNonAlloc(
            head, Radius, movementDirection, hits, movementDistance, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        RaycastHit[] resolved = hits;
        // A full buffer may have dropped hits, so the cast is repeated with the allocating
        // `SphereCastAll` to get every hit.
        if (hitCount == hits.Length)
        {
            if (!warnedSweepSaturation)
            {
                context.Logger.LogWarning(
                    "Mjolnir Lightning Step sweep buffer saturated; " +
                    "using complete fallback.");
                warnedSweepSaturation = true;
            }
            resolved = Physics.SphereCastAll(
                head, Radius, movementDirection, movementDistance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore) ?? Array.Empty<RaycastHit>();
            hitCount = resolved.Length;
        }

        // First pass fixes how far it is safe to go. Non-character colliders block and stop 0.08
        // short of the hit, floored at 0. Characters that are not bosses and weigh 250 or less (a
        // missing rigidbody counts as mass 0) never block. Heavier ones and bosses block unless
        // passing large targets is enabled.
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = resolved[i];
            Collider collider = hit.collider;
            if (collider == null || collider.isTrigger || collider.transform.IsChildOf(player.transform))
                continue;
            Character target = collider.GetComponentInParent<Character>();
            if (target != null && target)
            {
                if (!target.IsBoss() && (target.GetComponentInParent<Rigidbody>()?.mass ?? 0f) <= 250f)
                    continue;
                if (!context.Config.LightningStepPassLargeTargets.Value)
                    safeDistance = Mathf.Min(safeDistance, Mathf.Max(0f, hit.distance - 0.08f));
            }
            else
            {
                safeDistance = Mathf.Min(safeDistance, Mathf.Max(0f, hit.distance - 0.08f));
            }
        }

        // Second pass strikes characters reached within the safe distance plus the 0.08 margin.
        // Because `&&` binds tighter than `||`, a large target is skipped only when passing large
        // targets is disabled.
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = resolved[i];
            Character target =
                hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            bool largeTarget = target != null && target
                && (target.IsBoss()
                    || (target.GetComponentInParent<Rigidbody>()?.mass ?? 0f) > 250f);
            if (target == null || !target || largeTarget
                && !context.Config.LightningStepPassLargeTargets.Value
                || hit.distance > safeDistance + 0.08f)
            {
                continue;
            }
            Strike(context, player, target);
        }
        // The end is recomputed along the straight movement direction, shortened to the safe
        // distance.
        end = start + movementDirection * safeDistance;
        // If the shortened endpoint is still occupied, no velocity is set this step and the 0
        // return ends the dash.
        if (EndpointBlocked(context, player, end,
            context.Config.LightningStepPassLargeTargets.Value))
            return 0f;
        // The velocity covers the safe distance in exactly one physics step; for example, 0.3
        // units over 0.02 s gives 15 units per second. The step time is floored at 0.001 to avoid
        // dividing by zero.
        body.linearVelocity = movementDirection * (safeDistance / Mathf.Max(0.001f, fixedDeltaTime));
        // Trail effects are throttled to one every 0.04 seconds at most.
        if (Time.time >= nextTrailAt)
        {
            MjolnirEffects.CreateSilentLightningBolt(start + Vector3.up, end + Vector3.up, context.Config, 0.22f);
            nextTrailAt = Time.time + 0.04f;
        }
        return distance * Mathf.Clamp01(safeDistance / movementDistance);
    }

    /// <summary>
    /// Tests whether a sphere at head height over `point` overlaps anything solid. Characters are
    /// ignored when large targets may be passed. Otherwise a character is ignored only when it is
    /// not a boss and has a rigidbody found with mass 250 or less.
    /// </summary>
    private bool EndpointBlocked(
        MjolnirAbilityContext context, Player player, Vector3 point, bool passLargeTargets)
    {
        int overlapCount = Physics.OverlapSphereNonAlloc(
            point + Vector3.up * 0.9f, Radius, overlapHits, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        Collider[] resolved = overlapHits;
        if (overlapCount == overlapHits.Length)
        {
            if (!warnedOverlapSaturation)
            {
                context.Logger.LogWarning(
                    "Mjolnir Lightning Step overlap buffer saturated; " +
                    "using complete fallback.");
                warnedOverlapSaturation = true;
            }
            resolved = Physics.OverlapSphere(
                point + Vector3.up * 0.9f, Radius, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore) ?? Array.Empty<Collider>();
            overlapCount = resolved.Length;
        }

        for (int i = 0; i < overlapCount; i++)
        {
            Collider collider = resolved[i];
            if (collider == null || collider.isTrigger
                || collider.transform.IsChildOf(player.transform))
                continue;
            Character target = collider.GetComponentInParent<Character>();
            if (target != null && target)
            {
                if (passLargeTargets)
                    continue;
                if (!target.IsBoss()
                    && target.GetComponentInParent<Rigidbody>() is Rigidbody targetBody
                    && targetBody.mass <= 250f)
                {
                    continue;
                }
            }
            return true;
        }
        return false;
    }

    private void Strike(MjolnirAbilityContext context, Player player, Character target)
    {
        // Hostility is checked before `struck.Add`, so a non-hostile character is never recorded.
        // A second hit on the same target in a later step is rejected because `Add` returns false.
        if (!MjolnirAbilityCommon.IsHostile(player, target) || !struck.Add(target.GetInstanceID()))
            return;
        // With both damage and stagger at zero or below, there is nothing to deliver and the
        // impact call is skipped.
        if (context.Config.LightningStepDamage.Value <= 0f && context.Config.LightningStepStagger.Value <= 0f)
            return;
        context.Impact.DamageCharacter(
            player,
            target,
            target.GetCenterPoint(),
            context.Config.LightningStepDamage.Value,
            0f, 0f, false, context.Config.LightningStepStagger.Value, true);
    }

    /// <summary>
    /// Joystick input is used per axis, falling back to the keyboard axes when an axis is near
    /// zero. It is turned into a flat, camera-relative request. Without a request, the flattened
    /// look direction is used, then the transform's forward. `momentumBlend` 0 gives that camera
    /// direction and 1 gives the current horizontal velocity direction.
    /// </summary>
    private static Vector3 ResolveDirection(Player player, float momentumBlend)
    {
        Vector3 look = player.GetLookDir();
        Vector3 lookHorizontal = new(look.x, 0f, look.z);
        float inputX = ZInput.GetJoyLeftStickX();
        float inputY = ZInput.GetJoyLeftStickY();
        if (Mathf.Abs(inputX) < 0.01f)
            inputX = UnityEngine.Input.GetAxisRaw("Horizontal");
        if (Mathf.Abs(inputY) < 0.01f)
            inputY = UnityEngine.Input.GetAxisRaw("Vertical");
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        Vector3 movementRequest = camera != null
            ? camera.transform.right * inputX + camera.transform.forward * inputY
            : Vector3.zero;
        movementRequest.y = 0f;
        Vector3 velocity = player.GetVelocity();
        velocity.y = 0f;
        Vector3 camera_direction = movementRequest.sqrMagnitude > 0.01f
            ? movementRequest.normalized
            : (lookHorizontal.sqrMagnitude > 0.001f
                ? lookHorizontal.normalized : player.transform.forward);
        Vector3 momentum_direction =
            velocity.sqrMagnitude > 0.01f ? velocity.normalized : camera_direction;
        // Players can request movement perpendicular to an existing dash;
        // blend deliberately instead of making physical momentum sovereign.
        return Vector3.Lerp(camera_direction, momentum_direction, momentumBlend);
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
        Player player = owner;
        if (player == null || !player || player.IsDead() || player.IsTeleporting() || !context.AcceptsGameplayInput)
        {
            Stop(context);
            return;
        }

        // For example, at speed 30 with a 0.02 s step this allows 0.6 units, capped by what
        // remains. A non-positive step time allows nothing and stops the dash.
        float allowed = Mathf.Min(remaining, context.Config.LightningStepSpeed.Value * Mathf.Max(0f, fixedDeltaTime));
        if (allowed <= 0f)
        {
            Stop(context);
            return;
        }
        float travelled = Sweep(context, player, allowed, fixedDeltaTime);
        remaining -= travelled;
        // Less than 0.001 units of progress or of remaining distance ends the dash.
        if (travelled <= 0.001f || remaining <= 0.001f)
            Stop(context);
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        Stop(context);
    }

    /// <summary>
    /// If `Stop` throws, the catch clears the key fields so `IsActive` reports false.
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

    /// <summary>
    /// The authority completion is previewed only when both a preview and a token exist. It is
    /// committed if allowed and abandoned otherwise. The saved momentum is then restored with
    /// horizontal speed capped at the smaller of step speed and 20: a saved 25 at speed 30 becomes
    /// 20. The `finally` block resets all state even if either step throws.
    /// </summary>
    private void Stop(MjolnirAbilityContext context)
    {
        Player player = owner;
        ItemDrop.ItemData completionToken = token;
        try
        {
            if (authorityPreview is not null && completionToken is not null)
            {
                MjolnirAuthorityPreview completion = context.Authority.Preview(
                    completionToken, MjolnirCommand.CompleteLightningStep, nameof(Stop));
                if (completion.ShouldProceed)
                    context.Authority.Commit(completion);
                else
                    context.Authority.Abandon(completion, "lightning-step-completion-rejected");
            }

            if (player != null && player)
            {
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic)
                {
                    Vector3 preservedHorizontal =
                        Vector3.ClampMagnitude(preservedHorizontalVelocity,
                            Mathf.Min(context.Config.LightningStepSpeed.Value, 20f));
                    body.linearVelocity = preservedHorizontal
                        + Vector3.up * preservedVerticalVelocity;
                }
            }
        }
        finally
        {
            if (player != null)
            {
                // Logged only when a dash was actually running.
                context.Logger.LogDebug("Mjolnir Lightning Step completed and restored pre-step momentum.");
            }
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
