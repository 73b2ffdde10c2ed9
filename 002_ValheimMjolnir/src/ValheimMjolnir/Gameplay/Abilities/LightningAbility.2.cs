/*
 * Runs the hammer's lightning ability in two stages: a charge that the player holds, then a cast
 * that fires a planned series of strikes over later frames. Tick drives TickInput, which starts a
 * charge through TryPrepareLightning and BeginLightningCharge, checks the source every frame,
 * drains stamina, and on release hands off to TryLightning. TryLightning turns the charge time
 * into a strike plan and copies everything the cast needs into the pendingLightning fields. From
 * then on, something else has to call TickPending until the strikes run out, and completion or
 * cancellation resets those fields. The held hammer's state string in its custom data is changed
 * only inside an authority preview/commit, and each failure path restores that string or clears
 * the fields.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Networking;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>
/// A cast can come from the hammer in the player's right hand or from a hammer out in the world.
/// The charge fields and the pending fields are separate groups, so the next charge can start while
/// earlier strikes are still landing.
/// </summary>
internal sealed class LightningAbility : IMjolnirAbility
{
    /// <summary>
    /// Used both as the ability id and as the cooldown key.
    /// </summary>
    internal const string AbilityId = "mjolnir.lightning";
    private readonly ThrowAbility throwAbility;
    private readonly ImbuementController imbuement;
    /// <summary>
    /// Set to -1 when no charge is running; any value of 0 or more is the Time.time at which the
    /// charge began.
    /// </summary>
    private float lightningChargeStart = -1f;
    /// <summary>
    /// The hammer item chosen when the charge began; every later check is made against this exact
    /// item.
    /// </summary>
    private ItemDrop.ItemData lightningChargeToken;
    /// <summary>
    /// The latest aim point, which is valid only while hasLightningChargePoint is true.
    /// </summary>
    private Vector3 lightningChargePoint;
    private bool hasLightningChargePoint;
    private MjolnirHammerLight lightningChargeGlow;
    private AudioSource lightningChargeHum;
    /// <summary>
    /// Limits presentation failures to one logged warning per charge.
    /// </summary>
    private bool lightningChargePresentationFaulted;
    /// <summary>
    /// Route and source state are fixed by TryPrepareLightning for the rest of the charge.
    /// </summary>
    private LightningCastRoute lightningRoute;
    private MjolnirHammerState lightningSourceState;
    /// <summary>
    /// Holds the world hammer's last known position; TryRevalidateLightningWorldSource refreshes it
    /// and falls back to it.
    /// </summary>
    private Vector3 lightningSourcePosition;
    /// <summary>
    /// A non-null plan means a cast is scheduled; every other pending field is only meaningful
    /// while it is set.
    /// </summary>
    private LightningCastPlan pendingLightningPlan;
    /// <summary>
    /// One world point per planned strike, in the same order as plan.Strikes.
    /// </summary>
    private Vector3[] pendingLightningPoints;
    private Player pendingLightningOwner;
    private ItemDrop.ItemData pendingLightningToken;
    private LightningCastRoute pendingLightningRoute;
    private MjolnirHammerState pendingLightningSourceState;
    private Vector3 pendingLightningSourcePosition;
    /// <summary>
    /// The Time.time when the cast was scheduled; strike timing is measured from here plus the
    /// telegraph lead.
    /// </summary>
    private float pendingLightningStarted;
    private float pendingLightningTelegraphLead;
    private float pendingLightningDamage;
    private float pendingLightningRadius;
    private float pendingLightningStagger;
    private float pendingLightningKnockback;
    /// <summary>
    /// Holds the freeze factor for player casts and the charge multiplier for automatic casts; it
    /// drives effect intensity and the network announce.
    /// </summary>
    private float pendingLightningChargeMultiplier;
    /// <summary>
    /// Only automatic casts set this, and it adds the dropped-hammer shockwave effect to each
    /// strike.
    /// </summary>
    private bool pendingLightningAutomaticDroppedImpact;
    /// <summary>
    /// The index of the next strike that has not run yet.
    /// </summary>
    private int pendingLightningIndex;
    internal LightningAbility(ThrowAbility throwAbility, ImbuementController imbuement)
    {
        this.throwAbility = throwAbility;
        this.imbuement = imbuement;
    }

    public string Id => AbilityId;
    /// <summary>
    /// Stays active through both stages, so the host sees the ability as busy until the last
    /// scheduled strike has resolved.
    /// </summary>
    public bool IsActive => IsBusy;
    /// <summary>
    /// Counts only start times above zero, while IsBusy also counts a start time of exactly zero.
    /// </summary>
    internal bool IsCharging => lightningChargeStart > 0f;
    internal bool IsBusy => lightningChargeStart >= 0f || pendingLightningPlan != null;
    /// <summary>
    /// Returns -1 when no charge is running; otherwise the seconds since the charge began.
    /// </summary>
    internal float ChargeSeconds => lightningChargeStart < 0f ? -1f : Time.time - lightningChargeStart;

    /// <summary>
    /// Returns the stored point only during a charge that has a resolved aim point; otherwise point
    /// holds a stale value and the result is false.
    /// </summary>
    internal bool TryGetAimPoint(out Vector3 point)
    {
        point = lightningChargePoint;
        return lightningChargeStart >= 0f && hasLightningChargePoint;
    }

    /// <summary>
    /// A quick check that does not look at cooldown, hammer source or stamina; Start runs those
    /// through TryPrepareLightning.
    /// </summary>
    public bool CanStart(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        return player != null && player && lightningChargeStart < 0f && context.Config.EnableLightning.Value;
    }

    /// <summary>
    /// Each failure maps to its own result: no live player, lightning disabled in config, a charge
    /// already running, or a failed preparation.
    /// </summary>
    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || !player) return AbilityStartResult.InvalidState;
        if (!context.Config.EnableLightning.Value) return AbilityStartResult.Blocked;
        if (lightningChargeStart >= 0f) return AbilityStartResult.Rejected;
        if (!TryPrepareLightning(context, player, out ItemDrop.ItemData token)) return AbilityStartResult.Rejected;
        BeginLightningCharge(context, player, token);
        return AbilityStartResult.Started;
    }
    /// <summary>
    /// Input is handled here every frame; the pending strikes are not, because they advance through
    /// TickPending.
    /// </summary>
    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player player = context.Player;
        if (player == null || !player) return;
        TickInput(context, player);
    }
    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }
    /// <summary>
    /// Runs every frame: starts a charge on key press, keeps a running charge valid, and fires or
    /// cancels it when it ends.
    /// </summary>
    internal void TickInput(MjolnirAbilityContext context, Player player)
    {
        // Pressing lightning cancels any throw in progress, so the two abilities never charge at
        // the same time.
        if (context.Input.IsDown(context.Input.Lightning))
            throwAbility.Cancel(context, AbilityCancelReason.Manual);
        if (lightningChargeStart < 0f && context.Input.IsDown(context.Input.Lightning) &&
            TryPrepareLightning(context, player, out ItemDrop.ItemData sourceToken))
            BeginLightningCharge(context, player, sourceToken);
        // Nothing more to do unless a charge is running, including one that started this frame.
        if (lightningChargeStart < 0f) return;

        // A held charge needs the same item still in the right hand; a world charge needs the
        // registry to still show that hammer in a valid world state.
        bool heldSource = lightningRoute == LightningCastRoute.HeldHammer
            ? ReferenceEquals(player.RightItem, lightningChargeToken)
            : lightningChargeToken != null &&
              TryRevalidateLightningWorldSource(context, lightningChargeToken, out _);
        // Cancelling here restores the hammer's state string and ends the ability sequence.
        if (!MjolnirAbilityCommon.CanContinueThrow(player) || !heldSource)
        {
            CancelCharge(context);
            return;
        }

        float heldSeconds = Time.time - lightningChargeStart;
        // The aim point is refreshed every frame, so a held hammer follows the crosshair and a
        // world hammer follows its live position.
        hasLightningChargePoint = lightningRoute == LightningCastRoute.HeldHammer
            ? TryResolveCrosshairLightningPoint(context, player, out lightningChargePoint)
            : TryRevalidateLightningWorldSource(context, lightningChargeToken, out lightningChargePoint);
        // A fault in the glow, hum or arc effects only drops those effects; the charge itself goes
        // on.
        try
        {
            TickLightningChargeEffect(context, player, heldSeconds);
        }
        catch (System.Exception ex)
        {
            if (!lightningChargePresentationFaulted)
            {
                lightningChargePresentationFaulted = true;
                context.Logger.LogWarning("Mjolnir lightning charge presentation failed: " + ex);
            }
            MjolnirEffects.ReleaseStateLight(lightningChargeGlow);
            MjolnirEffects.ReleaseChargeHum(lightningChargeHum);
            lightningChargeGlow = null;
            lightningChargeHum = null;
        }
        // Drains stamina at a per-second rate scaled by frame time; for example, 10 per second at
        // 0.02 s per frame costs 0.2 each frame.
        float lightningDrain = context.Config.LightningChargeStaminaPerSecond.Value * Time.deltaTime;
        if (lightningDrain > 0f && context.Input.IsPressed(context.Input.Lightning))
            context.Stamina.Pay(player, lightningDrain);
        // Either signal ends the charge, so a key-up missed in one frame is still caught when the
        // key reads as not pressed.
        bool releaseLightning = context.Input.IsUp(context.Input.Lightning) ||
            !context.Input.IsPressed(context.Input.Lightning);
        // With stamina costs on, running out of stamina fires the charge as if the key had been
        // released.
        bool staminaDepleted = !context.Config.NoStaminaCost.Value && player.GetStamina() <= 0.01f;
        if (releaseLightning || staminaDepleted)
        {
            bool committed = false;
            // A hold of 0.2 s or less counts as a tap, which costs the flat tap stamina when cast.
            // No aim point means no cast.
            try { committed = hasLightningChargePoint && TryLightning(context, player, heldSeconds, heldSeconds <= 0.2f); }
            finally
            {
                // After a cast is committed, the charge is only cleared, because the hammer's
                // state string now belongs to the pending cast; otherwise CancelCharge restores
                // it.
                if (committed) ClearLightningCharge(context);
                else CancelCharge(context);
                // Runs whether the cast committed, failed or threw.
                context.Host.EndAbilitySequence();
            }
        }
    }
    /// <summary>
    /// Records the charge under an authority preview, then adds glow and hum effects in a separate
    /// step so an effect failure cannot undo the charge.
    /// </summary>
    private void BeginLightningCharge(
        MjolnirAbilityContext context, Player player, ItemDrop.ItemData token)
    {
        lightningChargePresentationFaulted = false;
        MjolnirAuthorityPreview authority = context.Authority.Preview(
            token, MjolnirCommand.BeginLightningCharge,
            "BeginLightningCharge");
        // If the authority declines, it returns with no charge recorded and no state changed.
        if (!authority.ShouldProceed) return;
        try
        {
            lightningChargeToken = token;
            lightningChargeStart = Time.time;
            // Setting the next arc time to now makes the first charge arc appear on the next tick.
            context.Host.NextChargeArcAt = Time.time;
            // Only a held hammer gets the Charging state string; a world hammer's item data is
            // left as it is.
            if (lightningRoute == LightningCastRoute.HeldHammer)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "Charging";
            context.Authority.Commit(authority);
        }
        catch
        {
            context.Authority.Abandon(authority, "exception");
            if (token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string current) &&
                current == "Charging")
                token.m_customData["com.jalledex.valheimmjolnir.state"] = lightningSourceState.ToString();
            ClearLightningCharge(context);
            throw;
        }
        try
        {
            Transform anchor = FindLightningChargeAnchor(context, player, token);
            if (anchor != null)
            {
                lightningChargeGlow = MjolnirEffects.CreateStateLight(
                    anchor, context.Config, MjolnirLightPhase.Charging);
                lightningChargeHum = MjolnirEffects.CreateChargeHum(anchor);
            }
        }
        catch (System.Exception ex)
        {
            context.Logger.LogWarning("Mjolnir lightning charge effect failed: " + ex);
        }
    }

    /// <summary>
    /// Arcs are spaced by charge level: Lerp(0.18, 0.07, normalized) gives 0.18 s at no charge,
    /// 0.125 s at half charge and 0.07 s at full charge.
    /// </summary>
    private void TickLightningChargeEffect(
        MjolnirAbilityContext context, Player player, float heldSeconds)
    {
        if (Time.time < context.Host.NextChargeArcAt) return;
        // The 0.01 floor on maximum charge stops a division by zero when the config sets it to 0.
        float normalized = Mathf.Clamp01(
            heldSeconds / Mathf.Max(0.01f, context.Config.LightningMaximumCharge.Value));
        context.Host.NextChargeArcAt = Time.time + Mathf.Lerp(0.18f, 0.07f, normalized);
        Transform anchor = lightningChargeToken != null
            ? FindLightningChargeAnchor(context, player, lightningChargeToken) : null;
        // If no anchor can be found, for example when the hammer object is gone, the glow and hum
        // are released instead of left floating.
        if (anchor == null)
        {
            MjolnirEffects.ReleaseStateLight(lightningChargeGlow);
            MjolnirEffects.ReleaseChargeHum(lightningChargeHum);
            lightningChargeGlow = null;
            lightningChargeHum = null;
            return;
        }
        // The Ensure calls reuse the existing light and hum or make new ones, so effects released
        // earlier come back when an anchor appears again.
        lightningChargeGlow = MjolnirEffects.EnsureStateLight(
            lightningChargeGlow, anchor, context.Config,
            MjolnirLightPhase.Charging, normalized);
        lightningChargeHum = MjolnirEffects.EnsureChargeHum(lightningChargeHum, anchor);
        MjolnirEffects.UpdateChargeHum(lightningChargeHum, normalized);
        MjolnirEffects.CreateChargeArc(anchor, context.Config, normalized, true);
    }

    /// <summary>
    /// Finds where charge effects attach, in this order: the player's hammer when it is in the
    /// right hand, then the world actor whose token id matches, then the world snapshot's dropped
    /// item. Returns null when none of them match.
    /// </summary>
    private static Transform FindLightningChargeAnchor(
        MjolnirAbilityContext context, Player player, ItemDrop.ItemData token)
    {
        if (ReferenceEquals(player.RightItem, token))
            return MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
        string tokenId = MjolnirItemIdentity.GetId(token);
        MjolnirWorldActor actor = context.Actor;
        // Items are matched by identity id with ordinal comparison, not by reference, because
        // world copies may be separate ItemData objects.
        if (actor != null && actor &&
            string.Equals(MjolnirItemIdentity.GetId(actor.Token), tokenId,
                System.StringComparison.Ordinal))
            return MjolnirEffects.FindHammerEffectAnchor(actor.gameObject) ?? actor.transform;
        if (context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot world) &&
            string.Equals(MjolnirItemIdentity.GetId(world.Token), tokenId,
                System.StringComparison.Ordinal) && world.Drop != null && world.Drop)
            return MjolnirEffects.FindHammerEffectAnchor(world.Drop.gameObject) ?? world.Drop.transform;
        return null;
    }

    /// <summary>
    /// Checks in order: cooldown, hammer source, worthiness, teleporting or staggering, minimum
    /// stamina, then a valid aim point. Each failure except source and worthiness shows its own
    /// message.
    /// </summary>
    private bool TryPrepareLightning(MjolnirAbilityContext context, Player player, out ItemDrop.ItemData token)
    {
        if (!context.Cooldowns.IsReady(AbilityId))
        {
            token = null;
            context.Messages.Show(player, "$msg_mjolnir_cooldown");
            return false;
        }
        if (!TryResolveLightningSource(
                context, player, out token, out LightningCastRoute route,
                out MjolnirHammerState sourceState, out Vector3 sourcePosition)) return false;
        if (!context.Worthiness.CanUse(player, token, true, true)) return false;
        if (((Character)player).IsTeleporting() || player.IsStaggering())
        {
            context.Messages.Show(player, "$msg_mjolnir_busy");
            return false;
        }
        if (!context.Stamina.CanPay(player, context.Config.LightningMinimumStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return false;
        }
        // This out parameter writes lightningChargePoint even when the check fails, but
        // hasLightningChargePoint and the route fields are only set on success.
        if (!(route == LightningCastRoute.HeldHammer
                ? TryResolveCrosshairLightningPoint(context, player, out lightningChargePoint)
                : TryRevalidateLightningWorldSource(context, token, out lightningChargePoint)))
        {
            context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
            return false;
        }
        hasLightningChargePoint = true;
        lightningRoute = route;
        lightningSourceState = sourceState;
        lightningSourcePosition = sourcePosition;
        return true;
    }

    /// <summary>
    /// A hammer in the world takes precedence: when the registry has a world snapshot, the equipped
    /// item is never considered.
    /// </summary>
    private static bool TryResolveLightningSource(
        MjolnirAbilityContext context, Player player, out ItemDrop.ItemData token,
        out LightningCastRoute route, out MjolnirHammerState sourceState, out Vector3 sourcePosition)
    {
        if (context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot world))
        {
            // Converts the world state into a hammer state for the route policy; any state not
            // listed counts as WorldIdle.
            sourceState = world.State switch
            {
                MjolnirState.WorldFlying => MjolnirHammerState.ThrownFlying,
                MjolnirState.WorldStuck => MjolnirHammerState.ThrownReady,
                MjolnirState.WorldReturning => MjolnirHammerState.ReturningMode,
                MjolnirState.WorldOneWaySpent => MjolnirHammerState.OneWaySpent,
                MjolnirState.WorldCataclysmCountdown => MjolnirHammerState.CataclysmCountdown,
                MjolnirState.WorldCataclysmLaunched => MjolnirHammerState.CataclysmLaunched,
                _ => MjolnirHammerState.WorldIdle
            };
            route = LightningRoutePolicy.Resolve(sourceState);
            token = world.Token;
            sourcePosition = world.Position;
            // A world state with no lightning route blocks the cast and shows the busy message.
            if (route != LightningCastRoute.None) return true;
            context.Messages.Show(player, "$msg_mjolnir_busy");
            return false;
        }
        // With no hammer in the world, the source has to be a registered, active Mjolnir in the
        // right hand.
        token = player.RightItem;
        sourceState = MjolnirHammerState.EquippedReady;
        route = LightningRoutePolicy.Resolve(sourceState);
        sourcePosition = player.transform.position;
        if (token == null || !MjolnirItemIdentity.IsMjolnir(token) || !context.Registry.IsActive(token))
        {
            context.Messages.Show(player, "$msg_mjolnir_equip_first");
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Turns the finished charge into a scheduled cast. It returns true only when a plan with at
    /// least one strike has been committed and stored in the pending fields.
    /// </summary>
    private bool TryLightning(
        MjolnirAbilityContext context, Player player, float heldSeconds, bool tap)
    {
        ItemDrop.ItemData token = lightningChargeToken;
        // The worthiness flag passed here is true only for the held route.
        if (token == null || !context.Worthiness.CanUse(
                player, token, lightningRoute == LightningCastRoute.HeldHammer, true)) return false;
        Vector3 origin;
        Ray ray = default;
        if (lightningRoute == LightningCastRoute.HeldHammer)
        {
            // A held cast needs the item still in hand, a fresh crosshair point and the camera
            // ray, which is later used for the range and path checks on spread strikes.
            if (!ReferenceEquals(player.RightItem, token) ||
                !TryResolveCrosshairLightningPoint(context, player, out origin) ||
                !MjolnirAbilityCommon.TryGetCameraCrosshairRay(out ray)) return false;
        }
        else if (!TryRevalidateLightningWorldSource(context, token, out origin)) return false;
        // Minimum stagger and knockback are 35% of their configured maximums; the profile scales
        // each one from minimum to maximum by charge.
        CrosshairLightningProfile profile = CrosshairLightningMath.Build(
            heldSeconds, context.Config.LightningMaximumCharge.Value,
            context.Config.LightningMinimumDamage.Value, context.Config.LightningDamage.Value,
            context.Config.LightningMinimumDamageRadius.Value,
            context.Config.LightningDamageRadius.Value,
            context.Config.LightningStagger.Value * 0.35f, context.Config.LightningStagger.Value,
            context.Config.LightningKnockback.Value * 0.35f, context.Config.LightningKnockback.Value,
            context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningChargedStrikeCount.Value);
        float normalized = profile.NormalizedCharge;
        // The freeze factor runs from 0.65 to 1.5; at half charge it is 0.65 + 0.85 × 0.5 = 1.075.
        float freeze = Mathf.Lerp(0.65f, 1.5f, normalized);
        // For example, a bonus of 0.5 at half charge gives 1 + 0.5 × 0.5 = 1.25, so the damage is
        // 25% above the profile's. A negative bonus is treated as 0.
        float multiplier = 1f + Mathf.Max(0f, context.Config.LightningMaximumChargeBonus.Value) * normalized;
        float damage = profile.Damage * multiplier;
        // The sequence number both seeds the strike pattern and is passed to the plan, so each
        // cast gets its own layout.
        long sequence = context.Host.BeginAbilitySequence();
        LightningCastSettings settings = new(
            context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningNormalStrikeMaximum.Value,
            context.Config.LightningChargedStrikeCount.Value,
            context.Config.LightningStrikeSpreadRadius.Value,
            context.Config.LightningMinimumStrikeSpacing.Value,
            context.Config.LightningStrikeInterval.Value,
            context.Config.LightningCooldown.Value);
        // Mixes the sequence with the player id, wrapping in unchecked arithmetic, so two players
        // casting at the same sequence still get different layouts.
        uint seed = unchecked((uint)sequence * 0x9E3779B1u ^ (uint)player.GetPlayerID());
        // The world-actor route is planned as a held-hammer cast; the route recorded elsewhere
        // stays unchanged.
        LightningCastPlan plan = LightningCastPlanner.Build(
            lightningRoute == LightningCastRoute.HeldHammerWorldActor
                ? LightningCastRoute.HeldHammer : lightningRoute, normalized, seed, sequence, settings);
        // An empty plan is treated as a failed cast, so the caller cancels the charge.
        if (plan.Strikes.Count == 0) return false;
        Vector3[] points = new Vector3[plan.Strikes.Count];
        for (int i = 0; i < plan.Strikes.Count; i++)
        {
            LightningOffset offset = plan.Strikes[i].Offset;
            Vector3 candidate = origin + new Vector3(offset.X, 0f, offset.Z);
            // Each point starts at the origin, so the first strike always lands on the aim point,
            // and a spread strike whose projection fails falls back to it.
            points[i] = origin;
            if (i == 0) continue;
            // A held-hammer spread strike is kept only if it stays within lightning range of the
            // camera, lands on usable ground and has a clear line from the camera.
            if (lightningRoute == LightningCastRoute.HeldHammer &&
                Vector3.Distance(ray.origin, candidate) <= context.Config.LightningRange.Value &&
                TryProjectLightningPoint(context, candidate, out Vector3 projected) &&
                Vector3.Distance(ray.origin, projected) <= context.Config.LightningRange.Value + 0.05f &&
                HasClearLightningPath(context, ray.origin, projected))
                points[i] = projected;
            else if (lightningRoute == LightningCastRoute.HeldHammerWorldActor &&
                     TryProjectLightningPoint(context, candidate, out Vector3 decentralizedPoint))
                points[i] = decentralizedPoint;
        }
        MjolnirAuthorityPreview castAuthority = context.Authority.Preview(
            token, MjolnirCommand.BeginLightningCast,
            "TryLightning");
        // If the authority declines, it returns false and the caller cancels the charge.
        if (!castAuthority.ShouldProceed) return false;
        bool committed = false;
        try
        {
            // Tap stamina is paid only after the cast is approved.
            if (tap) context.Stamina.Pay(player, context.Config.LightningTapStamina.Value);
            if (lightningRoute == LightningCastRoute.HeldHammer)
            {
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "LightningExecuting";
            }
            context.Authority.Commit(castAuthority);
            committed = true;
            pendingLightningPlan = plan;
            pendingLightningPoints = points;
            pendingLightningOwner = player;
            pendingLightningToken = token;
            pendingLightningRoute = lightningRoute;
            pendingLightningSourceState = lightningSourceState;
            // A held cast takes the player's position as its source, which is used for the
            // sustained-cadence effect; a world cast takes the hammer's position.
            pendingLightningSourcePosition = lightningRoute == LightningCastRoute.HeldHammer
                ? player.transform.position : origin;
            pendingLightningStarted = Time.time;
            // Strikes wait for this lead time so the telegraph can play first.
            pendingLightningTelegraphLead = BossDerivedPresentationMath.ChargedLightningTelegraphLead(normalized);
            pendingLightningDamage = damage;
            // A world-actor cast takes the larger of the profile radius and a radius scaled from
            // minimum to shockwave by charge.
            pendingLightningRadius = lightningRoute == LightningCastRoute.HeldHammerWorldActor
                ? Mathf.Max(profile.Radius,
                    Mathf.Lerp(context.Config.LightningMinimumDamageRadius.Value,
                        context.Config.LightningShockwaveRadius.Value, normalized))
                : profile.Radius;
            pendingLightningStagger = profile.Stagger;
            pendingLightningKnockback = profile.Knockback;
            pendingLightningChargeMultiplier = freeze;
            pendingLightningAutomaticDroppedImpact = false;
            pendingLightningIndex = 0;
            // The cooldown starts when the cast is committed, not when its last strike lands.
            context.Cooldowns.Start(AbilityId, plan.CooldownSeconds);
        }
        catch (System.Exception ex)
        {
            // Before the commit, the preview is abandoned and the exception rethrown. After the
            // commit, the cast cannot be undone, so the error is logged, the pending fields are
            // cleared and false is returned.
            if (!committed)
            {
                context.Authority.Abandon(castAuthority, "exception");
                throw;
            }
            context.Logger.LogError("Mjolnir lightning scheduling failed after charge completion: " + ex);
            ClearPendingLightning();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Valid only while the registry's world hammer has the same id and is in one of six active
    /// world states. On success it also updates lightningSourcePosition; on failure it returns the
    /// last known position.
    /// </summary>
    private bool TryRevalidateLightningWorldSource(
        MjolnirAbilityContext context, ItemDrop.ItemData token, out Vector3 position)
    {
        bool valid = context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot world) &&
            string.Equals(MjolnirItemIdentity.GetId(world.Token), MjolnirItemIdentity.GetId(token),
                System.StringComparison.Ordinal) &&
            (world.State is MjolnirState.WorldFlying or MjolnirState.WorldStuck or
                MjolnirState.WorldOneWaySpent or MjolnirState.WorldCataclysmCountdown or
                MjolnirState.WorldCataclysmLaunched or MjolnirState.WorldReturning);
        if (valid)
        {
            position = world.Position;
            lightningSourcePosition = position;
            return true;
        }
        position = lightningSourcePosition;
        return false;
    }

    /// <summary>
    /// Advances the pending cast. It returns false only when nothing is pending; true means this
    /// ability used the tick, even if it cancelled the cast or is still waiting on the telegraph.
    /// </summary>
    internal bool TickPending(MjolnirAbilityContext context, Player player)
    {
        LightningCastPlan plan = pendingLightningPlan;
        if (plan == null) return false;
        if (!IsPendingLightningValid(context, player))
        {
            CancelPending(context);
            return true;
        }
        float elapsed = Time.time - pendingLightningStarted;
        if (elapsed < pendingLightningTelegraphLead) return true;
        // Counts the strikes due within the time past the telegraph lead, starting from the next
        // unrun index. The loop bound also stops it from running past the plan.
        int due = LightningCastSchedule.CountDue(
            plan, elapsed - pendingLightningTelegraphLead, pendingLightningIndex);
        for (int i = 0; i < due && pendingLightningIndex < plan.Strikes.Count; i++)
        {
            // The index advances before the strike runs, so a strike that throws is never tried
            // again.
            int strikeIndex = pendingLightningIndex++;
            Vector3 point = pendingLightningPoints[strikeIndex];
            // For hammers that can keep moving, the planned offset is applied to the hammer's live
            // position instead of the point stored at cast time.
            if ((pendingLightningSourceState == MjolnirHammerState.ThrownFlying ||
                 pendingLightningSourceState == MjolnirHammerState.OneWaySpent ||
                 pendingLightningSourceState == MjolnirHammerState.CataclysmCountdown ||
                 pendingLightningSourceState == MjolnirHammerState.CataclysmLaunched) &&
                TryRevalidateLightningWorldSource(context, pendingLightningToken, out Vector3 liveWorldPoint))
            {
                LightningOffset offset = plan.Strikes[strikeIndex].Offset;
                point = liveWorldPoint + new Vector3(offset.X, 0f, offset.Z);
            }
            ExecutePendingLightningStrike(context, plan.Strikes[strikeIndex], point);
        }
        // Completion runs in the same tick as the last strike.
        if (pendingLightningIndex >= plan.Strikes.Count) CompletePendingLightning(context);
        return true;
    }

    /// <summary>
    /// The cast fails if the owner changed or died, is staggering or teleporting, or is no longer
    /// worthy of the item.
    /// </summary>
    private bool IsPendingLightningValid(MjolnirAbilityContext context, Player player)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        if (pendingLightningOwner != player ||
            token == null || player.IsDead() || player.IsStaggering() ||
            ((Character)player).IsTeleporting() || !context.Worthiness.CanUse(player, token, false, false))
            return false;
        // A held cast needs the item still in hand and active, with no hammer present in the
        // world.
        if (pendingLightningRoute == LightningCastRoute.HeldHammer)
            return ReferenceEquals(player.RightItem, token) && context.Registry.IsActive(token) &&
                !context.Registry.TryGetWorldSnapshot(out _);
        bool liveWorld = context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot world) &&
            string.Equals(MjolnirItemIdentity.GetId(world.Token), MjolnirItemIdentity.GetId(token),
                System.StringComparison.Ordinal) &&
            (world.State is MjolnirState.WorldFlying or MjolnirState.WorldStuck or
                MjolnirState.WorldOneWaySpent or MjolnirState.WorldCataclysmCountdown or
                MjolnirState.WorldCataclysmLaunched or MjolnirState.WorldReturning);
        // Moving world states may be anywhere, but a stuck or returning hammer must stay within 1
        // unit of where the cast began.
        return liveWorld && (world.State is MjolnirState.WorldFlying or MjolnirState.WorldOneWaySpent or
            MjolnirState.WorldCataclysmCountdown or MjolnirState.WorldCataclysmLaunched ||
            Vector3.Distance(world.Position, pendingLightningSourcePosition) <= 1f);
    }

    /// <summary>
    /// Damage, stagger and knockback are each scaled by the strike's damage share, so the strikes
    /// divide the cast's totals between them.
    /// </summary>
    private void ExecutePendingLightningStrike(
        MjolnirAbilityContext context, LightningStrikePlan strike, Vector3 point)
    {
        Player player = pendingLightningOwner;
        if (player == null || !player) return;
        float radius = pendingLightningRadius;
        try
        {
            context.Impact.DamageDestructiblesAt(player, point, radius,
                pendingLightningDamage * strike.DamageShare, true,
                pendingLightningStagger * strike.DamageShare,
                pendingLightningKnockback * strike.DamageShare, true);
        }
        catch (System.Exception ex)
        {
            context.Logger.LogError("Mjolnir lightning strike " +
                $"{strike.Id.CastId}:{strike.Id.StrikeIndex} failed after being consumed: {ex}");
        }
        // Sent after the damage step whether or not that step failed, so other clients still see
        // the strike.
        MjolnirNetService.Current?.AnnounceAbility(
            pendingLightningToken, AbilityId, point, pendingLightningChargeMultiplier);
        try
        {
            MjolnirEffects.CreatePlannedLightningStrike(
                point, radius, context.Config, pendingLightningChargeMultiplier);
            // A freeze factor of at least 1.33 adds a sustained cadence from just above the
            // source. In player casts this needs a normalized charge of about 0.8 or more, since
            // (1.33 − 0.65) / 0.85 ≈ 0.8.
            if (pendingLightningChargeMultiplier >= 1.33f)
                MjolnirEffects.CreateSustainedLightningCadence(
                    pendingLightningSourcePosition + Vector3.up, point,
                    context.Config, pendingLightningChargeMultiplier);
            if (pendingLightningAutomaticDroppedImpact)
                MjolnirEffects.CreateDroppedHammerLightningShockwave(point, context.Config);
        }
        catch (System.Exception ex)
            { context.Logger.LogWarning("Mjolnir lightning strike presentation failed: " + ex); }
    }

    /// <summary>
    /// Restores the held hammer's state string, then applies imbuement, a skill raise and noise for
    /// a live owner. Any failure is logged and the cast is not retried.
    /// </summary>
    private void CompletePendingLightning(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        Player player = pendingLightningOwner;
        if (token == null) { ClearPendingLightning(); return; }
        MjolnirAuthorityPreview authority = context.Authority.Preview(
            token, MjolnirCommand.CompleteLightningCast, "CompletePendingLightning");
        try
        {
            // World casts never changed the item's state string, so only held casts restore it.
            if (pendingLightningRoute == LightningCastRoute.HeldHammer)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = pendingLightningSourceState.ToString();
            context.Authority.Commit(authority);
            if (player != null && player)
            {
                imbuement.Apply(token, context.Actor, context.Player);
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(80f);
            }
        }
        catch (System.Exception ex)
        {
            context.Authority.Abandon(authority, "exception");
            context.Logger.LogError("Mjolnir lightning completion failed without retry: " + ex);
        }
        finally { ClearPendingLightning(); }
    }

    /// <summary>
    /// Schedules a cast with no charge, no authority preview and no telegraph lead, always on the
    /// world-actor route, with every strike offset from the given point.
    /// </summary>
    internal void TriggerAutomatic(
        MjolnirAbilityContext context, Player player, ItemDrop.ItemData token,
        float normalizedCharge, Vector3 strikePoint)
    {
        // Scales the normalized charge back to seconds so AbilityMath can work out the multiplier
        // from hold time.
        float multiplier = AbilityMath.ChargeMultiplier(
            normalizedCharge * context.Config.LightningMaximumCharge.Value,
            context.Config.LightningMaximumCharge.Value,
            context.Config.LightningMaximumChargeBonus.Value);
        float damage = context.Config.LightningDamage.Value * multiplier;
        // Uses the host's return sequence rather than BeginAbilitySequence, so no ability sequence
        // is opened for this cast.
        long sequence = context.Host.NextReturnSequence(true);
        LightningCastSettings settings = new(
            context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningNormalStrikeMaximum.Value,
            context.Config.LightningChargedStrikeCount.Value,
            context.Config.LightningStrikeSpreadRadius.Value,
            context.Config.LightningMinimumStrikeSpacing.Value,
            context.Config.LightningStrikeInterval.Value,
            context.Config.LightningCooldown.Value);
        uint seed = unchecked((uint)sequence * 0x9E3779B1u ^ (uint)player.GetPlayerID());
        LightningCastPlan plan = LightningCastPlanner.Build(
            LightningCastRoute.HeldHammerWorldActor, normalizedCharge, seed, sequence, settings);
        if (plan.Strikes.Count == 0) return;
        Vector3[] points = new Vector3[plan.Strikes.Count];
        for (int i = 0; i < plan.Strikes.Count; i++)
        {
            LightningOffset offset = plan.Strikes[i].Offset;
            points[i] = strikePoint + new Vector3(offset.X, 0f, offset.Z);
        }
        // Any cast already pending is cancelled first, restoring its state string, and then
        // replaced.
        if (pendingLightningPlan != null) CancelPending(context);
        pendingLightningPlan = plan;
        pendingLightningPoints = points;
        pendingLightningOwner = player;
        pendingLightningToken = token;
        pendingLightningRoute = LightningCastRoute.HeldHammerWorldActor;
        pendingLightningSourceState = MjolnirHammerState.ThrownReady;
        pendingLightningSourcePosition = strikePoint;
        pendingLightningStarted = Time.time;
        pendingLightningTelegraphLead = 0f;
        pendingLightningDamage = damage;
        pendingLightningRadius = context.Config.LightningShockwaveRadius.Value;
        pendingLightningStagger = 0f;
        // Fixed values for automatic casts: no stagger, knockback of 20 and the shockwave radius;
        // the dropped-impact flag is set.
        pendingLightningKnockback = 20f;
        pendingLightningChargeMultiplier = multiplier;
        pendingLightningAutomaticDroppedImpact = true;
        pendingLightningIndex = 0;
    }

    /// <summary>
    /// Aborts the pending cast without rewards. The held hammer's state string goes back to the
    /// state it had before the cast.
    /// </summary>
    internal void CancelPending(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        // With nothing to cancel through the authority, it only resets the fields.
        if (pendingLightningPlan == null || token == null)
        {
            ClearPendingLightning();
            return;
        }
        MjolnirAuthorityPreview authority = context.Authority.Preview(
            token, MjolnirCommand.CancelLightningCast, "CancelPending");
        try
        {
            if (pendingLightningRoute == LightningCastRoute.HeldHammer)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = pendingLightningSourceState.ToString();
            context.Authority.Commit(authority);
        }
        catch (System.Exception ex)
        {
            context.Authority.Abandon(authority, "exception");
            context.Logger.LogError(
                "Mjolnir lightning cancellation failed during cleanup: " + ex);
        }
        finally { ClearPendingLightning(); }
    }

    /// <summary>
    /// Resets every pending field, including the route to None, so IsBusy no longer sees a cast.
    /// </summary>
    private void ClearPendingLightning()
    {
        pendingLightningPlan = null; pendingLightningPoints = null;
        pendingLightningOwner = null; pendingLightningToken = null;
        pendingLightningRoute = LightningCastRoute.None;
        pendingLightningSourceState = MjolnirHammerState.WorldIdle;
        pendingLightningSourcePosition = Vector3.zero;
        pendingLightningStarted = 0f; pendingLightningTelegraphLead = 0f;
        pendingLightningDamage = 0f; pendingLightningRadius = 0f;
        pendingLightningStagger = 0f; pendingLightningKnockback = 0f;
        pendingLightningChargeMultiplier = 0f;
        pendingLightningAutomaticDroppedImpact = false; pendingLightningIndex = 0;
    }

    /// <summary>
    /// Picks the hostile character in range, inside the aim cone and in line of effect, with the
    /// lowest score, where misalignment weighs far more than distance.
    /// </summary>
    private static Character FindAimedCharacter(
        MjolnirAbilityContext context, Player player, Vector3 origin, Vector3 direction)
    {
        Character result = null;
        float best = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!MjolnirAbilityCommon.IsHostile(player, character)) continue;
            Vector3 delta = character.GetCenterPoint() - origin;
            float distance = delta.magnitude;
            if (distance <= 0.01f || distance > context.Config.LightningRange.Value) continue;
            float alignment = Vector3.Dot(direction, delta / distance);
            if (!AbilityMath.IsInsideAimCone(
                    alignment, Mathf.Max(context.Config.ThrowAimAssistDegrees.Value, 10f))) continue;
            if (!context.Impact.HasLightningLineOfEffect(origin, character.GetCenterPoint(), character))
                continue;
            // For example, alignment 0.99 at 20 m scores 0.01 × 120 + 0.16 = 1.36, while a
            // perfectly aligned target at 30 m scores 0.24 and wins.
            float score = (1f - alignment) * 120f + distance * 0.008f;
            if (score < best) { result = character; best = score; }
        }
        return result;
    }

    /// <summary>
    /// Uses the target's center when there is one; otherwise the first hit of a 0.3-radius sphere
    /// cast, or the point at full range if nothing is hit.
    /// </summary>
    private static Vector3 FindStrikePoint(
        MjolnirAbilityContext context, Vector3 origin, Vector3 direction, Character primary)
    {
        if (primary != null) return primary.GetCenterPoint();
        return Physics.SphereCast(origin, 0.3f, direction, out RaycastHit hit,
                   context.Config.LightningRange.Value,
                   Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ?
            hit.point : origin + direction * context.Config.LightningRange.Value;
    }

    /// <summary>
    /// Drops the candidate onto ground: it casts down 42 units from 2 units above the candidate and
    /// keeps the nearest hit that is not ignored and has a normal.y of at least 0.35, which rules
    /// out surfaces steeper than about 69.5 degrees.
    /// </summary>
    private static bool TryProjectLightningPoint(
        MjolnirAbilityContext context, Vector3 candidate, out Vector3 projected)
    {
        Vector3 start = candidate + Vector3.up * 2f;
        RaycastHit[] hits = context.Impact.QueryLightningRay(start, Vector3.down, 42f, out int hitCount);
        float best = float.MaxValue; RaycastHit point = default;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            Collider collider = hit.collider;
            if (collider == null || context.Impact.ShouldIgnoreLightningCollider(
                    collider, ignoreCharacters: true) ||
                hit.normal.y < 0.35f ||
                hit.distance >= best) continue;
            best = hit.distance; point = hit;
        }
        // Ground more than 0.75 above the candidate is rejected, so strikes do not climb onto
        // ledges or roofs.
        if (best == float.MaxValue || point.point.y > candidate.y + 0.75f)
            { projected = default; return false; }
        // The point is lifted 0.02 off the surface, and it is accepted only if the column from
        // 0.25 to 18 units above it is open sky.
        projected = point.point + Vector3.up * 0.02f;
        return context.Impact.HasLightningLineOfEffect(
            projected + Vector3.up * 0.25f, projected + Vector3.up * 18f,
            ignoreCharacters: true);
    }

    /// <summary>
    /// Finds the nearest hit along the crosshair that is not ignored, within lightning range, and
    /// pushes the point 0.02 along the surface normal. Range checks allow an extra 0.05 for that
    /// push.
    /// </summary>
    private static bool TryResolveCrosshairLightningPoint(
        MjolnirAbilityContext context, Player player, out Vector3 point)
    {
        if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out Ray ray))
            { point = default; return false; }
        Vector3 rayOrigin = ray.origin, direction = ray.direction;
        RaycastHit[] hits = context.Impact.QueryLightningRay(
            rayOrigin, direction, context.Config.LightningRange.Value, out int hitCount);
        float best = float.MaxValue; RaycastHit solid = default;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == null || context.Impact.ShouldIgnoreLightningCollider(
                    hit.collider, ignoreCharacters: true) ||
                hit.distance >= best) continue;
            best = hit.distance; solid = hit;
        }
        if (best != float.MaxValue)
        {
            point = solid.point + solid.normal * 0.02f;
            return Vector3.Distance(rayOrigin, point) <= context.Config.LightningRange.Value + 0.05f;
        }
        // When the crosshair ray misses every surface, project sample points
        // along it onto the ground below, farthest first.
        for (int step = 0; step < 8; step++)
        {
            // With a range of 40 the samples are at 40, 35, 30 and so on down to 5, so the
            // farthest valid ground wins.
            float distance = context.Config.LightningRange.Value * (8 - step) / 8f;
            Vector3 candidate = rayOrigin + direction * distance;
            if (TryProjectLightningPoint(context, candidate, out point) &&
                Vector3.Distance(rayOrigin, point) <= context.Config.LightningRange.Value + 0.05f &&
                HasClearLightningPath(context, rayOrigin, point)) return true;
        }
        point = default;
        return false;
    }

    /// <summary>
    /// Any blocking hit ends the path, except one within 0.12 of the end point, which allows for
    /// the target surface itself. Points closer than 0.01 count as clear.
    /// </summary>
    private static bool HasClearLightningPath(
        MjolnirAbilityContext context, Vector3 start, Vector3 end)
    {
        Vector3 delta = end - start;
        float distance = delta.magnitude;
        if (distance <= 0.01f) return true;
        RaycastHit[] hits = context.Impact.QueryLightningRay(
            start, delta / distance, distance, out int hitCount);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == null || context.Impact.ShouldIgnoreLightningCollider(
                    hit.collider, ignoreCharacters: true)) continue;
            if (hit.distance < distance - 0.12f) return false;
        }
        return true;
    }

    /// <summary>
    /// Clears both stages: the charge first, then any pending cast.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        CancelCharge(context);
        CancelPending(context);
    }

    /// <summary>
    /// The finally block runs even on the early return, so the charge fields are always reset and
    /// the ability sequence always ended. Errors are rethrown after the preview is abandoned.
    /// </summary>
    internal void CancelCharge(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = lightningChargeToken;
        MjolnirAuthorityPreview authority = null;
        try
        {
            if (lightningChargeStart < 0f || token == null) return;
            authority = context.Authority.Preview(token,
                MjolnirCommand.CancelLightningCharge, "CancelCharge");
            // The state string is restored only if it still reads Charging, so a state already
            // moved on by a committed cast is left as it is.
            if (token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string current) &&
                current == "Charging")
                token.m_customData["com.jalledex.valheimmjolnir.state"] = lightningSourceState.ToString();
            context.Authority.Commit(authority);
        }
        catch
        {
            if (authority != null) context.Authority.Abandon(authority, "exception");
            throw;
        }
        finally
        {
            ClearLightningCharge(context);
            context.Host.EndAbilitySequence();
        }
    }

    /// <summary>
    /// The glow and hum are copied out and the fields reset before they are released, so the state
    /// is already clean if a release throws.
    /// </summary>
    private void ClearLightningCharge(MjolnirAbilityContext context)
    {
        MjolnirHammerLight light = lightningChargeGlow;
        AudioSource hum = lightningChargeHum;
        lightningChargeGlow = null;
        lightningChargeHum = null;
        lightningChargePresentationFaulted = false;
        lightningChargeToken = null;
        lightningChargePoint = Vector3.zero;
        hasLightningChargePoint = false;
        lightningRoute = LightningCastRoute.None;
        lightningSourceState = MjolnirHammerState.WorldIdle;
        lightningSourcePosition = Vector3.zero;
        lightningChargeStart = -1f;
        context.Host.NextChargeArcAt = 0f;
        MjolnirEffects.ReleaseStateLight(light);
        MjolnirEffects.ReleaseChargeHum(hum);
    }
    /// <summary>
    /// Each stage is cleaned up on its own; if the authority-aware path throws, the fields are
    /// reset directly so no charge or cast is left behind.
    /// </summary>
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try { CancelCharge(context); }
        catch (System.Exception ex)
        {
            context.Logger.LogWarning("Mjolnir lightning charge force cleanup failed: " + ex);
            ClearLightningCharge(context);
        }
        try { CancelPending(context); }
        catch (System.Exception ex)
        {
            context.Logger.LogWarning("Mjolnir lightning cast force cleanup failed: " + ex);
            ClearPendingLightning();
        }
    }
}
