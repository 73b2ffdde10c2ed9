/*
 * Casts a line of ground rifts forward from the player along the flattened look direction. Start
 * runs the gates, the stamina check and a ground probe under the player, then pays stamina, starts
 * the cooldown, builds a segment plan from config and records the origin, direction and start
 * time. Each Tick, TickSegments asks the planner how many segments are due, probes the ground for
 * each one in order and queues it with a telegraph delay, while ResolvePending detonates the
 * queued rifts whose time has come. A failed probe or a step that is too steep ends the line
 * early, and all state clears once nothing is left pending. A non-null plan is what marks the
 * ability as active.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class StormLineAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.stormline";
        /// <summary>
        /// The probe starts 3 units above the sample and reaches 12 down, so ground is found from 3
        /// units above to 9 units below the sample's height.
        /// </summary>
        private const float ProbeHeight = 3f;
        private const float ProbeDistance = 12f;

        /// <summary>
        /// Setting this starts the line and clearing it ends the line; while it is non-null,
        /// IsActive refuses any new cast.
        /// </summary>
        private ValheimMjolnir.Core.Gameplay.StormLinePlan plan;
        /// <summary>
        /// Kept after Start because QueueSegment reads the segment interval from it and passes it
        /// to ContinuesAcross by ref.
        /// </summary>
        private ValheimMjolnir.Core.Gameplay.StormLineSettings settings;
        private Player owner;
        private UnityEngine.Vector3 origin;
        private UnityEngine.Vector3 direction;
        /// <summary>
        /// Height of the last accepted segment, compared against the next probe to enforce the
        /// step-up and step-down limits.
        /// </summary>
        private float previousHeight;
        /// <summary>
        /// The cast time; CountDue is given the seconds elapsed since this moment.
        /// </summary>
        private float started;
        /// <summary>
        /// Index of the next segment to queue. It counts segments that have been consumed, not
        /// detonations, so a segment that failed its probe is still counted.
        /// </summary>
        private int firedSegments;
        /// <summary>
        /// Once set, no further segments are queued, but rifts that are already pending still
        /// resolve.
        /// </summary>
        private bool stopped;

        // Segments whose ground height has been committed but whose detonation
        // time has not yet elapsed. Resolved by Tick.
        private readonly List<PendingRift> pendingRifts = new List<PendingRift>();

        public string Id => AbilityId;

        // While a line is unrolling, further casts are refused rather
        // than starting a second line that would overwrite `plan`.
        public bool IsActive => plan is not null;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player is null || !player || IsActive || !context.Config.EnableStormLine.Value) { return false; }
            return AbilityGate.CanStart(context, player, AbilityId, player.RightItem, requireOwnership: true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player is null || !player) { return AbilityStartResult.InvalidState; }
            if (!context.Config.EnableStormLine.Value) { return AbilityStartResult.Rejected; }

            // A second line while one is still running would rebuild `plan`.
            if (IsActive) { return AbilityStartResult.Rejected; }

            AbilityStartResult? gate = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, requireOwnership: true, requireReady: true);
            if (gate is { } refused) { return refused; }

            if (!context.Stamina.CanPay(player, context.Config.StormLineStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            // The look direction is flattened to the horizontal. If it is nearly vertical, the
            // player's forward vector is used instead. If both are vertical, the cast fails before
            // anything is paid.
            UnityEngine.Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude < 0.001f) { look = player.transform.forward; look.y = 0f; }
            if (look.sqrMagnitude < 0.001f) { return AbilityStartResult.InvalidState; }

            // The line needs real ground under the player before it may start.
            UnityEngine.Vector3 firstPoint = player.transform.position;
            // This ground check runs before stamina is paid or the cooldown starts, so a refused
            // cast costs nothing.
            if (!TryProbeGround(context, firstPoint, out float firstHeight))
            {
                context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
                return AbilityStartResult.InvalidState;
            }

            settings = new ValheimMjolnir.Core.Gameplay.StormLineSettings(
                context.Config.StormLineLength.Value,
                context.Config.StormLineSpacing.Value,
                context.Config.StormLineSegmentInterval.Value,
                context.Config.StormLineMaximumStepUp.Value,
                context.Config.StormLineMaximumStepDown.Value,
                context.Config.StormLineCooldown.Value);

            // Stamina is paid and the cooldown starts only after every check above has passed.
            context.Stamina.Pay(player, context.Config.StormLineStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.StormLineCooldown.Value);

            plan = ValheimMjolnir.Core.Gameplay.StormLinePlanner.Build(ref settings);
            owner = player;
            origin = firstPoint;
            direction = look.normalized;
            previousHeight = firstHeight;
            started = UnityEngine.Time.time;
            firedSegments = 0;
            stopped = false;
            // Drops any rifts left over from an earlier line, so the new plan starts with an empty
            // queue.
            pendingRifts.Clear();

            // Feedback failures are only logged. The line has already been committed, so Started
            // is still returned.
            try
            {
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(70f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm line cast feedback failed: {exception}");
            }

            return AbilityStartResult.Started;
        }

        // Starts the line when the throw/recall binding is pressed with the modifier held.
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            // Needs the modifier and a fresh ThrowRecall press. The IsActive check keeps a running
            // line from reaching Start, which would reject it anyway.
            if (modifierHeld && context.Input.IsDown(context.Input.ThrowRecall) && !IsActive) { Start(context); }
        }

        // Each due segment's ground height is probed when its time elapses; the
        // detonation is deferred by a telegraph lead so the player sees the rift
        // forming before it strikes. A probe miss or a step past the allowed
        // height change stops the rest of the line.
        internal void TickSegments(MjolnirAbilityContext context)
        {
            ValheimMjolnir.Core.Gameplay.StormLinePlan currentPlan = plan;
            if (currentPlan is null) { return; }

            Player castOwner = owner;
            // If the owner is gone, dead or teleporting, Clear throws away any pending rifts
            // without detonating them.
            if (castOwner is null || !castOwner || castOwner.IsDead() || castOwner.IsTeleporting()) { Clear(); return; }

            // The loop queues no more than the segments that remain and stops as soon as a segment
            // sets stopped. For example, if CountDue returns 3 with only 2 segments left, only 2
            // are queued.
            int due = ValheimMjolnir.Core.Gameplay.StormLinePlanner.CountDue(currentPlan, UnityEngine.Time.time - started, firedSegments);
            for (int step = 0; step < due && firedSegments < currentPlan.Segments.Count && !stopped; step++)
            {
                ValheimMjolnir.Core.Gameplay.StormLineSegment segment = currentPlan.Segments[firedSegments++];
                QueueSegment(context, segment);
            }

            // This runs on every tick even after the line has stopped, so rifts queued earlier
            // still strike.
            ResolvePending(context, castOwner, currentPlan.Segments.Count);

            // Clear only once every queued detonation has actually fired.
            if ((stopped || firedSegments >= currentPlan.Segments.Count) && pendingRifts.Count == 0) { Clear(); }
        }

        // Probes the ground for one segment and, on a valid probe, records it as
        // pending rather than detonating immediately.
        private void QueueSegment(MjolnirAbilityContext context, in ValheimMjolnir.Core.Gameplay.StormLineSegment segment)
        {
            // The direction has no vertical part, so the sample keeps the origin's height, and the
            // probe finds ground relative to where the player stood.
            UnityEngine.Vector3 sample = origin + direction * segment.Distance;
            if (!TryProbeGround(context, sample, out float height)) { stopped = true; return; }
            // When the step limit fails, previousHeight keeps the last good height and the line
            // stops here.
            if (!ValheimMjolnir.Core.Gameplay.StormLinePlanner.ContinuesAcross(previousHeight, height, ref settings)) { stopped = true; return; }
            previousHeight = height;

            // The rift is placed on the probed surface, not at the sample height.
            UnityEngine.Vector3 point = new UnityEngine.Vector3(sample.x, height, sample.z);
            float lead = ValheimMjolnir.Core.Gameplay.BossDerivedPresentationMath
                .StormLineTelegraphLead(settings.SegmentIntervalSeconds);
            pendingRifts.Add(new PendingRift(point, segment, UnityEngine.Time.time + lead));
        }

        private void ResolvePending(MjolnirAbilityContext context, Player castOwner, int totalSegments)
        {
            // The index only advances when an entry is kept, because RemoveAt shifts the later
            // entries down.
            for (int index = 0; index < pendingRifts.Count;)
            {
                PendingRift pending = pendingRifts[index];
                // A rift whose due time equals the current time resolves now.
                if (pending.DueAt > UnityEngine.Time.time) { index++; continue; }

                pendingRifts.RemoveAt(index);
                ResolveSegment(context, castOwner, pending.Point, pending.Segment, totalSegments);
            }
        }

        // Executes the deferred detonation: damage at the point, then the rift
        // effect and sound.
        private static void ResolveSegment(MjolnirAbilityContext context, Player castOwner, UnityEngine.Vector3 point, in ValheimMjolnir.Core.Gameplay.StormLineSegment segment, int totalSegments)
        {
            try
            {
                // Damage and stagger are scaled by the segment's DamageShare, but knockback is
                // not. For example, a damage of 40 with a share of 0.5 deals 20.
                context.Impact.DamageDestructiblesAt(castOwner, point, context.Config.StormLineRadius.Value, context.Config.StormLineDamage.Value * segment.DamageShare,
                    true, context.Config.StormLineStagger.Value * segment.DamageShare, context.Config.StormLineKnockback.Value, mjolnirDamage: true, lightning: false, options: default);
            }
            catch (Exception exception)
            {
                // The rift was already removed from the queue, so a failure is logged and never
                // retried.
                context.Logger.LogError($"Mjolnir storm line segment {segment.Index} failed after being consumed: {exception}");
            }

            // Presentation has its own try, so the effects and sound still play even if the damage
            // step threw.
            try
            {
                MjolnirEffects.CreateThunderRiftImpact(point, context.Config.StormLineRadius.Value, segment.Index, totalSegments, context.Config);
                MjolnirAudio.Play(MjolnirSoundCue.ThunderRiftImpact, point, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm line presentation failed: {exception}");
            }
        }

        // Casts down from above the sample and takes the nearest walkable,
        // non-trigger surface that is not part of a character.
        private static bool TryProbeGround(MjolnirAbilityContext context, UnityEngine.Vector3 sample, out float height)
        {
            UnityEngine.Vector3 origin = new UnityEngine.Vector3(sample.x, sample.y + ProbeHeight, sample.z);
            UnityEngine.RaycastHit[] hits = context.Impact.QueryLightningRay(origin, UnityEngine.Vector3.down, ProbeDistance, out int count);

            float nearest = float.MaxValue;
            height = 0f;
            for (int index = 0; index < count; index++)
            {
                UnityEngine.RaycastHit hit = hits[index];
                // Skips empty colliders, farther hits, triggers and faces with a normal y below
                // 0.25, which are too steep to count as walkable. The loop keeps the nearest
                // remaining hit.
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.25f || hit.collider.isTrigger) { continue; }
                // Another character standing under the probe is not ground.
                if (hit.collider.GetComponentInParent<Character>() != null) { continue; }

                nearest = hit.distance;
                height = hit.point.y;
            }

            // Returns false when no hit qualified, and height is left at 0 in that case.
            return nearest < float.MaxValue;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            TickSegments(context);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        /// <summary>
        /// Cancelling does not detonate pending rifts. Clear also leaves the cooldown started in
        /// Start untouched.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) { Clear(); }

        private void Clear()
        {
            plan = null;
            owner = null;
            origin = UnityEngine.Vector3.zero;
            direction = UnityEngine.Vector3.zero;
            previousHeight = 0f;
            started = 0f;
            firedSegments = 0;
            stopped = false;
            pendingRifts.Clear();
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            // Cancel only calls Clear, so the fallback simply retries Clear after logging the
            // failure.
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm line force cleanup failed: {exception}");
                Clear();
            }
        }

        // A committed but not-yet-detonated rift segment: the probed position,
        // the segment and the time it is due to strike.
        private readonly struct PendingRift
        {
            internal PendingRift(UnityEngine.Vector3 point, ValheimMjolnir.Core.Gameplay.StormLineSegment segment, float dueAt)
            {
                Point = point;
                Segment = segment;
                DueAt = dueAt;
            }

            internal UnityEngine.Vector3 Point { get; }
            internal ValheimMjolnir.Core.Gameplay.StormLineSegment Segment { get; }
            internal float DueAt { get; }
        }
    }
}
