/*
 * Starts a long leap from a tap of the flight key pressed without the modifier, and lets the leap
 * run on its own after that. Start checks, in order: the player, the enable flag, the shared gate,
 * swim, teleport and stagger state, the chain rule, headroom above the player, a usable rigidbody,
 * reach room along the look ray, and stamina. Only when every check passes does it pay stamina,
 * start the cooldown, apply ForceJump and give the pull to MjolnirLeapPull, aimed at origin +
 * direction × range. The ability keeps only a press timestamp and two reusable hit buffers, so
 * IsActive stays false.
 */
using System;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>Long, exactly targeted momentum pull followed by a touchdown protection.</summary>
/// <remarks>A single sphere sweep along the camera's pitch-aware world ray selects the destination.</remarks>
internal sealed class AssistedLeapAbility : IMjolnirAbility
{
    private static bool IsChainAllowed(MjolnirAbilityContext context, Player player)
    {
        // The chain rule gets the grounded state, the current time and the time the cooldown ends
        // (now plus what remains of it); LeapMath decides the outcome from these.
        return LeapMath.IsChainAllowed(player.IsOnGround(), UnityEngine.Time.time,
            UnityEngine.Time.time + context.Cooldowns.GetRemaining(AbilityId));
    }

    internal const string AbilityId = "mjolnir.assistedleap";
    private const float RequiredHeadroom = 3.5f;
    private const float ReachProbeRadius = 0.4f;
    private const float ReachOrigin = 1.4f;
    /// <summary>
    /// These fixed-size buffers are reused by the NonAlloc casts: at most 8 ceiling hits and 16
    /// reach hits are examined per cast.
    /// </summary>
    private readonly UnityEngine.RaycastHit[] ceilingHits = new UnityEngine.RaycastHit[8];
    private readonly UnityEngine.RaycastHit[] reachHits = new UnityEngine.RaycastHit[16];
    /// <summary>
    /// -1 means no press is being tracked; any other value is the Time.time at which the flight key
    /// went down.
    /// </summary>
    private float pressStarted = -1f;
    public string Id => AbilityId;
    public bool IsActive => false;

    public bool CanStart(MjolnirAbilityContext context)
    {
        var player = context.Player;
        // The second player test uses Unity's object truth check, which also rejects a destroyed
        // Player whose C# reference is still non-null.
        return player != null && player &&
               context.Config.EnableAssistedLeap.Value &&
               AbilityGate.CanStart(context, player, AbilityId, player.RightItem, false) &&
               IsChainAllowed(context, player);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        var player = context.Player;
        if (player == null || !player) return AbilityStartResult.InvalidState;
        if (!context.Config.EnableAssistedLeap.Value) return AbilityStartResult.Rejected;
        var hammer = player.RightItem;
        var refusal = AbilityGate.Refuse(context, player, AbilityId, hammer, true, false);
        if (refusal.HasValue) return refusal.Value;
        if (hammer == null) return AbilityStartResult.InvalidState;
        if (player.IsSwimming() || player.IsTeleporting() || player.IsStaggering()) return AbilityStartResult.Blocked;
        if (!IsChainAllowed(context, player)) return AbilityStartResult.Blocked;
        // MeasureHeadroom returns Infinity when nothing is hit within its 4.5 m ray, and that
        // counts as open sky for the headroom check.
        if (!LeapMath.HasHeadroom(MeasureHeadroom(context, player), RequiredHeadroom))
        {
            context.Messages.Show(player, "$msg_mjolnir_busy"); return AbilityStartResult.Blocked;
        }

        var body = player.GetComponent<UnityEngine.Rigidbody>();
        // A missing or kinematic rigidbody fails here, before any stamina or cooldown is spent.
        if (body == null || body.isKinematic) return AbilityStartResult.InvalidState;

        var direction = ResolveReachDirection(player);
        var origin = player.transform.position + UnityEngine.Vector3.up * ReachOrigin;
        // ProbeReach returns Infinity when nothing blocks the sweep; LeapMath combines that result
        // with the configured range to get the pull distance.
        var range = LeapMath.AnchorDistance(ProbeReach(player, origin, direction, context.Config.AssistedLeapRange.Value),
            context.Config.AssistedLeapRange.Value);
        if (!LeapMath.HasReachRoom(range))
        {
            context.Messages.Show(player, "$msg_mjolnir_busy"); return AbilityStartResult.Blocked;
        }

        if (!context.Stamina.CanPay(player, context.Config.AssistedLeapStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }

        var speed = context.Config.AssistedLeapPullSpeed.Value;
        var duration = LeapMath.PullSeconds(range, speed, context.Config.AssistedLeapPullSeconds.Value);
        // Stamina, cooldown and movement are committed only after every refusal path above, so a
        // blocked leap costs nothing.
        context.Stamina.Pay(player, context.Config.AssistedLeapStamina.Value);
        context.Cooldowns.Start(AbilityId, context.Config.AssistedLeapCooldown.Value);
        player.ForceJump(direction * (speed * LeapMath.PullSpeedFactor(0f, duration)), false);

        // Presentation runs after every rule has committed; a rig or particle failure must never
        // strand the stamina already paid, the movement already applied, or start an unwanted cooldown.
        MjolnirAnimationDriver? animation = null;
        try { animation = context.Host.EnsureAnimation(player); }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir assisted leap could not reach the rig: {exception}"); }
        // The pull still begins with a null animation if the rig lookup threw.
        MjolnirLeapPull.Begin(player, hammer, origin + direction * range, speed, duration, animation, context.Logger);
        context.Host.BeginTouchdownProtection(player, context.Config.AssistedLeapProtectionSeconds.Value);
        try
        {
            player.AddNoise(40f);
            MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config, 0.45f);
        }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir assisted leap presentation failed: {exception}"); }
        MjolnirRestingSite.Current?.NotifyFirstLeap();
        context.Logger.LogDebug($"Mjolnir assisted leap pulling {range:0.0}m along the crosshair over {duration:0.00}s.");
        return AbilityStartResult.Started;
    }

