/*
 * Runs a multi-strike combo in which the crosshair-controlled hammer actor flies a planned series
 * of legs around one large hostile character and strikes it on each pass, and it may end in an
 * uppercut, an airborne combo and a ground smash. Start checks the target and resources, builds a
 * random beat plan and takes movement control of the actor. Tick then drives a state machine: each
 * Begin method sets the state, deadlines and movement profile, and each Tick method polls every
 * frame for arrival, hits or timeouts. Positions are written in a target-relative frame (level
 * right, world up, level forward about the target's centre) and converted with ToWorld and
 * ToLocal. Hits are found by sweeping the hammer's frame-to-frame step against a sphere around the
 * strike point, and a per-target pity ledger, kept across activations, raises the finisher chance
 * after failed rolls. Exits go through Stop, which clears the run state, releases the suspension,
 * trail and control, and can recall the hammer.
 */
using System;
using System.Globalization;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// Holds the state for one run at a time. A second start is refused until Stop returns the
    /// state to NormalCombat.
    /// </summary>
    internal sealed class LargeEnemyComboAbility : IMjolnirAbility
    {
        /// <summary>
        /// Shared key passed to the cooldown tracker, the ability conflict rules and the tier
        /// unlock check, so all three refer to the same ability.
        /// </summary>
        internal const string AbilityId = "mjolnir.multianglebarrage";

        /// <summary>
        /// Minimum height, in metres above the target's feet, for points the hammer is sent to.
        /// ClearGround lifts lower points to it, and FloorLocalY hands the same floor to leg
        /// building.
        /// </summary>
        private const float GroundClearance = 0.45f;
        /// <summary>
        /// Bounds for a normal strike's timeout. BeginStrike clamps its distance-based estimate
        /// into this range, and the uppercut reuses the lower bound.
        /// </summary>
        private const float MinimumStrikeDeadline = 0.75f;
        private const float MaximumStrikeDeadline = 3.20f;
        /// <summary>
        /// Radius and strength of the camera shake fired once when the finisher capture begins.
        /// </summary>
        private const float FinisherCaptureShakeRadius = 18f;
        private const float FinisherCaptureShakeStrength = 0.18f;
        /// <summary>
        /// Minimum spacing, in seconds, between pairs of finisher trail bolts from
        /// EmitDoubleFinisherTrails.
        /// </summary>
        private const float FinisherTrailInterval = 0.045f;
        /// <summary>
        /// Used twice: as the downstrike's ground-contact timeout, and as the last term of the
        /// suspension's hang time, so the hold lasts through the fall.
        /// </summary>
        private const float FinisherDownstrikeDeadline = 2.2f;
        private const float HammerImpactShockwaveScale = 1.2f;
        /// <summary>
        /// Throttle intervals for movement trail bolts. The shorter heavy interval is used for
        /// heavy beats, arriving strikes, departures, the uppercut and airborne flight.
        /// </summary>
        private const float MovementTrailInterval = 0.050f;
        private const float HeavyMovementTrailInterval = 0.032f;
        /// <summary>
        /// Hold after the last beat before Stop. It is stretched by 1.35 after a heavy beat, giving
        /// 0.27 s.
        /// </summary>
        private const float ComboRecoverySeconds = 0.20f;

        /// <summary>
        /// Bounds on the planned beat count. The beats array is sized to the maximum, and the
        /// configured count is clamped into this range.
        /// </summary>
        private const int MinimumComboStrikes = 5;
        private const int MaximumComboStrikes = 12;
        /// <summary>
        /// Used as the exclusive upper bound when rolling a ComboEnding, so the roll yields 0 to 3
        /// and can pick each of the four endings.
        /// </summary>
        private const int MaximumEndingStrikes = 4;

        /// <summary>
        /// Lookahead along a reposition leg is this fraction of the leg length, clamped to 4..10 m.
        /// A 40 m leg gives 6.4 m, and a 20 m leg's 3.2 m is raised to 4 m.
        /// </summary>
        private const float RepositionLookaheadFraction = 0.16f;
        private const float MinimumLookahead = 4f;
        private const float MaximumLookahead = 10f;

        /// <summary>
        /// FollowThroughSeconds is the base glide after a hit. HeavyHitStopSeconds is how long a
        /// heavy hit freezes the hammer before it glides.
        /// </summary>
        private const float FollowThroughSeconds = 0.20f;
        private const float HeavyHitStopSeconds = 0.07f;
        /// <summary>
        /// Crawl speed, used with 4000 acceleration and deceleration, that pins the hammer nearly
        /// in place during wind-ups, hit-stops and recovery holds.
        /// </summary>
        private const float HitStopSpeed = 0.35f;
        /// <summary>
        /// Caps strike speed at 2.5 times the configured movement speed. With 20 m/s configured, a
        /// ground strike tops out at 50 m/s, and air strikes fly at exactly that cap.
        /// </summary>
        private const float MaximumStrikeSpeedMultiple = 2.5f;

        /// <summary>
        /// Seconds of suspension hang reserved for each planned air hit when the finisher lift
        /// starts.
        /// </summary>
        private const float AirStrikeHangBudget = 1.1f;
        /// <summary>
        /// Each air approach and each air strike gets this long before the combo moves on.
        /// </summary>
        private const float AirStrikeDeadline = 0.5f;
        /// <summary>
        /// When the suspension has this much hang left or less, the air combo stops so the apex
        /// pause and the smash still fit.
        /// </summary>
        private const float AirComboHangReserve = 1.6f;
        /// <summary>
        /// Three timed-out strikes in a row abort the run, and any hit resets the count.
        /// </summary>
        private const int MaximumConsecutiveMisses = 3;

        /// <summary>
        /// Chosen once per run in BuildPlan. FinishingManoeuvre maps it to the manoeuvre of every
        /// beat whose role is Finisher.
        /// </summary>
        private enum ComboEnding
        {
            LoopCrush = 0,
            Skyfall = 1,
            AlternatingHaymaker = 2,
            RearAndOverhead = 3
        }

        /// <summary>
        /// Planned beats for the current run. Only the first beatCount entries are filled by
        /// BuildPlan, and beatIndex walks them in order.
        /// </summary>
        private readonly ComboBeat[] beats = new ComboBeat[MaximumComboStrikes];

        /// <summary>
        /// Fixed plan for one strike: how the hammer travels (Manoeuvre, ShapeSample,
        /// TravelSeconds), where it lands on the body (Anchor), which side it favours (LateralSign,
        /// always ±1 via CreateBeat) and how far out it stages (DistanceScale). Heavy, Quick and
        /// Presentation are derived from Role each time they are read.
        /// </summary>
        private readonly struct ComboBeat
        {
            internal ComboBeat(
                LargeComboManoeuvre manoeuvre,
                LargeComboAnchor anchor,
                LargeComboRole role,
                float lateralSign,
                float distanceScale,
                float travelSeconds,
                float shapeSample)
            {
                Manoeuvre = manoeuvre;
                Anchor = anchor;
                Role = role;
                LateralSign = lateralSign;
                DistanceScale = distanceScale;
                TravelSeconds = travelSeconds;
                ShapeSample = shapeSample;
            }

            internal LargeComboManoeuvre Manoeuvre { get; }

            internal LargeComboAnchor Anchor { get; }

            internal LargeComboRole Role { get; }

            internal float LateralSign { get; }

            internal float DistanceScale { get; }

            internal float TravelSeconds { get; }

            internal float ShapeSample { get; }

            /// <summary>
            /// Heavy beats get a pulled-back wind-up, a hit-stop, bigger effects and longer pauses.
            /// Quick marks Burst beats, which skip the wind-up, shorten the follow-through and dim
            /// the trail.
            /// </summary>
            internal bool Heavy => LargeComboRhythm.IsWeighty(Role);
            internal bool Quick => Role == LargeComboRole.Burst;
            internal float Presentation => LargeComboRhythm.PresentationScale(Role);
        }

        /// <summary>
        /// Run bindings set in StartForLockedTarget and cleared by Stop. Tick reads these instead
        /// of the context, so a changed actor or lost owner is noticed and aborts the run.
        /// </summary>
        private Player owner;
        private Character target;
        private MjolnirWorldActor controlledActor;
        private LargeEnemyComboState state;
        private LargeEnemyProfile targetProfile;
        private ComboEnding comboEnding;
        /// <summary>
        /// Level frame around the target used by ToWorld, ToLocal and effect placement. Forward
        /// follows the target's facing, and right is up × forward.
        /// </summary>
        private Vector3 basisForward;
        private Vector3 basisRight;
        /// <summary>
        /// Previous hammer position and previous strike point. Each hit test sweeps from the old
        /// offset to the new one, so both are reset whenever a new sweep starts.
        /// </summary>
        private Vector3 lastHammerPosition;
        private Vector3 lastTargetCenter;
        /// <summary>
        /// Finisher points: finisherGround is the latest safe surface found under the target, and
        /// the uppercut start and end are re-derived from the target centre every tick.
        /// </summary>
        private Vector3 finisherGround;
        private Vector3 finisherUppercutStart;
        private Vector3 finisherUppercutEnd;
        /// <summary>
        /// Holds the target in the air during the finisher, and is null when no lift is in
        /// progress.
        /// </summary>
        private MjolnirAerialSuspension suspension;
        /// <summary>
        /// beatCount is the planned number of strikes. beatIndex is the beat about to be struck and
        /// advances on a hit, which is why the follow-through reads beatIndex - 1.
        /// </summary>
        private int beatCount;
        private int beatIndex;
        private int consecutiveMisses;
        private float stateStartedAt;
        /// <summary>
        /// Current reposition path in target-local space, with the progress along it, its sampled
        /// length, its travel time and the lookahead distance used to pick the next aim point.
        /// </summary>
        private BarrageApproach leg;
        /// <summary>
        /// Unit direction from the beat's anchor toward its staging point, in the local frame.
        /// Strikes fly opposite to it, through the anchor.
        /// </summary>
        private FlightVector beatApproach;
        private float legProgress;
        private float legLength;
        private float legTravelSeconds;
        private float legLookahead;
        /// <summary>
        /// repositionSpeed comes from leg length over travel time. The deadline and arrival
        /// tolerance decide when the wind-up begins.
        /// </summary>
        private float repositionSpeed;
        private float repositionDeadline;
        private float repositionArrivalTolerance;
        /// <summary>
        /// Timers in Time.time seconds for the wind-up length, strike timeout, follow-through end
        /// and heavy hit-stop end. A hitStopUntil of zero means no hit-stop is pending.
        /// </summary>
        private float windUpSeconds;
        private float strikeDeadline;
        private float followThroughUntil;
        private float hitStopUntil;
        /// <summary>
        /// Airborne finisher bookkeeping: hits landed, hits planned, whether the hammer is flying
        /// to a staging point or striking, the phase timeout, and the approach geometry for the
        /// current air hit.
        /// </summary>
        private int airHitIndex;
        private int airHitCount;
        private bool airApproaching;
        private float airPhaseDeadline;
        private Vector3 airStagingPoint;
        private FlightVector airApproach;
        private LargeComboAnchor airAnchor;
        private Vector3 followThroughEnd;
        /// <summary>
        /// Earliest time TickReposition may build the next leg. The pause after each beat sets it.
        /// </summary>
        private float nextActionAt;
        /// <summary>
        /// apexPauseStarted separates arriving at the apex from holding there. The following values
        /// are deadlines for the apex, downstrike, capture, uppercut and recovery, each set by the
        /// Begin method that enters its state.
        /// </summary>
        private bool apexPauseStarted;
        private float apexUntil;
        private float apexArrivalDeadline;
        private float downstrikeDeadline;
        private float finisherCaptureDeadline;
        private float finisherUppercutDeadline;
        private float recoveryUntil;
        /// <summary>
        /// Finisher trail throttle, and the rotating phase that sets where its two mirrored bolts
        /// land.
        /// </summary>
        private float nextFinisherTrailAt;
        /// <summary>
        /// finisherApexHeight is the target's foot height at launch plus the rolled lift height.
        /// finisherLiftHeight keeps that roll for the rise timer.
        /// </summary>
        private float finisherApexHeight;
        private float finisherLiftHeight;
        private float finisherTrailPhase;
        private float nextMovementTrailAt;
        private Vector3 lastMovementTrailPosition;
        /// <summary>
        /// False between a pause and the next leg. TickReposition then waits for nextActionAt and
        /// builds the leg.
        /// </summary>
        private bool repositionInitialized;
        /// <summary>
        /// finisherTriggered is set by a successful pity roll and acted on when the follow-through
        /// ends. finisherImpactApplied keeps the ground impact from running twice.
        /// </summary>
        private bool finisherTriggered;
        private bool finisherImpactApplied;
        /// <summary>
        /// Tracks whether the summon lightning trail is on the actor, so it is added and removed
        /// only once.
        /// </summary>
        private bool trailAttached;
        /// <summary>
        /// Pity ledger for one target. Stop leaves it alone, so failed rolls carry into the next
        /// activation on the same character, and only BindPityLedger, ResetPity and ForceCleanup
        /// replace it.
        /// </summary>
        private Character pityTarget;
        private int pityFailedRolls;
        private int pityTargetHits;
        private int pityRolledAtHit;

        public LargeEnemyComboAbility()
        {
        }

        public string Id
        {
            get { return AbilityId; }
        }

        /// <summary>
        /// Any state except NormalCombat counts as running, including the recovery states after the
        /// last hit.
        /// </summary>
        public bool IsActive
        {
            get { return state != LargeEnemyComboState.NormalCombat; }
        }

        /// <summary>
        /// Cheap gate with no targeting: inactive, enabled in config, live player and actor, no
        /// conflicting ability or hammer state, and cooldown ready. Range, tier and stamina are
        /// checked later by StartForLockedTarget.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            return !IsActive &&
                context.Config.EnableLargeEnemyCombo.Value &&
                player != null &&
                player &&
                actor != null &&
                actor &&
                AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer) &&
                context.Cooldowns.IsReady(AbilityId);
        }

        /// <summary>
        /// Player-started entry. It picks the nearest qualifying large target and starts with
        /// resource payment and the usual conflict check.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            // The explicit null test plus Unity's implicit bool test covers both a missing
            // reference and a destroyed object.
            if (player == null || !player || actor == null || !actor)
            {
                return AbilityStartResult.InvalidState;
            }

            Character locked = FindNearestLargeTarget(context, player, actor);
            return locked == null
                ? AbilityStartResult.Rejected
                : StartForLockedTarget(context, locked, true, false);
        }

        /// <summary>
        /// Checks and starts a run against a chosen target. Passing false for consumeResources
        /// skips the cooldown and stamina checks and the payment, and passing true for
        /// allowExistingBarrageClaim skips the conflict-rule check. Checks run from hard failures
        /// to player-facing refusals, and basis, plan and fields are set only after all of them
        /// pass.
        /// </summary>
        internal AbilityStartResult StartForLockedTarget(
            MjolnirAbilityContext context,
            Character locked,
            bool consumeResources,
            bool allowExistingBarrageClaim)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            if (
                player == null ||
                !player ||
                actor == null ||
                !actor ||
                locked == null ||
                !locked
            )
            {
                return AbilityStartResult.InvalidState;
            }

            // A running combo is never restarted in place, and the caller gets Rejected.
            if (IsActive || !context.Config.EnableLargeEnemyCombo.Value)
            {
                return AbilityStartResult.Rejected;
            }

            // The target must be hostile and classified as large under the current config. The
            // profile is kept for all size-scaled geometry later on.
            if (
                !MjolnirAbilityCommon.IsHostile(player, locked) ||
                !LargeEnemyTargeting.TryClassify(
                    locked,
                    context.Config,
                    out LargeEnemyProfile profile
                ) ||
                !profile.IsLarge
            )
            {
                return AbilityStartResult.Rejected;
            }

            // Range is floored at 4 m. A target whose centre is farther, or that lightning cannot
            // reach in a straight line, is rejected; with a range of 30 the squared distance is
            // compared against 900.
            float range = Mathf.Max(4f, context.Config.LargeEnemyComboTargetRange.Value);
            if (
                (locked.GetCenterPoint() - actor.Position).sqrMagnitude > range * range ||
                !context.Impact.HasLightningLineOfEffect(
                    actor.Position,
                    locked.GetCenterPoint(),
                    locked,
                    false,
                    actor)
            )
            {
                return AbilityStartResult.Rejected;
            }

            // Worthiness comes before the conflict, tier, cooldown and stamina refusals, so an
            // unworthy player gets NotUnlocked without any busy or cooldown message.
            if (!context.Worthiness.CanUse(player, actor.Token, false, true)) {
                return AbilityStartResult.NotUnlocked;
            }
            if (!allowExistingBarrageClaim)
            {
                if (!AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer)) {
                    context.Messages.Show(player, "$msg_mjolnir_busy", 0L, 0f);
                    return AbilityStartResult.Blocked;
                }
            }
            if (!context.IsTierUnlocked(AbilityId))
            {
                context.ShowTierRefusal(player, AbilityId);
                return AbilityStartResult.NotUnlocked;
            }

            // Cooldown and stamina are only checked here. They are paid further down, after
            // movement control is granted.
            if (consumeResources && !context.Cooldowns.IsReady(AbilityId))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown", 0L, 0f);
                return AbilityStartResult.Blocked;
            }

            if (consumeResources && !context.Stamina.CanPay(player, context.Config.LargeEnemyComboStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina", 0L, 0f);
                return AbilityStartResult.InsufficientStamina;
            }

            // Basis and plan are built before control is requested, so the first leg can be
            // authored right after control is granted.
            BuildBasis(player, locked);
            targetProfile = profile;
            // The requested hit count is clamped to 5..12 before BuildPlan rolls the actual count.
            BuildPlan(
                Mathf.Clamp(context.Config.LargeEnemyComboHitCount.Value, MinimumComboStrikes, MaximumComboStrikes),
                context.Config.LargeEnemyComboTravelSeconds.Value);

            // Per-run counters are reset. Pity is rebound rather than reset, so a repeat run on
            // the same target keeps its failed-roll count.
            beatIndex = 0;
            consecutiveMisses = 0;
            finisherTriggered = false;
            finisherImpactApplied = false;
            suspension = null;
            BindPityLedger(context, locked);

            // Control starts by holding the actor's current position at the configured speed,
            // floored at 1 m/s. If control is refused, the method returns before any run field is
            // bound or any resource is spent.
            float movementSpeed = Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value);
            if (!actor.BeginAbilityControl(
                    actor.Position,
                    movementSpeed,
                    context.Config.LargeEnemyComboAcceleration.Value,
                    context.Config.LargeEnemyComboDeceleration.Value,
                    true,
                    true))
            {
                return AbilityStartResult.Rejected;
            }

            // Fields are bound only after control is granted. nextActionAt set to now and
            // repositionInitialized set to false mean nothing is waiting, and BeginReposition
            // below authors the first leg.
            owner = player;
            target = locked;
            controlledActor = actor;
            state = LargeEnemyComboState.LargeTargetReposition;
            stateStartedAt = Time.time;
            nextActionAt = Time.time;
            repositionInitialized = false;
            lastHammerPosition = actor.Position;
            lastTargetCenter = locked.GetCenterPoint();

            if (consumeResources)
            {
                context.Stamina.Pay(player, context.Config.LargeEnemyComboStamina.Value);
                context.Cooldowns.Start(AbilityId, context.Config.LargeEnemyComboCooldown.Value);
            }

            // If the first leg cannot be authored, Stop releases control as a non-completed run,
            // with no recall.
            if (!BeginReposition(context, actor, locked))
            {
                Stop(context, false, false);
                return AbilityStartResult.Rejected;
            }

            // The trail attaches only after a successful start, and the log records how the target
            // qualified and which ending was rolled.
            AttachTrail(context, actor);
            context.Logger.LogInfo(
                $"Mjolnir large-target combo activated: target={locked.name}, " +
                $"admitted by {profile.Source}, measured {profile.EstimatedSize:F2} m against a " +
                $"{context.Config.LargeEnemyComboSizeThreshold.Value:F2} m threshold, " +
                $"mass={profile.Mass:F0}, hits={beatCount}, ending={comboEnding}.");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Per-frame driver. Owner and authority checks run first, then input, then the two
        /// recovery states, which finish even after the target is gone, and only then the target
        /// checks and the state dispatch. An exception from any handler aborts the run instead of
        /// leaving the hammer under ability control.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            if (!IsActive)
            {
                return;
            }

            try
            {
                Player player = owner;
                Character locked = target;
                MjolnirWorldActor actor = controlledActor;

                // Losing the player, gameplay input, the actor, crosshair control or worthiness
                // aborts the run, which stops it without recalling the hammer.
                if (
                    player == null ||
                    !player ||
                    player.IsDead() ||
                    player.IsTeleporting() ||
                    !context.AcceptsGameplayInput ||
                    actor == null ||
                    !actor ||
                    context.Actor != actor ||
                    !actor.IsCrosshairControlled ||
                    !context.Worthiness.CanUse(player, actor.Token, false, false)
                )
                {
                    Abort(context, "owner, actor, or authority became invalid");
                    return;
                }

                if (context.Input.IsDown(context.Input.CancelAbility))
                {
                    Abort(context, "manual cancel");
                    return;
                }

                // Throw/recall input ends the run as not completed but asks Stop to recall the
                // hammer.
                if (context.Input.IsDown(context.Input.ThrowRecall))
                {
                    Stop(context, false, true);
                    return;
                }

                // Both recovery states run before the target checks, so they wind down even after
                // the target has died or been destroyed.
                if (state == LargeEnemyComboState.Recovery)
                {
                    TickRecovery(context, actor);
                    return;
                }

                if (state == LargeEnemyComboState.ComboRecovery)
                {
                    TickComboRecovery(context, actor);
                    return;
                }

                // A dead or destroyed target ends the run as completed, which lets Stop recall the
                // hammer. The pity ledger is cleared with the matching reason.
                if (locked == null || !locked || locked.IsDead())
                {
                    ResetPity(context, locked == null || !locked ? "TargetInvalid" : "TargetDied");
                    Stop(context, true, false);
                    return;
                }

                // A target that turns friendly or moves beyond the flee distance aborts the run
                // without a recall.
                if (!MjolnirAbilityCommon.IsHostile(player, locked) || HasFledTheFight(context, actor, locked))
                {
                    Abort(context, "target became invalid or unreachable");
                    return;
                }

                switch (state)
                {
                case LargeEnemyComboState.LargeTargetReposition:
                    TickReposition(context, actor, locked);
                    break;

                case LargeEnemyComboState.LargeTargetWindUp:
                    TickStrikeWindUp(context, actor, locked);
                    break;

                case LargeEnemyComboState.LargeTargetCombo:
                    TickCombo(context, player, actor, locked);
                    break;

                case LargeEnemyComboState.LargeTargetFollowThrough:
                    TickFollowThrough(context, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherCapture:
                    TickFinisherCapture(context, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherUppercut:
                    TickFinisherUppercut(context, player, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherLift:
                    TickFinisherLift(context, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherAirCombo:
                    TickFinisherAirCombo(context, player, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherApex:
                    TickFinisherApex(context, actor, locked);
                    break;

                case LargeEnemyComboState.FinisherDownstrike:
                    TickFinisherDownstrike(context, actor, locked);
                    break;

                // FinisherImpact shares TickRecovery: it holds over finisherGround until the
                // recoveryUntil set in BeginFinisherImpact.
                case LargeEnemyComboState.FinisherImpact:
                    TickRecovery(context, actor);
                    break;
                }
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir large-target combo aborted after an exception: {exception}");
                Abort(context, "exception in state machine");
            }
        }

        /// <summary>
        /// Flies the current leg. On the first tick after a pause it waits for nextActionAt, builds
        /// the leg and returns. Later ticks advance a lookahead sample along the leg and steer the
        /// actor to it. The wind-up starts on arrival at the leg end or when repositionDeadline
        /// passes, whichever comes first.
        /// </summary>
        private void TickReposition(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (!repositionInitialized)
            {
                if (Time.time < nextActionAt)
                {
                    return;
                }

                if (!BeginReposition(context, actor, locked))
                {
                    Abort(context, "reposition could not be authored");
                }

                return;
            }

            LargeEnemyComboAbility.ComboBeat currentBeat = beats[beatIndex];
            FlightVector localHammer = ToLocal(locked, actor.Position);
            FlightVector sample = default;
            // Progress is recomputed from the hammer's current local position each tick. The aim
            // is the sample handed back for that progress and the lookahead distance.
            legProgress = BarrageFlightMath.AdvanceAlongApproach(
                ref leg,
                ref localHammer,
                legProgress,
                legLookahead,
                out sample);
            // The aim is lifted to ground clearance. A non-finite aim, or a target the actor
            // refuses, aborts the run.
            Vector3 aim = ClearGround(locked, ToWorld(locked, in sample));
            if (!MjolnirAbilityCommon.IsFinite(aim) || !actor.UpdateAbilityControlTarget(aim))
            {
                Abort(context, "reposition target was refused");
                return;
            }

            // Speed is rescaled each tick by the manoeuvre's profile at the current progress, with
            // acceleration at 1.35 and deceleration at 0.9 times config.
            float progress = Mathf.Clamp01(legProgress);
            actor.SetAbilityControlProfile(
                repositionSpeed
                    * LargeComboChoreography.LegSpeedScale(
                        currentBeat.Manoeuvre,
                        currentBeat.Heavy,
                        progress),
                context.Config.LargeEnemyComboAcceleration.Value * 1.35f,
                context.Config.LargeEnemyComboDeceleration.Value * 0.9f);

            EmitTravelTrail(context, actor, currentBeat, progress, false);
            // Heavy beats start charging in the last 40% of the leg. At progress 0.8 the charge is
            // InverseLerp(0.6, 1, 0.8) = 0.5.
            if (currentBeat.Heavy && progress > 0.6f)
            {
                EmitPreStrikeCharge(context, actor, currentBeat, Mathf.InverseLerp(0.6f, 1f, progress));
            }

            FlightVector legEnd = leg.End;
            Vector3 aimPoint = ToWorld(locked, in legEnd);

            // Arrival needs both full progress and the hammer within repositionArrivalTolerance of
            // the leg end in world space. A moving target can keep the end out of reach, and then
            // the deadline forces the wind-up.
            if (legProgress < 1f || Vector3.Distance(actor.Position, aimPoint) > repositionArrivalTolerance)
            {
                if (Time.time >= repositionDeadline)
                {
                    BeginStrikeWindUp(context, actor, locked);
                }

                return;
            }

            BeginStrikeWindUp(context, actor, locked);
        }

        /// <summary>
        /// Enters the wind-up for the current beat. Heavy beats hold a point pulled back along the
        /// approach, away from the target, by min(4.5, 0.4 × overshoot), moving there at 6 m/s.
        /// Other beats hold in place at crawl speed. With an overshoot of 6 m the pull-back is 2.4
        /// m.
        /// </summary>
        private void BeginStrikeWindUp(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            LargeEnemyComboAbility.ComboBeat beat = beats[beatIndex];
            Vector3 approach = ToWorldDirection(in beatApproach);
            Vector3 holdPoint = beat.Heavy
                ? actor.Position + approach * Mathf.Min(4.5f, Overshoot(context, beat) * 0.4f)
                : actor.Position;
            actor.UpdateAbilityControlTarget(ClearGround(locked, holdPoint));
            actor.SetAbilityControlProfile(beat.Heavy ? 6f : HitStopSpeed, 4000f, 4000f);
            state = LargeEnemyComboState.LargeTargetWindUp;
            stateStartedAt = Time.time;
            // Anticipation time is the config value scaled by the role, then shaped by the
            // manoeuvre and weight.
            windUpSeconds = LargeComboChoreography.AnticipationSeconds(
                context.Config.LargeEnemyComboAnticipationSeconds.Value * LargeComboRhythm.AnticipationScale(beat.Role),
                beat.Manoeuvre,
                beat.Heavy);
            // Burst beats skip the wind-up entirely. The anticipation time is still computed
            // but never waited on.
            if (beat.Role == LargeComboRole.Burst)
            {
                BeginStrike(context, actor, locked);
                return;
            }

            // The first charge effect is shown at 20% intensity.
            EmitPreStrikeCharge(context, actor, beat, 0.2f);
        }

        /// <summary>
        /// Times the wind-up by elapsed state time. From 45% charge the hammer creeps toward the
        /// strike point at crawl speed, and the charge effect grows until elapsed reaches
        /// windUpSeconds, when the strike begins. The 0.01 floor keeps the ratio finite for a zero
        /// wind-up.
        /// </summary>
        private void TickStrikeWindUp(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            LargeEnemyComboAbility.ComboBeat beat = beats[beatIndex];
            float elapsed = Time.time - stateStartedAt;
            float charge = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, windUpSeconds));
            if (charge >= 0.45f)
            {
                actor.UpdateAbilityControlTarget(StrikePoint(locked, beat));
                actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
            }

            EmitPreStrikeCharge(context, actor, beat, charge);
            if (elapsed >= windUpSeconds)
            {
                BeginStrike(context, actor, locked);
            }
        }

        /// <summary>
        /// Launches the strike along the line through the strike point to the overshoot endpoint.
        /// Speed is the configured speed times the manoeuvre and role scales, capped at 2.5 times.
        /// The deadline allows about twice the travel time plus 0.45 s, clamped to 0.75..3.2 s; for
        /// example, 10 m at 20 m/s gives 10/20 × 2.1 + 0.45 = 1.5 s.
        /// </summary>
        private void BeginStrike(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            LargeEnemyComboAbility.ComboBeat beat = beats[beatIndex];
            Vector3 endpoint = StrikeEndpoint(context, locked, beat);
            if (!actor.UpdateAbilityControlTarget(endpoint))
            {
                Abort(context, "strike target was refused");
                return;
            }

            float baseSpeed = Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value);
            float strikeSpeed = Mathf.Min(
                baseSpeed * MaximumStrikeSpeedMultiple,
                baseSpeed
                    * LargeComboChoreography.StrikeSpeedScale(beat.Manoeuvre, beat.Heavy)
                    * LargeComboRhythm.StrikeScale(beat.Role));
            actor.SetAbilityControlProfile(
                strikeSpeed,
                context.Config.LargeEnemyComboAcceleration.Value * (beat.Heavy ? 3.2f : 2.2f),
                context.Config.LargeEnemyComboDeceleration.Value * (beat.Heavy ? 1.35f : 1.15f));
            state = LargeEnemyComboState.LargeTargetCombo;
            stateStartedAt = Time.time;
            // The sweep origin is reset here, so the first hit test starts from the launch
            // position and not from a point left by the leg.
            lastHammerPosition = actor.Position;
            lastTargetCenter = StrikePoint(locked, beat);
            lastMovementTrailPosition = actor.Position;
            nextMovementTrailAt = Time.time;
            float distance = Vector3.Distance(actor.Position, endpoint);
            strikeDeadline = Time.time + Mathf.Clamp(
                distance / strikeSpeed * 2.1f + 0.45f,
                MinimumStrikeDeadline,
                MaximumStrikeDeadline);
            context.Logger.LogDebug(
                $"Mjolnir large-target state: strike {beatIndex + 1}/{beatCount} " +
                $"({beat.Manoeuvre} at {beat.Anchor}, heavy={beat.Heavy}).");
        }

        /// <summary>
        /// Re-aims the endpoint each tick because the target moves, then sweeps the hammer's last
        /// step against a sphere of LargeEnemyComboHitRadius around the strike point. Both ends of
        /// the step are taken relative to the strike point at their own moment, so the target's own
        /// movement neither causes nor hides a hit.
        /// </summary>
        private void TickCombo(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            LargeEnemyComboAbility.ComboBeat beat = beats[beatIndex];
            Vector3 direction = ToWorldDirection(in beatApproach);
            Vector3 strikePoint = StrikePoint(locked, beat);
            Vector3 endpoint = StrikeEndpoint(context, locked, beat);
            if (!actor.UpdateAbilityControlTarget(endpoint))
            {
                Abort(context, "strike target was refused");
                return;
            }

            Vector3 hammer = actor.Position;
            EmitTravelTrail(context, actor, beat, 1f, true);
            Vector3 previous = lastHammerPosition - lastTargetCenter;
            Vector3 current = hammer - strikePoint;
            bool hit = MultiAngleBarrageMath.SegmentIntersectsSphere(
                previous.x, previous.y, previous.z,
                current.x, current.y, current.z,
                0f, 0f, 0f,
                context.Config.LargeEnemyComboHitRadius.Value);
            lastHammerPosition = hammer;
            lastTargetCenter = strikePoint;

            // On a hit the beat is consumed before the death check, so a killing blow still
            // counts. Pity is rolled only for a surviving target.
            if (hit)
            {
                ApplyComboImpact(context, castOwner, actor, locked, direction, beat);
                consecutiveMisses = 0;
                beatIndex++;
                if (locked.IsDead())
                {
                    ResetPity(context, "TargetDied");
                    Stop(context, true, false);
                    return;
                }

                EvaluateFinisherPity(context, locked);
                BeginFollowThrough(context, actor, locked, beat);
                return;
            }

            // A timeout counts a miss. beatIndex does not advance, so the pause is followed by a
            // fresh leg for the same beat.
            if (Time.time >= strikeDeadline)
            {
                consecutiveMisses++;
                if (consecutiveMisses >= MaximumConsecutiveMisses)
                {
                    Abort(context, $"strike missed {consecutiveMisses} times in a row");
                    return;
                }

                context.Logger.LogDebug(
                    $"Mjolnir large-target strike {beatIndex + 1}/{beatCount} missed; re-approaching.");
                BeginRepositionPause(context, actor, beat);
            }
        }

        /// <summary>
        /// Sets where the hammer glides after a hit and for how long. A heavy hit first freezes in
        /// place at crawl speed until hitStopUntil. Other hits glide straight to followThroughEnd
        /// at base speed with high acceleration and soft deceleration.
        /// </summary>
        private void BeginFollowThrough(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked,
            LargeEnemyComboAbility.ComboBeat beat
        )
        {
            FlightVector anchor = AnchorOffset(beat);
            FlightVector end = LargeComboChoreography.FollowThroughPoint(
                ref anchor,
                ref beatApproach,
                Overshoot(context, beat),
                beat.LateralSign,
                beat.Manoeuvre);
            followThroughEnd = ClearGround(locked, ToWorld(locked, in end));
            // Worked example: the base 0.2 s becomes 0.27 s after a heavy beat and 0.14 s after a
            // Burst.
            followThroughUntil = Time.time + FollowThroughSeconds * (beat.Heavy ? 1.35f : beat.Quick ? 0.7f : 1f);
            // Zero marks no hit-stop, and TickFollowThrough treats any positive value as pending.
            hitStopUntil = beat.Heavy ? Time.time + HeavyHitStopSeconds : 0f;
            if (!beat.Heavy)
            {
                actor.SetAbilityControlProfile(
                    Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value),
                    context.Config.LargeEnemyComboAcceleration.Value * 1.6f,
                    context.Config.LargeEnemyComboDeceleration.Value * 0.55f);
            }
            else
            {
                actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
            }

            actor.UpdateAbilityControlTarget(beat.Heavy ? actor.Position : followThroughEnd);
            state = LargeEnemyComboState.LargeTargetFollowThrough;
            stateStartedAt = Time.time;
            lastMovementTrailPosition = actor.Position;
            nextMovementTrailAt = Time.time;
        }

        /// <summary>
        /// Ends a heavy hit-stop by switching to gliding speed, then steers to the follow-through
        /// point and draws departure trails. When the glide time is up it picks, in order: the
        /// finisher if triggered, recovery if all beats are used, otherwise a pause before the next
        /// leg.
        /// </summary>
        private void TickFollowThrough(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            // beatIndex was already advanced, so the beat just struck is at beatIndex - 1, clamped
            // into the planned range. With beatIndex 3 this reads beat 2.
            LargeEnemyComboAbility.ComboBeat beat = beats[Mathf.Clamp(beatIndex - 1, 0, Mathf.Max(0, beatCount - 1))];
            if (hitStopUntil > 0f && Time.time >= hitStopUntil)
            {
                hitStopUntil = 0f;
                actor.SetAbilityControlProfile(
                    Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value),
                    context.Config.LargeEnemyComboAcceleration.Value * 1.9f,
                    context.Config.LargeEnemyComboDeceleration.Value * 0.55f);
            }

            if (hitStopUntil <= 0f)
            {
                actor.UpdateAbilityControlTarget(followThroughEnd);
                EmitDepartureTrail(context, actor, beat);
            }

            if (Time.time < followThroughUntil)
            {
                return;
            }

            if (finisherTriggered)
            {
                BeginTriggeredFinisher(context, actor, locked);
                return;
            }

            if (beatIndex >= beatCount)
            {
                BeginComboRecovery(context, actor, beat);
                return;
            }

            BeginRepositionPause(context, actor, beat);
        }

        /// <summary>
        /// Damage, knockback and stagger all scale by the role's presentation scale and hit from
        /// the reverse of the strike direction. Effects run in their own try block after the
        /// damage, so a failing effect is logged and the damage still stands. Effect size grows
        /// with body size from 1 at 3 m to 1.6 at 12 m; a 7.5 m body gives 1.3 before the
        /// presentation scale.
        /// </summary>
        private void ApplyComboImpact(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked,
            Vector3 direction,
            LargeEnemyComboAbility.ComboBeat beat
        )
        {
            bool heavy = beat.Heavy;
            Vector3 point = StrikePoint(locked, beat);
            float scale = LargeComboRhythm.PresentationScale(beat.Role);
            context.Impact.DamageCharacterFromDirection(
                castOwner,
                locked,
                point,
                -direction,
                context.Config.LargeEnemyComboDamage.Value * scale,
                0.72f,
                context.Config.LargeEnemyComboKnockback.Value * scale,
                true,
                context.Config.LargeEnemyComboStagger.Value * scale,
                false);

            float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
            float sizeScale = Mathf.Lerp(1f, 1.6f, Mathf.InverseLerp(3f, 12f, body)) * beat.Presentation;
            float presentation = beat.Presentation;
            try
            {
                MjolnirEffects.CreateSilentLightningBolt(
                    actor.Position + basisRight * (heavy ? 0.6f : 0.35f),
                    point,
                    context.Config,
                    heavy ? 1.35f : 0.72f,
                    heavy ? 0.18f : 0.12f,
                    heavy ? 1.55f : 1.05f);
                MjolnirEffects.CreatePlannedLightningStrike(point, (heavy ? 4.2f : 2.8f) * sizeScale, context.Config, (heavy ? 1.5f : 0.95f) * presentation);
                MjolnirEffects.CreateImpactShockwave(point, (heavy ? 5.5f : 3.1f) * sizeScale, context.Config, (heavy ? 1.5f : 0.82f) * presentation);
                MjolnirEffects.TryCreateVanillaEffect(
                    "vfx_HitSparks",
                    point,
                    Quaternion.LookRotation(Vector3.up, basisForward),
                    heavy ? 10f : 5f,
                    heavy ? 22f : 11f);
                MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, point, context.Config, heavy ? 0.95f : 0.5f, heavy ? 0.86f : 1.18f);
                if (heavy)
                {
                    MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, point, context.Config, 0.8f, 0.82f);
                }

                EmitBodyChainLightning(context, locked, point, heavy);
                MjolnirEffects.Shake(
                    point,
                    (heavy ? 32f : 19f) * Mathf.Min(1.6f, presentation),
                    Mathf.Min(1.4f, (heavy ? 0.9f : 0.3f) * presentation),
                    context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target impact presentation failed: {exception}");
            }
        }

        /// <summary>
        /// Enters reposition without a leg. repositionInitialized false makes TickReposition idle
        /// until nextActionAt and then build a fresh leg for beatIndex, which is the next beat
        /// after a hit or the same beat after a miss.
        /// </summary>
        private void BeginRepositionPause(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            LargeEnemyComboAbility.ComboBeat completedBeat
        )
        {
            state = LargeEnemyComboState.LargeTargetReposition;
            stateStartedAt = Time.time;
            repositionInitialized = false;
            hitStopUntil = 0f;
            // Worked example: with an impact interval of 0.5 s the pause is 0.8 s after a heavy
            // beat, 0.2 s after a Burst, and 0.375–0.6 s otherwise.
            float pauseScale = completedBeat.Heavy
                ? 1.6f
                : completedBeat.Quick ? 0.4f : UnityEngine.Random.Range(0.75f, 1.2f);
            // A negative interval clamps to zero, so the next leg can start on the following tick.
            nextActionAt = Time.time + Mathf.Max(0f, context.Config.LargeEnemyComboImpactInterval.Value * pauseScale);
        }

        /// <summary>
        /// Parks the hammer at its current spot after the last beat. TickComboRecovery calls Stop
        /// as completed once recoveryUntil passes.
        /// </summary>
        private void BeginComboRecovery(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            LargeEnemyComboAbility.ComboBeat completedBeat
        )
        {
            actor.UpdateAbilityControlTarget(actor.Position);
            actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
            state = LargeEnemyComboState.ComboRecovery;
            recoveryUntil = Time.time + ComboRecoverySeconds * (completedBeat.Heavy ? 1.35f : 1f);
            context.Logger.LogDebug($"Mjolnir large-target combo completed with {comboEnding}.");
        }

        private void TickComboRecovery(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            actor.UpdateAbilityControlTarget(actor.Position);
            if (Time.time >= recoveryUntil)
            {
                Stop(context, true, false);
            }
        }

        /// <summary>
        /// Counts a hit on the target and, once FinisherPity reports it eligible for this hit
        /// count, health fraction and threshold, rolls at most once per hit count. Success sets
        /// finisherTriggered for TickFollowThrough. Failure raises pityFailedRolls, which feeds the
        /// next chance. Hits still count when the finisher is disabled, but then no roll is made.
        /// </summary>
        private void EvaluateFinisherPity(MjolnirAbilityContext context, Character locked)
        {
            if (finisherTriggered)
            {
                return;
            }

            BindPityLedger(context, locked);
            pityTargetHits++;
            if (!context.Config.LargeEnemyComboFinisherEnabled.Value)
            {
                return;
            }

            float threshold = Mathf.Clamp01(context.Config.LargeEnemyComboFinisherHpThreshold.Value);
            float health = HealthFraction(locked);
            if (!FinisherPity.IsEligible(pityTargetHits, health, threshold))
            {
                return;
            }

            // pityRolledAtHit blocks a second roll for the same hit count.
            if (pityRolledAtHit == pityTargetHits)
            {
                return;
            }

            pityRolledAtHit = pityTargetHits;
            FinisherPityRoll roll = FinisherPity.Evaluate(
                pityFailedRolls,
                health,
                Mathf.Clamp01(context.Config.LargeEnemyComboFinisherGuaranteedHpThreshold.Value),
                UnityEngine.Random.value);
            // The log shows guaranteed outcomes by name and random rolls as the sample to three
            // decimals.
            string sample;
            switch (roll.Kind)
            {
            case FinisherRollKind.GuaranteedLowHealth:
                sample = "GUARANTEED_LOW_HP";
                break;
            case FinisherRollKind.GuaranteedPity:
                sample = "GUARANTEED_PITY";
                break;
            default:
                sample = roll.Sample.ToString("F3", CultureInfo.InvariantCulture);
                break;
            }

            context.Logger.LogInfo(
                $"[Mjolnir Finisher] Target={TargetName(locked)} | Hit={pityTargetHits} | " +
                $"FailedRolls={pityFailedRolls} | Chance={Percent(roll.Chance)} | Roll={sample} | " +
                "Result=" + (roll.Triggered ? "TRIGGER" : "FAIL"));
            if (roll.Triggered)
            {
                finisherTriggered = true;
                return;
            }

            pityFailedRolls++;
            context.Logger.LogInfo(
                "[Mjolnir Finisher] Pity increased | Target=" + TargetName(locked) + " | " +
                $"FailedRolls={pityFailedRolls} | NextChance={Percent(FinisherPity.ChanceFor(pityFailedRolls))}");
        }

        /// <summary>
        /// Checks that there is safe ground under the target before committing, and aborts if there
        /// is none. The ledger is cleared once the finisher fires, so the next run starts from zero
        /// failures.
        /// </summary>
        private void BeginTriggeredFinisher(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (!TryFindGroundImpact(context, locked, out Vector3 ground))
            {
                Abort(context, "finisher ground point was not reliable");
                return;
            }

            ResetPity(context, "FinisherTriggered");
            finisherGround = ground;
            BeginFinisherCapture(context, actor, locked);
        }

        /// <summary>
        /// Keeps the ledger when it already belongs to this live target. The (object) casts compare
        /// plain references instead of using Unity's destroyed-object equality, so a destroyed
        /// previous target is still seen, reported as TargetInvalid, and replaced.
        /// </summary>
        private void BindPityLedger(MjolnirAbilityContext context, Character locked)
        {
            if ((object)pityTarget == locked && locked != null && locked)
            {
                return;
            }

            if ((object)pityTarget != null)
            {
                ResetPity(context, pityTarget && !pityTarget.IsDead() ? "TargetChanged" : "TargetInvalid");
            }

            pityTarget = locked;
            pityFailedRolls = 0;
            pityTargetHits = 0;
            pityRolledAtHit = 0;
        }

        /// <summary>
        /// Skips logging when there is nothing to clear. Otherwise it logs the reason and zeroes
        /// the ledger.
        /// </summary>
        private void ResetPity(MjolnirAbilityContext context, string reason)
        {
            if ((object)pityTarget == null && pityFailedRolls == 0 && pityTargetHits == 0)
            {
                return;
            }

            context.Logger.LogInfo(
                "[Mjolnir Finisher] Pity reset | Target=" + TargetName(pityTarget) + " | Reason=" + reason);
            pityTarget = null;
            pityFailedRolls = 0;
            pityTargetHits = 0;
            pityRolledAtHit = 0;
        }

        /// <summary>
        /// Returns health as a 0..1 fraction. A missing target or a non-positive maximum returns 1,
        /// which also avoids dividing by zero.
        /// </summary>
        private static float HealthFraction(Character locked)
        {
            if (locked == null || !locked)
            {
                return 1f;
            }

            float maxHealth = locked.GetMaxHealth();
            return maxHealth <= 0f ? 1f : Mathf.Clamp01(locked.GetHealth() / maxHealth);
        }

        /// <summary>
        /// Trims the name at the first "(Clone)" for logs, so Boar(Clone) becomes Boar. A name that
        /// starts with that text, or does not contain it, is kept whole.
        /// </summary>
        private static string TargetName(Character locked)
        {
            if (locked == null || !locked)
            {
                return "none";
            }

            string name = locked.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone <= 0 ? name : name.Substring(0, clone);
        }

        /// <summary>
        /// Formats a fraction as a percent with at most one decimal, independent of culture: 0.125
        /// becomes 12.5%.
        /// </summary>
        private static string Percent(float fraction)
        {
            return (fraction * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Moves the hammer below and behind the target centre to stage the uppercut. Size is
        /// clamped to 2.5..12 m, so a 10 m target gives a point 3 m down and 2.2 m back. The
        /// capture deadline is the configured capture time plus 1.1 s.
        /// </summary>
        private void BeginFinisherCapture(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            Vector3 center = locked.GetCenterPoint();
            finisherUppercutStart = center
                - Vector3.up * Mathf.Max(1.2f, size * 0.3f)
                - basisForward * Mathf.Max(1.5f, size * 0.22f);
            actor.SetAbilityControlProfile(
                context.Config.LargeEnemyComboMovementSpeed.Value * 0.9f,
                context.Config.LargeEnemyComboAcceleration.Value * 1.6f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.4f);
            actor.UpdateAbilityControlTarget(finisherUppercutStart);
            state = LargeEnemyComboState.FinisherCapture;
            stateStartedAt = Time.time;
            finisherCaptureDeadline = Time.time + context.Config.LargeEnemyComboFinisherCaptureSeconds.Value + 1.1f;
            nextFinisherTrailAt = Time.time;
            finisherTrailPhase = 0f;
            finisherImpactApplied = false;
            EmitDoubleFinisherTrails(context, actor, locked, 1.1f);
            MjolnirEffects.Shake(locked.GetCenterPoint(), FinisherCaptureShakeRadius, FinisherCaptureShakeStrength, context.Config);
            MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, locked.GetCenterPoint(), context.Config, 0.55f, 0.82f);
            context.Logger.LogDebug($"Mjolnir large-target finisher state: {LargeEnemyComboState.FinisherCapture}.");
        }

        /// <summary>
        /// Recomputes the staging point from the moving target each tick. It goes on only when both
        /// the configured capture time has passed and the hammer is within 1 m; otherwise it waits
        /// until the deadline aborts. Before the uppercut it probes the ground again and checks the
        /// mass and boss rules. A target that cannot be lifted sends the combo back to its
        /// remaining beats.
        /// </summary>
        private void TickFinisherCapture(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            EmitDoubleFinisherTrails(context, actor, locked, 1.2f);
            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            Vector3 center = locked.GetCenterPoint();
            finisherUppercutStart = center
                - Vector3.up * Mathf.Max(1.2f, size * 0.3f)
                - basisForward * Mathf.Max(1.5f, size * 0.22f);
            if (!actor.UpdateAbilityControlTarget(finisherUppercutStart))
            {
                Abort(context, "finisher uppercut staging point was refused");
                return;
            }

            bool captured = Time.time - stateStartedAt >= context.Config.LargeEnemyComboFinisherCaptureSeconds.Value;
            bool arrived = Vector3.Distance(actor.Position, finisherUppercutStart) <= 1f;
            if (!captured || !arrived)
            {
                if (Time.time >= finisherCaptureDeadline)
                {
                    Abort(context, "finisher uppercut staging timed out");
                }

                return;
            }

            if (!TryFindGroundImpact(context, locked, out Vector3 ground))
            {
                Abort(context, "finisher ground disappeared during capture");
                return;
            }

            finisherGround = ground;
            if (!MjolnirAerialSuspension.CanSuspend(
                    locked,
                    context.Config.LargeEnemyComboFinisherMaximumMass.Value,
                    context.Config.LargeEnemyComboFinisherAllowBosses.Value))
            {
                context.Logger.LogDebug(
                    "Mjolnir large-target finisher skipped safely for unsuspendable target " + locked.name + ".");
                ResumeAfterRejectedFinisher(context, actor);
                return;
            }

            BeginFinisherUppercut(context, actor, locked);
        }

        /// <summary>
        /// Aims the uppercut at a point max(2.8, 0.48 × size) m above the centre (4.8 m for a 10 m
        /// target) at 1.7 times base speed. The timeout allows twice the travel time plus 0.45 s,
        /// clamped to 0.75..1.8 s.
        /// </summary>
        private void BeginFinisherUppercut(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            finisherUppercutEnd = locked.GetCenterPoint() + Vector3.up * Mathf.Max(2.8f, size * 0.48f);
            float speed = context.Config.LargeEnemyComboMovementSpeed.Value * 1.7f;
            actor.SetAbilityControlProfile(
                speed,
                context.Config.LargeEnemyComboAcceleration.Value * 2.15f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.35f);
            if (!actor.UpdateAbilityControlTarget(finisherUppercutEnd))
            {
                Abort(context, "finisher uppercut target was refused");
                return;
            }

            state = LargeEnemyComboState.FinisherUppercut;
            stateStartedAt = Time.time;
            lastHammerPosition = actor.Position;
            lastTargetCenter = locked.GetCenterPoint();
            lastMovementTrailPosition = actor.Position;
            nextMovementTrailAt = Time.time;
            float distance = Vector3.Distance(actor.Position, finisherUppercutEnd);
            finisherUppercutDeadline = Time.time + Mathf.Clamp(
                distance / Mathf.Max(1f, speed) * 2f + 0.45f,
                MinimumStrikeDeadline,
                1.8f);
            context.Logger.LogDebug($"Mjolnir large-target finisher state: {LargeEnemyComboState.FinisherUppercut}.");
        }

        /// <summary>
        /// Tracks the moving endpoint and draws a heavy trail only after about 0.16 m of movement.
        /// Each step is swept against a hit sphere 15% larger than for normal strikes. A hit
        /// applies the uppercut and starts the lift, and a timeout aborts.
        /// </summary>
        private void TickFinisherUppercut(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            Vector3 center = locked.GetCenterPoint();
            finisherUppercutEnd = center + Vector3.up * Mathf.Max(2.8f, size * 0.48f);
            if (!actor.UpdateAbilityControlTarget(finisherUppercutEnd))
            {
                Abort(context, "finisher uppercut could not track its target");
                return;
            }

            Vector3 hammer = actor.Position;
            if (Time.time >= nextMovementTrailAt)
            {
                if ((hammer - lastMovementTrailPosition).sqrMagnitude >= 0.025f)
                {
                    nextMovementTrailAt = Time.time + HeavyMovementTrailInterval;
                    MjolnirEffects.CreateSilentLightningBolt(lastMovementTrailPosition, hammer, context.Config, 1.45f, 0.15f, 1.75f);
                    lastMovementTrailPosition = hammer;
                }
            }

            Vector3 previous = lastHammerPosition - lastTargetCenter;
            Vector3 current = hammer - center;
            bool hit = MultiAngleBarrageMath.SegmentIntersectsSphere(
                previous.x, previous.y, previous.z,
                current.x, current.y, current.z,
                0f, 0f, 0f,
                context.Config.LargeEnemyComboHitRadius.Value * 1.15f);
            lastHammerPosition = hammer;
            lastTargetCenter = center;
            if (hit)
            {
                ApplyExecutionUppercut(context, castOwner, actor, locked);
                BeginFinisherLift(context, actor, locked);
                return;
            }

            if (Time.time >= finisherUppercutDeadline)
            {
                Abort(context, "finisher uppercut timed out");
            }
        }

        /// <summary>
        /// The uppercut deals 1.8 times combo damage and 1.5 times stagger straight up, with no
        /// knockback. Damage and effects have separate try blocks, so either can fail alone.
        /// </summary>
        private void ApplyExecutionUppercut(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            Vector3 point = locked.GetCenterPoint();
            try
            {
                context.Impact.DamageCharacterCinematically(
                    castOwner,
                    locked,
                    point,
                    Vector3.up,
                    context.Config.LargeEnemyComboDamage.Value * 1.8f,
                    0.8f,
                    0f,
                    true,
                    context.Config.LargeEnemyComboStagger.Value * 1.5f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target execution uppercut damage failed: {exception}");
            }

            try
            {
                MjolnirEffects.CreatePlannedLightningStrike(point, 5.2f, context.Config, 1.7f);
                MjolnirEffects.CreateImpactShockwave(point, 6f, context.Config, 1.6f);
                MjolnirEffects.TryCreateVanillaEffect("vfx_HitSparks", point, Quaternion.identity, 12f, 26f);
                MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, point, context.Config, 1f, 0.78f);
                MjolnirEffects.Shake(point, 34f, 0.95f, context.Config);
                EmitDoubleFinisherTrails(context, actor, locked, 1.9f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target execution uppercut presentation failed: {exception}");
            }
        }

        /// <summary>
        /// Rolls a lift height between the two configured heights, taken in either order and each
        /// floored at 0.5 m. Launch speed is v = √(2·a·h) and rise time is v / a; with a = 20 and h
        /// = 10, v = 20 m/s and the rise takes 1 s. Hang time covers the rise, 1.1 s per planned
        /// air hit, the apex pause and the downstrike timeout. A failed suspension resumes the
        /// remaining beats.
        /// </summary>
        private void BeginFinisherLift(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (!TryFindGroundImpact(context, locked, out Vector3 ground))
            {
                Abort(context, "finisher ground disappeared after the uppercut");
                return;
            }

            finisherGround = ground;
            float minimumHeight = Mathf.Max(0.5f, context.Config.LargeEnemyComboFinisherLiftMinimumHeight.Value);
            float maximumHeight = Mathf.Max(0.5f, context.Config.LargeEnemyComboFinisherLiftMaximumHeight.Value);
            float height = Mathf.Lerp(
                Mathf.Min(minimumHeight, maximumHeight),
                Mathf.Max(minimumHeight, maximumHeight),
                UnityEngine.Random.value);
            finisherLiftHeight = height;
            float acceleration = Mathf.Max(1f, context.Config.LargeEnemyComboFinisherLiftAcceleration.Value);
            float launchSpeed = Mathf.Sqrt(2f * acceleration * height);
            float riseSeconds = Mathf.Max(0.2f, launchSpeed / acceleration);
            airHitCount = Mathf.Max(0, context.Config.LargeEnemyComboFinisherAirHits.Value);
            float hangSeconds = riseSeconds
                + airHitCount * AirStrikeHangBudget
                + context.Config.LargeEnemyComboFinisherApexPauseSeconds.Value
                + FinisherDownstrikeDeadline;
            suspension = MjolnirAerialSuspension.Begin(
                locked,
                launchSpeed,
                riseSeconds,
                hangSeconds,
                basisForward * 0.45f,
                context.Logger);
            if (suspension == null || !suspension)
            {
                context.Logger.LogDebug("Mjolnir large-target finisher launch failed safely for " + locked.name + ".");
                suspension = null;
                ResumeAfterRejectedFinisher(context, actor);
                return;
            }

            // The apex is measured from the target's feet at launch, not from its centre.
            finisherApexHeight = locked.transform.position.y + height;
            actor.SetAbilityControlProfile(
                context.Config.LargeEnemyComboMovementSpeed.Value * 1.45f,
                context.Config.LargeEnemyComboAcceleration.Value * 1.8f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.25f);
            state = LargeEnemyComboState.FinisherLift;
            stateStartedAt = Time.time;
            context.Logger.LogDebug(
                $"Mjolnir large-target finisher lift started: target={locked.name}, apex={finisherApexHeight:F1}, " +
                $"ground={finisherGround.y:F1}.");
        }

        /// <summary>
        /// Follows 1.8 m above the rising target. Rise time is recomputed as √(2h/a), with h and a
        /// floored at 1, which equals BeginFinisherLift's rise time whenever the height is at least
        /// 1 m. When it has passed, the air combo starts if any hits are planned, otherwise the
        /// apex.
        /// </summary>
        private void TickFinisherLift(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            // Losing the suspension's hold, or the target's death, aborts the run.
            if (!IsSuspensionHolding() || locked.IsDead())
            {
                Abort(context, "finisher lift was lost");
                return;
            }

            EmitDoubleFinisherTrails(context, actor, locked, 1.45f);
            Vector3 follow = locked.GetCenterPoint() + Vector3.up * 1.8f;
            if (!actor.UpdateAbilityControlTarget(follow))
            {
                Abort(context, "finisher lift target was refused");
                return;
            }

            float riseSeconds = Mathf.Sqrt(
                2f * Mathf.Max(1f, finisherLiftHeight)
                / Mathf.Max(1f, context.Config.LargeEnemyComboFinisherLiftAcceleration.Value));
            if (Time.time - stateStartedAt < riseSeconds)
            {
                return;
            }

            if (airHitCount > 0)
            {
                BeginFinisherAirCombo(context, actor, locked);
                return;
            }

            BeginFinisherApex(context, actor, locked);
        }

        /// <summary>
        /// Starts from hit 0, with chest-front passed as the previous anchor for the first
        /// selection.
        /// </summary>
        private void BeginFinisherAirCombo(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            airHitIndex = 0;
            airAnchor = LargeComboAnchor.ChestFront;
            state = LargeEnemyComboState.FinisherAirCombo;
            stateStartedAt = Time.time;
            BeginAirApproach(context, actor, locked);
            context.Logger.LogDebug(
                $"Mjolnir large-target finisher air combo started: {airHitCount} hits on {locked.name}.");
        }

        /// <summary>
        /// Picks the next body anchor and an approach from it, tilted sideways (right and left
        /// alternating per hit) and tilted up for hits 0 and 1 and down for hits 2 and 3 of every
        /// four. The staging point lies max(6, 0.9 × body + 5) m out along it, 9.5 m for a 5 m
        /// body, and the hammer flies there at 1.6 times base speed. The basis is refreshed first
        /// so offsets follow the target's current facing.
        /// </summary>
        private void BeginAirApproach(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            RefreshBasis(locked);
            airAnchor = LargeComboChoreography.SelectAnchor(airAnchor, airHitIndex == 0, UnityEngine.Random.value);
            float side = airHitIndex % 2 == 0 ? 1f : -1f;
            float lift = airHitIndex % 4 < 2 ? 0.55f : -0.4f;
            FlightVector offset = LargeComboChoreography.AnchorOffset(airAnchor);
            FlightVector approach = offset.Normalized + new FlightVector(side * 1.25f, lift, 0f);
            airApproach = approach.SqrMagnitude > 0.001f ? approach.Normalized : FlightVector.Up;
            float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
            float reach = Mathf.Max(6f, body * 0.9f + 5f);
            FlightVector staging = AnchorOffset(airAnchor, body) + airApproach * reach;
            airStagingPoint = ToWorld(locked, in staging);
            float speed = Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value) * 1.6f;
            actor.SetAbilityControlProfile(
                speed,
                context.Config.LargeEnemyComboAcceleration.Value * 2.6f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.6f);
            actor.UpdateAbilityControlTarget(airStagingPoint);
            airApproaching = true;
            airPhaseDeadline = Time.time + AirStrikeDeadline;
            lastMovementTrailPosition = actor.Position;
            nextMovementTrailAt = Time.time;
        }

        /// <summary>
        /// Sends the hammer through the anchor to max(4, 0.7 × body) m beyond it at the speed cap.
        /// The sweep origin is set to the current position relative to the anchor, so the first
        /// test covers the strike from its start.
        /// </summary>
        private void BeginAirStrike(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
            float overshoot = Mathf.Max(4f, body * 0.7f);
            FlightVector local = AnchorOffset(airAnchor, body) - airApproach * overshoot;
            Vector3 endpoint = ToWorld(locked, in local);
            float speed = Mathf.Max(1f, context.Config.LargeEnemyComboMovementSpeed.Value);
            actor.SetAbilityControlProfile(
                speed * MaximumStrikeSpeedMultiple,
                context.Config.LargeEnemyComboAcceleration.Value * 3.4f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.2f);
            actor.UpdateAbilityControlTarget(endpoint);
            airApproaching = false;
            airPhaseDeadline = Time.time + AirStrikeDeadline;
            lastHammerPosition = actor.Position;
            local = AnchorOffset(airAnchor, body);
            lastTargetCenter = ToWorld(locked, in local);
        }

        /// <summary>
        /// Each air hit has two phases. The approach re-aims the staging point and switches to the
        /// strike within 1.6 m or after 0.5 s. The strike sweeps each step against the anchor: a
        /// hit advances airHitIndex, while a miss waits for the 0.5 s deadline and leaves the index
        /// as it is, so the same hit is tried again. When all hits land, or the hang reserve runs
        /// low, the apex begins.
        /// </summary>
        private void TickFinisherAirCombo(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (!IsSuspensionHolding() || locked.IsDead())
            {
                Abort(context, "airborne combo lost its victim");
                return;
            }

            EmitDoubleFinisherTrails(context, actor, locked, 1.3f);
            if (suspension.RemainingHang <= AirComboHangReserve)
            {
                context.Logger.LogDebug(
                    $"Mjolnir large-target air combo cut short after {airHitIndex}/{airHitCount} hits to leave room for the smash.");
                BeginFinisherApex(context, actor, locked);
                return;
            }

            float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
            FlightVector local;
            if (airApproaching)
            {
                local = AnchorOffset(airAnchor, body) + airApproach * Mathf.Max(6f, body * 0.9f + 5f);
                airStagingPoint = ToWorld(locked, in local);
                actor.UpdateAbilityControlTarget(airStagingPoint);
                EmitAirTrail(context, actor, false);
                if (Vector3.Distance(actor.Position, airStagingPoint) <= 1.6f || Time.time >= airPhaseDeadline)
                {
                    BeginAirStrike(context, actor, locked);
                }

                return;
            }

            local = AnchorOffset(airAnchor, body);
            Vector3 strikePoint = ToWorld(locked, in local);
            local = AnchorOffset(airAnchor, body) - airApproach * Mathf.Max(4f, body * 0.7f);
            Vector3 endpoint = ToWorld(locked, in local);
            actor.UpdateAbilityControlTarget(endpoint);
            EmitAirTrail(context, actor, true);
            Vector3 hammer = actor.Position;
            Vector3 previous = lastHammerPosition - lastTargetCenter;
            Vector3 current = hammer - strikePoint;
            bool hit = MultiAngleBarrageMath.SegmentIntersectsSphere(
                previous.x, previous.y, previous.z,
                current.x, current.y, current.z,
                0f, 0f, 0f,
                context.Config.LargeEnemyComboHitRadius.Value * 1.15f);
            lastHammerPosition = hammer;
            lastTargetCenter = strikePoint;
            if (hit)
            {
                ApplyAirImpact(context, castOwner, actor, locked, strikePoint);
                airHitIndex++;
            }
            else if (Time.time < airPhaseDeadline)
            {
                return;
            }

            if (airHitIndex >= airHitCount)
            {
                BeginFinisherApex(context, actor, locked);
                return;
            }

            BeginAirApproach(context, actor, locked);
        }

        /// <summary>
        /// Airborne hits deal 1.35 times damage and 1.3 times stagger along the approach direction.
        /// Sound pitch rises by 0.06 for each hit already landed.
        /// </summary>
        private void ApplyAirImpact(
            MjolnirAbilityContext context,
            Player castOwner,
            MjolnirWorldActor actor,
            Character locked,
            Vector3 point
        )
        {
            try
            {
                context.Impact.DamageCharacterCinematically(
                    castOwner,
                    locked,
                    point,
                    ToWorldDirection(in airApproach),
                    context.Config.LargeEnemyComboDamage.Value * 1.35f,
                    0.75f,
                    0f,
                    true,
                    context.Config.LargeEnemyComboStagger.Value * 1.3f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target airborne impact failed: {exception}");
            }

            try
            {
                float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
                MjolnirEffects.CreatePlannedLightningStrike(point, Mathf.Max(3.4f, body * 0.6f), context.Config, 1.25f);
                MjolnirEffects.CreateImpactShockwave(point, Mathf.Max(4f, body * 0.75f), context.Config, 1.1f);
                MjolnirEffects.TryCreateVanillaEffect(
                    "vfx_HitSparks",
                    point,
                    Quaternion.LookRotation(Vector3.up, basisForward),
                    8f,
                    18f);
                MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, point, context.Config, 0.8f, 1.05f + airHitIndex * 0.06f);
                EmitBodyChainLightning(context, locked, point, true);
                MjolnirEffects.Shake(point, 24f, 0.5f, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target airborne presentation failed: {exception}");
            }
        }

        /// <summary>
        /// Draws one airborne trail bolt from the last trail point when the throttle allows and the
        /// hammer has moved at least 0.2 m (0.04 squared). Strikes get a brighter, wider bolt than
        /// approaches.
        /// </summary>
        private void EmitAirTrail(MjolnirAbilityContext context, MjolnirWorldActor actor, bool arriving)
        {
            if (Time.time < nextMovementTrailAt)
            {
                return;
            }

            Vector3 position = actor.Position;
            if ((position - lastMovementTrailPosition).sqrMagnitude < 0.04f)
            {
                return;
            }

            nextMovementTrailAt = Time.time + HeavyMovementTrailInterval;
            MjolnirEffects.CreateSilentLightningBolt(
                lastMovementTrailPosition,
                position,
                context.Config,
                arriving ? 1.7f : 1.1f,
                arriving ? 0.16f : 0.12f,
                arriving ? 1.6f : 1.2f);
            lastMovementTrailPosition = position;
        }

        /// <summary>
        /// Scales a unit-body anchor offset to the target's body size.
        /// </summary>
        private static FlightVector AnchorOffset(LargeComboAnchor anchor, float body)
        {
            return LargeComboChoreography.AnchorOffset(anchor) * body;
        }

        /// <summary>
        /// Sends the hammer above the target to the apex height plus the configured overshoot,
        /// giving it 0.75 s to arrive.
        /// </summary>
        private void BeginFinisherApex(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            state = LargeEnemyComboState.FinisherApex;
            stateStartedAt = Time.time;
            apexPauseStarted = false;
            apexUntil = 0f;
            apexArrivalDeadline = Time.time + 0.75f;
            actor.SetAbilityControlProfile(
                context.Config.LargeEnemyComboMovementSpeed.Value * 1.35f,
                context.Config.LargeEnemyComboAcceleration.Value * 1.7f,
                context.Config.LargeEnemyComboDeceleration.Value * 1.4f);
            actor.UpdateAbilityControlTarget(new Vector3(
                locked.GetCenterPoint().x,
                finisherApexHeight + context.Config.LargeEnemyComboFinisherApexOvershootHeight.Value,
                locked.GetCenterPoint().z));
            EmitDoubleFinisherTrails(context, actor, locked, 1.7f);
            context.Logger.LogDebug($"Mjolnir large-target finisher state: {LargeEnemyComboState.FinisherApex}.");
        }

        /// <summary>
        /// Waits until the hammer is within 1.1 m of the apex or the arrival deadline passes, then
        /// pins it for the configured pause. After the pause it smashes the suspension downward and
        /// sets the hammer's speed cap and acceleration to the same values as the smash, with 2.2 s
        /// to reach the ground.
        /// </summary>
        private void TickFinisherApex(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (!IsSuspensionHolding() || locked.IsDead())
            {
                Abort(context, "finisher apex was lost");
                return;
            }

            EmitDoubleFinisherTrails(context, actor, locked, 1.85f);
            Vector3 apex = new Vector3(
                locked.GetCenterPoint().x,
                finisherApexHeight + context.Config.LargeEnemyComboFinisherApexOvershootHeight.Value,
                locked.GetCenterPoint().z);
            actor.UpdateAbilityControlTarget(apex);
            if (!apexPauseStarted)
            {
                if (Vector3.Distance(actor.Position, apex) > 1.1f && Time.time < apexArrivalDeadline)
                {
                    return;
                }

                apexPauseStarted = true;
                apexUntil = Time.time + context.Config.LargeEnemyComboFinisherApexPauseSeconds.Value;
                actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
                MjolnirEffects.Shake(apex, 22f, 0.26f, context.Config);
                return;
            }

            if (Time.time < apexUntil)
            {
                return;
            }

            float maximumVelocity = Mathf.Max(1f, context.Config.LargeEnemyComboFinisherMaximumDownwardVelocity.Value);
            suspension.Smash(
                context.Config.LargeEnemyComboFinisherInitialDownwardVelocity.Value,
                context.Config.LargeEnemyComboFinisherDownwardAcceleration.Value,
                maximumVelocity);
            actor.SetAbilityControlProfile(
                maximumVelocity,
                context.Config.LargeEnemyComboFinisherDownwardAcceleration.Value,
                context.Config.LargeEnemyComboFinisherDownwardAcceleration.Value * 2f);
            state = LargeEnemyComboState.FinisherDownstrike;
            stateStartedAt = Time.time;
            downstrikeDeadline = Time.time + FinisherDownstrikeDeadline;
            float lightning = Mathf.Max(1f, context.Config.LargeEnemyComboFinisherLightningMultiplier.Value);
            MjolnirEffects.CreateLightningBolt(actor.Position + Vector3.up * 24f, actor.Position, context.Config, lightning);
            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, actor.Position, context.Config, 0.9f, 0.76f);
            MjolnirEffects.Shake(actor.Position, 26f, 0.48f, context.Config);
            context.Logger.LogDebug(
                $"Mjolnir large-target finisher downstrike started: initial={context.Config.LargeEnemyComboFinisherInitialDownwardVelocity.Value:F1}, " +
                $"max={maximumVelocity:F1}.");
        }

        /// <summary>
        /// Steers to a column over finisherGround at the target's height, never lower than 0.35 m
        /// above the ground. When the target reports ground contact, the ground is probed again and
        /// the impact starts. No contact before the deadline aborts the run.
        /// </summary>
        private void TickFinisherDownstrike(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (locked.IsDead())
            {
                Abort(context, "target died before confirmed finisher impact");
                return;
            }

            EmitDoubleFinisherTrails(context, actor, locked, 1.5f);
            Vector3 center = locked.GetCenterPoint();
            Vector3 follow = new Vector3(
                finisherGround.x,
                Mathf.Max(center.y, finisherGround.y + 0.35f),
                finisherGround.z);
            if (!actor.UpdateAbilityControlTarget(follow))
            {
                Abort(context, "finisher downstrike target was refused");
                return;
            }

            if (locked.IsOnGround())
            {
                if (!TryFindGroundImpact(context, locked, out Vector3 ground))
                {
                    Abort(context, "finisher reported ground contact without a safe ground point");
                    return;
                }

                finisherGround = ground;
                BeginFinisherImpact(context, actor, locked);
                return;
            }

            if (Time.time >= downstrikeDeadline)
            {
                Abort(context, "finisher ground contact timed out");
            }
        }

        /// <summary>
        /// Runs once per finisher, guarded by finisherImpactApplied. The suspension is released
        /// before the lethal damage. Lethal damage, area damage and effects each sit in their own
        /// try block, so one failure does not skip the others, and the recovery hold is set
        /// afterward in every case.
        /// </summary>
        private void BeginFinisherImpact(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (finisherImpactApplied)
            {
                return;
            }

            finisherImpactApplied = true;
            state = LargeEnemyComboState.FinisherImpact;
            stateStartedAt = Time.time;
            suspension?.Release();
            suspension = null;
            try
            {
                context.Impact.DamageCharacterLethally(owner, locked, finisherGround, Vector3.down);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target finisher lethal impact failed: {exception}");
            }

            try
            {
                float areaDamage = Mathf.Max(0f, context.Config.LargeEnemyComboFinisherImpactDamage.Value);
                // Area damage runs only for a positive configured value, and the predicate leaves
                // out the victim.
                if (areaDamage > 0f)
                {
                    Character victim = locked;
                    context.Impact.DamageDestructiblesAt(
                        owner,
                        finisherGround,
                        context.Config.LargeEnemyComboFinisherImpactShockwaveRadius.Value,
                        areaDamage,
                        false,
                        context.Config.LargeEnemyComboStagger.Value,
                        -1f,
                        true,
                        false,
                        candidate => candidate != victim);
                }
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target finisher landing area damage failed: {exception}");
            }

            try
            {
                float lightning = Mathf.Max(1f, context.Config.LargeEnemyComboFinisherLightningMultiplier.Value);
                // Crater radius and depth are the ground slam settings times the finisher crater
                // multiplier, which is floored at zero.
                float crater = Mathf.Max(0f, context.Config.LargeEnemyComboFinisherImpactCraterMultiplier.Value);
                float shockwaveRadius = context.Config.LargeEnemyComboFinisherImpactShockwaveRadius.Value;
                MjolnirTerrainCrater.TryCreate(
                    finisherGround,
                    SlamCraterPolicy.Build(
                        context.Config.GroundSlamCraterRadius.Value * crater,
                        context.Config.GroundSlamCraterDepth.Value * crater,
                        1f));
                actor.Token.m_shared.m_hitTerrainEffect.Create(finisherGround, Quaternion.identity, null, 1f, -1, default(ZDOID));
                MjolnirEffects.CreateSlamImpact(finisherGround, Vector3.up, context.Config, true);
                MjolnirEffects.CreateSlamRing(finisherGround, Vector3.up, shockwaveRadius, context.Config);
                MjolnirEffects.CreateImpactShockwave(finisherGround, shockwaveRadius, context.Config, 1.8f);
                MjolnirEffects.CreateLightningBolt(actor.Position + Vector3.up * 24f, finisherGround, context.Config, lightning);
                MjolnirEffects.CreatePlannedLightningStrike(finisherGround, shockwaveRadius, context.Config, lightning);
                MjolnirEffects.TryCreateVanillaEffect(
                    "fx_lightningweapon_hit",
                    finisherGround,
                    Quaternion.LookRotation(Vector3.up, basisForward),
                    18f,
                    36f);
                MjolnirEffects.TryCreateVanillaEffect("vfx_HitSparks", finisherGround, Quaternion.identity, 12f, 24f);
                int branches = context.Config.GroundSlamLightningBranches.Value;
                float branchDamage = context.Config.GroundSlamLightningDamage.Value * lightning;
                // Radial lightning needs both a positive branch count and positive damage.
                if (branches > 0 && branchDamage > 0f)
                {
                    context.Impact.DeployRadialLightning(
                        owner,
                        finisherGround,
                        branches,
                        shockwaveRadius,
                        context.Config.GroundSlamLightningRadius.Value,
                        branchDamage,
                        context.Config.LargeEnemyComboStagger.Value,
                        lightning);
                }

                // Fear wave strength is the owner's worthiness level divided by 100.
                MjolnirFearWave.Apply(finisherGround, context.Worthiness.GetWorthinessLevel(owner) / 100f, 1f, context.Config);
                MjolnirAudio.Play(MjolnirSoundCue.GroundSlamImpact, finisherGround, context.Config, lightning, 0f);
                MjolnirEffects.Shake(finisherGround, 42f, 1.1f, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target finisher impact presentation failed: {exception}");
            }

            actor.UpdateAbilityControlTarget(finisherGround + Vector3.up * 0.25f);
            actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
            recoveryUntil = Time.time + context.Config.LargeEnemyComboFinisherRecoverySeconds.Value;
            context.Logger.LogDebug(
                "Mjolnir large-target finisher completed at confirmed ground impact: target=" + locked.name + ", " +
                $"ground=({finisherGround.x:F1},{finisherGround.y:F1},{finisherGround.z:F1}).");
        }

        /// <summary>
        /// Holds the hammer 0.25 m above finisherGround until recoveryUntil, then ends the run as
        /// completed. Serves both the Recovery and FinisherImpact states.
        /// </summary>
        private void TickRecovery(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            actor.UpdateAbilityControlTarget(finisherGround + Vector3.up * 0.25f);
            if (Time.time >= recoveryUntil)
            {
                Stop(context, true, false);
            }
        }

        /// <summary>
        /// Drops the suspension reference. If beats remain it returns to reposition after one
        /// impact interval, and with no beats left the run ends as completed.
        /// </summary>
        private void ResumeAfterRejectedFinisher(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            suspension = null;
            if (beatIndex >= beatCount)
            {
                Stop(context, true, false);
                return;
            }

            actor.UpdateAbilityControlTarget(actor.Position);
            actor.SetAbilityControlProfile(
                context.Config.LargeEnemyComboMovementSpeed.Value,
                context.Config.LargeEnemyComboAcceleration.Value,
                context.Config.LargeEnemyComboDeceleration.Value);
            state = LargeEnemyComboState.LargeTargetReposition;
            stateStartedAt = Time.time;
            repositionInitialized = false;
            nextActionAt = Time.time + context.Config.LargeEnemyComboImpactInterval.Value;
        }

        /// <summary>
        /// Draws two mirrored bolts from near the hammer to opposite sides of the target. Their
        /// angle turns 0.78 rad around the vertical per emission, and they bob with half that
        /// phase. Spread is 0.16 × size clamped to 0.7..1.8 m, so 1.6 m for a 10 m target.
        /// </summary>
        private void EmitDoubleFinisherTrails(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked,
            float intensity
        )
        {
            if (Time.time < nextFinisherTrailAt)
            {
                return;
            }

            nextFinisherTrailAt = Time.time + FinisherTrailInterval;
            Vector3 hammer = actor.Position;
            Vector3 center = locked.GetCenterPoint();
            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            float spread = Mathf.Clamp(size * 0.16f, 0.7f, 1.8f);
            finisherTrailPhase += 0.78f;
            Vector3 radial = basisRight * Mathf.Cos(finisherTrailPhase) + basisForward * Mathf.Sin(finisherTrailPhase);
            Vector3 tangent = -basisRight * Mathf.Sin(finisherTrailPhase) + basisForward * Mathf.Cos(finisherTrailPhase);
            float lightning = Mathf.Max(1f, context.Config.LargeEnemyComboFinisherLightningMultiplier.Value);
            Vector3 wave = Vector3.up * Mathf.Sin(finisherTrailPhase * 0.5f) * size * 0.18f;
            MjolnirEffects.CreateSilentLightningBolt(
                hammer + radial * spread * 0.55f + tangent * 0.25f,
                center + radial * spread + wave,
                context.Config,
                intensity * lightning,
                0.13f,
                1.45f);
            MjolnirEffects.CreateSilentLightningBolt(
                hammer - radial * spread * 0.55f - tangent * 0.25f,
                center - radial * spread - wave,
                context.Config,
                intensity * lightning,
                0.13f,
                1.45f);
        }

        /// <summary>
        /// Draws one trail segment when the throttle and 0.2 m of movement allow. Intensity ramps
        /// with progress, from 0.5 to 0.95 while repositioning and from 1.05 to 1.65 while
        /// striking. Heavy beats multiply it by 1.6 and the width by 1.25; Burst beats multiply it
        /// by 0.8.
        /// </summary>
        private void EmitTravelTrail(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            LargeEnemyComboAbility.ComboBeat beat,
            float progress,
            bool arriving
        )
        {
            if (Time.time < nextMovementTrailAt)
            {
                return;
            }

            Vector3 position = actor.Position;
            if ((position - lastMovementTrailPosition).sqrMagnitude < 0.04f)
            {
                return;
            }

            float intensity = arriving
                ? Mathf.Lerp(1.05f, 1.65f, Mathf.Clamp01(progress))
                : Mathf.Lerp(0.5f, 0.95f, Mathf.Clamp01(progress));
            float width = arriving ? 1.5f : 1.05f;
            if (beat.Heavy)
            {
                intensity *= 1.6f;
                width *= 1.25f;
            }

            if (beat.Quick)
            {
                intensity *= 0.8f;
            }

            nextMovementTrailAt = Time.time + (beat.Heavy || arriving ? HeavyMovementTrailInterval : MovementTrailInterval);
            MjolnirEffects.CreateSilentLightningBolt(
                lastMovementTrailPosition,
                position,
                context.Config,
                intensity,
                arriving ? 0.14f : beat.Heavy ? 0.16f : 0.11f,
                width);
            lastMovementTrailPosition = position;
        }

        /// <summary>
        /// Trail after a hit, at the heavy interval, thicker and brighter after heavy beats.
        /// </summary>
        private void EmitDepartureTrail(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            LargeEnemyComboAbility.ComboBeat beat
        )
        {
            if (Time.time < nextMovementTrailAt)
            {
                return;
            }

            Vector3 position = actor.Position;
            if ((position - lastMovementTrailPosition).sqrMagnitude < 0.04f)
            {
                return;
            }

            nextMovementTrailAt = Time.time + HeavyMovementTrailInterval;
            MjolnirEffects.CreateSilentLightningBolt(
                lastMovementTrailPosition,
                position,
                context.Config,
                beat.Heavy ? 1.5f : 0.95f,
                beat.Heavy ? 0.34f : 0.24f,
                beat.Heavy ? 1.55f : 1.15f);
            lastMovementTrailPosition = position;
        }

        /// <summary>
        /// Orbits a short bolt around the hammer at 28 rad per second of state time. Its radius
        /// widens from 0.5 to 1.35 m (times 1.35 for heavy beats) as charge goes from 0 to 1, and
        /// the throttle shortens from 0.06 s to 0.032 s.
        /// </summary>
        private void EmitPreStrikeCharge(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            LargeEnemyComboAbility.ComboBeat beat,
            float charge
        )
        {
            if (Time.time < nextMovementTrailAt)
            {
                return;
            }

            float amount = Mathf.Clamp01(charge);
            nextMovementTrailAt = Time.time + Mathf.Lerp(0.06f, HeavyMovementTrailInterval, amount);
            float phase = (Time.time - stateStartedAt) * 28f;
            Vector3 radial = basisRight * Mathf.Cos(phase) + basisForward * Mathf.Sin(phase);
            Vector3 hammer = actor.Position;
            float radius = Mathf.Lerp(0.5f, 1.35f, amount) * (beat.Heavy ? 1.35f : 1f);
            MjolnirEffects.CreateSilentLightningBolt(
                hammer + radial * radius + Vector3.up * 0.25f,
                hammer - radial * (radius * 0.3f),
                context.Config,
                Mathf.Lerp(0.55f, beat.Heavy ? 1.6f : 1.1f, amount),
                0.12f,
                Mathf.Lerp(1.1f, 1.75f, amount));
        }

        /// <summary>
        /// Fires with probability 0.72 for heavy hits and 0.34 otherwise. Links chain from the
        /// impact to random points over the body, alternating sides. Integer Random.Range excludes
        /// its upper bound, so heavy hits draw 3 or 4 links and light ones 2 or 3.
        /// </summary>
        private void EmitBodyChainLightning(
            MjolnirAbilityContext context,
            Character locked,
            Vector3 impactPoint,
            bool heavy
        )
        {
            if (UnityEngine.Random.value > (heavy ? 0.72f : 0.34f))
            {
                return;
            }

            float size = Mathf.Clamp(targetProfile.EstimatedSize, 2.5f, 12f);
            int links = heavy ? UnityEngine.Random.Range(3, 5) : UnityEngine.Random.Range(2, 4);
            Vector3 center = locked.GetCenterPoint();
            Vector3 from = impactPoint;
            for (int i = 0; i < links; i++)
            {
                float up = UnityEngine.Random.Range(-0.35f, 0.42f) * size;
                float side = UnityEngine.Random.Range(0.16f, 0.34f) * size * (i % 2 == 0 ? -1f : 1f);
                float forward = UnityEngine.Random.Range(-0.2f, 0.2f) * size;
                Vector3 to = center + Vector3.up * up + basisRight * side + basisForward * forward;
                MjolnirEffects.CreateSilentLightningBolt(
                    from,
                    to,
                    context.Config,
                    heavy ? 0.9f : 0.58f,
                    heavy ? 0.16f : 0.11f,
                    heavy ? 1.18f : 0.82f);
                from = to;
            }
        }

        /// <summary>
        /// Builds the flight leg from the hammer's current local position to the current beat's
        /// staging point and sets speed, deadline and tolerance. Returns false when the target is
        /// gone, no beat remains, or the profile or first aim is refused. Speed is leg length over
        /// travel time clamped to 6..max(12, configured speed); a 30 m leg over 1.5 s runs at 20
        /// m/s when the config allows it.
        /// </summary>
        private bool BeginReposition(
            MjolnirAbilityContext context,
            MjolnirWorldActor actor,
            Character locked
        )
        {
            if (locked == null || !locked || beatIndex >= beatCount)
            {
                return false;
            }

            RefreshBasis(locked);
            LargeEnemyComboAbility.ComboBeat beat = beats[beatIndex];
            float reach = StagingReach(context, beat);
            FlightVector start = ToLocal(locked, actor.Position);
            FlightVector staging = StagingLocal(locked, beat, reach);
            // The approach runs from anchor to staging. If staging lands on the anchor, the
            // manoeuvre's own direction is used.
            FlightVector approach = (staging - AnchorOffset(beat)).Normalized;
            beatApproach = approach.SqrMagnitude > 0.001f ? approach : ApproachDirection(beat);
            leg = LargeComboChoreography.BuildLeg(
                beat.Manoeuvre,
                ref start,
                ref staging,
                beat.LateralSign,
                beat.ShapeSample,
                reach,
                FloorLocalY(locked));
            legProgress = 0f;
            // Length is floored at 1 m so the lookahead and speed stay positive.
            legLength = Mathf.Max(1f, leg.ApproximateLength(14));
            legTravelSeconds = Mathf.Max(LargeComboChoreography.MinimumTravelSeconds, beat.TravelSeconds);
            legLookahead = Mathf.Clamp(legLength * RepositionLookaheadFraction, MinimumLookahead, MaximumLookahead);
            repositionSpeed = Mathf.Clamp(
                legLength / legTravelSeconds,
                6f,
                Mathf.Max(12f, context.Config.LargeEnemyComboMovementSpeed.Value));
            if (!actor.SetAbilityControlProfile(
                    repositionSpeed,
                    context.Config.LargeEnemyComboAcceleration.Value * 1.35f,
                    context.Config.LargeEnemyComboDeceleration.Value * 0.9f))
            {
                return false;
            }

            float body = LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
            // Tolerance grows with the body: 1.1 + 0.16 × body, which is 1.9 m for a 5 m body.
            repositionArrivalTolerance = 1.1f + body * 0.16f;
            state = LargeEnemyComboState.LargeTargetReposition;
            stateStartedAt = Time.time;
            // The deadline is 2.2 times the travel time plus 1.2 s, so 1 s of travel gives 3.4 s.
            repositionDeadline = Time.time + legTravelSeconds * 2.2f + 1.2f;
            repositionInitialized = true;
            lastHammerPosition = actor.Position;
            lastTargetCenter = locked.GetCenterPoint();
            lastMovementTrailPosition = actor.Position;
            nextMovementTrailAt = Time.time;
            context.Logger.LogDebug(
                $"Mjolnir large-target leg {beatIndex + 1}/{beatCount}: {beat.Manoeuvre} to {beat.Anchor}, " +
                $"reach={reach:F1} m, path={legLength:F1} m over {legTravelSeconds:F2} s at {repositionSpeed:F0} m/s.");
            FlightVector first = leg.Evaluate(0f);
            return actor.UpdateAbilityControlTarget(ClearGround(locked, ToWorld(locked, in first)));
        }

        /// <summary>
        /// Staging distance from config, scaled by target size, manoeuvre, the beat's random
        /// distance scale and the role's reach scale.
        /// </summary>
        private float StagingReach(MjolnirAbilityContext context, LargeEnemyComboAbility.ComboBeat beat)
        {
            return LargeComboChoreography.StagingReach(
                context.Config.LargeEnemyComboStagingDistance.Value,
                targetProfile.EstimatedSize,
                beat.Manoeuvre,
                beat.DistanceScale * LargeComboRhythm.ReachScale(beat.Role));
        }

        /// <summary>
        /// Distance past the strike point, from the follow-through config times the role's
        /// overshoot scale, then shaped by target size and weight.
        /// </summary>
        private float Overshoot(MjolnirAbilityContext context, LargeEnemyComboAbility.ComboBeat beat)
        {
            return LargeComboChoreography.Overshoot(
                context.Config.LargeEnemyComboFollowThroughDistance.Value * LargeComboRhythm.OvershootScale(beat.Role),
                targetProfile.EstimatedSize,
                beat.Heavy);
        }

        private FlightVector AnchorOffset(LargeEnemyComboAbility.ComboBeat beat)
        {
            return LargeComboChoreography.AnchorOffset(beat.Anchor)
                * LargeComboChoreography.BodySize(targetProfile.EstimatedSize);
        }

        private FlightVector ApproachDirection(LargeEnemyComboAbility.ComboBeat beat)
        {
            return LargeComboChoreography.ApproachDirection(beat.Manoeuvre, beat.Anchor, beat.LateralSign);
        }

        /// <summary>
        /// Local Y of the ground-clearance floor: feet height plus 0.45 minus centre height. Local
        /// Y is a plain world height offset from the centre.
        /// </summary>
        private float FloorLocalY(Character locked)
        {
            return locked.transform.position.y + GroundClearance - locked.GetCenterPoint().y;
        }

        /// <summary>
        /// Staging is clamped above the ground, pushed out of the target's outline as seen from the
        /// camera, and clamped again because the push can move it downward.
        /// </summary>
        private FlightVector StagingLocal(Character locked, LargeEnemyComboAbility.ComboBeat beat, float reach)
        {
            FlightVector local = AnchorOffset(beat) + ApproachDirection(beat) * reach;
            Vector3 world = ClearGround(locked, ToWorld(locked, in local));
            world = PushOutsideSilhouette(locked, world);
            return ToLocal(locked, ClearGround(locked, world));
        }

        private Vector3 StrikePoint(Character locked, LargeEnemyComboAbility.ComboBeat beat)
        {
            FlightVector local = AnchorOffset(beat);
            return ToWorld(locked, in local);
        }

        /// <summary>
        /// The endpoint lies past the anchor by the overshoot, opposite the approach, so the hammer
        /// passes through the strike point.
        /// </summary>
        private Vector3 StrikeEndpoint(
            MjolnirAbilityContext context,
            Character locked,
            LargeEnemyComboAbility.ComboBeat beat
        )
        {
            FlightVector local = AnchorOffset(beat) - beatApproach * Overshoot(context, beat);
            return ToWorld(locked, in local);
        }

        /// <summary>
        /// Works in the plane facing the camera. The point's offset from the centre is projected
        /// onto that plane and, if shorter than 0.75 × body, pushed out to that radius; for an 8 m
        /// body the radius is 6 m, so a 2 m offset moves 4 m outward. With no camera, or a camera
        /// within 1 m of the centre, the point is left alone.
        /// </summary>
        private Vector3 PushOutsideSilhouette(Character locked, Vector3 point)
        {
            GameCamera viewpoint = GameCamera.instance;
            if (viewpoint == null || !viewpoint)
            {
                return point;
            }

            Vector3 center = locked.GetCenterPoint();
            Vector3 view = center - viewpoint.transform.position;
            if (view.sqrMagnitude < 1f)
            {
                return point;
            }

            Vector3 viewDirection = view.normalized;
            Vector3 offset = Vector3.ProjectOnPlane(point - center, viewDirection);
            float distance = offset.magnitude;
            float silhouette = LargeComboChoreography.BodySize(targetProfile.EstimatedSize) * 0.75f;
            if (distance >= silhouette)
            {
                return point;
            }

            // A point almost on the view axis gets a level push across the view, and basisRight if
            // the view is straight up or down.
            Vector3 push = distance > 0.05f
                ? offset / distance
                : Vector3.Cross(viewDirection, Vector3.up).normalized;
            if (push.sqrMagnitude < 0.001f)
            {
                push = basisRight;
            }

            return point + push * (silhouette - distance);
        }

        /// <summary>
        /// Lifts only the height. A point 0.2 m above the feet becomes 0.45 m, and higher points
        /// pass unchanged.
        /// </summary>
        private Vector3 ClearGround(Character locked, Vector3 point)
        {
            float floor = locked.transform.position.y + GroundClearance;
            return point.y >= floor ? point : new Vector3(point.x, floor, point.z);
        }

        /// <summary>
        /// Local X and Z follow the level basis while Y stays world vertical. The basis is
        /// orthonormal, so ToLocal undoes ToWorld as long as the basis does not change between the
        /// two calls.
        /// </summary>
        private Vector3 ToWorld(Character locked, in FlightVector local)
        {
            return locked.GetCenterPoint()
                + basisRight * local.X
                + Vector3.up * local.Y
                + basisForward * local.Z;
        }

        private FlightVector ToLocal(Character locked, Vector3 world)
        {
            Vector3 offset = world - locked.GetCenterPoint();
            return new FlightVector(Vector3.Dot(offset, basisRight), offset.y, Vector3.Dot(offset, basisForward));
        }

        /// <summary>
        /// Falls back to straight up for a near-zero direction.
        /// </summary>
        private Vector3 ToWorldDirection(in FlightVector local)
        {
            Vector3 direction = basisRight * local.X + Vector3.up * local.Y + basisForward * local.Z;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
        }

        /// <summary>
        /// Rolls beatCount between 5 and the clamped request inclusive (a request of 8 gives 5 to 8
        /// beats), then an ending and a role rhythm. Each beat's manoeuvre and anchor are chosen
        /// with the previous ones as input, Finisher roles use the ending's manoeuvre, and the
        /// lateral sign flips every beat from a random first side.
        /// </summary>
        private void BuildPlan(int requestedCount, float travelBase)
        {
            int count = Mathf.Clamp(requestedCount, MinimumComboStrikes, beats.Length);
            beatCount = count == MinimumComboStrikes
                ? MinimumComboStrikes
                : UnityEngine.Random.Range(MinimumComboStrikes, count + 1);
            comboEnding = (ComboEnding)UnityEngine.Random.Range(0, MaximumEndingStrikes);
            LargeComboRole[] roles = LargeComboRhythm.Build(beatCount, UnityEngine.Random.value);
            LargeComboManoeuvre previousManoeuvre = LargeComboManoeuvre.SweepingSidePass;
            LargeComboAnchor previousAnchor = LargeComboAnchor.ChestFront;
            float lateralSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            for (int i = 0; i < beatCount; i++)
            {
                LargeComboRole role = roles[i];
                LargeComboManoeuvre manoeuvre = role == LargeComboRole.Finisher
                    ? FinishingManoeuvre(comboEnding)
                    : LargeComboChoreography.SelectManoeuvre(
                        previousManoeuvre,
                        role == LargeComboRole.Burst,
                        UnityEngine.Random.value,
                        UnityEngine.Random.value);
                LargeComboAnchor anchor = LargeComboChoreography.SelectAnchor(previousAnchor, i == 0, UnityEngine.Random.value);
                beats[i] = CreateBeat(manoeuvre, anchor, role, lateralSign, travelBase);
                previousManoeuvre = manoeuvre;
                previousAnchor = anchor;
                lateralSign = -lateralSign;
            }
        }

        /// <summary>
        /// Fixed mapping from ending to the manoeuvre for Finisher-role beats. RearAndOverhead
        /// falls to the default case.
        /// </summary>
        private static LargeComboManoeuvre FinishingManoeuvre(ComboEnding ending)
        {
            switch (ending)
            {
            case ComboEnding.LoopCrush:
                return LargeComboManoeuvre.VerticalLoop;
            case ComboEnding.Skyfall:
                return LargeComboManoeuvre.OverheadDive;
            case ComboEnding.AlternatingHaymaker:
                return LargeComboManoeuvre.FigureEight;
            default:
                return LargeComboManoeuvre.RearHook;
            }
        }

        /// <summary>
        /// Normalises the lateral sign to ±1, rolls a distance scale in 0.85..1.2 and a travel time
        /// from the base, role and manoeuvre, and adds a shape sample for the leg curve.
        /// </summary>
        private static LargeEnemyComboAbility.ComboBeat CreateBeat(
            LargeComboManoeuvre manoeuvre,
            LargeComboAnchor anchor,
            LargeComboRole role,
            float lateralSign,
            float travelBase)
        {
            return new LargeEnemyComboAbility.ComboBeat(
                manoeuvre,
                anchor,
                role,
                lateralSign < 0f ? -1f : 1f,
                UnityEngine.Random.Range(0.85f, 1.2f),
                LargeComboChoreography.TravelSeconds(
                    travelBase * LargeComboRhythm.TravelScale(role),
                    manoeuvre,
                    LargeComboRhythm.IsWeighty(role),
                    UnityEngine.Random.value),
                UnityEngine.Random.value);
        }

        /// <summary>
        /// Forward is the target's level facing, else the level direction from player to target,
        /// else world forward. Right is up × forward, so the basis stays level.
        /// </summary>
        private void BuildBasis(Player player, Character locked)
        {
            basisForward = Vector3.ProjectOnPlane(locked.transform.forward, Vector3.up).normalized;
            if (basisForward.sqrMagnitude <= 0.0001f)
            {
                basisForward = Vector3.ProjectOnPlane(locked.GetCenterPoint() - player.GetCenterPoint(), Vector3.up).normalized;
            }

            if (basisForward.sqrMagnitude <= 0.0001f)
            {
                basisForward = Vector3.forward;
            }

            basisRight = Vector3.Cross(Vector3.up, basisForward).normalized;
        }

        /// <summary>
        /// Updates the basis to the target's current facing. A facing with no level part keeps the
        /// previous basis.
        /// </summary>
        private void RefreshBasis(Character locked)
        {
            Vector3 forward = Vector3.ProjectOnPlane(locked.transform.forward, Vector3.up);
            if (forward.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            basisForward = forward.normalized;
            basisRight = Vector3.Cross(Vector3.up, basisForward).normalized;
        }

        /// <summary>
        /// Scans all characters for the closest hostile large one within range (floored at 4 m)
        /// that lightning can reach. The line test runs only for candidates at least as close as
        /// the current best, and a tie goes to the later candidate.
        /// </summary>
        private Character FindNearestLargeTarget(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
        {
            float range = Mathf.Max(4f, context.Config.LargeEnemyComboTargetRange.Value);
            float bestDistance = range * range;
            Character best = null;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (
                    candidate == null ||
                    !candidate ||
                    !MjolnirAbilityCommon.IsHostile(player, candidate) ||
                    !LargeEnemyTargeting.TryClassify(candidate, context.Config, out LargeEnemyProfile profile) ||
                    !profile.IsLarge
                )
                {
                    continue;
                }

                Vector3 center = candidate.GetCenterPoint();
                float distance = (center - actor.Position).sqrMagnitude;
                if (distance <= bestDistance &&
                    context.Impact.HasLightningLineOfEffect(actor.Position, center, candidate, false, actor))
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Counts the target as fled when it is farther than range + 102 m from the hammer; with a
        /// 30 m range that is 132 m.
        /// </summary>
        private bool HasFledTheFight(MjolnirAbilityContext context, MjolnirWorldActor actor, Character locked)
        {
            float limit = context.Config.LargeEnemyComboTargetRange.Value + 84f + 18f;
            return (locked.GetCenterPoint() - actor.Position).sqrMagnitude > limit * limit;
        }

        /// <summary>
        /// Casts a 60 m lightning ray down from 10 m above the centre and keeps the nearest hit
        /// that passes IsSafeGround. Hits are read up to count, not the array length. If none
        /// passes, it logs and returns false with ground left at zero.
        /// </summary>
        private bool TryFindGroundImpact(MjolnirAbilityContext context, Character locked, out Vector3 ground)
        {
            ground = Vector3.zero;
            Vector3 center = locked.GetCenterPoint();
            RaycastHit[] hits = context.Impact.QueryLightningRay(center + Vector3.up * 10f, Vector3.down, 60f, out int count);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                Collider collider = hit.collider;
                if (collider == null || hit.distance >= nearest || !IsSafeGround(collider, hit.normal, hit.point))
                {
                    continue;
                }

                nearest = hit.distance;
                ground = hit.point;
            }

            if (nearest == float.MaxValue)
            {
                context.Logger.LogDebug(
                    "Mjolnir large-target finisher ground probe found no safe surface under " + locked.name + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only surfaces with normal.y of at least 0.45 (slopes up to about 63°) that are
        /// solid and not part of the hammer, a character, a ship, a built piece, anything breakable
        /// or anything with a rigidbody. Colliders whose lowercased name contains water, ocean or
        /// liquid are refused.
        /// </summary>
        private static bool IsSafeGround(Collider collider, Vector3 normal, Vector3 point)
        {
            if (
                normal.y < 0.45f ||
                collider.isTrigger ||
                collider.GetComponentInParent<MjolnirWorldActor>() != null ||
                collider.GetComponentInParent<Character>() != null ||
                collider.GetComponentInParent<Ship>() != null ||
                collider.GetComponentInParent<Piece>() != null ||
                collider.GetComponentInParent<WearNTear>() != null ||
                collider.GetComponentInParent<Destructible>() != null ||
                collider.GetComponentInParent<Rigidbody>() != null ||
                point.y <= 30.05f
            )
            {
                return false;
            }

            string name = collider.name.ToLowerInvariant();
            return !name.Contains("water") && !name.Contains("ocean") && !name.Contains("liquid");
        }

        /// <summary>
        /// Null check plus Unity's destroyed check before reading IsHolding.
        /// </summary>
        private bool IsSuspensionHolding()
        {
            return suspension != null && suspension && suspension.IsHolding;
        }

        /// <summary>
        /// Aborts are never completions, so Stop does not recall the hammer.
        /// </summary>
        private void Abort(MjolnirAbilityContext context, string reason)
        {
            context.Logger.LogDebug("Mjolnir large-target combo aborted: " + reason + ".");
            Stop(context, false, false);
        }

        /// <summary>
        /// Copies the owner, actor and suspension, then clears the run state so IsActive is false
        /// before any cleanup call; if the ability was not active it returns there. Otherwise it
        /// releases the suspension, removes the trail, hands back crosshair control and, for a
        /// completed run or a requested recall, starts a recall when the actor still belongs to the
        /// player. The pity ledger is left untouched.
        /// </summary>
        private void Stop(MjolnirAbilityContext context, bool completed, bool requestRecall = false)
        {
            bool wasActive = IsActive;
            Player player = owner;
            // Falls back to the context's actor when none was bound.
            MjolnirWorldActor actor = controlledActor ?? context.Actor;
            MjolnirAerialSuspension heldSuspension = suspension;
            owner = null;
            target = null;
            controlledActor = null;
            suspension = null;
            state = LargeEnemyComboState.NormalCombat;
            beatCount = 0;
            beatIndex = 0;
            consecutiveMisses = 0;
            legProgress = 0f;
            hitStopUntil = 0f;
            airHitIndex = 0;
            airHitCount = 0;
            airApproaching = false;
            repositionInitialized = false;
            finisherTriggered = false;
            finisherImpactApplied = false;
            recoveryUntil = 0f;
            if (!wasActive)
            {
                return;
            }

            try
            {
                heldSuspension?.Release();
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target finisher suspension cleanup failed: {exception}");
            }

            try
            {
                if (actor != null && actor)
                {
                    ReleaseTrail(actor);
                    if (actor.IsCrosshairControlled)
                    {
                        actor.StopCrosshairControl(false);
                    }

                    if ((completed || requestRecall) && player != null && player && actor.Owner == player)
                    {
                        actor.BeginRecall(actor.DistanceToOwner >= context.Config.LightningSummonDistance.Value, 0L);
                    }
                }
                else
                {
                    trailAttached = false;
                }
            }
            catch (Exception exception)
            {
                // After a failure the trail flag is cleared, so a later run can attach the trail
                // again.
                trailAttached = false;
                context.Logger.LogWarning($"Mjolnir large-target combo could not release the hammer: {exception}");
            }
        }

        /// <summary>
        /// Attaches the summon lightning trail once. If attaching throws, the flag stays false and
        /// the run goes on without it.
        /// </summary>
        private void AttachTrail(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            if (trailAttached)
            {
                return;
            }

            try
            {
                MjolnirEffects.AddSummonLightningTrail(actor.gameObject, context.Config);
                trailAttached = true;
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target combo trail failed: {exception}");
            }
        }

        private void ReleaseTrail(MjolnirWorldActor actor)
        {
            if (!trailAttached)
            {
                return;
            }

            trailAttached = false;
            MjolnirEffects.RemoveSummonLightningTrail(actor.gameObject);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        /// <summary>
        /// External cancels end the run without completion or recall.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context, false, false);
        }

        /// <summary>
        /// Clears the pity ledger and stops. If that throws, it releases the suspension with errors
        /// swallowed and clears the references, state and ledger directly, so the ability ends up
        /// inactive.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                ResetPity(context, "CombatReset");
                Stop(context, false, false);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir large-target combo force cleanup failed: {exception}");
                try
                {
                    suspension?.Release();
                }
                catch
                {
                }

                owner = null;
                target = null;
                controlledActor = null;
                suspension = null;
                trailAttached = false;
                state = LargeEnemyComboState.NormalCombat;
                pityTarget = null;
                pityFailedRolls = 0;
                pityTargetHits = 0;
                pityRolledAtHit = 0;
                finisherTriggered = false;
            }
        }
    }
}
