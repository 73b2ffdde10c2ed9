/*
 * Simulates one thrown hammer as a standalone Unity physics object that moves through a state
 * machine: free flight on a dynamic rigidbody, embedding in a surface, kinematic return to the
 * owner's hand, cursor-driven or ability-driven hovering, planting, and final recovery. Spawn
 * builds the object, its colliders and helpers, wires in the owner, config, animation driver,
 * authority gateway and callbacks, and starts the outbound flight. The public methods then switch
 * states on request. Each state change is previewed through the authority gateway, committed once
 * the local changes succeed, and abandoned if they throw. FixedUpdate enforces the owner distance
 * limits and runs a per-state tick. The ticks sweep sphere casts along the path and resolve hits
 * on characters and surfaces, which deals damage, carves terrain and decides whether the hammer
 * continues or embeds; catching, recovery, despawn and destruction all end in Recovered.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Only one actor may sit on an object; Spawn creates a fresh root object for each throw and
    /// adds this component to it once.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class MjolnirWorldActor : MonoBehaviour
    {
        /// <summary>
        /// Hard leash: while the owner is alive and present, FixedUpdate despawns any non-returning
        /// hammer farther away than this, and TickOutbound passes the same value to the
        /// distance-limited speed calculation.
        /// </summary>
        private const float MaximumOwnerDistance = 1000f;
        /// <summary>
        /// FixedUpdate starts an automatic recall once a non-returning hammer reaches this
        /// distance, 100 units inside the leash; once the hammer is returning, the despawn check no
        /// longer applies to it.
        /// </summary>
        private const float AutomaticRecallDistance = 900f;
        /// <summary>
        /// Lower speed bound passed, together with the leash distance, to
        /// AbilityMath.DistanceLimitedThrowSpeed on every outbound step.
        /// </summary>
        private const float MinimumOutboundSpeedAtDistanceLimit = 12f;

        /// <summary>
        /// Internal motion phases. LogicalState maps them onto the shared MjolnirState, reporting
        /// Returning and CatchBlend both as Recalling. FixedUpdate ticks only Outbound, Embedded,
        /// Returning, CatchBlend, CrosshairControlled and Levitating.
        /// </summary>
        private enum MotionState
        {
            /// <summary>
            /// Dynamic rigidbody flight under gravity, entered at spawn, after a cancelled recall
            /// and after crosshair control is released.
            /// </summary>
            Outbound,
            /// <summary>
            /// Kinematic and stopped where Embed placed it; a terrain landing may still sink
            /// slightly during the ground settle window.
            /// </summary>
            Embedded,
            Dropped,
            /// <summary>
            /// Kinematic flight toward the owner's hand, moved by TickReturn with its own sweeps
            /// rather than by physics contacts.
            /// </summary>
            Returning,
            /// <summary>
            /// Last part of the return, entered when the time to reach the hand drops to
            /// RecallCatchBlendSeconds; the rotation blends toward the hand pose.
            /// </summary>
            CatchBlend,
            CrosshairControlled,
            /// <summary>
            /// Held at the last control point, optionally bobbing; a new target far enough away
            /// switches the hammer back to CrosshairControlled.
            /// </summary>
            Levitating,
            Planted,
            /// <summary>
            /// Terminal phase, set just before destruction; FixedUpdate returns early and most
            /// entry points refuse to act.
            /// </summary>
            Recovered
        }

        private Rigidbody body;
        private CapsuleCollider actorCollider;
        private PhysicsMaterial contactMaterial;
        private Collider[] actorColliders = Array.Empty<Collider>();
        /// <summary>
        /// Instance ids hit during the outbound phase, covering both characters and struck surfaces
        /// (by surface stable id or collider id), so each one is damaged and gets impact effects at
        /// most once per phase.
        /// </summary>
        private readonly HashSet<int> damagedOutbound = new HashSet<int>();
        /// <summary>
        /// Same bookkeeping for the return phase; BeginRecall clears it, so a target hit on the way
        /// out can be hit again on the way back.
        /// </summary>
        private readonly HashSet<int> damagedOnReturn = new HashSet<int>();
        /// <summary>
        /// Reusable sphere-cast buffer. A cast that fills all 64 slots may have dropped hits, so
        /// SweepSegment then repeats it with the allocating call.
        /// </summary>
        private readonly RaycastHit[] sweepHits = new RaycastHit[64];
        /// <summary>
        /// Parallel flags marking which buffered hits the nearest-first loop in SweepSegment has
        /// already handled.
        /// </summary>
        private readonly bool[] processedSweepHits = new bool[64];
        /// <summary>
        /// Reusable overlap buffer for ResolveCancellationOverlap, with the same full-buffer
        /// fallback as the sweep buffer.
        /// </summary>
        private readonly Collider[] cancellationOverlapHits =
            new Collider[32];
        /// <summary>
        /// Mesh and skinned renderers of the hammer model only, without the effect renderers under
        /// the effect anchor; TryVisualSurfaceContact reads them to find where the visible model
        /// touches a surface.
        /// </summary>
        private Renderer[] actorRenderers = Array.Empty<Renderer>();
        private FoliageFilter foliage;
        private RecallSteering recallSteering;
        private ThrowGuidance guidance;
        private FlightOrientation flightOrientation;
        private MjolnirLightningTrailEmitter trail;
        /// <summary>
        /// Invoked by Catch and by DespawnAtDistanceLimit once the hammer is handed back to its
        /// owner.
        /// </summary>
        private Action<MjolnirWorldActor> caught;
        /// <summary>
        /// Invoked only from OnDestroy, when the actor is destroyed without any of the deliberate
        /// teardown paths having run.
        /// </summary>
        private Action<MjolnirWorldActor> lost;
        private Action<MjolnirActorEvent> eventSink;
        private MjolnirConfig config;
        private ManualLogSource logger;
        private MjolnirAnimationDriver animationDriver;
        private MjolnirAuthorityGateway authority;
        /// <summary>
        /// Yields a fresh recall sequence number when BeginRecall receives none; the flag argument
        /// tells whether the recall is a lightning summon.
        /// </summary>
        private Func<bool, long> nextReturnSequence;
        private ThrowProfile throwProfile;
        private MotionState state;
        /// <summary>
        /// World position at the end of the previous FixedUpdate; TickOutbound measures travel from
        /// it, and SweepOutbound starts its casts there.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Start point of the throw; together with distanceTravelled and peakAltitude it sizes
        /// outbound terrain craters.
        /// </summary>
        private Vector3 releasePosition;
        private float distanceTravelled;
        private float peakAltitude;
        /// <summary>
        /// Seconds since spawn, advanced each FixedUpdate; ResolveImpact passes through ships
        /// during the first 0.2 seconds of an outbound flight.
        /// </summary>
        private float life;
        /// <summary>
        /// Seconds since the current recall began; reaching RecallTimeout forces an emergency
        /// catch.
        /// </summary>
        private float returnLife;
        /// <summary>
        /// Scalar return speed. BeginRecall resets it to 8 and TickReturn ramps it; it also drives
        /// return damage, return craters and the recall sound level.
        /// </summary>
        private float returnSpeed;
        /// <summary>
        /// Length of the terrain settle window in seconds; the same constant also appears as a
        /// factor in crater sizing.
        /// </summary>
        private const float GroundSettleWindowSeconds = 1.5f;
        /// <summary>
        /// Gap left between the visible model and a surface when the hammer is placed or settled.
        /// </summary>
        private const float GroundSettleSkin = 0.005f;
        /// <summary>
        /// Seconds the outbound body has stayed near rest; after 0.2 seconds the lightning starts
        /// its landing fade.
        /// </summary>
        private float stationarySeconds;
        private float groundSettleRemaining;
        private float groundSettleContactOffsetY;
        private Vector3 recallVelocity;
        /// <summary>
        /// Set by every deliberate end of the actor (rollback, recovery, catch, duplicate
        /// invalidation, leash despawn) so that OnDestroy skips its own recovery bookkeeping.
        /// </summary>
        private bool teardownComplete;
        private bool incomingAnnounced;
        private bool longRecallAnnounced;
        /// <summary>
        /// When set, an Outbound hammer is plain physics: there are no speed caps, no guidance and
        /// no outbound sweeps, and OnCollisionEnter handles only foliage.
        /// </summary>
        private bool physicsReleasedAfterRecall;
        /// <summary>
        /// When set, the next collision in OnCollisionEnter embeds the hammer at once and uses
        /// cancellationImpactSpeed for any crater; guided steering stays off until then.
        /// </summary>
        private bool stopOnNextSurfaceImpact;
        /// <summary>
        /// Warn-once flags, so each full-buffer fallback logs only one warning per actor.
        /// </summary>
        private bool sweepSaturationWarned;
        private bool cancellationSaturationWarned;
        /// <summary>
        /// Speed the hammer had when its recall was cancelled, used for the crater on the next
        /// surface impact.
        /// </summary>
        private float cancellationImpactSpeed;
        private long throwSequence;
        private long recallSequence;
        /// <summary>
        /// Seconds the recall input has been held; it drives GetHoldMultiplier, the return damage
        /// bonuses and recall steering.
        /// </summary>
        private float recallHoldTime;
        /// <summary>
        /// Owner distance when the recall began; used by the entry damage multipliers, the one-shot
        /// rule and the return crater distance.
        /// </summary>
        private float recallStartDistance;
        /// <summary>
        /// Rotation at the moment CatchBlend began; the blend slerps from it to the hand rotation,
        /// and catchBlendWeight only ever rises during a blend.
        /// </summary>
        private Quaternion catchBlendStartRotation;
        private float catchBlendWeight;
        /// <summary>
        /// Set once the hammer reaches the hand pose; the next TickReturn then performs the catch.
        /// </summary>
        private bool catchPoseArrived;
        private MjolnirLoopingSound recallSound;
        /// <summary>
        /// Velocities captured just before the physics step, so a foliage contact can be undone and
        /// the furrow can use the approach velocity rather than the velocity after contact.
        /// </summary>
        private Vector3 outboundVelocityBeforePhysics;
        private Vector3 outboundAngularVelocityBeforePhysics;
        /// <summary>
        /// Latest requested control point; TickCrosshairControl eases smoothedControlTarget toward
        /// it on every step.
        /// </summary>
        private Vector3 controlTarget;
        private Vector3 smoothedControlTarget;
        private Vector3 controlVelocity;
        private Vector3 lastControlTarget;
        /// <summary>
        /// Time.time when levitation began, the zero of the hover bob phase.
        /// </summary>
        private float hoverStarted;
        /// <summary>
        /// Ability-control overrides. A zero speed, acceleration or deceleration falls back to the
        /// crosshair config value in TickCrosshairControl.
        /// </summary>
        private bool abilityControl;
        private bool abilityControlIgnoresCharacters;
        private bool abilityControlPhasesThroughScenery;
        private float abilityControlMaximumSpeed;
        private float abilityControlAcceleration;
        private float abilityControlDeceleration;

        internal Player Owner { get; private set; }
        /// <summary>
        /// Inventory item this world object stands for; several paths write the persisted hammer
        /// state into its custom data.
        /// </summary>
        internal ItemDrop.ItemData Token { get; private set; }
        internal bool IsReturning
        {
            // Both return phases count, so callers treat the catch blend as a recall still in
            // progress.
            get { return state == MotionState.Returning || state == MotionState.CatchBlend; }
        }
        /// <summary>
        /// Only the kinematic holds count as resting; Dropped and Outbound do not.
        /// </summary>
        internal bool IsResting
        {
            get
            {
                return state == MotionState.Embedded
                    || state == MotionState.Levitating
                    || state == MotionState.Planted;
            }
        }
        /// <summary>
        /// Levitating counts as controlled, so StopCrosshairControl and ReleaseCrosshairControl
        /// both accept a hovering hammer.
        /// </summary>
        internal bool IsCrosshairControlled
        { get { return state == MotionState.CrosshairControlled || state == MotionState.Levitating; } }
        internal bool IsPlanted
        { get { return state == MotionState.Planted; } }
        internal Vector3 Position
        { get { return transform.position; } }
        /// <summary>
        /// Picks the active motion source. Returning and CatchBlend report the scalar returnSpeed,
        /// CrosshairControlled reports the kinematic control velocity, and every other state,
        /// Levitating included, reads the rigidbody.
        /// </summary>
        internal float Speed
        {
            get
            {
                if (IsReturning)
                {
                    return returnSpeed;
                }

                if (state == MotionState.CrosshairControlled)
                {
                    return controlVelocity.magnitude;
                }

                return body != null ? body.linearVelocity.magnitude : 0f;
            }
        }
        /// <summary>
        /// Uses the same source selection as Speed, so the two stay consistent; during a return the
        /// vector is the steered direction times returnSpeed from the last TickReturn.
        /// </summary>
        internal Vector3 Velocity
        {
            get
            {
                if (IsReturning)
                {
                    return recallVelocity;
                }

                if (state == MotionState.CrosshairControlled)
                {
                    return controlVelocity;
                }

                return body != null
                    ? body.linearVelocity
                    : Vector3.zero;
            }
        }
        /// <summary>
        /// Only a steered hammer that is rising reports a value: a control velocity of (2, -3, 1)
        /// gives 0, and (0, 4, 0) gives 4.
        /// </summary>
        internal float ControlUpwardSpeed
        {
            get
            {
                return state == MotionState.CrosshairControlled
                    ? Mathf.Max(0f, controlVelocity.y)
                    : 0f;
            }
        }
        /// <summary>
        /// Recovered has no case and falls through to the final return.
        /// </summary>
        internal MjolnirState LogicalState
        {
            get
            {
                switch (state)
                {
                    case MotionState.Outbound:
                        return MjolnirState.Thrown;
                    case MotionState.Embedded:
                        return MjolnirState.Embedded;
                    case MotionState.Dropped:
                        return MjolnirState.Dropped;
                    case MotionState.Returning:
                        return MjolnirState.Recalling;
                    case MotionState.CatchBlend:
                        return MjolnirState.Recalling;
                    case MotionState.CrosshairControlled:
                        return MjolnirState.CrosshairControlled;
                    case MotionState.Levitating:
                        return MjolnirState.Levitating;
                    case MotionState.Planted:
                        return MjolnirState.Planted;
                }

                return MjolnirState.Recovered;
            }
        }
        internal string StateName { get { return state.ToString(); } }
        /// <summary>
        /// Both checks are needed: the reference test, and Unity's overloaded bool, which is false
        /// for a destroyed Player. Without a live owner the distance is 0.
        /// </summary>
        internal float DistanceToOwner
        {
            get
            {
                return Owner != null &&
                    Owner
                    ? Vector3.Distance(
                        transform.position,
                        Owner.transform.position)
                    : 0f;
            }
        }
        /// <summary>
        /// Set by Catch; true when the catch came from a timeout, the teleport fallback or
        /// RecoverNow.
        /// </summary>
        internal bool WasEmergencyCatch { get; private set; }
        /// <summary>
        /// Set only by DespawnAtDistanceLimit, before the caught callback runs, so the callback can
        /// tell a leash despawn from a real catch.
        /// </summary>
        internal bool WasDistanceLimitDespawn { get; private set; }

        /// <summary>
        /// Adds Time.deltaTime while the recall input is held and resets on release, so it expects
        /// one call per rendered frame.
        /// </summary>
        internal void UpdateRecallHold(bool isHeld)
        {
            if (isHeld)
            {
                recallHoldTime += Time.deltaTime;
            }
            else
            {
                recallHoldTime = 0f;
            }
        }

        /// <summary>
        /// Linear in hold time and capped after 1.25 seconds: 0 s gives 1, 0.5 s gives 1 + 0.5 *
        /// 1.6 = 1.8, and 1.25 s or longer gives 3.
        /// </summary>
        internal float GetHoldMultiplier()
        {
            return 1f + Mathf.Clamp(recallHoldTime, 0f, 1.25f) * 1.6f;
        }

        /// <summary>
        /// Builds the world hammer for one throw. It creates a root object holding the model, two
        /// colliders, a runtime physics material and a dynamic rigidbody, then adds the actor and
        /// its helpers, and finally registers the actor and announces the throw. Any exception
        /// undoes the partial build and is rethrown to the caller.
        /// </summary>
        internal static MjolnirWorldActor Spawn(
            Player owner,
            ItemDrop.ItemData token,
            Vector3 position,
            Vector3 velocity,
            ThrowProfile profile,
            long sequence,
            MjolnirConfig config,
            ManualLogSource logger,
            MjolnirAnimationDriver animationDriver,
            MjolnirAuthorityGateway authority,
            Func<bool, long> nextReturnSequence,
            Action<MjolnirWorldActor> caught,
            Action<MjolnirWorldActor> lost,
            Action<MjolnirActorEvent> eventSink)
        {
            var root = new GameObject("Jalledex_Mjolnir_World_Physical");
            MjolnirWorldActor actor = null;
            try
            {
                // Below a speed of about 0.1 the velocity direction is unreliable, so the owner's
                // facing sets both the orientation and the spin axis.
                Vector3 spawnDirection = velocity.sqrMagnitude > 0.01f
                    ? velocity.normalized
                    : owner.transform.forward;
                // The same FlightOrientation instance later becomes the actor's flightOrientation,
                // so the starting alignment and the later steering share state.
                var initialOrientation = new FlightOrientation(config);
                root.transform.SetPositionAndRotation(
                    position,
                    initialOrientation.AlignStraight(
                        animationDriver.HammerRotation,
                        spawnDirection));
                MjolnirHammerVisual.Attach(
                    token.m_dropPrefab,
                    root.transform);

                // The capsule runs along local z (direction 2) behind the origin for the handle,
                // covering z -0.48 to 0.2; the box covers the head from z 0.05 to 0.41.
                var collider = root.AddComponent<CapsuleCollider>();
                collider.radius = 0.1f;
                collider.height = 0.68f;
                collider.direction = 2;
                collider.center = new Vector3(0f, 0f, -0.14f);
                var faceCollider = root.AddComponent<BoxCollider>();
                faceCollider.center = new Vector3(0f, 0f, 0.23f);
                faceCollider.size = new Vector3(0.56f, 0.42f, 0.36f);
                // Zero bounciness with Minimum bounce combining means contacts never bounce, and
                // Maximum friction combining lets the higher friction of the two surfaces win.
                var contactMaterial = new PhysicsMaterial("Mjolnir_HeavyContact")
                {
                    dynamicFriction = 0.82f,
                    staticFriction = 0.9f,
                    bounciness = 0f,
                    frictionCombine = PhysicsMaterialCombine.Maximum,
                    bounceCombine = PhysicsMaterialCombine.Minimum
                };
                collider.sharedMaterial = contactMaterial;
                faceCollider.sharedMaterial = contactMaterial;
                var actorColliders = new Collider[] { collider, faceCollider };
                var body = root.AddComponent<Rigidbody>();
                // Mass, drag and center of mass come from config; the angular damping and spin cap
                // are fixed here and restored to the same values whenever physics flight resumes.
                body.mass = config.ThrowMass.Value;
                body.useGravity = true;
                body.linearDamping = config.ThrowDrag.Value;
                body.angularDamping = 0.02f;
                body.maxAngularVelocity = 30f;
                body.centerOfMass = config.ThrowCenterOfMassOffset.Value;
                // Continuous dynamic detection stops the fast hammer from tunnelling through thin
                // colliders between physics steps.
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                // The launch speed is capped at ThrowMaximumImpactSpeed, the same cap TickOutbound
                // enforces on every step.
                body.linearVelocity = Vector3.ClampMagnitude(
                    velocity,
                    config.ThrowMaximumImpactSpeed.Value);
                // Spin is about the flight direction. SpinRate is in degrees per second, so it is
                // converted and capped at 30 rad/s; 720 deg/s gives about 12.57 rad/s.
                body.angularVelocity = spawnDirection *
                    Mathf.Min(
                        body.maxAngularVelocity,
                        profile.SpinRate * Mathf.Deg2Rad);

                // Fields are assigned straight after AddComponent. The helpers get lambdas, so
                // they read the live Owner and foliage filter rather than values copied now.
                actor = root.AddComponent<MjolnirWorldActor>();
                actor.Owner = owner;
                actor.Token = token;
                actor.body = body;
                actor.actorCollider = collider;
                actor.actorColliders = actorColliders;
                actor.actorRenderers = CollectVisualRenderers(root);
                actor.contactMaterial = contactMaterial;
                actor.caught = caught;
                actor.eventSink = eventSink;
                actor.config = config;
                actor.logger = logger;
                actor.animationDriver = animationDriver;
                actor.authority = authority;
                actor.nextReturnSequence = nextReturnSequence;
                actor.foliage = new FoliageFilter(
                    collider,
                    actorColliders,
                    body,
                    actor.transform);
                actor.recallSteering = new RecallSteering(
                    config,
                    actor.transform,
                    () => actor.Owner,
                    candidate => actor.foliage.ShouldIgnore(candidate));
                actor.guidance = new ThrowGuidance(
                    config,
                    actor.transform,
                    () => actor.Owner,
                    candidate => actor.foliage.ShouldIgnore(candidate),
                    actor.IsGuidanceTarget);
                actor.flightOrientation = initialOrientation;
                actor.flightOrientation.BeginFlight();
                actor.trail = MjolnirLightningTrailEmitter.AttachToHammer(root, config);
                actor.throwProfile = profile;
                actor.throwSequence = sequence;
                actor.lost = lost;
                // previousPosition, releasePosition and peakAltitude all start at the spawn point,
                // so the first outbound step measures only its own travel.
                actor.previousPosition = position;
                actor.releasePosition = position;
                actor.peakAltitude = position.y;
                actor.outboundVelocityBeforePhysics = body.linearVelocity;
                actor.outboundAngularVelocityBeforePhysics = body.angularVelocity;
                actor.state = MotionState.Outbound;
                // Owner collisions are disabled before the first physics step, so the hammer
                // cannot strike the thrower on release.
                actor.IgnoreOwnerCollisions();
                actor.foliage.PreparePassThrough();

                MjolnirEffects.AddPersistentHammerLightning(root, config);

                // Registration, the Thrown state and the network announcement come last, after the
                // actor is fully wired.
                MjolnirActiveRegistry.Current?.RegisterActor(actor);
                MjolnirActiveRegistry.Current?.SetState(
                    token,
                    MjolnirState.Thrown);
                MjolnirNetService.Current?.AnnounceThrow(actor, velocity, profile.NormalizedCharge);
                return actor;
            }
            catch
            {
                // If the actor exists, RollbackFailedSpawn unregisters it and destroys the root;
                // if that fails too, the root is destroyed directly. Either way the original
                // exception is rethrown.
                if (actor != null)
                {
                    try
                    {
                        actor.RollbackFailedSpawn();
                    }
                    catch
                    {
                        UnityEngine.Object.Destroy(root);
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(root);
                }

                throw;
            }
        }

        /// <summary>
        /// Includes inactive children. Renderers under the hammer's effect anchor are excluded, so
        /// only the model's geometry counts in contact tests.
        /// </summary>
        private static Renderer[] CollectVisualRenderers(GameObject root)
        {
            Transform effectAnchor =
                MjolnirEffects.FindHammerEffectAnchor(root);
            return Array.FindAll(
                root.GetComponentsInChildren<Renderer>(true),
                renderer =>
                    (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    && (effectAnchor == null
                        || !renderer.transform.IsChildOf(effectAnchor)));
        }

        /// <summary>
        /// Collects the renderers again after swapping the model, because TryVisualSurfaceContact
        /// depends on the list.
        /// </summary>
        internal void RefreshVisual(GameObject itemPrefab)
        {
            MjolnirHammerVisual.Attach(itemPrefab, transform);
            actorRenderers = CollectVisualRenderers(gameObject);
        }

        /// <summary>
        /// Marks the actor Recovered and teardownComplete before destruction, so OnDestroy neither
        /// commits a Recover command nor fires the lost callback. The finally destroys the object
        /// even when there is no registry.
        /// </summary>
        internal void RollbackFailedSpawn()
        {
            state = MotionState.Recovered;
            teardownComplete = true;
            try
            {
                MjolnirActiveRegistry registry = MjolnirActiveRegistry.Current;
                if (registry == null)
                {
                    return;
                }

                registry.UnregisterActor(this);
            }
            finally
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Returns true if a recall is already running and false if the hammer is Recovered or the
        /// authority preview refuses. Otherwise it switches the hammer to kinematic Returning and
        /// returns true. A positive sequence from the caller is reused; otherwise a new one is
        /// drawn.
        /// </summary>
        internal bool BeginRecall(bool lightningSummon = false, long sequence = 0L)
        {
            if (state == MotionState.Returning
                || state == MotionState.CatchBlend
                || state == MotionState.Recovered)
            {
                return state == MotionState.Returning
                    || state == MotionState.CatchBlend;
            }

            // Ability control is cleared before the preview, so it ends even when the recall is
            // then refused.
            ResetAbilityControl();

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.BeginRecall,
                "BeginRecall");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            try
            {
                recallSequence = sequence > 0L
                    ? sequence
                    : nextReturnSequence(lightningSummon);
                // Distance is taken before anything moves; recallStartDistance later scales return
                // damage and return craters.
                float distanceAtRelease = DistanceToOwner;
                recallStartDistance = distanceAtRelease;
            if (lightningSummon)
                {
                    // Persist summon state on the item for summon lifecycle
                    Token.m_customData["com.jalledex.valheimmjolnir.state"] = "LightningSummoned";
                    // The summon branch writes the summon marker to the item and starts the summon
                    // pose and effects, while a plain recall only starts the recall pose; each
                    // branch reports its own event with the same distance and sequence.
                    animationDriver.BeginSummon(transform);
                    if (Owner != null && Owner)
                    {
                        MjolnirEffects.CreateDramaticSummon(Owner, transform.position, config);
                    }
                    Notify(
                        MjolnirActorEventType.SummonStarted,
                        distanceAtRelease,
                        recallSequence);
                }
                else
                {
                    animationDriver.BeginRecall(transform);
                    Notify(
                        MjolnirActorEventType.RecallStarted,
                        distanceAtRelease,
                        recallSequence);
                }

                MjolnirEffects.TryCreateVanillaEffect(
                    "sfx_mace_swing",
                    transform.position,
                    Quaternion.identity,
                    6f,
                    6f);

                state = MotionState.Returning;
                physicsReleasedAfterRecall = false;
                stopOnNextSurfaceImpact = false;
                // Begin returning state: physics is dropped and handled kinematically
                MjolnirActiveRegistry.Current?.SetState(
                    Token,
                    MjolnirState.Recalling);
                // Ensure the persistent hammer lightning does not fade while returning
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);

                // With a kinematic body and trigger colliders, physics contacts can no longer push
                // the hammer; TickReturn moves it by MovePosition and resolves hits with its own
                // sweeps.
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
                returnLife = 0f;
                // Every recall starts at 8 units per second and ramps toward the adaptive limit.
                returnSpeed = 8f;
                recallVelocity = Vector3.zero;
                catchBlendWeight = 0f;
                catchPoseArrived = false;

                // Per-recall resets: orientation steering restarts, the incoming and long-distance
                // events can fire again, and the return hit bookkeeping is cleared.
                flightOrientation.BeginFlight();
                incomingAnnounced = false;
                longRecallAnnounced = false;
                damagedOnReturn.Clear();

                // Replace throw visuals with a more dramatic summon trail
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.AddSummonLightningTrail(gameObject, config);

                // Steering and guidance state from earlier flights must not carry over into the
                // return path.
                recallSteering.Reset();
                guidance.Reset();
                // The commit comes only after every local change has succeeded; an exception
                // before it abandons the preview in the catch below and is rethrown.
                authority.Commit(preview);
                MjolnirNetService.Current?.AnnounceRecall(
                    this,
                    Owner != null && Owner
                        ? Owner.transform.position
                        : transform.position);
                return true;
            }
            catch
            {
                authority.Abandon(preview, "exception");
                throw;
            }
        }

        /// <summary>
        /// Refused while the hammer is returning, recovered or has no body. Otherwise it places the
        /// hammer 0.22 units off the surface along the normal, upright on it, facing its current
        /// forward flattened onto the surface plane, and freezes it kinematically.
        /// </summary>
        internal bool Plant(Vector3 position, Vector3 normal)
        {
            if (state == MotionState.Returning
                || state == MotionState.CatchBlend
                || state == MotionState.Recovered
                || body == null)
            {
                return false;
            }

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.PlantAtCrosshair,
                "Plant");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            // The committed flag lets the finally abandon the preview on any exception thrown
            // before the commit, without catching the exception itself.
            bool committed = false;
            try
            {
                ResetAbilityControl();

                // A near-zero normal falls back to world up.
                Vector3 upward = normal.sqrMagnitude > 0.001f
                    ? normal.normalized
                    : Vector3.up;
                // A forward vector that points along the normal has no in-plane part, so world
                // forward is used instead.
                Vector3 facing = Vector3.ProjectOnPlane(transform.forward, upward);
                if (facing.sqrMagnitude < 0.001f)
                {
                    facing = Vector3.forward;
                }

                transform.SetPositionAndRotation(
                    position + upward * 0.22f,
                    Quaternion.LookRotation(facing.normalized, upward));
                // The rigidbody pose is copied from the transform, so physics agrees with the new
                // placement before the next step.
                body.position = transform.position;
                body.rotation = transform.rotation;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
                // Planted has no per-step tick, so the hammer stays exactly here until another
                // command moves it.
                state = MotionState.Planted;
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.Planted);
                authority.Commit(preview);
                committed = true;
                return true;
            }
            finally
            {
                if (!committed)
                {
                    authority.Abandon(preview, "exception");
                }
            }
        }

        /// <summary>
        /// The public entry uses the strictest clearance test: characters block the target and
        /// scenery is not phased.
        /// </summary>
        internal bool BeginCrosshairControl(Vector3 target)
        {
            return BeginCrosshairControl(
                target,
                ignoreCharacters: false,
                phaseThroughScenery: false);
        }

        /// <summary>
        /// Fails when the hammer is returning or recovered, or when the target is not finite or not
        /// clear. Otherwise it turns the hammer kinematic and starts steering it toward the target.
        /// </summary>
        private bool BeginCrosshairControl(
            Vector3 target,
            bool ignoreCharacters,
            bool phaseThroughScenery)
        {
            if (state == MotionState.Returning
                || state == MotionState.CatchBlend
                || state == MotionState.Recovered
                || !IsControlTargetClear(
                    target,
                    ignoreCharacters,
                    phaseThroughScenery))
            {
                return false;
            }

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.BeginCrosshairControl,
                "BeginCrosshairControl");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            try
            {
                // Any earlier ability session is cleared first; BeginAbilityControl sets its own
                // flags again after this returns true.
                ResetAbilityControl();
                state = MotionState.CrosshairControlled;
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
                controlTarget = target;
                // Smoothing starts at the target itself, so the first steps head straight for it
                // rather than easing from an old point.
                smoothedControlTarget = target;
                lastControlTarget = target;
                controlVelocity = Vector3.zero;
                recallSteering.Reset();
                guidance.Reset();
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);

                MjolnirActiveRegistry.Current?.SetState(
                    Token,
                    MjolnirState.CrosshairControlled);
                authority.Commit(preview);
                return true;
            }
            catch
            {
                authority.Abandon(preview, "exception");
                throw;
            }
        }

        /// <summary>
        /// Accepted only while the hammer is steered or levitating, and the new target must pass
        /// the default clearance test.
        /// </summary>
        internal bool UpdateCrosshairTarget(Vector3 target)
        {
            if ((state != MotionState.CrosshairControlled
                    && state != MotionState.Levitating)
                || !IsControlTargetClear(target, false, false))
            {
                return false;
            }

            return UpdateControlTarget(target);
        }

        /// <summary>
        /// Starts control through the shared private path, then records the overrides. Negative
        /// values are clamped to 0, which TickCrosshairControl treats as a request to use the
        /// config value.
        /// </summary>
        internal bool BeginAbilityControl(
            Vector3 target,
            float maximumSpeed,
            float acceleration,
            float deceleration,
            bool ignoreCharacters,
            bool phaseThroughScenery = false)
        {
            if (!BeginCrosshairControl(
                    target,
                    ignoreCharacters,
                    phaseThroughScenery))
            {
                return false;
            }

            abilityControl = true;
            abilityControlIgnoresCharacters = ignoreCharacters;
            abilityControlPhasesThroughScenery = phaseThroughScenery;
            abilityControlMaximumSpeed = Mathf.Max(0f, maximumSpeed);
            abilityControlAcceleration = Mathf.Max(0f, acceleration);
            abilityControlDeceleration = Mathf.Max(0f, deceleration);
            return true;
        }

        /// <summary>
        /// Only changes an ability-control session that is already running.
        /// </summary>
        internal bool SetAbilityControlProfile(
            float maximumSpeed,
            float acceleration,
            float deceleration)
        {
            if (!abilityControl)
            {
                return false;
            }
            abilityControlMaximumSpeed = Mathf.Max(0f, maximumSpeed);
            abilityControlAcceleration = Mathf.Max(0f, acceleration);
            abilityControlDeceleration = Mathf.Max(0f, deceleration);
            return true;
        }

        /// <summary>
        /// Unlike UpdateCrosshairTarget, this runs no clearance test on the new target.
        /// </summary>
        internal bool UpdateAbilityControlTarget(Vector3 target)
        {
            return abilityControl
                && (state == MotionState.CrosshairControlled
                    || state == MotionState.Levitating)
                && UpdateControlTarget(target);
        }

        /// <summary>
        /// A levitating hammer keeps hovering, with no authority call, when the new target is
        /// within 0.15 units of its hover point. A farther target needs a preview before levitation
        /// turns back into active control. Targets for a hammer that is already steered are simply
        /// stored.
        /// </summary>
        private bool UpdateControlTarget(Vector3 target)
        {
            if (state == MotionState.Levitating
                && Vector3.Distance(target, smoothedControlTarget) <= 0.15f)
            {
                return true;
            }

            MjolnirAuthorityPreview preview = state == MotionState.Levitating
                ? authority.Preview(
                    Token,
                    MjolnirCommand.BeginCrosshairControl,
                    "UpdateCrosshairTarget")
                : null;
            if (preview != null && !preview.ShouldProceed)
            {
                return false;
            }

            controlTarget = target;
            if (state == MotionState.Levitating)
            {
                state = MotionState.CrosshairControlled;
                MjolnirActiveRegistry.Current?.SetState(
                    Token,
                    MjolnirState.CrosshairControlled);
                authority.Commit(preview);
            }
            return true;
        }

        /// <summary>
        /// Ends active steering by parking the hammer in Levitating at its current body position.
        /// Returns false when the hammer is not steered or the preview refuses. The exhausted flag
        /// selects the authority command that records running out of resources.
        /// </summary>
        internal bool StopCrosshairControl(bool exhausted = false)
        {
            if (!IsCrosshairControlled)
            {
                return false;
            }

            ResetAbilityControl();
            if (state == MotionState.Levitating)
            {
                // Resource exhaustion ends input, not an already-suspended body.
                return true;
            }
            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                exhausted
                    ? MjolnirCommand.ExhaustCrosshairLevitation
                    : MjolnirCommand.StopCrosshairControl,
                "StopCrosshairControl");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            // Levitation uses the current body position as its hover center; the hover clock
            // restarts and the lightning starts its landing fade.
            state = MotionState.Levitating;
            controlVelocity = Vector3.zero;
            controlTarget = body.position;
            smoothedControlTarget = body.position;
            lastControlTarget = body.position;
            hoverStarted = Time.time;
            MjolnirEffects.BeginHammerLightningLandingFade(gameObject);
            MjolnirActiveRegistry.Current?.SetState(
                Token,
                MjolnirState.Levitating);
            authority.Commit(preview);
            return true;
        }

        /// <summary>
        /// Hands a steered or levitating hammer back to physics as an Outbound throw that carries
        /// the current control velocity, or no velocity when it was levitating.
        /// </summary>
        internal void ReleaseCrosshairControl()
        {
            if (!IsCrosshairControlled)
            {
                return;
            }

            ResetAbilityControl();
            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.ReleaseCrosshairControl,
                "ReleaseCrosshairControl");
            if (!preview.ShouldProceed)
            {
                return;
            }

            bool committed = false;
            try
            {
                Vector3 releaseVelocity = state == MotionState.CrosshairControlled
                    ? controlVelocity
                    : Vector3.zero;
                guidance.Reset();
                state = MotionState.Outbound;
                physicsReleasedAfterRecall = false;
                stopOnNextSurfaceImpact = false;
                cancellationImpactSpeed = 0f;
                stationarySeconds = 0f;
                // Restores the same dynamic body settings Spawn uses; the cancellation flags were
                // cleared above, so the released hammer behaves like a normal guided throw.
                body.isKinematic = false;
                body.useGravity = true;
                body.linearDamping = config.ThrowDrag.Value;
                body.angularDamping = 0.02f;
                body.constraints = RigidbodyConstraints.None;
                body.collisionDetectionMode =
                    CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                SetActorCollidersTrigger(false);
                body.linearVelocity = releaseVelocity;
                body.WakeUp();
                // The next outbound travel measurement and sweep start from where control ended.
                previousPosition = transform.position;

                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
                MjolnirActiveRegistry.Current?.SetState(
                    Token,
                    MjolnirState.Thrown);

                authority.Commit(preview);
                committed = true;
            }
            finally
            {
                if (!committed)
                {
                    authority.Abandon(preview, "exception");
                }
            }
        }

        /// <summary>
        /// Called at the start of every state change that leaves or replaces a control session.
        /// </summary>
        private void ResetAbilityControl()
        {
            abilityControl = false;
            abilityControlIgnoresCharacters = false;
            abilityControlPhasesThroughScenery = false;
            abilityControlMaximumSpeed = 0f;
            abilityControlAcceleration = 0f;
            abilityControlDeceleration = 0f;
        }

        /// <summary>
        /// Non-finite targets always fail, and phasing always passes. Otherwise any non-trigger
        /// collider within RecallProbeRadius blocks the target; with ignoreCharacters, the hammer's
        /// own colliders, the owner's colliders and those of any Character are skipped.
        /// </summary>
        private bool IsControlTargetClear(
            Vector3 target,
            bool ignoreCharacters,
            bool phaseThroughScenery)
        {
            if (!MjolnirAbilityCommon.IsFinite(target))
            {
                return false;
            }
            if (phaseThroughScenery)
            {
                return true;
            }
            if (!ignoreCharacters)
            {
                return !Physics.CheckSphere(
                    target,
                    config.RecallProbeRadius.Value,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
            }
            Collider[] colliders = Physics.OverlapSphere(
                target,
                config.RecallProbeRadius.Value,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            foreach (Collider collider in colliders)
            {
                if (collider == null
                    || collider.transform.IsChildOf(transform)
                    || (Owner != null
                        && collider.transform.IsChildOf(Owner.transform))
                    || collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// When allowCatch is set and the hammer is already within catch distance of a ready hand,
        /// this catches it and returns false. Otherwise it turns the return into a physics flight
        /// that keeps the current pose, spin and motion, and returns true once committed.
        /// </summary>
        internal bool CancelRecall(
            bool allowCatch = true,
            bool stopAtFirstImpact = true)
        {
            if ((state != MotionState.Returning && state != MotionState.CatchBlend)
                || body == null)
            {
                return false;
            }

            if (allowCatch
                && Owner != null
                && Owner
                && animationDriver.CatchReady
                && Vector3.Distance(
                    transform.position,
                    animationDriver.HandPosition) <= config.RecallCatchDistance.Value)
            {
                Catch(false);
                return false;
            }

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.CancelRecall,
                "CancelRecall");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            bool committed = false;
            try
            {
                Vector3 position = body.position;
                Quaternion rotation = body.rotation;
                // The full vector is kept: its direction becomes the new velocity and its
                // magnitude the cancellation impact speed. A recall moving at 25 units per second
                // continues at 25 and makes a crater as a 25-speed impact.
                Vector3 direction = recallVelocity.sqrMagnitude > 0.0001f
                    ? recallVelocity
                    : body.linearVelocity;
                Vector3 angularVelocity = body.angularVelocity;

                guidance.Reset();
                state = MotionState.Outbound;
                // With stopAtFirstImpact the hammer embeds on its next collision; without it, the
                // hammer becomes plain physics with no sweeps or impact handling.
                physicsReleasedAfterRecall = !stopAtFirstImpact;
                stopOnNextSurfaceImpact = stopAtFirstImpact;
                cancellationImpactSpeed = direction.magnitude;
                returnLife = 0f;
                incomingAnnounced = false;
                longRecallAnnounced = false;
                stationarySeconds = 0f;
                body.isKinematic = false;
                body.useGravity = true;
                body.linearDamping = config.ThrowDrag.Value;
                body.angularDamping = 0.02f;
                body.constraints = RigidbodyConstraints.None;
                body.collisionDetectionMode =
                    CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                SetActorCollidersTrigger(false);
                // Pose and motion are applied again after the body turns dynamic and the colliders
                // turn solid.
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = direction;
                body.angularVelocity = angularVelocity;
                // While returning, the trigger colliders could end up inside geometry, so the body
                // is pushed out before it is woken and the first physics step starts from a free
                // pose.
                ResolveCancellationOverlap();
                body.WakeUp();
                previousPosition = transform.position;

                // Keep the persistent hammer lightning active during the throw as well
                MjolnirActiveRegistry.Current?.SetState(
                    Token,
                    MjolnirState.Thrown);

                // The recall pose is cancelled because the hammer is no longer heading for the
                // hand.
                animationDriver.CancelPose();

                // Restore the default throw trail
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);

                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);

                authority.Commit(preview);
                committed = true;
                return true;
            }
            finally
            {
                if (!committed)
                {
                    authority.Abandon(preview, "exception");
                }
            }
        }

        /// <summary>
        /// Releases an active recall as free physics with no catch, for use when the owner cannot
        /// receive the hammer.
        /// </summary>
        internal void ReleaseRecallForUnavailableOwner()
        {
            if (state == MotionState.Returning || state == MotionState.CatchBlend)
            {
                CancelRecall(allowCatch: false, stopAtFirstImpact: false);
            }
        }

        /// <summary>
        /// With equip set and the item still in the owner's inventory, this performs an emergency
        /// Catch. Otherwise it ends the actor, records Stored and destroys the object without
        /// invoking caught or lost.
        /// </summary>
        internal void RecoverNow(bool equip)
        {
            if (state == MotionState.Recovered)
            {
                return;
            }

            if (equip
                && Owner != null
                && Owner
                && Owner.GetInventory().ContainsItem(Token))
            {
                Catch(emergency: true);
                return;
            }

            state = MotionState.Recovered;
            teardownComplete = true;
            MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            // Return the persistent lightning state to Stored on recovery
            MjolnirActiveRegistry.Current?.SetState(
                Token, MjolnirState.Stored);
            animationDriver.CancelPose();
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Ends an actor that another one has replaced: the item is tagged as quarantined and
        /// Recovered, and no callbacks or authority commands run. OnDestroy still unregisters it
        /// and removes the trails.
        /// </summary>
        internal void InvalidateDuplicate()
        {
            if (state == MotionState.Recovered)
            {
                return;
            }

            state = MotionState.Recovered;
            teardownComplete = true;
            MjolnirEffects.RemoveHammerTrail(gameObject);
            MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            animationDriver?.CancelPose();
            if (Token?.m_customData != null)
            {
                Token.m_customData[
                    "com.jalledex.valheimmjolnir.quarantine"] =
                    "superseded-actor";
                Token.m_customData[
                    "com.jalledex.valheimmjolnir.state"] =
                    MjolnirState.Recovered.ToString();
            }

            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Pairs every hammer collider with every owner collider, inactive ones included, so parts
        /// of the owner that are enabled later stay ignored too.
        /// </summary>
        private void IgnoreOwnerCollisions()
        {
            Collider[] ownerColliders = Owner.GetComponentsInChildren<Collider>(true);
            foreach (Collider own in ownerColliders)
            {
                foreach (Collider actorCollider in actorColliders)
                {
                    Physics.IgnoreCollision(actorCollider, own, true);
                }
            }
        }

        private void SetActorCollidersTrigger(bool isTrigger)
        {
            foreach (Collider actorCollider in actorColliders)
            {
                if (actorCollider != null)
                {
                    actorCollider.isTrigger = isTrigger;
                }
            }
        }

        /// <summary>
        /// Runs up to three passes. Each pass finds the deepest penetration of any hammer collider
        /// into nearby scenery within 0.65 units and moves the body out along that direction by the
        /// depth plus 1 mm, so a depth of 0.05 gives a move of 0.051. A pass that finds no
        /// penetration ends the loop.
        /// </summary>
        private void ResolveCancellationOverlap()
        {
            const int maximumPasses = 3;
            for (int pass = 0; pass < maximumPasses; pass++)
            {
                Collider[] colliders = cancellationOverlapHits;
                int count = Physics.OverlapSphereNonAlloc(
                    transform.position,
                    0.65f,
                    colliders,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may have missed colliders, so the query is repeated with the
                // allocating call and its complete result is used.
                if (count == colliders.Length)
                {
                    colliders = Physics.OverlapSphere(
                        transform.position,
                        0.65f,
                        Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore);
                    count = colliders.Length;
                    if (!cancellationSaturationWarned)
                    {
                        cancellationSaturationWarned = true;
                        logger.LogWarning(string.Format(
                            "Mjolnir recall-cancellation query exceeded {0} colliders; using the complete allocating fallback.",
                            cancellationOverlapHits.Length));
                    }
                }
                Vector3 adjustment = Vector3.zero;
                float largestDepth = 0f;

                for (int index = 0; index < count; index++)
                {
                    Collider other = colliders[index];
                    // The hammer itself, its children and the owner are never pushed against.
                    if (other == null
                        || IsActorCollider(other)
                        || other.transform.IsChildOf(transform)
                        || (Owner != null && Owner
                            && other.transform.IsChildOf(Owner.transform)))
                    {
                        continue;
                    }

                    // Foliage is added to the pass-through set rather than resolved.
                    if (foliage.ShouldIgnore(other))
                    {
                        foliage.Ignore(other);
                        continue;
                    }

                    foreach (Collider actorCollider in actorColliders)
                    {
                        Vector3 direction;
                        float distance;
                        // Only the single deepest penetration in a pass is corrected; the next
                        // pass handles whatever remains.
                        if (!Physics.ComputePenetration(
                                actorCollider,
                                transform.position,
                                transform.rotation,
                                other,
                                other.transform.position,
                                other.transform.rotation,
                                out direction,
                                out distance)
                            || distance <= largestDepth)
                        {
                            continue;
                        }

                        largestDepth = distance;
                        adjustment = direction * (distance + 0.001f);
                    }
                }

                if (largestDepth <= 0f)
                {
                    break;
                }
                body.position += adjustment;
            }
        }

        private bool IsActorCollider(Collider candidate)
        {
            foreach (Collider actorCollider in actorColliders)
            {
                if (candidate == actorCollider)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The recall sound updates first, even for Recovered, so a looping sound is released once
        /// the recall ends. With a live owner, a non-returning hammer past 1000 units despawns and
        /// one past 900 starts recalling. Without one (missing, dead or teleporting), the recall is
        /// released, and a hammer below y -100 or still returning is recovered. Then the current
        /// state's tick runs, followed by the trail update and the previousPosition snapshot.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateRecallSound();
            if (state == MotionState.Recovered)
            {
                return;
            }

            life += Time.fixedDeltaTime;

            if (Owner != null
                && Owner
                && !Owner.IsDead()
                && !Owner.IsTeleporting())
            {
                float distanceToOwner = DistanceToOwner;
                if (!IsReturning
                    && distanceToOwner > MaximumOwnerDistance)
                {
                    DespawnAtDistanceLimit();
                    return;
                }

                if (!IsReturning
                    && distanceToOwner >= AutomaticRecallDistance)
                {
                    // The result is ignored; if the recall is refused, the same check repeats on
                    // the next step.
                    BeginRecall(false, 0L);
                }
            }
            else
            {
                ReleaseRecallForUnavailableOwner();
                // A hammer that has fallen below y -100 is recovered without equipping it.
                if (transform.position.y < -100f)
                {
                    RecoverNow(equip: false);
                    return;
                }
                // Reached when releasing the recall could not leave the return phases, for example
                // when the cancellation's preview refused.
                if (state == MotionState.Returning
                    || state == MotionState.CatchBlend)
                {
                    logger.LogWarning(
                        "Mjolnir could not release a recall for an unavailable owner; recovering the actor instead of simulating a return to nobody.");
                    RecoverNow(equip: false);
                    return;
                }
            }

            // Planted and Dropped have no case and stay where they are between commands.
            switch (state)
            {
                case MotionState.Outbound:
                    TickOutbound();
                    break;
                case MotionState.Embedded:
                    TickGroundSettle();
                    break;
                case MotionState.Returning:
                case MotionState.CatchBlend:
                    TickReturn();
                    break;
                case MotionState.CrosshairControlled:
                    TickCrosshairControl();
                    break;
                case MotionState.Levitating:
                    TickLevitation();
                    break;
            }

            UpdateTrail();
            // Recorded after the tick, so the next step's travel covers exactly one physics step.
            previousPosition = transform.position;
        }

        /// <summary>
        /// The trail shows only while the hammer moves under physics or its own control; its
        /// intensity follows Speed as a fraction of ThrowMaximumImpactSpeed.
        /// </summary>
        private void UpdateTrail()
        {
            if (trail == null)
            {
                return;
            }
            if (state != MotionState.Outbound
                && state != MotionState.Returning
                && state != MotionState.CatchBlend
                && state != MotionState.CrosshairControlled)
            {
                trail.Stop();
                return;
            }

            trail.Resume();
            trail.SetSpeed(LightningTrailPolicy.SpeedFraction(
                Speed,
                config.ThrowMaximumImpactSpeed.Value));
        }

        /// <summary>
        /// The loop exists only during Returning and CatchBlend, and leaving those states releases
        /// it. The level is returnSpeed divided by RecallLongDistanceMaximumSpeed (at least 1), so
        /// 30 out of 60 gives 0.5.
        /// </summary>
        private void UpdateRecallSound()
        {
            if (state != MotionState.Returning
                && state != MotionState.CatchBlend)
            {
                MjolnirLoopingSound expired = recallSound;
                recallSound = null;
                if (expired != null)
                {
                    expired.Release();
                }
                return;
            }
            if (recallSound == null)
            {
                // If Attach yields no sound, the next step tries again.
                recallSound = MjolnirLoopingSound.Attach(
                    MjolnirSoundCue.Recall,
                    transform,
                    config);
            }
            if (recallSound != null)
            {
                recallSound.SetLevel(Mathf.InverseLerp(
                    0f,
                    Mathf.Max(1f, config.RecallLongDistanceMaximumSpeed.Value),
                    returnSpeed));
            }
        }

        /// <summary>
        /// Each step eases the tracked point toward controlTarget, then accelerates the kinematic
        /// hammer toward it at a speed that can always stop in time, sweeping ahead so that scenery
        /// blocks it.
        /// </summary>
        private void TickCrosshairControl()
        {
            float dt = Time.fixedDeltaTime;
            // Frame-rate-independent smoothing: a rate of 10 with a 0.02 s step gives alpha = 1 -
            // e^-0.2, about 0.18 of the remaining gap per step.
            float alpha = 1f - Mathf.Exp(
                -config.CrosshairControlTargetSmoothing.Value * dt);
            smoothedControlTarget = Vector3.Lerp(
                smoothedControlTarget,
                controlTarget,
                alpha);

            Vector3 toTarget = smoothedControlTarget - body.position;
            float distance = toTarget.magnitude;
            // Within 0.12 units the hammer snaps to the point. An ability session holds it there,
            // while cursor control ends in levitation.
            if (distance <= 0.12f)
            {
                body.position = smoothedControlTarget;
                if (abilityControl)
                {
                    controlVelocity = Vector3.zero;
                }
                else
                {
                    StopCrosshairControl();
                }
                return;
            }

            Vector3 targetDirection = toTarget / distance;
            // Ability control flies straight at the target; cursor control lets recall steering
            // route around obstacles, scaled by the recall hold time.
            Vector3 direction = abilityControl
                ? targetDirection
                : recallSteering.CalculateDirection(
                    body.position,
                    targetDirection,
                    controlVelocity,
                    distance,
                    dt,
                    recallHoldTime);
            // Each ability override replaces its config value only when it is positive, so a
            // session can override speed alone.
            float maximumSpeed = abilityControl
                && abilityControlMaximumSpeed > 0f
                    ? abilityControlMaximumSpeed
                    : config.CrosshairControlMaximumSpeed.Value;
            float deceleration = abilityControl
                && abilityControlDeceleration > 0f
                    ? abilityControlDeceleration
                    : config.CrosshairControlDeceleration.Value;
            float acceleration = abilityControl
                && abilityControlAcceleration > 0f
                    ? abilityControlAcceleration
                    : config.CrosshairControlAcceleration.Value;
            // An ability session with a maximum speed flies at that speed; otherwise
            // AbilityMath.CrosshairControlSpeed derives the speed from the remaining distance and
            // the configured range.
            float desiredSpeed = abilityControl
                && abilityControlMaximumSpeed > 0f
                    ? maximumSpeed
                    : AbilityMath.CrosshairControlSpeed(
                        distance,
                        config.CrosshairControlMinimumSpeed.Value,
                        maximumSpeed,
                        config.CrosshairControlMaximumRange.Value);
            // Braking-distance limit from v^2 = 2ad: a deceleration of 20 with 2.5 units left
            // allows at most 10 units per second.
            float kinematicStopSpeed = Mathf.Sqrt(
                2f * deceleration * Mathf.Max(0.01f, distance));
            // Never mathematically overshoot the tracked point when approaching it.
            desiredSpeed = Mathf.Min(desiredSpeed, kinematicStopSpeed);
            controlVelocity = Vector3.MoveTowards(
                controlVelocity,
                direction * desiredSpeed,
                acceleration * dt);
            // If the velocity still points away from the target after turning, it is braked toward
            // zero instead.
            if (Vector3.Dot(controlVelocity, targetDirection) < 0f)
            {
                controlVelocity = Vector3.MoveTowards(
                    controlVelocity,
                    Vector3.zero,
                    deceleration * dt);
            }

            float travel = Mathf.Min(
                controlVelocity.magnitude * dt,
                distance);
            // Unless the session phases, movement is swept as a return. Characters struck under
            // control are therefore damaged with return rules and recorded in damagedOnReturn, and
            // PhaseOnly recall mode skips the sweep.
            RecallSweepDecision sweep = abilityControl
                && abilityControlPhasesThroughScenery
                    ? new RecallSweepDecision(false, travel)
                    : SweepReturn(
                        controlVelocity.normalized,
                        travel,
                        abilityControlIgnoresCharacters);
            // Movement uses the velocity's direction and the sweep's allowed distance, so a
            // blocked sweep stops the hammer short at the obstacle.
            body.MovePosition(
                body.position
                + controlVelocity.normalized * sweep.TravelDistance);
            // Rotation turns toward the motion only when the hammer is actually moving, which
            // avoids a LookRotation on a near-zero vector.
            if (controlVelocity.sqrMagnitude > 0.01f)
            {
                Quaternion desiredRotation = Quaternion.LookRotation(
                    controlVelocity.normalized,
                    Vector3.up);
                body.MoveRotation(Quaternion.Slerp(
                    body.rotation,
                    desiredRotation,
                    1f - Mathf.Exp(-6f * dt)));
            }

            if (sweep.Blocked)
            {
                controlVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// With a positive amplitude the hammer bobs sinusoidally around the smoothed control
        /// point; at 0.5 Hz it completes half a cycle after 1 s. With zero amplitude the body stays
        /// where levitation began.
        /// </summary>
        private void TickLevitation()
        {
            float amplitude = config.CrosshairControlHoverOscillation.Value;
            if (amplitude <= 0f)
            {
                return;
            }
            float phase = (Time.time - hoverStarted)
                * config.CrosshairControlHoverFrequency.Value
                * Mathf.PI * 2f;
            float vertical = Mathf.Sin(phase) * amplitude;
            body.MovePosition(smoothedControlTarget + Vector3.up * vertical);
        }

        /// <summary>
        /// Runs before the physics step, so the travel measured here is the previous step's motion
        /// and the sweep checks the path the body just took. The caps come first, then guidance,
        /// then orientation; the resulting velocities are snapshotted for foliage recovery.
        /// </summary>
        private void TickOutbound()
        {
            Vector3 velocity = body.linearVelocity;
            if (!physicsReleasedAfterRecall
                && velocity.magnitude > config.ThrowMaximumImpactSpeed.Value)
            {
                body.linearVelocity =
                    velocity.normalized * config.ThrowMaximumImpactSpeed.Value;
                velocity = body.linearVelocity;
            }
            // On top of the hard cap, AbilityMath.DistanceLimitedThrowSpeed gives a speed limit
            // from the current owner distance, the leash and the 12-unit floor.
            if (!physicsReleasedAfterRecall && velocity.sqrMagnitude > 0.0001f)
            {
                float distanceLimitedSpeed = AbilityMath.DistanceLimitedThrowSpeed(
                    config.ThrowMaximumImpactSpeed.Value,
                    DistanceToOwner,
                    MaximumOwnerDistance,
                    MinimumOutboundSpeedAtDistanceLimit);
                if (velocity.magnitude > distanceLimitedSpeed)
                {
                    body.linearVelocity =
                        velocity.normalized * distanceLimitedSpeed;
                }
            }
            // Guidance rewrites the velocity after the caps, so its result is not capped again on
            // this step.
            if (IsGuidedThrow)
            {
                body.linearVelocity = guidance.Steer(
                    transform.position,
                    body.linearVelocity,
                    throwProfile.NormalizedCharge,
                    Time.fixedDeltaTime);
            }

            body.MoveRotation(
                flightOrientation.Steer(
                    body.rotation,
                    body.linearVelocity,
                    Time.fixedDeltaTime));

            outboundVelocityBeforePhysics = body.linearVelocity;
            outboundAngularVelocityBeforePhysics = body.angularVelocity;
            // Foliage pass-through is prepared on every step, before physics runs.
            foliage.PreparePassThrough();

            Vector3 travel = transform.position - previousPosition;
            distanceTravelled += travel.magnitude;
            peakAltitude = Mathf.Max(peakAltitude, transform.position.y);

            // A sqrMagnitude of 0.16 is a speed of 0.4. After 0.2 s at or below it the lightning
            // starts its landing fade; any faster step cancels both the fade and the count.
            if (body.linearVelocity.sqrMagnitude <= 0.16f)
            {
                stationarySeconds += Time.fixedDeltaTime;
                if (stationarySeconds >= 0.2f)
                {
                    MjolnirEffects.BeginHammerLightningLandingFade(gameObject);
                }
            }
            else
            {
                stationarySeconds = 0f;
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
            }

            if (!physicsReleasedAfterRecall)
            {
                SweepOutbound(travel);
            }
        }

        /// <summary>
        /// Splits the travelled path into sub-steps of about 2 units, ceil(distance / 2) clamped to
        /// 1..12, so 5 units gives 3 casts of about 1.67. Stops when a segment is blocked or a hit
        /// has moved the hammer out of Outbound.
        /// </summary>
        private void SweepOutbound(Vector3 travel)
        {
            float distance = travel.magnitude;
            if (distance <= 0.01f)
            {
                return;
            }

            Vector3 direction = travel / distance;
            int subSteps = Mathf.Clamp(
                Mathf.CeilToInt(distance / 2f),
                1,
                12);
            float stepDistance = distance / subSteps;
            Vector3 origin = previousPosition;

            for (int step = 0; step < subSteps && state == MotionState.Outbound; step++)
            {
                // A blocked outbound segment means ResolveImpact has embedded the hammer, so the
                // later segments are skipped.
                if (!SweepSegment(origin, direction, stepDistance, false, false, out _))
                {
                    return;
                }
                origin += direction * stepDistance;
            }
        }

        /// <summary>
        /// Casts a sphere of radius 0.31 and handles the hits nearest first. Returns true when
        /// every hit was passed through, or false with travelDistance shortened when a hit stops
        /// the hammer. With ignoreCharacters, characters are skipped and the first other hit blocks
        /// without calling ResolveImpact.
        /// </summary>
        private bool SweepSegment(
            Vector3 origin,
            Vector3 direction,
            float distance,
            bool returning,
            bool ignoreCharacters,
            out float travelDistance)
        {
            travelDistance = distance;
            RaycastHit[] hits = sweepHits;
            int hitCount = Physics.SphereCastNonAlloc(
                origin,
                0.31f,
                direction,
                hits,
                distance,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            bool ordered = false;
            if (hitCount == sweepHits.Length)
            {
                // Fixed-capacity keeps ordinary sweeps allocation-free. When
                // the pool is exhausted, fall back to Unity's complete result
                // and inspect every returned hit in true distance order.
                hits = Physics.SphereCastAll(
                    origin,
                    0.31f,
                    direction,
                    distance,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                Array.Sort(hits, CompareHitDistance);
                hitCount = hits.Length;
                ordered = true;
                if (!sweepSaturationWarned)
                {
                    sweepSaturationWarned = true;
                    logger.LogWarning(string.Format(
                        "Mjolnir sweep exceeded {0} hits; using the complete sorted fallback.",
                        sweepHits.Length));
                }
            }
            else
            {
                // Buffered results come back unsorted, so the loop below picks the nearest
                // unprocessed hit each time and marks it in these flags.
                Array.Clear(
                    processedSweepHits,
                    0,
                    processedSweepHits.Length);
            }

            for (int processed = 0; processed < hitCount; processed++)
            {
                int index = processed;
                if (!ordered)
                {
                    // This selection by distance costs at most 64 * 64 comparisons and needs no
                    // allocation.
                    index = -1;
                    float nearestDistance = float.MaxValue;
                    for (int candidate = 0; candidate < hitCount; candidate++)
                    {
                        if (!processedSweepHits[candidate]
                            && hits[candidate].distance < nearestDistance)
                        {
                            index = candidate;
                            nearestDistance = hits[candidate].distance;
                        }
                    }

                    if (index < 0)
                    {
                        break;
                    }
                    processedSweepHits[index] = true;
                }

                RaycastHit hit = hits[index];
                Collider hitCollider = hit.collider;
                // The hammer's own colliders and attached children never count as hits.
                if (hitCollider == null
                    || IsActorCollider(hitCollider)
                    || hitCollider.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (foliage.ShouldIgnore(hitCollider))
                {
                    foliage.Ignore(hitCollider);
                    continue;
                }
                if (ignoreCharacters
                    && hitCollider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                // In ignoreCharacters mode a blocking scenery hit only limits the movement; it
                // deals no damage and creates no effects.
                if (ignoreCharacters)
                {
                    RecallSweepDecision scenery = RecallSweepPolicy.Plan(
                        distance,
                        hit.distance,
                        true,
                        true,
                        0.02f);
                    travelDistance = scenery.TravelDistance;
                    return false;
                }

                if (!ResolveImpact(
                    hitCollider,
                    hit.point,
                    hit.normal,
                    direction,
                    returning))
                {
                    // RecallSweepPolicy.Plan turns the segment length and the hit distance into
                    // how far the hammer may still move in this segment.
                    RecallSweepDecision decision = RecallSweepPolicy.Plan(
                        distance,
                        hit.distance,
                        returning,
                        returning,
                        0.02f);
                    travelDistance = decision.TravelDistance;
                    return false;
                }
            }

            return true;
        }

        private static int CompareHitDistance(
            RaycastHit left,
            RaycastHit right)
        {
            return left.distance.CompareTo(right.distance);
        }

        /// <summary>
        /// Decides what one hit does, returning true to keep travelling or false when the hammer
        /// stops or, while returning, is blocked. The checks run in this order: foliage, the early
        /// ship grace, characters, then surfaces.
        /// </summary>
        private bool ResolveImpact(
            Collider hitCollider,
            Vector3 point,
            Vector3 normal,
            Vector3 travelDirection,
            bool returning)
        {
            if (foliage.ShouldIgnore(hitCollider))
            {
                foliage.Ignore(hitCollider);
                return true;
            }

            // Ships are passed only during the first 0.2 seconds of an outbound flight, counted by
            // life since spawn.
            if (!returning
                && life < 0.2f
                && hitCollider.GetComponentInParent<Ship>() != null)
            {
                return true;
            }

            Character character = hitCollider.GetComponentInParent<Character>();
            if (character != null)
            {
                // The owner is never hit, in either direction.
                if (character == Owner)
                {
                    return true;
                }

                int targetId = character.GetInstanceID();
                HashSet<int> active = returning ? damagedOnReturn : damagedOutbound;
                // The id is recorded even for characters that are not hostile, so each character
                // is evaluated once per phase; only hostile ones take damage and raise TargetHit.
                if (active.Add(targetId) && IsHostile(character))
                {
                    DamageCharacter(character, point, returning);
                    Notify(
                        MjolnirActorEventType.TargetHit,
                        DistanceToOwner,
                        returning ? recallSequence : throwSequence);
                }

                // A returning hammer passes through every character.
                if (returning)
                {
                    return true;
                }

                float mass = GetTargetMass(character);
                // An outbound hammer passes through with a charge of at least 0.6 against a mass
                // under 120, or near full charge against anything. A charge of 0.7 against mass 80
                // continues at 0.68 of its speed unless guidance chains to another target; a
                // charge of 0.5 embeds in the creature.
                if ((throwProfile.NormalizedCharge >= 0.6f && mass < 120f)
                    || throwProfile.NormalizedCharge >= 0.99f)
                {
                    Vector3 continuedDirection;
                    // A successful chain replaces the velocity with the redirected one and skips
                    // the slowdown below.
                    if (IsGuidedThrow && guidance.TryChain(
                            point,
                            body.linearVelocity,
                            throwProfile.NormalizedCharge,
                            out continuedDirection))
                    {
                        body.linearVelocity = continuedDirection;
                        return true;
                    }

                    body.linearVelocity *= throwProfile.NormalizedCharge >= 0.99f
                        ? 0.9f
                        : 0.68f;
                    return true;
                }

                // The embed point lies 0.12 units back along the travel direction from the hit.
                Embed(point - travelDirection * 0.12f, MjolnirImpactMaterial.Creature);
                return false;
            }

            // Surfaces are always classified in outbound mode, even during a return.
            MjolnirImpactSurface surface = MjolnirImpactResolver.Classify(
                hitCollider, point, config, outbound: true);
            point = AlignImpactWithVisualContact(point, normal);
            bool fullyCharged = throwProfile.NormalizedCharge >= 0.99f;
            HashSet<int> surfaces = returning ? damagedOnReturn : damagedOutbound;
            // Structures are keyed by the surface's stable id when it has one, so several
            // colliders of one piece count only once.
            int structureId = surface.StableId != 0
                ? surface.StableId
                : hitCollider.GetInstanceID();
            // Add returns false for an id that was already hit, which suppresses the crater,
            // furrow, damage and effects for it.
            bool firstStructureHit = surfaces.Add(structureId);

            bool terrainCraterCreated = false;
            // A crater is made only on the first hit of a given terrain id and only when
            // ImpactCraters is enabled. A fully charged outbound throw is sized as
            // ThrowMaximumImpactSpeed times 1.5; other outbound hits use the current body speed.
            if (firstStructureHit
                && surface.Material == MjolnirImpactMaterial.Terrain
                && config.ImpactCraters.Value)
            {
                if (!returning)
                {
                    // Snapshot the untouched speed before any body contact/damage can alter it.
                    terrainCraterCreated = CreateTerrainCrater(
                    point,
                    fullyCharged
                    ? config.ThrowMaximumImpactSpeed.Value * GroundSettleWindowSeconds
                    : body.linearVelocity.magnitude);
                }
                else
                {
                    // Return craters use returnSpeed and measure distance by how far the hammer
                    // has closed on the owner.
                    terrainCraterCreated = CreateTerrainCrater(
                    point,
                    returnSpeed,
                    true);
                }
            }

            bool groundFurrowCreated = false;
            // A skid furrow is attempted on the first outbound terrain hit; CarveGrindTrail checks
            // its own settings.
            if (firstStructureHit
                && !returning
                && surface.Material == MjolnirImpactMaterial.Terrain)
            {
                groundFurrowCreated = CarveGrindTrail(point, normal);
            }

            // Structure damage and the StructureHit event also happen once per id per phase.
            if (firstStructureHit && surface.CanDamage)
            {
                DamageStructure(surface, point, travelDirection, returning);
                Notify(
                    MjolnirActorEventType.StructureHit,
                    DistanceToOwner,
                    returning ? recallSequence : throwSequence);
            }

            // Impact effects and the network announcement also happen once per id per phase.
            if (firstStructureHit)
            {
                MjolnirEffects.CreateMaterialImpact(
                    point,
                    normal,
                    surface.Material,
                    config,
                    throwProfile.NormalizedCharge);
                MjolnirNetService.Current?.AnnounceImpact(Token, point, normal, surface.Material, throwProfile.NormalizedCharge);
            }

            if (returning)
            {
                // Under StopAtReinforced, a reinforced surface blocks a return that is not fully
                // charged, unless steering has entered its fallback or the recall input is held.
                if (config.RecallCollisions.Value == RecallCollisionMode.StopAtReinforced
                    && surface.Reinforced
                    && !fullyCharged)
                {
                    return recallSteering.IsFallbackActive || recallHoldTime > 0;
                }
                return true;
            }

            // An outbound hammer continues through penetrable surfaces at a charge of 0.58 or
            // more, or through any non-terrain surface at full charge. Full charge keeps 0.95 of
            // its speed; otherwise SpeedRetention is clamped to 0.1..0.8, so a retention of 0.9
            // keeps 0.8.
            if ((surface.Penetrable && throwProfile.NormalizedCharge >= 0.58f)
                || (fullyCharged && surface.Material != MjolnirImpactMaterial.Terrain))
            {
                body.linearVelocity *= fullyCharged ? 0.95f : Mathf.Clamp(surface.SpeedRetention, 0.1f, 0.8f);
                return true;
            }

            Vector3 surfacePoint = point;
            // After a crater or furrow the hit point may hang above the deformed ground, so its
            // height is taken from the ground height when one is available.
            if ((terrainCraterCreated || groundFurrowCreated)
                && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(point, out float terrainHeight))
            {
                surfacePoint.y = terrainHeight;
            }

            // Embedding ends the flight, and the false result stops any further sweep segments.
            EmbedOnSurface(surfacePoint, normal, surface.Material);
            return false;
        }

        /// <summary>
        /// Uses the velocity snapshot from before contact, because the collision may already have
        /// changed the body. Incidence is 1 for a head-on hit and 0 for a grazing one, and
        /// GrindTrailPolicy decides the plan. An impact straight along the normal has no sliding
        /// direction, so it makes no furrow. Carving errors are logged and count as no furrow.
        /// </summary>
        private bool CarveGrindTrail(Vector3 point, Vector3 normal)
        {
            if (!config.ImpactCraters.Value || !config.GrindTrails.Value)
            {
                return false;
            }
            Vector3 velocity = outboundVelocityBeforePhysics.sqrMagnitude > 0.0001f
                ? outboundVelocityBeforePhysics
                : body.linearVelocity;
            float speed = velocity.magnitude;
            if (speed <= 0.0001f)
            {
                return false;
            }

            Vector3 direction = velocity / speed;
            Vector3 up = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            float incidence = Mathf.Clamp01(Vector3.Dot(-direction, up));
            GrindTrailPlan plan = GrindTrailPolicy.Build(
                speed,
                config.ThrowMaximumImpactSpeed.Value,
                incidence,
                config.GrindTrailRadius.Value,
                config.GrindTrailDepth.Value,
                config.GrindTrailLength.Value);
            if (!plan.ShouldCarve)
            {
                return false;
            }

            Vector3 tangent = Vector3.ProjectOnPlane(direction, up);
            if (tangent.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            try
            {
                int scrapes = MjolnirTerrainCrater.TryCarveGrind(
                    point,
                    tangent.normalized,
                    plan);
                if (scrapes > 0 && config.VerboseLogging.Value)
                {
                    logger.LogInfo(string.Format(
                        "Mjolnir skidded {0:0.0} m on landing; carved {1} scrape(s) ",
                        plan.Length,
                        scrapes) + string.Format(
                        "at incidence {0:0.00}.",
                        incidence));
                }
                return scrapes > 0;
            }
            catch (Exception ex)
            {
                logger.LogWarning(string.Format(
                    "Mjolnir could not carve its skid furrow: {0}",
                    ex));
                return false;
            }
        }

        /// <summary>
        /// Overload that sizes the crater from the current body speed as an outbound hit.
        /// </summary>
        private bool CreateTerrainCrater(
            Vector3 point)
        {
            return CreateTerrainCrater(
                point,
                body.linearVelocity.magnitude,
                false);
        }

        /// <summary>
        /// Outbound distance is the longer of the path length and the straight line from the
        /// release point; return distance is how much closer to the owner the hammer has come since
        /// the recall began. Fall distance is the height below the peak, and zero when returning.
        /// </summary>
        private bool CreateTerrainCrater(
            Vector3 point,
            float impactSpeed,
            bool returning = false)
        {
            float horizontalDistance = returning
                ? Mathf.Max(
                    0f,
                    recallStartDistance
                    - Vector3.Distance(
                        Owner.transform.position,
                        point))
                : Mathf.Max(
                    distanceTravelled,
                    Vector3.Distance(releasePosition, point));
            float fallDistance = returning
                ? 0f
                : Mathf.Max(0f, peakAltitude - point.y);
            float distanceScale = 1f;
            // Long charged throws are boosted: beyond 200 units with a charge above 0.5 the scale
            // is distance / 50. A distance of 300 gives 6, which multiplies the impact speed by 6,
            // while the depth limit grows at most 3 times and the radius limit at most 1.5 times.
            if (horizontalDistance > 200f
                && throwProfile.NormalizedCharge > 0.5f)
            {
                distanceScale = Mathf.Max(
                    1f,
                    horizontalDistance / 50f);
            }
            impactSpeed *= distanceScale;
            float maximumDepth =
                config.CraterMaximumDepth.Value
                * Mathf.Clamp(distanceScale, 1f, 3f);
            float maximumRadius =
                config.CraterMaximumRadius.Value
                * Mathf.Clamp(distanceScale, 1f, GroundSettleWindowSeconds);
            CraterProfile profile = AbilityMath.ImpactCrater(
                impactSpeed,
                config.ThrowMaximumImpactSpeed.Value,
                horizontalDistance,
                config.CraterDistanceScale.Value,
                fallDistance,
                config.CraterFallAltitudeScale.Value,
                throwProfile.NormalizedCharge,
                throwProfile.Overcharge,
                maximumRadius,
                maximumDepth);
            return MjolnirTerrainCrater.TryCreate(
                point,
                profile);
        }

        /// <summary>
        /// Each step chases a hand position predicted ahead by the owner's velocity, ramps the
        /// return speed, steers around obstacles, sweeps for hits and finally blends into the catch
        /// pose.
        /// </summary>
        private void TickReturn()
        {
            float dt = Time.fixedDeltaTime;
            returnLife += dt;
            Vector3 desiredHand = animationDriver.HandPosition;
            // Owner is read without a null check. FixedUpdate reaches this tick only with a live
            // owner, because a missing owner's recall is released or recovered first.
            Vector3 playerVelocity = Owner.GetVelocity();
            float predictedBodyDistance = Vector3.Distance(transform.position, desiredHand);
            // Lead time is the distance divided by the long-distance maximum speed, capped at 0.2
            // s: 30 units at 60 gives 0.5, so 0.2 is used.
            desiredHand += playerVelocity
                * Mathf.Min(0.2f, predictedBodyDistance / Mathf.Max(
                    1f, config.RecallLongDistanceMaximumSpeed.Value));
            Vector3 handDelta = desiredHand - transform.position;
            float distance = handDelta.magnitude;
            float holdMultiplier = GetHoldMultiplier();

            // The catch happens on the step after the hammer reached the hand pose, before any
            // further movement.
            if (catchPoseArrived)
            {
                Catch(false);
                return;
            }

            // On timeout the EmergencyRecovered event fires and the hammer is caught as an
            // emergency wherever it is.
            if (returnLife >= config.RecallTimeout.Value)
            {
                Notify(
                    MjolnirActorEventType.EmergencyRecovered,
                    distance,
                    recallSequence);
                Catch(true);
                return;
            }

            RecallProfile profile = AbilityMath.AdaptiveRecall(
                distance,
                config.RecallBaseAcceleration.Value,
                config.RecallLongDistanceAcceleration.Value,
                config.RecallBaseMaximumSpeed.Value,
                config.RecallLongDistanceMaximumSpeed.Value,
                config.RecallLongDistanceThreshold.Value,
                config.RecallExtremeDistanceThreshold.Value);
            // The long-distance event fires at most once per recall.
            if (profile.LongDistance && !longRecallAnnounced)
            {
                longRecallAnnounced = true;
                Notify(
                    MjolnirActorEventType.LongDistanceRecall,
                    distance,
                    recallSequence);
            }
            // The speed target is the adaptive maximum scaled by the hold multiplier and limited
            // near the hand by CatchSpeedLimit; the speed moves toward it by acceleration times
            // hold multiplier times the step.
            float catchSpeedLimit = AbilityMath.CatchSpeedLimit(
                distance,
                config.RecallCatchDecelerationDistance.Value,
                10f,
                profile.MaximumSpeed * holdMultiplier);
            returnSpeed = Mathf.MoveTowards(
                returnSpeed,
                catchSpeedLimit,
                profile.Acceleration
                * holdMultiplier
                * dt);

            // Time to the hand at the current speed decides the blend; 6 units at 20 per second is
            // 0.3 s. At or below RecallCatchBlendSeconds the hammer enters CatchBlend and records
            // its starting rotation.
            float timeToHand = distance / Mathf.Max(0.01f, returnSpeed);
            if (state == MotionState.Returning
                && timeToHand <= config.RecallCatchBlendSeconds.Value)
            {
                state = MotionState.CatchBlend;
                catchBlendStartRotation = body.rotation;
                catchBlendWeight = 0f;
            }

            // The incoming event fires once, when the hammer first comes within the catch
            // deceleration distance.
            if (distance <= config.RecallCatchDecelerationDistance.Value
                && !incomingAnnounced)
            {
                incomingAnnounced = true;
                Notify(
                    MjolnirActorEventType.Incoming,
                    distance,
                    recallSequence);
            }

            // Persistent hammer lightning remains active during return

            if (holdMultiplier > 1.2f
                && UnityEngine.Random.value < 0.15f * holdMultiplier)
            {
                // Charge arcs appear only above a hold multiplier of 1.2, with a per-step chance
                // of 0.15 times the multiplier (0.45 at 3); their intensity is (multiplier - 1) /
                // 2.
                MjolnirEffects.CreateChargeArc(
                    transform,
                    config,
                    Mathf.Clamp01((holdMultiplier - 1f) / 2f));
            }

            // When the hammer sits exactly on the hand point, the owner's facing gives the
            // direction.
            Vector3 direction = distance > 0.0001f
                ? handDelta / distance
                : Owner.transform.forward;
            Vector3 steeredDirection = recallSteering.CalculateDirection(
                transform.position,
                direction,
                recallVelocity,
                distance,
                dt,
                recallHoldTime);
            recallVelocity = steeredDirection * returnSpeed;

            // Inside catch distance during the blend: if the hand is not ready, the hammer waits
            // at catch distance short of the hand; otherwise it snaps to the hand and sets
            // catchPoseArrived for the next step.
            if (state == MotionState.CatchBlend
                && distance <= config.RecallCatchDistance.Value)
            {
                if (!animationDriver.CatchReady)
                {
                    body.MovePosition(
                        desiredHand - direction * config.RecallCatchDistance.Value);
                    body.MoveRotation(animationDriver.HandRotation);
                    catchBlendWeight = 1f;
                    recallVelocity = Vector3.zero;
                    return;
                }

                body.MovePosition(desiredHand);
                body.MoveRotation(animationDriver.HandRotation);
                catchBlendWeight = 1f;
                recallVelocity = playerVelocity;
                catchPoseArrived = true;
                return;
            }

            float travel = Mathf.Min(distance, returnSpeed * dt);
            RecallSweepDecision sweep = SweepReturn(
                steeredDirection,
                travel);
            // Moves by the sweep's allowed distance, which equals the full travel when nothing
            // blocks.
            body.MovePosition(transform.position + steeredDirection * sweep.TravelDistance);
            // Steering tracks progress toward the hand to decide when a fallback is needed.
            recallSteering.UpdateProgress(distance, dt);
            if (recallSteering.ShouldUseFallback())
            {
                // BestEffortStraightLine enters the fallback and keeps moving. CancelRecall stops
                // this step with speed 0 while staying in the return phase. TeleportToPlayer puts
                // the hammer in the hand and catches it as an emergency.
                switch (config.RecallFallbackMode.Value)
                {
                    case RecallSteeringFallback.BestEffortStraightLine:
                        recallSteering.EnterFallback();
                        break;
                    case RecallSteeringFallback.CancelRecall:
                        returnSpeed = 0f;
                        recallVelocity = Vector3.zero;
                        return;
                    case RecallSteeringFallback.TeleportToPlayer:
                        transform.SetPositionAndRotation(
                            desiredHand,
                            animationDriver.HandRotation);
                        Catch(emergency: true);
                        return;
                }
            }
            else if (sweep.Blocked && !recallSteering.IsFallbackActive)
            {
                // If steering can't get around obstacles, stop
                returnSpeed = 0f;
                recallVelocity = Vector3.zero;
                return;
            }

            // The blend uses a cubic ease-out of a weight that never falls: a weight of 0.5 gives
            // 1 - 0.5^3 = 0.875 of the way to the hand rotation.
            if (state == MotionState.CatchBlend)
            {
                float blendProgress = 1f - Mathf.Clamp01(
                    timeToHand / config.RecallCatchBlendSeconds.Value);
                catchBlendWeight = Mathf.Max(catchBlendWeight, blendProgress);
                float eased = 1f - Mathf.Pow(1f - catchBlendWeight, 3f);
                body.MoveRotation(Quaternion.Slerp(
                    catchBlendStartRotation,
                    animationDriver.HandRotation,
                    eased));
            }
            else
            {
                body.MoveRotation(
                    flightOrientation.Steer(
                        body.rotation,
                        recallVelocity,
                        dt));
            }
        }

        /// <summary>
        /// Sweeps from the current position in segments of about 1.5 units, ceil(distance / 1.5)
        /// clamped to 1..12, using return-mode impact rules. A blocked segment reports the distance
        /// covered up to the allowed point within it. PhaseOnly mode skips sweeping altogether.
        /// </summary>
        private RecallSweepDecision SweepReturn(
            Vector3 direction,
            float distance,
            bool ignoreCharacters = false)
        {
            if (config.RecallCollisions.Value == RecallCollisionMode.PhaseOnly)
            {
                return new RecallSweepDecision(false, distance);
            }

            int subSteps = Mathf.Clamp(
                Mathf.CeilToInt(distance / 1.5f),
                1,
                12);
            float stepDistance = distance / subSteps;
            Vector3 origin = transform.position;
            float travelled = 0f;

            for (int step = 0; step < subSteps; step++)
            {
                float travestedDistance;
                if (!SweepSegment(
                    origin,
                    direction,
                    stepDistance,
                    returning: true,
                    ignoreCharacters: ignoreCharacters,
                    out travestedDistance))
                {
                    // travelled counts only complete segments, so the partial distance of the
                    // blocking segment is added here.
                    return new RecallSweepDecision(
                        true,
                        travelled + travestedDistance);
                }
                origin += direction * stepDistance;
                travelled += stepDistance;
            }

            return new RecallSweepDecision(false, distance);
        }

        /// <summary>
        /// Handles solid contacts only in Outbound. Foliage contacts are undone by restoring the
        /// velocities from before the step, and a free-physics hammer ignores everything else.
        /// Missing contact data falls back to the hammer's position and the reversed travel
        /// direction.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (state != MotionState.Outbound || collision.collider == null)
            {
                return;
            }

            if (foliage.ShouldIgnore(collision.collider))
            {
                foliage.Ignore(collision.collider);
                if (outboundVelocityBeforePhysics.sqrMagnitude > 0.0001f)
                {
                    body.linearVelocity = outboundVelocityBeforePhysics;
                    body.angularVelocity = outboundAngularVelocityBeforePhysics;
                }
                return;
            }
            if (physicsReleasedAfterRecall)
            {
                return;
            }

            ContactPoint contact = collision.contactCount > 0
                ? collision.GetContact(0)
                : default(ContactPoint);
            Vector3 direction = body.linearVelocity.sqrMagnitude > 0.01f
                ? body.linearVelocity.normalized
                : transform.forward;
            // A zero contact point is treated as missing contact data.
            Vector3 point = contact.point == Vector3.zero
                ? transform.position
                : contact.point;
            Vector3 normal = contact.normal == Vector3.zero
                ? -direction
                : contact.normal;

            // After a cancelled recall the first surface ends the flight: terrain gets a crater
            // sized by cancellationImpactSpeed, then the hammer embeds at the possibly lowered
            // ground height.
            if (stopOnNextSurfaceImpact)
            {
                MjolnirImpactSurface surface = MjolnirImpactResolver.Classify(
                    collision.collider,
                    point,
                    config,
                    outbound: true);
                point = AlignImpactWithVisualContact(point, normal);
                bool craterCreated = false;
                if (surface.Material == MjolnirImpactMaterial.Terrain
                    && config.ImpactCraters.Value)
                {
                    craterCreated = CreateTerrainCrater(
                        point,
                        cancellationImpactSpeed);
                }
                Vector3 supportedPoint = point;
                if (craterCreated
                    && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(
                        point,
                        out float terrainHeight))
                {
                    supportedPoint.y = terrainHeight;
                }
                EmbedOnSurface(supportedPoint, normal, surface.Material);
            }
            else
            {
                // Other contacts reuse the sweep impact rules; the result is not needed, because a
                // stopping hit embeds the hammer itself.
                ResolveImpact(
                    collision.collider,
                    point,
                    normal,
                    direction,
                    returning: false);
            }
        }

        /// <summary>
        /// Builds and applies one hit on a character. The magnitude of the relative velocity,
        /// capped at ThrowMaximumImpactSpeed times the hold multiplier, feeds
        /// AbilityMath.ImpactDamage together with the throw, recall and size multipliers.
        /// </summary>
        private void DamageCharacter(
            Character target,
            Vector3 point,
            bool returning)
        {
            Vector3 relativeVelocity = returning
                ? (transform.position - animationDriver.HandPosition).normalized
                    * returnSpeed
                    - target.GetVelocity()
                : body.linearVelocity - target.GetVelocity();
            float mass = GetTargetMass(target);
            // Size factor: bosses get 1, mass below 60 gets 1.12, mass above 250 gets 0.92, and
            // everything else gets 1.
            float size = IsBoss(target)
                ? 1f
                : mass < 60f
                    ? 1.12f
                    : mass > 250f
                        ? 0.92f
                        : 1f;
            // Return hits after a hold of more than 0.1 s scale with the start distance: 45 units
            // gives 3, and anything under 15 gives 1.
            float recallEntryMultiplier = returning
                && recallHoldTime > 0.1f
                ? Mathf.Max(1f, recallStartDistance / 15f)
                : 1f;
            // The throw multiplier always applies; return hits also take the config recall
            // multiplier, the hold multiplier and the entry multiplier.
            float damageMultiplier = throwProfile.DamageMultiplier
                * (returning
                    ? config.RecallDamageMultiplier.Value
                        * GetHoldMultiplier()
                        * recallEntryMultiplier
                    : 1f);

            float damage = AbilityMath.ImpactDamage(
                config.ThrowDamage.Value,
                damageMultiplier,
                Mathf.Min(
                    relativeVelocity.magnitude,
                    config.ThrowMaximumImpactSpeed.Value
                        * GetHoldMultiplier()),
                config.ThrowQuickSpeed.Value,
                2f,
                size);
            Vector3 direction =
                (target.GetCenterPoint() - transform.position).normalized;
            // Knockback falls with mass: 90 / max(30, mass) clamped to 0.2..1.5, so mass 80 gives
            // 1.125 and mass 600 gives 0.2. Bosses are capped at 35.
            float knockback =
                95f
                * throwProfile.KnockbackMultiplier
                * Mathf.Clamp(90f / Mathf.Max(30f, mass), 0.2f, 1.5f);
            if (IsBoss(target))
            {
                knockback = Mathf.Min(knockback, 35f);
            }

            // The damage splits into 72 percent blunt and 28 percent lightning, and the hit can be
            // blocked and dodged.
            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = damage * 0.72f,
                    m_lightning = damage * 0.28f
                },
                m_point = point,
                m_dir = direction,
                m_pushForce = knockback,
                m_dodgeable = true,
                m_blockable = true,
                m_ranged = true,
                m_skill = Skills.SkillType.Clubs
            };
            // Base scaling runs before the override below, so the override values are set after
            // it.
            MjolnirDamageScaling.ApplyBaseScale(hit, config);

            // The config one-shot setting, full charge, or a held return (multiplier above 2, that
            // is a hold over 0.625 s) started at least 30 units away replaces both damage types
            // with 99999 and raises the tool tier to 10.
            if (config.OneShotKill.Value
                || throwProfile.NormalizedCharge >= 0.99f
                || (
                    returning
                    && GetHoldMultiplier() > 2f
                    && recallStartDistance >= 30f))
            {
                hit.m_damage.m_blunt = 99999f;
                hit.m_damage.m_lightning = 99999f;
                hit.m_toolTier = 10;
            }

            hit.SetAttacker(Owner);
            // The worthiness bonus is applied last, after the base scale and any override.
            MjolnirWorthinessService.Current?.ApplyDamageBonus(
                Owner,
                hit,
                true);
            target.Damage(hit);
            // The hit effect, bolt, sound and shake follow the damage call whatever its outcome.
            Token.m_shared.m_hitEffect.Create(
                point,
                Quaternion.LookRotation(direction),
                null);
            MjolnirEffects.CreateLightningBolt(
                transform.position,
                point,
                config,
                0.35f + throwProfile.NormalizedCharge * 0.45f);
            MjolnirEffects.PlayVanillaSound(
                "sfx_eikthyr_attack",
                point);
            MjolnirEffects.Shake(
                point,
                18f,
                0.25f + throwProfile.NormalizedCharge * 0.25f,
                config);
        }

        /// <summary>
        /// Skips surfaces without a Destructible and surfaces where MjolnirProtectionApi denies the
        /// owner. Damage follows the character formula with structure multipliers, a larger speed
        /// factor argument under CinematicDestruction, and an 88/12 blunt and lightning split that
        /// cannot be blocked or dodged.
        /// </summary>
        private void DamageStructure(
            MjolnirImpactSurface surface,
            Vector3 point,
            Vector3 direction,
            bool returning)
        {
            if (surface.Destructible == null
                || !MjolnirProtectionApi.Allows(
                    Owner,
                    surface.Component,
                    point))
            {
                return;
            }
            // Use current speed for structure damage
            float impactSpeed = returning
                ? returnSpeed
                : body.linearVelocity.magnitude;
            float structureEntryMultiplier = returning
                && recallHoldTime > 0.1f
                ? Mathf.Max(1f, recallStartDistance / 15f)
                : 1f;
            float multiplier = throwProfile.StructureDamageMultiplier
                * (returning
                    ? config.RecallDamageMultiplier.Value
                        * GetHoldMultiplier()
                        * structureEntryMultiplier
                    : 1f);
            float damage = AbilityMath.ImpactDamage(
                config.ThrowDamage.Value,
                multiplier,
                impactSpeed,
                config.ThrowQuickSpeed.Value,
                config.CinematicDestruction.Value ? 3f : 1.8f,
                surface.DamageMultiplier);
            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = damage * 0.88f,
                    m_lightning = damage * 0.12f
                },
                m_point = point,
                m_dir = direction.normalized,
                m_pushForce = 80f
                    * throwProfile.KnockbackMultiplier,
                m_toolTier = 4,
                m_dodgeable = false,
                m_blockable = false,
                m_ranged = true,
                m_skill = Skills.SkillType.Clubs
            };
            MjolnirDamageScaling.ApplyBaseScale(hit, config);

            // Uses the same override conditions as for characters except the config one-shot
            // setting, and also maxes chop and pickaxe damage.
            if (throwProfile.NormalizedCharge >= 0.99f
                || (
                    returning
                    && GetHoldMultiplier() > 2f
                    && recallStartDistance >= 30f))
            {
                hit.m_damage.m_blunt = 99999f;
                hit.m_damage.m_lightning = 99999f;
                hit.m_damage.m_chop = 99999f;
                hit.m_damage.m_pickaxe = 99999f;
                hit.m_toolTier = 10;
            }

            hit.SetAttacker(Owner);
            MjolnirWorthinessService.Current?.ApplyMjolnirStructureDamageBonus(
                Owner,
                hit);
            surface.Destructible.Damage(hit);
        }

        /// <summary>
        /// Moves the resting point outward so the model sits on the surface, while the effects
        /// still use the unshifted contact point.
        /// </summary>
        private void EmbedOnSurface(
            Vector3 point,
            Vector3 normal,
            MjolnirImpactMaterial material)
        {
            Vector3 outward = normal.sqrMagnitude > 0.0001f
                ? normal.normalized
                : Vector3.up;
            Embed(
                point + SurfacePlacementOffset(outward),
                material,
                point);
        }

        /// <summary>
        /// Slides the impact point within the surface plane by the offset of the model's lowest
        /// visible point from the origin, so craters and effects sit under the visible contact; the
        /// component along the normal is dropped. Corrections above 1 cm are logged at debug level.
        /// </summary>
        private Vector3 AlignImpactWithVisualContact(
            Vector3 point,
            Vector3 normal)
        {
            Vector3 outward = normal.sqrMagnitude > 0.0001f
                ? normal.normalized
                : Vector3.up;
            if (!TryVisualSurfaceContact(
                    outward,
                    out Vector3 visualContact))
            {
                return point;
            }

            Vector3 visualOffset = visualContact - transform.position;
            Vector3 tangentialOffset = Vector3.ProjectOnPlane(
                visualOffset,
                outward);
            Vector3 correctedPoint = point + tangentialOffset;
            float tangentialCorrection = Vector3.ProjectOnPlane(
                correctedPoint - point,
                outward).magnitude;
            if (tangentialCorrection > 0.01f)
            {
                logger.LogDebug(string.Format(
                    "Aligned Mjolnir surface impact by {0:0.000} m to its visible contact.",
                    tangentialCorrection));
            }
            return correctedPoint;
        }

        /// <summary>
        /// Opens the settle window only for terrain and only when a visible bottom is found,
        /// recording how far that bottom sits from the origin.
        /// </summary>
        private void ArmGroundSettle(MjolnirImpactMaterial material)
        {
            groundSettleRemaining = 0f;
            if (material != MjolnirImpactMaterial.Terrain)
            {
                return;
            }

            if (!TryVisualSurfaceContact(
                    Vector3.up,
                    out Vector3 visualBottom))
            {
                return;
            }

            // Negative when the visible bottom lies below the origin.
            groundSettleContactOffsetY = visualBottom.y - transform.position.y;
            groundSettleRemaining = GroundSettleWindowSeconds;
        }

        /// <summary>
        /// Until the window closes, lowers the embedded hammer whenever its visible bottom is more
        /// than the skin above the terrain height at its position; a gap of 0.1 moves it down
        /// 0.095. It never raises the hammer.
        /// </summary>
        private void TickGroundSettle()
        {
            if (groundSettleRemaining <= 0f)
            {
                return;
            }
            groundSettleRemaining -= Time.fixedDeltaTime;

            // Without a zone system or a ground height this step does nothing, but the window time
            // is still used up.
            if (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGroundHeight(
                    transform.position,
                    out float terrainHeight))
            {
                return;
            }

            float supportBottom = transform.position.y
                + groundSettleContactOffsetY;
            float gap = supportBottom - terrainHeight;
            if (gap <= GroundSettleSkin)
            {
                return;
            }

            Vector3 corrected = transform.position;
            corrected.y -= gap - GroundSettleSkin;
            transform.position = corrected;
        }

        /// <summary>
        /// The preferred result is the vector from the visible contact to the origin plus the skin
        /// along the normal, so putting the origin at point plus this offset leaves the contact 5
        /// mm out. Without a visible contact it falls back to the colliders' support extents.
        /// </summary>
        private Vector3 SurfacePlacementOffset(Vector3 outwardNormal)
        {
            if (TryVisualSurfaceContact(
                outwardNormal,
                out Vector3 visualContact))
            {
                return transform.position - visualContact
                    + outwardNormal * GroundSettleSkin;
            }

            float maximumClearance = 0f;
            Vector3 scale = transform.lossyScale;
            Vector3 absoluteScale = new Vector3(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));

            foreach (Collider collider in actorColliders)
            {
                Vector3 colliderCenter;
                float supportExtent;
                if (collider is BoxCollider box)
                {
                    colliderCenter = transform.TransformPoint(box.center);
                    Vector3 halfExtents = Vector3.Scale(
                        box.size * 0.5f,
                        absoluteScale);
                    // Support extent of an oriented box: each half extent weighted by how far that
                    // box axis lines up with the normal.
                    supportExtent =
                        Mathf.Abs(
                            Vector3.Dot(transform.right, outwardNormal))
                            * halfExtents.x
                        + Mathf.Abs(
                            Vector3.Dot(transform.up, outwardNormal))
                            * halfExtents.y
                        + Mathf.Abs(
                            Vector3.Dot(transform.forward, outwardNormal))
                            * halfExtents.z;
                }
                else if (collider is CapsuleCollider capsule)
                {
                    colliderCenter = transform.TransformPoint(capsule.center);
                    // The capsule's axis and scale follow its direction index: 0 is x, 1 is y and
                    // 2 is z.
                    Vector3 localAxis = capsule.direction == 0
                        ? transform.right
                        : capsule.direction == 1
                            ? transform.up
                            : transform.forward;
                    float axial = capsule.direction == 0
                        ? absoluteScale.x
                        : capsule.direction == 1
                            ? absoluteScale.y
                            : absoluteScale.z;
                    float radialScale = capsule.direction == 0
                        ? Mathf.Max(absoluteScale.y, absoluteScale.z)
                        : capsule.direction == 1
                            ? Mathf.Max(absoluteScale.x, absoluteScale.z)
                            : Mathf.Max(absoluteScale.x, absoluteScale.y);
                    float radius = capsule.radius * radialScale;
                    // Half the length of the straight segment between the end caps, never
                    // negative.
                    float segmentHalf = Mathf.Max(
                        0f,
                        capsule.height * axial * 0.5f - radius);
                    supportExtent =
                        Mathf.Abs(Vector3.Dot(localAxis, outwardNormal))
                            * segmentHalf
                        + radius;
                }
                else
                {
                    // Other collider types use their world bounds.
                    Bounds colliderBounds = collider.bounds;
                    colliderCenter = colliderBounds.center;
                    supportExtent =
                        Mathf.Abs(outwardNormal.x) * colliderBounds.extents.x
                        + Mathf.Abs(outwardNormal.y) * colliderBounds.extents.y
                        + Mathf.Abs(outwardNormal.z) * colliderBounds.extents.z;
                }
                // Worked case at unit scale with the normal along local up: the capsule reaches
                // 0.1 below the origin and the box reaches 0.21, so the result is 0.21 + 0.02 =
                // 0.23.
                float clearance =
                    Vector3.Dot(
                        colliderCenter - transform.position,
                        outwardNormal)
                    - supportExtent;
                maximumClearance = Mathf.Max(
                    maximumClearance,
                    -clearance);
            }

            return outwardNormal * (maximumClearance + 0.02f);
        }

        /// <summary>
        /// Collects the world-space vertices of readable mesh renderers, or a bounds corner picked
        /// by the signs of the normal for other renderers. It then finds the lowest projection onto
        /// the normal and averages every point within 1.5 cm of it, so a flat face resting down
        /// yields its center. Returns false when no renderer contributes.
        /// </summary>
        private bool TryVisualSurfaceContact(
            Vector3 outwardNormal,
            out Vector3 contact)
        {
            var extrema = new List<Vector3>(2048);
            foreach (Renderer renderer in actorRenderers)
            {
                if (renderer == null || !renderer)
                {
                    continue;
                }

                if (renderer is MeshRenderer)
                {
                    MeshFilter filter =
                        renderer.GetComponent<MeshFilter>();
                    Mesh mesh =
                        filter != null ? filter.sharedMesh : null;
                    if (mesh != null)
                    {
                        try
                        {
                            Vector3[] vertices = mesh.vertices;
                            for (int index = 0; index < vertices.Length;
                                index++)
                            {
                                extrema.Add(
                                    filter.transform.TransformPoint(
                                        vertices[index]));
                            }
                            // A mesh with no vertices falls through to its renderer bounds.
                            if (vertices.Length > 0)
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            // Rare corrupt/non-readable meshes fall back to the
                            // renderer bounds below.
                        }
                    }
                }

                Bounds bounds = renderer.bounds;
                Vector3 candidate = bounds.center;
                candidate.x -=
                    Mathf.Sign(outwardNormal.x) * bounds.extents.x;
                candidate.y -=
                    Mathf.Sign(outwardNormal.y) * bounds.extents.y;
                candidate.z -=
                    Mathf.Sign(outwardNormal.z) * bounds.extents.z;
                extrema.Add(candidate);
            }

            if (extrema.Count == 0)
            {
                contact = Vector3.zero;
                return false;
            }

            // The smallest dot product with the normal marks the point deepest on the surface
            // side.
            float smallestSupport = float.PositiveInfinity;
            foreach (Vector3 point in extrema)
            {
                smallestSupport = Mathf.Min(
                    smallestSupport,
                    Vector3.Dot(point, outwardNormal));
            }

            Vector3 sum = Vector3.zero;
            int contactCount = 0;
            foreach (Vector3 point in extrema)
            {
                if (Vector3.Dot(point, outwardNormal)
                    <= smallestSupport + 0.015f)
                {
                    sum += point;
                    contactCount++;
                }
            }

            contact = contactCount > 0
                ? sum / contactCount
                : extrema[0];
            return true;
        }

        /// <summary>
        /// Only an Outbound hammer embeds. The state change and the kinematic freeze commit
        /// together. Ground settling, the effects and network announcement, automatic lightning at
        /// a charge of 0.35 or more, the shake and the Embedded event follow only after the commit.
        /// </summary>
        private void Embed(
            Vector3 point,
            MjolnirImpactMaterial material,
            Vector3? impactPoint = null)
        {
            // Later hits in the same sweep, or a contact after a sweep has already embedded the
            // hammer, find a state other than Outbound and do nothing.
            if (state != MotionState.Outbound)
            {
                return;
            }

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.Embed,
                "Embed");
            try
            {
            state = MotionState.Embedded;
            guidance.Reset();
            stopOnNextSurfaceImpact = false;
            cancellationImpactSpeed = 0f;
            MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.Embedded);
            // Land state persistent lightning already handled at spawn via AddPersistentHammerLightning
            transform.position = point;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            body.useGravity = false;
            stationarySeconds = 0f;
            authority.Commit(preview);
            }
            catch
            {
                authority.Abandon(preview, "exception");
                throw;
            }

            // Ground settling is armed after the transform has moved, so its recorded offset
            // matches the final pose.
            ArmGroundSettle(material);
            Vector3 displayedPoint = impactPoint ?? point;
            MjolnirEffects.BeginHammerLightningLandingFade(gameObject);
            MjolnirEffects.CreateMaterialImpact(
                displayedPoint,
                -transform.forward,
                material,
                config,
                throwProfile.NormalizedCharge);
            MjolnirNetService.Current?.AnnounceImpact(Token, displayedPoint, -transform.forward, material, throwProfile.NormalizedCharge);
            if (throwProfile.NormalizedCharge >= 0.35f)
            {
                MjolnirAbilityController.Current?.TriggerAutomaticLightning(
                    Owner,
                    Token,
                    throwProfile.NormalizedCharge,
                    displayedPoint);
            }
            MjolnirEffects.Shake(
                displayedPoint,
                20f,
                0.35f + throwProfile.NormalizedCharge * 0.25f,
                config);
            Notify(
                MjolnirActorEventType.Embedded,
                DistanceToOwner,
                throwSequence);
        }

        /// <summary>
        /// Guidance steers only a normal outbound throw, never the free physics after a released
        /// recall nor a cancelled recall waiting to stop.
        /// </summary>
        private bool IsGuidedThrow
        {
            get
            {
                return state == MotionState.Outbound
                    && !physicsReleasedAfterRecall
                    && !stopOnNextSurfaceImpact;
            }
        }

        /// <summary>
        /// Targets already hit on the way out are excluded, so guidance moves on to new ones.
        /// </summary>
        private bool IsGuidanceTarget(Character candidate)
        {
            return IsHostile(candidate)
                && !damagedOutbound.Contains(candidate.GetInstanceID());
        }

        /// <summary>
        /// Players count only when both have PvP enabled; other characters are judged by
        /// BaseAI.IsEnemy against the owner.
        /// </summary>
        private bool IsHostile(Character target)
        {
            if (target == null || target == Owner || target.IsDead())
            {
                return false;
            }
            if (target.IsPlayer())
            {
                return Owner.IsPVPEnabled() && target.IsPVPEnabled();
            }
            return BaseAI.IsEnemy(Owner, target);
        }

        /// <summary>
        /// Characters without a rigidbody are treated as mass 80, and masses below 1 are raised to
        /// 1.
        /// </summary>
        private static float GetTargetMass(Character target)
        {
            Rigidbody body = target.GetComponent<Rigidbody>();
            return body != null ? Mathf.Max(1f, body.mass) : 80f;
        }

        private static bool IsBoss(Character target)
        {
            return target.IsBoss();
        }

        /// <summary>
        /// Completes the catch straight into the owner's inventory through the registry and the
        /// caught callback, with no authority preview, and flags WasDistanceLimitDespawn for the
        /// callback to read.
        /// </summary>
        private void DespawnAtDistanceLimit()
        {
            if (state == MotionState.Recovered)
            {
                return;
            }
            state = MotionState.Recovered;
            WasDistanceLimitDespawn = true;
            teardownComplete = true;
            MjolnirEffects.RemoveHammerTrail(gameObject);
            MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            // Owner is read directly; FixedUpdate calls this only while the owner is alive and
            // present.
            MjolnirActiveRegistry.Current?.CompleteCatch(
                Token,
                Owner.GetInventory(),
                Owner);
            animationDriver.CancelPose();
            caught(this);
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Runs two authority steps: the Catch command commits once the state is Recovered, then an
        /// Equip preview commits after the caught callback succeeds. An exception abandons
        /// whichever preview is still open, and the object is destroyed in every case.
        /// </summary>
        private void Catch(bool emergency)
        {
            // Steering is reset even when the actor is already Recovered.
            recallSteering.Reset();
            if (state == MotionState.Recovered)
            {
                return;
            }

            MjolnirAuthorityPreview preview = authority.Preview(
                Token,
                MjolnirCommand.Catch,
                "Catch");
            bool recoveredCommitted = false;
            MjolnirAuthorityPreview equippedPreview = null;
            bool equippedCommitted = false;
            try
            {
                // Recovered is set before any callback, so a nested call back into this actor
                // returns early.
                state = MotionState.Recovered;
                WasEmergencyCatch = emergency;
                teardownComplete = true;
                authority.Commit(preview);
                recoveredCommitted = true;
                equippedPreview = authority.Preview(
                    Token,
                    MjolnirCommand.Equip,
                    "Catch");
                // The caught callback runs between the two authority steps; if it throws, the
                // Equip preview is abandoned.
                caught(this);
                authority.Commit(equippedPreview);
                equippedCommitted = true;
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                animationDriver.BeginCatch();
                Token.m_shared.m_equipEffect.Create(
                    animationDriver.HandPosition,
                    animationDriver.HandRotation,
                    animationDriver.transform);
                if (Owner != null && Owner)
                {
                    MjolnirEffects.Shake(
                        Owner.GetCenterPoint(),
                        9f,
                        emergency ? 0.1f : 0.22f,
                        config);
                }
                MjolnirNetService.Current?.AnnounceReleased(Token, transform.position, true);
            }
            finally
            {
                if (!recoveredCommitted)
                {
                    authority.Abandon(preview, "exception");
                }
                if (equippedPreview != null && !equippedCommitted)
                {
                    authority.Abandon(equippedPreview, "exception");
                }
                // Unity defers Destroy until the end of the current frame, so the effects above
                // still find the object.
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Events carry the current position, a distance and the throw or recall sequence they
        /// belong to; without a sink nothing is sent.
        /// </summary>
        private void Notify(
            MjolnirActorEventType type,
            float distance,
            long sequence)
        {
            eventSink?.Invoke(
                new MjolnirActorEvent(
                    type,
                    transform.position,
                    distance,
                    sequence));
        }

        /// <summary>
        /// Any destruction not preceded by a deliberate teardown is treated as an unexpected loss:
        /// the pose is cancelled, the item marked Recovered, a Recover command committed, the lost
        /// callback fired, and the release announced as not caught. Each step is isolated, so one
        /// failure does not skip the rest.
        /// </summary>
        private void OnDestroy()
        {
            if (!teardownComplete && Token != null
                && Token.m_customData != null)
            {
                // teardownComplete is set first, so this block cannot run twice.
                teardownComplete = true;
                TryCleanup(() => animationDriver?.CancelPose());
                TryCleanup(() =>
                {
                    Token.m_customData[
                        "com.jalledex.valheimmjolnir.state"] =
                        MjolnirState.Recovered.ToString();
                });
                MjolnirAuthorityPreview preview = null;
                try
                {
                    preview = authority.Preview(
                        Token,
                        MjolnirCommand.Recover,
                        "OnDestroy");
                    authority.Commit(preview);
                }
                catch
                {
                    if (preview != null)
                    {
                        TryCleanup(() => authority.Abandon(
                            preview,
                            "unexpected-actor-destroy"));
                    }
                }
                TryCleanup(() => lost?.Invoke(this));
                TryCleanup(() =>
                {
                    MjolnirNetService.Current?.AnnounceReleased(
                        Token,
                        transform.position,
                        false);
                });
            }

            // These run on every destruction path: unregistering, removing the trails, and
            // destroying the runtime physics material created in Spawn, which Unity does not free
            // along with the object.
            TryCleanup(() =>
            {
                MjolnirActiveRegistry.Current?.UnregisterActor(this);
            });
            TryCleanup(() => MjolnirEffects.RemoveHammerTrail(gameObject));
            TryCleanup(() => MjolnirEffects.RemoveSummonLightningTrail(gameObject));
            if (contactMaterial != null)
            {
                UnityEngine.Object.Destroy(contactMaterial);
            }
        }

        /// <summary>
        /// Wraps each OnDestroy step, including the cleanup that runs on every path.
        /// </summary>
        private static void TryCleanup(Action cleanup)
        {
            try
            {
                cleanup();
            }
            catch
            {
                // A failed network/item notification must not prevent the
                // rest of native actor teardown.
            }
        }
    }
}
