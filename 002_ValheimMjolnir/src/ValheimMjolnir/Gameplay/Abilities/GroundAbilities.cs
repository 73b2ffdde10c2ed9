/*
 * Runs two hammer abilities. One plants the dropped hammer in the ground and, on fixed timers,
 * strikes hostile characters near it. The other drives the wielder downward and applies an area
 * impact only once ground contact is confirmed. For the rod, TickInput calls Start, which finds an
 * anchor, plants the actor and stores owner, actor and timers; Tick then revalidates every frame,
 * rescans targets and pulses damage, and every exit path runs through RecallAndClear. For the
 * slam, Start commits an authority command and marks the item's custom state "GroundSlam"; Tick
 * pushes the body down until TryResolveSurface hits ground, and CompleteImpact then commits a
 * second command, restores "Held" and applies damage, lightning and effects.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class GroundedLightningRodAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.groundedlightningrod";
    /// <summary>
    /// Holds hostile characters found by the last Scan, sorted so the best candidates come first;
    /// Pulse reads this list between scans, so entries can be stale.
    /// </summary>
    private readonly List<Character> targets = new List<Character>();
    /// <summary>
    /// Reused buffer for landing raycasts; with more than eight hits, the extra hits are not seen.
    /// </summary>
    private readonly RaycastHit[] landingHits = new RaycastHit[8];
    private Player? owner;
    private MjolnirWorldActor? planted;
    private float plantedAt;
    private float nextScan;
    private float nextPulse;
    public string Id => AbilityId;
    /// <summary>
    /// The explicit null test is combined with Unity's bool conversion, which is also false for a
    /// destroyed object, so a destroyed actor reads as inactive.
    /// </summary>
    public bool IsActive => planted != null && planted;
    public bool CanStart(MjolnirAbilityContext context) => context.Config.EnableGroundedLightningRod.Value
        && context.Player != null && context.Actor != null
        && AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer)
        && context.Cooldowns.IsReady(AbilityId);

    internal void TickInput(MjolnirAbilityContext context, Player player)
    {
        // Acts only on the press frame, and never while a rod is already planted, so holding the
        // key cannot plant twice.
        if (!context.Input.IsDown(context.Input.GroundedLightningRod) || IsActive) return;
        // A live player with no world actor means the hammer is not out in the world, so there is
        // nothing to plant.
        if (player != null && player && (context.Actor == null || !context.Actor))
        {
            context.Messages.Show(player, "$msg_mjolnir_throw_first");
            return;
        }

        AbilityStartResult result = Start(context);
        if (result != AbilityStartResult.Started && context.Config.VerboseLogging.Value)
        {
            context.Logger.LogInfo($"Mjolnir grounded rod input detected; start result={result}, "
                + $"hammer={context.State.Hammer}, ability={context.State.Ability}.");
        }
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player? player = context.Player;
        MjolnirWorldActor? actor = context.Actor;
        if (player == null || !player || actor == null || !actor) return AbilityStartResult.InvalidState;
        if (!context.Config.EnableGroundedLightningRod.Value || !context.Cooldowns.IsReady(AbilityId)) return AbilityStartResult.Blocked;
        // Worthiness is checked with requireEquipped false because the hammer is lying in the
        // world rather than held.
        if (!context.Worthiness.CanUse(player, actor.Token, requireEquipped: false, includeStatusPenalty: true)
            || !context.IsTierUnlocked(AbilityId)) { context.ShowTierRefusal(player, AbilityId); return AbilityStartResult.NotUnlocked; }
        if (!AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer)) return AbilityStartResult.Blocked;
        if (!context.Stamina.CanPay(player, context.Config.GroundedLightningRodStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }

        if (!TryFindLanding(actor, out RaycastHit selected))
        {
            context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
            return AbilityStartResult.InvalidState;
        }

        // Stamina and cooldown are charged only after Plant succeeds, so a failed plant costs
        // nothing.
        if (!actor.Plant(selected.point, selected.normal)) return AbilityStartResult.Blocked;
        context.Stamina.Pay(player, context.Config.GroundedLightningRodStamina.Value);
        context.Cooldowns.Start(AbilityId, context.Config.GroundedLightningRodCooldown.Value);
        owner = player;
        planted = actor;
        // All three timers start at now, so the first Tick both scans and pulses at once; Scan
        // runs before Pulse there, so the first pulse already has targets.
        plantedAt = nextScan = nextPulse = UnityEngine.Time.time;
        targets.Clear();
        return AbilityStartResult.Started;
    }

    private bool TryFindLanding(MjolnirWorldActor actor, out RaycastHit selected)
    {
        selected = default;
        // The ray starts 0.75 above the actor and travels 1.5 down, so it covers 0.75 above to
        // 0.75 below the actor's position.
        int count = Physics.RaycastNonAlloc(
            actor.Position + UnityEngine.Vector3.up * 0.75f,
            UnityEngine.Vector3.down,
            landingHits,
            1.5f,
            -5,
            QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        // RaycastNonAlloc does not sort its results, so the loop keeps the nearest hit that passes
        // every check.
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = landingHits[i];
            Collider collider = hit.collider;
            // Hits on the hammer's own colliders are skipped so it never anchors to itself; the
            // distance test drops hits no closer than the current best.
            if (collider == null || hit.distance >= best
                || collider.GetComponentInParent<MjolnirWorldActor>() != null
                || !IsSafeAnchor(collider, hit.normal, hit.point)) continue;
            best = hit.distance;
            selected = hit;
        }

        // best stays at MaxValue only when no hit was accepted.
        return best < float.MaxValue;
    }

    /// <summary>
    /// A normal.y of at least 0.65 allows slopes up to about 49 degrees. Anything under a
    /// character, ship, build piece, wear-and-tear object, destructible or rigidbody is rejected,
    /// as are points at or below the height limit.
    /// </summary>
    private static bool IsSafeAnchor(Collider collider, UnityEngine.Vector3 normal, UnityEngine.Vector3 point)
        => normal.y >= 0.65f
            && !collider.isTrigger
            && collider.GetComponentInParent<Character>() == null
            && collider.GetComponentInParent<Ship>() == null
            && collider.GetComponentInParent<Piece>() == null
            && collider.GetComponentInParent<WearNTear>() == null
            && collider.GetComponentInParent<Destructible>() == null
            && collider.GetComponentInParent<UnityEngine.Rigidbody>() == null
            && point.y > 30.05f;

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        MjolnirWorldActor? actor = planted;
        Player? player = owner;
        // Any loss of ownership, a swapped actor, death, teleport or an actor no longer planted
        // ends the ability through the same recall path.
        if (actor == null || !actor || player == null || !player || actor.Owner != player
            || context.Actor != actor || player.IsDead() || player.IsTeleporting() || !actor.IsPlanted)
        {
            RecallAndClear(context, actor);
            return;
        }

        // The anchor is checked again every frame, so the rod is recalled if the ground under it
        // stops qualifying.
        if (!TryFindLanding(actor, out _))
        {
            RecallAndClear(context, actor);
            return;
        }
        // Example: a duration of 10 with a plant at time 100 recalls on the first Tick at or after
        // time 110.
        if (UnityEngine.Time.time - plantedAt >= context.Config.GroundedLightningRodDuration.Value)
        {
            RecallAndClear(context, actor);
            return;
        }

        if (UnityEngine.Time.time >= nextScan)
        {
            // The next time is set from now rather than from the previous deadline, so a late
            // frame pushes later scans back instead of running catch-up scans.
            nextScan = UnityEngine.Time.time + context.Config.GroundedLightningRodScanInterval.Value;
            Scan(player, actor.Position, context.Config.GroundedLightningRodRadius.Value);
        }
        if (UnityEngine.Time.time >= nextPulse)
        {
            nextPulse = UnityEngine.Time.time + context.Config.GroundedLightningRodPulseInterval.Value;
            Pulse(context, player, actor.Position);
        }
    }

    private void Scan(Player player, UnityEngine.Vector3 position, float radius)
    {
        targets.Clear();
        // Squared distances avoid a square root; a radius of 8 is compared against 64.
        float radiusSqr = radius * radius;
        foreach (Character? candidate in Character.GetAllCharacters())
        {
            if (candidate == null || !candidate || candidate.IsDead() || !MjolnirAbilityCommon.IsHostile(player, candidate)) continue;
            if (UnityEngine.Vector3.SqrMagnitude(candidate.GetCenterPoint() - position) > radiusSqr) continue;
            targets.Add(candidate);
        }

        // Sorting here means Pulse, which takes a prefix of the list, strikes the preferred
        // targets first.
        targets.Sort((Character left, Character right) => CompareTargets(left, right, position));
    }

    /// <summary>
    /// Wet targets, meaning in water or carrying the wet status, come first. Among equals, the
    /// nearer one comes first, and an exact distance tie falls back to instance ID so the order is
    /// stable.
    /// </summary>
    private static int CompareTargets(Character left, Character right, UnityEngine.Vector3 origin)
    {
        bool leftWet = IsWet(left), rightWet = IsWet(right);
        if (leftWet != rightWet) return leftWet ? -1 : 1;
        int distance = UnityEngine.Vector3.SqrMagnitude(left.GetCenterPoint() - origin)
            .CompareTo(UnityEngine.Vector3.SqrMagnitude(right.GetCenterPoint() - origin));
        return distance == 0 ? left.GetInstanceID().CompareTo(right.GetInstanceID()) : distance;
    }

    private static bool IsWet(Character target)
    {
        SEMan? manager = target.GetSEMan();
        // The null-conditional returns null when there is no status manager, and == true turns
        // that into false.
        return target.InWater() || manager?.HaveStatusEffect(SEMan.s_statusEffectWet) == true;
    }

    private void Pulse(MjolnirAbilityContext context, Player player, UnityEngine.Vector3 origin)
    {
        // Example: five targets with a maximum of 3 strikes only the first three after sorting. A
        // target skipped below still uses one of those slots.
        int maximum = Math.Min(targets.Count, context.Config.GroundedLightningRodMaximumTargets.Value);
        for (int i = 0; i < maximum; i++)
        {
            Character target = targets[i];
            try
            {
                // Targets are checked again because they may have died, stopped being hostile or
                // moved since the last scan.
                if (target == null || !target || target.IsDead() || !MjolnirAbilityCommon.IsHostile(player, target)) continue;
                UnityEngine.Vector3 endpoint = target.GetCenterPoint();
                float radius = context.Config.GroundedLightningRodRadius.Value;
                if (UnityEngine.Vector3.SqrMagnitude(endpoint - origin) > radius * radius
                    || !context.Impact.HasLightningLineOfEffect(origin, endpoint, target, excludeSource: false, suppressedSource: planted))
                    continue;
                context.Impact.DamageCharacter(player, target, endpoint,
                    context.Config.GroundedLightningRodDamage.Value, 0f, 0f, countAsHit: true,
                    staggerMultiplier: context.Config.GroundedLightningRodStagger.Value,
                    ignoreDeflect: true);
                if (context.Config.GroundedLightningRodVfx.Value)
                    MjolnirEffects.CreateLightningBolt(origin + UnityEngine.Vector3.up * 1.2f, endpoint,
                        context.Config, 0.55f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir grounded rod target pulse failed: {exception}");
            }
        }
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
    public void Release(MjolnirAbilityContext context) { }
    /// <summary>
    /// The cancel reason is not used; every cancel recalls the hammer and clears state the same
    /// way.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) => RecallAndClear(context, planted);
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        // The fallback Clear in the catch resets fields even if the recall path throws.
        try { RecallAndClear(context, planted); }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir grounded rod force cleanup failed: {exception}");
            Clear();
        }
    }

    private void RecallAndClear(MjolnirAbilityContext context, MjolnirWorldActor? actor)
    {
        try
        {
            // A recall is attempted only while the actor is still planted. If BeginRecall refuses,
            // RecoverNow(true) brings the hammer back at once rather than leaving it in the
            // ground.
            if (actor != null && actor && actor.IsPlanted && !actor.BeginRecall(false))
            {
                context.Logger.LogWarning("Mjolnir grounded rod recall was rejected; recovering the planted actor immediately.");
                actor.RecoverNow(true);
            }
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir grounded rod recall failed: {exception}");
            // Recovery is tried even after a failed recall, in its own try, so a second failure is
            // logged instead of escaping.
            try { if (actor != null && actor) actor.RecoverNow(true); }
            catch (Exception recoveryException) { context.Logger.LogError($"Mjolnir grounded rod emergency recovery failed: {recoveryException}"); }
        }
        finally { Clear(); }
    }

    private void Clear()
    {
        targets.Clear();
        owner = null;
        planted = null;
        plantedAt = nextScan = nextPulse = 0f;
    }
}

internal sealed class GroundSlamAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.groundslam";
    /// <summary>
    /// Downward speed cap applied each frame; a negative value means downward.
    /// </summary>
    private const float DescentSpeed = -22f;
    /// <summary>
    /// A descent that lasts this long without reaching ground is cancelled with no impact.
    /// </summary>
    private const float DescentTimeoutSeconds = 30f;
    private readonly RaycastHit[] groundProbeHits = new RaycastHit[16];
    private Player? owner;
    private ItemDrop.ItemData? token;
    private float started;
    /// <summary>
    /// Set at the start of CompleteImpact so one descent can produce only one impact.
    /// </summary>
    private bool impactResolved;

    public string Id => AbilityId;
    /// <summary>
    /// Activity follows owner alone; owner is set in Start and cleared by impact, cancel or
    /// rollback.
    /// </summary>
    public bool IsActive => owner != null;
    internal Player? Owner => owner;

    /// <summary>
    /// Only the switch, a held hammer and no slam already running are checked here; worthiness,
    /// stamina and authority are left to Start.
    /// </summary>
    public bool CanStart(MjolnirAbilityContext context)
    {
        Player? player = context.Player;
        if (player == null || !player || owner != null || !context.Config.EnableGroundSlam.Value)
            return false;
        ItemDrop.ItemData? held = player.RightItem;
        return held != null && MjolnirItemIdentity.IsMjolnir(held);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player? player = context.Player;
        if (player == null || !player) return AbilityStartResult.InvalidState;
        if (!context.Config.EnableGroundSlam.Value) return AbilityStartResult.Blocked;

        ItemDrop.ItemData? held = player.RightItem;
        if (held == null || !MjolnirItemIdentity.IsMjolnir(held)
            || !context.Worthiness.CanUse(player, held, requireEquipped: true, includeStatusPenalty: true))
        {
            // An unworthy or missing hammer ends flight with deactivation, so the player is not
            // left flying after a refused slam.
            context.Host.StopFlight(byTimeout: true, deactivate: true);
            return AbilityStartResult.NotUnlocked;
        }

        // The slam pays the lightning stamina cost, not a cost of its own.
        if (!context.Stamina.CanPay(player, context.Config.LightningStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }

        MjolnirAuthorityPreview preview = context.Authority.Preview(held, MjolnirCommand.BeginGroundSlam, "Start");
        if (!preview.ShouldProceed) return AbilityStartResult.Blocked;
        // These flags record how far the start got, so RollbackFailedStart undoes only the steps
        // that were taken.
        bool committed = false;
        bool flightStopped = false;
        try
        {
            context.Stamina.Pay(player, context.Config.LightningStamina.Value);
            // The windup is called before flight stops, and the item is marked before the
            // authority commit, so the committed command sees the slam state.
            MjolnirFlightController.For(player)?.BeginSlamWindup();
            context.Host.StopFlight(byTimeout: false, deactivate: false);
            flightStopped = true;
            held.m_customData["com.jalledex.valheimmjolnir.state"] = "GroundSlam";
            owner = player;
            token = held;
            started = UnityEngine.Time.time;
            impactResolved = false;
            // Earlier touchdown protection is cleared so the descent lands unprotected until
            // CompleteImpact sets fresh protection.
            context.Host.ClearTouchdownProtection();
            context.Authority.Commit(preview);
            committed = true;
            ApplyDescentVelocity(player);
        }
        catch { RollbackFailedStart(context, held, preview, committed, flightStopped); throw; }
        context.Logger.LogDebug("Mjolnir ground-slam descent started; impact effects are deferred until confirmed contact.");
        return AbilityStartResult.Started;
    }

    private void RollbackFailedStart(MjolnirAbilityContext context, ItemDrop.ItemData held, MjolnirAuthorityPreview preview, bool committed, bool flightStopped)
    {
        // Once the authority command is committed, a normal Cancel undoes it. Before that, the
        // preview is abandoned, and if flight had already stopped, the item is set back to "Held"
        // and a CancelGroundSlam command is committed.
        if (committed) { Cancel(context, AbilityCancelReason.ExceptionRecovery); return; }
        context.Authority.Abandon(preview, "exception");
        if (!flightStopped) return;
        held.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
        owner = null; token = null; started = 0f;
        MjolnirAuthorityPreview restore = context.Authority.Preview(held, MjolnirCommand.CancelGroundSlam, "ground-slam-rollback");
        context.Authority.Commit(restore);
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player? player = context.Player;
        if (player == null || !player || owner == null) return;
        // ReferenceEquals catches a swap to a different item instance. Worthiness skips the status
        // penalty here, so a penalty gained mid-descent does not cancel it.
        if (owner != player || token == null || !ReferenceEquals(player.RightItem, token)
            || player.IsDead() || player.IsTeleporting() || player.IsSwimming()
            || !context.Worthiness.CanUse(player, token, requireEquipped: false, includeStatusPenalty: false))
        {
            Cancel(context, AbilityCancelReason.Conflict);
            return;
        }

        // Velocity is pushed every frame before the ground check, so the descent keeps its speed
        // right up to contact.
        ApplyDescentVelocity(player);
        if (TryResolveSurface(player, out RaycastHit hit))
        {
            CompleteImpact(context, player, hit);
            return;
        }

        // The manual cancel and the timeout are checked only after the surface check, so a frame
        // that touches ground completes the impact even if cancel is pressed.
        if (context.Input.IsDown(context.Input.CancelAbility) || UnityEngine.Time.time - started >= DescentTimeoutSeconds)
        {
            context.Logger.LogDebug("Mjolnir ground slam cancelled before confirmed impact; no impact effects were created.");
            Cancel(context, AbilityCancelReason.Manual);
        }
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
    public void Release(MjolnirAbilityContext context) { }

    private static void ApplyDescentVelocity(Player player)
    {
        // Nothing is pushed while the flight controller owns motion or the body is kinematic, so
        // it does not fight those movers.
        if (MjolnirFlightController.For(player)?.OwnsMotion == true) return;
        var body = player.GetComponent<UnityEngine.Rigidbody>();
        if (body == null || body.isKinematic) return;
        UnityEngine.Vector3 velocity = body.linearVelocity;
        // Min keeps faster falls: a vertical speed of -5 becomes -22, while -30 stays -30.
        velocity.y = Math.Min(velocity.y, DescentSpeed);
        body.linearVelocity = velocity;
    }

    private bool TryResolveSurface(Player player, out RaycastHit resolvedHit)
    {
        resolvedHit = default;
        // The raycast is only a confirmation; the player must already report being on the ground.
        if (!player.IsOnGround()) return false;

        // The probe starts 0.65 above the feet and reaches 2 down, so it finds surfaces up to 1.35
        // below the feet.
        int count = Physics.RaycastNonAlloc(
            player.transform.position + UnityEngine.Vector3.up * 0.65f,
            UnityEngine.Vector3.down,
            groundProbeHits,
            2f,
            -5,
            QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = groundProbeHits[i];
            // A normal.y under 0.25 rejects surfaces steeper than about 75 degrees.
            if (hit.collider == null || hit.distance >= best || hit.normal.y < 0.25f) continue;
            // The player's own child colliders and any character are skipped, so landing on a
            // creature never counts as ground.
            if (hit.collider.transform.IsChildOf(player.transform)) continue;
            if (hit.collider.GetComponentInParent<Character>() != null) continue;
            best = hit.distance;
            resolvedHit = hit;
        }

        return best < float.MaxValue;
    }

    private void CompleteImpact(MjolnirAbilityContext context, Player player, RaycastHit hit)
    {
        if (impactResolved || owner != player || token == null) return;
        impactResolved = true;
        ItemDrop.ItemData held = token;
        MjolnirAuthorityPreview preview = context.Authority.Preview(held, MjolnirCommand.CompleteGroundSlam, "CompleteImpact");
        // A refused impact command cancels the slam, so no damage or effects are created.
        if (!preview.ShouldProceed)
        {
            context.Logger.LogWarning("Mjolnir ground-slam impact authority was rejected; cancelling without impact effects.");
            Cancel(context, AbilityCancelReason.Conflict);
            return;
        }
        try { context.Authority.Commit(preview); }
        catch (Exception exception)
        {
            context.Authority.Abandon(preview, "exception");
            context.Logger.LogError($"Mjolnir ground-slam impact authority failed: {exception}");
            Cancel(context, AbilityCancelReason.ExceptionRecovery);
            return;
        }
        Vector3 impactPoint = hit.point;
        // A near-zero normal falls back to world up, so the rotation and the slam effect always
        // have a valid direction.
        Vector3 surfaceNormal = hit.normal.sqrMagnitude > 0.001f
            ? hit.normal.normalized
            : Vector3.up;
        Quaternion terrainRotation = Quaternion.FromToRotation(Vector3.up, surfaceNormal);
        // The sequence opened here is closed by the finally at the end of the effects block.
        context.Host.BeginAbilitySequence();
        held.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
        context.Host.BeginTouchdownProtection(player, 1f);
        // Slam state is cleared before gameplay and effects run, so an exception there cannot
        // leave the ability active.
        owner = null;
        token = null;
        started = 0f;
        context.Logger.LogDebug($"Mjolnir ground-slam impact confirmed at {impactPoint}.");

        try
        {
            // Destructible damage, skill gain and noise share one try, so a failure there is
            // logged and the lightning and effects still run.
            context.Impact.DamageDestructiblesAt(
                player,
                impactPoint,
                context.Config.GroundSlamRadius.Value,
                context.Config.GroundSlamDamage.Value);
            player.RaiseSkill(Skills.SkillType.Clubs, 2f);
            player.AddNoise(100f);
        }
        catch (Exception exception)
        {
            context.Logger.LogError($"Mjolnir ground-slam gameplay failed after completion: {exception}");
        }

        DeployGroundLightning(context, player, impactPoint);

        try
        {
            MjolnirTerrainCrater.TryCreate(impactPoint,
                SlamCraterPolicy.Build(context.Config.GroundSlamCraterRadius.Value,
                    context.Config.GroundSlamCraterDepth.Value, 1f));
            held.m_shared.m_hitTerrainEffect.Create(impactPoint, terrainRotation, null, 1f);
            MjolnirEffects.CreateLightningBolt(impactPoint + UnityEngine.Vector3.up * 18f, impactPoint, context.Config, 1.2f);
            MjolnirEffects.CreateSlamImpact(impactPoint, surfaceNormal, context.Config, true);
            // Worthiness is scaled to a fraction, so a level of 75 gives a fear strength of 0.75.
            MjolnirFearWave.Apply(impactPoint, context.Worthiness.GetWorthinessLevel(player) / 100f, 1f, context.Config);
            MjolnirEffects.PulseAbilityLightning(player, context.Config);
            MjolnirEffects.Shake(impactPoint, 40f, 1.25f, context.Config);
            MjolnirAudio.Play(MjolnirSoundCue.AbilityImpact, impactPoint, context.Config);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir ground-slam presentation failed: {exception}");
        }
        finally { context.Host.EndAbilitySequence(); }
    }

    private static void DeployGroundLightning(
        MjolnirAbilityContext context,
        Player player,
        Vector3 center)
    {
        int arcs = context.Config.GroundSlamLightningBranches.Value;
        float damage = context.Config.GroundSlamLightningDamage.Value;
        // Zero or negative branches or damage turns the radial lightning off entirely.
        if (arcs <= 0 || damage <= 0f) return;

        context.Impact.DeployRadialLightning(
            player,
            center,
            arcs,
            context.Config.GroundSlamRadius.Value,
            context.Config.GroundSlamLightningRadius.Value,
            damage,
            0f,
            1.1f);
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        ItemDrop.ItemData? held = token;
        // Cancel commits the same CompleteGroundSlam command as an impact, with "Cancel" as its
        // label, and previews it only when an item is being tracked.
        MjolnirAuthorityPreview? preview = held == null ? null
            : context.Authority.Preview(held, MjolnirCommand.CompleteGroundSlam, "Cancel");
        try
        {
            if (held != null && held.m_customData != null) held.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            if (preview != null) context.Authority.Commit(preview);
        }
        catch { if (preview != null) context.Authority.Abandon(preview, "exception"); throw; }
        finally { owner = null; token = null; started = 0f; impactResolved = false; }
    }
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir ground slam force cleanup failed: {exception}");
            // If Cancel throws, the fields are reset here so the ability does not stay active.
            owner = null; token = null; started = 0f; impactResolved = false;
        }
    }
}
