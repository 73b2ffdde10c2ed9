/*
 * Runs two timed hammer attacks as a state machine that Tick advances every frame. StartOrbit or
 * StartCloneStorm first calls Reset, then takes phantom hammers from the shared pool for as long
 * as eitr payment succeeds, and sets State. Tick then routes to the orbit or clone-storm handler.
 * Both modes end in Recovering, which pulls the phantoms back and calls Reset to return them to
 * the pool. Orbit mode circles phantoms and the sentry hammer around the player, sends one phantom
 * at a time on curved dives and ends with an area blast at the sentry. Clone-storm mode fires
 * clones in quick succession, may chain each to a second foe and records every landing point; the
 * real hammer's swing then detonates all of those points.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// One instance runs at most one sequence at a time. Its phantoms, claimed targets and recorded
    /// impact points all live in the fields below and are cleared together by Reset.
    /// </summary>
    internal sealed class SentryPowerSequence
    {
        private readonly MjolnirConfig config;
        /// <summary>
        /// Reset hands every phantom in activePhantoms back through Release, and that is the only
        /// place this class releases them.
        /// </summary>
        private readonly PhantomHammerPool pool;
        /// <summary>
        /// Phantoms in spawn order. In the clone storm this is also launch order, and each clone's
        /// index equals its SlotIndex. In orbit mode SlotIndex is the index plus one, because slot
        /// 0 belongs to the sentry hammer.
        /// </summary>
        private readonly System.Collections.Generic.List<PhantomHammer> activePhantoms = new System.Collections.Generic.List<PhantomHammer>(12);
        /// <summary>
        /// Instance IDs of characters that an orbit phantom has dived at and not yet returned from.
        /// They are added at launch and removed only when that phantom is back in its slot or Reset
        /// runs.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> activeTargetIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// One entry per clone landing, including chain hops and landings on dead or missing
        /// targets. The list is consumed by the real-hammer impact, or cleared by Reset.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> trailDetonationPoints = new System.Collections.Generic.List<Vector3>();

        /// <summary>
        /// True from a Start call until Reset runs; Tick does nothing while it is false.
        /// </summary>
        internal bool IsSequenceActive { get; private set; }
        internal SentryPowerState State { get; private set; }

        /// <summary>
        /// Start time of the current phase. It is reassigned on entering Recovering, so the 0.4 s
        /// recovery timer counts from that moment.
        /// </summary>
        private float sequenceStartedAt;
        /// <summary>
        /// Absolute Time.time values at which the next orbit dive or clone launch may happen.
        /// </summary>
        private float nextOrbitDiveAt;
        private float nextCloneLaunchAt;
        /// <summary>
        /// Number of clones launched so far, which is also the index of the next clone to launch.
        /// </summary>
        private int clonesLaunched;
        /// <summary>
        /// Per-clone target pairs, indexed in spawn order. Primary becomes a clone's first target
        /// and Secondary its chain target. The field is null outside a clone storm.
        /// </summary>
        private System.Collections.Generic.List<CloneTargetAssignment> cloneAssignments;
        /// <summary>
        /// Snapshot taken when the final strike begins. The swing moves between these fixed values,
        /// so a target that moves during the 0.48 s swing is not followed.
        /// </summary>
        private float realHammerStrikeStartedAt;
        private Vector3 realHammerStartPos;
        private Quaternion realHammerStartRot;
        private Vector3 realHammerTargetPos;
        private Character realHammerTarget;
        /// <summary>
        /// Makes the final strike trigger only once per storm.
        /// </summary>
        private bool realHammerFired;
        /// <summary>
        /// Set on the impact frame so that the finisher damage and trail detonations happen once.
        /// </summary>
        private bool trailsDetonated;
        /// <summary>
        /// Damage values passed to StartCloneStorm. Zero, which Reset sets, means the config values
        /// are used at impact.
        /// </summary>
        private float activeFinisherDamage;
        private float activeDetonationDamage;
        /// <summary>
        /// Passed to the spectral damage formula. It becomes true when the caller says so or when
        /// at least five phantoms actually spawned.
        /// </summary>
        private bool isMaxHammers;

        internal SentryPowerSequence(MjolnirConfig config, PhantomHammerPool pool)
        {
            this.config = config;
            this.pool = pool;
        }

        // ==========================================
        // START ORBIT
        // ==========================================
        internal void StartOrbit(Player player, MjolnirSentryController sentry, int phantomCount, bool isMaxHammers, SentryEitrController eitrController = null, SentryHuginProgression huginProgression = null, float worthiness = 0f)
        {
            // Reset runs first so that a new sequence cancels any running one and returns its
            // phantoms before new ones are taken.
            Reset();
            IsSequenceActive = true;
            this.isMaxHammers = isMaxHammers;
            State = SentryPowerState.OrbitStarting;
            sequenceStartedAt = Time.time;

            // Orbiting phantoms: minimum 2, internal cap 8
            phantomCount = Mathf.Clamp(phantomCount, 2, 8);

            // Phantoms emerge from the sentry hammer. Without a root transform they appear 1.8 m
            // above the player.
            Vector3 sentryCenter = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.8f;

            for (int i = 0; i < phantomCount; i++)
            {
                // Each phantom costs one payment. The first failed payment stops spawning, so
                // fewer phantoms than the clamped count, or even none, can appear.
                if (eitrController != null && !eitrController.TryPayForManifestation(player))
                {
                    break;
                }

                // A null from the pool skips this iteration even though TryPayForManifestation has
                // already succeeded for it.
                PhantomHammer phantom = pool.Acquire();
                if (phantom != null)
                {
                    // Phantoms take slots 1..n around slot 0, the sentry core. With 3 phantoms
                    // they fill slots 1 to 3 of 4.
                    phantom.SlotIndex = activePhantoms.Count + 1;
                    phantom.Transform.position = sentryCenter;
                    phantom.Transform.rotation = sentry.RootTransform != null ? sentry.RootTransform.rotation : Quaternion.identity;
                    // TickOrbit moves Spawning phantoms toward their orbit slots just like
                    // Orbiting ones. The 0.35 s equals the OrbitStarting window, after which all
                    // of them switch to Orbiting.
                    phantom.State = PhantomState.Spawning;
                    phantom.StateTimer = Time.time;
                    phantom.Duration = 0.35f; // emergence from core

                    activePhantoms.Add(phantom);

                    // Hugin Axe XP reward: Orbit manifestations (awarded once per newly spawned phantom)
                    huginProgression?.OnManifestationCountReached(player, worthiness, activePhantoms.Count);
                }
            }

            // adaptability check (if slots were unavailable or pool was empty)
            this.isMaxHammers = (activePhantoms.Count >= 5) || isMaxHammers;

            // Emergence effect
            if (sentry.Anchor != null)
            {
                // A bolt rising 1.5 m from the emergence point, drawn only when the sentry has an
                // anchor.
                MjolnirEffects.CreateSilentLightningBolt(sentryCenter, sentryCenter + Vector3.up * 1.5f, config, 0.8f);
                sentry.Glow?.Surge(1.6f);
            }

            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, sentryCenter, config, 0.7f);

            // The first dive waits 0.6 s, which is after the 0.35 s starting phase has ended.
            nextOrbitDiveAt = Time.time + 0.6f;
        }

        // ==========================================
        // START CLONE STORM
        // ==========================================
        internal void StartCloneStorm(Player player, MjolnirSentryController sentry, int cloneCount, bool isMaxHammers, float finisherDamage, float detonationDamage, SentryEitrController eitrController = null, SentryHuginProgression huginProgression = null, float worthiness = 0f)
        {
            // Reset also nulls cloneAssignments and zeroes the damage overrides. Both are set
            // again for this storm a few lines below.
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

            // At most 16 clones are requested, but eitr or an empty pool can leave fewer.
            cloneCount = Mathf.Clamp(cloneCount, 1, 16);
            float formationRadius = config.CloneStormFormationRadius.Value;
            float formationAngle = config.CloneStormFormationAngle.Value;
            Vector3 playerPos = player.transform.position;
            Vector3 playerFwd = player.transform.forward;
            // Zeroing y and normalizing keeps the formation level even when the player model is
            // tilted.
            playerFwd.y = 0;
            playerFwd.Normalize();

            // Targets are handed out once for the requested count. If some clones fail to spawn,
            // the trailing assignments simply go unused.
            cloneAssignments = SentryTargeting.DistributeTargets(player, playerPos, config.SentryPowerTargetRadius.Value, cloneCount);

            for (int i = 0; i < cloneCount; i++)
            {
                if (eitrController != null && !eitrController.TryPayForManifestation(player))
                {
                    break;
                }

                PhantomHammer clone = pool.Acquire();
                if (clone != null)
                {
                    // Spread clones in a formation arc behind and above the player (y offset 1.4 to 1.85)
                    float t = cloneCount > 1 ? (float)i / (cloneCount - 1) : 0.5f;
                    // Worked example for 3 clones: t is 0, 0.5 and 1, so the angles are -A, 0 and
                    // +A. The middle clone sits 1.1 m farther back and 0.45 m higher (y 1.85) than
                    // the end clones (y 1.4). A single clone uses t = 0.5 and sits directly behind
                    // the player.
                    float angleOffset = Mathf.Lerp(-formationAngle, formationAngle, t);
                    float radius = formationRadius + Mathf.Sin(t * Mathf.PI) * 1.1f;
                    // Rotating the backward vector about the vertical axis fans the clones out
                    // behind the player. The y value is overwritten next because the flattened
                    // forward made it zero.
                    Vector3 offset = Quaternion.AngleAxis(angleOffset, Vector3.up) * (-playerFwd * radius);
                    offset.y = 1.4f + Mathf.Sin(t * Mathf.PI) * 0.45f;

                    // Zero-based here. It equals the clone's index in activePhantoms and in
                    // cloneAssignments, and the chain lookup in TickCloneFlight relies on that.
                    clone.SlotIndex = activePhantoms.Count;
                    clone.Transform.position = playerPos + offset;
                    clone.Transform.rotation = Quaternion.LookRotation(playerFwd, Vector3.up);
                    // TickCloneStorm does not move Forming clones. They hover in formation until
                    // LaunchNextClone switches them to Launching.
                    clone.State = PhantomState.Forming;
                    clone.StateTimer = Time.time;
                    clone.Duration = 0.65f;

                    // Safely read back target assigned if found
                    if (cloneAssignments.Count > activePhantoms.Count)
                    {
                        // The index is the number of clones already added, not the loop counter,
                        // so an assignment stays matched to SlotIndex when the pool skips a clone.
                        clone.Target = cloneAssignments[activePhantoms.Count].Primary;
                    }

                    activePhantoms.Add(clone);

                    // Hugin Axe XP reward: Clone Storm manifestations (awarded once per newly spawned clone)
                    huginProgression?.OnManifestationCountReached(player, worthiness, activePhantoms.Count);
                }
            }

            // adaptability check
            this.isMaxHammers = (activePhantoms.Count >= 5) || isMaxHammers;

            // Link clones with bolts to indicate signature as choreography
            for (int i = 0; i < activePhantoms.Count - 1; i++)
            {
                // With n clones this draws n-1 connecting bolts, and none for a single clone.
                MjolnirEffects.CreateSilentLightningBolt(
                    activePhantoms[i].Transform.position,
                    activePhantoms[i + 1].Transform.position,
                    config,
                    0.5f
                );
            }

            if (sentry.Anchor != null)
            {
                // A bolt from above the player's head to the sentry anchor.
                MjolnirEffects.CreateSilentLightningBolt(
                    playerPos + Vector3.up * 2.2f,
                    sentry.Anchor.position,
                    config,
                    0.9f
                );
                sentry.Glow?.Surge(1.8f);
            }

            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, playerPos + Vector3.up * 2.0f, config, 0.9f);
            MjolnirEffects.Shake(playerPos, 18.0f, 0.4f, config);
            // The first launch comes 0.65 s out, the same moment TickCloneStorm leaves
            // CloneStormStarting.
            nextCloneLaunchAt = Time.time + 0.65f;
        }

        // ==========================================
        // TICK
        // ==========================================
        internal void Tick(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            if (!IsSequenceActive) return;

            // Idle has no case here. It only occurs when IsSequenceActive is false, and then Tick
            // returns above.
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

        // ==========================================
        // ORBIT LOGIC
        // ==========================================
        private void TickOrbit(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            // Elapsed time counts from StartOrbit, so the configured duration includes the 0.35 s
            // starting phase.
            float elapsed = Time.time - sequenceStartedAt;
            float totalDuration = config.ThunderGodOrbitDuration.Value;

            if (State == SentryPowerState.OrbitStarting && elapsed >= 0.35f)
            {
                State = SentryPowerState.OrbitActive;
                // Every phantom, including any still Spawning, becomes Orbiting at once.
                for (int i = 0; i < activePhantoms.Count; i++)
                {
                    activePhantoms[i].State = PhantomState.Orbiting;
                }
            }

            if (State == SentryPowerState.OrbitActive && elapsed >= totalDuration)
            {
                // Returning here skips this frame's movement, because the finisher has already
                // switched the state to Recovering.
                TriggerOrbitFinisher(player, context, sentry);
                return;
            }

            // Position update
            Vector3 center = player.transform.position;
            float radius = config.ThunderGodOrbitRadius.Value;
            float speed = config.ThunderGodOrbitSpeed.Value;
            // The sentry hammer takes slot 0, so n phantoms plus the core are spaced evenly around
            // the circle.
            int totalSlots = activePhantoms.Count + 1; // +1 for Sentry core

            // Core hammer orbit
            if (sentry.RootTransform != null)
            {
                Vector3 corePos = CalculateOrbitPosition(center, 0, totalSlots, radius, speed, Time.time);
                Vector3 coreTangent = CalculateOrbitTangent(0, totalSlots, speed, Time.time);
                // The factor 1 - exp(-12·dt) gives smoothing that does not depend on frame rate.
                // At 60 fps about 18% of the remaining gap closes each frame, at 30 fps about 33%.
                sentry.RootTransform.position = Vector3.Lerp(sentry.RootTransform.position, corePos, 1f - Mathf.Exp(-12f * deltaTime));
                if (coreTangent.sqrMagnitude > 0.01f)
                {
                    // The hammer faces along its direction of travel with a 15° forward tilt,
                    // eased the same way at rate 10.
                    sentry.RootTransform.rotation = Quaternion.Slerp(
                        sentry.RootTransform.rotation,
                        Quaternion.LookRotation(coreTangent, Vector3.up) * Quaternion.Euler(15f, 0f, 0f),
                        1f - Mathf.Exp(-10f * deltaTime)
                    );
                }
            }

            // Launch dives
            if (State == SentryPowerState.OrbitActive && Time.time >= nextOrbitDiveAt)
            {
                // The interval restarts even when no orbiting phantom or no target is found, so a
                // failed attempt waits a full interval before the next try.
                nextOrbitDiveAt = Time.time + config.ThunderGodOrbitDiveInterval.Value;
                LaunchOrbitDive(player, center);
            }

            for (int index = 0; index < activePhantoms.Count; index++)
            {
                PhantomHammer phantom = activePhantoms[index];
                switch (phantom.State)
                {
                    case PhantomState.Spawning:
                    case PhantomState.Orbiting:
                        {
                            // Spawning and Orbiting share this path, so newly spawned phantoms
                            // drift out from the sentry to their slots.
                            Vector3 orbitPos = CalculateOrbitPosition(center, phantom.SlotIndex, totalSlots, radius, speed, Time.time);
                            Vector3 tangent = CalculateOrbitTangent(phantom.SlotIndex, totalSlots, speed, Time.time);
                            phantom.Transform.position = Vector3.Lerp(phantom.Transform.position, orbitPos, 1f - Mathf.Exp(-12f * deltaTime));
                            if (tangent.sqrMagnitude > 0.01f)
                            {
                                phantom.Transform.rotation = Quaternion.LookRotation(tangent, Vector3.up) * Quaternion.Euler(15f, 0f, 0f);
                            }
                            break;
                        }
                    case PhantomState.Diving:
                        // On arrival TickDive switches the phantom to Returning, and the Returning
                        // case handles it from the next frame.
                        TickDive(phantom, player, context, deltaTime);
                        break;
                    case PhantomState.Returning:
                        {
                            // Return back to orbit slot smoothly
                            Vector3 orbitPos = CalculateOrbitPosition(center, phantom.SlotIndex, totalSlots, radius, speed, Time.time);
                            // Progress runs from 0 to 1 over Duration, which ApplyOrbitImpact sets
                            // to 0.35 s; the 0.1 floor guards against zero. The slot keeps moving,
                            // so the end point of the lerp moves with the orbit.
                            phantom.Progress += deltaTime / Mathf.Max(phantom.Duration, 0.1f);
                            phantom.Transform.position = Vector3.Lerp(phantom.StartPosition, orbitPos, phantom.Progress);
                            if (phantom.Progress >= 1f)
                            {
                                phantom.State = PhantomState.Orbiting;
                                // The target is released only here, so it stays claimed for the
                                // whole dive and return.
                                phantom.ClearTrail();

                                // Remove target from active occupancies
                                if (phantom.TargetInstanceId != 0)
                                {
                                    // Removing the id lets later dives choose this character
                                    // again.
                                    activeTargetIds.Remove(phantom.TargetInstanceId);
                                    phantom.TargetInstanceId = 0;
                                }
                                phantom.Target = null;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Sends the first Orbiting phantom in list order at one target. It does nothing if no
        /// phantom is orbiting or no target is found.
        /// </summary>
        private void LaunchOrbitDive(Player player, Vector3 center)
        {
            // Find an orbiting phantom to launch
            PhantomHammer phantomToLaunch = null;
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                if (activePhantoms[i].State == PhantomState.Orbiting)
                {
                    phantomToLaunch = activePhantoms[i];
                    break;
                }
            }

            if (phantomToLaunch != null)
            {
                // The claimed-id set goes to target selection. This method adds to the set, and
                // the return path in TickOrbit removes from it.
                Character bestTarget = SentryTargeting.GetBestSingleTarget(player, center, config.SentryPowerTargetRadius.Value, activeTargetIds);
                // Unity object equality, so a destroyed character also counts as null.
                if (!(bestTarget == null))
                {
                    int targetId = bestTarget.GetInstanceID();
                    activeTargetIds.Add(targetId);

                    phantomToLaunch.Target = bestTarget;
                    phantomToLaunch.TargetInstanceId = targetId;
                    phantomToLaunch.State = PhantomState.Diving;
                    phantomToLaunch.StartPosition = phantomToLaunch.Transform.position;
                    phantomToLaunch.TargetPosition = bestTarget.GetCenterPoint();

                    // Midair knight swing control curve
                    Vector3 diff = phantomToLaunch.TargetPosition - phantomToLaunch.StartPosition;
                    // The control point sits 1.5 m opposite the player's facing and 1.8 m above
                    // the start, so the dive lifts and swings back before coming down onto the
                    // target.
                    phantomToLaunch.ControlPosition = phantomToLaunch.StartPosition
                        - player.transform.forward * 1.5f
                        + Vector3.up * 1.8f;

                    float dist = diff.magnitude;
                    // Example: a 10 m dive at speed 20 takes 0.5 s. A 3 m dive gives 0.15 s,
                    // raised to 0.28 s, and long dives cap at 0.65 s. Speeds below 1 count as 1.
                    phantomToLaunch.Duration = Mathf.Clamp(dist / Mathf.Max(config.ThunderGodOrbitDiveSpeed.Value, 1.0f), 0.28f, 0.65f);
                    phantomToLaunch.Progress = 0f;
                    phantomToLaunch.SetTrailActive(true);

                    MjolnirAudio.Play(MjolnirSoundCue.RecallAcceleration, phantomToLaunch.StartPosition, config, 0.8f);
                }
            }
        }

        /// <summary>
        /// Moves one diving phantom along its curve each frame and hands it to ApplyOrbitImpact
        /// when it arrives.
        /// </summary>
        private void TickDive(PhantomHammer phantom, Player player, MjolnirAbilityContext context, float deltaTime)
        {
            // The 0.05 floor prevents division by zero if Duration is 0.
            phantom.Progress += deltaTime / Mathf.Max(phantom.Duration, 0.05f);
            float t = Mathf.Clamp01(phantom.Progress);

            // Update target position if it is still alive
            if (phantom.Target != null && phantom.Target && !phantom.Target.IsDead())
            {
                // The end point follows a living target. Once the target dies or is destroyed, the
                // last known point is kept.
                phantom.TargetPosition = phantom.Target.GetCenterPoint();
            }

            // Quadratic bezier positioning
            float u = 1f - t;
            // Quadratic Bezier B(t) = u²P0 + 2utP1 + t²P2. It starts at StartPosition, bends
            // toward ControlPosition and ends exactly on TargetPosition when t reaches 1.
            Vector3 pos = u * u * phantom.StartPosition
                        + 2f * u * t * phantom.ControlPosition
                        + t * t * phantom.TargetPosition;

            Vector3 oldPos = phantom.Transform.position;
            phantom.Transform.position = pos;

            Vector3 diff = pos - oldPos;
            // A threshold of about 0.03 m avoids calling LookRotation with a near-zero vector when
            // the phantom barely moves.
            if (diff.sqrMagnitude > 0.001f)
            {
                phantom.Transform.rotation = Quaternion.LookRotation(diff.normalized, Vector3.up);
            }

            // Because t is clamped, the impact fires on the first frame Progress reaches 1, and it
            // fires only once because the state changes.
            if (t >= 1f)
            {
                // Impact!
                ApplyOrbitImpact(phantom, player, context);
            }
        }

        private void ApplyOrbitImpact(PhantomHammer phantom, Player player, MjolnirAbilityContext context)
        {
            Vector3 target = phantom.TargetPosition;

            // Only a living, existing target takes damage. The effects and the return to orbit
            // happen even if the target died mid-dive.
            if (phantom.Target != null && phantom.Target && !phantom.Target.IsDead())
            {
                // Sentry-only damage formula: based on target max health
                float dealtDamage = AbilityMath.SentrySpectralDamage(phantom.Target.GetMaxHealth(), isMaxHammers, 1.0f);

                // isMaxHammers feeds the formula, so spawning five or more phantoms changes the
                // damage of every dive.
                context.Impact.DamageCharacter(
                    player,
                    phantom.Target,
                    target,
                    dealtDamage,
                    0.0f,
                    0.0f,
                    true,  // Spectral
                    25.0f,
                    true
                );
            }

            // VFX: lightning impact
            MjolnirEffects.CreateAreaLightningImpact(target, config, 0.7f);
            MjolnirLighting.Flash(target, 0.35f, 0.2f, config, 6);
            MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, target, config, 1.0f);

            // Return to orbit slot smoothly
            phantom.State = PhantomState.Returning;
            // The return starts from the impact point, which is also where the dive left the
            // transform.
            phantom.StartPosition = target;
            phantom.Progress = 0f;
            phantom.Duration = 0.35f;
        }

        /// <summary>
        /// Ends the orbit in one call. Phantoms are set to recombine at the sentry, effects play,
        /// the area hit is dealt, and the state moves straight to Recovering.
        /// </summary>
        private void TriggerOrbitFinisher(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry)
        {
            State = SentryPowerState.OrbitFinisher;
            // Falls back to 1.8 m above the player when the sentry has no root transform.
            Vector3 sentryCenter = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.8f;

            // Recombine phantoms back to the main hammer
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer phantom = activePhantoms[i];
                // Every phantom, including one that is diving or returning, is switched here with
                // its trail on. TickRecovering then pulls each active one toward the sentry.
                phantom.State = PhantomState.Recombining;
                phantom.StartPosition = phantom.Transform.position;
                phantom.TargetPosition = sentryCenter;
                phantom.Progress = 0f;
                phantom.Duration = 0.28f;
                phantom.SetTrailActive(true);
            }

            // Final strike delay visual buildup
            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, sentryCenter, config, 1.2f);
            MjolnirEffects.Shake(sentryCenter, 28.0f, 1.1f, config);
            MjolnirEffects.CreateAreaLightningImpact(sentryCenter, config, 1.6f);
            sentry.Glow?.Surge(2.5f);

            // AOE finisher around the sentry
            float finisherRadius = config.ThunderGodOrbitFinisherRadius.Value;
            // Radius and damage come straight from config; unlike the clone storm, no override is
            // accepted.
            float finisherDamage = config.ThunderGodOrbitFinisherDamage.Value;

            // A single area hit centred on the sentry, with fixed values for the other arguments.
            context.Impact.DamageDestructiblesAt(
                player,
                sentryCenter,
                finisherRadius,
                finisherDamage,
                true,
                60.0f,
                100.0f,
                true,
                false
            );

            // Both states are set within this call, and the clock restarts so that Recovering gets
            // its own 0.4 s.
            State = SentryPowerState.Recovering;
            sequenceStartedAt = Time.time;
        }

        // ==========================================
        // CLONE STORM LOGIC
        // ==========================================
        private void TickCloneStorm(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            float elapsed = Time.time - sequenceStartedAt;

            if (State == SentryPowerState.CloneStormStarting)
            {
                // 0.65 s matches both the Forming duration and the first nextCloneLaunchAt.
                if (elapsed >= 0.65f)
                {
                    State = SentryPowerState.CloneStormActive;
                }
            }

            if (State == SentryPowerState.CloneStormActive)
            {
                // At most one clone launches per Tick, so the gap between launches is never
                // shorter than one frame.
                if (clonesLaunched < activePhantoms.Count && Time.time >= nextCloneLaunchAt)
                {
                    // Launch order is list order, so the index passed here equals the clone's
                    // SlotIndex.
                    LaunchNextClone(player, context, clonesLaunched);
                    clonesLaunched++;

                    // Fast dash scaling
                    float gap = Mathf.Lerp(0.13f, 0.07f, (float)clonesLaunched / activePhantoms.Count);
                    // The gap shrinks from 0.13 s toward 0.07 s as the volley goes on. With 4
                    // clones the gaps after the first, second and third launch are 0.115, 0.1 and
                    // 0.085 s.
                    nextCloneLaunchAt = Time.time + gap;
                }
            }

            // Update positions of flying clones
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer clone = activePhantoms[i];
                if (clone.State == PhantomState.Launching || clone.State == PhantomState.Chaining)
                {
                    // Forming and Detonating clones are skipped here. Detonated clones stay hidden
                    // where they landed.
                    TickCloneFlight(clone, player, context, deltaTime);
                }
            }

            // Trigger Final Strike check: when no clones are being spawned and all have finished or detonated
            if (State == SentryPowerState.CloneStormActive && clonesLaunched >= activePhantoms.Count && !realHammerFired)
            {
                // A Detonating clone counts as finished. If no clones spawned, this check passes
                // as soon as the storm is Active, so the real hammer still strikes.
                bool allFinished = true;
                for (int i = 0; i < activePhantoms.Count; i++)
                {
                    if (activePhantoms[i].State == PhantomState.Launching || activePhantoms[i].State == PhantomState.Chaining)
                    {
                        allFinished = false;
                        break;
                    }
                }

                if (allFinished)
                {
                    // This sets CloneStormFinisher, so the strike block below starts in this same
                    // Tick.
                    TriggerRealHammerFinalStrike(player, context, sentry);
                }
            }

            // Update physical hammer strike stroke
            if (State == SentryPowerState.CloneStormFinisher)
            {
                TickRealHammerStrike(player, context, sentry, deltaTime);
            }
        }

        /// <summary>
        /// Turns one Forming clone into a Launching projectile. Its aim point, curve and flight
        /// time are all fixed at launch.
        /// </summary>
        private void LaunchNextClone(Player player, MjolnirAbilityContext context, int index)
        {
            if (index >= activePhantoms.Count) return;

            PhantomHammer clone = activePhantoms[index];
            clone.State = PhantomState.Launching;
            clone.StartPosition = clone.Transform.position;
            clone.Progress = 0f;
            clone.SetTrailActive(true);

            // Target assignment
            if (clone.Target == null || !clone.Target || clone.Target.IsDead())
            {
                // No live target: aim straight ahead of the player
                Vector3 fwd = player.transform.forward;
                // Uses the player's forward without flattening it, 16 m out and 1.2 m up.
                clone.TargetPosition = player.transform.position + fwd * 16.0f + Vector3.up * 1.2f;
            }
            else
            {
                // The aim point is captured once. Unlike orbit dives, clone flights do not follow
                // a moving target.
                clone.TargetPosition = clone.Target.GetCenterPoint();
            }

            // Calculate spear-like path with a sideways arc to avoid being a straight line
            Vector3 diff = clone.TargetPosition - clone.StartPosition;
            // Crossing with up gives a horizontal perpendicular. Even indices bow one way and odd
            // indices the other, 2.5 m each, so successive clones fan out. A zero or vertical path
            // gives no side offset.
            Vector3 side = Vector3.Cross(diff.normalized, Vector3.up) * (index % 2 == 0 ? 2.5f : -2.5f);
            clone.ControlPosition = (clone.StartPosition + clone.TargetPosition) * 0.5f + side + Vector3.up * 1.5f;

            float dist = Vector3.Distance(clone.StartPosition, clone.TargetPosition);
            // Example: 16 m gives 0.5 s. 4 m gives 0.125 s, raised to 0.25 s. Paths beyond about
            // 17.6 m cap at 0.55 s.
            clone.Duration = Mathf.Clamp(dist / 32.0f, 0.25f, 0.55f); // very fast arrow storm launch
            // The setting minus the first hit. A setting of 1 leaves 0 chains, so the clone never
            // chains.
            clone.ChainsRemaining = config.CloneStormTargetsPerClone.Value - 1;

            MjolnirAudio.Play(MjolnirSoundCue.FlightCharge, clone.StartPosition, config, 0.75f);
        }

        /// <summary>
        /// Moves one launching or chaining clone each frame. On arrival it records the point and
        /// deals damage, then either starts a chain leg or detonates and hides the clone.
        /// </summary>
        private void TickCloneFlight(PhantomHammer clone, Player player, MjolnirAbilityContext context, float deltaTime)
        {
            // The 0.05 floor guards against a zero Duration.
            clone.Progress += deltaTime / Mathf.Max(clone.Duration, 0.05f);
            float t = Mathf.Clamp01(clone.Progress);

            // Quadratic Bezier
            float u = 1f - t;
            Vector3 pos = u * u * clone.StartPosition
                        + 2f * u * t * clone.ControlPosition
                        + t * t * clone.TargetPosition;

            Vector3 oldPos = clone.Transform.position;
            clone.Transform.position = pos;

            Vector3 diff = pos - oldPos;
            if (diff.sqrMagnitude > 0.001f)
            {
                clone.Transform.rotation = Quaternion.LookRotation(diff.normalized, Vector3.up);
            }

            if (t >= 1f)
            {
                Vector3 target = clone.TargetPosition;
                // Every landing point is stored, even when the target is gone, so missed landings
                // still detonate at the final strike.
                trailDetonationPoints.Add(target);

                // Impact with target!
                if (clone.Target != null && clone.Target && !clone.Target.IsDead())
                {
                    // Spectral damage based on target max health
                    float dealtDamage = AbilityMath.SentrySpectralDamage(clone.Target.GetMaxHealth(), isMaxHammers, 1.0f);

                    // Same max-health formula as the orbit dives, but non-zero values are passed
                    // in the two arguments after damage.
                    context.Impact.DamageCharacter(
                        player,
                        clone.Target,
                        target,
                        dealtDamage,
                        0.3f, // slight knock/launch
                        15.0f,
                        true, // spectral
                        20.0f,
                        true
                    );
                }

                // Impact effects play whether or not damage was dealt.
                MjolnirEffects.CreateAreaLightningImpact(target, config, 0.6f);
                MjolnirAudio.Play(MjolnirSoundCue.BarrageImpact, target, config, 0.9f);

                // Potential chain logic
                if (clone.ChainsRemaining > 0 && cloneAssignments != null && clone.SlotIndex < cloneAssignments.Count)
                {
                    // The chain target is the Secondary of the assignment at this clone's
                    // SlotIndex. It must be alive, exist, and differ from the character just hit.
                    Character nextTarget = cloneAssignments[clone.SlotIndex].Secondary;
                    if (nextTarget != null && nextTarget && !nextTarget.IsDead() && nextTarget != clone.Target)
                    {
                        // Chain to the secondary target!
                        clone.State = PhantomState.Chaining;
                        clone.ChainsRemaining--;
                        clone.Target = nextTarget;

                        // The next leg starts at the impact point and aims at the secondary's
                        // current centre. It has a plain 1.5 m lift, no side bow, and a fixed 0.28
                        // s flight. The early return skips the detonation below.
                        clone.StartPosition = target;
                        clone.TargetPosition = nextTarget.GetCenterPoint();
                        clone.ControlPosition = (clone.StartPosition + clone.TargetPosition) * 0.5f + Vector3.up * 1.5f;
                        clone.Progress = 0f;
                        clone.Duration = 0.28f;

                        // No sound for chaining to avoid clutter
                        return;
                    }
                }

                // Cannot or did not chain -> detonate and hide
                clone.State = PhantomState.Detonating;
                // The clone is hidden rather than released and stays in activePhantoms until
                // Reset. Its Detonating state counts as finished for the final-strike check.
                clone.SetVisible(false);

                MjolnirEffects.CreateSilentLightningBolt(
                    target,
                    target + Vector3.up * 2.0f,
                    config,
                    0.5f
                );
            }
        }

        /// <summary>
        /// Starts the real-hammer finish once per storm by taking a snapshot of the sentry
        /// transform and choosing the strike point.
        /// </summary>
        private void TriggerRealHammerFinalStrike(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry)
        {
            State = SentryPowerState.CloneStormFinisher;
            realHammerFired = true;
            realHammerStrikeStartedAt = Time.time;

            // Without a root transform there is nothing to swing. The state jumps to Recovering,
            // no finisher damage is dealt, and Reset later clears the stored points.
            if (sentry.RootTransform == null)
            {
                State = SentryPowerState.Recovering;
                return;
            }

            realHammerStartPos = sentry.RootTransform.position;
            realHammerStartRot = sentry.RootTransform.rotation;

            // Target the best target near the player
            realHammerTarget = SentryTargeting.GetBestSingleTarget(player, player.transform.position, config.SentryPowerTargetRadius.Value, null);
            // No exclusion set is passed for this pick. With no target found, the strike lands 18
            // m ahead of the player at a height of 1.2 m.
            if (realHammerTarget != null)
            {
                realHammerTargetPos = realHammerTarget.GetCenterPoint();
            }
            else
            {
                realHammerTargetPos = player.transform.position + player.transform.forward * 18.0f + Vector3.up * 1.2f;
            }

            // Lightning buildup on the real sentry hammer
            MjolnirEffects.CreateSilentLightningBolt(realHammerStartPos + Vector3.up * 18.0f, realHammerStartPos, config, 1.4f);
            sentry.Glow?.Surge(2.8f);
            MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, realHammerStartPos, config, 1.3f);
            MjolnirEffects.Shake(realHammerStartPos, 22.0f, 0.6f, config);
        }

        /// <summary>
        /// Animates the strike on a fixed timeline: backswing from 0 to 0.22 s, swing from 0.22 to
        /// 0.48 s, then one impact frame.
        /// </summary>
        private void TickRealHammerStrike(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            // If the sentry loses its transform mid-strike, the strike is dropped and Recovering
            // takes over.
            if (sentry.RootTransform == null)
            {
                State = SentryPowerState.Recovering;
                return;
            }

            float elapsed = Time.time - realHammerStrikeStartedAt;

            // Anticipation (backswing rot back) from 0.0 to 0.22s
            if (elapsed < 0.22f)
            {
                float anticipT = elapsed / 0.22f;
                // The backswing pitch grows linearly to -35°; at 0.11 s it is -17.5°. Position is
                // not changed during this phase.
                sentry.RootTransform.rotation = realHammerStartRot * Quaternion.Euler(-35f * anticipT, 0f, 0f);
                // Keep floating in place
            }
            else
            {
                // Swing phase from 0.22s to 0.48s (0.26s strike duration)
                float strikeElapsed = elapsed - 0.22f;
                // strikeT is 0 at 0.22 s and 1 at 0.48 s. At 0.35 s it is 0.5, halfway between the
                // start and the target.
                float strikeT = strikeElapsed / 0.26f;

                if (strikeT < 1f)
                {
                    // Linear, unsmoothed travel toward a fixed point.
                    Vector3 targetPos = Vector3.Lerp(realHammerStartPos, realHammerTargetPos, strikeT);
                    sentry.RootTransform.position = targetPos;

                    Vector3 direction = (realHammerTargetPos - realHammerStartPos).normalized;
                    if (direction.sqrMagnitude > 0.01f)
                    {
                        // Faces along the strike direction, pitched forward by 75°.
                        sentry.RootTransform.rotation = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.Euler(75f, 0f, 0f);
                    }
                }
                else
                {
                    // Impact!
                    if (!trailsDetonated)
                    {
                        // The flag ensures damage and detonation run once. Snapping to the target
                        // covers frames that jumped past 0.48 s before the swing reached its end.
                        trailsDetonated = true;
                        sentry.RootTransform.position = realHammerTargetPos;

                        // A positive override from StartCloneStorm wins. Zero or a negative value
                        // falls back to the config value.
                        float finalDamage = activeFinisherDamage > 0 ? activeFinisherDamage : config.CloneStormFinisherDamage.Value;

                        // A direct hit if the chosen target is still alive. Otherwise an area
                        // strike of radius 8 at the aim point, which also covers the case with no
                        // target at all.
                        if (realHammerTarget != null && realHammerTarget && !realHammerTarget.IsDead())
                        {
                            // Strong real hammer hit damage
                            context.Impact.DamageCharacter(
                                player,
                                realHammerTarget,
                                realHammerTargetPos,
                                finalDamage,
                                0.5f,
                                40.0f,
                                true,
                                120.0f,
                                true
                            );
                        }
                        else
                        {
                            // Ground strike swing radius
                            context.Impact.DamageDestructiblesAt(
                                player,
                                realHammerTargetPos,
                                8.0f,
                                finalDamage,
                                false,
                                120.0f,
                                150.0f,
                                true,
                                false
                            );
                        }

                        MjolnirEffects.CreateAreaLightningImpact(realHammerTargetPos, config, 1.8f);
                        MjolnirEffects.Shake(realHammerTargetPos, 38.0f, 1.4f, config);
                        MjolnirAudio.Play(MjolnirSoundCue.GroundSlamImpact, realHammerTargetPos, config, 1.4f);

                        // Detonate stored trail points
                        float detDamage = activeDetonationDamage > 0 ? activeDetonationDamage : config.CloneStormDetonationDamage.Value;
                        // Each stored point gets its own blast of radius 4.5 with the same damage.
                        // For example, 5 clones that each chain once leave 10 points and so 10
                        // blasts.
                        for (int i = 0; i < trailDetonationPoints.Count; i++)
                        {
                            Vector3 pt = trailDetonationPoints[i];
                            MjolnirEffects.CreateAreaLightningImpact(pt, config, 0.7f);
                            context.Impact.DamageDestructiblesAt(
                                player,
                                pt,
                                4.5f,
                                detDamage,
                                true,
                                30.0f,
                                40.0f,
                                true,
                                false
                            );
                        }
                        // Cleared so that no point can detonate twice.
                        trailDetonationPoints.Clear();

                        // Unhide remaining phantoms and recombine them into the hammer
                        for (int i = 0; i < activePhantoms.Count; i++)
                        {
                            PhantomHammer remaining = activePhantoms[i];
                            // Hidden detonated clones reappear at their landing spots.
                            // TickRecovering then pulls them toward the sentry, which now sits at
                            // the strike point.
                            remaining.SetVisible(true);
                            remaining.State = PhantomState.Recombining;
                            remaining.StartPosition = remaining.Transform.position;
                            remaining.TargetPosition = realHammerTargetPos;
                            remaining.Progress = 0f;
                            remaining.Duration = 0.35f;
                        }

                        // Restarting the clock gives Recovering its full 0.4 s.
                        State = SentryPowerState.Recovering;
                        sequenceStartedAt = Time.time;
                    }
                }
            }
        }

        // ==========================================
        // RECOVERY
        // ==========================================
        private void TickRecovering(Player player, MjolnirSentryController sentry, float deltaTime)
        {
            // End phase shared by both modes. It runs for 0.4 s measured from the moment
            // Recovering was entered.
            float elapsed = Time.time - sequenceStartedAt;
            // Falls back to 1.5 m above the player here, unlike the 1.8 m used at spawn.
            Vector3 sentryCenter = sentry.RootTransform != null ? sentry.RootTransform.position : player.transform.position + Vector3.up * 1.5f;

            // Pull remaining phantoms back into the sentry
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                PhantomHammer phantom = activePhantoms[i];
                // Only phantoms reporting IsActive move, at 40 units per second. That is 16 units
                // over the phase, so a phantom farther away is released where it stands.
                if (phantom.IsActive)
                {
                    phantom.Transform.position = Vector3.MoveTowards(phantom.Transform.position, sentryCenter, deltaTime * 40f);
                }
            }

            // Once the time is up, Reset releases all phantoms and clears IsSequenceActive, which
            // ends the sequence.
            if (elapsed >= 0.4f)
            {
                sentry.Glow?.Surge(1.5f);
                MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, sentryCenter, config, 0.6f);
                Reset();
            }
        }

        // ==========================================
        // ORBIT STATIC HELPERS
        // ==========================================
        private static Vector3 CalculateOrbitPosition(Vector3 center, int slotIndex, int totalSlots, float radius, float speed, float time)
        {
            // Angles are in degrees until converted, so speed is in degrees per second. Example: 4
            // phantoms give 5 slots 72° apart, and slot 2 sits at 144° plus time·speed. totalSlots
            // is always at least 1 because callers pass count + 1.
            float angleStep = 360f / totalSlots;
            float angle = (angleStep * slotIndex + time * speed) * Mathf.Deg2Rad;
            // The radius wobbles by ±0.18 and the height by ±0.12 around 1.75 above the centre.
            // Per-slot phase offsets keep the hammers from bobbing in unison.
            float wobbleRadius = radius + Mathf.Sin(time * 2.5f + slotIndex) * 0.18f;
            float height = 1.75f + Mathf.Sin(time * 2.0f + slotIndex * 1.4f) * 0.12f;
            float x = Mathf.Cos(angle) * wobbleRadius;
            float z = Mathf.Sin(angle) * wobbleRadius;
            return center + new Vector3(x, height, z);
        }

        private static Vector3 CalculateOrbitTangent(int slotIndex, int totalSlots, float speed, float time)
        {
            float angleStep = 360f / totalSlots;
            // Uses the same angle as CalculateOrbitPosition. (-sin, cos) is the derivative
            // direction of (cos, sin), a unit horizontal vector pointing toward increasing angle;
            // the wobble is not included.
            float angle = (angleStep * slotIndex + time * speed) * Mathf.Deg2Rad;
            float tx = -Mathf.Sin(angle);
            float tz = Mathf.Cos(angle);
            return new Vector3(tx, 0f, tz);
        }

        // ==========================================
        // TERMINATION
        // ==========================================
        internal void Reset()
        {
            // Called at the start of both Start methods and at the end of Recovering. Being
            // internal, it can also cancel a running sequence at once.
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
            // Both sets are cleared so that no claimed target or impact point carries over into
            // the next sequence.
            activeTargetIds.Clear();
            trailDetonationPoints.Clear();

            // Release all active phantoms to pool
            for (int i = 0; i < activePhantoms.Count; i++)
            {
                // Phantoms go back in whatever state and position they have at that moment.
                pool.Release(activePhantoms[i]);
            }
            // Clearing the list after release means no phantom stays referenced here once the pool
            // has it back.
            activePhantoms.Clear();
        }
    }
}
