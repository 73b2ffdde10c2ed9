/*
 * One MonoBehaviour per thrown hammer runs a state machine over MotionState. Spawn builds the
 * physical object and launches it Outbound. Public commands (recall, plant, crosshair and ability
 * control, cancel, release) move it between states, and FixedUpdate sends each physics tick to the
 * matching Tick method. Outbound flight uses Unity physics plus manual sphere sweeps, while
 * recall, control and hover are kinematic and moved by MovePosition with their own sweeps. Every
 * hit funnels into ResolveImpact, and each state change goes through the authority gateway's
 * preview, commit or abandon steps and is mirrored to the registry and network service.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Networking;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Lives on the hammer's own GameObject and is created only through Spawn, which fills every
    /// private reference before the first FixedUpdate. Every deliberate end (Catch, RecoverNow,
    /// InvalidateDuplicate, DespawnAtDistanceLimit, RollbackFailedSpawn) destroys that GameObject
    /// after setting teardownComplete, which lets OnDestroy tell those apart from an unexpected
    /// destroy.
    /// </summary>
    internal sealed class MjolnirWorldActor : MonoBehaviour
    {
        /// <summary>
        /// Records one tree felled by a full-charge throw so that the logs and stumps it drops can
        /// be passed through afterwards.
        /// </summary>
        private sealed class StormFelledTree
        {
            /// <summary>
            /// World position of the felled tree; debris farther than 10 m from it is not treated
            /// as this tree's debris.
            /// </summary>
            internal Vector3 Root;
            /// <summary>
            /// Time.time at felling; debris checks against this entry stop after 5 seconds.
            /// </summary>
            internal float At;
            /// <summary>
            /// Instance IDs of logs and stumps already within 10 m before the tree was damaged, so
            /// older debris still blocks the hammer and only newly dropped pieces are passed
            /// through.
            /// </summary>
            internal readonly HashSet<int> ExistingDebris = new HashSet<int>();
        }

        /// <summary>
        /// Outbound runs under dynamic physics; Embedded, Returning, CatchBlend,
        /// CrosshairControlled, Levitating and Planted keep the body kinematic. Recovered is
        /// terminal: FixedUpdate and every command return early once it is set.
        /// </summary>
        private enum MotionState
        {
            Outbound,
            Embedded,
            Dropped,
            Returning,
            CatchBlend,
            CrosshairControlled,
            Levitating,
            Planted,
            Recovered
        }

        /// <summary>
        /// Beyond this distance from the owner, a hammer that is not returning is sent straight
        /// back to the inventory by DespawnAtDistanceLimit.
        /// </summary>
        private const float MaximumOwnerDistance = 1000f;
        /// <summary>
        /// At or beyond this distance, a hammer that is not returning starts a recall on its own,
        /// leaving a 100 m band before the hard despawn limit.
        /// </summary>
        private const float AutomaticRecallDistance = 900f;
        /// <summary>
        /// Floor speed handed to AbilityMath.DistanceLimitedThrowSpeed for the outbound cap that
        /// applies as the owner distance grows.
        /// </summary>
        private const float MinimumOutboundSpeedAtDistanceLimit = 12f;

        private Rigidbody body;
        private CapsuleCollider actorCollider;
        /// <summary>
        /// The capsule handle and box head colliders. Both share the contact material, the
        /// owner-collision ignores and the trigger toggling, and both are skipped as self hits in
        /// every sweep and overlap.
        /// </summary>
        private Collider[] actorColliders = Array.Empty<Collider>();
        /// <summary>
        /// Mesh and skinned renderers of the visible hammer, without the effect anchor subtree.
        /// TryVisualSurfaceContact reads them to find where the model actually touches a surface,
        /// and RefreshVisual rebuilds the list.
        /// </summary>
        private Renderer[] actorRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// Created per actor in Spawn and destroyed in OnDestroy.
        /// </summary>
        private PhysicsMaterial contactMaterial;
        private FoliageFilter foliage;
        private RecallSteering recallSteering;
        private ThrowGuidance guidance;
        /// <summary>
        /// Instance IDs of characters and stable IDs of surfaces already hit on the way out. Each
        /// is damaged and gets impact effects at most once per throw, and a hit character also
        /// stops being a guidance target.
        /// </summary>
        private readonly HashSet<int> damagedOutbound = new HashSet<int>();
        /// <summary>
        /// Same role for recall and crosshair-controlled movement, which both sweep in returning
        /// mode; cleared only when a recall begins.
        /// </summary>
        private readonly HashSet<int> damagedOnReturn = new HashSet<int>();
        /// <summary>
        /// Fixed buffer for SphereCastNonAlloc; processedSweepHits marks, index for index, which
        /// entries of the current query have already been handled.
        /// </summary>
        private readonly RaycastHit[] sweepHits = new RaycastHit[64];
        private readonly bool[] processedSweepHits = new bool[64];
        /// <summary>
        /// Buffer for the push-out query after a cancelled recall; a full buffer triggers the
        /// allocating fallback.
        /// </summary>
        private readonly Collider[] cancellationOverlapHits = new Collider[32];
        /// <summary>
        /// Instance IDs of trees felled by this actor. Its count is checked against StormTreeLimit
        /// and is never reset during the actor's life.
        /// </summary>
        private readonly HashSet<int> stormTrees = new HashSet<int>();
        /// <summary>
        /// Colliders of felled trees and of their new debris, which StormPenetrateTree passes
        /// through at once on any later contact.
        /// </summary>
        private readonly HashSet<Collider> stormTreeColliders = new HashSet<Collider>();
        private readonly List<StormFelledTree> stormFelled = new List<StormFelledTree>();
        private FlightOrientation flightOrientation;
        private MjolnirLightningTrailEmitter trail;
        private Action<MjolnirWorldActor> caught;
        private Action<MjolnirWorldActor> lost;
        private Action<MjolnirActorEvent> eventSink;
        private MjolnirConfig config;
        private ManualLogSource logger;
        private MjolnirAnimationDriver animationDriver;
        private MjolnirAuthorityGateway authority;
        private Func<bool, long> nextReturnSequence;
        private ThrowProfile throwProfile;
        /// <summary>
        /// Starts as Outbound because Spawn always launches the hammer with a velocity; Spawn also
        /// sets it explicitly.
        /// </summary>
        private MotionState state = MotionState.Outbound;
        /// <summary>
        /// Transform position at the end of the previous FixedUpdate. TickOutbound sweeps from here
        /// to the current position to catch whatever the last physics step crossed.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// releasePosition, distanceTravelled and peakAltitude size outbound craters: travel
        /// distance and fall height are taken from them at impact.
        /// </summary>
        private Vector3 releasePosition;
        private float distanceTravelled;
        private float peakAltitude;
        /// <summary>
        /// Seconds since spawn, counted in FixedUpdate; ships are ignored for the first 0.2 s of a
        /// throw.
        /// </summary>
        private float life;
        /// <summary>
        /// Seconds since the current recall began; reaching RecallTimeout forces an emergency
        /// catch.
        /// </summary>
        private float returnLife;
        /// <summary>
        /// Scalar speed along the steered direction while returning. Each recall starts it at 8
        /// m/s, and every tick eases it toward the adaptive limit.
        /// </summary>
        private float returnSpeed;
        private const float GroundSettleWindowSeconds = 1.5f;
        private const float GroundSettleSkin = 0.005f;
        /// <summary>
        /// Time the outbound hammer has moved at 0.4 m/s or less; after 0.2 s the lightning landing
        /// fade begins.
        /// </summary>
        private float stationarySeconds;
        /// <summary>
        /// Remaining seconds of the terrain settle window after an embed, and the vertical offset
        /// from pivot to visible base measured when the window was armed.
        /// </summary>
        private float groundSettleRemaining;
        private float groundSettleContactOffsetY;
        /// <summary>
        /// Velocity reported while returning, because the body is kinematic then and its own
        /// velocity does not describe the motion.
        /// </summary>
        private Vector3 recallVelocity;
        /// <summary>
        /// Set by every deliberate teardown before Destroy, so OnDestroy skips the quarantine and
        /// lost-callback path.
        /// </summary>
        private bool teardownComplete;
        private bool incomingAnnounced;
        private bool longRecallAnnounced;
        /// <summary>
        /// True after a recall is cancelled without stopping at first impact. The hammer is then a
        /// plain physics object with no speed caps, guidance, sweeps or impact handling.
        /// </summary>
        private bool physicsReleasedAfterRecall;
        /// <summary>
        /// True after a recall is cancelled with stopAtFirstImpact. The next physical contact
        /// embeds the hammer, with a crater sized by cancellationImpactSpeed and no damage.
        /// </summary>
        private bool stopOnNextSurfaceImpact;
        /// <summary>
        /// Each buffer-saturation warning is logged only once per actor.
        /// </summary>
        private bool sweepSaturationWarned;
        private bool cancellationSaturationWarned;
        private float cancellationImpactSpeed;
        private long throwSequence;
        private long recallSequence;
        /// <summary>
        /// Seconds the recall input has been held, advanced by UpdateRecallHold. It scales return
        /// speed and acceleration through GetHoldMultiplier and is passed to recall steering.
        /// </summary>
        private float recallHoldTime;
        /// <summary>
        /// Owner distance when the recall started; a crater made on the return uses how much closer
        /// than this the impact point is.
        /// </summary>
        private float recallStartDistance;
        private Quaternion catchBlendStartRotation;
        private float catchBlendWeight;
        /// <summary>
        /// Set once the hammer has been snapped into the hand; the next TickReturn performs the
        /// catch.
        /// </summary>
        private bool catchPoseArrived;
        private MjolnirLoopingSound recallSound;
        /// <summary>
        /// Velocity and spin recorded at the end of TickOutbound, before the physics step.
        /// OnCollisionEnter restores them to undo the physics response for pass-through colliders,
        /// and CarveGrindTrail reads the velocity as the real impact velocity.
        /// </summary>
        private Vector3 outboundVelocityBeforePhysics;
        private Vector3 outboundAngularVelocityBeforePhysics;
        /// <summary>
        /// controlTarget is the commanded point. smoothedControlTarget eases toward it, and the
        /// hammer steers at it and hovers around it.
        /// </summary>
        private Vector3 controlTarget;
        private Vector3 smoothedControlTarget;
        private Vector3 controlVelocity;
        private Vector3 lastControlTarget;
        /// <summary>
        /// Time.time when hovering began; the hover bob phase is measured from it.
        /// </summary>
        private float hoverStarted;
        /// <summary>
        /// While set, ability values override the crosshair speeds and steering. Each override is
        /// used only when greater than zero; otherwise the configured crosshair value applies.
        /// </summary>
        private bool abilityControl;
        private bool abilityControlIgnoresCharacters;
        private bool abilityControlPhasesThroughScenery;
        private float abilityControlMaximumSpeed;
        private float abilityControlAcceleration;
        private float abilityControlDeceleration;

        internal Player Owner { get; private set; }
        internal ItemDrop.ItemData Token { get; private set; }
        internal bool UsesToken(ItemDrop.ItemData item) => Token != null && ReferenceEquals(Token, item);
        /// <summary>
        /// Returning and CatchBlend both count, so Speed and Velocity report recall values for the
        /// whole inbound flight.
        /// </summary>
        internal bool IsReturning
        {
            get
            {
                return state == MotionState.Returning ||
                    state == MotionState.CatchBlend;
            }
        }
        /// <summary>
        /// States in which the hammer is parked somewhere rather than flying.
        /// </summary>
        internal bool IsResting
        {
            get
            {
                return state == MotionState.Embedded ||
                    state == MotionState.Levitating ||
                    state == MotionState.Planted;
            }
        }
        internal bool IsCrosshairControlled
        {
            get
            {
                return state == MotionState.CrosshairControlled ||
                    state == MotionState.Levitating;
            }
        }
        internal bool IsPlanted { get { return state == MotionState.Planted; } }
        internal Vector3 Position { get { return transform.position; } }
        /// <summary>
        /// Reads from whatever drives the motion: returnSpeed while returning, controlVelocity
        /// under active control, otherwise the rigidbody, and 0 if the body is gone.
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
                return body != null ? body.linearVelocity : Vector3.zero;
            }
        }
        /// <summary>
        /// Only the upward part of the control velocity, never negative; 0 while hovering or in any
        /// other state.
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
        /// Both inbound states report Returning; Recovered has no case of its own and reports
        /// Unavailable.
        /// </summary>
        internal MjolnirState LogicalState
        {
            get
            {
                switch (state)
                {
                    case MotionState.Outbound: return MjolnirState.ThrownOutbound;
                    case MotionState.Embedded: return MjolnirState.Embedded;
                    case MotionState.Dropped: return MjolnirState.Dropped;
                    case MotionState.Returning: return MjolnirState.Returning;
                    case MotionState.CatchBlend: return MjolnirState.Returning;
                    case MotionState.CrosshairControlled: return MjolnirState.CrosshairControlled;
                    case MotionState.Levitating: return MjolnirState.Levitating;
                    case MotionState.Planted: return MjolnirState.Planted;
                    default: return MjolnirState.Unavailable;
                }
            }
        }
        internal string StateName { get { return state.ToString(); } }
        /// <summary>
        /// Uses Unity's overloaded bool test, so a destroyed owner counts as absent, and the result
        /// is 0 instead of a distance.
        /// </summary>
        internal float DistanceToOwner
        {
            get
            {
                return Owner != null && Owner
                    ? Vector3.Distance(transform.position, Owner.transform.position)
                    : 0f;
            }
        }
        internal bool WasEmergencyCatch { get; private set; }
        internal bool WasDistanceLimitDespawn { get; private set; }
        /// <summary>
        /// True for ordinary outbound flight. A cancelled recall leaves the hammer Outbound with
        /// one of the two flags set, so those flights are never steered by ThrowGuidance or chained
        /// between targets.
        /// </summary>
        private bool IsGuidedThrow
        {
            get
            {
                return state == MotionState.Outbound &&
                    !physicsReleasedAfterRecall &&
                    !stopOnNextSurfaceImpact;
            }
        }
        /// <summary>
        /// Takes the held state of the recall input; the accumulated time resets as soon as the
        /// input is released.
        /// </summary>
        internal void UpdateRecallHold(bool isHeld)
        {
            if (isHeld)
            {
                recallHoldTime += Time.deltaTime;
                return;
            }

            recallHoldTime = 0f;
        }

        /// <summary>
        /// Linear in held time and capped at 1.25 s: 0.5 s gives 1 + 0.5 × 1.6 = 1.8, and 1.25 s or
        /// more gives the maximum of 3.
        /// </summary>
        internal float GetHoldMultiplier()
        {
            return 1f + Mathf.Clamp(recallHoldTime, 0f, 1.25f) * 1.6f;
        }

        /// <summary>
        /// Builds the complete actor and returns it already flying. Any exception undoes the
        /// partial object and is rethrown. The body velocity is clamped to the speed cap, while the
        /// unclamped velocity is what gets announced to the network.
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
            GameObject actorObject = new GameObject("Jalledex_Mjolnir_World_Physical");
            MjolnirWorldActor actor = null;
            try
            {
                // A velocity below 0.1 m/s has no usable direction, so the owner's facing gives
                // the orientation and the spin axis instead.
                Vector3 launchDirection = velocity.sqrMagnitude > 0.01f
                    ? velocity.normalized
                    : owner.transform.forward;
                FlightOrientation actorFlight = new FlightOrientation(config);
                // Starts from the held hammer's rotation, aligned to the launch direction, so the
                // thrown model continues the pose it had in the hand.
                actorObject.transform.SetPositionAndRotation(position,
                    actorFlight.AlignStraight(animationDriver.HammerRotation, launchDirection));

                MjolnirHammerVisual.Attach(token.m_dropPrefab, actorObject.transform);
                StormCrownVisual.Apply(actorObject.transform, token.m_quality);
                // The capsule runs along local Z (direction 2) and is centred 0.14 behind the
                // pivot, covering the handle; the box at +0.23 on Z covers the head. Together they
                // reach from about 0.48 m behind the pivot to 0.41 m ahead of it.
                CapsuleCollider collider = actorObject.AddComponent<CapsuleCollider>();
                collider.radius = 0.100f;
                collider.height = 0.68f;
                collider.direction = 2;
                collider.center = new Vector3(0f, 0f, -0.14f);

                BoxCollider headCollider = actorObject.AddComponent<BoxCollider>();
                headCollider.center = new Vector3(0f, 0f, 0.23f);
                headCollider.size = new Vector3(0.56f, 0.42f, 0.36f);

                // Zero bounce with minimum bounce combining and maximum friction combining keeps
                // the hammer from skipping along the ground after contact.
                PhysicsMaterial material = new PhysicsMaterial("Mjolnir_HeavyContact")
                {
                    dynamicFriction = 0.82f,
                    staticFriction = 0.90f,
                    bounciness = 0f,
                    frictionCombine = PhysicsMaterialCombine.Maximum,
                    bounceCombine = PhysicsMaterialCombine.Minimum
                };
                collider.sharedMaterial = material;
                headCollider.sharedMaterial = material;
                Collider[] actorColliders = new Collider[] { collider, headCollider };

                // Continuous dynamic detection keeps fast throws from passing through thin
                // colliders between steps; interpolation smooths rendering between physics steps.
                Rigidbody rigidbody = actorObject.AddComponent<Rigidbody>();
                rigidbody.mass = config.ThrowMass.Value;
                rigidbody.useGravity = true;
                rigidbody.linearDamping = config.ThrowDrag.Value;
                rigidbody.angularDamping = 0.02f;
                rigidbody.maxAngularVelocity = 30f;
                rigidbody.centerOfMass = config.ThrowCenterOfMassOffset.Value;
                rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                // Launch speed is capped at the larger of 175 and the configured maximum, the same
                // cap TickOutbound applies every tick.
                rigidbody.linearVelocity = Vector3.ClampMagnitude(
                    velocity, Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value));
                // Spins about the flight direction. SpinRate is in degrees per second, so it is
                // converted to radians and then capped at maxAngularVelocity (30 rad/s).
                rigidbody.angularVelocity = launchDirection * Mathf.Min(
                    rigidbody.maxAngularVelocity,
                    profile.SpinRate * Mathf.Deg2Rad);

                actor = actorObject.AddComponent<MjolnirWorldActor>();
                actor.Owner = owner;
                actor.Token = token;
                actor.body = rigidbody;
                actor.actorCollider = collider;
                actor.actorColliders = actorColliders;
                actor.actorRenderers = CollectVisualRenderers(actorObject);
                actor.contactMaterial = material;
                actor.caught = caught;
                actor.eventSink = eventSink;
                actor.config = config;
                actor.logger = logger;
                actor.animationDriver = animationDriver;
                actor.authority = authority;
                actor.nextReturnSequence = nextReturnSequence;
                // The steering and guidance helpers get lambdas over the actor, so they read the
                // current Owner and foliage filter each time they are called.
                actor.foliage = new FoliageFilter(
                    collider, actorColliders, rigidbody, actor.transform);
                actor.recallSteering = new RecallSteering(
                    config, actor.transform, () => actor.Owner,
                    (candidate) => actor.foliage.ShouldIgnore(candidate));
                actor.guidance = new ThrowGuidance(
                    config, actor.transform, () => actor.Owner,
                    (candidate) => actor.foliage.ShouldIgnore(candidate),
                    (candidate) => actor.IsGuidanceTarget(candidate));
                actor.flightOrientation = actorFlight;
                actor.flightOrientation.BeginFlight();
                actor.trail = MjolnirLightningTrailEmitter.AttachToHammer(actorObject, config);
                actor.throwProfile = profile;
                actor.throwSequence = sequence;
                actor.lost = lost;
                actor.previousPosition = position;
                actor.releasePosition = position;
                actor.peakAltitude = position.y;
                actor.outboundVelocityBeforePhysics = rigidbody.linearVelocity;
                actor.outboundAngularVelocityBeforePhysics = rigidbody.angularVelocity;
                actor.state = MotionState.Outbound;

                // The owner's colliders are ignored before the first physics step, so the hammer
                // does not collide with the thrower at release.
                actor.IgnoreOwnerCollisions();
                actor.foliage.PreparePassThrough();
                MjolnirEffects.AddPersistentHammerLightning(actorObject, config);
                // Registration and the throw announcement happen only after every field is set, so
                // listeners never see a half-built actor.
                if (MjolnirActiveRegistry.Current != null)
                {
                    MjolnirActiveRegistry.Current.RegisterActor(actor);
                }
                if (MjolnirActiveRegistry.Current != null)
                {
                    MjolnirActiveRegistry.Current.SetState(token, MjolnirState.ThrownOutbound);
                }
                if (MjolnirNetService.Current != null)
                {
                    MjolnirNetService.Current.AnnounceThrow(actor, velocity, profile.NormalizedCharge);
                }
                return actor;
            }
            catch
            {
                // Once the component exists, RollbackFailedSpawn unregisters it and marks teardown
                // done, so OnDestroy does not quarantine the token. If even that throws, the
                // object is destroyed directly. The original exception always propagates.
                if (actor != null)
                {
                    try
                    {
                        actor.RollbackFailedSpawn();
                    }
                    catch
                    {
                        UnityEngine.Object.Destroy(actorObject);
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(actorObject);
                }
                throw;
            }
        }

        /// <summary>
        /// Only mesh and skinned renderers count as hammer geometry. Anything under the effect
        /// anchor is left out, so lightning and other effects cannot shift surface contact
        /// calculations.
        /// </summary>
        private static Renderer[] CollectVisualRenderers(GameObject root)
        {
            Transform effectAnchor = MjolnirEffects.FindHammerEffectAnchor(root);
            return Array.FindAll(root.GetComponentsInChildren<Renderer>(true),
                renderer => (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                    (effectAnchor == null || !renderer.transform.IsChildOf(effectAnchor)));
        }

        /// <summary>
        /// Rebuilds the hammer model and crown, then collects the renderers again so contact and
        /// placement math uses the new geometry. Quality 7 is used when there is no token.
        /// </summary>
        internal void RefreshVisual(GameObject itemPrefab)
        {
            MjolnirHammerVisual.Attach(itemPrefab, transform);
            StormCrownVisual.Apply(transform, Token == null ? 7 : Token.m_quality);
            actorRenderers = CollectVisualRenderers(gameObject);
        }

        /// <summary>
        /// Marks the actor Recovered and torn down before anything else, so OnDestroy skips the
        /// quarantine path. The object is destroyed even if unregistering throws.
        /// </summary>
        internal void RollbackFailedSpawn()
        {
            state = MotionState.Recovered;
            teardownComplete = true;
            try
            {
                MjolnirActiveRegistry registry = MjolnirActiveRegistry.Current;
                if (registry != null) registry.UnregisterActor(this);
            }
            finally { UnityEngine.Object.Destroy(gameObject); }
        }

        /// <summary>
        /// Returns false only when the actor is recovered or the authority refuses. An existing
        /// recall counts as success, so repeated inputs do nothing. Ability flags are cleared
        /// before the authority check, even if the recall is then refused. A positive sequence
        /// passed in is reused; otherwise a new one is drawn.
        /// </summary>
        internal bool BeginRecall(bool lightningSummon = false, long sequence = 0)
        {
            if (state == MotionState.Recovered)
            {
                return false;
            }
            if (state == MotionState.Returning || state == MotionState.CatchBlend)
            {
                return true;
            }
            ResetAbilityControl();
            MjolnirAuthorityPreview preview = authority.Preview(
                Token, MjolnirCommand.BeginRecall, "BeginRecall");
            if (!preview.ShouldProceed)
            {
                return false;
            }
            try
            {
                recallSequence = sequence > 0 ? sequence : nextReturnSequence(lightningSummon);
                float startDistance = recallStartDistance = DistanceToOwner;
                // A lightning summon tags the token's custom data, plays the summon pose and
                // dramatic effect, and reports SummonStarted instead of RecallStarted.
                if (lightningSummon)
                {
                    Token.m_customData["com.jalledex.valheimmjolnir.state"] = "LightningSummoned";
                    animationDriver.BeginSummon(transform);
                    if (Owner != null && Owner)
                    {
                        MjolnirEffects.CreateDramaticSummon(Owner, transform.position, config);
                    }
                    Notify(MjolnirActorEventType.SummonStarted, startDistance, recallSequence);
                }
                else
                {
                    animationDriver.BeginRecall(transform);
                    Notify(MjolnirActorEventType.RecallStarted, startDistance, recallSequence);
                }
                MjolnirEffects.TryCreateVanillaEffect(
                    "sfx_mace_swing", transform.position, Quaternion.identity, 6f, 6f);
                // The body becomes kinematic with trigger colliders, so no physics contacts occur
                // on the way back; TickReturn moves it and SweepReturn finds hits by hand.
                state = MotionState.Returning;
                physicsReleasedAfterRecall = false;
                stopOnNextSurfaceImpact = false;
                MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.Returning);
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
                returnLife = 0f;
                // Every recall starts from 8 m/s with the return damage set cleared, so targets
                // hit on earlier flights can be hit again.
                returnSpeed = 8f;
                recallVelocity = Vector3.zero;
                catchBlendWeight = 0f;
                catchPoseArrived = false;
                flightOrientation.BeginFlight();
                incomingAnnounced = false;
                longRecallAnnounced = false;
                damagedOnReturn.Clear();
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.AddSummonLightningTrail(gameObject, config);
                recallSteering.Reset();
                guidance.Reset();
                // Committed only after every change is applied; an exception before this point
                // abandons the preview and rethrows.
                authority.Commit(preview);
                MjolnirNetService.Current?.AnnounceRecall(
                    this,
                    Owner != null && Owner ? Owner.transform.position : transform.position);
                return true;
            }
            catch
            {
                authority.Abandon(preview, "exception");
                throw;
            }
        }

        /// <summary>
        /// Stands the hammer on a surface, lifted 0.22 m along the normal. Its up axis follows the
        /// normal and its forward is the current forward flattened onto the surface, or world
        /// forward when the hammer points straight along the normal. Refused while inbound, when
        /// recovered, or without a body.
        /// </summary>
        internal bool Plant(Vector3 position, Vector3 normal)
        {
            if (state == MotionState.Returning || state == MotionState.CatchBlend || state == MotionState.Recovered)
            {
                return false;
            }
            if (body == null)
            {
                return false;
            }

            MjolnirAuthorityPreview preview = authority.Preview(Token,
                MjolnirCommand.Plant, "Plant");
            if (!preview.ShouldProceed)
            {
                return false;
            }

            // committed stays false on any exception, and the finally block then abandons the
            // authority preview.
            bool committed = false;
            try
            {
                ResetAbilityControl();
                Vector3 surfaceNormal = normal.sqrMagnitude > 0.001f
                    ? normal.normalized : Vector3.up;
                Vector3 side = Vector3.ProjectOnPlane(transform.forward, surfaceNormal);
                if (side.sqrMagnitude < 0.001f)
                {
                    side = Vector3.forward;
                }
                transform.SetPositionAndRotation(
                    position + surfaceNormal * 0.22f,
                    Quaternion.LookRotation(side.normalized, surfaceNormal));
                body.position = transform.position;
                body.rotation = transform.rotation;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // Kinematic with trigger colliders, like every resting and controlled state, so
                // nothing moves it and no contacts fire until another command changes the state.
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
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
        /// Plain crosshair control: both characters and scenery can block the target.
        /// </summary>
        internal bool BeginCrosshairControl(Vector3 target)
        {
            return BeginCrosshairControl(target, false, false);
        }

        /// <summary>
        /// Refuses targets that are not finite or that fail IsControlTargetClear, and refuses any
        /// state where the hammer is inbound or recovered. Starting control resets the ability
        /// flags, which BeginAbilityControl then sets.
        /// </summary>
        private bool BeginCrosshairControl(
            Vector3 target,
            bool ignoreCharacters,
            bool phaseThroughScenery)
        {
            if (state == MotionState.Returning || state == MotionState.CatchBlend || state == MotionState.Recovered ||
                !IsControlTargetClear(target, ignoreCharacters, phaseThroughScenery))
            {
                return false;
            }

            MjolnirAuthorityPreview preview = authority.Preview(Token,
                MjolnirCommand.BeginCrosshairControl, "BeginCrosshairControl");
            if (!preview.ShouldProceed)
            {
                return false;
            }
            try
            {
                ResetAbilityControl();
                state = MotionState.CrosshairControlled;
                body.isKinematic = true;
                body.useGravity = false;
                SetActorCollidersTrigger(true);
                // All the targets start at the requested point, and the hammer starts from rest,
                // accelerating in TickCrosshairControl.
                controlTarget = target;
                smoothedControlTarget = target;
                lastControlTarget = target;
                controlVelocity = Vector3.zero;
                recallSteering.Reset();
                guidance.Reset();
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
                MjolnirActiveRegistry.Current?.SetState(
                    Token, MjolnirState.CrosshairControlled);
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
        /// Player retargeting uses the strict check, which also rejects points that overlap
        /// characters; ability retargeting skips it.
        /// </summary>
        internal bool UpdateCrosshairTarget(Vector3 target)
        {
            if ((state != MotionState.CrosshairControlled && state != MotionState.Levitating) ||
                !IsControlTargetClear(target, false, false))
            {
                return false;
            }
            return UpdateControlTarget(target);
        }

        /// <summary>
        /// Starts control with the crosshair rules relaxed as asked, then stores the ability's
        /// speed profile. Negative values are clamped to 0, which TickCrosshairControl treats as a
        /// call to use the configured value.
        /// </summary>
        internal bool BeginAbilityControl(
            Vector3 target,
            float maximumSpeed,
            float acceleration,
            float deceleration,
            bool ignoreCharacters,
            bool phaseThroughScenery = false)
        {
            if (!BeginCrosshairControl(target, ignoreCharacters, phaseThroughScenery))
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
        /// Changes the profile only while an ability owns control; values are clamped the same way
        /// as in BeginAbilityControl.
        /// </summary>
        internal bool SetAbilityControlProfile(
            float maximumSpeed, float acceleration, float deceleration)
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
        /// Ability retargeting performs no clearance check at all.
        /// </summary>
        internal bool UpdateAbilityControlTarget(Vector3 target)
        {
            if (abilityControl && (state == MotionState.CrosshairControlled ||
                state == MotionState.Levitating))
            {
                return UpdateControlTarget(target);
            }
            return false;
        }

        /// <summary>
        /// While hovering, targets within 0.15 m of the hover point change nothing and need no
        /// authority. A larger move out of hover needs an authority preview and puts the hammer
        /// back in CrosshairControlled. Retargeting a hammer that is already moving only replaces
        /// controlTarget.
        /// </summary>
        private bool UpdateControlTarget(Vector3 target)
        {
            if (state == MotionState.Levitating &&
                Vector3.Distance(target, smoothedControlTarget) <= 0.15f)
            {
                return true;
            }
            MjolnirAuthorityPreview preview = state == MotionState.Levitating
                ? authority.Preview(Token, MjolnirCommand.BeginCrosshairControl,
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
                    Token, MjolnirState.CrosshairControlled);
                authority.Commit(preview);
            }
            return true;
        }

        /// <summary>
        /// Turns active control into a hover at the current body position. Called on a hammer that
        /// is already hovering, it only clears the ability flags and reports success. exhausted
        /// picks the exhausting stop command for the authority; the local change is the same either
        /// way.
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
                return true;
            }
            MjolnirAuthorityPreview preview = authority.Preview(Token,
                exhausted
                    ? MjolnirCommand.ExhaustCrosshairControl
                    : MjolnirCommand.CompleteCrosshairControl,
                "StopCrosshairControl");
            if (!preview.ShouldProceed)
            {
                return false;
            }
            state = MotionState.Levitating;
            controlVelocity = Vector3.zero;
            controlTarget = body.position;
            smoothedControlTarget = body.position;
            lastControlTarget = body.position;
            hoverStarted = Time.time;
            MjolnirEffects.BeginHammerLightningLandingFade(gameObject);
            MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.Levitating);
            authority.Commit(preview);
            return true;
        }

        /// <summary>
        /// Hands the hammer back to physics as an ordinary outbound throw, keeping the control
        /// velocity (zero when hovering). The throw again gets sweeps, speed caps and guidance.
        /// Ability flags are cleared even if the authority refuses.
        /// </summary>
        internal void ReleaseCrosshairControl()
        {
            if (!IsCrosshairControlled)
            {
                return;
            }
            ResetAbilityControl();
            MjolnirAuthorityPreview preview = authority.Preview(Token,
                MjolnirCommand.ReleaseCrosshairControl, "ReleaseCrosshairControl");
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
                // Restores the rigidbody settings Spawn used, because the controlled states
                // changed the kinematic, gravity and collider modes.
                body.isKinematic = false;
                body.useGravity = true;
                body.linearDamping = config.ThrowDrag.Value;
                body.angularDamping = 0.02f;
                body.constraints = RigidbodyConstraints.None;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                SetActorCollidersTrigger(false);
                body.linearVelocity = releaseVelocity;
                body.WakeUp();
                previousPosition = transform.position;
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
                MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.ThrownOutbound);
                authority.Commit(preview);
                committed = true;
            }
            finally
            {
                if (!committed) authority.Abandon(preview, "exception");
            }
        }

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
        /// Works at three levels. Phasing accepts any finite point. The default rejects a point if
        /// any non-trigger collider lies within RecallProbeRadius. Ignoring characters rejects it
        /// only for a collider that belongs to neither this hammer, the owner nor a Character.
        /// </summary>
        private bool IsControlTargetClear(
            Vector3 target, bool ignoreCharacters, bool phaseThroughScenery)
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
                    target, config.RecallProbeRadius.Value, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
            }

            Collider[] overlaps = Physics.OverlapSphere(
                target, config.RecallProbeRadius.Value, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            foreach (Collider candidate in overlaps)
            {
                if (candidate == null || candidate.transform.IsChildOf(transform)) continue;
                if (Owner != null && candidate.transform.IsChildOf(Owner.transform)) continue;
                if (candidate.GetComponentInParent<Character>() == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops the hammer out of recall as a physics object at its current pose. If the hammer is
        /// already within catch distance of a ready hand, it is caught instead and false is
        /// returned, as it is when the authority refuses. stopAtFirstImpact chooses between
        /// embedding at the next contact and free physics.
        /// </summary>
        internal bool CancelRecall(bool allowCatch = true, bool stopAtFirstImpact = true)
        {
            if ((state != MotionState.Returning && state != MotionState.CatchBlend) || body == null)
            {
                return false;
            }
            if (allowCatch && Owner != null && Owner && animationDriver.CatchReady &&
                Vector3.Distance(transform.position, animationDriver.HandPosition) <= config.RecallCatchDistance.Value)
            {
                Catch(false);
                return false;
            }
            MjolnirAuthorityPreview preview = authority.Preview(Token, MjolnirCommand.CancelRecallToOutbound, "CancelRecall");
            if (!preview.ShouldProceed)
            {
                return false;
            }
            bool committed = false;
            try
            {
                Vector3 position = body.position;
                Quaternion rotation = body.rotation;
                // The recall velocity is kept when it is above 0.01 m/s, because the kinematic
                // body's own velocity does not match the motion the player saw.
                Vector3 velocity = recallVelocity.sqrMagnitude > 0.0001f ? recallVelocity : body.linearVelocity;
                Vector3 angularVelocity = body.angularVelocity;
                guidance.Reset();
                state = MotionState.Outbound;
                // Exactly one of the two flags is set. Stopping at first impact keeps contact
                // handling for one embed; free release turns off sweeps and impact handling.
                physicsReleasedAfterRecall = !stopAtFirstImpact;
                stopOnNextSurfaceImpact = stopAtFirstImpact;
                // Remembered so that a crater at the stopping contact reflects the speed the
                // hammer had when the recall ended.
                cancellationImpactSpeed = velocity.magnitude;
                returnLife = 0f;
                incomingAnnounced = false;
                longRecallAnnounced = false;
                stationarySeconds = 0f;

                body.isKinematic = false;
                body.useGravity = true;
                body.linearDamping = config.ThrowDrag.Value;
                body.angularDamping = 0.02f;
                body.constraints = RigidbodyConstraints.None;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                SetActorCollidersTrigger(false);
                // The pose and velocities are applied again after the switch back to a dynamic,
                // solid body. The body is then pushed out of any geometry it overlapped while its
                // colliders were triggers.
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = velocity;
                body.angularVelocity = angularVelocity;
                ResolveCancellationOverlap();
                body.WakeUp();
                previousPosition = transform.position;
                MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.ThrownOutbound);
                animationDriver.CancelPose();
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                MjolnirEffects.CancelHammerLightningLandingFade(gameObject);
                authority.Commit(preview);
                committed = true;
                return true;
            }
            finally
            {
                if (!committed) authority.Abandon(preview, "exception");
            }
        }

        /// <summary>
        /// Used when the owner is gone or unavailable: the hammer is released as a free physics
        /// object, with no catch attempt.
        /// </summary>
        internal void ReleaseRecallForUnavailableOwner()
        {
            if (state == MotionState.Returning || state == MotionState.CatchBlend)
            {
                CancelRecall(false, false);
            }
        }

        /// <summary>
        /// With equip set and the token still in the owner's inventory, this becomes an emergency
        /// catch. Otherwise the actor is removed without returning the token, and its registry
        /// state is set to Unknown. Nothing happens once the actor is recovered.
        /// </summary>
        internal void RecoverNow(bool equip)
        {
            if (state != MotionState.Recovered)
            {
                if (equip && Owner != null && Owner &&
                    Owner.GetInventory().ContainsItem(Token))
                {
                    Catch(true);
                    return;
                }

                state = MotionState.Recovered;
                teardownComplete = true;
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                MjolnirActiveRegistry.Current?.SetState(Token, MjolnirState.Stored);
                animationDriver.CancelPose();
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Used when another actor has taken over the same token. The token is marked quarantined
        /// as superseded, and this actor is removed without a catch or announcement.
        /// teardownComplete keeps OnDestroy from reporting it again.
        /// </summary>
        internal void InvalidateDuplicate()
        {
            if (state != MotionState.Recovered)
            {
                state = MotionState.Recovered;
                teardownComplete = true;
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                if (animationDriver != null)
                {
                    animationDriver.CancelPose();
                }
                if (Token != null && Token.m_customData != null)
                {
                    Token.m_customData["com.jalledex.valheimmjolnir.quarantine"] = "superseded-actor";
                    Token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Unavailable.ToString();
                }
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Pairs every owner collider, inactive ones included, with both hammer colliders, because
        /// Physics.IgnoreCollision works one pair at a time.
        /// </summary>
        private void IgnoreOwnerCollisions()
        {
            Collider[] ownerColliders = Owner.GetComponentsInChildren<Collider>(true);
            foreach (Collider ownerCollider in ownerColliders)
            {
                foreach (Collider actorCollider in actorColliders)
                {
                    Physics.IgnoreCollision(actorCollider, ownerCollider, true);
                }
            }
        }

        private void SetActorCollidersTrigger(bool isTrigger)
        {
            foreach (Collider actorCollider in actorColliders)
            {
                if (actorCollider != null) actorCollider.isTrigger = isTrigger;
            }
        }

        /// <summary>
        /// Runs up to three passes. Each overlaps a 0.65 m sphere at the hammer, finds the single
        /// deepest penetration among all candidate and hammer collider pairs, and moves the body
        /// out along that direction by the depth plus 1 mm. A 0.05 m overlap moves it 0.051 m. It
        /// stops as soon as nothing penetrates.
        /// </summary>
        private void ResolveCancellationOverlap()
        {
            for (int pass = 0; pass < 3; pass++)
            {
                Collider[] overlaps = cancellationOverlapHits;
                int count = Physics.OverlapSphereNonAlloc(
                    transform.position, 0.65f, overlaps, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                // A result that fills the buffer may have been cut short, so the query is repeated
                // with the allocating overload to see every collider.
                if (count == overlaps.Length)
                {
                    overlaps = Physics.OverlapSphere(
                        transform.position, 0.65f, Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore);
                    count = overlaps.Length;
                    if (!cancellationSaturationWarned)
                    {
                        cancellationSaturationWarned = true;
                        logger.LogWarning(
                            "Mjolnir recall-cancellation query exceeded " +
                            cancellationOverlapHits.Length +
                            " colliders; using the complete allocating fallback.");
                    }
                }
                Vector3 totalCorrection = Vector3.zero;
                float deepestPenetration = 0f;
                for (int i = 0; i < count; i++)
                {
                    Collider candidate = overlaps[i];
                    if (candidate == null || IsActorCollider(candidate) ||
                        candidate.transform.IsChildOf(transform)) continue;
                    if (Owner != null && Owner && candidate.transform.IsChildOf(Owner.transform)) continue;
                    // Foliage met here is registered as ignored instead of being pushed out of.
                    if (foliage.ShouldIgnore(candidate))
                    {
                        foliage.Ignore(candidate);
                        continue;
                    }
                    foreach (Collider actorCollider in actorColliders)
                    {
                        Vector3 direction;
                        float distance;
                        if (Physics.ComputePenetration(
                            actorCollider, transform.position, transform.rotation,
                            candidate, candidate.transform.position,
                            candidate.transform.rotation, out direction, out distance) &&
                            distance > deepestPenetration)
                        {
                            deepestPenetration = distance;
                            totalCorrection = direction * (distance + 0.001f);
                        }
                    }
                }
                // Only the deepest contact of a pass is corrected; the next pass queries again and
                // handles whatever still overlaps.
                if (deepestPenetration <= 0f) return;
                body.position += totalCorrection;
            }
        }

        private bool IsActorCollider(Collider candidate)
        {
            foreach (Collider actorCollider in actorColliders)
            {
                if (candidate == actorCollider) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs each physics tick. Owner availability and distance rules come first, then the
        /// state's Tick method, then the trail update and the position record the next outbound
        /// sweep starts from. The recall sound is updated even after recovery so it gets released.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateRecallSound();
            if (state == MotionState.Recovered)
            {
                return;
            }

            life += Time.fixedDeltaTime;
            // Without a usable owner, a recall is released to physics. A hammer that falls below y
            // = -100 is recovered, and a recall that could not be released is recovered rather
            // than flown toward nobody.
            if (Owner == null || !Owner || Owner.IsDead() || Owner.IsTeleporting())
            {
                ReleaseRecallForUnavailableOwner();
                if (transform.position.y < -100f)
                {
                    RecoverNow(false);
                    return;
                }
                if (state == MotionState.Returning || state == MotionState.CatchBlend)
                {
                    logger.LogWarning(
                        "Mjolnir could not release a recall for an unavailable owner; " +
                        "recovering the actor instead of simulating a return to nobody.");
                    RecoverNow(false);
                    return;
                }
            }
            else
            {
                // The despawn check comes before auto-recall, so a hammer past 1000 m goes back to
                // the inventory at once; between 900 and 1000 m it starts flying back. Returning
                // hammers skip both checks.
                float distanceToOwner = DistanceToOwner;
                if (!IsReturning && distanceToOwner > MaximumOwnerDistance)
                {
                    DespawnAtDistanceLimit();
                    return;
                }
                if (!IsReturning && distanceToOwner >= AutomaticRecallDistance)
                {
                    BeginRecall();
                }
            }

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
            previousPosition = transform.position;
        }

        /// <summary>
        /// The trail runs only while the hammer flies, with intensity from its speed relative to
        /// the speed cap; resting and hovering states stop it.
        /// </summary>
        private void UpdateTrail()
        {
            if (trail == null) return;
            if (state == MotionState.Outbound || state == MotionState.CatchBlend ||
                state == MotionState.Returning || state == MotionState.CrosshairControlled)
            {
                trail.Resume();
                trail.SetSpeed(LightningTrailPolicy.SpeedFraction(
                    Speed,
                    Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value)));
            }
            else
            {
                trail.Stop();
            }
        }

        /// <summary>
        /// Attaches the looping whoosh on the first inbound tick and releases it as soon as the
        /// state leaves recall. Its level is returnSpeed as a fraction of the long-distance maximum
        /// (at least 1): 40 m/s against 80 m/s gives 0.5.
        /// </summary>
        private void UpdateRecallSound()
        {
            if (state != MotionState.Returning && state != MotionState.CatchBlend)
            {
                MjolnirLoopingSound stale = recallSound;
                recallSound = null;
                if (stale != null) stale.Release();
                return;
            }
            if (recallSound == null)
            {
                recallSound = MjolnirLoopingSound.Attach(
                    MjolnirSoundCue.RecallAcceleration, transform, config);
            }
            if (recallSound != null)
            {
                recallSound.SetLevel(Mathf.InverseLerp(0f,
                    Mathf.Max(1f, config.RecallLongDistanceMaximumSpeed.Value),
                    returnSpeed));
            }
        }

        /// <summary>
        /// Flies the kinematic hammer toward the smoothed target. A token with no durability left
        /// ends control by starting a recall.
        /// </summary>
        private void TickCrosshairControl()
        {
            if (Token != null && Token.m_durability <= 0f)
            {
                BeginRecall();
                return;
            }
            float dt = Time.fixedDeltaTime;
            // Exponential smoothing independent of frame rate: with smoothing 10 and dt 0.02, 1 −
            // e^−0.2 ≈ 0.18 of the remaining gap is closed per tick.
            float targetBlend = 1f - Mathf.Exp(
                -config.CrosshairControlTargetSmoothing.Value * dt);
            smoothedControlTarget = Vector3.Lerp(
                smoothedControlTarget, controlTarget, targetBlend);
            Vector3 pathToTarget = smoothedControlTarget - body.position;
            float remainingDistance = pathToTarget.magnitude;
            // Within 0.12 m the hammer snaps onto the target. Ability control keeps holding it
            // there at zero velocity; plain crosshair control turns into a hover.
            if (remainingDistance <= 0.12f)
            {
                body.position = smoothedControlTarget;
                if (abilityControl)
                {
                    controlVelocity = Vector3.zero;
                    return;
                }
                StopCrosshairControl(false);
                return;
            }

            Vector3 travelDirection = pathToTarget / remainingDistance;
            // Abilities fly a straight line; player control uses the recall steering to avoid
            // obstacles, including its hold-time input.
            Vector3 steeredDirection = abilityControl
                ? travelDirection
                : recallSteering.CalculateDirection(
                    body.position, travelDirection, controlVelocity,
                    remainingDistance, dt, recallHoldTime);

            // Each ability override applies only when positive. A positive ability maximum also
            // fixes the desired speed; otherwise the desired speed depends on the remaining
            // distance through AbilityMath.CrosshairControlSpeed.
            float maximumSpeed = abilityControl && abilityControlMaximumSpeed > 0f
                ? abilityControlMaximumSpeed
                : config.CrosshairControlMaximumSpeed.Value;
            float deceleration = abilityControl && abilityControlDeceleration > 0f
                ? abilityControlDeceleration
                : config.CrosshairControlDeceleration.Value;
            float acceleration = abilityControl && abilityControlAcceleration > 0f
                ? abilityControlAcceleration
                : config.CrosshairControlAcceleration.Value;
            float desiredSpeed = abilityControl && abilityControlMaximumSpeed > 0f
                ? maximumSpeed
                : AbilityMath.CrosshairControlSpeed(
                    remainingDistance,
                    config.CrosshairControlMinimumSpeed.Value,
                    maximumSpeed,
                    config.CrosshairControlMaximumRange.Value);
            // Caps speed so the hammer can still stop within the remaining distance at the given
            // deceleration, v = √(2·a·d): deceleration 20 with 2.5 m left allows at most 10 m/s.
            // The distance is floored at 0.01.
            float stoppingSpeed = Mathf.Sqrt(2f * deceleration *
                Mathf.Max(0.01f, remainingDistance));
            desiredSpeed = Mathf.Min(desiredSpeed, stoppingSpeed);

            controlVelocity = Vector3.MoveTowards(
                controlVelocity, steeredDirection * desiredSpeed, acceleration * dt);
            // If the velocity still points away from the target, for example after a target
            // change, it is also bled off at the deceleration rate.
            if (Vector3.Dot(controlVelocity, travelDirection) < 0f)
            {
                controlVelocity = Vector3.MoveTowards(
                    controlVelocity, Vector3.zero, deceleration * dt);
            }

            // Travel this tick never passes the target. Phasing abilities skip the sweep;
            // otherwise the returning-mode sweep can damage what it passes and stops at blocking
            // geometry.
            float findingTravel = Mathf.Min(
                controlVelocity.magnitude * dt, remainingDistance);
            RecallSweepDecision decision = abilityControl &&
                abilityControlPhasesThroughScenery
                ? new RecallSweepDecision(false, findingTravel)
                : SweepReturn(controlVelocity.normalized, findingTravel,
                    abilityControlIgnoresCharacters);
            body.MovePosition(body.position + controlVelocity.normalized * decision.TravelDistance);

            if (controlVelocity.sqrMagnitude > 0.01f)
            {
                Quaternion desired = Quaternion.LookRotation(
                    controlVelocity.normalized, Vector3.up);
                body.MoveRotation(Quaternion.Slerp(
                    body.rotation, desired, 1f - Mathf.Exp(-6f * dt)));
            }
            // A blocked sweep leaves the hammer at the obstacle with zero velocity; it accelerates
            // again from rest next tick.
            if (decision.Blocked)
            {
                controlVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Hovers around the smoothed target with a sine bob: at 0.5 Hz and 0.5 s elapsed, sin(π/2)
        /// = 1 gives the full amplitude. Zero amplitude leaves the hammer where it stopped.
        /// </summary>
        private void TickLevitation()
        {
            float amplitude = config.CrosshairControlHoverOscillation.Value;
            if (amplitude <= 0f)
            {
                return;
            }
            float verticalOffset = Mathf.Sin(
                (Time.time - hoverStarted) *
                config.CrosshairControlHoverFrequency.Value *
                Mathf.PI * 2f) * amplitude;
            body.MovePosition(smoothedControlTarget + Vector3.up * verticalOffset);
        }

        /// <summary>
        /// Adjusts the dynamic body before Unity's physics step. It caps speed, applies guidance
        /// and orientation, records the velocity before physics, prepares pass-throughs, and then
        /// sweeps the path covered since the previous tick. Freely released hammers skip the caps
        /// and the sweep.
        /// </summary>
        private void TickOutbound()
        {
            Vector3 velocity = body.linearVelocity;
            // The absolute cap comes first, then the owner-distance cap. That cap can only lower
            // speed, because it is applied only when the speed exceeds it.
            if (!physicsReleasedAfterRecall &&
                velocity.magnitude > Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value))
            {
                body.linearVelocity = velocity.normalized *
                    Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value);
                velocity = body.linearVelocity;
            }

            if (!physicsReleasedAfterRecall && velocity.sqrMagnitude > 0.0001f)
            {
                float permittedSpeed = AbilityMath.DistanceLimitedThrowSpeed(
                    Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value),
                    DistanceToOwner,
                    MaximumOwnerDistance,
                    MinimumOutboundSpeedAtDistanceLimit);
                if (velocity.magnitude > permittedSpeed)
                {
                    body.linearVelocity = velocity.normalized * permittedSpeed;
                }
            }

            if (IsGuidedThrow)
            {
                body.linearVelocity = guidance.Steer(
                    transform.position, body.linearVelocity,
                    throwProfile.NormalizedCharge, Time.fixedDeltaTime);
            }
            // Orientation follows the current velocity through MoveRotation for every outbound
            // hammer, released or not.
            body.MoveRotation(flightOrientation.Steer(
                body.rotation, body.linearVelocity, Time.fixedDeltaTime));
            // Captured after all adjustments, so OnCollisionEnter can restore exactly the velocity
            // the hammer had when it met a pass-through collider.
            outboundVelocityBeforePhysics = body.linearVelocity;
            outboundAngularVelocityBeforePhysics = body.angularVelocity;
            StormPrepareOutboundPassThrough();
            foliage.PreparePassThrough();

            Vector3 travel = transform.position - previousPosition;
            distanceTravelled += travel.magnitude;
            peakAltitude = Mathf.Max(peakAltitude, transform.position.y);

            // 0.16 is 0.4 squared: at 0.4 m/s or less for 0.2 s the lightning begins its landing
            // fade, and any faster motion cancels it.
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
        /// Splits the path into steps of at most 2 m, from 1 to 12 steps: 5 m becomes 3 steps of
        /// about 1.67 m. It stops early once a hit embeds the hammer (the state leaves Outbound) or
        /// a segment is blocked.
        /// </summary>
        private void SweepOutbound(Vector3 travel)
        {
            float distance = travel.magnitude;
            if (distance <= 0.01f)
            {
                return;
            }
            Vector3 direction = travel / distance;
            int steps = Mathf.Clamp(
                Mathf.CeilToInt(distance / 2f), 1, 12);
            float stepDistance = distance / steps;
            Vector3 probe = previousPosition;
            for (int step = 0; step < steps; step++)
            {
                if (state != MotionState.Outbound)
                {
                    break;
                }
                float traveled;
                if (!SweepSegment(
                    probe, direction, stepDistance, false, false, out traveled))
                {
                    break;
                }
                probe += direction * stepDistance;
            }
        }

        /// <summary>
        /// Sphere-casts one segment with radius 0.31 and resolves hits nearest first. It returns
        /// false when a hit stops the hammer, with travelDistance taken from RecallSweepPolicy.Plan
        /// for that hit distance. It returns true with the full distance when every hit was passed
        /// or damaged along the way.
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
            int count = Physics.SphereCastNonAlloc(
                origin, 0.31f, direction, hits, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            bool sortedFallback = false;
            // A full buffer may have dropped hits, so the query is repeated with SphereCastAll and
            // sorted by distance.
            if (count == hits.Length)
            {
                hits = Physics.SphereCastAll(
                    origin, 0.31f, direction, distance, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                Array.Sort(hits, CompareHitDistance);
                count = hits.Length;
                sortedFallback = true;
                if (!sweepSaturationWarned)
                {
                    sweepSaturationWarned = true;
                    logger.LogWarning(
                        "Mjolnir sweep exceeded " + sweepHits.Length +
                        " hits; using the complete sorted fallback.");
                }
            }
            else
            {
                // Non-allocating results come in no set order, so a selection scan picks the
                // nearest unprocessed hit each time; the flags must be cleared for every new
                // query.
                Array.Clear(processedSweepHits, 0, processedSweepHits.Length);
            }
            for (int sortedIndex = 0; sortedIndex < count; sortedIndex++)
            {
                int hitIndex = sortedIndex;
                if (!sortedFallback)
                {
                    hitIndex = -1;
                    float nearest = float.MaxValue;
                    for (int scan = 0; scan < count; scan++)
                    {
                        if (!processedSweepHits[scan] &&
                            hits[scan].distance < nearest)
                        {
                            hitIndex = scan;
                            nearest = hits[scan].distance;
                        }
                    }
                    if (hitIndex < 0) break;
                    processedSweepHits[hitIndex] = true;
                }
                RaycastHit hit = hits[hitIndex];
                Collider candidate = hit.collider;
                if (candidate == null || IsActorCollider(candidate) ||
                    candidate.transform.IsChildOf(transform)) continue;
                // Pass-through cases are settled before ResolveImpact: felled trees and their
                // debris on outbound only, and non-hostile players and foliage in every mode. Each
                // is registered with the foliage filter.
                if (!returning && StormPenetrateTree(
                    candidate, candidate.bounds.ClosestPoint(origin), direction)) { foliage.Ignore(candidate); continue; }
                if (StormFriendly(candidate)) { foliage.Ignore(candidate); continue; }
                if (foliage.ShouldIgnore(candidate))
                {
                    foliage.Ignore(candidate);
                    continue;
                }
                // With ignoreCharacters, characters are passed with no damage, and any other solid
                // hit blocks the move without calling ResolveImpact, so it causes no surface
                // damage or effects.
                if (ignoreCharacters &&
                    candidate.GetComponentInParent<Character>() != null) continue;
                if (ignoreCharacters)
                {
                    travelDistance = RecallSweepPolicy.Plan(
                        distance, hit.distance, true, true, 0.02f).TravelDistance;
                    return false;
                }
                // ResolveImpact returns false when the hammer has stopped, by embedding or by
                // being blocked. The returning flag is passed through to the travel plan for that
                // stop.
                if (!ResolveImpact(candidate, hit.point, hit.normal, direction, returning))
                {
                    travelDistance = RecallSweepPolicy.Plan(
                        distance, hit.distance, returning, returning,
                        0.02f).TravelDistance;
                    return false;
                }
            }
            return true;
        }

        private static int CompareHitDistance(RaycastHit left, RaycastHit right)
        {
            return left.distance.CompareTo(right.distance);
        }

        /// <summary>
        /// Central hit handling for sweeps and collisions. It returns true when the hammer should
        /// keep moving and false when it has stopped. Pass-through checks come first, then
        /// characters, then surfaces. Characters and surfaces are each damaged at most once per
        /// flight direction through the two damage sets.
        /// </summary>
        private bool ResolveImpact(
            Collider hitCollider,
            Vector3 point,
            Vector3 normal,
            Vector3 travelDirection,
            bool returning)
        {
            if (hitCollider == null) return true;
            if (StormFriendly(hitCollider)) { foliage.Ignore(hitCollider); return true; }
            if (!returning && StormPenetrateTree(hitCollider, point, travelDirection)) { return true; }
            if (foliage.ShouldIgnore(hitCollider))
            {
                foliage.Ignore(hitCollider);
                return true;
            }
            // For the first 0.2 s of a throw ships are ignored, so a ship at the release point
            // cannot stop the throw at once.
            if (!returning && life < 0.2f &&
                hitCollider.GetComponentInParent<Ship>() != null)
            {
                return true;
            }

            Character targetCharacter =
                hitCollider.GetComponentInParent<Character>();
            if (targetCharacter != null)
            {
                if (targetCharacter == Owner) return true;
                int identity = targetCharacter.GetInstanceID();
                HashSet<int> damagedHere = returning
                    ? damagedOnReturn : damagedOutbound;
                // The ID is recorded even for characters that are not hostile, so each character
                // is judged only once per flight.
                if (damagedHere.Add(identity) && IsHostile(targetCharacter))
                {
                    DamageCharacter(targetCharacter, point, returning);
                    Notify(MjolnirActorEventType.TargetHit,
                        DistanceToOwner,
                        returning ? recallSequence : throwSequence);
                }
                // Inbound hammers fly through characters.
                if (returning) return true;

                // Outbound throws pass through light targets (mass under 120) at charge 0.6 or
                // more, and through any target at 0.99 or more. A guided throw may chain toward
                // another target; otherwise it keeps 90% of its speed at full charge or 68% below
                // that. Lower charges or heavier targets embed the hammer 0.12 m back along its
                // path.
                float targetMass = GetTargetMass(targetCharacter);
                if (throwProfile.NormalizedCharge >= 0.6f && targetMass < 120f ||
                    throwProfile.NormalizedCharge >= 0.99f)
                {
                    Vector3 guidedRedirect;
                    if (IsGuidedThrow &&
                        guidance.TryChain(
                            point, body.linearVelocity,
                            throwProfile.NormalizedCharge, out guidedRedirect))
                    {
                        body.linearVelocity = guidedRedirect;
                        return true;
                    }
                    body.linearVelocity *= throwProfile.NormalizedCharge >= 0.99f ? 0.9f : 0.68f;
                    return true;
                }
                Embed(point - travelDirection * 0.12f,
                    MjolnirImpactMaterial.Creature);
                return false;
            }

            MjolnirImpactSurface surface = MjolnirImpactResolver.Classify(
                hitCollider, point, config, true);
            point = AlignImpactWithVisualContact(point, normal);
            bool fullCharge = throwProfile.NormalizedCharge >= 0.99f;
            HashSet<int> damagedSurfaces = returning
                ? damagedOnReturn : damagedOutbound;
            // Uses the resolver's stable ID when it has one, so the several colliders of one
            // object count as one hit.
            int surfaceIdentity = surface.StableId != 0
                ? surface.StableId
                : hitCollider.GetInstanceID();
            bool surfaceFirstHit = damagedSurfaces.Add(surfaceIdentity);
            bool terrainCrater = false;
            // A crater needs terrain, a first hit and the crater setting. An inbound crater uses
            // the return speed. A full-charge throw uses 1.5 times the speed cap, so a cap of 175
            // gives 262.5. Any other throw uses the current body speed.
            if (surfaceFirstHit &&
                surface.Material == MjolnirImpactMaterial.Terrain &&
                config.ImpactCraters.Value)
            {
                terrainCrater = returning
                    ? CreateTerrainCrater(point, returnSpeed, true)
                    : CreateTerrainCrater(
                        point, fullCharge
                            ? Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value) *
                              GroundSettleWindowSeconds
                            : body.linearVelocity.magnitude);
            }
            bool skidCarved = false;
            // Skid furrows come only from outbound terrain hits.
            if (surfaceFirstHit && !returning &&
                surface.Material == MjolnirImpactMaterial.Terrain)
            {
                skidCarved = CarveGrindTrail(point, normal);
            }
            if (surfaceFirstHit && surface.CanDamage)
            {
                DamageStructure(surface, point, travelDirection, returning);
                Notify(MjolnirActorEventType.StructureHit,
                    DistanceToOwner,
                    returning ? recallSequence : throwSequence);
            }
            if (surfaceFirstHit)
            {
                MjolnirEffects.CreateMaterialImpact(
                    point, normal, surface.Material, config,
                    throwProfile.NormalizedCharge);
                if (MjolnirNetService.Current != null)
                {
                    MjolnirNetService.Current.AnnounceImpact(
                        Token, point, normal, surface.Material,
                        throwProfile.NormalizedCharge);
                }
            }

            // Inbound hammers pass through surfaces after damaging them. Under StopAtReinforced, a
            // reinforced surface blocks the return of a throw below full charge, unless the
            // steering fallback is active or the recall input is held.
            if (returning)
            {
                if (config.RecallCollisions.Value == RecallCollisionMode.StopAtReinforced &&
                    surface.Reinforced && !fullCharge)
                {
                    return recallSteering.IsFallbackActive || recallHoldTime > 0f;
                }
                return true;
            }

            // If a crater or furrow lowered the terrain, the resting point drops to the new ground
            // height so the hammer does not hang above the hole.
            Vector3 resting = point;
            if ((terrainCrater || skidCarved) &&
                ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(point, out float terrainHeight))
            {
                resting.y = terrainHeight;
            }
            EmbedOnSurface(resting, normal, surface.Material);
            return false;
        }

        /// <summary>
        /// Carves a skid furrow along the surface in the direction of travel. It uses the velocity
        /// from before the physics step, because by contact time the collision response has already
        /// changed the body's velocity. It returns true only if something was carved; exceptions
        /// are logged and count as no carve.
        /// </summary>
        private bool CarveGrindTrail(Vector3 point, Vector3 normal)
        {
            if (!config.ImpactCraters.Value || !config.GrindTrails.Value)
            {
                return false;
            }
            Vector3 velocity = outboundVelocityBeforePhysics.sqrMagnitude > 0.0001f
                ? outboundVelocityBeforePhysics : body.linearVelocity;
            float impactSpeed = velocity.magnitude;
            if (impactSpeed <= 0.0001f)
            {
                return false;
            }

            Vector3 travel = velocity / impactSpeed;
            Vector3 outwardNormal = normal.sqrMagnitude > 0.0001f
                ? normal.normalized : Vector3.up;
            // Incidence as a cosine: 1 for a head-on hit into the surface, 0 for a grazing hit or
            // a motion away from it.
            float directionDot = Mathf.Clamp01(
                Vector3.Dot(-travel, outwardNormal));
            GrindTrailPlan plan = GrindTrailPolicy.Build(
                impactSpeed,
                Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value),
                directionDot,
                config.GrindTrailRadius.Value,
                config.GrindTrailDepth.Value,
                config.GrindTrailLength.Value);
            if (!plan.ShouldCarve)
            {
                return false;
            }

            // A hit straight into the surface has no part along the surface, so it gives no furrow
            // direction.
            Vector3 tangent = Vector3.ProjectOnPlane(travel, outwardNormal);
            if (tangent.sqrMagnitude <= 0.0001f)
            {
                return false;
            }
            try
            {
                int carved = MjolnirTerrainCrater.TryCarveGrind(
                    point, tangent.normalized, plan);
                if (carved > 0 && config.VerboseLogging.Value)
                {
                    logger.LogInfo(
                        "Mjolnir skidded " + plan.Length.ToString("0.0") +
                        " m on landing; carved " + carved +
                        " scrape(s) at incidence " +
                        directionDot.ToString("0.00") + ".");
                }
                return carved > 0;
            }
            catch (Exception error)
            {
                logger.LogWarning(
                    "Mjolnir could not carve its skid furrow: " + error);
            }
            return false;
        }

        private bool CreateTerrainCrater(Vector3 point)
        {
            return CreateTerrainCrater(point, body.linearVelocity.magnitude, false);
        }

        /// <summary>
        /// Sizes and cuts a crater. Outbound travel is the longer of the path length and the
        /// straight-line distance from release. Inbound travel is how much closer to the owner the
        /// impact is than where the recall began: 300 m at the start and 100 m at impact give 200.
        /// Fall is the drop from peak altitude, zero on the return.
        /// </summary>
        private bool CreateTerrainCrater(Vector3 point, float impactSpeed, bool returning = false)
        {
            float travel = returning
                ? Mathf.Max(0f, recallStartDistance - Vector3.Distance(Owner.transform.position, point))
                : Mathf.Max(distanceTravelled,
                    Vector3.Distance(releasePosition, point));
            float fall = returning
                ? 0f
                : Mathf.Max(0f, peakAltitude - point.y);
            // Throws over 200 m with more than half charge grow with distance. 300 m gives a ×6
            // multiplier on impact speed, while the depth limit may grow at most ×3 and the radius
            // limit at most ×1.5.
            float longThrowMultiplier = 1f;
            if (travel > 200f && throwProfile.NormalizedCharge > 0.5f)
            {
                longThrowMultiplier = Mathf.Max(1f, travel / 50f);
            }
            impactSpeed *= longThrowMultiplier;
            float maximumDepth = config.CraterMaximumDepth.Value *
                Mathf.Clamp(longThrowMultiplier, 1f, 3f);
            float maximumRadius = config.CraterMaximumRadius.Value *
                Mathf.Clamp(longThrowMultiplier, 1f, GroundSettleWindowSeconds);
            CraterProfile profile = AbilityMath.ImpactCrater(
                impactSpeed,
                Mathf.Max(175f, config.ThrowMaximumImpactSpeed.Value),
                travel,
                config.CraterDistanceScale.Value,
                fall,
                config.CraterFallAltitudeScale.Value,
                throwProfile.NormalizedCharge,
                throwProfile.Overcharge,
                maximumRadius,
                maximumDepth);
            return MjolnirTerrainCrater.TryCreate(point, profile);
        }

        /// <summary>
        /// Moves the kinematic hammer toward the hand each tick. It predicts the hand, checks for
        /// arrival and timeout, and sets the speed. It switches to the catch blend when the hand is
        /// near in time and snaps in at catch distance. Otherwise it sweeps and moves, then handles
        /// stuck steering and rotation.
        /// </summary>
        private void TickReturn()
        {
            float dt = Time.fixedDeltaTime;
            returnLife += dt;
            Vector3 handPosition = animationDriver.HandPosition;
            Vector3 ownerVelocity = Owner.GetVelocity();
            float initialDistance = Vector3.Distance(transform.position, handPosition);
            // Leads the hand by the owner's velocity over the estimated flight time, at most 0.2
            // s: 5 m at a 100 m/s maximum gives 0.05 s of lead.
            handPosition += ownerVelocity *
                Mathf.Min(0.2f, initialDistance /
                    Mathf.Max(1f, config.RecallLongDistanceMaximumSpeed.Value));
            Vector3 distanceToHand = handPosition - transform.position;
            float remainingDistance = distanceToHand.magnitude;
            float holdMultiplier = GetHoldMultiplier();

            // The snap into the hand happened last tick, so the body is already there and the
            // catch completes now.
            if (catchPoseArrived)
            {
                Catch(false);
                return;
            }
            // A recall that runs past RecallTimeout is reported and ends as an emergency catch
            // wherever the hammer is.
            if (returnLife >= config.RecallTimeout.Value)
            {
                Notify(MjolnirActorEventType.EmergencyRecovered,
                    remainingDistance, recallSequence);
                Catch(true);
                return;
            }

            RecallProfile recallProfile = AbilityMath.AdaptiveRecall(
                remainingDistance,
                config.RecallBaseAcceleration.Value,
                config.RecallLongDistanceAcceleration.Value,
                config.RecallBaseMaximumSpeed.Value,
                config.RecallLongDistanceMaximumSpeed.Value,
                config.RecallLongDistanceThreshold.Value,
                config.RecallExtremeDistanceThreshold.Value);
            if (recallProfile.LongDistance && !longRecallAnnounced)
            {
                longRecallAnnounced = true;
                Notify(MjolnirActorEventType.LongDistanceRecall,
                    remainingDistance, recallSequence);
            }
            // The hold multiplier raises both the speed ceiling and the acceleration.
            // AbilityMath.CatchSpeedLimit then works out the ceiling from the remaining distance,
            // the catch deceleration distance and the fixed 10.
            float speedLimit = AbilityMath.CatchSpeedLimit(
                remainingDistance,
                config.RecallCatchDecelerationDistance.Value,
                10f,
                recallProfile.MaximumSpeed * holdMultiplier);
            returnSpeed = Mathf.MoveTowards(
                returnSpeed, speedLimit,
                recallProfile.Acceleration * holdMultiplier * dt);
            // Estimated seconds to the hand: 6 m at 30 m/s is 0.2 s. Once that falls within
            // RecallCatchBlendSeconds, the rotation blend toward the hand starts from the current
            // rotation.
            float catchTime = remainingDistance / Mathf.Max(0.01f, returnSpeed);
            if (state == MotionState.Returning &&
                catchTime <= config.RecallCatchBlendSeconds.Value)
            {
                state = MotionState.CatchBlend;
                catchBlendStartRotation = body.rotation;
                catchBlendWeight = 0f;
            }
            if (remainingDistance <= config.RecallCatchDecelerationDistance.Value &&
                !incomingAnnounced)
            {
                incomingAnnounced = true;
                Notify(MjolnirActorEventType.Incoming,
                    remainingDistance, recallSequence);
            }
            // Holding recall longer than 0.125 s (multiplier above 1.2) spawns charge arcs with a
            // per-tick chance of 0.15 × multiplier. At the maximum of 3 that is 0.45, with
            // intensity (3 − 1) / 2 = 1.
            if (holdMultiplier > 1.2f && UnityEngine.Random.value < 0.15f * holdMultiplier)
            {
                MjolnirEffects.CreateChargeArc(
                    transform, config,
                    Mathf.Clamp01((holdMultiplier - 1f) / 2f),
                    false);
            }

            Vector3 travelDirection = remainingDistance > 0.0001f
                ? distanceToHand / remainingDistance
                : Owner.transform.forward;

            Vector3 steeredDirection = recallSteering.CalculateDirection(
                transform.position, travelDirection, recallVelocity,
                remainingDistance, dt, recallHoldTime);
            recallVelocity = steeredDirection * returnSpeed;

            // Within catch distance during the blend: if the hand is not ready, the hammer waits
            // exactly at catch distance in the hand's rotation. If it is ready, the hammer snaps
            // into the hand and takes the owner's velocity, and the catch runs next tick.
            if (state == MotionState.CatchBlend &&
                remainingDistance <= config.RecallCatchDistance.Value)
            {
                if (!animationDriver.CatchReady)
                {
                    body.MovePosition(
                        handPosition - travelDirection * config.RecallCatchDistance.Value);
                    body.MoveRotation(animationDriver.HandRotation);
                    catchBlendWeight = 1f;
                    recallVelocity = Vector3.zero;
                    return;
                }
                Vector3 attachedHandPosition = handPosition;
                Quaternion attachedHandRotation = animationDriver.HandRotation;
                body.MovePosition(attachedHandPosition);
                body.MoveRotation(attachedHandRotation);
                catchBlendWeight = 1f;
                recallVelocity = ownerVelocity;
                catchPoseArrived = true;
                return;
            }

            // Never steps past the hand; a blocked sweep shortens the move to the hit.
            float movementDistance = Mathf.Min(remainingDistance, returnSpeed * dt);
            RecallSweepDecision decision = SweepReturn(
                steeredDirection, movementDistance);
            body.MovePosition(transform.position + steeredDirection * decision.TravelDistance);
            recallSteering.UpdateProgress(remainingDistance, dt);

            // When steering reports it cannot make progress, the configured fallback decides:
            // phase toward the player, halt this tick, or teleport into the hand with an emergency
            // catch. Without a fallback, a blocked sweep zeroes the speed, so the hammer speeds up
            // again from rest.
            if (recallSteering.ShouldUseFallback())
            {
                switch (config.RecallFallbackMode.Value)
                {
                    case RecallSteeringFallback.PhaseToPlayer:
                        recallSteering.EnterFallback();
                        break;
                    case RecallSteeringFallback.CancelRecall:
                        returnSpeed = 0f;
                        recallVelocity = Vector3.zero;
                        return;
                    case RecallSteeringFallback.TeleportToPlayer:
                        transform.SetPositionAndRotation(
                            handPosition, animationDriver.HandRotation);
                        Catch(true);
                        return;
                }
            }
            else if (decision.Blocked && !recallSteering.IsFallbackActive)
            {
                returnSpeed = 0f;
                recallVelocity = Vector3.zero;
                return;
            }

            // The blend weight only rises and is eased cubically: a weight of 0.5 gives 1 − 0.5³ =
            // 0.875 of the way to the hand rotation.
            if (state == MotionState.CatchBlend)
            {
                float handRemaining = 1f -
                    Mathf.Clamp01(catchTime / config.RecallCatchBlendSeconds.Value);
                catchBlendWeight = Mathf.Max(catchBlendWeight, handRemaining);
                float eased = 1f - Mathf.Pow(1f - catchBlendWeight, 3f);
                body.MoveRotation(Quaternion.Slerp(
                    catchBlendStartRotation,
                    animationDriver.HandRotation,
                    eased));
            }
            else
            {
                body.MoveRotation(flightOrientation.Steer(
                    body.rotation, recallVelocity, dt));
            }
        }

        /// <summary>
        /// Sweeps the move in returning mode in steps of at most 1.5 m (4 m gives 3 steps). It
        /// returns how far the hammer may go and whether it was blocked. PhaseOnly skips all
        /// collision on the return, and so all damage too.
        /// </summary>
        private RecallSweepDecision SweepReturn(
            Vector3 direction, float distance, bool ignoreCharacters = false)
        {
            if (config.RecallCollisions.Value == RecallCollisionMode.PhaseOnly)
            {
                return new RecallSweepDecision(false, distance);
            }
            int steps = Mathf.Clamp(
                Mathf.CeilToInt(distance / 1.5f), 1, 12);
            float stepDistance = distance / steps;
            Vector3 probe = transform.position;
            float travelled = 0f;
            for (int step = 0; step < steps; step++)
            {
                float traveled;
                if (!SweepSegment(
                    probe, direction, stepDistance, true, ignoreCharacters, out traveled))
                {
                    // Distance already cleared plus the part of the blocking segment that could
                    // still be covered.
                    return new RecallSweepDecision(true, travelled + traveled);
                }
                probe += direction * stepDistance;
                travelled += stepDistance;
            }
            return new RecallSweepDecision(false, distance);
        }

        /// <summary>
        /// Handles real physics contacts during outbound flight only. For pass-through colliders
        /// the velocity and spin from before the physics step are restored, undoing the bounce.
        /// Freely released hammers keep normal physics, a cancelled recall embeds at the first
        /// contact, and anything else goes through ResolveImpact.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (state != MotionState.Outbound || collision.collider == null)
            {
                return;
            }
            if (StormFriendly(collision.collider) ||
                StormPenetrateTree(
                    collision.collider, transform.position,
                    outboundVelocityBeforePhysics.normalized) ||
                foliage.ShouldIgnore(collision.collider))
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

            // Without contact data, or with a zero point or normal, the hammer's position and the
            // reverse of its travel are used.
            ContactPoint contact = collision.contactCount > 0
                ? collision.GetContact(0)
                : default(ContactPoint);
            Vector3 travelDirection = body.linearVelocity.sqrMagnitude > 0.01f
                ? body.linearVelocity.normalized
                : transform.forward;
            Vector3 contactPoint = contact.point == Vector3.zero
                ? transform.position
                : contact.point;
            Vector3 contactNormal = contact.normal == Vector3.zero
                ? -travelDirection
                : contact.normal;
            // The stopping contact after a cancelled recall does no damage; it gets only an
            // optional crater sized by cancellationImpactSpeed, then the embed.
            if (stopOnNextSurfaceImpact)
            {
                MjolnirImpactSurface cancelledSurface =
                    MjolnirImpactResolver.Classify(
                        collision.collider, contactPoint, config, true);
                contactPoint = AlignImpactWithVisualContact(
                    contactPoint, contactNormal);
                bool cancelledTerrainCrater = false;
                if (cancelledSurface.Material == MjolnirImpactMaterial.Terrain &&
                    config.ImpactCraters.Value)
                {
                    cancelledTerrainCrater = CreateTerrainCrater(
                        contactPoint, cancellationImpactSpeed);
                }
                Vector3 cancelledResting = contactPoint;
                if (cancelledTerrainCrater &&
                    ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(
                        contactPoint, out float terrainHeight))
                {
                    cancelledResting.y = terrainHeight;
                }
                EmbedOnSurface(
                    cancelledResting, contactNormal, cancelledSurface.Material);
                return;
            }
            ResolveImpact(
                collision.collider, contactPoint,
                contactNormal, travelDirection, false);
        }

        /// <summary>
        /// Builds and applies a ranged, blockable hit. Damage comes from token quality (1 without a
        /// token) and charge, with charge taken as 0 on the return; it is split 72% blunt and 28%
        /// lightning.
        /// </summary>
        private void DamageCharacter(Character target, Vector3 point, bool returning)
        {
            float mass = GetTargetMass(target);
            float stormDamage = StormDamage.ThrowDamage(
                Token == null ? 1 : Token.m_quality,
                returning ? 0f : throwProfile.NormalizedCharge);
            Vector3 impactDirection =
                (target.GetCenterPoint() - transform.position).normalized;
            // Knockback falls with target mass: 60 gives 90/60 = 1.5, so 95 × 1.5 = 142.5 times
            // the profile multiplier. 300 gives 0.3 (28.5). Anything at 60 or below hits the 1.5
            // ceiling, and bosses are capped at 35.
            float knockback = 95f *
                throwProfile.KnockbackMultiplier *
                Mathf.Clamp(90f / Mathf.Max(30f, mass), 0.2f, 1.5f);
            if (IsBoss(target)) knockback = Mathf.Min(knockback, 35f);
            // A full-charge outbound hit keeps only 30% of its push force.
            HitData hit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = stormDamage * 0.72f,
                    m_lightning = stormDamage * 0.28f
                },
                m_point = point,
                m_dir = impactDirection,
                m_pushForce = knockback * StormSpecialFeedback.Knockback(Token) *
                    (!returning && throwProfile.NormalizedCharge >= 1f ? 0.3f : 1f),
                m_dodgeable = true,
                m_blockable = true,
                m_ranged = true,
                m_skill = Skills.SkillType.Clubs
            };
            MjolnirDamageScaling.ApplyBaseScale(hit, config);
            hit.SetAttacker(Owner);
            Worthiness.MjolnirWorthinessService.Current?.ApplyDamageBonus(
                Owner, hit, true);
            target.Damage(hit);
            // Hits made under crosshair or hover control wear the token by one durability point,
            // floored at 0; TickCrosshairControl recalls once it reaches 0.
            if (IsCrosshairControlled && Token != null)
            {
                Token.m_durability = Mathf.Max(0f, Token.m_durability - 1f);
            }

            Token.m_shared.m_hitEffect.Create(point, Quaternion.LookRotation(impactDirection));
            MjolnirEffects.CreateLightningBolt(
                transform.position, point, config,
                0.35f + throwProfile.NormalizedCharge * 0.45f);
            MjolnirEffects.PlayVanillaSound("sfx_eikthyr_attack", point);
            MjolnirEffects.Shake(
                point, 18f,
                0.25f + throwProfile.NormalizedCharge * 0.25f,
                config);
        }

        /// <summary>
        /// Full-charge outbound hits leave trees to StormPenetrateTree, and nearly uncharged throws
        /// (0.025 or less) leave building pieces alone. Protected spots and surfaces with no
        /// destructible are skipped. Damage is 88% blunt and 12% lightning at tool tier 4, lowered
        /// to 2 for trees on an outbound throw.
        /// </summary>
        private void DamageStructure(MjolnirImpactSurface surface, Vector3 point, Vector3 direction, bool returning)
        {
            if (!returning && throwProfile.NormalizedCharge >= 1f &&
                surface.Component != null &&
                surface.Component.GetComponentInParent<TreeBase>() != null)
            {
                return;
            }
            if (!returning && throwProfile.NormalizedCharge <= 0.025f &&
                (surface.Destructible is WearNTear ||
                (surface.Component != null &&
                (surface.Component.GetComponentInParent<WearNTear>() != null ||
                surface.Component.GetComponentInParent<Piece>() != null))))
            {
                return;
            }
            if (surface.Destructible == null || !MjolnirProtectionApi.Allows(
                Owner, surface.Component, point)) return;
            float stormDamage = StormDamage.ThrowDamage(
                Token == null ? 1 : Token.m_quality,
                returning ? 0f : throwProfile.NormalizedCharge);
            HitData hit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = stormDamage * 0.88f,
                    m_lightning = stormDamage * 0.12f
                },
                m_point = point,
                m_dir = direction.normalized,
                m_pushForce = 80f * throwProfile.KnockbackMultiplier,
                m_toolTier = 4,
                m_dodgeable = false,
                m_blockable = false,
                m_ranged = true,
                m_skill = Skills.SkillType.Clubs
            };
            MjolnirDamageScaling.ApplyBaseScale(hit, config);
            hit.SetAttacker(Owner);
            Worthiness.MjolnirWorthinessService.Current?.ApplyMjolnirStructureDamageBonus(
                Owner, hit);
            if (!returning && surface.Component != null &&
                surface.Component.GetComponentInParent<TreeBase>() != null)
            {
                hit.m_toolTier = 2;
            }
            surface.Destructible.Damage(hit);
            if (IsCrosshairControlled && Token != null)
            {
                Token.m_durability = Mathf.Max(0f, Token.m_durability - 1f);
            }
        }

        /// <summary>
        /// Lifts the embed point by the placement offset so the visible model rests on the surface,
        /// while effects use the original contact point.
        /// </summary>
        private void EmbedOnSurface(Vector3 point, Vector3 normal, MjolnirImpactMaterial material)
        {
            logger.LogInfo("Stormcaller surface stop: material=" + material +
                ", trees=" + stormTrees.Count);
            Vector3 outwardNormal = normal.sqrMagnitude > 0.0001f
                ? normal.normalized
                : Vector3.up;
            Embed(point + SurfacePlacementOffset(outwardNormal), material, point);
        }

        /// <summary>
        /// Shifts the impact point within the surface plane by the offset from the pivot to the
        /// visible contact, so craters and effects land under the part that touches. The part along
        /// the normal is dropped, so the point stays on the surface.
        /// </summary>
        private Vector3 AlignImpactWithVisualContact(Vector3 point, Vector3 normal)
        {
            Vector3 outwardNormal = normal.sqrMagnitude > 0.0001f
                ? normal.normalized
                : Vector3.up;
            if (!TryVisualSurfaceContact(outwardNormal, out Vector3 visualContact))
            {
                return point;
            }

            Vector3 offset = visualContact - transform.position;
            Vector3 alignedPoint = point +
                Vector3.ProjectOnPlane(offset, outwardNormal);
            float correction = Vector3.ProjectOnPlane(
                alignedPoint - point, outwardNormal).magnitude;
            if (correction > 0.01f)
            {
                logger.LogDebug("Aligned Mjolnir surface impact by " +
                    correction.ToString("0.000") +
                    " m to its visible contact.");
            }
            return alignedPoint;
        }

        /// <summary>
        /// Only terrain embeds arm the 1.5 s settle, recording how far the visible base sits below
        /// the pivot along world up.
        /// </summary>
        private void ArmGroundSettle(MjolnirImpactMaterial material)
        {
            groundSettleRemaining = 0f;
            if (material == MjolnirImpactMaterial.Terrain &&
                TryVisualSurfaceContact(Vector3.up, out Vector3 visualBase))
            {
                groundSettleContactOffsetY = visualBase.y - transform.position.y;
                groundSettleRemaining = GroundSettleWindowSeconds;
            }
        }

        /// <summary>
        /// During the settle window, lowers the hammer whenever its visible base is more than 5 mm
        /// above the current terrain height, for example after the ground under it was lowered. It
        /// never moves the hammer up.
        /// </summary>
        private void TickGroundSettle()
        {
            if (groundSettleRemaining <= 0f)
            {
                return;
            }
            groundSettleRemaining -= Time.fixedDeltaTime;
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetGroundHeight(
                    transform.position, out float terrainHeight))
            {
                return;
            }
            float gap = transform.position.y + groundSettleContactOffsetY - terrainHeight;
            if (gap > GroundSettleSkin)
            {
                Vector3 settled = transform.position;
                settled.y -= gap - GroundSettleSkin;
                transform.position = settled;
            }
        }

        /// <summary>
        /// Returns the shift that puts the visible contact 5 mm outside the surface. Without usable
        /// renderers, it estimates how far each collider reaches along the normal. For the capsule
        /// at scale 1 with its axis along the normal, the straight part is 0.34 − 0.1 = 0.24 and
        /// the reach 0.34. With the centre 0.14 behind the pivot the depth is 0.48, giving an
        /// offset of 0.50.
        /// </summary>
        private Vector3 SurfacePlacementOffset(Vector3 outwardNormal)
        {
            if (TryVisualSurfaceContact(outwardNormal, out Vector3 visualContact))
            {
                return transform.position - visualContact +
                    outwardNormal * 0.005f;
            }

            float deepest = 0f;
            Vector3 lossyScale = transform.lossyScale;
            Vector3 absoluteScale = new Vector3(
                Mathf.Abs(lossyScale.x),
                Mathf.Abs(lossyScale.y),
                Mathf.Abs(lossyScale.z));
            foreach (Collider hammerCollider in actorColliders)
            {
                Vector3 center;
                float protrusion;
                if (hammerCollider is BoxCollider box)
                {
                    center = transform.TransformPoint(box.center);
                    Vector3 size = Vector3.Scale(box.size * 0.5f, absoluteScale);
                    protrusion =
                        Mathf.Abs(Vector3.Dot(transform.right, outwardNormal)) * size.x +
                        Mathf.Abs(Vector3.Dot(transform.up, outwardNormal)) * size.y +
                        Mathf.Abs(Vector3.Dot(transform.forward, outwardNormal)) * size.z;
                }
                else if (hammerCollider is CapsuleCollider capsule)
                {
                    center = transform.TransformPoint(capsule.center);
                    Vector3 axis = capsule.direction == 0
                        ? transform.right : capsule.direction == 1
                        ? transform.up : transform.forward;
                    float length = capsule.direction == 0
                        ? absoluteScale.x : capsule.direction == 1
                        ? absoluteScale.y : absoluteScale.z;
                    float crossMaximum = capsule.direction == 0
                        ? Mathf.Max(absoluteScale.y, absoluteScale.z)
                        : capsule.direction == 1
                        ? Mathf.Max(absoluteScale.x, absoluteScale.z)
                        : Mathf.Max(absoluteScale.x, absoluteScale.y);
                    float radius = capsule.radius * crossMaximum;
                    float cylinder = Mathf.Max(0f, capsule.height * length * 0.5f - radius);
                    protrusion = Mathf.Abs(Vector3.Dot(axis, outwardNormal)) * cylinder + radius;
                }
                else
                {
                    Bounds bounds = hammerCollider.bounds;
                    center = bounds.center;
                    protrusion =
                        Mathf.Abs(outwardNormal.x) * bounds.extents.x +
                        Mathf.Abs(outwardNormal.y) * bounds.extents.y +
                        Mathf.Abs(outwardNormal.z) * bounds.extents.z;
                }

                float signedDepth = Vector3.Dot(
                    center - transform.position, outwardNormal) - protrusion;
                deepest = Mathf.Max(deepest, -signedDepth);
            }
            return outwardNormal * (deepest + 0.02f);
        }

        /// <summary>
        /// Collects every world-space vertex of the visible meshes, or one corner of the renderer
        /// bounds when no vertices can be read. It finds the lowest projection onto the normal and
        /// averages all points within 15 mm of it. It returns false only when there are no points
        /// at all.
        /// </summary>
        private bool TryVisualSurfaceContact(
            Vector3 outwardNormal, out Vector3 contact)
        {
            List<Vector3> worldPoints = new List<Vector3>(2048);
            foreach (Renderer renderer in actorRenderers)
            {
                if (renderer == null || !renderer) continue;
                if (renderer is MeshRenderer)
                {
                    MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                    if (mesh != null)
                    {
                        try
                        {
                            Vector3[] vertices = mesh.vertices;
                            for (int i = 0; i < vertices.Length; i++)
                            {
                                worldPoints.Add(meshFilter.transform.TransformPoint(vertices[i]));
                            }
                            // A renderer whose mesh yields vertices skips the bounds fallback; a
                            // failed read or an empty mesh falls through to it.
                            if (vertices.Length > 0) continue;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Use each visible bounds face rather than its complete centre.
                // A scaled/world-transformed asymmetric model can place the
                // centre above the material it actually rests on.
                Bounds bounds = renderer.bounds;
                Vector3 extents = bounds.extents;
                Vector3 boundsFace = bounds.center;
                // Mathf.Sign returns 1 for zero, so for a normal along one axis the other two axes
                // also take their negative face, which picks a single corner.
                boundsFace.x -= Mathf.Sign(outwardNormal.x) * extents.x;
                boundsFace.y -= Mathf.Sign(outwardNormal.y) * extents.y;
                boundsFace.z -= Mathf.Sign(outwardNormal.z) * extents.z;
                worldPoints.Add(boundsFace);
            }
            if (worldPoints.Count == 0)
            {
                contact = Vector3.zero;
                return false;
            }

            float deepestProjection = float.PositiveInfinity;
            foreach (Vector3 point in worldPoints)
            {
                deepestProjection = Mathf.Min(deepestProjection,
                    Vector3.Dot(point, outwardNormal));
            }
            Vector3 sum = Vector3.zero;
            int contactCount = 0;
            foreach (Vector3 point in worldPoints)
            {
                if (Vector3.Dot(point, outwardNormal) <=
                    deepestProjection + 0.015f)
                {
                    sum += point;
                    contactCount++;
                }
            }
            contact = contactCount > 0
                ? sum / contactCount : worldPoints[0];
            return true;
        }

        /// <summary>
        /// Stops the hammer at point, and only from outbound flight; every other state ignores the
        /// call. The state change is committed first. Then the settle is armed, and the effects,
        /// network impact, automatic lightning at charge 0.35 or more, camera shake and Embedded
        /// event follow at impactPoint, or at point when none is given.
        /// </summary>
        private void Embed(Vector3 point, MjolnirImpactMaterial material,
            Vector3? impactPoint = null)
        {
            if (state == MotionState.Outbound)
            {
                MjolnirAuthorityPreview preview = authority.Preview(
                    Token, MjolnirCommand.Embed, "Embed");
                try
                {
                    state = MotionState.Embedded;
                    guidance.Reset();
                    stopOnNextSurfaceImpact = false;
                    cancellationImpactSpeed = 0f;
                    MjolnirActiveRegistry.Current?.SetState(
                        Token, MjolnirState.Embedded);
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
                ArmGroundSettle(material);
                Vector3 displayedImpactPoint = impactPoint.GetValueOrDefault(point);
                MjolnirEffects.BeginHammerLightningLandingFade(gameObject);
                MjolnirEffects.CreateMaterialImpact(displayedImpactPoint, -transform.forward, material, config, throwProfile.NormalizedCharge);
                if (MjolnirNetService.Current != null)
                {
                    MjolnirNetService.Current.AnnounceImpact(
                        Token, displayedImpactPoint, -transform.forward,
                        material, throwProfile.NormalizedCharge);
                }
                if (throwProfile.NormalizedCharge >= 0.35f)
                {
                    MjolnirAbilityController.Current?.TriggerAutomaticLightning(
                        Owner, Token, throwProfile.NormalizedCharge, displayedImpactPoint);
                }
                MjolnirEffects.Shake(
                    displayedImpactPoint, 20f,
                    0.35f + throwProfile.NormalizedCharge * 0.25f,
                    config);
                Notify(MjolnirActorEventType.Embedded, DistanceToOwner, throwSequence);
            }
        }

        /// <summary>
        /// Guidance chases only hostile characters that this throw has not hit yet.
        /// </summary>
        private bool IsGuidanceTarget(Character candidate)
        {
            return IsHostile(candidate) &&
                !damagedOutbound.Contains(candidate.GetInstanceID());
        }

        /// <summary>
        /// Players who are not hostile, because either side has PvP off, are passed through without
        /// a hit.
        /// </summary>
        private bool StormFriendly(Collider c)
        {
            if (c == null) return false;
            Character c0 = c.GetComponentInParent<Character>();
            return c0 != null && c0.IsPlayer() && !IsHostile(c0);
        }

        /// <summary>
        /// Tree debris is a TreeLog, or a Destructible outside any building piece whose name
        /// contains stub or stump, compared without regard to case.
        /// </summary>
        private Component StormDebris(Collider c)
        {
            if (c == null) return null;
            TreeLog log = c.GetComponentInParent<TreeLog>();
            if (log != null) return log;
            Destructible stump = c.GetComponentInParent<Destructible>();
            if (stump != null && stump.GetComponentInParent<Piece>() == null &&
                (stump.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 stump.name.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return stump;
            }
            return null;
        }

        private void StormIgnoreTreeCollider(Collider c)
        {
            if (c == null) return;
            stormTreeColliders.Add(c);
            foliage.Ignore(c);
        }

        /// <summary>
        /// Trees one actor may fell: quality minus 2, from 0 to 5. Quality 4 gives 2, and quality 7
        /// or more gives 5.
        /// </summary>
        private int StormTreeLimit
        {
            get { return Token == null ? 0 : Mathf.Clamp(Token.m_quality - 2, 0, 5); }
        }

        /// <summary>
        /// Only an uncancelled full-charge outbound throw fells trees and passes through debris.
        /// </summary>
        private bool StormFullTreeFlight()
        {
            return state == MotionState.Outbound &&
                throwProfile.NormalizedCharge >= 1f &&
                !stopOnNextSurfaceImpact && !physicsReleasedAfterRecall;
        }

        /// <summary>
        /// Returns true when the hammer should pass through c, and known tree colliders pass at
        /// once. Debris passes if it lies within 10 m of a tree felled in the last 5 s and was not
        /// there before. A new tree is felled only within the limit, with structure damage on,
        /// protection allowing it and tool tier 2 or lower. Existing debris is snapshotted, the
        /// tree's colliders ignored, a huge chop applied and new debris ignored.
        /// </summary>
        private bool StormPenetrateTree(Collider c, Vector3 point, Vector3 direction)
        {
            if (!StormFullTreeFlight() || c == null) return false;
            if (stormTreeColliders.Contains(c)) return true;

            TreeBase tree = c.GetComponentInParent<TreeBase>();
            if (tree == null)
            {
                Component debris = StormDebris(c);
                if (debris == null) return false;
                foreach (StormFelledTree feller in stormFelled)
                {
                    if (Time.time - feller.At > 5f ||
                        feller.ExistingDebris.Contains(debris.GetInstanceID()) ||
                        Vector3.Distance(debris.transform.position, feller.Root) > 10f) continue;
                    foreach (Collider dc in debris.GetComponentsInChildren<Collider>())
                        StormIgnoreTreeCollider(dc);
                    StormIgnoreTreeCollider(c);
                    return true;
                }
                return false;
            }
            if (tree.m_minToolTier > 2) return false;
            int id = tree.GetInstanceID();
            if (stormTrees.Contains(id))
            {
                StormIgnoreTreeCollider(c);
                return true;
            }
            if (stormTrees.Count >= StormTreeLimit ||
                !config.DamageStructures.Value ||
                !MjolnirProtectionApi.Allows(Owner, tree, point)) return false;

            StormFelledTree felled = new StormFelledTree
            {
                Root = tree.transform.position,
                At = Time.time
            };
            foreach (Collider nc in Physics.OverlapSphere(
                felled.Root, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Component pre = StormDebris(nc);
                if (pre != null) felled.ExistingDebris.Add(pre.GetInstanceID());
            }
            stormFelled.Add(felled);
            stormTrees.Add(id);
            foreach (Collider tc in tree.GetComponentsInChildren<Collider>())
                StormIgnoreTreeCollider(tc);
            StormIgnoreTreeCollider(c);
            // A chop of 99999 scaled by the quality damage factor, at tool tier 2, which the
            // tree's tier check above already allows.
            HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_chop = 99999f * StormDamage.DamageFactor(Token == null ? 1 : Token.m_quality) }, m_toolTier = 2, m_point = point, m_dir = direction.normalized };
            hit.SetAttacker(Owner);
            tree.Damage(hit);
            foreach (Collider nc in Physics.OverlapSphere(
                felled.Root, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Component d = StormDebris(nc);
                if (d == null || felled.ExistingDebris.Contains(d.GetInstanceID())) continue;
                foreach (Collider dc in d.GetComponentsInChildren<Collider>())
                    StormIgnoreTreeCollider(dc);
            }
            logger.LogInfo("Stormcaller tree penetration " + stormTrees.Count +
                "/" + StormTreeLimit + "; speed=" +
                body.linearVelocity.magnitude.ToString("F1"));
            return true;
        }

        /// <summary>
        /// Looks ahead before the physics step so trees, debris, friendly players and foliage in
        /// the path are already passed or ignored when the body reaches them. It checks debris in a
        /// 0.8 m sphere, then sphere-casts 0.35 m over one tick's travel plus 0.8 m, nearest first.
        /// It stops at the first collider that does not pass, so nothing behind a solid obstacle is
        /// ignored early.
        /// </summary>
        private void StormPrepareOutboundPassThrough()
        {
            Vector3 velocity = body.linearVelocity;
            if (velocity.sqrMagnitude < 0.0001f || physicsReleasedAfterRecall ||
                stopOnNextSurfaceImpact) return;
            Vector3 direction = velocity.normalized;
            float distance = velocity.magnitude * Time.fixedDeltaTime + 0.8f;
            foreach (Collider c in Physics.OverlapSphere(
                body.position, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (c != null && !IsActorCollider(c) && StormDebris(c) != null)
                    StormPenetrateTree(c, body.position, direction);
            }
            RaycastHit[] hits = Physics.SphereCastAll(
                body.position, 0.35f, direction, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            Array.Sort(hits, CompareHitDistance);
            foreach (RaycastHit h in hits)
            {
                Collider c = h.collider;
                if (c == null || IsActorCollider(c) || c.transform.IsChildOf(transform))
                    continue;
                if (StormFriendly(c)) { foliage.Ignore(c); continue; }
                if (StormPenetrateTree(c, h.point, direction)) continue;
                if (!foliage.ShouldIgnore(c)) break;
                foliage.Ignore(c);
            }
        }

        /// <summary>
        /// Dead characters and the owner are never hostile. Players are hostile only when both have
        /// PvP on; other characters follow BaseAI.IsEnemy.
        /// </summary>
        private bool IsHostile(Character target)
        {
            if (target == null || target == Owner || target.IsDead()) return false;
            return target.IsPlayer()
                ? Owner.IsPVPEnabled() && target.IsPVPEnabled()
                : BaseAI.IsEnemy(Owner, target);
        }

        /// <summary>
        /// Characters without a rigidbody count as 80; real masses are floored at 1.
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
        /// Beyond the hard limit the hammer is completed as caught, straight into the owner's
        /// inventory through the registry and the caught callback, with no flight back, and then
        /// destroyed.
        /// </summary>
        private void DespawnAtDistanceLimit()
        {
            if (state != MotionState.Recovered)
            {
                state = MotionState.Recovered;
                WasDistanceLimitDespawn = true;
                teardownComplete = true;
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                MjolnirActiveRegistry.Current?.CompleteCatch(
                    Token, Owner.GetInventory(), Owner);
                animationDriver.CancelPose();
                caught(this);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Finishes a recall into the hand in two authority steps: BeginCatch is committed before
        /// the caught callback, and CompleteCatch only after the callback returns. The object is
        /// destroyed in every case, and any preview left uncommitted is abandoned. Steering is
        /// reset and the return camera hidden even when the actor is already recovered.
        /// </summary>
        private void Catch(bool emergency)
        {
            StormReturnCamera.Hide(gameObject);
            recallSteering.Reset();
            if (state == MotionState.Recovered)
            {
                return;
            }

            MjolnirAuthorityPreview restoreAuthority = authority.Preview(
                Token, MjolnirCommand.BeginCatch, "Catch");
            bool restoreCommitted = false;
            MjolnirAuthorityPreview transferAuthority = null;
            bool transferCommitted = false;
            try
            {
                state = MotionState.Recovered;
                WasEmergencyCatch = emergency;
                teardownComplete = true;
                authority.Commit(restoreAuthority);
                restoreCommitted = true;
                transferAuthority = authority.Preview(
                    Token, MjolnirCommand.CompleteCatch, "Catch");
                caught(this);
                authority.Commit(transferAuthority);
                transferCommitted = true;
                MjolnirEffects.RemoveHammerTrail(gameObject);
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
                animationDriver.BeginCatch();
                Token.m_shared.m_equipEffect.Create(
                    animationDriver.HandPosition, animationDriver.HandRotation,
                    animationDriver.transform, 1f);
                if (Owner != null && Owner)
                {
                    MjolnirEffects.Shake(
                        Owner.GetCenterPoint(), 9f,
                        emergency ? 0.10f : 0.22f, config);
                }
                if (MjolnirNetService.Current != null)
                {
                    MjolnirNetService.Current.AnnounceReleased(
                        Token, transform.position, true);
                }
            }
            finally
            {
                if (!restoreCommitted)
                {
                    authority.Abandon(restoreAuthority, "exception");
                }
                if (transferAuthority != null && !transferCommitted)
                {
                    authority.Abandon(transferAuthority, "exception");
                }
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Each event carries the current position, a distance and the throw or recall sequence it
        /// belongs to.
        /// </summary>
        private void Notify(MjolnirActorEventType type, float distance, long sequence)
        {
            if (eventSink != null)
            {
                eventSink(new MjolnirActorEvent(type, transform.position, distance, sequence));
            }
        }

        /// <summary>
        /// An actor destroyed without a teardown path is treated as lost: its pose is cancelled,
        /// the token is marked quarantined, the quarantine is reported to the authority, the lost
        /// callback runs and the release is announced. Registry removal, trail removal and material
        /// destruction happen in every case.
        /// </summary>
        private void OnDestroy()
        {
            if (!teardownComplete && Token != null && Token.m_customData != null)
            {
                teardownComplete = true;
                TryCleanup(() => { if (animationDriver != null) animationDriver.CancelPose(); });
                TryCleanup(() => { Token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Unavailable.ToString(); });
                MjolnirAuthorityPreview preview = null;
                try
                {
                    preview = authority.Preview(Token, MjolnirCommand.MarkUnavailable,
                        "OnDestroy");
                    authority.Commit(preview);
                }
                catch
                {
                    if (preview != null)
                    {
                        TryCleanup(() => authority.Abandon(preview, "unexpected-actor-destroy"));
                    }
                }
                TryCleanup(() => { if (lost != null) lost(this); });
                TryCleanup(() => { if (MjolnirNetService.Current != null) MjolnirNetService.Current.AnnounceReleased(Token, transform.position, false); });
            }
            TryCleanup(() => { if (MjolnirActiveRegistry.Current != null) MjolnirActiveRegistry.Current.UnregisterActor(this); });
            TryCleanup(() => MjolnirEffects.RemoveHammerTrail(gameObject));
            TryCleanup(() => MjolnirEffects.RemoveSummonLightningTrail(gameObject));
            if (contactMaterial != null)
            {
                Destroy(contactMaterial);
            }
        }

        /// <summary>
        /// Swallows each failure so that one broken cleanup step cannot skip the steps after it
        /// during destruction.
        /// </summary>
        private static void TryCleanup(Action cleanup)
        {
            try { cleanup(); }
            catch { }
        }
    }
}