    /// <summary>Returns the normalized pitch-aware look ray.</summary>
    private static UnityEngine.Vector3 ResolveReachDirection(Player player)
    {
        var look = player.GetLookDir();
        // A near-zero look vector falls back to the body's facing.
        if (look.sqrMagnitude < 0.001f) look = player.transform.forward;
        look.Normalize();
        var horizontal = new UnityEngine.Vector3(look.x, 0f, look.z);
        if (horizontal.sqrMagnitude < 0.001f)
        {
            horizontal = player.transform.forward;
            horizontal.y = 0f;
            // When both the look and the body facing are vertical, there is no horizontal heading,
            // so the ray is world up for a level or upward look and world forward otherwise.
            if (horizontal.sqrMagnitude < 0.001f) return look.y >= 0f ? UnityEngine.Vector3.up : UnityEngine.Vector3.forward;
        }
        horizontal.Normalize();
        // Asin turns look.y into a pitch angle in radians, which is converted to degrees, clamped
        // by LeapMath, and converted back. Example: look.y = 0.5 gives 30°; if the clamp leaves it
        // as is, the result is 0.866 × horizontal + 0.5 × up.
        var pitch = LeapMath.ClampPitch(UnityEngine.Mathf.Asin(UnityEngine.Mathf.Clamp(look.y, -1f, 1f)) * 57.29578f) * 0.017453292f;
        return (horizontal * UnityEngine.Mathf.Cos(pitch) + UnityEngine.Vector3.up * UnityEngine.Mathf.Sin(pitch)).normalized;
    }

    private float ProbeReach(Player player, UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float range)
    {
        // Max(0, range) keeps the sweep length from going negative if the configured range is
        // negative.
        var hits = UnityEngine.Physics.SphereCastNonAlloc(origin, ReachProbeRadius, direction, reachHits,
            UnityEngine.Mathf.Max(0f, range), -5, UnityEngine.QueryTriggerInteraction.Ignore);
        var best = UnityEngine.Mathf.Infinity;
        for (var index = 0; index < hits; index++)
        {
            var hit = reachHits[index];
            // The filter skips triggers, the player's own colliders, every character, and
            // zero-distance hits, which SphereCast reports for colliders already overlapping the
            // start sphere. The nearest remaining distance wins.
            if (hit.collider == null || hit.collider.isTrigger ||
                hit.collider.transform.IsChildOf(player.transform) || hit.collider.GetComponentInParent<Character>() != null ||
                hit.distance <= 0f) continue;
            if (hit.distance < best) best = hit.distance;
        }
        return best;
    }

    private float MeasureHeadroom(MjolnirAbilityContext context, Player player)
    {
        // The ray starts 0.4 m above the player's feet and runs 4.5 m straight up, using the same
        // filtering as the reach probe apart from the zero-distance rule.
        var ceiling = UnityEngine.Physics.RaycastNonAlloc(player.transform.position + UnityEngine.Vector3.up * 0.4f,
            UnityEngine.Vector3.up, ceilingHits, 4.5f, -5, UnityEngine.QueryTriggerInteraction.Ignore);
        var best = UnityEngine.Mathf.Infinity;
        for (var index = 0; index < ceiling; index++)
        {
            var hit = ceilingHits[index];
            if (hit.collider == null || hit.collider.isTrigger ||
                hit.collider.transform.IsChildOf(player.transform) || hit.collider.GetComponentInParent<Character>() != null) continue;
            if (hit.distance < best) best = hit.distance;
        }
        return best;
    }

    /// <summary>A tap of the flight key without the modifier starts the leap.</summary>
    internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
    {
        if (modifierHeld)
        {
            pressStarted = -1f;
            return;
        }
        // The frame the key goes down only records the time; classification waits for later
        // frames.
        if (context.Input.IsDown(context.Input.Flight)) { pressStarted = UnityEngine.Time.time; return; }
        if (pressStarted < 0f) return;
        var duration = UnityEngine.Time.time - pressStarted;
        // Once the press has lasted long enough to count as a hold, tracking is dropped, so the
        // eventual release cannot fire a tap.
        if (InputGesturePolicy.ClassifyHeld(duration, context.Input.HoldSeconds) == InputGesture.Hold)
        {
            pressStarted = -1f;
            return;
        }
        // A release is detected either by the up event or by the key no longer being pressed.
        // Start's result is ignored because Start shows its own refusal messages.
        if (context.Input.IsUp(context.Input.Flight) || !context.Input.IsPressed(context.Input.Flight))
        {
            pressStarted = -1f;
            if (InputGesturePolicy.ClassifyReleased(duration, context.Input.HoldSeconds) == InputGesture.Tap) Start(context);
        }
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        var player = context.Player;
        if (player != null && player) TickInput(context, player, context.Input.IsModifierHeld);
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        pressStarted = -1f;
        // This stops any pull already running on the player, not only the press tracking.
        MjolnirLeapPull.For(context.Player)?.StopImmediately();
    }

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        // If Cancel throws, the press tracking is still reset so no stale tap can fire.
        try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir assisted leap force cleanup failed: {exception}");
            pressStarted = -1f;
        }
    }
}
