/*
 * Runs the hammer's lightning ability in two phases. In the first, TickInput handles a
 * hold-to-charge window each frame. In the second, a scheduled cast is fired strike by strike by
 * TickPending. While the key is held, the charge follows one source: the equipped hammer aimed
 * through the crosshair, or the hammer's world snapshot while it is thrown, fallen or returning.
 * The charge also drains stamina and drives glow, hum and arc effects. On release, TryLightning
 * builds a strike plan, resolves every strike point, commits through the authority preview and
 * commit protocol, and copies the result into the pending fields. The charge fields are then
 * cleared, while the pending fields live until completion or cancel. Start is a separate one-shot
 * path with fixed costs that damages at once.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Items;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class LightningAbility : IMjolnirAbility
{
    /// <summary>
    /// Key for both the cooldown entry and the network ability announcement of each strike.
    /// </summary>
    internal const string AbilityId = "mjolnir.lightning";
    /// <summary>
    /// Any throw in progress is cancelled on every frame the lightning key goes down, before a
    /// charge can begin.
    /// </summary>
    private readonly ThrowAbility throwAbility;
    /// <summary>
    /// Applied once per finished cast, and only if the owning player still exists at completion.
    /// </summary>
    private readonly ImbuementController imbuement;
    /// <summary>
    /// The hammer item being charged, or null outside a charge. On the Cast route it is compared by
    /// reference against the player's right-hand item every frame.
    /// </summary>
    private ItemDrop.ItemData lightningChargeToken;
    /// <summary>
    /// Last resolved aim or source point. It is rewritten every charge frame even when resolution
    /// fails, so only hasLightningChargePoint says whether it can be used.
    /// </summary>
    private Vector3 lightningChargePoint;
    /// <summary>
    /// Release fires only when this is true; a failed resolution on the last frame turns the
    /// release into a cancel.
    /// </summary>
    private bool hasLightningChargePoint;
    private MjolnirHammerLight lightningChargeGlow;
    private AudioSource lightningChargeHum;
    /// <summary>
    /// Set after the first presentation exception so the warning is logged once per charge.
    /// ClearLightningCharge and BeginLightningCharge reset it.
    /// </summary>
    private bool lightningChargePresentationFaulted;
    /// <summary>
    /// Chosen by TryPrepareLightning. Cast means the equipped hammer; the other routes read the
    /// hammer's world snapshot instead of the right hand.
    /// </summary>
    private LightningCastRoute lightningRoute;
    /// <summary>
    /// Source state captured at prepare time. It is written back into the token's state entry when
    /// a Cast-route charge is cancelled.
    /// </summary>
    private MjolnirHammerState lightningSourceState;
    /// <summary>
    /// Last position at which the world source was confirmed. TryRevalidateLightningWorldSource
    /// hands it back when revalidation fails.
    /// </summary>
    private Vector3 lightningSourcePosition;
    /// <summary>
    /// Non-null exactly while a cast is scheduled. TickPending, IsBusy and CancelPending all key
    /// off this field.
    /// </summary>
    private LightningCastPlan pendingLightningPlan;
    /// <summary>
    /// One point per plan strike, in the same index order as plan.Strikes.
    /// </summary>
    private Vector3[] pendingLightningPoints;
    private Player pendingLightningOwner;
    private ItemDrop.ItemData pendingLightningToken;
    private LightningCastRoute pendingLightningRoute;
    private MjolnirHammerState pendingLightningSourceState;
    private Vector3 pendingLightningSourcePosition;
    /// <summary>
    /// Time.time when the cast was scheduled; strike timing is measured from here plus the
    /// telegraph lead.
    /// </summary>
    private float pendingLightningStarted;
    private float pendingLightningTelegraphLead;
    private float pendingLightningDamage;
    private float pendingLightningRadius;
    private float pendingLightningStagger;
    private float pendingLightningKnockback;
    /// <summary>
    /// Holds the visual multiplier rather than the damage multiplier; at 1.33 or above it adds the
    /// sustained cadence effect.
    /// </summary>
    private float pendingLightningChargeMultiplier;
    /// <summary>
    /// True only for casts scheduled by TriggerAutomatic, which add the dropped-hammer shockwave
    /// effect to each strike.
    /// </summary>
    private bool pendingLightningAutomaticDroppedImpact;
    /// <summary>
    /// Index of the next strike to fire; the cast completes once it reaches the strike count.
    /// </summary>
    private int pendingLightningIndex;

    // Charge state: -1 when not charging
    private float lightningChargeStart = -1f;

    public string Id => AbilityId;
    public bool IsActive => IsBusy;
    internal bool IsCharging => lightningChargeStart > 0f;
    /// <summary>
    /// Busy covers both phases, so the ability reports active while charging and also while
    /// scheduled strikes remain.
    /// </summary>
    internal bool IsBusy => lightningChargeStart >= 0f || pendingLightningPlan != null;
    /// <summary>
    /// Returns -1 outside a charge. For example, a charge started at 12.0 reads 0.75 at Time.time
    /// 12.75.
    /// </summary>
    internal float ChargeSeconds => lightningChargeStart < 0f ? -1f : Time.time - lightningChargeStart;

    internal LightningAbility(ThrowAbility throwAbility, ImbuementController imbuement)
    {
        this.throwAbility = throwAbility;
        this.imbuement = imbuement;
    }

    /// <summary>
    /// Succeeds only during a charge whose last aim resolution worked. The out value is still the
    /// stored point otherwise, which is zero after a clear.
    /// </summary>
    internal bool TryGetAimPoint(out Vector3 point)
    {
        point = lightningChargePoint;
        return lightningChargeStart >= 0f && hasLightningChargePoint;
    }

    /// <summary>
    /// The second test on p uses Unity's overloaded bool, which is false for a destroyed object
    /// that is not yet null. A charge already in progress blocks a new start.
    /// </summary>
    public bool CanStart(MjolnirAbilityContext context)
    {
        // Gameplay precondition: player must exist to ever start charge
        Player p = context.Player;
        return p != null && p && lightningChargeStart < 0f && context.Config.EnableLightning.Value;
    }

    /// <summary>
    /// One-shot strike that bypasses the charge. It checks, in order: a Mjolnir of quality 5 or
    /// more in the right hand, cooldown, durability, stamina affordability and a valid aim.
    /// Stamina, durability and cooldown are spent only after every check has passed.
    /// </summary>
    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || player.RightItem == null ||
            !MjolnirItemIdentity.IsMjolnir(player.RightItem) || player.RightItem.m_quality < 5)
            return AbilityStartResult.NotUnlocked;
        ItemDrop.ItemData hammer = player.RightItem;

        // The remaining cooldown is rounded up, so 0.2 seconds left shows as 1s.
        if (!context.Cooldowns.IsReady(AbilityId))
        {
            context.Messages.Show(player, string.Format("Lightning Strike cooldown: {0}s",
                Mathf.CeilToInt(context.Cooldowns.GetRemaining(AbilityId))));
            return AbilityStartResult.Rejected;
        }

        if (hammer.m_durability < 10f)
        {
            context.Messages.Show(player, "Lightning Strike requires " +
                (30f * StormDamage.CostFactor(hammer.m_quality)) +
                " stamina and 10 durability.");
            return AbilityStartResult.Rejected;
        }

        if (!context.Stamina.CanPay(player, 30f))
        {
            context.Messages.Show(player, "Lightning Strike requires " +
                (30f * StormDamage.CostFactor(hammer.m_quality)) +
                " stamina and 10 durability.");
            return AbilityStartResult.Rejected;
        }

        // Find the nearest hit along the 100m crosshair ray
        if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out Ray ray))
            return AbilityStartResult.Rejected;
        // Keeps the nearest hit that the impact service does not ignore. The 100.01 starting value
        // lets a miss be told apart from a hit at exactly 100 m.
        RaycastHit[] hits = context.Impact.QueryLightningRay(ray.origin, ray.direction, 100f,
            out int hitCount);
        float bestDistance = 100.01f;
        Vector3 strikePoint = ray.origin + ray.direction * 100f;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider != null && !context.Impact.ShouldIgnoreLightningCollider(hit.collider, false) &&
                hit.distance < bestDistance)
            {
                bestDistance = hit.distance;
                strikePoint = hit.point;
            }
        }

        // Only a filtered hit lowers bestDistance, so with no valid hit it stays at 100.01 and the
        // start is rejected.
        if (bestDistance > 100f)
        {
            context.Messages.Show(player, "Aim at a target within 100m.");
            return AbilityStartResult.Rejected;
        }

        // TryPay is checked before durability drops, so a failed payment leaves the hammer
        // untouched.
        if (!context.Stamina.TryPay(player, 30f))
            return AbilityStartResult.Rejected;
        // Clamped at zero so durability never goes negative.
        hammer.m_durability = Mathf.Max(0f, hammer.m_durability - 10f);
        context.Logger.LogInfo($"Lightning Strike durability={hammer.m_durability:F1} (-10)");
        context.Cooldowns.Start(AbilityId, 480f);

        // Flattened to the horizontal plane so the player only turns about the vertical axis.
        // Near-zero vectors are skipped because LookRotation has no direction to face.
        Vector3 toTarget = strikePoint - player.transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 0.01f)
            player.transform.rotation = Quaternion.LookRotation(toTarget);

        StormBifrostPose.Ability(player, 2, 0.85f, strikePoint);

        // Additional random strikes near the primary target
        int extraStrikes = UnityEngine.Random.Range(1, 4); // 1..3
        float damage = StormDamage.Strike(hammer.m_quality);

        for (int i = 0; i < extraStrikes; i++)
        {
            // The first bolt lands within 1 m of the aim point and uses the raw offset point.
            // Later bolts spread up to 15 m and move to projected ground only when
            // TryProjectLightningPoint accepts them.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * (i == 0 ? 1f : 15f);
            Vector3 strikePos = strikePoint + new Vector3(offset.x, 0f, offset.y);
            if (i > 0 && TryProjectLightningPoint(context, strikePos, out Vector3 projectedStrike))
                strikePos = projectedStrike;
            // The static flag is set only around this damage call and cleared in finally, so an
            // exception in the call cannot leave it set for other damage.
            MjolnirImpactService.StormTargetedStrike = true;
            try { context.Impact.DamageDestructiblesAt(player, strikePos, 3f, damage, true, 0f, -1f, true, false, null); }
            finally { MjolnirImpactService.StormTargetedStrike = false; }
            MjolnirEffects.CreatePlannedLightningStrike(strikePos, 3f, context.Config, 1f);
            context.Logger.LogInfo($"Lightning Strike bolt {i + 1}/{extraStrikes}: damage={damage}, offset={offset.magnitude:F2}m");
        }
        return AbilityStartResult.Started;
    }

    /// <summary>
    /// Input polling runs only while the player object is alive in Unity's sense; scheduled strikes
    /// are driven separately through TickPending.
    /// </summary>
    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player player = context.Player;
        if (player != null && player)
            TickInput(context, player);
    }

    /// <summary>
    /// Charge release is detected by polling in TickInput, not through this callback, so both hooks
    /// do nothing.
    /// </summary>
    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }

    public void Release(MjolnirAbilityContext context) { }

    /// <summary>
    /// Per-frame charge state machine, in this order: cancel any throw, maybe begin a charge,
    /// verify the source, refresh the aim point, update effects, drain stamina, then fire or cancel
    /// on release. Any early exit after the charge begins goes through CancelCharge so the token
    /// state and the ability sequence are restored.
    /// </summary>
    internal void TickInput(MjolnirAbilityContext context, Player player)
    {
        if (context.Input.IsDown(context.Input.Lightning))
            throwAbility.Cancel(context, AbilityCancelReason.Manual);
        // A charge begins only on the frame the key goes down, only when no charge is running, and
        // only if every preparation check passes.
        if (lightningChargeStart < 0f && context.Input.IsDown(context.Input.Lightning) &&
            TryPrepareLightning(context, player, out ItemDrop.ItemData token))
        {
            BeginLightningCharge(context, player, token);
        }
        if (lightningChargeStart < 0f) return;
        Vector3 sourcePosition;
        // On the Cast route the same item instance must still be in the right hand. Other routes
        // need a world snapshot that still matches the token's identity and is in a
        // lightning-capable state.
        bool sourceValid = lightningRoute == LightningCastRoute.AimedMultiStrike
            ? ReferenceEquals(player.RightItem, lightningChargeToken)
            : lightningChargeToken != null &&
              TryRevalidateLightningWorldSource(context, lightningChargeToken, out sourcePosition);
        if (!MjolnirAbilityCommon.CanContinueThrow(player) || !sourceValid)
        { CancelCharge(context); return; }
        float charge = Time.time - lightningChargeStart;
        // A failed refresh does not cancel the charge here. It clears hasLightningChargePoint, so
        // a release on such a frame discharges nothing and cancels instead.
        hasLightningChargePoint = lightningRoute == LightningCastRoute.AimedMultiStrike
            ? TryResolveCrosshairLightningPoint(context, player, out lightningChargePoint)
            : TryRevalidateLightningWorldSource(context, lightningChargeToken, out lightningChargePoint);
        // Presentation failures must not stop the charge. The effects are released and dropped,
        // and TickLightningChargeEffect recreates them next frame through the Ensure calls.
        try { TickLightningChargeEffect(context, player, charge); }
        catch (Exception ex)
        {
            if (!lightningChargePresentationFaulted)
            { lightningChargePresentationFaulted = true; context.Logger.LogWarning($"Mjolnir lightning charge presentation failed: {ex}"); }
            // Log once and continue gameplay without visual/audio state.
            MjolnirEffects.ReleaseStateLight(lightningChargeGlow); MjolnirEffects.ReleaseChargeHum(lightningChargeHum);
            lightningChargeGlow = null; lightningChargeHum = null;
        }
        // Continuous stamina drain while charging
        float perSecond = context.Config.LightningChargeStaminaPerSecond.Value * Time.deltaTime;
        if (perSecond > 0f && context.Input.IsPressed(context.Input.Lightning))
            context.Stamina.Pay(player, perSecond);
        // Discharge on release, or when stamina runs out
        bool release = context.Input.IsUp(context.Input.Lightning) || !context.Input.IsPressed(context.Input.Lightning);
        // A forced discharge happens only when stamina costs are enabled and stamina has reached
        // about zero.
        bool staminaFire = !context.Config.NoStaminaCost.Value && player.GetStamina() <= 0.01f;
        if (!(release || staminaFire)) return;
        bool discharged = false;
        // A charge held 0.2 s or less counts as a tap. Success clears only the charge fields and
        // leaves the new pending cast in place. Any failure or exception goes through CancelCharge
        // to restore the token state. The ability sequence is ended in both cases.
        try { discharged = hasLightningChargePoint && TryLightning(context, player, charge, charge <= 0.2f); }
        finally
        {
            if (discharged) ClearLightningCharge(context);
            else CancelCharge(context);
            context.Host.EndAbilitySequence();
        }
    }

    /// <summary>
    /// Asks the authority first and changes nothing if it declines. The charge fields and the
    /// Charging state entry are set inside a try, so a failure before commit is abandoned, the
    /// state entry is restored if it still reads Charging, the fields are cleared and the exception
    /// is rethrown. Effects are created only after commit, and their failure only logs a warning.
    /// </summary>
    private void BeginLightningCharge(MjolnirAbilityContext context, Player player, ItemDrop.ItemData token)
    {
        lightningChargePresentationFaulted = false;
        // Enter the charge interval only after reservation; abandon rolls the sole undurable transition back.
        MjolnirAuthorityPreview preview = context.Authority.Preview(token, MjolnirCommand.BeginLightningCharge, nameof(BeginLightningCharge));
        if (!preview.ShouldProceed) return;
        try
        {
            lightningChargeToken = token; lightningChargeStart = Time.time;
            // Setting the next arc time to now makes the first charge tick emit an arc at once.
            context.Host.NextChargeArcAt = Time.time;
            // Only the equipped hammer gets the Charging marker. A world-source charge leaves the
            // token's custom data unchanged.
            if (lightningRoute == LightningCastRoute.AimedMultiStrike)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "Charging";
            context.Authority.Commit(preview);
        }
        catch
        {
            context.Authority.Abandon(preview, "exception");
            if (token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string value) &&
                value == "Charging")
                token.m_customData["com.jalledex.valheimmjolnir.state"] = lightningSourceState.ToString();
            ClearLightningCharge(context);
            throw;
        }
        try
        {
            Transform anchor = FindLightningChargeAnchor(context, player, token);
            if (anchor != null)
            {
                lightningChargeGlow = MjolnirEffects.CreateStateLight(anchor, context.Config,
                    MjolnirLightPhase.Charging);
                lightningChargeHum = MjolnirEffects.CreateChargeHum(anchor);
            }
        }
        catch (Exception ex)
        {
            context.Logger.LogWarning($"Mjolnir lightning charge effect failed: {ex}");
        }
    }

    /// <summary>
    /// Throttled by the host's next-arc time. The interval shrinks from 0.18 s at no charge to 0.07
    /// s at full charge. For example, with a 3 s maximum and 1.5 s held, normalized is 0.5 and the
    /// next arc follows 0.125 s later.
    /// </summary>
    private void TickLightningChargeEffect(MjolnirAbilityContext context, Player player, float heldSeconds)
    {
        if (Time.time < context.Host.NextChargeArcAt) return;
        // The 0.01 floor prevents division by zero or by a negative maximum. Charges held past the
        // maximum clamp to 1.
        float normalized = Mathf.Clamp01(heldSeconds / Mathf.Max(0.01f, context.Config.LightningMaximumCharge.Value));
        context.Host.NextChargeArcAt = Time.time + Mathf.Lerp(0.18f, 0.07f, normalized);
        Transform anchor = lightningChargeToken != null
            ? FindLightningChargeAnchor(context, player, lightningChargeToken)
            : null;
        // Without an anchor the glow and hum are released instead of left floating at an old
        // position.
        if (anchor == null)
        {
            MjolnirEffects.ReleaseStateLight(lightningChargeGlow); MjolnirEffects.ReleaseChargeHum(lightningChargeHum);
            lightningChargeGlow = null; lightningChargeHum = null; return;
        }
        // The Ensure helpers take the current glow and hum, possibly null after a fault, and
        // return the instances to keep.
        lightningChargeGlow = MjolnirEffects.EnsureStateLight(
            lightningChargeGlow, anchor, context.Config, MjolnirLightPhase.Charging, normalized);
        lightningChargeHum = MjolnirEffects.EnsureChargeHum(lightningChargeHum, anchor);
        MjolnirEffects.UpdateChargeHum(lightningChargeHum, normalized);
        MjolnirEffects.CreateChargeArc(anchor, context.Config, normalized, true);
    }

    /// <summary>
    /// Looks for the effect anchor in three places: the player's hand when the token is equipped,
    /// then the live world actor, then the registry's dropped item. The second and third match by
    /// ordinal identity string, not by reference, and fall back to the object's own transform when
    /// no dedicated anchor exists.
    /// </summary>
    private static Transform FindLightningChargeAnchor(MjolnirAbilityContext context, Player player,
        ItemDrop.ItemData token)
    {
        if (ReferenceEquals(player.RightItem, token))
            return MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
        string identity = MjolnirItemIdentity.GetId(token);
        MjolnirWorldActor actor = context.Actor;
        if (actor != null && actor && string.Equals(MjolnirItemIdentity.GetId(actor.Token), identity, StringComparison.Ordinal))
            return MjolnirEffects.FindHammerEffectAnchor(actor.gameObject) ?? actor.transform;
        if (context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot) &&
            string.Equals(MjolnirItemIdentity.GetId(snapshot.Token), identity, StringComparison.Ordinal) &&
            snapshot.Drop != null && snapshot.Drop)
            return MjolnirEffects.FindHammerEffectAnchor(snapshot.Drop.gameObject) ?? snapshot.Drop.transform;
        return null;
    }

    /// <summary>
    /// Runs the checks in order and stops at the first failure, usually showing a message key.
    /// Route, source state and source position are stored only after all checks pass. The aim point
    /// field is written by the out argument even when the last check fails.
    /// </summary>
    private bool TryPrepareLightning(MjolnirAbilityContext context, Player player, out ItemDrop.ItemData token)
    {
        if (!context.Cooldowns.IsReady(AbilityId))
        { token = null; context.Messages.Show(player, "$msg_mjolnir_cooldown"); return false; }
        if (!TryResolveLightningSource(context, player, out token, out LightningCastRoute route,
            out MjolnirHammerState sourceState, out Vector3 sourcePosition)) return false;
        if (!context.Worthiness.CanUse(player, token, true, true)) return false;
        if (player.IsTeleporting() || player.IsStaggering()) { context.Messages.Show(player, "$msg_mjolnir_busy"); return false; }
        if (!context.Stamina.CanPay(player, context.Config.LightningMinimumStamina.Value))
        { context.Messages.Show(player, "$msg_mjolnir_stamina"); return false; }
        if (route == LightningCastRoute.AimedMultiStrike
            ? !TryResolveCrosshairLightningPoint(context, player, out lightningChargePoint)
            : !TryRevalidateLightningWorldSource(context, token, out lightningChargePoint))
        { context.Messages.Show(player, "$msg_mjolnir_invalid_ground"); return false; }
        hasLightningChargePoint = true;
        lightningRoute = route; lightningSourceState = sourceState; lightningSourcePosition = sourcePosition;
        return true;
    }

    /// <summary>
    /// An existing world snapshot takes priority: if the registry has one, the charge always comes
    /// from that world hammer and the equipped path is never tried. Snapshot states without a
    /// mapping become Unavailable. The route comes from LightningRoutePolicy, and a Reject route is
    /// reported as busy.
    /// </summary>
    private static bool TryResolveLightningSource(MjolnirAbilityContext context, Player player,
        out ItemDrop.ItemData token, out LightningCastRoute route, out MjolnirHammerState sourceState,
        out Vector3 sourcePosition)
    {
        if (context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot))
        {
            sourceState = HammerStateProjection.FromLogicalState(snapshot.State);
            route = LightningRoutePolicy.Resolve(sourceState);
            token = snapshot.Token; sourcePosition = snapshot.Position;
            if (route != LightningCastRoute.Reject) return true;
            context.Messages.Show(player, "$msg_mjolnir_busy");
            return false;
        }
        // The out values are assigned before validation because C# requires them on every return
        // path; the caller ignores them when this returns false.
        token = player.RightItem;
        sourceState = MjolnirHammerState.Held;
        route = LightningRoutePolicy.Resolve(sourceState);
        sourcePosition = player.transform.position;
        if (token == null || !MjolnirItemIdentity.IsMjolnir(token) || !context.Registry.IsActive(token))
        { context.Messages.Show(player, "$msg_mjolnir_equip_first"); return false; }
        return true;
    }

    /// <summary>
    /// Fires the charge. A false return makes TickInput cancel the charge, and true means a pending
    /// cast now exists. Everything that can still fail, such as aim, plan and authority, is checked
    /// before any tap stamina is paid. The tap stamina, state entry, pending fields and cooldown
    /// are then set only after the authority preview proceeds.
    /// </summary>
    private bool TryLightning(MjolnirAbilityContext context, Player player, float heldSeconds, bool tap)
    {
        ItemDrop.ItemData token = lightningChargeToken;
        // A fresh probe at the fire edge: absorbs the discharge stamina too.
        if (token == null ||
            !context.Worthiness.CanUse(player, token, lightningRoute == LightningCastRoute.AimedMultiStrike, true)) return false;
        Ray ray = default;
        Vector3 start;
        if (lightningRoute == LightningCastRoute.AimedMultiStrike)
        {
            if (!ReferenceEquals(player.RightItem, token) ||
                !TryResolveCrosshairLightningPoint(context, player, out start) ||
                !MjolnirAbilityCommon.TryGetCameraCrosshairRay(out ray)) return false;
        }
        else if (!TryRevalidateLightningWorldSource(context, token, out start)) return false;
        // The minimum stagger and knockback are 35% of the configured values; the profile
        // interpolates between the minimum and full values by charge.
        CrosshairLightningProfile profile = CrosshairLightningMath.Build(heldSeconds,
            context.Config.LightningMaximumCharge.Value,
            context.Config.LightningMinimumDamage.Value, context.Config.LightningDamage.Value,
            context.Config.LightningMinimumDamageRadius.Value, context.Config.LightningDamageRadius.Value,
            context.Config.LightningStagger.Value * 0.35f,
            context.Config.LightningStagger.Value,
            context.Config.LightningKnockback.Value * 0.35f,
            context.Config.LightningKnockback.Value, context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningChargedStrikeCount.Value);
        float normalizedCharge = profile.NormalizedCharge;
        // Visual scale runs from 0.65 at no charge to 1.5 at full charge; normalized 0.5 gives
        // 1.075.
        float visualMultiplier = Mathf.Lerp(0.65f, 1.5f, normalizedCharge);
        // With a bonus of 0.5 and normalized charge 0.6 the multiplier is 1.3, so a profile damage
        // of 100 becomes 130. A negative bonus is treated as zero.
        float chargeMultiplier = 1f + Mathf.Max(0f, context.Config.LightningMaximumChargeBonus.Value) * normalizedCharge;
        float damage = profile.Damage * chargeMultiplier;
        long sequence = context.Host.BeginAbilitySequence();
        LightningCastSettings settings = new(context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningNormalStrikeMaximum.Value, context.Config.LightningChargedStrikeCount.Value,
            context.Config.LightningStrikeSpreadRadius.Value, context.Config.LightningMinimumStrikeSpacing.Value,
            context.Config.LightningStrikeInterval.Value, context.Config.LightningCooldown.Value);
        // Mixes the sequence number and the player ID into the planner seed. The unchecked cast
        // lets the multiply wrap instead of throwing, and the same sequence and player always give
        // the same plan.
        uint plannerSeed = unchecked((uint)((int)sequence * (int)0x9E3779B1 ^ (int)player.GetPlayerID()));
        // The planner is given AimedMultiStrike in place of HammerShockwave; every other route is passed
        // through unchanged.
        LightningCastPlan plan = LightningCastPlanner.Build(lightningRoute == LightningCastRoute.HammerShockwave
                ? LightningCastRoute.AimedMultiStrike : lightningRoute, normalizedCharge, plannerSeed, sequence, settings);
        // An empty plan returns before the authority preview, so nothing is paid, committed or put
        // on cooldown.
        if (plan.Strikes.Count == 0) return false;
        // Resolve all strike points at the release edge.
        Vector3[] points = new Vector3[plan.Strikes.Count];
        for (int i = 0; i < plan.Strikes.Count; i++)
        {
            LightningOffset offset = plan.Strikes[i].Offset;
            Vector3 requested = start + new Vector3(offset.X, 0f, offset.Z);
            // Every strike starts at the resolved start point, and the first strike always stays
            // there. A later strike moves only if its route and checks allow it, and otherwise
            // stacks on the start point.
            points[i] = start;
            if (i > 0)
            {
                // A successor bolt moves to its projected ground point only when that point is in range and clear.
                if (lightningRoute == LightningCastRoute.AimedMultiStrike &&
                    Vector3.Distance(ray.origin, requested) <= context.Config.LightningRange.Value &&
                    TryProjectLightningPoint(context, requested, out Vector3 projectedSuccessor) &&
                    Vector3.Distance(ray.origin, projectedSuccessor) <= context.Config.LightningRange.Value + 0.05f &&
                    HasClearLightningPath(context, ray.origin, projectedSuccessor))
                    points[i] = projectedSuccessor;
                else if (lightningRoute == LightningCastRoute.HammerShockwave &&
                         TryProjectLightningPoint(context, requested, out Vector3 projectedPlayerSuccessor))
                    points[i] = projectedPlayerSuccessor;
            }
        }
        // The preview comes after all points are resolved, so a refusal discards the plan with no
        // side effects.
        MjolnirAuthorityPreview preview = context.Authority.Preview(token,
            MjolnirCommand.CommitLightningCast, nameof(TryLightning));
        if (!preview.ShouldProceed) return false;
        bool committed = false;
        try
        {
            // A tap pays its extra stamina cost here, inside the try, before the authority commit.
            if (tap) context.Stamina.Pay(player, context.Config.LightningTapStamina.Value);
            if (lightningRoute == LightningCastRoute.AimedMultiStrike)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "LightningExecuting";
            // The committed flag splits failure handling. Before commit the preview is abandoned
            // and the exception rethrown. After commit the error is logged, any partly written
            // pending state is cleared and false is returned.
            context.Authority.Commit(preview); committed = true;
            pendingLightningPlan = plan; pendingLightningPoints = points; pendingLightningOwner = player;
            pendingLightningToken = token; pendingLightningRoute = lightningRoute;
            // For the Cast route the player's position is stored as the source, which later
            // anchors the sustained cadence effect; world routes store the hammer's resolved
            // point.
            pendingLightningSourceState = lightningSourceState; pendingLightningSourcePosition = lightningRoute == LightningCastRoute.AimedMultiStrike
                ? player.transform.position : start; pendingLightningStarted = Time.time;
            pendingLightningTelegraphLead = BossDerivedPresentationMath
                .ChargedLightningTelegraphLead(normalizedCharge);
            pendingLightningDamage = damage;
            // Only HammerShockwave widens the radius: it uses the larger of the profile radius and
            // a blend from the minimum radius to the shockwave radius by charge.
            pendingLightningRadius = lightningRoute == LightningCastRoute.HammerShockwave
                ? Mathf.Max(profile.Radius,
                    Mathf.Lerp(context.Config.LightningMinimumDamageRadius.Value,
                        context.Config.LightningShockwaveRadius.Value, normalizedCharge))
                : profile.Radius;
            pendingLightningStagger = profile.Stagger; pendingLightningKnockback = profile.Knockback;
            pendingLightningChargeMultiplier = visualMultiplier; pendingLightningAutomaticDroppedImpact = false;
            pendingLightningIndex = 0;
            // Cooldown is part of the accepted generation, so a release-time abandonment cannot bypass it.
            context.Cooldowns.Start(AbilityId, plan.CooldownSeconds);
        }
        catch (Exception ex)
        {
            if (!committed)
            {
                context.Authority.Abandon(preview, "exception");
                throw;
            }
            context.Logger.LogError($"Mjolnir lightning scheduling failed after charge completion: {ex}");
            ClearPendingLightning();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Succeeds only when the registry's world hammer has the same identity as the token and is in
    /// one of the five airborne, fallen or returning states. Success also refreshes the cached
    /// source position, including during pending ticks. Failure returns the cached position with
    /// false.
    /// </summary>
    private bool TryRevalidateLightningWorldSource(MjolnirAbilityContext context, ItemDrop.ItemData token,
        out Vector3 position)
    {
        bool valid = context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot) &&
            string.Equals(MjolnirItemIdentity.GetId(snapshot.Token), MjolnirItemIdentity.GetId(token), StringComparison.Ordinal) &&
            snapshot.State is MjolnirState.Recalling or MjolnirState.ThrownOutbound or MjolnirState.Dropped or
                MjolnirState.Returning or MjolnirState.Caught;
        if (valid)
        {
            position = snapshot.Position;
            lightningSourcePosition = position;
            return true;
        }
        position = lightningSourcePosition;
        return false;
    }

    // ---- Pending cast tick ----
    internal bool TickPending(MjolnirAbilityContext context, Player player)
    {
        LightningCastPlan plan = pendingLightningPlan;
        if (plan == null) return false;
        // A pending cast that has become invalid is cancelled through the authority rather than
        // just dropped, so the token's state entry is restored.
        if (!IsPendingLightningValid(context, player) ) { CancelPending(context); return true; }
        float elapsed = Time.time - pendingLightningStarted;
        // No strike fires until the telegraph lead has passed.
        if (elapsed < pendingLightningTelegraphLead) return true;
        // CountDue gets the time since the lead ended and the index already fired. The loop also
        // stops at the end of the plan so the index never goes past the strike list.
        int due = LightningCastSchedule.CountDue(plan, elapsed - pendingLightningTelegraphLead, pendingLightningIndex);
        for (int dueIndex = 0; dueIndex < due; dueIndex++)
        {
            if (pendingLightningIndex >= plan.Strikes.Count) break;
            // The index advances before the strike runs, so a strike that throws still counts as
            // consumed and is never retried.
            int index = pendingLightningIndex++;
            Vector3 point = pendingLightningPoints[index];
            // For a hammer still moving, the point is rebuilt from the live source position plus
            // the plan offset. Outbound and Dropped sources, and failed revalidations, keep the point
            // resolved at release.
            bool movingSource = pendingLightningSourceState == MjolnirHammerState.Returning ||
                pendingLightningSourceState == MjolnirHammerState.Catching;
            if (movingSource && TryRevalidateLightningWorldSource(context, pendingLightningToken, out Vector3 source))
            {
                LightningOffset offset = plan.Strikes[index].Offset;
                point = source + new Vector3(offset.X, 0f, offset.Z);
            }
            ExecutePendingLightningStrike(context, plan.Strikes[index], point);
        }
        // Completion runs in the same call that fires the last strike.
        if (pendingLightningIndex >= plan.Strikes.Count) CompletePendingLightning(context);
        return true;
    }

    /// <summary>
    /// The owner must be the same player, alive, not staggering or teleporting, and still worthy. A
    /// Cast-route cast also needs the same hammer in hand, still active in the registry, with no
    /// world snapshot present. Other routes need a matching snapshot in a lightning-capable state.
    /// A ThrownOutbound or Dropped hammer must also stay within 1 m of the stored source position, while the
    /// moving states may drift.
    /// </summary>
    private bool IsPendingLightningValid(MjolnirAbilityContext context, Player player)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        if (pendingLightningOwner != player || token == null || player.IsDead() ||
            player.IsStaggering() || player.IsTeleporting() ||
            !context.Worthiness.CanUse(player, token, false, false))
            return false;
        if (pendingLightningRoute == LightningCastRoute.AimedMultiStrike)
            return ReferenceEquals(player.RightItem, token) && context.Registry.IsActive(token) &&
                   !context.Registry.TryGetWorldSnapshot(out _);
        return context.Registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot) &&
            string.Equals(MjolnirItemIdentity.GetId(snapshot.Token), MjolnirItemIdentity.GetId(token), StringComparison.Ordinal) &&
            (snapshot.State is MjolnirState.Recalling or MjolnirState.ThrownOutbound or MjolnirState.Dropped or
                MjolnirState.Returning or MjolnirState.Caught) &&
            ((snapshot.State is MjolnirState.Recalling or
                MjolnirState.Returning or MjolnirState.Caught) ||
            Vector3.Distance(snapshot.Position, pendingLightningSourcePosition) <= 1f);
    }

    /// <summary>
    /// Damage, stagger and knockback are each scaled by the strike's share; with pending damage 120
    /// and a share of 0.25 the strike deals 30. A damage exception is logged, and the network
    /// announcement and effects still run for that point.
    /// </summary>
    private void ExecutePendingLightningStrike(MjolnirAbilityContext context, LightningStrikePlan strike, Vector3 point)
    {
        Player player = pendingLightningOwner;
        if (player == null || !player) return;
        float radius = pendingLightningRadius;
        try
        {
            context.Impact.DamageDestructiblesAt(player, point, radius,
                pendingLightningDamage * strike.DamageShare,
                true,
                pendingLightningStagger * strike.DamageShare,
                pendingLightningKnockback * strike.DamageShare, true, false, null);
        }
        catch (Exception ex)
        { context.Logger.LogError($"Mjolnir lightning strike {strike.Id.CastId}:{strike.Id.StrikeIndex} failed after being consumed: {ex}"); }
        MjolnirNetService.Current?.AnnounceAbility(pendingLightningToken, AbilityId, point,
            pendingLightningChargeMultiplier);
        // Disposable cosmetics never affect damage, lifecycle, cooldown or the sequence key.
        try
        {
            MjolnirEffects.CreatePlannedLightningStrike(point, radius, context.Config, pendingLightningChargeMultiplier);
            // In a cast from TryLightning the multiplier is 0.65 + 0.85 × charge, so this cadence
            // appears only from a normalized charge of 0.8 upward.
            if (pendingLightningChargeMultiplier >= 1.33f)
                MjolnirEffects.CreateSustainedLightningCadence(pendingLightningSourcePosition +
                    Vector3.up, point, context.Config, pendingLightningChargeMultiplier);
            if (pendingLightningAutomaticDroppedImpact)
                MjolnirEffects.CreateDroppedHammerLightningShockwave(point, context.Config);
        }
        catch (Exception ex) { context.Logger.LogWarning($"Mjolnir lightning strike presentation failed: {ex}"); }
    }

    /// <summary>
    /// Restores the Cast-route token state, commits the completion, and only then applies
    /// imbuement, skill gain and noise once for the whole cast. A failure abandons the preview and
    /// is logged without retry, and the pending fields are cleared in every case.
    /// </summary>
    private void CompletePendingLightning(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        Player player = pendingLightningOwner;
        if (token == null) { ClearPendingLightning(); return; }
        MjolnirAuthorityPreview preview = context.Authority.Preview(token,
            MjolnirCommand.CompleteLightning, nameof(CompletePendingLightning));
        try
        {
            if (pendingLightningRoute == LightningCastRoute.AimedMultiStrike)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = pendingLightningSourceState.ToString();
            context.Authority.Commit(preview);
            if (player != null && player)
            {
                // Applied once per discharge, after all strikes have resolved.
                imbuement.Apply(token, context.Actor, context.Player);
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(80f);
            }
        }
        catch (Exception ex)
        { context.Authority.Abandon(preview, "exception"); context.Logger.LogError($"Mjolnir lightning completion failed without retry: {ex}"); }
        finally { ClearPendingLightning(); }
    }

    /// <summary>
    /// Schedules a cast with no charge, no stamina cost, no cooldown and no authority preview,
    /// driven by a caller-supplied charge and point. Strike points are the raw planned offsets
    /// around that point, without ground projection. Damage is the configured lightning damage
    /// times the multiplier, stagger is zero, knockback is fixed at 20, and the radius is the
    /// shockwave radius.
    /// </summary>
    internal void TriggerAutomatic(MjolnirAbilityContext context, Player player, ItemDrop.ItemData token,
        float normalizedCharge, Vector3 strikePoint)
    {
        float visualMultiplier = AbilityMath.ChargeMultiplier(
            normalizedCharge * context.Config.LightningMaximumCharge.Value,
            context.Config.LightningMaximumCharge.Value, context.Config.LightningMaximumChargeBonus.Value);
        float damage = context.Config.LightningDamage.Value * visualMultiplier;
        long sequence = context.Host.NextReturnSequence(true);
        LightningCastSettings settings = new(context.Config.LightningNormalStrikeMinimum.Value,
            context.Config.LightningNormalStrikeMaximum.Value, context.Config.LightningChargedStrikeCount.Value,
            context.Config.LightningStrikeSpreadRadius.Value, context.Config.LightningMinimumStrikeSpacing.Value,
            context.Config.LightningStrikeInterval.Value, context.Config.LightningCooldown.Value);
        uint seed = unchecked((uint)((int)sequence * (int)0x9E3779B1 ^ (int)player.GetPlayerID()));
        LightningCastPlan plan = LightningCastPlanner.Build(LightningCastRoute.HammerShockwave,
            normalizedCharge, seed, sequence, settings);
        if (plan.Strikes.Count == 0) return;
        Vector3[] points = new Vector3[plan.Strikes.Count];
        for (int i = 0; i < plan.Strikes.Count; i++)
        { LightningOffset o = plan.Strikes[i].Offset; points[i] = strikePoint + new Vector3(o.X, 0f, o.Z); }
        // Any cast already pending is cancelled first so its token state is restored before its
        // fields are overwritten.
        if (pendingLightningPlan != null) CancelPending(context);
        pendingLightningPlan = plan; pendingLightningPoints = points; pendingLightningOwner = player; pendingLightningToken = token;
        pendingLightningRoute = LightningCastRoute.HammerShockwave; pendingLightningSourceState = MjolnirHammerState.Outbound;
        // The strike point also becomes the stored source position, and for Outbound the pending
        // validity check uses it with its 1 m limit.
        pendingLightningSourcePosition = strikePoint; pendingLightningStarted = Time.time;
        // The automatic path strikes without a telegraph lead.
        pendingLightningTelegraphLead = 0f;
        pendingLightningDamage = damage; pendingLightningRadius = context.Config.LightningShockwaveRadius.Value;
        pendingLightningStagger = 0f; pendingLightningKnockback = 20f;
        pendingLightningChargeMultiplier = visualMultiplier; pendingLightningAutomaticDroppedImpact = true; pendingLightningIndex = 0;
    }

    /// <summary>
    /// With nothing pending or no token, this only clears fields. Otherwise it restores the
    /// Cast-route state entry and commits the abort. Errors are abandoned and logged without
    /// rethrowing, and the pending fields are always cleared.
    /// </summary>
    internal void CancelPending(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = pendingLightningToken;
        if (pendingLightningPlan == null || token == null) { ClearPendingLightning(); return; }
        MjolnirAuthorityPreview preview = context.Authority.Preview(token,
            MjolnirCommand.CancelLightningCast, nameof(CancelPending));
        try
        {
            if (pendingLightningRoute == LightningCastRoute.AimedMultiStrike)
                token.m_customData["com.jalledex.valheimmjolnir.state"] = pendingLightningSourceState.ToString();
            context.Authority.Commit(preview);
        }
        catch (Exception ex)
        { context.Authority.Abandon(preview, "exception"); context.Logger.LogError($"Mjolnir lightning cancellation failed during cleanup: {ex}"); }
        finally { ClearPendingLightning(); }
    }

    /// <summary>
    /// Resets every pending field; the null plan is what makes TickPending return false and IsBusy
    /// drop the pending phase.
    /// </summary>
    private void ClearPendingLightning()
    {
        pendingLightningPlan = null; pendingLightningPoints = null; pendingLightningOwner = null;
        pendingLightningToken = null; pendingLightningRoute = LightningCastRoute.Reject;
        pendingLightningSourceState = MjolnirHammerState.Unavailable; pendingLightningSourcePosition = Vector3.zero;
        pendingLightningStarted = 0f; pendingLightningTelegraphLead = 0f; pendingLightningDamage = 0f; pendingLightningRadius = 0f;
        pendingLightningStagger = 0f; pendingLightningKnockback = 0f; pendingLightningChargeMultiplier = 0f;
        pendingLightningAutomaticDroppedImpact = false; pendingLightningIndex = 0;
    }

    private static Character FindAimedCharacter(MjolnirAbilityContext context, Player player, Vector3 origin,
        Vector3 direction)
    {
        Character best = null; float bestScore = float.MaxValue;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (!MjolnirAbilityCommon.IsHostile(player, candidate)) continue;
            Vector3 delta = candidate.GetCenterPoint() - origin;
            float distance = delta.magnitude;
            if (distance <= 0.01f || distance > context.Config.LightningRange.Value) continue;
            float dot = Vector3.Dot(direction, delta / distance);
            if (!AbilityMath.IsInsideAimCone(dot, Mathf.Max(10f, context.Config.ThrowAimAssistDegrees.Value)))
                continue;
            if (!context.Impact.HasLightningLineOfEffect(origin, candidate.GetCenterPoint(), candidate, false, null))
                continue;
            float score = (1f - dot) * 120f
                        + distance * 0.008f;
            if (score < bestScore) { best = candidate; bestScore = score; }
        }
        return best;
    }

    private static Vector3 FindStrikePoint(MjolnirAbilityContext context, Vector3 origin, Vector3 direction, Character primary)
    {
        if (primary != null) return primary.GetCenterPoint();
        if (Physics.SphereCast(origin, 0.3f, direction, out RaycastHit record,
                context.Config.LightningRange.Value, -5, QueryTriggerInteraction.Ignore))
            return record.point;
        return origin + direction * context.Config.LightningRange.Value;
    }

    /// <summary>
    /// Casts a ray straight down from 2 m above the candidate, 42 m long, so it reaches 40 m below.
    /// It keeps the nearest non-ignored hit whose normal has a y of at least 0.35, which rejects
    /// surfaces steeper than about 69.5 degrees. Ground more than 0.75 m above the candidate is
    /// refused. An accepted point is lifted 0.02 m and must have a clear line from 0.25 m to 18 m
    /// above it.
    /// </summary>
    private static bool TryProjectLightningPoint(MjolnirAbilityContext context, Vector3 candidate,
        out Vector3 projected)
    {
        Vector3 rayOrigin = candidate + Vector3.up * 2f;
        RaycastHit[] records = context.Impact.QueryLightningRay(rayOrigin,
            Vector3.down, 42f, out int count);
        float bestDistance = float.MaxValue;
        RaycastHit best = default;
        for (int i = 0; i < count; i++)
        {
            RaycastHit record = records[i];
            Collider collider = record.collider;
            if (collider == null || context.Impact.ShouldIgnoreLightningCollider(collider, true) ||
                record.normal.y < 0.35f || record.distance >= bestDistance)
                continue;
            bestDistance = record.distance; best = record;
        }
        if (bestDistance == float.MaxValue ||
            best.point.y > candidate.y + 0.75f)
        { projected = default; return false; }
        projected = best.point + Vector3.up * 0.02f;
        return context.Impact.HasLightningLineOfEffect(
            projected + Vector3.up * 0.25f,
            projected + Vector3.up * 18f, null, true, null);
    }

    /// <summary>
    /// Uses the nearest non-ignored direct hit along the crosshair ray, nudged 0.02 m off the
    /// surface along its normal and kept within range plus 0.05 m. Only when nothing is hit does it
    /// sample ground along the ray.
    /// </summary>
    private static bool TryResolveCrosshairLightningPoint(MjolnirAbilityContext context, Player player,
        out Vector3 point)
    {
        if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out Ray ray))
        { point = default; return false; }
        Vector3 origin = ray.origin;
        Vector3 direction = ray.direction;
        // Use the nearest direct hit along the crosshair ray when there is one.
        RaycastHit[] directRecords = context.Impact.QueryLightningRay(
            origin, direction, context.Config.LightningRange.Value, out int directCount);
        float bestDirect = float.MaxValue;
        RaycastHit bestDirectRecord = default;
        for (int i = 0; i < directCount; i++)
        {
            RaycastHit record = directRecords[i];
            if (record.collider == null || context.Impact.ShouldIgnoreLightningCollider(record.collider, true) ||
                record.distance >= bestDirect) continue;
            bestDirect = record.distance; bestDirectRecord = record;
        }
        if (bestDirect != float.MaxValue)
        {
            point = bestDirectRecord.point + bestDirectRecord.normal * 0.02f;
            return Vector3.Distance(origin, point) <= context.Config.LightningRange.Value + 0.05f;
        }
        // Otherwise sample ground points along the ray, from the far end inward.
        for (int sample = 7; sample >= 0; sample--)
        {
            float distance = (context.Config.LightningRange.Value * (sample + 1)) / 8f;
            Vector3 candidate = origin + direction * distance;
            if (TryProjectLightningPoint(context, candidate, out point) &&
                Vector3.Distance(origin, point) <= context.Config.LightningRange.Value + 0.05f &&
                HasClearLightningPath(context, origin, point))
                return true;
        }
        point = default;
        return false;
    }

    /// <summary>
    /// A zero-length path counts as clear. Hits within 0.12 m of the end are ignored, so the
    /// surface the endpoint rests on does not block its own path.
    /// </summary>
    private static bool HasClearLightningPath(MjolnirAbilityContext context, Vector3 start, Vector3 end)
    {
        Vector3 delta = end - start;
        float distance = delta.magnitude;
        if (distance <= 0.01f) return true;
        RaycastHit[] records = context.Impact.QueryLightningRay(start, delta / distance, distance, out int count);
        for (int i = 0; i < count; i++)
        {
            RaycastHit record = records[i];
            if (record.collider != null && !context.Impact.ShouldIgnoreLightningCollider(record.collider, true) &&
                record.distance < distance - 0.12f) return false;
        }
        return true;
    }

    /// <summary>
    /// Charge is cancelled before the pending cast; both cancellations are no-ops when their phase
    /// is idle.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        CancelCharge(context);
        CancelPending(context);
    }

    /// <summary>
    /// The authority is involved only when a charge is active. The state entry is restored only if
    /// it still reads Charging, so a later state is left alone. On an exception the preview is
    /// abandoned and the exception rethrown, and the finally block still clears the charge and ends
    /// the ability sequence.
    /// </summary>
    internal void CancelCharge(MjolnirAbilityContext context)
    {
        ItemDrop.ItemData token = lightningChargeToken; MjolnirAuthorityPreview preview = null;
        try
        {
            if (lightningChargeStart >= 0f && token != null)
            {
                preview = context.Authority.Preview(token,
                    MjolnirCommand.CancelLightningCharge, nameof(CancelCharge));
                if (token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string value) &&
                    value == "Charging")
                    token.m_customData["com.jalledex.valheimmjolnir.state"] = lightningSourceState.ToString();
                context.Authority.Commit(preview);
            }
        }
        catch
        { if (preview != null) context.Authority.Abandon(preview, "exception"); throw; }
        finally { ClearLightningCharge(context); context.Host.EndAbilitySequence(); }
    }

    /// <summary>
    /// The glow and hum references are copied and the fields reset before release, so a throwing
    /// release call cannot leave stale effect references behind. The charge start returns to the -1
    /// sentinel that marks idle.
    /// </summary>
    private void ClearLightningCharge(MjolnirAbilityContext context)
    {
        MjolnirHammerLight glow = lightningChargeGlow; AudioSource hum = lightningChargeHum;
        lightningChargeGlow = null; lightningChargeHum = null; lightningChargePresentationFaulted = false;
        lightningChargeToken = null; lightningChargePoint = Vector3.zero; hasLightningChargePoint = false;
        lightningRoute = LightningCastRoute.Reject; lightningSourceState = MjolnirHammerState.Unavailable;
        lightningSourcePosition = Vector3.zero;
        lightningChargeStart = -1f; context.Host.NextChargeArcAt = 0f;
        MjolnirEffects.ReleaseStateLight(glow); MjolnirEffects.ReleaseChargeHum(hum);
    }

    /// <summary>
    /// Each phase is cleaned up in its own try so a failure in the first does not skip the second.
    /// On failure the fields are cleared directly, with no further authority call.
    /// </summary>
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try { CancelCharge(context); } catch (Exception ex)
        { context.Logger.LogWarning($"Mjolnir lightning charge force cleanup failed: {ex}"); ClearLightningCharge(context); }
        try { CancelPending(context); } catch (Exception ex)
        { context.Logger.LogWarning($"Mjolnir lightning cast force cleanup failed: {ex}"); ClearPendingLightning(); }
    }
}
