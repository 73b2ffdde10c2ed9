/*
 * Drives a line of lightning strikes that travels along the ground away from an origin point. A
 * StormLinePlan lists the segments, and StormLinePlanner decides how many are due at each elapsed
 * time. Every frame, TickSegments probes the ground at each newly due segment and queues it as a
 * pending rift with a warning lead time. It then resolves the rifts whose time has arrived into
 * damage and effects. The line ends early when the ground can't be found or the height change
 * breaks continuity. State is cleared once every queued rift has landed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Gameplay.Services;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class StormLineAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.stormline";
        private const float ProbeHeight = 3f;
        /// <summary>
        /// The probe starts 3 units above the sample and reaches 12 units down, so it finds ground
        /// between 3 above and 9 below the sample height.
        /// </summary>
        private const float ProbeDistance = 12f;

        private StormLinePlan plan;
        private StormLineSettings settings;
        private Player owner;
        private Vector3 origin;
        private Vector3 direction;
        /// <summary>
        /// Holds the ground height of the last segment that was queued. The next segment's height
        /// is compared against it to decide whether the line continues.
        /// </summary>
        private float previousHeight;
        private float started;
        /// <summary>
        /// Indexes the next segment in plan.Segments and counts the segments already queued.
        /// </summary>
        private int firedSegments;
        /// <summary>
        /// Set when the line must end early. Segments that are already pending still resolve.
        /// </summary>
        private bool stopped;

        public string Id => AbilityId;
        /// <summary>
        /// Only a non-null plan makes the ability active, and Clear sets it back to null.
        /// </summary>
        public bool IsActive => plan != null;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            return player != null && player && !IsActive && context.Config.EnableStormLine.Value
                && AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            // A second line while one is still running would rebuild plan.
            if (!context.Config.EnableStormLine.Value || IsActive)
            {
                return AbilityStartResult.Rejected;
            }
            AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
            if (refusal.HasValue)
            {
                return refusal.Value;
            }
            if (!context.Stamina.CanPay(player, context.Config.StormLineStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            // Flattened to the horizontal, falling back to the body's forward; refused only when
            // both are vertical.
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude < 0.001f)
            {
                look = player.transform.forward;
                look.y = 0f;
            }
            if (look.sqrMagnitude < 0.001f)
            {
                return AbilityStartResult.InvalidState;
            }
            // The line needs real ground under the player before it may start.
            Vector3 firstPoint = player.transform.position;
            if (!TryProbeGround(context, firstPoint, out float firstHeight))
            {
                context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
                return AbilityStartResult.InvalidState;
            }
            // Spacing, timing and step limits are fixed for the whole line; radius, damage,
            // stagger and knockback are read at each detonation.
            settings = new StormLineSettings(
                context.Config.StormLineLength.Value,
                context.Config.StormLineSpacing.Value,
                context.Config.StormLineSegmentInterval.Value,
                context.Config.StormLineMaximumStepUp.Value,
                context.Config.StormLineMaximumStepDown.Value,
                context.Config.StormLineCooldown.Value);
            // Paid only after the ground and direction checks, so a refused cast costs nothing.
            context.Stamina.Pay(player, context.Config.StormLineStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.StormLineCooldown.Value);
            plan = StormLinePlanner.Build(in settings);
            owner = player;
            origin = firstPoint;
            direction = look.normalized;
            previousHeight = firstHeight;
            started = Time.time;
            firedSegments = 0;
            stopped = false;
            // Drops rifts left from an earlier line before the new one starts.
            pendingRifts.Clear();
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

        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            if (modifierHeld && context.Input.IsDown(context.Input.ThrowRecall) && !IsActive)
            {
                Start(context);
            }
        }

        /// <summary>
        /// Moves the cast forward by one frame. Due segments are queued first and pending rifts are
        /// resolved second, so a rift with zero lead can land in the same frame it was queued.
        /// </summary>
        internal void TickSegments(MjolnirAbilityContext context)
        {
            StormLinePlan cast = plan;
            if (cast == null)
            {
                return;
            }
            Player player = owner;
            if (player == null || !player || player.IsDead() || player.IsTeleporting())
            {
                Clear();
                return;
            }
            int due = StormLinePlanner.CountDue(
                cast, Time.time - started, firedSegments);
            // Queues at most the number of due segments, in order. The loop stops at the end of
            // the plan or once a segment has stopped the line.
            for (int count = 0; count < due; count++)
            {
                if (firedSegments >= cast.Segments.Count || stopped)
                {
                    break;
                }
                QueueSegment(context, cast.Segments[firedSegments++]);
            }
            ResolvePending(context, player, cast.Segments.Count);
            if (stopped || firedSegments >= cast.Segments.Count)
            {
                // Cleanup waits until the queue is empty, so rifts already warned of still strike
                // after the line stops.
                if (pendingRifts.Count == 0)
                {
                    Clear();
                }
            }
        }

        /// <summary>
        /// Places one segment on the ground along the cast direction. Either failure marks the line
        /// stopped instead of skipping a segment, so the line never jumps over a gap.
        /// </summary>
        private void QueueSegment(MjolnirAbilityContext context, in StormLineSegment segment)
        {
            Vector3 sample = origin + (direction * segment.Distance);
            if (!TryProbeGround(context, sample, out float groundHeight))
            {
                stopped = true;
                return;
            }
            // The planner receives the previous and current ground heights, plus settings by
            // reference, to decide whether the line can cross this change in height.
            if (!StormLinePlanner.ContinuesAcross(previousHeight, groundHeight, ref settings))
            {
                stopped = true;
                return;
            }
            previousHeight = groundHeight;
            Vector3 point = new Vector3(sample.x, groundHeight, sample.z);
            // The strike lands after a warning lead derived from the segment interval.
            float lead = BossDerivedPresentationMath.StormLineTelegraphLead(
                settings.SegmentIntervalSeconds);
            pendingRifts.Add(new PendingRift(point, segment, Time.time + lead));
        }

        private void ResolvePending(MjolnirAbilityContext context, Player castOwner, int totalSegments)
        {
            // The index advances only past rifts that are not yet due. When a rift is removed, the
            // next one shifts into the same index.
            for (int index = 0; index < pendingRifts.Count;)
            {
                PendingRift rift = pendingRifts[index];
                if (rift.DueAt > Time.time)
                {
                    index++;
                    continue;
                }
                pendingRifts.RemoveAt(index);
                ResolveSegment(context, castOwner, rift.Point, rift.Segment, totalSegments);
            }
        }

        /// <summary>
        /// The rift is already removed from the queue when this runs, so a failure here loses that
        /// strike instead of retrying it. Damage and presentation use separate try blocks, so
        /// either can fail without the other.
        /// </summary>
        private static void ResolveSegment(
            MjolnirAbilityContext context, Player castOwner,
            Vector3 point, in StormLineSegment segment, int totalSegments)
        {
            try
            {
                // Damage and stagger are scaled by the segment's DamageShare. Radius and knockback
                // are not scaled.
                context.Impact.DamageDestructiblesAt(
                    castOwner, point, context.Config.StormLineRadius.Value,
                    context.Config.StormLineDamage.Value * segment.DamageShare, true,
                    context.Config.StormLineStagger.Value * segment.DamageShare,
                    context.Config.StormLineKnockback.Value, true);
            }
            catch (Exception exception)
            {
                context.Logger.LogError(
                    $"Mjolnir storm line segment {segment.Index} failed after being consumed: {exception}");
            }
            try
            {
                MjolnirEffects.CreateThunderRiftImpact(
                    point, context.Config.StormLineRadius.Value,
                    segment.Index, totalSegments, context.Config);
                MjolnirAudio.Play(
                    MjolnirSoundCue.StormLine, point, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir storm line presentation failed: {exception}");
            }
        }

        private static bool TryProbeGround(
            MjolnirAbilityContext context, Vector3 sample, out float height)
        {
            Vector3 origin = new Vector3(
                sample.x, sample.y + ProbeHeight, sample.z);
            RaycastHit[] hits = context.Impact.QueryLightningRay(
                origin, Vector3.down, ProbeDistance, out int hitCount);
            float nearest = float.MaxValue;
            height = 0f;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = hits[index];
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.25f
                    || hit.collider.isTrigger
                    || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                nearest = hit.distance; height = hit.point.y;
            }
            return nearest < float.MaxValue;
        }

        private readonly List<PendingRift> pendingRifts = new List<PendingRift>();

        /// <summary>
        /// A rift that has been queued but not yet struck: the ground point, the segment it came
        /// from, and the time it is due to land.
        /// </summary>
        private readonly struct PendingRift
        {
            internal PendingRift(Vector3 point, StormLineSegment segment, float dueAt)
            {
                Point = point; Segment = segment; DueAt = dueAt;
            }

            internal Vector3 Point { get; }
            internal StormLineSegment Segment { get; }
            internal float DueAt { get; }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime) => TickSegments(context);
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) => Clear();

        /// <summary>
        /// Resets every field of the cast and drops any pending rifts, so a later cast starts from
        /// a clean state.
        /// </summary>
        private void Clear()
        {
            plan = null; owner = null; origin = direction = Vector3.zero;
            previousHeight = started = 0f; firedSegments = 0; stopped = false;
            pendingRifts.Clear();
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm line force cleanup failed: {exception}");
                Clear();
            }
        }
    }
}
