/*
 * Runs two timed hammer powers around the player, both built from phantom hammers taken from a
 * pool. In the orbit power, the phantoms circle the player alongside the real sentry hammer and
 * dive at targets one at a time. In the clone storm, the phantoms form a wing formation, fly at
 * assigned targets and may hop to a secondary target, after which the real hammer strikes and
 * every recorded impact point detonates. StartOrbit or StartCloneStorm resets the sequence and
 * fills activePhantoms, and Tick must then be called each frame; it dispatches on State, with
 * every phase timed against Time.time. Both powers end in Recovering, which calls Reset after 0.4
 * s to return every phantom to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry
{
    internal sealed class SentryPowerSequence
    {
        /// <summary>
        /// Gates Tick. It is set true by both start methods and set false only by Reset.
        /// </summary>
        internal bool IsSequenceActive { get; private set; }
        /// <summary>
        /// Orbit runs OrbitStarting, OrbitActive, OrbitFinisher, Recovering; clone storm runs
        /// CloneStormStarting, CloneStormActive, CloneStormFinisher, Recovering; Idle only outside
        /// a sequence.
        /// </summary>
        internal SentryPowerState State { get; private set; } = SentryPowerState.Idle;

        private readonly MjolnirConfig config;
        private readonly PhantomHammerPool pool;
        /// <summary>
        /// Phantoms owned by the current sequence, all handed back through pool.Release in Reset.
        /// In the clone storm the list order is also the launch order.
        /// </summary>
        private readonly List<PhantomHammer> activePhantoms = new List<PhantomHammer>(12);
        /// <summary>
        /// Instance IDs of characters currently being dived at in the orbit. They are passed as an
        /// exclusion set to GetBestSingleTarget so two dives do not pick the same character, and an
        /// ID is removed when its phantom rejoins the ring.
        /// </summary>
        private readonly HashSet<int> activeTargetIds = new HashSet<int>();
        /// <summary>
        /// Collects the impact point of every clone hop, whether or not a character was hit, so
        /// that all of them can be detonated when the real hammer lands.
        /// </summary>
        private readonly List<Vector3> trailDetonationPoints = new List<Vector3>();
        
        /// <summary>
        /// Phase clock. It is restarted on entering Recovering so the 0.4 s recovery window is
        /// measured from the finisher, not from the start.
        /// </summary>
        private float sequenceStartedAt;
        /// <summary>
        /// Earliest time for the next orbit dive attempt.
        /// </summary>
        private float nextOrbitDiveAt;
        /// <summary>
        /// Earliest time for the next clone launch.
        /// </summary>
        private float nextCloneLaunchAt;
        /// <summary>
        /// Count of clones launched so far, which is also the activePhantoms index of the next
        /// clone to launch.
        /// </summary>
        private int clonesLaunched;
        /// <summary>
        /// Primary and secondary targets per clone, indexed by the clone's SlotIndex.
        /// </summary>
        private List<CloneTargetAssignment> cloneAssignments;

        // Real Hammer Final Strike Parameters
        private float realHammerStrikeStartedAt;
        /// <summary>
        /// Captured once in TriggerRealHammerFinalStrike: the start pose, aim point and target used
        /// by the windup and flight in TickRealHammerStrike.
        /// </summary>
        private Vector3 realHammerStartPos;
        private Quaternion realHammerStartRot;
        private Vector3 realHammerTargetPos;
        private Character realHammerTarget;
        /// <summary>
        /// Stops the final strike from being triggered again, because the all-finished check runs
        /// on every clone storm tick.
        /// </summary>
        private bool realHammerFired;
        /// <summary>
        /// Makes sure the landing damage and trail detonations are applied only once.
        /// </summary>
        private bool trailsDetonated;
        /// <summary>
        /// Damage passed to StartCloneStorm. A value of zero or less makes the strike fall back to
        /// the config value.
        /// </summary>
        private float activeFinisherDamage;
        private float activeDetonationDamage;
        /// <summary>
        /// Passed to AbilityMath.SentrySpectralDamage. It is forced true when at least 5 phantoms
        /// actually spawned.
        /// </summary>
        private bool isMaxHammers;

        internal SentryPowerSequence(MjolnirConfig config, PhantomHammerPool pool)
        {
            this.config = config;
            this.pool = pool;
        }

        internal void StartOrbit(Player player, MjolnirSentryController sentry, int phantomCount, bool isMaxHammers, SentryEitrController eitrController = null, SentryHuginProgression huginProgression = null, float worthiness = 0f)
        {
            // Reset first so any phantoms from an earlier sequence go back to the pool before new
            // ones are taken.
            Reset();
            IsSequenceActive = true;
            this.isMaxHammers = isMaxHammers;
            State = SentryPowerState.OrbitStarting;
            sequenceStartedAt = Time.time;

            // Requests are clamped to 2..8 (10 becomes 8), but a failed Eitr payment or an empty
            // pool can still leave fewer phantoms, even none.
            phantomCount = Mathf.Clamp(phantomCount, 2, 8);
            // With no sentry root, phantoms appear 1.8 units above the player.
            Vector3 hammerPos = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.8f;

            for (int i = 0; i < phantomCount; i++)
            {
                // Each phantom costs one manifestation payment, and the first failed payment stops
                // spawning the rest.
                if (eitrController != null && !eitrController.TryPayForManifestation(player))
                    break; // Stop if out of Eitr

                // Acquire can return null; that slot is skipped and the loop moves on to the next
                // phantom.
                PhantomHammer phantom = pool.Acquire();
                if (phantom != null)
                {
                    // Slots start at 1 because slot 0 of the orbit ring belongs to the real
                    // hammer. With 3 phantoms the slots are 1, 2 and 3 on a ring of 4.
                    phantom.SlotIndex = activePhantoms.Count + 1;
                    phantom.Transform.position = hammerPos;
                    phantom.Transform.rotation = sentry.RootTransform != null ? sentry.RootTransform.rotation : Quaternion.identity;
                    phantom.State = PhantomState.Spawning;
                    phantom.StateTimer = Time.time;
                    phantom.Duration = 0.35f;
                    activePhantoms.Add(phantom);
                    // Progression is told the running count after each successful spawn, for
                    // example 1, then 2, then 3.
                    huginProgression?.OnManifestationCountReached(player, worthiness, activePhantoms.Count);
                }
            }

            // Five or more real phantoms upgrade the damage to max-hammers; otherwise the caller's
            // flag stands.
            this.isMaxHammers = activePhantoms.Count >= 5 || isMaxHammers;

            if (sentry.Anchor != null)
            {
                MjolnirEffects.CreateSilentLightningBolt(hammerPos, hammerPos + Vector3.up * 1.5f, config, 0.8f);
                sentry.Glow?.Surge(1.6f);
            }

            MjolnirAudio.Play(MjolnirSoundCue.Strike, hammerPos, config, 0.7f);
            // The first dive comes at 0.6 s, which is 0.25 s after the 0.35 s spawning phase ends.
            nextOrbitDiveAt = Time.time + 0.6f; // Short delay before first strike
        }

        internal void StartCloneStorm(Player player, MjolnirSentryController sentry, int cloneCount, bool isMaxHammers, float finisherDamage, float detonationDamage, SentryEitrController eitrController = null, SentryHuginProgression huginProgression = null, float worthiness = 0f)
        {
            Reset();
            IsSequenceActive = true;
            this.isMaxHammers = isMaxHammers;
            State = SentryPowerState.CloneStormStarting;
            sequenceStartedAt = Time.time;
            clonesLaunched = 0;
            trailsDetonated = false;
            realHammerFired = false;
            activeFinisherDamage = finisherDamage;
            activeDetonationDamage = detonationDamage;
            // 1..16 clones are requested; as in the orbit, payment or the pool may cut this short.
            cloneCount = Mathf.Clamp(cloneCount, 1, 16);

            float formationRadius = config.CloneStormFormationRadius.Value;
            float formationAngle = config.CloneStormFormationAngle.Value;
            Vector3 playerPos = player.transform.position;
            Vector3 playerFwd = player.transform.forward;
            // Forward is flattened so formation offsets and clone facing lie in the horizontal
            // plane.
            playerFwd.y = 0f;
            playerFwd.Normalize();

            // Targets are distributed before spawning. The list can be shorter than cloneCount,
            // and clones beyond its end get no target.
            cloneAssignments = SentryTargeting.DistributeTargets(player, playerPos, config.SentryPowerTargetRadius.Value, cloneCount);

            // Spawn clones in V-shaped wings formation behind/above player
            for (int i = 0; i < cloneCount; i++)
            {
                if (eitrController != null && !eitrController.TryPayForManifestation(player))
                    break;

                PhantomHammer clone = pool.Acquire();
                if (clone != null)
                {
                    // Spreads clones evenly along the wing. With 5 clones t is 0, 0.25, 0.5, 0.75
                    // and 1; a single clone gets 0.5, which centres it.
                    float t = cloneCount > 1 ? (float)i / (cloneCount - 1) : 0.5f;
                    // Range from -angle to +angle
                    float side = Mathf.Lerp(-formationAngle, formationAngle, t);
                    
                    // Slightly staggered height and depth for the wings
                    float depthOffset = formationRadius + Mathf.Sin(t * Mathf.PI) * 1.1f;
                    // The offset points behind the player and is turned by side degrees around up.
                    // The middle clone sits furthest back, for example formationRadius 3 gives a
                    // depth of 4.1 in the centre and 3 at the tips.
                    Vector3 offset = Quaternion.AngleAxis(side, Vector3.up) * (-playerFwd * depthOffset);
                    // Height replaces y: 1.4 at the wing tips and 1.85 in the centre.
                    offset.y = 1.4f + Mathf.Sin(t * Mathf.PI) * 0.45f;

                    // Here the slots are 0-based because there is no real hammer slot. A clone's
                    // slot equals its index in activePhantoms, and TickCloneFlight uses it to look
                    // up the secondary target.
                    clone.SlotIndex = activePhantoms.Count;
                    clone.Transform.position = playerPos + offset;
                    clone.Transform.rotation = Quaternion.LookRotation(playerFwd, Vector3.up);
                    clone.State = PhantomState.Forming;
                    clone.StateTimer = Time.time;
                    clone.Duration = 0.65f;

                    // The assignment is matched by position in activePhantoms, so a null Acquire
                    // shifts later clones onto earlier assignments.
                    if (cloneAssignments.Count > activePhantoms.Count)
                        clone.Target = cloneAssignments[activePhantoms.Count].Primary;

                    activePhantoms.Add(clone);
                    huginProgression?.OnManifestationCountReached(player, worthiness, activePhantoms.Count);
                }
            }

            this.isMaxHammers = activePhantoms.Count >= 5 || isMaxHammers;

            // Lightning links between clones
            for (int i = 0; i < activePhantoms.Count - 1; i++)
            {
                MjolnirEffects.CreateSilentLightningBolt(activePhantoms[i].Transform.position, activePhantoms[i + 1].Transform.position, config, 0.5f);
            }

            if (sentry.Anchor != null)
            {
                MjolnirEffects.CreateSilentLightningBolt(playerPos + Vector3.up * 2.2f, sentry.Anchor.position, config, 0.9f);
                sentry.Glow?.Surge(1.8f);
            }

            MjolnirAudio.Play(MjolnirSoundCue.Strike, playerPos + Vector3.up * 2f, config, 0.9f);
            MjolnirEffects.Shake(playerPos, 18f, 0.4f, config);
            // 0.65 s matches the clones' Forming duration and the 0.65 s threshold in
            // TickCloneStorm.
            nextCloneLaunchAt = Time.time + 0.65f; // Wait for formation
        }

        /// <summary>
        /// Does nothing when no sequence is active. Idle has no case, so a stray Idle state also
        /// does nothing.
        /// </summary>
        internal void Tick(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            if (!IsSequenceActive)
                return;

            switch (State)
            {
                case SentryPowerState.OrbitStarting:
                case SentryPowerState.OrbitActive:
                case SentryPowerState.OrbitFinisher:
                    TickOrbit(player, context, sentry, deltaTime);
                    break;
                case SentryPowerState.CloneStormStarting:
                case SentryPowerState.CloneStormActive:
                case SentryPowerState.CloneStormFinisher:
                    TickCloneStorm(player, context, sentry, deltaTime);
                    break;
                case SentryPowerState.Recovering:
                    TickRecovering(player, sentry, deltaTime);
                    break;
            }
        }

        #region Thunder God Orbit

        /// <summary>
        /// Moves the ring, the real hammer and any dives each frame, and switches from the starting
        /// phase to the active phase and then to the finisher by elapsed time.
        /// </summary>
        private void TickOrbit(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            float elapsed = Time.time - sequenceStartedAt;
            float activeDuration = config.ThunderGodOrbitDuration.Value;

            // When the 0.35 s spawn window ends, every phantom is switched to Orbiting at once,
            // including any that are still settling.
            if (State == SentryPowerState.OrbitStarting && elapsed >= 0.35f)
            {
                State = SentryPowerState.OrbitActive;
                for (int i = 0; i < activePhantoms.Count; i++)
                    activePhantoms[i].State = PhantomState.Orbiting;
            }

            // Elapsed counts from the sequence start, so the configured duration includes the
            // spawn window. The early return skips this frame's ring update.
            if (State == SentryPowerState.OrbitActive && elapsed >= activeDuration)
            {
                TriggerOrbitFinisher(player, context, sentry);
                return;
            }

            // Update orbiting ring and dives
            Vector3 center = player.transform.position;
            float radius = config.ThunderGodOrbitRadius.Value;
            float speed = config.ThunderGodOrbitSpeed.Value;
            // The ring is split evenly among the phantoms plus the real hammer.
            int totalSlots = activePhantoms.Count + 1; // include real hammer slot

            // Real hammer in slot 0
            if (sentry.RootTransform != null)
            {
                Vector3 pos0 = CalculateOrbitPosition(center, 0, totalSlots, radius, speed, Time.time);
                Vector3 tangent0 = CalculateOrbitTangent(0, totalSlots, speed, Time.time);
                // The factor 1 - exp(-12·dt) gives smoothing that does not depend on frame rate.
                // At 60 fps it is about 0.18 of the remaining gap per frame.
                sentry.RootTransform.position = Vector3.Lerp(sentry.RootTransform.position, pos0, 1f - Mathf.Exp(-12f * deltaTime));
                // The hammer faces along its direction of travel, pitched 15 degrees.
                if (tangent0.sqrMagnitude > 0.01f)
                    sentry.RootTransform.rotation = Quaternion.Slerp(sentry.RootTransform.rotation, Quaternion.LookRotation(tangent0, Vector3.up) * Quaternion.Euler(15f, 0f, 0f), 1f - Mathf.Exp(-10f * deltaTime));
            }

            // Launch dives
            if (State == SentryPowerState.OrbitActive && Time.time >= nextOrbitDiveAt)
            {
                // The timer advances before the launch, so if no phantom is orbiting or no target
                // is found, the next attempt still waits a full interval.
                nextOrbitDiveAt = Time.time + config.ThunderGodOrbitDiveInterval.Value;
                LaunchOrbitDive(player, center);
            }

            // Update phantoms
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer p = activePhantoms[i];
                switch (p.State)
                {
                    case PhantomState.Spawning:
                    case PhantomState.Orbiting:
                    {
                        // Spawning phantoms already follow their ring slot, so they fan out from
                        // the spawn point during the 0.35 s window.
                        Vector3 pos = CalculateOrbitPosition(center, p.SlotIndex, totalSlots, radius, speed, Time.time);
                        Vector3 tangent = CalculateOrbitTangent(p.SlotIndex, totalSlots, speed, Time.time);
                        p.Transform.position = Vector3.Lerp(p.Transform.position, pos, 1f - Mathf.Exp(-12f * deltaTime));
                        if (tangent.sqrMagnitude > 0.01f)
                            p.Transform.rotation = Quaternion.LookRotation(tangent, Vector3.up) * Quaternion.Euler(15f, 0f, 0f);
                        break;
                    }
                    case PhantomState.Diving:
                        TickDive(p, player, context, deltaTime);
                        break;
                    case PhantomState.Returning:
                    {
                        Vector3 ringPos = CalculateOrbitPosition(center, p.SlotIndex, totalSlots, radius, speed, Time.time);
                        // Returning is a linear move from the impact point toward the moving ring
                        // slot over Duration, with a floor of 0.1 s. Lerp clamps any Progress
                        // above 1.
                        p.Progress += deltaTime / Mathf.Max(p.Duration, 0.1f);
                        p.Transform.position = Vector3.Lerp(p.StartPosition, ringPos, p.Progress);
                        if (p.Progress >= 1f)
                        {
                            p.State = PhantomState.Orbiting;
                            p.ClearTrail();
                            // Freeing the ID lets a later dive choose this character again.
                            if (p.TargetInstanceId != 0)
                            {
                                activeTargetIds.Remove(p.TargetInstanceId);
                                p.TargetInstanceId = 0;
                            }
                            p.Target = null;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the first Orbiting phantom in list order at the best target that no other dive is
        /// already chasing.
        /// </summary>
        private void LaunchOrbitDive(Player player, Vector3 center)
        {
            PhantomHammer p = null;
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                if (activePhantoms[i].State == PhantomState.Orbiting)
                {
                    p = activePhantoms[i];
                    break;
                }
            }
            if (p == null)
                return;

            Character target = SentryTargeting.GetBestSingleTarget(player, center, config.SentryPowerTargetRadius.Value, activeTargetIds);
            if (target == null)
                return;

            // The Unity instance ID serves as the key in activeTargetIds.
            int id = target.GetInstanceID();
            activeTargetIds.Add(id);

            p.Target = target;
            p.TargetInstanceId = id;
            p.State = PhantomState.Diving;
            p.StartPosition = p.Transform.position;
            p.TargetPosition = target.GetCenterPoint();

            Vector3 toTarget = p.TargetPosition - p.StartPosition;
            // The Bezier control point sits 1.5 units behind the player's facing and 1.8 units up,
            // so the dive arcs up and over before coming down.
            p.ControlPosition = p.StartPosition - player.transform.forward * 1.5f + Vector3.up * 1.8f;

            float dist = toTarget.magnitude;
            // Duration is distance divided by dive speed (at least 1), clamped to 0.28..0.65 s.
            // For example, 10 m at speed 20 takes 0.5 s, while 3 m would take 0.15 s and is raised
            // to 0.28 s.
            p.Duration = Mathf.Clamp(dist / Mathf.Max(config.ThunderGodOrbitDiveSpeed.Value, 1f), 0.28f, 0.65f);
            p.Progress = 0f;
            p.SetTrailActive(true);
            MjolnirAudio.Play(MjolnirSoundCue.Charge, p.StartPosition, config, 0.8f);
        }

        private void TickDive(PhantomHammer phantom, Player player, MjolnirAbilityContext context, float deltaTime)
        {
            // The 0.05 s floor avoids dividing by a zero duration.
            phantom.Progress += deltaTime / Mathf.Max(phantom.Duration, 0.05f);
            float t = Mathf.Clamp01(phantom.Progress);

            // Track target
            if (phantom.Target != null && phantom.Target && !phantom.Target.IsDead())
                phantom.TargetPosition = phantom.Target.GetCenterPoint();

            // Quadratic Bezier curve
            float inv = 1f - t;
            Vector3 prev = phantom.Transform.position;
            // Quadratic Bezier: (1-t)²·start + 2(1-t)t·control + t²·target. At t = 0.5 the result
            // is 0.25 start + 0.5 control + 0.25 target.
            Vector3 pos = (inv * inv * phantom.StartPosition) + (2f * inv * t * phantom.ControlPosition) + (t * t * phantom.TargetPosition);
            phantom.Transform.position = pos;
            // Facing comes from this frame's displacement, and very small moves are skipped to
            // avoid a zero look direction.
            Vector3 dir = pos - prev;
            if (dir.sqrMagnitude > 0.001f)
                phantom.Transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);

            // Because t is clamped, it reaches exactly 1 on the frame Progress passes 1. The
            // impact switches the phantom to Returning, so it fires once per dive.
            if (t >= 1f)
            {
                ApplyOrbitImpact(phantom, player, context);
            }
        }

        /// <summary>
        /// Damage is derived from the target's max health and the max-hammers flag. The effects
        /// play even if the target died during the dive.
        /// </summary>
        private void ApplyOrbitImpact(PhantomHammer phantom, Player player, MjolnirAbilityContext context)
        {
            Vector3 impactPos = phantom.TargetPosition;
            if (phantom.Target != null && phantom.Target && !phantom.Target.IsDead())
            {
                float damage = AbilityMath.SentrySpectralDamage(phantom.Target.GetMaxHealth(), isMaxHammers);
                context.Impact.DamageCharacter(player, phantom.Target, impactPos, damage, 0f, 0f, true, 25f);
            }

            MjolnirEffects.CreateAreaLightningImpact(impactPos, config, 0.7f);
            MjolnirLighting.Flash(impactPos, 0.35f, 0.2f, config, 6);
            MjolnirAudio.Play(MjolnirSoundCue.Impact, impactPos, config, 1f);

            // The return starts from the impact point; the target ID is released only when the
            // phantom arrives back on the ring.
            phantom.State = PhantomState.Returning;
            phantom.StartPosition = impactPos;
            phantom.Progress = 0f;
            phantom.Duration = 0.35f;
        }

        /// <summary>
        /// Sets every phantom to Recombining toward the hammer and applies the finisher damage to
        /// destructibles in the configured radius. TickOrbit does not move Recombining phantoms;
        /// during Recovering, TickRecovering pulls them to the sentry instead.
        /// </summary>
        private void TriggerOrbitFinisher(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry)
        {
            State = SentryPowerState.OrbitFinisher;
            Vector3 hammerPos = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.8f;

            // Recombine instantly
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer p = activePhantoms[i];
                p.State = PhantomState.Recombining;
                p.StartPosition = p.Transform.position;
                p.TargetPosition = hammerPos;
                p.Progress = 0f;
                p.Duration = 0.28f;
                p.SetTrailActive(true);
            }

            MjolnirAudio.Play(MjolnirSoundCue.Strike, hammerPos, config, 1.2f);
            MjolnirEffects.Shake(hammerPos, 28f, 1.1f, config);
            MjolnirEffects.CreateAreaLightningImpact(hammerPos, config, 1.6f);
            sentry.Glow?.Surge(2.5f);

            float finisherRadius = config.ThunderGodOrbitFinisherRadius.Value;
            float finisherDamage = config.ThunderGodOrbitFinisherDamage.Value;
            context.Impact.DamageDestructiblesAt(player, hammerPos, finisherRadius, finisherDamage, true, 60f, 100f, true);

            // State leaves OrbitFinisher in the same call, so Tick never dispatches on it. The
            // clock restarts for the recovery window.
            State = SentryPowerState.Recovering;
            sequenceStartedAt = Time.time;
        }
        #endregion

        #region Clone Storm

        /// <summary>
        /// Per frame this staggers clone launches, advances their flights, and once every clone has
        /// launched and landed, starts and runs the real hammer strike.
        /// </summary>
        private void TickCloneStorm(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            float elapsed = Time.time - sequenceStartedAt;
            
            // 0.65 s is the clones' formation time.
            if (State == SentryPowerState.CloneStormStarting && elapsed >= 0.65f)
            {
                State = SentryPowerState.CloneStormActive;
            }

            if (State == SentryPowerState.CloneStormActive)
            {
                // At most one clone is launched per tick, so at low frame rates the gap can be
                // longer than the computed delay.
                if (clonesLaunched < activePhantoms.Count && Time.time >= nextCloneLaunchAt)
                {
                    LaunchNextClone(player, context, clonesLaunched);
                    clonesLaunched++;
                    
                    // Launch intervals shorten as more clones go out
                    float delay = Mathf.Lerp(0.13f, 0.07f, (float)clonesLaunched / activePhantoms.Count);
                    nextCloneLaunchAt = Time.time + delay;
                }
            }

            // Update clone flights
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer p = activePhantoms[i];
                if (p.State == PhantomState.Launching || p.State == PhantomState.Chaining)
                    TickCloneFlight(p, player, context, deltaTime);
            }

            // Check if all clones finished their flights
            if (State == SentryPowerState.CloneStormActive && clonesLaunched >= activePhantoms.Count)
            {
                bool allFinished = true;
                for (int i = 0; i < activePhantoms.Count; i++)
                {
                    if (activePhantoms[i].State == PhantomState.Launching || activePhantoms[i].State == PhantomState.Chaining)
                    {
                        allFinished = false;
                        break;
                    }
                }

                // Once the strike starts, State is CloneStormFinisher, so this check and
                // realHammerFired both keep it from running twice.
                if (allFinished && !realHammerFired)
                {
                    TriggerRealHammerFinalStrike(player, context, sentry);
                }
            }

            // On the tick the strike is triggered this runs at once with an elapsed time of about
            // zero.
            if (State == SentryPowerState.CloneStormFinisher)
            {
                TickRealHammerStrike(player, context, sentry, deltaTime);
            }
        }

        /// <summary>
        /// Sends the clone at activePhantoms[index] along a curved flight toward its primary
        /// target, or toward a point ahead of the player if it has none.
        /// </summary>
        private void LaunchNextClone(Player player, MjolnirAbilityContext context, int index)
        {
            if (index >= activePhantoms.Count)
                return;

            PhantomHammer clone = activePhantoms[index];
            clone.State = PhantomState.Launching;
            clone.StartPosition = clone.Transform.position;
            clone.Progress = 0f;
            clone.SetTrailActive(true);

            Vector3 targetPos;
            // With no live target, the clone flies to a point 16 units ahead of the player and 1.2
            // units up.
            if (clone.Target != null && clone.Target && !clone.Target.IsDead())
                targetPos = clone.Target.GetCenterPoint();
            else
                targetPos = player.transform.position + player.transform.forward * 16f + Vector3.up * 1.2f;

            clone.TargetPosition = targetPos;

            // Base control point / guide curve
            Vector3 side = Vector3.Cross((targetPos - clone.StartPosition).normalized, Vector3.up) * (index % 2 == 0 ? 2.5f : -2.5f);
            clone.ControlPosition = (clone.StartPosition + targetPos) * 0.5f + side + Vector3.up * 1.5f;

            float dist = Vector3.Distance(clone.StartPosition, targetPos);
            // Distance divided by 32, clamped to 0.25..0.55 s. For example, 12 m takes 0.375 s,
            // and 24 m gives 0.75 s, which is clamped to 0.55 s.
            clone.Duration = Mathf.Clamp(dist / 32f, 0.25f, 0.55f); // high speed

            // Further hops allowed after the first hit. Each hop reads the same Secondary and
            // needs it to differ from the current target, so after one hop to Secondary the check
            // fails and the clone detonates.
            clone.ChainsRemaining = config.CloneStormTargetsPerClone.Value - 1;
            MjolnirAudio.Play(MjolnirSoundCue.Throw, clone.StartPosition, config, 0.75f);
        }

        /// <summary>
        /// Same Bezier flight as a dive, except the endpoint is fixed at launch and does not follow
        /// the target.
        /// </summary>
        private void TickCloneFlight(PhantomHammer clone, Player player, MjolnirAbilityContext context, float deltaTime)
        {
            clone.Progress += deltaTime / Mathf.Max(clone.Duration, 0.05f);
            float t = Mathf.Clamp01(clone.Progress);

            // Quadratic Bezier
            float inv = 1f - t;
            Vector3 prev = clone.Transform.position;
            Vector3 pos = (inv * inv * clone.StartPosition) + (2f * inv * t * clone.ControlPosition) + (t * t * clone.TargetPosition);
            clone.Transform.position = pos;
            Vector3 dir = pos - prev;
            if (dir.sqrMagnitude > 0.001f)
                clone.Transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);

            if (t >= 1f)
            {
                Vector3 impactPos = clone.TargetPosition;
                // Every landing, including each hop's landing, is recorded for detonation by the
                // final strike.
                trailDetonationPoints.Add(impactPos);

                if (clone.Target != null && clone.Target && !clone.Target.IsDead())
                {
                    float damage = AbilityMath.SentrySpectralDamage(clone.Target.GetMaxHealth(), isMaxHammers);
                    context.Impact.DamageCharacter(player, clone.Target, impactPos, damage, 0.3f, 15f, true, 20f);
                }

                MjolnirEffects.CreateAreaLightningImpact(impactPos, config, 0.6f);
                MjolnirAudio.Play(MjolnirSoundCue.Impact, impactPos, config, 0.9f);

                // Chaining
                if (clone.ChainsRemaining > 0 && cloneAssignments != null && clone.SlotIndex < cloneAssignments.Count)
                {
                    Character nextTarget = cloneAssignments[clone.SlotIndex].Secondary;
                    if (nextTarget != null && nextTarget && !nextTarget.IsDead() && nextTarget != clone.Target)
                    {
                        clone.State = PhantomState.Chaining;
                        clone.ChainsRemaining--;
                        clone.Target = nextTarget;
                        clone.StartPosition = impactPos;
                        clone.TargetPosition = nextTarget.GetCenterPoint();
                        
                        // A hop arcs 1.5 units over the midpoint with no sideways bulge and always
                        // takes 0.28 s.
                        clone.ControlPosition = (clone.StartPosition + clone.TargetPosition) * 0.5f + Vector3.up * 1.5f;
                        clone.Progress = 0f;
                        clone.Duration = 0.28f;
                        return;
                    }
                }

                // No more chains, mark for detonation
                clone.State = PhantomState.Detonating;
                clone.SetVisible(false);
                MjolnirEffects.CreateSilentLightningBolt(impactPos, impactPos + Vector3.up * 2f, config, 0.5f);
            }
        }

        /// <summary>
        /// Without a sentry root the strike goes straight to Recovering: no finisher damage is
        /// dealt, and the trail points are never detonated but are cleared later by Reset.
        /// </summary>
        private void TriggerRealHammerFinalStrike(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry)
        {
            State = SentryPowerState.CloneStormFinisher;
            realHammerFired = true;
            realHammerStrikeStartedAt = Time.time;

            if (sentry.RootTransform == null)
            {
                State = SentryPowerState.Recovering;
                return;
            }

            realHammerStartPos = sentry.RootTransform.position;
            realHammerStartRot = sentry.RootTransform.rotation;

            // Passing null as the exclusion set means the strike may pick a character the clones
            // already hit.
            realHammerTarget = SentryTargeting.GetBestSingleTarget(player, player.transform.position, config.SentryPowerTargetRadius.Value, null);
            if (realHammerTarget != null)
                realHammerTargetPos = realHammerTarget.GetCenterPoint();
            else
                realHammerTargetPos = player.transform.position + player.transform.forward * 18f + Vector3.up * 1.2f;

            // A bolt falls from 18 units above onto the hammer as the windup begins.
            MjolnirEffects.CreateSilentLightningBolt(realHammerStartPos + Vector3.up * 18f, realHammerStartPos, config, 1.4f);
            sentry.Glow?.Surge(2.8f);
            MjolnirAudio.Play(MjolnirSoundCue.Strike, realHammerStartPos, config, 1.3f);
            MjolnirEffects.Shake(realHammerStartPos, 22f, 0.6f, config);
        }

        /// <summary>
        /// Timeline from the trigger: 0 to 0.22 s pitches the hammer back, 0.22 to 0.48 s flies it
        /// in a straight line, and after 0.48 s it lands. For example, at 0.33 s t2 is 0.11 / 0.26,
        /// or about 0.42 of the way.
        /// </summary>
        private void TickRealHammerStrike(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            if (sentry.RootTransform == null)
            {
                State = SentryPowerState.Recovering;
                return;
            }

            float elapsed = Time.time - realHammerStrikeStartedAt;

            if (elapsed < 0.22f)
            {
                // t rises from 0 to 1, tilting the hammer back to -35 degrees of pitch.
                float t = elapsed / 0.22f;
                sentry.RootTransform.rotation = realHammerStartRot * Quaternion.Euler(-35f * t, 0f, 0f);
                return;
            }

            float flightElapsed = elapsed - 0.22f;
            float flightDuration = 0.26f;
            float t2 = flightElapsed / flightDuration;

            if (t2 < 1f)
            {
                // The aim point was fixed at the trigger, so the flight does not follow a moving
                // target.
                Vector3 currentPos = Vector3.Lerp(realHammerStartPos, realHammerTargetPos, t2);
                sentry.RootTransform.position = currentPos;
                Vector3 travelDir = (realHammerTargetPos - realHammerStartPos).normalized;
                if (travelDir.sqrMagnitude > 0.01f)
                    sentry.RootTransform.rotation = Quaternion.LookRotation(travelDir, Vector3.up) * Quaternion.Euler(75f, 0f, 0f);
            }
            else
            {
                // The guard and the switch to Recovering below both keep the landing from being
                // applied twice.
                if (!trailsDetonated)
                {
                    trailsDetonated = true;
                    sentry.RootTransform.position = realHammerTargetPos;

                    // A damage value of zero or less from the caller falls back to the config
                    // finisher damage.
                    float finisherDmg = activeFinisherDamage > 0f ? activeFinisherDamage : config.CloneStormFinisherDamage.Value;
                    if (realHammerTarget != null && realHammerTarget && !realHammerTarget.IsDead())
                    {
                        context.Impact.DamageCharacter(player, realHammerTarget, realHammerTargetPos, finisherDmg, 0.5f, 40f, true, 120f);
                    }
                    else
                    {
                        // With no live target, the landing instead damages destructibles within 8
                        // units.
                        context.Impact.DamageDestructiblesAt(player, realHammerTargetPos, 8f, finisherDmg, false, 120f, 150f, true);
                    }

                    MjolnirEffects.CreateAreaLightningImpact(realHammerTargetPos, config, 1.8f);
                    MjolnirEffects.Shake(realHammerTargetPos, 38f, 1.4f, config);
                    MjolnirAudio.Play(MjolnirSoundCue.Boss, realHammerTargetPos, config, 1.4f);

                    float trailDmg = activeDetonationDamage > 0f ? activeDetonationDamage : config.CloneStormDetonationDamage.Value;
                    for (int i = 0; i < trailDetonationPoints.Count; i++)
                    {
                        Vector3 p = trailDetonationPoints[i];
                        MjolnirEffects.CreateAreaLightningImpact(p, config, 0.7f);
                        // Each recorded point deals detonation damage within 4.5 units.
                        context.Impact.DamageDestructiblesAt(player, p, 4.5f, trailDmg, true, 30f, 40f, true);
                    }

                    trailDetonationPoints.Clear();

                    // All clones become visible again and are sent to Recombining at the landing
                    // point; TickRecovering then pulls them to the sentry, which now sits there.
                    for (int i = 0; i < activePhantoms.Count; i++)
                    {
                        PhantomHammer p = activePhantoms[i];
                        p.SetVisible(true);
                        p.State = PhantomState.Recombining;
                        p.StartPosition = p.Transform.position;
                        p.TargetPosition = realHammerTargetPos;
                        p.Progress = 0f;
                        p.Duration = 0.35f;
                    }

                    State = SentryPowerState.Recovering;
                    sequenceStartedAt = Time.time;
                }
            }
        }
        #endregion

        /// <summary>
        /// Moves active phantoms toward the sentry at 40 units per second, so up to 16 units in the
        /// 0.4 s window, then plays a closing surge and sound and releases everything through
        /// Reset.
        /// </summary>
        private void TickRecovering(Player player, MjolnirSentryController sentry, float deltaTime)
        {
            float elapsed = Time.time - sequenceStartedAt;
            Vector3 sentryPos = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.5f;

            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer p = activePhantoms[i];
                if (p.IsActive)
                    p.Transform.position = Vector3.MoveTowards(p.Transform.position, sentryPos, deltaTime * 40f);
            }

            if (elapsed >= 0.4f)
            {
                sentry.Glow?.Surge(1.5f);
                MjolnirAudio.Play(MjolnirSoundCue.Strike, sentryPos, config, 0.6f);
                Reset();
            }
        }

        /// <summary>
        /// The angle in degrees is the slot share plus time·speed. With 4 slots at time 0, slot 1
        /// sits at 90° and slot 2 at 180°. Radius wobbles by ±0.18 and height by 1.75±0.12, with
        /// the phase offset by slot so the hammers do not bob in unison.
        /// </summary>
        private static Vector3 CalculateOrbitPosition(Vector3 center, int slotIndex, int totalSlots, float radius, float speed, float time)
        {
            float angle = ((360f / totalSlots * slotIndex) + (time * speed)) * Mathf.Deg2Rad;
            float wobbleRadius = radius + (Mathf.Sin(time * 2.5f + slotIndex) * 0.18f);
            float wobbleY = 1.75f + (Mathf.Sin(time * 2.0f + slotIndex * 1.4f) * 0.12f);
            return center + new Vector3(Mathf.Cos(angle) * wobbleRadius, wobbleY, Mathf.Sin(angle) * wobbleRadius);
        }

        /// <summary>
        /// Unit vector along increasing angle in the XZ plane, which matches the motion for
        /// positive speed. Its length is 1, so callers' magnitude checks pass.
        /// </summary>
        private static Vector3 CalculateOrbitTangent(int slotIndex, int totalSlots, float speed, float time)
        {
            float angle = ((360f / totalSlots * slotIndex) + (time * speed)) * Mathf.Deg2Rad;
            return new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// Called at the start of each sequence and at the end of recovery. It returns every
        /// phantom to the pool and clears all per-sequence state; calling it when nothing is active
        /// just empties the already empty collections.
        /// </summary>
        internal void Reset()
        {
            IsSequenceActive = false;
            State = SentryPowerState.Idle;
            clonesLaunched = 0;
            trailsDetonated = false;
            realHammerFired = false;
            realHammerTarget = null;
            cloneAssignments = null;
            isMaxHammers = false;
            activeFinisherDamage = 0f;
            activeDetonationDamage = 0f;

            activeTargetIds.Clear();
            trailDetonationPoints.Clear();
            
            for (int i = 0; i < activePhantoms.Count; i++)
                pool.Release(activePhantoms[i]);

            activePhantoms.Clear();
        }
    }
}
