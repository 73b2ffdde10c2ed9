/*
 * Runs a hammer barrage that locks onto the nearest hostile in range and flies the hammer through
 * a series of strikes, each from a different angle around the target. The barrage ends when the
 * strike count is reached, the time cap runs out, or no target remains. Start checks everything
 * and takes its costs. Tick then runs a phase machine: an approach leg to an attack origin, a
 * strike through the target's contact sphere, an impact pause, and sometimes a detour chain
 * through nearby secondaries. After an impact pause the barrage may open an execution, a chosen
 * run of finisher beats that can lift the target, insert one volley detour and end in a wind-up, a
 * smash and a ground crash. Legs are built relative to a moving target center, and every path that
 * gives up control goes through Stop, which resets the shared fields and releases the trail, any
 * suspension and the hammer.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class MultiAngleBarrageAbility : IMjolnirAbility
    {
        /// <summary>
        /// Key used for cooldowns, conflict rules and tier checks; Id returns it.
        /// </summary>
        internal const string AbilityId = "mjolnir.multianglebarrage";
        /// <summary>
        /// Distance within which the hammer counts as arrived at the ground-cleared end of an
        /// approach or finisher leg.
        /// </summary>
        private const float RepositionTolerance = 0.5f;
        /// <summary>
        /// Radius of the contact sphere around a center that a swept strike segment must cross to
        /// count as a hit; also the bolt width on a final strike.
        /// </summary>
        private const float HitRadius = 1.35f;
        /// <summary>
        /// Hard cap measured from startedAt; Tick stops the barrage once it elapses, whatever phase
        /// it is in.
        /// </summary>
        private const float MaximumDurationSeconds = 40f;
        /// <summary>
        /// Floor for LegTimeout, so even a very short leg gets at least 2.5 seconds before it is
        /// abandoned.
        /// </summary>
        private const float MinimumPhaseTimeoutSeconds = 2.5f;
        /// <summary>
        /// Height kept above probed ground by ClearGround; also passed as the impact offset to
        /// damage calls and used as the audio intensity of ordinary strikes.
        /// </summary>
        private const float GroundClearance = 0.7f;
        /// <summary>
        /// Lookahead passed to AdvanceAlongApproach on approach and finisher legs; detour passes
        /// use the shorter value below.
        /// </summary>
        private const float ApproachLookahead = 6f;
        private const float DetourLookahead = 3.5f;
        /// <summary>
        /// Length of the near-freeze after a hit, during which the hammer is held on its own
        /// position; also added to the crash deadline after a measured fall.
        /// </summary>
        private const float HitStopSeconds = 0.05f;
        /// <summary>
        /// Window after the hit stop in which the hammer carries on past the contact point by
        /// OvershootDistance before the next leg is chosen.
        /// </summary>
        private const float OvershootSeconds = 0.14f;
        private const float OvershootDistance = 2.2f;
        /// <summary>
        /// Control speed used during the hit stop and speed scale used during overshoot; the same
        /// value also sets the tether bolt width and the extra speed of the final strike.
        /// </summary>
        private const float HitStopSpeed = 0.35f;
        /// <summary>
        /// Minimum spacing between tether attempts; half of the attempts draw nothing.
        /// </summary>
        private const float TetherIntervalSeconds = 0.4f;
        /// <summary>
        /// How many recent secondary instance ids are kept; SecondaryScore is told whether a
        /// candidate is among them.
        /// </summary>
        private const int RecentSecondaryMemory = 6;
        /// <summary>
        /// Share of arc damage kept after each bounce, so a 20-damage first arc is followed by 12
        /// and then 7.2.
        /// </summary>
        private const float ArcRetainedPerJump = 0.6f;
        // The carry-through that reads as a swing instead of a hover: the point the
        // haft is steered towards lies behind the head, so it passes through the
        // sphere before it is flown onwards.
        private const float StrikeFollowThrough = 2.5f;

        // The rare ninth-slot finisher: beat shapes from AerialFinisherMath.
        private const float FinisherTimeoutSeconds = 9f;
        /// <summary>
        /// Time the hammer hovers above the target before the Smash strike.
        /// </summary>
        private const float FinisherWindUpSeconds = 0.45f;
        /// <summary>
        /// Spacing of the crackle arcs drawn during the wind-up.
        /// </summary>
        private const float WindUpArcInterval = 0.09f;
        /// <summary>
        /// Longest the crash phase waits for the smashed target to land before resolving the crash
        /// anyway.
        /// </summary>
        private const float CrashTimeoutSeconds = 3f;
        /// <summary>
        /// Chance per eligible beat of inserting the single volley detour.
        /// </summary>
        private const float VolleyChance = 0.3f;
        /// <summary>
        /// Least hang time a lifted target must have left for a volley to be allowed; the same 1.1
        /// is also used as a speed scale and a bolt offset elsewhere.
        /// </summary>
        private const float VolleyReserveSeconds = 1.1f;
        private const float VolleyRadius = 12f;
        /// <summary>
        /// Caps on intercept aiming: the target's motion is led by at most 0.6 seconds, and the
        /// resulting offset by at most 6 units.
        /// </summary>
        private const float MaximumInterceptLeadSeconds = 0.6f;
        private const float MaximumInterceptLead = 6f;
        /// <summary>
        /// Share of barrage damage and stagger dealt to everything else within the crash radius.
        /// </summary>
        private const float CrashDamageFraction = 0.6f;

        /// <summary>
        /// Player who started the run; Stop clears it and uses the old value to decide whether to
        /// recall the hammer.
        /// </summary>
        private Player owner;
        private Character target;
        /// <summary>
        /// Size profile of the current target, meaningful only while hasCurrentTargetProfile is
        /// true; compared against new targets when retargeting.
        /// </summary>
        private LargeEnemyProfile currentTargetProfile;
        private bool hasCurrentTargetProfile;
        /// <summary>
        /// Selects which Tick handler runs; Idle after Stop.
        /// </summary>
        private MultiAngleBarragePhase phase;
        /// <summary>
        /// Horizontal frame built from the target's facing by BuildBasis; strike directions and
        /// finisher beat directions are expressed in it.
        /// </summary>
        private Vector3 basisForward;
        private Vector3 basisRight;
        /// <summary>
        /// Hammer position at the end of the previous tick; the start of the swept segment used by
        /// the hit tests.
        /// </summary>
        private Vector3 lastHammerPosition;
        /// <summary>
        /// Most recent target center; Tick refreshes it every frame and legs are anchored to it.
        /// </summary>
        private Vector3 lastTargetCenter;
        /// <summary>
        /// Angle index used by the first strike; later strikes step on from it by strikesCompleted.
        /// </summary>
        private int firstAngleIndex;
        private int strikesCompleted;
        /// <summary>
        /// Absolute times: when the run began, when the current phase began, and the earliest
        /// moment the impact pause may hand over.
        /// </summary>
        private float startedAt;
        private float phaseStartedAt;
        private float nextActionAt;
        /// <summary>
        /// Distance from the target center to the attack origin; resampled after each hit and on
        /// each retarget.
        /// </summary>
        private float currentAttackRadius;
        private bool running;

        /// <summary>
        /// Current leg in target-relative coordinates, with progress from 0 to 1 along it and its
        /// approximate length for timeouts.
        /// </summary>
        private BarrageApproach approach;
        private BarrageApproachStyle currentStyle;
        private BarrageApproachStyle previousStyle;
        private float approachProgress;
        private float approachLength;
        /// <summary>
        /// Side that curved legs bend toward; flipped at random before each approach and on
        /// execution carry-over.
        /// </summary>
        private float lateralSign = 1f;
        /// <summary>
        /// Direction the hammer was last carried through a hit; seeds the overshoot point, the
        /// detour heading and secondary passes.
        /// </summary>
        private Vector3 lastTravelDirection = Vector3.forward;
        /// <summary>
        /// Secondaries chosen for the current detour, flown in order by detourIndex.
        /// </summary>
        private readonly List<Character> detourTargets = new List<Character>();
        /// <summary>
        /// Instance ids of recent secondaries, oldest first, trimmed to RecentSecondaryMemory after
        /// each detour build.
        /// </summary>
        private readonly List<int> recentSecondaries = new List<int>();
        /// <summary>
        /// Characters already hit by the arcs of the current impact, so one chain never strikes the
        /// same victim twice.
        /// </summary>
        private readonly List<Character> arcVictims = new List<Character>();
        private int detourIndex;
        private Vector3 lastSecondaryCenter;
        /// <summary>
        /// When true, the next ordinary strike uses the return-speed multiplier instead of the
        /// default 1.15.
        /// </summary>
        private bool returningFromDetour;
        /// <summary>
        /// End of the hit stop and end of the overshoot, plus the point the overshoot steers to.
        /// </summary>
        private float hitStopUntil;
        private float overshootUntil;
        private Vector3 overshootPoint;
        /// <summary>
        /// Earliest time the next tether bolt may be attempted.
        /// </summary>
        private float nextTetherAt;
        /// <summary>
        /// Tracks whether the summon trail is on the hammer, so it is added once and removed once.
        /// </summary>
        private bool trailAttached;

        /// <summary>
        /// Number of valid entries in finisherBeats and the index of the beat being flown.
        /// </summary>
        private int finisherBeatCount;
        private int finisherBeatIndex;
        private bool finisherRunning;
        /// <summary>
        /// Set once an execution has been considered for the current target; only
        /// ResetFinisherLedger clears it, so each target gets at most one accepted offer.
        /// </summary>
        private bool finisherOffered;
        /// <summary>
        /// True when the target cannot be lifted, or the lift failed; the execution then runs
        /// without a suspension.
        /// </summary>
        private bool finisherGrounded;
        private bool finisherVolleyUsed;
        /// <summary>
        /// Lift holding the target in the air during an execution; ReleaseSuspension drops it.
        /// </summary>
        private MjolnirAerialSuspension suspension;
        /// <summary>
        /// Fixed buffer filled by BuildChoreography; only the first finisherBeatCount entries
        /// belong to the current execution.
        /// </summary>
        private readonly AerialFinisherBeat[] finisherBeats = new AerialFinisherBeat[AerialFinisherMath.MaximumBeats];
        /// <summary>
        /// Offset added to the target center to meet a moving target, and the unit direction the
        /// current beat strikes from.
        /// </summary>
        private Vector3 finisherLead;
        private Vector3 finisherDirection;
        private Vector3 crashPoint;
        /// <summary>
        /// Absolute time after which an unfinished execution is abandoned.
        /// </summary>
        private float finisherDeadline;
        /// <summary>
        /// Wind-up timing and the height above the target center at which the hammer hovers.
        /// </summary>
        private float windUpUntil;
        private float windUpHeight;
        private float nextWindUpArcAt;
        /// <summary>
        /// Time by which the crash must resolve, and whether it has already been shortened after
        /// the target died.
        /// </summary>
        private float crashDeadline;
        private bool crashFallScheduled;
        /// <summary>
        /// Running average of health lost per measured hit on the current target and the number of
        /// hits in it; feeds the hits-to-kill estimate.
        /// </summary>
        private float observedDamage;
        private int observedSamples;

        public string Id { get { return AbilityId; } }
        public bool IsActive { get { return running; } }

        /// <summary>
        /// Cheap check with no side effects: it covers the toggle, the actor, the conflict rules
        /// and the cooldown, but not worthiness, tier, stamina or the target search, which only
        /// Start checks.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            return !running &&
                   context.Config.EnableMultiAngleBarrage.Value &&
                   context.Actor != null &&
                   context.Actor &&
                   AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer) &&
                   context.Cooldowns.IsReady(AbilityId);
        }

        /// <summary>
        /// Runs every check before any cost is taken, so a refused start pays no stamina and starts
        /// no cooldown. A missing player or actor gives InvalidState, a disabled or running barrage
        /// gives Rejected, worthiness and tier give NotUnlocked, busy and cooldown give Blocked,
        /// and stamina gives InsufficientStamina.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            if (player == null || !player || actor == null || !actor)
            {
                return AbilityStartResult.InvalidState;
            }

            if (!context.Config.EnableMultiAngleBarrage.Value || running)
            {
                return AbilityStartResult.Rejected;
            }

            if (!context.Worthiness.CanUse(player, actor.Token, false, true))
            {
                return AbilityStartResult.NotUnlocked;
            }

            if (!AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer))
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.Blocked;
            }

            if (!context.IsTierUnlocked(AbilityId))
            {
                context.ShowTierRefusal(player, AbilityId);
                return AbilityStartResult.NotUnlocked;
            }

            if (!context.Cooldowns.IsReady(AbilityId))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");
                return AbilityStartResult.Blocked;
            }

            if (!context.Stamina.CanPay(player, context.Config.MultiAngleBarrageStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            Character target = FindNearestTarget(context, player, actor);
            if (target == null)
            {
                context.Messages.Show(player, "$msg_mjolnir_no_barrage_target");
                return AbilityStartResult.Rejected;
            }

            // A large target is first offered to the host's large-enemy combo; if that starts, the
            // barrage never runs and pays nothing here. If the combo does not start, the barrage
            // goes on against the same target.
            LargeEnemyProfile largeProfile;
            if (LargeEnemyTargeting.TryClassify(target, context.Config, out largeProfile) &&
                largeProfile.IsLarge)
            {
                var largeResult = context.Host.TryStartLargeEnemyCombo(
                    context, target, existingComboRunning: false);
                if (largeResult == AbilityStartResult.Started)
                {
                    return AbilityStartResult.Started;
                }
            }

            // Classification runs for every target, large or not, so later retargeting can compare
            // sizes.
            hasCurrentTargetProfile = LargeEnemyTargeting.TryClassify(
                target, context.Config, out currentTargetProfile);
            // The basis and radius must exist before TryBeginAtClearAngle, which computes the
            // candidate origins from them.
            BuildBasis(player, target);
            lastTargetCenter = target.GetCenterPoint();
            currentAttackRadius = SampleAttackRadius(context);

            float transitionSpeed = context.Config.MultiAngleBarrageTransitionSpeed.Value;
            int angleIndex;
            // Each angle is tried in turn and the first origin the actor accepts is kept; if none
            // is accepted the target counts as unreachable.
            if (!TryBeginAtClearAngle(context, actor, transitionSpeed, out angleIndex))
            {
                context.Messages.Show(player, "$msg_mjolnir_target_unreachable");
                return AbilityStartResult.Rejected;
            }

            // Costs are taken only after the actor has granted control of the hammer.
            context.Stamina.Pay(player, context.Config.MultiAngleBarrageStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.MultiAngleBarrageCooldown.Value);

            owner = player;
            this.target = target;
            firstAngleIndex = angleIndex;
            strikesCompleted = 0;
            startedAt = Time.time;
            nextActionAt = 0f;
            nextTetherAt = 0f;
            detourTargets.Clear();
            recentSecondaries.Clear();
            detourIndex = 0;
            returningFromDetour = false;
            // Seeds the style history that SelectStyle sees for the first leg.
            previousStyle = BarrageApproachStyle.AggressiveReturn;
            // Random starting bend side; BeginApproach then flips it with a 75% chance before the
            // first leg.
            lateralSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            lastHammerPosition = actor.Position;
            // Clears any execution, offer and damage average left from an earlier run.
            ResetFinisherLedger();
            running = true;
            AttachTrail(context, actor);
            BeginApproach(
                context,
                actor,
                BarrageFlightMath.SelectStyle(
                    strikesCompleted,
                    MultiAngleBarrageMath.StrikeCount,
                    afterDetour: false,
                    previousStyle,
                    UnityEngine.Random.value));

            context.Logger.LogDebug("Mjolnir barrage locked " + target.name + ".");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Starts the barrage on the crosshair-control press while the modifier is held and nothing
        /// is running; the result of Start is discarded.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player,
            bool modifierHeld)
        {
            if (!modifierHeld ||
                !context.Input.IsDown(context.Input.CrosshairControl) ||
                running)
            {
                return;
            }

            Start(context);
        }

        /// <summary>
        /// Per-frame driver whose order matters. Ownership and control checks come first, then the
        /// duration cap and cancel key, then the crash phase, which runs before the target checks
        /// because it must still resolve after the smashed target dies. Only once the target is
        /// alive, hostile and within reach is its center resampled and the phase handler called.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            if (!running)
            {
                return;
            }

            Player player = owner;
            Character target = this.target;
            MjolnirWorldActor actor = context.Actor;
            // Losing the owner, gameplay input, crosshair control or worthiness ends the run and
            // recalls the hammer.
            if (player == null || !player || player.IsDead() || player.IsTeleporting() ||
                !context.AcceptsGameplayInput ||
                actor == null || !actor || !actor.IsCrosshairControlled ||
                !context.Worthiness.CanUse(player, actor.Token, false, false))
            {
                Stop(context);
                return;
            }

            // The 40-second cap and the cancel key both end the run the same way.
            if (Time.time - startedAt >= MaximumDurationSeconds ||
                context.Input.IsDown(context.Input.CancelAbility))
            {
                Stop(context);
                return;
            }

            if (finisherRunning && phase == MultiAngleBarragePhase.FinisherCrash)
            {
                // TickFinisherCrash may call Stop through EndFinisher, so the position is recorded
                // only if the run survives.
                TickFinisherCrash(context, player, actor, target);
                if (running)
                {
                    lastHammerPosition = actor.Position;
                }
                return;
            }

            // The target counts as lost when it is gone, dead, no longer hostile, or farther than
            // HasFledTheFight allows. A running execution is moved on first; otherwise it is
            // cleared without resuming, and the barrage retargets with its remaining strikes or
            // stops.
            if (target == null || !target || target.IsDead() ||
                !MjolnirAbilityCommon.IsHostile(player, target) ||
                HasFledTheFight(context, actor, target))
            {
                // A running execution is carried to the next target when possible
                // and only abandoned when it cannot be.
                if (finisherRunning &&
                    TryCarryExecutionToNextTarget(context, player, actor))
                {
                    lastHammerPosition = actor.Position;
                    return;
                }

                if (finisherRunning)
                {
                    AbortFinisher(context, actor, "the target was lost", resume: false);
                }

                if (TryContinueAgainstNextTarget(context, player, actor))
                {
                    return;
                }

                Stop(context);
                return;
            }

            // The deadline is checked before the phase step. AbortFinisher resumes through
            // EndFinisher, which may itself stop the run, so running is checked again.
            if (finisherRunning && Time.time >= finisherDeadline)
            {
                AbortFinisher(context, actor, "it ran past its deadline");
                if (!running)
                {
                    return;
                }
            }

            // The previous center is kept so the strike hit test can measure the hammer's sweep
            // relative to a target that moves between frames.
            Vector3 previousTargetCenter = lastTargetCenter;
            lastTargetCenter = target.GetCenterPoint();

            switch (phase)
            {
                case MultiAngleBarragePhase.Approach:
                    TickApproach(context, actor);
                    break;
                case MultiAngleBarragePhase.Striking:
                    TickStrike(context, player, actor, target, previousTargetCenter);
                    break;
                case MultiAngleBarragePhase.ImpactPause:
                    TickImpactPause(context, player, actor);
                    break;
                case MultiAngleBarragePhase.Detour:
                    TickDetour(context, player, actor, target);
                    break;
                case MultiAngleBarragePhase.FinisherApproach:
                    TickFinisherApproach(context, player, actor, target);
                    break;
                case MultiAngleBarragePhase.FinisherStrike:
                    TickFinisherStrike(context, player, actor, target, previousTargetCenter);
                    break;
                case MultiAngleBarragePhase.FinisherWindUp:
                    TickFinisherWindUp(context, actor, target);
                    break;
            }

            // The position is recorded only while running, since a handler may have called Stop.
            if (running)
            {
                lastHammerPosition = actor.Position;
            }
        }

        /// <summary>
        /// Builds a leg from the hammer to the attack origin of the current angle, with both ends
        /// relative to the target center so the curve moves with the target. For example, hammer at
        /// (10,2,0) and center (4,1,0) give a start of (6,1,0). The chosen style also becomes the
        /// history for the next SelectStyle call.
        /// </summary>
        private void BeginApproach(MjolnirAbilityContext context,
            MjolnirWorldActor actor, BarrageApproachStyle style)
        {
            Vector3 origin = AttackOrigin(
                context,
                lastTargetCenter,
                CurrentDirection(),
                actor.Position);
            // Flips the bend side three times in four, so consecutive legs usually curve to
            // opposite sides.
            lateralSign = UnityEngine.Random.value < 0.75f ? -lateralSign : lateralSign;
            FlightVector start = ToCurve(actor.Position, lastTargetCenter);
            FlightVector end = ToCurve(origin, lastTargetCenter);
            approach = BarrageFlightMath.BuildApproach(
                style,
                ref start,
                ref end,
                lateralSign,
                UnityEngine.Random.value);
            // Floored at 1 so LegTimeout and progress never work from a zero length.
            approachLength = Mathf.Max(1f, approach.ApproximateLength());
            approachProgress = 0f;
            currentStyle = style;
            previousStyle = style;
            phase = MultiAngleBarragePhase.Approach;
            phaseStartedAt = Time.time;
            ApplySpeed(context, actor, ApproachSpeedScale(style));
        }

        /// <summary>
        /// Each tick re-expresses the hammer in the frame of the latest center, advances progress
        /// and steers toward a carrot point ahead on the curve. A carrot that is not finite or lies
        /// too far from the target, or a control target the actor refuses, stops the run.
        /// </summary>
        private void TickApproach(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            FlightVector carrot = default(FlightVector);
            FlightVector position = ToCurve(actor.Position, lastTargetCenter);
            approachProgress = BarrageFlightMath.AdvanceAlongApproach(
                ref approach,
                ref position,
                approachProgress,
                ApproachLookahead,
                out carrot);
            Vector3 worldCarrot = ToWorld(carrot, lastTargetCenter);
            if (!IsUsableCarrot(context, worldCarrot, lastTargetCenter) ||
                !actor.UpdateAbilityControlTarget(ClearGround(context, worldCarrot)))
            {
                Stop(context);
                return;
            }

            // Tether arcs are drawn on ordinary approach legs only when the style is an aggressive
            // return.
            if (currentStyle == BarrageApproachStyle.AggressiveReturn)
            {
                TryTether(context, actor, null);
            }

            // Arrival needs both conditions: full progress on the curve and a position within 0.5
            // of the ground-cleared end point.
            Vector3 destination = ClearGround(context, ToWorld(approach.End, lastTargetCenter));
            bool arrived = approachProgress >= 1f &&
                           Vector3.Distance(actor.Position, destination) <= RepositionTolerance;
            if (arrived)
            {
                BeginStrike(context, actor);
            }
            else if (Time.time - phaseStartedAt >= LegTimeout(context, approachLength))
            {
                Stop(context);
            }
        }

        /// <summary>
        /// Aims at a point 2.5 units beyond the center on the far side from the origin, so the
        /// straight path runs through the contact sphere. With direction (1,0,0) and center (0,1,0)
        /// the endpoint is (−2.5,1,0).
        /// </summary>
        private void BeginStrike(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            Vector3 direction = CurrentDirection();
            Vector3 endpoint = lastTargetCenter - direction * StrikeFollowThrough;
            if (!actor.UpdateAbilityControlTarget(
                endpoint))
            {
                Stop(context);
                return;
            }

            phase = MultiAngleBarragePhase.Striking;
            phaseStartedAt = Time.time;
            lastHammerPosition = actor.Position;
            // Strike speed depends on whether this is the final strike or a return from a detour.
            ApplySpeed(context, actor, StrikeSpeedScale(context));
        }

        /// <summary>
        /// Re-aims each tick because the target may have moved, then tests the hammer's sweep for
        /// contact.
        /// </summary>
        private void TickStrike(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked,
            Vector3 previousTargetCenter)
        {
            Vector3 direction = CurrentDirection();
            Vector3 endpoint = lastTargetCenter - direction * StrikeFollowThrough;
            if (!actor.UpdateAbilityControlTarget(
                endpoint))
            {
                Stop(context);
                return;
            }

            Vector3 hammerPosition = actor.Position;
            // Each end of the segment is taken relative to the center at its own time, so the test
            // works on relative motion and finds the hit whether the hammer or the target did the
            // moving. Offsets (2,0,0) then (−2,0,0) cross the 1.35 sphere at the origin.
            Vector3 u = lastHammerPosition - previousTargetCenter;
            Vector3 w = hammerPosition - lastTargetCenter;
            bool hit = MultiAngleBarrageMath.SegmentIntersectsSphere(
                u.x, u.y, u.z,
                w.x, w.y, w.z,
                0f, 0f, 0f,
                HitRadius);
            if (hit)
            {
                // The impact direction is the travel direction, from the origin toward the center.
                MeasuredImpact(context, player, actor, locked, -direction);
                strikesCompleted++;
                // The last counted strike ends the run at once and recalls the hammer, with no
                // pause.
                if (strikesCompleted >= MultiAngleBarrageMath.StrikeCount)
                {
                    Stop(context);
                    return;
                }

                // Resampled before the pause so the next origin uses a fresh radius.
                currentAttackRadius = SampleAttackRadius(context);
                BeginImpactPause(context, actor, hammerPosition, direction);
            }
            else if (Time.time - phaseStartedAt >=
                     LegTimeout(context, currentAttackRadius * 2f))
            {
                Stop(context);
            }
        }

        /// <summary>
        /// Holds the hammer at the contact point at speed 0.35 with very high acceleration for the
        /// hit stop, then schedules an overshoot toward a point 2.2 units on along the travel
        /// direction. For a hit at time t, the hit stop ends at t+0.05, the overshoot at t+0.19,
        /// and the next action at t+0.19 plus the configured interval.
        /// </summary>
        private void BeginImpactPause(MjolnirAbilityContext context,
            MjolnirWorldActor actor, Vector3 contactPoint,
            Vector3 strikeDirection)
        {
            actor.UpdateAbilityControlTarget(
                contactPoint);
            actor.SetAbilityControlProfile(HitStopSpeed, 4000f, 4000f);
            // Stored for later detours, which use it as their starting heading.
            lastTravelDirection = -strikeDirection;
            overshootPoint = contactPoint + lastTravelDirection * OvershootDistance;
            hitStopUntil = Time.time + HitStopSeconds;
            overshootUntil = hitStopUntil + OvershootSeconds;
            nextActionAt = overshootUntil + context.Config.MultiAngleBarrageImpactInterval.Value;
            phase = MultiAngleBarragePhase.ImpactPause;
            phaseStartedAt = Time.time;
        }

        /// <summary>
        /// Waits through three windows in order (hit stop, overshoot, interval) and then picks the
        /// next leg. During an execution it always moves on to the next beat; otherwise it tries an
        /// execution, then a detour roll, then a normal approach.
        /// </summary>
        private void TickImpactPause(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor)
        {
            if (Time.time < hitStopUntil)
            {
                // Pinning the control target to the current position holds the hammer where it
                // made contact.
                actor.UpdateAbilityControlTarget(actor.Position);
                return;
            }

            if (Time.time < overshootUntil)
            {
                ApplySpeed(context, actor, HitStopSpeed);
                actor.UpdateAbilityControlTarget(
                    ClearGround(context, overshootPoint)
                );
                return;
            }

            if (Time.time < nextActionAt)
            {
                return;
            }

            if (finisherRunning)
            {
                AdvanceFinisherBeat(context, player, actor);
                return;
            }

            // An execution may start only from this point, so it always begins right after a
            // completed impact.
            if (TryBeginFinisher(context, actor))
            {
                return;
            }

            bool shouldDetour = BarrageFlightMath.ShouldDetour(
                strikesCompleted,
                MultiAngleBarrageMath.StrikeCount,
                context.Config.MultiAngleBarrageDetourChance.Value,
                UnityEngine.Random.value);
            // A detour that finds no secondary falls through to a normal approach.
            if (shouldDetour && TryBeginDetour(context, player, actor))
            {
                return;
            }

            // A plain approach means the next strike is not a return-speed strike.
            returningFromDetour = false;
            BeginApproach(
                context,
                actor,
                BarrageFlightMath.SelectStyle(
                    strikesCompleted,
                    MultiAngleBarrageMath.StrikeCount,
                    afterDetour: false,
                    previousStyle,
                    UnityEngine.Random.value));
        }

        /// <summary>
        /// Builds a chain of up to maximum secondaries: each is picked from the previous one's
        /// center, with the previous hop as its heading. The volley passes overrides for a single
        /// target and a smaller radius, and the maximum is floored at 1.
        /// </summary>
        private bool TryBeginDetour(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, int? maximumOverride = null,
            float? radiusOverride = null)
        {
            detourTargets.Clear();
            detourIndex = 0;
            const int minimum = 1;
            int maximum = Mathf.Max(minimum,
                maximumOverride ?? context.Config.MultiAngleBarrageMaximumSecondaries.Value);
            float radius = radiusOverride ?? context.Config.MultiAngleBarrageDetourRadius.Value;
            Vector3 anchor = lastTargetCenter;
            // Uses only the horizontal part of the last travel direction; a vertical or zero
            // direction leaves no heading at all.
            Vector3 priorSegment = Vector3.ProjectOnPlane(lastTravelDirection, Vector3.up);
            if (priorSegment.sqrMagnitude <= 0.0001f)
            {
                priorSegment = Vector3.zero;
            }

            for (int count = 0; count < maximum; count++)
            {
                Character secondary = FindSecondary(
                    context,
                    player,
                    actor,
                    anchor,
                    priorSegment,
                    radius);
                if (secondary == null)
                {
                    break;
                }

                detourTargets.Add(secondary);
                // Every chosen secondary is remembered, even if its pass later misses.
                recentSecondaries.Add(secondary.GetInstanceID());
                priorSegment = secondary.GetCenterPoint() - anchor;
                anchor = secondary.GetCenterPoint();
            }

            // Drops the oldest entries, so eight ids are trimmed to the latest six.
            while (recentSecondaries.Count > RecentSecondaryMemory)
            {
                recentSecondaries.RemoveAt(0);
            }

            // Returns false without changing phase, so the caller picks another leg.
            if (detourTargets.Count == 0)
            {
                return false;
            }

            BeginSecondaryPass(context, actor);
            return true;
        }

        /// <summary>
        /// Builds a pass that ends on the secondary's own center (zero in its frame), entered along
        /// the last travel heading. Speed is the transition speed scaled by 1.1.
        /// </summary>
        private void BeginSecondaryPass(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            Character secondary = detourTargets[detourIndex];
            lastSecondaryCenter = secondary.GetCenterPoint();
            FlightVector start = ToCurve(actor.Position, lastSecondaryCenter);
            FlightVector end = FlightVector.Zero;
            FlightVector heading = ToCore(lastTravelDirection);
            approach = BarrageFlightMath.BuildSecondaryPass(
                ref start,
                ref end,
                ref heading,
                lateralSign,
                UnityEngine.Random.value);
            approachLength = Mathf.Max(1f, approach.ApproximateLength());
            approachProgress = 0f;
            phase = MultiAngleBarragePhase.Detour;
            phaseStartedAt = Time.time;
            // The strike that follows the detour uses return speed.
            returningFromDetour = true;

            ApplySpeed(
                context,
                actor,
                VolleyReserveSeconds);
        }

        /// <summary>
        /// Steers like an approach but anchors on the secondary's moving center with the shorter
        /// lookahead, and tests contact in the secondary's frame. A dead or non-hostile secondary
        /// is skipped, and a pass that finishes or times out without contact moves on to the next
        /// one.
        /// </summary>
        private void TickDetour(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked)
        {
            if (detourIndex >= detourTargets.Count)
            {
                FinishDetour(context, actor);
                return;
            }

            Character secondary = detourTargets[detourIndex];
            if (secondary == null || !secondary || secondary.IsDead() ||
                !MjolnirAbilityCommon.IsHostile(player, secondary))
            {
                AdvanceDetour(context, actor);
                return;
            }

            Vector3 previousSecondaryCenter = lastSecondaryCenter;
            lastSecondaryCenter = secondary.GetCenterPoint();
            FlightVector carrot = default(FlightVector);
            FlightVector position = ToCurve(actor.Position, lastSecondaryCenter);
            approachProgress = BarrageFlightMath.AdvanceAlongApproach(
                ref approach,
                ref position,
                approachProgress,
                DetourLookahead,
                out carrot);
            Vector3 worldCarrot = ToWorld(carrot, lastSecondaryCenter);
            if (!IsUsableCarrot(context, worldCarrot, lastSecondaryCenter) ||
                !actor.UpdateAbilityControlTarget(
                    ClearGround(context, worldCarrot)))
            {
                Stop(context);
                return;
            }

            // The tether is drawn to the locked main target, not to the secondary.
            TryTether(context, actor, locked);
            Vector3 previousSegment = lastHammerPosition - previousSecondaryCenter;
            Vector3 currentSegment = actor.Position - lastSecondaryCenter;
            if (MultiAngleBarrageMath.SegmentIntersectsSphere(
                previousSegment.x, previousSegment.y, previousSegment.z,
                currentSegment.x, currentSegment.y, currentSegment.z,
                0f, 0f, 0f,
                HitRadius))
            {
                ResolveSecondaryImpact(context, player, actor, secondary);
                AdvanceDetour(context, actor);
            }
            else if (approachProgress >= 1f ||
                     Time.time - phaseStartedAt >= LegTimeout(context, approachLength))
            {
                AdvanceDetour(context, actor);
            }
        }

        /// <summary>
        /// Moves to the next secondary, or ends the detour after the last one.
        /// </summary>
        private void AdvanceDetour(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            detourIndex++;
            if (detourIndex >= detourTargets.Count)
            {
                FinishDetour(context, actor);
                return;
            }

            BeginSecondaryPass(context, actor);
        }

        private void FinishDetour(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            detourTargets.Clear();
            detourIndex = 0;
            // A detour is its own pass across the gap, so the return from it may
            // climb or fall like any other grand transition.
            returningFromDetour = true;
            // A detour that pre-empts the execution must hand its planned beat
            // back; otherwise the volley and the crash are silently forfeited.
            if (finisherRunning)
            {
                BeginFinisherBeat(context, actor);
                return;
            }

            // afterDetour tells SelectStyle that this leg returns from a detour.
            BeginApproach(
                context,
                actor,
                BarrageFlightMath.SelectStyle(
                    strikesCompleted,
                    MultiAngleBarrageMath.StrikeCount,
                    afterDetour: true,
                    previousStyle,
                    UnityEngine.Random.value));
        }

        /// <summary>
        /// Deals the main-target hit, draws its effects, then chains arcs. Damage and presentation
        /// are in separate try blocks, so a failing effect cannot undo the damage or skip the arcs.
        /// </summary>
        private void ResolveImpact(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked,
            Vector3 impactDirection, bool forceFinal = false)
        {
            // Final when eight strikes were already counted before this one, or when the Smash
            // beat forces it.
            bool final = forceFinal ||
                         strikesCompleted == 8;
            // A final hit deals 1.65× damage and 2.2× knockback and stagger; base damage 40
            // becomes 66.
            float damageScale = final ? 1.65f : 1f;
            float physicsScale = final ? OvershootDistance : 1f;
            Vector3 impact = locked.GetCenterPoint();
            try
            {
                context.Impact.DamageCharacterFromDirection(
                    player,
                    locked,
                    impact,
                    impactDirection,
                    context.Config.MultiAngleBarrageDamage.Value * damageScale,
                    GroundClearance,
                    context.Config.MultiAngleBarrageKnockback.Value * physicsScale,
                    true,
                    context.Config.MultiAngleBarrageStagger.Value * physicsScale,
                    false);
            }
            catch (Exception ex)
            {
                context.Logger.LogError("Mjolnir barrage damage failed: " + ex);
            }

            try
            {
                Quaternion rotation = Quaternion.LookRotation(impactDirection, Vector3.up);
                actor.Token.m_shared.m_hitEffect.Create(
                    impact,
                    rotation);
                // The bolt starts 1.4 units behind the hammer along the impact direction and ends
                // at the target center.
                MjolnirEffects.CreateLightningBolt(
                    actor.Position - impactDirection * 1.4f,
                    impact,
                    context.Config,
                    final ? HitRadius : 0.85f);
                MjolnirEffects.CreatePlannedLightningStrike(
                    impact,
                    final ? 6.5f : 3.8f,
                    context.Config,
                    final ? 1.45f : 0.95f);
                MjolnirEffects.CreateImpactShockwave(
                    impact,
                    final ? 5.5f : 3f,
                    context.Config,
                    final ? 1.3f : 0.75f);
                MjolnirEffects.TryCreateVanillaEffect(
                    "vfx_HitSparks",
                    impact,
                    rotation,
                    final ? 8f : 5f,
                    final ? 16f : 10f);
                MjolnirEffects.TryCreateVanillaEffect(
                    "fx_lightningweapon_hit",
                    impact,
                    rotation,
                    final ? 8f : 5f,
                    final ? 16f : 10f);
                // Pitch rises 0.035 per completed strike from 0.95 and is capped at 1.22: four
                // strikes give 1.09, eight would give 1.23 and are capped.
                MjolnirAudio.Play(
                    MjolnirSoundCue.BarrageImpact,
                    impact,
                    context.Config,
                    intensity: final ? 1f : GroundClearance,
                    pitchOverride: Mathf.Min(1.22f, 0.95f + strikesCompleted * 0.035f));
                MjolnirEffects.Shake(
                    impact,
                    final ? 26f : 20f,
                    final ? 0.72f : 0.32f,
                    context.Config);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir barrage presentation failed: " + ex);
            }

            ResolveImpactArcs(context, player, locked, impact, final);
        }

        /// <summary>
        /// Chains lightning from the impact to the nearest eligible hostile, then from that one to
        /// the next, up to the configured count; a final hit adds one bounce and 25% more radius.
        /// The chain stops early when no victim is found. Damage is the clamped fraction of barrage
        /// damage and shrinks per jump: 40×0.5 = 20, then 12, then 7.2.
        /// </summary>
        private void ResolveImpactArcs(MjolnirAbilityContext context, Player player,
            Character locked, Vector3 origin, bool final)
        {
            int bounces = context.Config.MultiAngleBarrageImpactArcTargets.Value;
            float radius = context.Config.MultiAngleBarrageImpactArcRadius.Value;
            float fraction = context.Config.MultiAngleBarrageImpactArcDamageFraction.Value;
            // Any non-positive setting turns the arcs off entirely.
            if (bounces <= 0 || radius <= 0f || fraction <= 0f)
            {
                return;
            }

            if (final)
            {
                bounces++;
                radius *= 1.25f;
            }

            Vector3 from = origin;
            float damage = context.Config.MultiAngleBarrageDamage.Value * Mathf.Clamp01(fraction);
            // Cleared per impact, so a later impact may arc into the same neighbours again.
            arcVictims.Clear();

            for (int bounce = 0; bounce < bounces; bounce++)
            {
                Character victim = FindArcVictim(context, player, locked, from, radius);
                if (victim == null)
                {
                    return;
                }

                arcVictims.Add(victim);
                Vector3 point = victim.GetCenterPoint();
                try
                {
                    context.Impact.DamageCharacter(
                        player,
                        victim,
                        point,
                        damage,
                        0f,
                        0f,
                        true,
                        0f,
                        true);
                }
                catch (Exception ex)
                {
                    context.Logger.LogError("Mjolnir barrage arc damage failed: " + ex);
                }

                try
                {
                    MjolnirEffects.CreateSilentLightningBolt(
                        from,
                        point,
                        context.Config,
                        final ? 0.5f : 0.38f);
                    MjolnirEffects.TryCreateVanillaEffect(
                        "vfx_HitSparks",
                        point,
                        Quaternion.LookRotation((point - from).normalized, Vector3.up),
                        3f,
                        6f);
                }
                catch (Exception ex)
                {
                    context.Logger.LogWarning("Mjolnir barrage arc presentation failed: " + ex);
                }

                // The next bounce searches from this victim and deals less.
                from = point;
                damage *= ArcRetainedPerJump;
            }
        }

        /// <summary>
        /// Returns the nearest hostile within radius that is not the locked target or an earlier
        /// victim of this chain and that has lightning line of effect. The comparison uses squared
        /// distances, and the raycast runs only for candidates closer than the current best.
        /// </summary>
        private Character FindArcVictim(MjolnirAbilityContext context, Player player,
            Character locked, Vector3 from, float radius)
        {
            float nearest = radius * radius;
            Character victim = null;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || !candidate || candidate == locked ||
                    !MjolnirAbilityCommon.IsHostile(player, candidate) ||
                    arcVictims.Contains(candidate))
                {
                    continue;
                }

                Vector3 point = candidate.GetCenterPoint();
                float distance = (point - from).sqrMagnitude;
                if (distance > nearest ||
                    !context.Impact.HasLightningLineOfEffect(
                        from, point, candidate, true))
                {
                    continue;
                }

                victim = candidate;
                nearest = distance;
            }

            return victim;
        }

        /// <summary>
        /// Damage, knockback and stagger are all scaled by the clamped secondary fraction. The
        /// direction comes from the hammer's motion this tick; when that is too short to normalize
        /// it falls back to hammer-to-target, then to world forward.
        /// </summary>
        private void ResolveSecondaryImpact(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character secondary)
        {
            float fraction = Mathf.Clamp01(
                context.Config.MultiAngleBarrageSecondaryDamageFraction.Value);
            Vector3 point = secondary.GetCenterPoint();
            Vector3 direction = actor.Position - lastHammerPosition;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = point - actor.Position;
            }
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = Vector3.forward;
            }
            direction = direction.normalized;

            try
            {
                context.Impact.DamageCharacterFromDirection(
                    player,
                    secondary,
                    point,
                    direction,
                    context.Config.MultiAngleBarrageDamage.Value * fraction,
                    GroundClearance,
                    context.Config.MultiAngleBarrageKnockback.Value * fraction,
                    true,
                    context.Config.MultiAngleBarrageStagger.Value * fraction,
                    false);
            }
            catch (Exception ex)
            {
                context.Logger.LogError("Mjolnir barrage secondary damage failed: " + ex);
            }

            try
            {
                Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
                // The bolt starts 1.1 units behind the hammer along the hit direction, with width
                // 0.4.
                MjolnirEffects.CreateLightningBolt(
                    actor.Position - direction * VolleyReserveSeconds,
                    point,
                    context.Config,
                    TetherIntervalSeconds);
                MjolnirEffects.TryCreateVanillaEffect(
                    "vfx_HitSparks",
                    point,
                    rotation,
                    4f,
                    8f);
                MjolnirAudio.Play(
                    MjolnirSoundCue.BarrageImpact,
                    point,
                    context.Config,
                    intensity: 0.32f,
                    pitchOverride: 1.3f);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(
                    "Mjolnir barrage secondary presentation failed: " + ex);
            }
        }

        /// <summary>
        /// Wraps ResolveImpact with a health reading before and after, so the running average
        /// reflects health the locked target actually lost. A drop of zero or less is not recorded,
        /// and a health value that cannot be read or is not finite skips the measurement but never
        /// the impact.
        /// </summary>
        private void MeasuredImpact(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked, Vector3 impactDirection,
            bool forceFinal = false)
        {
            float before = 0f;
            bool measurable = false;
            try
            {
                before = locked.GetHealth();
                measurable = MjolnirAbilityCommon.IsFinite(before);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(
                    "Mjolnir barrage could not sample target health: " + ex);
            }

            ResolveImpact(context, player, actor, locked, impactDirection, forceFinal);
            if (!measurable)
            {
                return;
            }

            try
            {
                float damage = before - locked.GetHealth();
                if (damage > 0f)
                {
                    // The count passed in is the number of samples already in the average, so it
                    // is incremented only afterwards.
                    observedDamage = AerialFinisherMath.RunningAverage(
                        observedDamage, damage, observedSamples);
                    observedSamples++;
                }
            }
            catch (Exception ex)
            {
                context.Logger.LogDebug(
                    "Mjolnir barrage could not close its damage sample: " + ex);
            }
        }

        /// <summary>
        /// Considers opening an execution on the locked target, which needs at least three strikes
        /// left. Outside the always mode, an estimate above the threshold returns before the offer
        /// is marked, so the offer can come again after later hits. Once the estimate is within the
        /// threshold, the offer is marked before the chance roll, so a failed roll is final for
        /// this target.
        /// </summary>
        private bool TryBeginFinisher(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            Character locked = target;
            bool liberty = context.Config.MultiAngleBarrageFinisherAlways.Value;
            if (finisherRunning || finisherOffered || locked == null || !locked ||
                (!liberty && context.Config.MultiAngleBarrageFinisherChance.Value <= 0f))
            {
                return false;
            }

            int remaining = MultiAngleBarrageMath.StrikeCount - strikesCompleted;
            if (remaining < 3)
            {
                return false;
            }

            float health = locked.GetHealth();
            float threshold = context.Config.MultiAngleBarrageFinisherHitsFromDeath.Value;
            float hitsToKill = AerialFinisherMath.EstimateHitsToKill(health, observedDamage);
            // The liberty mode ignores the coin and the estimate.
            if (!liberty)
            {
                if (hitsToKill > threshold)
                {
                    return false;
                }

                finisherOffered = true;
                if (!AerialFinisherMath.ShouldFinish(
                        remaining, health, observedDamage, threshold,
                        context.Config.MultiAngleBarrageFinisherChance.Value,
                        UnityEngine.Random.value))
                {
                    return false;
                }
            }
            else
            {
                finisherOffered = true;
            }

            // Used only for the log line; an infinite estimate is printed as unknown.
            string estimate = float.IsPositiveInfinity(hitsToKill)
                ? "unknown"
                : string.Format("about {0:F1}", hitsToKill);
            context.Logger.LogDebug(
                "Mjolnir barrage opens an execution on " + locked.name + ": " +
                string.Format("{0} hit(s) left, {1} to kill at {2:F0} a hit",
                    remaining, estimate, observedDamage) +
                (liberty ? ", forced by AerialFinisherAlwaysTrigger." : "."));
            BeginExecution(context, actor, locked, remaining);
            return true;
        }

        /// <summary>
        /// Moves a running execution to the nearest hostile and keeps the strike count, with a
        /// fresh basis, radius and damage average. The old target's suspension is released first.
        /// The offer is marked so the new target is not offered a second execution, and at least
        /// three strikes must remain.
        /// </summary>
        private bool TryCarryExecutionToNextTarget(MjolnirAbilityContext context,
            Player player, MjolnirWorldActor actor)
        {
            int remaining = MultiAngleBarrageMath.StrikeCount - strikesCompleted;
            if (remaining < 3)
            {
                return false;
            }

            Character next = FindNearestTarget(context, player, actor);
            if (next == null)
            {
                return false;
            }

            ReleaseSuspension();
            target = next;
            BuildBasis(player, next);
            lastTargetCenter = next.GetCenterPoint();
            currentAttackRadius = SampleAttackRadius(context);
            detourTargets.Clear();
            detourIndex = 0;
            returningFromDetour = false;
            nextActionAt = 0f;
            lastHammerPosition = actor.Position;
            observedDamage = 0f;
            observedSamples = 0;
            finisherOffered = true;
            lateralSign = -lateralSign;
            context.Logger.LogDebug(
                "Mjolnir barrage carried its execution to " + next.name +
                " with " + remaining + " hit(s) left.");
            BeginExecution(context, actor, next, remaining);
            return true;
        }

        /// <summary>
        /// The strike budget comes from the remaining strikes, and three random values shape the
        /// beats BuildChoreography writes into finisherBeats. The 9-second deadline covers the
        /// whole execution, not a single beat.
        /// </summary>
        private void BeginExecution(MjolnirAbilityContext context,
            MjolnirWorldActor actor, Character locked, int remaining)
        {
            finisherGrounded = !CanLiftForExecution(context, locked);
            finisherBeatCount = AerialFinisherMath.BuildChoreography(
                AerialFinisherMath.AerialStrikeBudget(remaining),
                finisherGrounded,
                UnityEngine.Random.value,
                UnityEngine.Random.value,
                UnityEngine.Random.value,
                finisherBeats);
            finisherBeatIndex = 0;
            finisherVolleyUsed = false;
            crashFallScheduled = false;
            finisherRunning = true;
            finisherDeadline = Time.time + FinisherTimeoutSeconds;
            BeginFinisherBeat(context, actor);
        }

        /// <summary>
        /// Outside the always mode, the configured mass cap and boss setting decide whether the
        /// target may be lifted.
        /// </summary>
        private static bool CanLiftForExecution(MjolnirAbilityContext context, Character candidate)
        {
            // In always mode the mass and boss caps do not gate the lift.
            bool liberty = context.Config.MultiAngleBarrageFinisherAlways.Value;
            return MjolnirAerialSuspension.CanSuspend(
                candidate,
                liberty ? float.MaxValue
                    : context.Config.MultiAngleBarrageFinisherMaximumMass.Value,
                liberty || context.Config.MultiAngleBarrageFinisherAllowBosses.Value);
        }

        /// <summary>
        /// Each beat takes a direction sampled in the target's basis and aims at the center plus an
        /// intercept lead plus a beat-specific radius along that direction, lifted clear of the
        /// ground. Past the last beat the execution ends instead.
        /// </summary>
        private void BeginFinisherBeat(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            if (finisherBeatIndex >= finisherBeatCount)
            {
                EndFinisher(context, actor);
                return;
            }

            AerialFinisherBeat beat = finisherBeats[finisherBeatIndex];
            BarrageDirection side = AerialFinisherMath.BeatDirection(beat, finisherBeatIndex, lateralSign);
            Vector3 sideSlope = (basisRight * side.X + Vector3.up * side.Y + basisForward * side.Z).normalized;
            finisherDirection = sideSlope;
            finisherLead = InterceptLead(context, actor, beat);

            float radius = AerialFinisherMath.BeatRadius(beat, UnityEngine.Random.value);
            Vector3 destination = ClearGround(context, lastTargetCenter + finisherLead + finisherDirection * radius);
            FlightVector start = ToCurve(actor.Position, lastTargetCenter);
            FlightVector end = ToCurve(destination, lastTargetCenter);
            approach = BarrageFlightMath.BuildApproach(
                FinisherStyle(beat),
                ref start,
                ref end,
                lateralSign,
                UnityEngine.Random.value);
            approachLength = Mathf.Max(1f, approach.ApproximateLength());
            approachProgress = 0f;
            phase = MultiAngleBarragePhase.FinisherApproach;
            phaseStartedAt = Time.time;
            ApplySpeed(context, actor, FinisherApproachSpeedScale(beat));
        }

        /// <summary>
        /// Flies a beat's leg like an approach but aborts the execution, not the run, when a leg
        /// fails or times out or when a lifted target is lost. Aborting resumes normal strikes
        /// through EndFinisher.
        /// </summary>
        private void TickFinisherApproach(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked)
        {
            if (HasLostTheSuspension())
            {
                AbortFinisher(context, actor, "the hold on the target failed");
                return;
            }

            FlightVector carrot = default(FlightVector);
            FlightVector position = ToCurve(actor.Position, lastTargetCenter);
            approachProgress = BarrageFlightMath.AdvanceAlongApproach(
                ref approach,
                ref position,
                approachProgress,
                ApproachLookahead,
                out carrot);
            Vector3 worldCarrot = ToWorld(carrot, lastTargetCenter);
            if (!IsUsableCarrot(context, worldCarrot, lastTargetCenter) ||
                !actor.UpdateAbilityControlTarget(
                    ClearGround(context, worldCarrot)))
            {
                AbortFinisher(context, actor, "one of its legs could not be flown");
                return;
            }

            TryTether(context, actor, locked);

            Vector3 destination = ClearGround(context, ToWorld(approach.End, lastTargetCenter));
            bool arrived = approachProgress >= 1f &&
                           Vector3.Distance(actor.Position, destination) <= RepositionTolerance;
            if (arrived)
            {
                AerialFinisherBeat beat = finisherBeats[finisherBeatIndex];
                // Smash goes through the wind-up first, damaging beats strike directly, and the
                // remaining beats are positioning only and advance at once.
                if (beat == AerialFinisherBeat.Smash)
                {
                    BeginFinisherWindUp(context, actor);
                }
                else if (AerialFinisherMath.IsDamaging(beat))
                {
                    BeginFinisherStrike(context, actor);
                }
                else
                {
                    AdvanceFinisherBeat(context, player, actor);
                }
            }
            else if (Time.time - phaseStartedAt >= LegTimeout(context, approachLength))
            {
                AbortFinisher(context, actor, "one of its beats timed out");
            }
        }

        /// <summary>
        /// Uses the same follow-through as an ordinary strike, but along the beat's direction.
        /// </summary>
        private void BeginFinisherStrike(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            Vector3 endpoint = lastTargetCenter - finisherDirection * StrikeFollowThrough;
            if (!actor.UpdateAbilityControlTarget(
                endpoint))
            {
                AbortFinisher(context, actor, "its strike could not be aimed");
                return;
            }

            phase = MultiAngleBarragePhase.FinisherStrike;
            phaseStartedAt = Time.time;
            lastHammerPosition = actor.Position;
            AerialFinisherBeat beat = finisherBeats[finisherBeatIndex];
            ApplySpeed(context, actor, FinisherStrikeSpeedScale(context, beat));
        }

        /// <summary>
        /// Beat strikes use the same relative hit test as ordinary strikes. A Launch hit lifts the
        /// target after its damage, and a Smash hit, which counts as final, goes straight to the
        /// crash. Other hits pause and then advance the beat.
        /// </summary>
        private void TickFinisherStrike(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked,
            Vector3 previousTargetCenter)
        {
            Vector3 endpoint = lastTargetCenter - finisherDirection * StrikeFollowThrough;
            if (!actor.UpdateAbilityControlTarget(
                endpoint))
            {
                AbortFinisher(context, actor, "its strike could not be steered");
                return;
            }

            Vector3 hammerPosition = actor.Position;
            Vector3 u = lastHammerPosition - previousTargetCenter;
            Vector3 w = hammerPosition - lastTargetCenter;
            bool hit = MultiAngleBarrageMath.SegmentIntersectsSphere(
                u.x, u.y, u.z,
                w.x, w.y, w.z,
                0f, 0f, 0f,
                HitRadius);
            if (!hit)
            {
                // The approach and detour legs get the same backstop: a dip that
                // never reaches the contact sphere must not freeze the execution.
                if (Time.time - phaseStartedAt >= LegTimeout(context, currentAttackRadius * 2f))
                {
                    AbortFinisher(context, actor, "a strike could not reach the target");
                }
                return;
            }

            AerialFinisherBeat beat = finisherBeats[finisherBeatIndex];
            bool finalBeat = beat == AerialFinisherBeat.Smash;
            MeasuredImpact(context, player, actor, locked, -finisherDirection, finalBeat);
            strikesCompleted++;

            // The launch is applied after the damage so the hit lands on the target before the
            // lift.
            if (beat == AerialFinisherBeat.Launch)
            {
                BeginLaunch(context, actor, locked);
            }

            if (finalBeat)
            {
                BeginFinisherCrash(context, actor, locked);
                return;
            }

            // Reaching the strike count ends the execution, and EndFinisher then stops the run
            // because no strikes remain.
            if (strikesCompleted >= MultiAngleBarrageMath.StrikeCount)
            {
                AbortFinisher(context, actor, "the sequence ran out of hits");
                return;
            }

            currentAttackRadius = SampleAttackRadius(context);
            BeginImpactPause(context, actor, hammerPosition, finisherDirection);
        }

        /// <summary>
        /// Throws the target along the beat's travel direction. If no suspension can be made, the
        /// rest of the execution is flown as grounded instead of failing.
        /// </summary>
        private void BeginLaunch(MjolnirAbilityContext context, MjolnirWorldActor actor,
            Character locked)
        {
            if (finisherGrounded)
            {
                return;
            }

            suspension = MjolnirAerialSuspension.Begin(
                locked,
                context.Config.MultiAngleBarrageFinisherLaunchSpeed.Value,
                context.Config.MultiAngleBarrageFinisherRiseSeconds.Value,
                context.Config.MultiAngleBarrageFinisherHangSeconds.Value,
                -finisherDirection,
                context.Logger);
            if (suspension == null)
            {
                finisherGrounded = true;
                context.Logger.LogDebug(
                    "Mjolnir barrage could not lift " + locked.name + "; finishing it on the ground.");
                return;
            }

            try
            {
                Vector3 point = locked.GetCenterPoint();
                MjolnirEffects.CreateLightningBolt(
                    actor.Position,
                    point,
                    context.Config,
                    VolleyReserveSeconds);
                MjolnirEffects.CreateImpactShockwave(
                    locked.transform.position,
                    4f,
                    context.Config,
                    0.9f);
                MjolnirEffects.TryCreateVanillaEffect(
                    "vfx_HitSparks",
                    point,
                    Quaternion.LookRotation(Vector3.up, basisForward),
                    9f,
                    18f);
                MjolnirEffects.Shake(point, 22f, TetherIntervalSeconds, context.Config);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir aerial launch presentation failed: " + ex);
            }
        }

        /// <summary>
        /// Steps to the next beat and may insert the volley before it; past the last beat the
        /// execution ends.
        /// </summary>
        private void AdvanceFinisherBeat(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor)
        {
            finisherBeatIndex++;
            if (finisherBeatIndex >= finisherBeatCount)
            {
                EndFinisher(context, actor);
                return;
            }

            if (TryVolley(context, player, actor))
            {
                return;
            }

            BeginFinisherBeat(context, actor);
        }

        /// <summary>
        /// At most one volley per execution, only before a non-damaging beat, with a 30% roll. A
        /// lifted target must still have 1.1 seconds of hang left. The volley is a one-target
        /// detour within min(detour radius, 12); FinishDetour later resumes the same beat, because
        /// the index has already moved on.
        /// </summary>
        private bool TryVolley(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor)
        {
            if (finisherVolleyUsed ||
                AerialFinisherMath.IsDamaging(finisherBeats[finisherBeatIndex]) ||
                UnityEngine.Random.value >= VolleyChance)
            {
                return false;
            }

            MjolnirAerialSuspension held = suspension;
            if (!finisherGrounded)
            {
                if (held == null || !held || held.RemainingHang < VolleyReserveSeconds)
                {
                    return false;
                }
            }

            finisherVolleyUsed = true;
            float radius = Mathf.Min(
                context.Config.MultiAngleBarrageDetourRadius.Value,
                VolleyRadius);
            return TryBeginDetour(context, player, actor, maximumOverride: 1, radiusOverride: radius);
        }

        /// <summary>
        /// Hovers at least 3 units above the target center, or at the hammer's current height if
        /// that is higher, at control speed 2.1.
        /// </summary>
        private void BeginFinisherWindUp(MjolnirAbilityContext context,
            MjolnirWorldActor actor)
        {
            phase = MultiAngleBarragePhase.FinisherWindUp;
            phaseStartedAt = Time.time;
            windUpUntil = Time.time + FinisherWindUpSeconds;
            windUpHeight = Mathf.Max(3f, actor.Position.y - lastTargetCenter.y);
            nextWindUpArcAt = 0f;
            actor.SetAbilityControlProfile(2.1f, 4000f, 4000f);
        }

        /// <summary>
        /// Holds the hover point, draws an arc every 0.09 seconds, and strikes once 0.45 seconds
        /// have passed.
        /// </summary>
        private void TickFinisherWindUp(MjolnirAbilityContext context,
            MjolnirWorldActor actor, Character locked)
        {
            if (!actor.UpdateAbilityControlTarget(
                lastTargetCenter + Vector3.up * windUpHeight))
            {
                AbortFinisher(context, actor, "it could not hold its wind-up");
                return;
            }

            if (Time.time >= nextWindUpArcAt)
            {
                nextWindUpArcAt = Time.time + WindUpArcInterval;
                try
                {
                    MjolnirEffects.CreateSilentLightningBolt(
                        actor.Position,
                        locked.GetCenterPoint(),
                        context.Config,
                        0.6f);
                    MjolnirEffects.TryCreateVanillaEffect(
                        "fx_lightningweapon_hit",
                        actor.Position,
                        Quaternion.identity,
                        4f,
                        9f);
                }
                catch (Exception ex)
                {
                    context.Logger.LogWarning("Mjolnir finisher wind-up presentation failed: " + ex);
                }
            }

            if (Time.time >= windUpUntil)
            {
                BeginFinisherStrike(context, actor);
            }
        }

        /// <summary>
        /// Records the target's feet as the crash point, smashes a held target downward, and slows
        /// the hammer to 0.55 of the transition speed.
        /// </summary>
        private void BeginFinisherCrash(MjolnirAbilityContext context,
            MjolnirWorldActor actor, Character locked)
        {
            crashPoint = locked.transform.position;
            crashDeadline = Time.time + CrashTimeoutSeconds;
            crashFallScheduled = false;
            phase = MultiAngleBarragePhase.FinisherCrash;
            phaseStartedAt = Time.time;

            MjolnirAerialSuspension held = suspension;
            if (held != null && held && held.IsHolding)
            {
                held.Smash(context.Config.MultiAngleBarrageFinisherSmashSpeed.Value);
            }

            ApplySpeed(context, actor, 0.55f);
        }

        /// <summary>
        /// While the target lives, the hammer follows 2.2 units above it and the crash point tracks
        /// its feet. The crash resolves on landing or at the deadline. A dead target cannot count
        /// as landed, so it waits for the deadline, which is cut once to the measured fall time: a
        /// 6-unit fall at smash speed 20 gives 0.3+0.05 seconds.
        /// </summary>
        private void TickFinisherCrash(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Character locked)
        {
            bool alive = locked != null && locked && !locked.IsDead();
            if (alive)
            {
                crashPoint = locked.transform.position;
                lastTargetCenter = locked.GetCenterPoint();
                actor.UpdateAbilityControlTarget(
                    ClearGround(context, lastTargetCenter + Vector3.up * OvershootDistance));
            }
            else if (!crashFallScheduled)
            {
                // The deadline is shortened once to the measured fall plus the
                // contact hang.
                crashFallScheduled = true;
                float fallGround;
                float fall = TryProbeGround(context, crashPoint, out fallGround)
                    ? Mathf.Max(0f, crashPoint.y - fallGround)
                    : 0f;
                float smashSpeed = Mathf.Max(1f, context.Config.MultiAngleBarrageFinisherSmashSpeed.Value);
                crashDeadline = Mathf.Min(crashDeadline, Time.time + fall / smashSpeed + HitStopSeconds);
            }

            MjolnirAerialSuspension held = suspension;
            bool landed = alive &&
                          ((held != null && held && held.HasLanded) || locked.IsOnGround());
            if (!landed && Time.time < crashDeadline)
            {
                return;
            }

            // The crash point is snapped to probed ground when a surface is found.
            Vector3 point = crashPoint;
            float ground;
            if (TryProbeGround(context, crashPoint, out ground))
            {
                point.y = ground;
            }

            ResolveCrash(context, player, actor, point);
            EndFinisher(context, actor);
        }

        /// <summary>
        /// Damages destructibles at the crash point with 0.6 of barrage damage and stagger, leaving
        /// out the locked target, which already took the Smash hit. The presentation radius is at
        /// least 1, so the crash is still shown when its damage radius is zero.
        /// </summary>
        private void ResolveCrash(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Vector3 point)
        {
            Character locked = target;
            float radius = Mathf.Max(0f, context.Config.MultiAngleBarrageFinisherImpactRadius.Value);
            if (radius > 0f)
            {
                try
                {
                    context.Impact.DamageDestructiblesAt(
                        player,
                        point,
                        radius,
                        context.Config.MultiAngleBarrageDamage.Value * CrashDamageFraction,
                        true,
                        context.Config.MultiAngleBarrageStagger.Value * CrashDamageFraction,
                        -1f,
                        true,
                        false,
                        candidate => candidate != locked);
                }
                catch (Exception ex)
                {
                    context.Logger.LogError("Mjolnir finisher crash damage failed: " + ex);
                }
            }

            try
            {
                float presentationRadius = Mathf.Max(1f, radius);
                MjolnirEffects.CreatePlannedLightningStrike(
                    point,
                    presentationRadius,
                    context.Config,
                    1.75f);
                MjolnirEffects.CreateImpactShockwave(
                    point,
                    presentationRadius,
                    context.Config,
                    1.6f);
                MjolnirEffects.CreateSlamRing(
                    point,
                    Vector3.up,
                    presentationRadius,
                    context.Config);
                MjolnirEffects.CreateSlamImpact(
                    point,
                    Vector3.up,
                    context.Config,
                    true);
                MjolnirEffects.CreateLightningBolt(
                    actor.Position,
                    point,
                    context.Config,
                    1.5f);
                MjolnirEffects.TryCreateVanillaEffect(
                    "fx_lightningweapon_hit",
                    point,
                    Quaternion.LookRotation(Vector3.up, basisForward),
                    VolleyRadius,
                    24f);
                MjolnirAudio.Play(
                    MjolnirSoundCue.GroundSlamImpact,
                    point,
                    context.Config,
                    intensity: 1f,
                    pitchOverride: 0f);
                MjolnirEffects.Shake(point, 34f, 0.95f, context.Config);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir finisher crash presentation failed: " + ex);
            }
        }

        /// <summary>
        /// Clears the execution and then ends the run if no strikes remain, retargets if the locked
        /// target is no longer valid, or else resumes ordinary approaches on the same target.
        /// finisherOffered is kept, so the same target is not offered another execution.
        /// </summary>
        private void EndFinisher(MjolnirAbilityContext context, MjolnirWorldActor actor)
        {
            ClearFinisher();
            Player player = owner;
            Character locked = target;
            bool locksLive = locked != null && locked && !locked.IsDead() &&
                             player != null && player && MjolnirAbilityCommon.IsHostile(player, locked);
            if (strikesCompleted >= MultiAngleBarrageMath.StrikeCount)
            {
                Stop(context);
            }
            else if (!locksLive)
            {
                if (player == null || !player ||
                    !TryContinueAgainstNextTarget(context, player, actor))
                {
                    Stop(context);
                }
            }
            else
            {
                currentAttackRadius = SampleAttackRadius(context);
                nextActionAt = 0f;
                returningFromDetour = false;
                lastTargetCenter = locked.GetCenterPoint();
                lastHammerPosition = actor.Position;
                BeginApproach(
                    context,
                    actor,
                    BarrageFlightMath.SelectStyle(
                        strikesCompleted,
                        MultiAngleBarrageMath.StrikeCount,
                        afterDetour: false,
                        previousStyle,
                        UnityEngine.Random.value));
            }
        }

        /// <summary>
        /// Does nothing when no execution runs. With resume the barrage goes on through
        /// EndFinisher; without it only the execution state is cleared and the caller decides what
        /// follows.
        /// </summary>
        private void AbortFinisher(MjolnirAbilityContext context,
            MjolnirWorldActor actor, string reason, bool resume = true)
        {
            if (!finisherRunning)
            {
                return;
            }

            context.Logger.LogDebug("Mjolnir barrage abandoned its execution because " + reason + ".");
            if (resume)
            {
                EndFinisher(context, actor);
            }
            else
            {
                ClearFinisher();
            }
        }

        /// <summary>
        /// False when there is no suspension, so grounded executions never abort this way.
        /// </summary>
        private bool HasLostTheSuspension()
        {
            MjolnirAerialSuspension held = suspension;
            return held != null && held && held.IsLost;
        }

        /// <summary>
        /// The field is cleared before Release is called, so the reference is gone even if Release
        /// throws.
        /// </summary>
        private void ReleaseSuspension()
        {
            MjolnirAerialSuspension held = suspension;
            suspension = null;
            if (held != null && held)
            {
                held.Release();
            }
        }

        /// <summary>
        /// Clears one execution but keeps the per-target offer flag and damage average.
        /// </summary>
        private void ClearFinisher()
        {
            ReleaseSuspension();
            finisherRunning = false;
            finisherGrounded = false;
            finisherVolleyUsed = false;
            finisherBeatCount = 0;
            finisherBeatIndex = 0;
            finisherLead = Vector3.zero;
            finisherDirection = Vector3.zero;
            finisherDeadline = 0f;
            windUpUntil = 0f;
            windUpHeight = 0f;
            nextWindUpArcAt = 0f;
            crashDeadline = 0f;
            crashFallScheduled = false;
            crashPoint = Vector3.zero;
        }

        /// <summary>
        /// Also clears the offer and damage average; used whenever the target changes or the run
        /// starts or stops.
        /// </summary>
        private void ResetFinisherLedger()
        {
            ClearFinisher();
            finisherOffered = false;
            observedDamage = 0f;
            observedSamples = 0;
        }

        /// <summary>
        /// Offsets the aim point to meet a moving target, using the beat's approach speed (at least
        /// 1) and a lead of at most 0.6 seconds, clamped to 6 units. A missing target, a non-finite
        /// velocity or one below 0.1 units per second gives no lead.
        /// </summary>
        private Vector3 InterceptLead(MjolnirAbilityContext context,
            MjolnirWorldActor actor, AerialFinisherBeat beat)
        {
            Character locked = target;
            if (locked == null || !locked)
            {
                return Vector3.zero;
            }

            Vector3 reported = locked.GetVelocity();
            if (!MjolnirAbilityCommon.IsFinite(reported) || reported.sqrMagnitude < 0.01f)
            {
                return Vector3.zero;
            }

            float speed = Mathf.Max(
                1f,
                context.Config.MultiAngleBarrageTransitionSpeed.Value * FinisherApproachSpeedScale(beat));
            FlightVector origin = ToCore(actor.Position);
            FlightVector center = ToCore(lastTargetCenter);
            FlightVector velocity = ToCore(reported);
            FlightVector lead = AerialFinisherMath.Intercept(
                ref origin,
                speed,
                ref center,
                ref velocity,
                MaximumInterceptLeadSeconds);
            return Vector3.ClampMagnitude(ToUnity(lead) - lastTargetCenter, MaximumInterceptLead);
        }

        /// <summary>
        /// Maps each beat to the approach curve style of its leg; an unlisted beat uses a side arc.
        /// </summary>
        private static BarrageApproachStyle FinisherStyle(AerialFinisherBeat beat)
        {
            switch (beat)
            {
                case AerialFinisherBeat.Launch: return BarrageApproachStyle.SideArc;
                case AerialFinisherBeat.PassUnder: return BarrageApproachStyle.SweepingCurve;
                case AerialFinisherBeat.Reverse: return BarrageApproachStyle.AggressiveReturn;
                case AerialFinisherBeat.LowStrike: return BarrageApproachStyle.HighLoop;
                case AerialFinisherBeat.OverheadFake: return BarrageApproachStyle.SweepingCurve;
                case AerialFinisherBeat.SideStrike: return BarrageApproachStyle.SideArc;
                case AerialFinisherBeat.Smash: return BarrageApproachStyle.FinisherWindUp;
                default: return BarrageApproachStyle.SideArc;
            }
        }

        /// <summary>
        /// Approach speed scale per beat; any beat not listed uses 1.15.
        /// </summary>
        private static float FinisherApproachSpeedScale(AerialFinisherBeat beat)
        {
            switch (beat)
            {
                case AerialFinisherBeat.PassUnder: return 1.35f;
                case AerialFinisherBeat.Reverse: return 1.3f;
                case AerialFinisherBeat.Smash: return 1.25f;
                default: return 1.15f;
            }
        }

        private static float FinisherStrikeSpeedScale(MjolnirAbilityContext context,
            AerialFinisherBeat beat)
        {
            // A return multiplier below 1 is raised to 1. Launch adds 0.15 with a cap of 2, and
            // Smash adds 0.5 with a cap of 2.4.
            float returnSpeed = Mathf.Max(
                1f,
                context.Config.MultiAngleBarrageReturnSpeedMultiplier.Value);
            switch (beat)
            {
                case AerialFinisherBeat.Launch:
                    return Mathf.Min(2f, returnSpeed + 0.15f);
                case AerialFinisherBeat.Smash:
                    return Mathf.Min(2.4f, returnSpeed + 0.5f);
                default:
                    return returnSpeed;
            }
        }

        /// <summary>
        /// Throttles attempts to one per 0.4 seconds; the next time is set before the coin flip, so
        /// a skipped attempt still waits. Without an explicit target the tether goes to the locked
        /// target.
        /// </summary>
        private void TryTether(MjolnirAbilityContext context, MjolnirWorldActor actor,
            Character locked = null)
        {
            Character target = locked ?? this.target;
            if (target == null || !target || Time.time < nextTetherAt)
            {
                return;
            }

            nextTetherAt = Time.time + TetherIntervalSeconds;
            if (UnityEngine.Random.value > 0.5f)
            {
                return;
            }

            try
            {
                MjolnirEffects.CreateSilentLightningBolt(
                    actor.Position,
                    target.GetCenterPoint(),
                    context.Config,
                    HitStopSpeed);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir barrage tether failed: " + ex);
            }
        }

        /// <summary>
        /// Tries the angle indices from 0 upward and begins control toward the first origin the
        /// actor accepts, with acceleration 4× and deceleration 6× the speed. Returns index 0 and
        /// false when none is accepted.
        /// </summary>
        private bool TryBeginAtClearAngle(MjolnirAbilityContext context,
            MjolnirWorldActor actor, float speed, out int angleIndex)
        {
            for (int offset = 0; offset < MultiAngleBarrageMath.StrikeCount; offset++)
            {
                Vector3 direction = DirectionAt(offset);
                Vector3 origin = AttackOrigin(context, lastTargetCenter, direction, actor.Position);
                if (actor.BeginAbilityControl(
                    origin,
                    speed,
                    speed * 4f,
                    speed * 6f,
                    true,
                    true))
                {
                    angleIndex = offset;
                    return true;
                }
            }

            angleIndex = 0;
            return false;
        }

        /// <summary>
        /// Nearest hostile within the configured range that the hammer has lightning line of effect
        /// to, measured from the hammer, not the player. Squared distances are compared, and a
        /// later candidate at exactly the best distance replaces the earlier one.
        /// </summary>
        private Character FindNearestTarget(MjolnirAbilityContext context,
            Player player, MjolnirWorldActor actor)
        {
            float range = context.Config.MultiAngleBarrageTargetRange.Value;
            float nearest = range * range;
            Character result = null;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || !candidate || !MjolnirAbilityCommon.IsHostile(player, candidate))
                {
                    continue;
                }

                Vector3 candidateCenter = candidate.GetCenterPoint();
                float distance = (candidateCenter - actor.Position).sqrMagnitude;
                if (distance > nearest)
                {
                    continue;
                }

                if (!context.Impact.HasLightningLineOfEffect(
                    actor.Position,
                    candidateCenter,
                    candidate,
                    false,
                    actor))
                {
                    continue;
                }

                result = candidate;
                nearest = distance;
            }

            return result;
        }

        /// <summary>
        /// Picks the highest-scoring hostile that is neither the main target nor already in this
        /// chain and that has line of effect from the chain's current anchor. The best score starts
        /// at negative infinity, so any finite score can win, and the raycast runs only for
        /// candidates that beat the current best.
        /// </summary>
        private Character FindSecondary(MjolnirAbilityContext context, Player player,
            MjolnirWorldActor actor, Vector3 from, Vector3 heading, float radius)
        {
            FlightVector core = ToCore(from);
            FlightVector priorHeading = ToCore(heading);
            float best = float.NegativeInfinity;
            Character result = null;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || !candidate || candidate == target ||
                    !MjolnirAbilityCommon.IsHostile(player, candidate) ||
                    detourTargets.Contains(candidate))
                {
                    continue;
                }

                Vector3 candidateCenter = candidate.GetCenterPoint();
                FlightVector candidateCore = ToCore(candidateCenter);
                float score = BarrageFlightMath.SecondaryScore(
                    ref core,
                    ref priorHeading,
                    ref candidateCore,
                    radius,
                    recentSecondaries.Contains(candidate.GetInstanceID()));
                if (score <= best ||
                    !context.Impact.HasLightningLineOfEffect(
                        from, candidateCenter, candidate, true, actor))
                {
                    continue;
                }

                result = candidate;
                best = score;
            }

            return result;
        }

        /// <summary>
        /// Reach is the target range plus twice the maximum attack radius plus the detour radius;
        /// range 30, radius 6 and detour 10 allow 52 units from the hammer.
        /// </summary>
        private bool HasFledTheFight(MjolnirAbilityContext context,
            MjolnirWorldActor actor, Character locked)
        {
            float limit = context.Config.MultiAngleBarrageTargetRange.Value +
                          context.Config.MultiAngleBarrageMaximumAttackRadius.Value * 2f +
                          context.Config.MultiAngleBarrageDetourRadius.Value;
            return (locked.GetCenterPoint() - actor.Position).sqrMagnitude > limit * limit;
        }

        /// <summary>
        /// Retargets the barrage to the nearest hostile while strikes remain, keeping the strike
        /// count. The per-target execution ledger is reset, so the new target can be offered an
        /// execution.
        /// </summary>
        private bool TryContinueAgainstNextTarget(MjolnirAbilityContext context,
            Player player, MjolnirWorldActor actor)
        {
            if (strikesCompleted >= MultiAngleBarrageMath.StrikeCount)
            {
                return false;
            }

            Character next = FindNearestTarget(context, player, actor);
            if (next == null)
            {
                return false;
            }

            // A large enemy takes over only when the combo is enabled and nothing is profiled yet
            // or it is significantly larger than the current target. When the combo starts, true
            // is returned and this state is left as it is.
            LargeEnemyProfile largeProfile;
            if (context.Config.EnableLargeEnemyCombo.Value &&
                LargeEnemyTargeting.TryClassify(next, context.Config, out largeProfile) &&
                largeProfile.IsLarge &&
                (!hasCurrentTargetProfile ||
                 LargeEnemyTargeting.IsSignificantlyLarger(
                    currentTargetProfile, largeProfile, context.Config)))
            {
                var largeResult = context.Host.TryStartLargeEnemyCombo(
                    context, next, existingComboRunning: true);
                if (largeResult == AbilityStartResult.Started)
                {
                    return true;
                }
            }

            // From here the retarget continues the barrage itself: new profile, basis, radius and
            // a fresh approach leg.
            target = next;
            hasCurrentTargetProfile = LargeEnemyTargeting.TryClassify(
                next, context.Config, out currentTargetProfile);
            BuildBasis(player, next);
            ResetFinisherLedger();
            lastTargetCenter = next.GetCenterPoint();
            currentAttackRadius = SampleAttackRadius(context);
            detourTargets.Clear();
            detourIndex = 0;
            returningFromDetour = false;
            nextActionAt = 0f;
            lastHammerPosition = actor.Position;
            BeginApproach(
                context,
                actor,
                BarrageFlightMath.SelectStyle(
                    strikesCompleted,
                    MultiAngleBarrageMath.StrikeCount,
                    afterDetour: false,
                    previousStyle,
                    UnityEngine.Random.value));
            int remaining = Mathf.Max(
                0,
                MultiAngleBarrageMath.StrikeCount - strikesCompleted);
            context.Logger.LogDebug(
                "Mjolnir barrage retargeted " + next.name + " with " + remaining + " strike(s) remaining.");
            return true;
        }

        /// <summary>
        /// Forward is the target's horizontal facing. When that is vertical or zero it falls back
        /// to the horizontal line from the player to the target, and then to world forward. Right
        /// is up × forward, which keeps the frame right-handed about world up.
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
        /// Steps one angle per completed strike, wrapping at StrikeCount: starting index 2 after
        /// three strikes samples index 5 modulo StrikeCount.
        /// </summary>
        private Vector3 CurrentDirection()
        {
            return DirectionAt((firstAngleIndex + strikesCompleted) % MultiAngleBarrageMath.StrikeCount);
        }

        /// <summary>
        /// Converts a sampled direction from the target's frame into a world unit vector.
        /// </summary>
        private Vector3 DirectionAt(int index)
        {
            BarrageDirection direction = MultiAngleBarrageMath.Sample(index);
            return (basisRight * direction.X + Vector3.up * direction.Y + basisForward * direction.Z).normalized;
        }

        /// <summary>
        /// Ordinary approaches fly at 0.95 of the transition speed, aggressive returns at 1.0 and
        /// the wind-up style at 1.2.
        /// </summary>
        private float ApproachSpeedScale(BarrageApproachStyle style)
        {
            switch (style)
            {
                case BarrageApproachStyle.AggressiveReturn:
                    return 1f;
                case BarrageApproachStyle.FinisherWindUp:
                    return 1.2f;
                default:
                    return 0.95f;
            }
        }

        /// <summary>
        /// Any return multiplier below 1 is raised to 1. With eight strikes done, the strike adds
        /// 0.35 and is capped at 2.2, so a multiplier of 1.6 gives 1.95. A return from a detour
        /// uses the multiplier; any other strike uses 1.15.
        /// </summary>
        private float StrikeSpeedScale(MjolnirAbilityContext context)
        {
            float returnSpeed = Mathf.Max(1f, context.Config.MultiAngleBarrageReturnSpeedMultiplier.Value);
            if (strikesCompleted == 8)
            {
                return Mathf.Min(OvershootDistance, returnSpeed + HitStopSpeed);
            }
            if (returningFromDetour)
            {
                return returnSpeed;
            }
            return 1.15f;
        }

        /// <summary>
        /// Speed is the transition speed times the scale, floored at 1, with acceleration 4× and
        /// deceleration 6× that speed; speed 12 at scale 1.15 gives 13.8, 55.2 and 82.8.
        /// </summary>
        private void ApplySpeed(MjolnirAbilityContext context,
            MjolnirWorldActor actor, float scale)
        {
            float speed = Mathf.Max(1f, context.Config.MultiAngleBarrageTransitionSpeed.Value * scale);
            actor.SetAbilityControlProfile(
                speed,
                speed * 4f,
                speed * 6f);
        }

        private float LegTimeout(MjolnirAbilityContext context, float length)
        {
            // The timeout is a backstop that ends a stuck barrage; it scales with
            // the leg length at the transition speed.
            float speed = Mathf.Max(1f, context.Config.MultiAngleBarrageTransitionSpeed.Value);
            // A 20-unit leg at speed 10 gives 20/10×2.5+1 = 6 seconds; a 1-unit leg at speed 20
            // gives 1.125 and is raised to 2.5.
            return Mathf.Max(MinimumPhaseTimeoutSeconds, Mathf.Max(1f, length) / speed * 2.5f + 1f);
        }

        /// <summary>
        /// Places the origin one attack radius from the center along the given direction and lifts
        /// it clear of the ground; a non-finite result returns the fallback as it is.
        /// </summary>
        private Vector3 AttackOrigin(MjolnirAbilityContext context, Vector3 center,
            Vector3 direction, Vector3 fallback)
        {
            Vector3 point = center + direction * currentAttackRadius;
            if (!MjolnirAbilityCommon.IsFinite(point))
            {
                return fallback;
            }

            return ClearGround(context, point);
        }

        /// <summary>
        /// Casts a ray from 5 units above the sample, 14 units down, so it reaches 9 units below.
        /// The nearest usable hit wins: not a trigger, not part of a character, and with a normal
        /// whose y is at least 0.2. Returns false, leaving the height at the sample's own, when
        /// nothing qualifies.
        /// </summary>
        private static bool TryProbeGround(MjolnirAbilityContext context,
            Vector3 sample, out float height)
        {
            const float probeDepth = 14f;
            const float surfaceNormalY = 0.2f;
            RaycastHit[] hits = context.Impact.QueryLightningRay(
                sample + Vector3.up * 5f,
                Vector3.down,
                probeDepth,
                out int hitCount);

            float nearest = float.MaxValue;
            height = sample.y;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.collider.isTrigger ||
                    hit.distance >= nearest || hit.normal.y < surfaceNormalY ||
                    hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                nearest = hit.distance;
                height = hit.point.y;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// Uses the same probe as TryProbeGround but only ever raises the point to the ground plus
        /// 0.7 clearance. A point at y 10 over ground at 9.8 moves to 10.5, and a point with no
        /// usable ground below it is returned unchanged.
        /// </summary>
        private static Vector3 ClearGround(MjolnirAbilityContext context, Vector3 point)
        {
            const float probeDepth = 14f;
            const float surfaceNormalY = 0.2f;
            RaycastHit[] hits = context.Impact.QueryLightningRay(
                point + Vector3.up * 5f,
                Vector3.down,
                probeDepth,
                out int hitCount);

            float nearest = float.MaxValue;
            float ground = point.y;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.collider.isTrigger ||
                    hit.distance >= nearest || hit.normal.y < surfaceNormalY ||
                    hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                nearest = hit.distance;
                ground = hit.point.y;
            }

            if (nearest < float.MaxValue)
            {
                point.y = Mathf.Max(point.y, ground + GroundClearance);
            }

            return point;
        }

        /// <summary>
        /// Draws a fresh distance between the configured minimum and maximum attack radii.
        /// </summary>
        private static float SampleAttackRadius(MjolnirAbilityContext context)
        {
            return MultiAngleBarrageMath.StagingDistance(
                context.Config.MultiAngleBarrageMinimumAttackRadius.Value,
                context.Config.MultiAngleBarrageMaximumAttackRadius.Value,
                UnityEngine.Random.value);
        }

        /// <summary>
        /// A failure to add the trail is logged and leaves the flag false, so a later run tries
        /// again.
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
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir barrage trail failed: " + ex);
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

        private static FlightVector ToCore(Vector3 value)
        {
            return new FlightVector(value.x, value.y, value.z);
        }

        private static Vector3 ToUnity(in FlightVector value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Converts between world positions and curve coordinates centred on an anchor, so legs can
        /// be rebuilt around a target that moves.
        /// </summary>
        private static FlightVector ToCurve(Vector3 world, Vector3 anchor)
        {
            return ToCore(world - anchor);
        }

        private static Vector3 ToWorld(in FlightVector curve, Vector3 anchor)
        {
            return ToUnity(curve) + anchor;
        }

        /// <summary>
        /// Rejects a carrot that is not finite or lies farther from its anchor than range + 3×
        /// maximum attack radius + detour radius; range 30, radius 6 and detour 10 give a 58-unit
        /// bound.
        /// </summary>
        private static bool IsUsableCarrot(MjolnirAbilityContext context,
            Vector3 carrot, Vector3 anchor)
        {
            if (!MjolnirAbilityCommon.IsFinite(carrot))
            {
                return false;
            }

            // An authored leg stays close to its target by construction: the
            // swing cap bounds the middle control and the forward leash bounds
            // the landing. A destination outside that bound can only come from
            // corrupt arithmetic.
            float bound = context.Config.MultiAngleBarrageTargetRange.Value +
                          context.Config.MultiAngleBarrageMaximumAttackRadius.Value * 3f +
                          context.Config.MultiAngleBarrageDetourRadius.Value;
            if ((carrot - anchor).sqrMagnitude <= bound * bound)
            {
                return true;
            }

            context.Logger.LogError(
                "Mjolnir barrage steered " + Vector3.Distance(carrot, anchor).ToString("F0") +
                " m from its target, past the " + bound.ToString("F0") + " m " +
                "bound on an authored leg. Interrupting rather than flying it.");
            return false;
        }

        /// <summary>
        /// Resets every run field first, so calling it again is harmless: it re-clears state and
        /// returns before touching the actor. For a running barrage it removes the trail, releases
        /// crosshair control and, unless recall is declined, recalls the hammer only when it still
        /// belongs to the original owner. The recall is told whether the hammer is at least the
        /// summon distance away.
        /// </summary>
        private void Stop(MjolnirAbilityContext context, bool recallHammer = true)
        {
            bool wasRunning = running;
            Player originalOwner = owner;
            ResetFinisherLedger();
            running = false;
            owner = null;
            target = null;
            hasCurrentTargetProfile = false;
            currentTargetProfile = default(LargeEnemyProfile);
            phase = MultiAngleBarragePhase.Idle;
            firstAngleIndex = 0;
            strikesCompleted = 0;
            startedAt = 0f;
            phaseStartedAt = 0f;
            nextActionAt = 0f;
            currentAttackRadius = 0f;
            approachProgress = 0f;
            approachLength = 0f;
            hitStopUntil = 0f;
            overshootUntil = 0f;
            nextTetherAt = 0f;
            returningFromDetour = false;
            detourTargets.Clear();
            recentSecondaries.Clear();
            detourIndex = 0;
            if (!wasRunning)
            {
                return;
            }

            try
            {
                MjolnirWorldActor actor = context.Actor;
                if (actor == null || !actor)
                {
                    // Without an actor the trail cannot be removed, so the flag is only reset.
                    trailAttached = false;
                    return;
                }

                ReleaseTrail(actor);
                if (actor.IsCrosshairControlled)
                {
                    actor.StopCrosshairControl(false);
                }
                if (recallHammer && originalOwner != null && originalOwner &&
                    actor.Owner == originalOwner)
                {
                    actor.BeginRecall(
                        actor.DistanceToOwner >= context.Config.LightningSummonDistance.Value);
                }
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir barrage could not release the hammer: " + ex);
            }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        /// <summary>
        /// Ends the run but leaves the hammer where it is instead of recalling it.
        /// </summary>
        internal void StopForHandoff(MjolnirAbilityContext context)
        {
            Stop(context, recallHammer: false);
        }

        /// <summary>
        /// Every cancel reason ends the run the same way, with a recall.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context);
        }

        /// <summary>
        /// If Stop throws, the essential fields are cleared directly so the barrage cannot stay
        /// marked as running, and a suspended target is still released where possible.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning("Mjolnir barrage force cleanup failed: " + ex);
                running = false;
                owner = null;
                target = null;
                hasCurrentTargetProfile = false;
                currentTargetProfile = default(LargeEnemyProfile);
                trailAttached = false;
                detourTargets.Clear();
                phase = MultiAngleBarragePhase.Idle;
                try
                {
                    ResetFinisherLedger();
                }
                catch (Exception releaseEx)
                {
                    context.Logger.LogError(
                        "Mjolnir barrage could not release a suspended target: " + releaseEx);
                }
            }
        }
    }
}
