/*
 * Runs a player's hammer-powered flight by wrapping a pure flight simulation in a Unity component.
 * Each physics step, Simulate gathers ground, headroom and forward-collision probes into a
 * FlightEnvironment and passes it to FlightSim.Step with the latest inputs and tuning. It then
 * writes the resulting velocity onto the player's Rigidbody and turns the body toward the
 * simulated heading. UpdateVisuals reads the same state to drive hum, wind, lightning, trail,
 * camera and pose. GetOrCreate must inject config, logger and animation driver before Begin; Begin
 * resets every per-flight flag, and StopImmediately (also run on disable and destroy) tears the
 * effects down, restores the camera and returns the phase to None. A static field tracks the
 * controller in flight, and a per-phase profile table decides stamina cost, effect intensity,
 * collision probing and motion ownership.
 */
using BepInEx.Logging;
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Focused adapter around one exact cardinal flight intent.
    /// The pure simulation owns state and force math; Unity code only gathers
    /// inputs, moves the player, probes collision, and presents the result.
    /// </summary>
    internal sealed class MjolnirFlightController : MonoBehaviour
    {
        /// <summary>
        /// Probe reports PoseReady once the animation driver's flight pose weight reaches this
        /// value, and UpdatePose feeds the same value as the entry weight while braking.
        /// </summary>
        private const float EntryPoseThreshold = 0.55f;
        /// <summary>
        /// After this many seconds in the Cancelled phase, HandleCancelled hands motion back even
        /// if the simulation has not yet detected a landing.
        /// </summary>
        private const float CancelledHandoffSeconds = 12f;
        /// <summary>
        /// The controller most recently started by Begin. StopImmediately clears it only while it
        /// still points at that instance, so stopping an older controller cannot unregister a newer
        /// one.
        /// </summary>
        private static MjolnirFlightController active;

        /// <summary>
        /// Immutable per-phase settings. Stamina multiplier and camera effect scale costs and
        /// visuals, while the three flags gate stamina use, forward collision probing and motion
        /// ownership.
        /// </summary>
        private readonly struct StateProfile
        {
            internal StateProfile(
                float staminaMultiplier, float cameraEffect,
                bool consumesStamina, bool probesCollision, bool ownsMotion)
            {
                StaminaMultiplier = staminaMultiplier;
                CameraEffect = cameraEffect;
                ConsumesStamina = consumesStamina;
                ProbesCollision = probesCollision;
                OwnsMotion = ownsMotion;
            }

            internal float StaminaMultiplier { get; }
            internal float CameraEffect { get; }
            internal bool ConsumesStamina { get; }
            internal bool ProbesCollision { get; }
            internal bool OwnsMotion { get; }
        }

        /// <summary>
        /// Rows are read by casting the phase to int, so row i applies to the phase whose numeric
        /// value is i, as the trailing names show. A phase with no row here would make every lookup
        /// throw IndexOutOfRangeException. Landed and Slam skip collision probing, and None is the
        /// only row that does not own motion.
        /// </summary>
        private static readonly StateProfile[] Profiles =
        {
            new StateProfile(0.00f, 0.00f, false, false, false), // None
            new StateProfile(1.15f, 0.20f, true, true, true),    // Entering
            new StateProfile(0.75f, 0.10f, true, true, true),    // Ready
            new StateProfile(1.00f, 0.70f, true, true, true),    // Pull
            new StateProfile(1.60f, 1.00f, true, true, true),    // Charge
            new StateProfile(1.35f, 1.00f, true, true, true),    // AimedCharge
            new StateProfile(0.55f, 0.35f, true, true, true),    // Cruise
            new StateProfile(0.00f, 0.50f, false, true, true),   // Descent
            new StateProfile(0.00f, 0.30f, false, true, true),   // Braking
            new StateProfile(0.00f, 0.15f, false, true, true),   // Landing
            new StateProfile(0.00f, 0.00f, false, false, true),  // Landed
            new StateProfile(0.90f, 0.40f, false, false, true),  // Slam
            new StateProfile(0.00f, 0.20f, false, true, true)    // Cancelled
        };

        /// <summary>
        /// One shared hit buffer for every non-allocating cast. Each cast overwrites it, so
        /// TrySelectNearest must read the results before the next cast runs, and hits past 24 are
        /// dropped.
        /// </summary>
        private readonly RaycastHit[] probeHits = new RaycastHit[24];
        private MjolnirConfig config;
        private ManualLogSource logger;
        private Player player;
        private MjolnirAnimationDriver animation;
        private Rigidbody body;

        private AudioSource hum;
        private AudioSource wind;
        private MjolnirFlightLightningAura flightLightning;
        private MjolnirLightningTrailEmitter trail;
        private Transform hammerAnchor;

        private GameCamera gameCamera;

        private FlightTuning tuning;
        private FlightState state;
        private FlightInputs inputs;
        private FlightEnvironment environment;

        private float cameraBaseFov;
        private float cameraBaseSmoothness;
        private bool cameraCaptured;

        /// <summary>
        /// Set once the controller gives motion back to the game. It makes OwnsMotion false
        /// whatever the phase profile says, and only Begin clears it.
        /// </summary>
        private bool motionReleased;

        // True once the pull was cut mid-flight and the controller is gliding
        // the player down instead of pushing forward.
        private bool powerCut;
        /// <summary>
        /// Set only by ReleaseMotion(true) and exposed as IsFinished. StopImmediately clears it
        /// again along with the other per-flight flags.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Makes the unavailable-body warning and release happen once per flight, not on every
        /// physics step.
        /// </summary>
        private bool bodyFailureHandled;
        private bool heavyLanding;
        /// <summary>
        /// Guards ResolveLanding so the heavy-landing check, landing point and impact effect run at
        /// most once per flight.
        /// </summary>
        private bool landingResolved;
        /// <summary>
        /// Velocity from the last step on which the player was not grounded. Begin seeds it with
        /// the entry velocity, and an external driver keeps it current.
        /// </summary>
        private Vector3 lastAirborneVelocity;
        private Vector3 landingPoint;
        private bool hasLandingPoint;
        /// <summary>
        /// Time.time before which HandleCancelled will not spawn another wall impact effect.
        /// </summary>
        private float impactCooldownUntil;

        /// <summary>
        /// Returns the flying controller for this player, or null if none exists, it belongs to
        /// another player, or the phase is None. The extra !value test uses Unity's overloaded
        /// bool, so a destroyed component whose C# reference survives counts as absent.
        /// </summary>
        internal static MjolnirFlightController For(Player candidate)
        {
            MjolnirFlightController value = active;
            if (value == null || !value || candidate == null || value.player != candidate)
                return null;
            return value.state.Phase == FlightPhase.None ? null : value;
        }

        internal FlightPhase State { get { return state.Phase; } }
        /// <summary>
        /// True only while motion has not been released, the phase profile claims motion, and a
        /// non-kinematic body exists. For example, Landed claims motion until ReleaseMotion runs
        /// after the landing settles, and then this turns false.
        /// </summary>
        internal bool OwnsMotion
        {
            get
            {
                return !motionReleased && Profiles[(int)state.Phase].OwnsMotion &&
                    body != null && !body.isKinematic;
            }
        }
        internal bool MotionBodyUnavailable { get { return body == null || body.isKinematic; } }
        internal Action<float> ExternalDriver { get; set; }
        internal bool IsFinished { get { return finished; } }
        internal bool ConsumesStamina { get { return Profiles[(int)state.Phase].ConsumesStamina; } }
        internal float StaminaMultiplier { get { return Profiles[(int)state.Phase].StaminaMultiplier; } }
        /// <summary>
        /// Prefers the live Rigidbody velocity and falls back to the simulated velocity when there
        /// is no body.
        /// </summary>
        internal Vector3 LastVelocity { get { return body != null ? body.linearVelocity : ToUnity(state.Velocity); } }
        internal Vector3 LastAirborneVelocity { get { return lastAirborneVelocity; } }
        internal float CurrentSpeed { get { return state.Velocity.Magnitude; } }
        internal float Acceleration01 { get { return state.Accel01; } }
        internal float Climb01 { get { return Mathf.Clamp01(state.Climb01); } }
        internal float Steering01 { get { return state.Steering01; } }
        internal float Speed01 { get { return state.Speed01; } }
        /// <summary>
        /// Ready is the only phase treated as low-speed lift.
        /// </summary>
        internal bool LowSpeedLift { get { return state.Phase == FlightPhase.Ready; } }
        internal bool UsesLevitationPose
        {
            get
            {
                switch (state.Phase)
                {
                    case FlightPhase.Entering:
                    case FlightPhase.Ready:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Reuses a controller already on the player so repeated calls never stack components, and
        /// refreshes all injected dependencies on every call. A missing Rigidbody only logs a
        /// warning; the first Simulate call then ends the flight through the body-failure path.
        /// </summary>
        internal static MjolnirFlightController GetOrCreate(
            Player owner, MjolnirConfig settings,
            ManualLogSource log, MjolnirAnimationDriver driver)
        {
            MjolnirFlightController controller =
                owner.GetComponent<MjolnirFlightController>();
            if (controller == null)
                controller = owner.gameObject.AddComponent<MjolnirFlightController>();
            controller.config = settings;
            controller.logger = log;
            controller.player = owner;
            controller.animation = driver;
            // Cache the Rigidbody once.
            controller.body = owner.GetComponent<Rigidbody>();
            if (controller.body == null)
                log.LogWarning("Mjolnir flight cannot find the local player Rigidbody.");
            return controller;
        }

        /// <summary>
        /// Ignored unless the phase is None, so a repeated request mid-flight cannot reset an
        /// ongoing flight. Any leap pull is stopped first so two systems never drive the same body.
        /// The simulation starts from the body's current velocity so entry momentum carries into
        /// flight, and the look direction falls back to the body's forward when it is near zero.
        /// </summary>
        internal void Begin()
        {
            if (state.Phase != FlightPhase.None)
                return;
            MjolnirLeapPull leapPull = MjolnirLeapPull.For(player);
            if (leapPull != null)
                leapPull.StopImmediately();
            tuning = BuildTuning();
            Vector3 entryVelocity = body != null ? body.linearVelocity : Vector3.zero;
            Vector3 look = player.GetLookDir();
            if (look.sqrMagnitude < 0.001f)
                look = player.transform.forward;
            state = FlightState.Begin(
                ToSim(entryVelocity), ToSim(look),
                player.transform.position.y, ref tuning);
            // Seeded with the flight key held so a step that runs before the first SetInput still
            // treats flight as requested.
            inputs = new FlightInputs();
            inputs.CameraForward = ToSim(look);
            inputs.FlightHeld = true;
            environment = new FlightEnvironment();
            motionReleased = false;
            powerCut = false;
            finished = false;
            bodyFailureHandled = false;
            heavyLanding = false;
            landingResolved = false;
            hasLandingPoint = false;
            landingPoint = Vector3.zero;
            lastAirborneVelocity = entryVelocity;
            impactCooldownUntil = 0f;
            ExternalDriver = null;
            active = this;
            animation.BeginFlight(look);
            StartVisuals();
            logger.LogDebug("Mjolnir flight entered; the hammer pull owns motion.");
        }

        /// <summary>
        /// Refreshes the per-step inputs. Each axis is clamped to -1..1, so a forward of 1.7
        /// becomes 1. After CutPower, FlightHeld stays false even while the key is held, so the
        /// pull cannot be restored mid-glide. The look direction falls back to the body's forward,
        /// then to world forward when the player is gone.
        /// </summary>
        internal void SetInput(
            bool isRequested, bool isSprinting, bool isBraking,
            float forward, float strafe, float vertical)
        {
            Vector3 lookDirection = player != null && player ? player.GetLookDir() : Vector3.forward;
            if (lookDirection.sqrMagnitude < 0.001f)
                lookDirection = player != null && player ? player.transform.forward : Vector3.forward;
            inputs.FlightHeld = isRequested && !powerCut;
            inputs.Sprint = isSprinting;
            inputs.Brake = isBraking;
            inputs.Forward = Mathf.Clamp(forward, -1f, 1f);
            inputs.Strafe = Mathf.Clamp(strafe, -1f, 1f);
            inputs.Vertical = Mathf.Clamp(vertical, -1f, 1f);
            inputs.CameraForward = ToSim(lookDirection);
        }

        /// <summary>
        /// One-shot: it only drops the pull and latches powerCut, and leaves phase changes to the
        /// simulation. It does nothing with no flight, once Cancelled, or when power is already
        /// cut.
        /// </summary>
        internal void CutPower(string reason)
        {
            if (state.Phase == FlightPhase.None || state.Phase == FlightPhase.Cancelled || powerCut)
                return;
            powerCut = true;
            inputs.FlightHeld = false;
            state = FlightSim.CancelPull(state);
            logger.LogDebug("Mjolnir flight lost its pull (" + reason +
                "); gliding down to land.");
        }

        /// <summary>
        /// Forces the Cancelled phase and starts the pose blend-out. The Cancelled profile still
        /// owns motion, so the body keeps being driven until HandleCancelled detects a landing, a
        /// timeout or a player who can no longer fly.
        /// </summary>
        internal void Interrupt(string reason)
        {
            if (state.Phase == FlightPhase.None || state.Phase == FlightPhase.Cancelled)
                return;
            logger.LogWarning("Mjolnir flight interrupted: " + reason + ".");
            state = FlightSim.CancelPull(state);
            state = FlightSim.EnterPhase(state, FlightPhase.Cancelled);
            BeginPoseBlendOut();
        }

        /// <summary>
        /// Cancels any pull and enters Slam from every phase except None, Cancelled included. Slam
        /// does not probe forward collision and consumes no stamina.
        /// </summary>
        internal void BeginSlamWindup()
        {
            if (state.Phase == FlightPhase.None)
                return;
            state = FlightSim.CancelPull(state);
            state = FlightSim.EnterPhase(state, FlightPhase.Slam);
        }

        /// <summary>
        /// State and tuning are passed by ref, so reading this property lets the simulation modify
        /// flight state; treat it like a method call rather than a plain getter.
        /// </summary>
        internal bool SlamWindupComplete
        {
            get { return FlightSim.SlamWindupComplete(ref state, ref tuning); }
        }

        /// <summary>
        /// Writes the aimed direction and charge straight into state without a phase transition,
        /// and only in the flying band. A near-zero direction falls back to the current heading,
        /// and the charge is clamped, so 1.4 becomes 1.
        /// </summary>
        internal void PreviewDirectionalPull(Vector3 direction, float normalizedCharge)
        {
            if (!IsFlyingBand())
                return;
            Vector3 normalized = direction.sqrMagnitude > 0.001f
                ? direction.normalized
                : ToUnity(state.Heading);
            state.PullDirection = ToSim(normalized);
            state.PullCharge = Mathf.Clamp01(normalizedCharge);
        }

        /// <summary>
        /// Same direction fallback as the preview, but the new state comes from
        /// FlightSim.CommitPull rather than from direct field writes.
        /// </summary>
        internal void CommitDirectionalPull(Vector3 direction, float normalizedCharge)
        {
            if (!IsFlyingBand())
                return;
            Vector3 normalized = direction.sqrMagnitude > 0.001f
                ? direction.normalized
                : ToUnity(state.Heading);
            state = FlightSim.CommitPull(state, ToSim(normalized), normalizedCharge);
        }

        internal void CancelDirectionalPull()
        {
            if (state.Phase == FlightPhase.None)
                return;
            state = FlightSim.CancelPull(state);
        }

        /// <summary>
        /// Meant to run once per physics step. The order is body check, external driver,
        /// environment probe, simulation step, velocity write, facing, then landing or cancel
        /// handling.
        /// </summary>
        internal void Simulate(float fixedDeltaTime)
        {
            if (state.Phase == FlightPhase.None)
                return;
            // With no usable body the flight is released once and every later step returns here
            // immediately.
            if (body == null || body.isKinematic)
            {
                if (!bodyFailureHandled)
                {
                    bodyFailureHandled = true;
                    logger.LogWarning("Mjolnir flight ended because its Rigidbody is unavailable or kinematic.");
                    ReleaseMotion(true);
                }
                return;
            }

            // Floors the step so a zero or negative delta never reaches the simulation.
            float dt = Mathf.Max(0.0001f, fixedDeltaTime);
            // While another component supplies a driver, that driver moves the body and probing
            // and stepping are skipped. The simulation is only resynchronised from the body.
            // CommandedSpeed takes the horizontal speed, so a body moving at (3, 4, 0) resumes at
            // 3 once the driver is cleared.
            Action<float> driver = ExternalDriver;
            if (driver != null)
            {
                driver(dt);
                state.Velocity = ToSim(body.linearVelocity);
                state.CommandedSpeed = state.Velocity.Horizontal.Magnitude;
                lastAirborneVelocity = body.linearVelocity;
                return;
            }
            environment = Probe(dt);
            state = FlightSim.Step(
                state, ref inputs, ref environment, ref tuning, dt, player.transform.position.y);
            Vector3 velocity = ToUnity(state.Velocity);
            body.linearVelocity = velocity;
            // Cleared every step so physics spin cannot fight the yaw set by ApplyBodyFacing.
            body.angularVelocity = Vector3.zero;

            // Remember airborne velocity. It is the source of truth for a
            // heavy-landing check because the pure sim clears velocity to zero
            // the instant the player's probes confirm they are on the ground,
            // which would otherwise erase the entire entry velocity before
            // we ever got to react.
            if (!environment.Grounded)
                lastAirborneVelocity = velocity;

            ApplyBodyFacing(dt);

            // Landing effects resolve on the first Landed step, but motion is handed back only
            // once the simulation reports the landing settled. Until then the body is still
            // driven.
            if (state.Phase == FlightPhase.Landed)
            {
                ResolveLanding();
                if (state.LandingSettled)
                    ReleaseMotion(true);
                return;
            }
            if (state.Phase == FlightPhase.Cancelled)
                HandleCancelled();
        }

        /// <summary>
        /// For callers that catch a failure from Simulate. The logger is null-checked because this
        /// can run on a controller that never received its dependencies.
        /// </summary>
        internal void AbandonMotion(Exception exception)
        {
            if (logger != null)
                logger.LogError("Mjolnir flight simulation failed; motion returned to the game: " + exception);
            ReleaseMotion(true);
        }

        /// <summary>
        /// Intensity is the clamped Speed01 times the phase's camera effect, and hum pitch blends
        /// from 0.58 to 1. For example, Charge at Speed01 0.5 gives intensity 0.5 and pitch 0.79,
        /// while Cruise at full speed gives 0.35 and about 0.727.
        /// </summary>
        internal void UpdateVisuals()
        {
            if (state.Phase == FlightPhase.None)
                return;
            float effectFactor = Profiles[(int)state.Phase].CameraEffect;
            float intensity = Mathf.Clamp01(state.Speed01) * effectFactor;
            float pitch = Mathf.Lerp(0.58f, 1f, intensity);
            MjolnirEffects.UpdateChargeHum(hum, pitch);
            MjolnirEffects.UpdateFlightWind(wind, intensity);
            MjolnirEffects.UpdateFlightLightning(flightLightning, pitch);
            if (trail != null)
                trail.SetSpeed(state.Speed01);
            UpdateCamera(intensity);
            UpdatePose();
        }

        /// <summary>
        /// Ends the flight outright: phase None, motion released and the static registration
        /// dropped. IsFinished reads false afterwards. Each cleanup step has its own try, so a
        /// destroyed hammer or effect cannot skip the state reset below.
        /// </summary>
        internal void StopImmediately()
        {
            ExternalDriver = null;

            // The Hammer entity can disappear outside the normal owner hook
            // path during zoning, shutdown, or destruction. Every visual stop
            // is cleanup only, so one failure must not suppress the rest.
            try
            {
                if (animation != null)
                    animation.BlendOutFlightPose(tuning.LandingBlend);
            }
            catch (Exception exception)
            {
                if (logger != null)
                    logger.LogWarning("Mjolnir flight pose cleanup failed: " + exception);
            }
            try { StopVisuals(); }
            catch (Exception exception)
            {
                if (logger != null)
                    logger.LogWarning("Mjolnir flight presentation cleanup failed: " + exception);
            }
            state = new FlightState();
            state.Phase = FlightPhase.None;
            inputs = new FlightInputs();
            environment = new FlightEnvironment();
            motionReleased = true;
            powerCut = false;
            finished = false;
            bodyFailureHandled = false;
            heavyLanding = false;
            landingResolved = false;
            hasLandingPoint = false;
            landingPoint = Vector3.zero;
            lastAirborneVelocity = Vector3.zero;
            impactCooldownUntil = 0f;

            if (active == this)
                active = null;
        }

        /// <summary>
        /// Used only while Cancelled. Death, teleporting, swimming, or being attached to an object
        /// or ship ends the cancelled glide at once.
        /// </summary>
        private bool CanKeepFlying()
        {
            return player != null && player && !player.IsDead() &&
                !player.IsTeleporting() &&
                !player.IsSwimming() && !player.IsAttached() && !player.IsAttachedToShip();
        }

        /// <summary>
        /// The phases in which pull preview and commit are accepted; descent, braking, landing,
        /// slam and cancelled phases reject them.
        /// </summary>
        private bool IsFlyingBand()
        {
            switch (state.Phase)
            {
                case FlightPhase.Entering:
                case FlightPhase.Ready:
                case FlightPhase.Pull:
                case FlightPhase.Charge:
                case FlightPhase.AimedCharge:
                case FlightPhase.Cruise:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Config values are read once per Begin, so changes made during a flight apply only from
        /// the next flight.
        /// </summary>
        private FlightTuning BuildTuning()
        {
            FlightTuning result = FlightTuning.Create(
                config.FlightSpeed.Value,
                config.FlightAcceleration.Value,
                config.FlightSprintMultiplier.Value,
                config.FlightSteering.Value,
                config.FlightHardCollisionSpeed.Value,
                config.FlightCollisionWarningDistance.Value,
                config.FlightLaunchPull.Value);
            result.MomentumRetention = config.FlightMomentumRetention.Value;
            result.GlideDrag = config.FlightGlideDrag.Value;
            result.GlideGravityMultiplier = config.FlightGlideGravityMultiplier.Value;
            result.GlideSteeringStrength = config.FlightGlideSteeringStrength.Value;
            result.DescentAcceleration = config.FlightDescentAcceleration.Value;
            result.MaximumDescentSpeed = config.FlightMaximumDescentSpeed.Value;
            result.LandingProbe = config.FlightLandingAssistHeight.Value;
            result.LandingAssistDamping = config.FlightLandingAssistDamping.Value;
            result.MaximumSafeLandingSpeed = config.FlightMaximumSafeLandingSpeed.Value;
            result.MaximumLandingSlopeDegrees = config.FlightMaximumLandingSlope.Value;
            result.GroundContactConfirmationSeconds =
                config.FlightGroundContactConfirmation.Value;
            return result;
        }

        /// <summary>
        /// The defaults mean nothing was found: ground at float.MaxValue, an upward normal, and a
        /// 180-degree angle that fails every slope check. PoseReady is true without an animation
        /// driver so the simulation never waits on a pose that cannot blend in. Ground and headroom
        /// are probed in every phase, but the forward cast runs only for profiles that probe
        /// collision and at speeds of at least 0.5.
        /// </summary>
        private FlightEnvironment Probe(float dt)
        {
            FlightEnvironment result = new FlightEnvironment
            {
                Grounded = player.IsOnGround(),
                HasGround = false,
                GroundDistance = float.MaxValue,
                GroundNormal = FlightVector.Up,
                GroundSurfaceAngle = 180f,
                ValidLandingSurface = false,
                Headroom = float.MaxValue,
                BlockNormal = FlightVector.Zero,
                PoseReady = animation == null ||
                    animation.FlightPoseWeight >= EntryPoseThreshold
            };
            Vector3 center = player.GetCenterPoint();

            // The landing assist must account for the bottom of the player's
            // capsule. A centre-only ray stops approximately capsule-height
            // above the ground on valid landings.
            RaycastHit groundHit;
            float groundDistance;
            if (TryGroundProbe(center, tuning.LandingProbe, out groundHit, out groundDistance))
            {
                result.HasGround = true;
                result.GroundDistance = groundDistance;
                result.GroundNormal = ToSim(groundHit.normal);
                result.GroundSurfaceAngle = Vector3.Angle(groundHit.normal, Vector3.up);
                result.ValidLandingSurface =
                    result.GroundSurfaceAngle <= tuning.MaximumLandingSlopeDegrees;
            }

            RaycastHit up;
            // The ray reaches twice the entry headroom. Subtracting half the capsule height turns
            // centre distance into the gap above the head, floored at zero.
            if (TryProbe(center, Vector3.up, tuning.EntryHeadroom * 2f, out up))
                result.Headroom = Mathf.Max(0f, up.distance - tuning.CapsuleHeight * 0.5f);

            if (!Profiles[(int)state.Phase].ProbesCollision)
                return result;

            Vector3 velocity = ToUnity(state.Velocity);
            float speed = velocity.magnitude;
            if (speed < 0.5f)
                return result;

            Vector3 direction = velocity / speed;
            // Casts at least 1.5 steps of travel, so at speed 20 and dt 0.02 the cast covers no
            // less than 0.6 m even when the stopping distance is shorter.
            float distance = Mathf.Max(
                FlightSim.StoppingDistance(speed, ref tuning),
                speed * dt * 1.5f);
            RaycastHit hit;
            if (TryCapsuleCast(center, direction, distance, out hit))
            {
                result.Blocked = true;
                result.BlockDistance = hit.distance;
                result.BlockNormal = ToSim(hit.normal);
            }
            return result;
        }

        /// <summary>
        /// Nearest qualifying hit along a ray, with triggers ignored.
        /// </summary>
        private bool TryProbe(
            Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            int count = Physics.RaycastNonAlloc(
                origin, direction, probeHits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            return TrySelectNearest(count, out nearest);
        }

        /// <summary>
        /// Sweeps a sphere from the lower hemisphere centre so distances are measured from the
        /// capsule bottom. With height 2, radius 0.5 and skin 0.05, the sphere has radius 0.45 and
        /// starts 0.55 below centre, so its bottom sits at the capsule bottom. The fallback ray
        /// starts at the centre, so half the height is added to its reach and subtracted from its
        /// hit distance.
        /// </summary>
        private bool TryGroundProbe(
            Vector3 center, float distance, out RaycastHit nearest, out float groundDistance)
        {
            float radius = Mathf.Max(0.05f, tuning.CapsuleRadius - tuning.SkinWidth);
            float centreOffset = Mathf.Max(0f, tuning.CapsuleHeight * 0.5f - radius);
            int count = Physics.SphereCastNonAlloc(
                center - Vector3.up * centreOffset, radius, Vector3.down,
                probeHits, distance + tuning.SkinWidth,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (TrySelectNearest(count, out nearest))
            {
                groundDistance = Mathf.Max(0f, nearest.distance - tuning.SkinWidth);
                return true;
            }

            if (TryProbe(center, Vector3.down, distance + tuning.CapsuleHeight * 0.5f, out nearest))
            {
                groundDistance = Mathf.Max(0f, nearest.distance - tuning.CapsuleHeight * 0.5f);
                return true;
            }

            groundDistance = float.MaxValue;
            return false;
        }

        /// <summary>
        /// The capsule endpoints are the hemisphere centres, half the height minus the radius above
        /// and below the centre. The radius is shrunk by the skin width with a floor of 0.05.
        /// </summary>
        private bool TryCapsuleCast(
            Vector3 center, Vector3 direction, float distance, out RaycastHit nearest)
        {
            float segment = Mathf.Max(0f, tuning.CapsuleHeight * 0.5f - tuning.CapsuleRadius);
            Vector3 top = center + Vector3.up * segment;
            Vector3 bottom = center - Vector3.up * segment;
            int count = Physics.CapsuleCastNonAlloc(
                top, bottom, Mathf.Max(0.05f, tuning.CapsuleRadius - tuning.SkinWidth),
                direction, probeHits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            return TrySelectNearest(count, out nearest);
        }

        /// <summary>
        /// Only the first count entries of the shared buffer are valid for this cast. The player's
        /// own colliders, any character and anything the foliage policy ignores are skipped.
        /// Returns false with a default hit when nothing qualifies.
        /// </summary>
        private bool TrySelectNearest(int count, out RaycastHit nearest)
        {
            nearest = new RaycastHit();
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = probeHits[i];
                if (hit.collider == null || hit.distance >= nearestDistance)
                    continue;
                if (hit.collider.transform.IsChildOf(player.transform))
                    continue;
                if (hit.collider.GetComponentInParent<Character>() != null)
                    continue;
                if (ShouldIgnore(hit.collider))
                    continue;
                nearest = hit;
                nearestDistance = hit.distance;
            }
            return nearestDistance < float.MaxValue;
        }

        /// <summary>
        /// Gathers facts about the collider and leaves the decision to FoliageCollisionPolicy.
        /// NameToLayer returns -1 for an unknown layer name, which no collider layer matches.
        /// </summary>
        private bool ShouldIgnore(Collider collider)
        {
            Transform root = collider.transform.root;
            bool isViewBlocker = collider.gameObject.layer == LayerMask.NameToLayer("viewblock");
            bool isHarvestable = collider.GetComponentInParent<Pickable>() != null;
            bool isTerritorial = collider.GetComponentInParent<WearNTear>() != null ||
                collider.GetComponentInParent<Destructible>() != null;
            return FoliageCollisionPolicy.ShouldIgnore(
                collider.name, root != null ? root.name : collider.name,
                isViewBlocker, isHarvestable, isTerritorial);
        }

        /// <summary>
        /// Turns yaw only, toward the horizontal heading, at the simulation's rate in degrees per
        /// second times dt. A near-vertical heading leaves the rotation unchanged.
        /// </summary>
        private void ApplyBodyFacing(float dt)
        {
            Vector3 heading = ToUnity(state.Heading);
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f)
                return;
            Quaternion target = Quaternion.LookRotation(heading.normalized, Vector3.up);
            float rate = FlightSim.YawRate(state.Speed01, ref tuning);
            player.transform.rotation = Quaternion.RotateTowards(
                player.transform.rotation, target, rate * dt);
        }

        /// <summary>
        /// Judges a heavy landing from the last airborne horizontal and downward speeds, because
        /// the simulation zeroes velocity on touchdown. The landing point comes from a 2 m ray that
        /// starts 0.6 m above the feet. Impact strength is the larger of horizontal/20 and fall/14,
        /// clamped to 1, so 10 and 7 give 0.5 and a 21 fall gives 1. The pose blend-out starts even
        /// when no effect is spawned.
        /// </summary>
        private void ResolveLanding()
        {
            if (landingResolved)
                return;
            landingResolved = true;
            heavyLanding = FlightMath.IsHeavyLanding(
                new Vector3(lastAirborneVelocity.x, 0f, lastAirborneVelocity.z).magnitude,
                -lastAirborneVelocity.y);
            RaycastHit hit;
            hasLandingPoint = TryProbe(
                player.transform.position + Vector3.up * 0.6f,
                Vector3.down, 2f, out hit);
            if (hasLandingPoint)
                landingPoint = hit.point;
            BeginPoseBlendOut();

            if (!heavyLanding || !hasLandingPoint)
                return;
            try
            {
                MjolnirEffects.CreateFlightImpact(
                    player, landingPoint, config,
                    Mathf.Clamp01(Mathf.Max(
                        new Vector3(lastAirborneVelocity.x, 0f, lastAirborneVelocity.z).magnitude / 20f,
                        -lastAirborneVelocity.y / 14f)));
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight landing presentation failed: " + exception);
            }
        }

        /// <summary>
        /// Releases after 12 seconds or as soon as the player cannot keep flying. Wall impacts
        /// spawn at most every 0.35 s, and only while the simulation reports wall contact and the
        /// probe is still blocked. Strength is speed over the hard collision speed, which is
        /// floored at 1, so 15 against 30 gives 0.5. The simulation then decides whether the glide
        /// has landed.
        /// </summary>
        private void HandleCancelled()
        {
            if (state.PhaseTime >= CancelledHandoffSeconds || !CanKeepFlying())
            {
                ReleaseMotion(true);
                return;
            }
            if (Time.time < impactCooldownUntil)
                return;
            if (state.Contact == FlightContact.Wall && environment.Blocked)
            {
                impactCooldownUntil = Time.time + 0.35f;
                try
                {
                    MjolnirEffects.CreateFlightImpact(
                        player,
                        player.GetCenterPoint() + ToUnity(state.Heading) * tuning.CapsuleRadius,
                        config,
                        Mathf.Clamp01(CurrentSpeed / Mathf.Max(1f, tuning.HardCollisionSpeed)));
                }
                catch (Exception exception)
                {
                    logger.LogWarning("Mjolnir flight impact presentation failed: " + exception);
                }
            }

            if (FlightSim.CancelledDescentLanded(ref state, ref environment, ref tuning))
                state = FlightSim.EnterPhase(state, FlightPhase.Landed);
        }

        /// <summary>
        /// Leaves the phase unchanged, so effects keep updating until StopImmediately. Only the
        /// motion and finish flags change, plus the pose blend-out.
        /// </summary>
        private void ReleaseMotion(bool finish)
        {
            motionReleased = true;
            if (finish)
                finished = true;
            BeginPoseBlendOut();
        }

        /// <summary>
        /// Can run several times in one flight, from Interrupt, ResolveLanding and ReleaseMotion. A
        /// failure is logged as a warning and never propagates.
        /// </summary>
        private void BeginPoseBlendOut()
        {
            try
            {
                if (animation != null)
                    animation.BlendOutFlightPose(tuning.LandingBlend);
            }
            catch (Exception exception)
            {
                if (logger != null)
                    logger.LogWarning("Mjolnir flight pose blend-out failed: " + exception);
            }
        }

        /// <summary>
        /// Skipped once landed, cancelled or released so pose updates never fight the blend-out.
        /// The default entry weight of 0 covers Entering, Ready, Pull, Charge, AimedCharge and
        /// Slam. Levitation and slam are passed as 0 or 1.
        /// </summary>
        private void UpdatePose()
        {
            if (state.Phase == FlightPhase.Landed || state.Phase == FlightPhase.Cancelled || motionReleased)
                return;
            float entry;
            switch (state.Phase)
            {
                case FlightPhase.Cruise:
                    entry = 1f;
                    break;
                case FlightPhase.Descent:
                    entry = 0.25f;
                    break;
                case FlightPhase.Braking:
                    entry = EntryPoseThreshold;
                    break;
                case FlightPhase.Landing:
                    entry = 1f;
                    break;
                default:
                    entry = 0f;
                    break;
            }
            bool levitating =
                state.Phase == FlightPhase.Entering ||
                state.Phase == FlightPhase.Ready;
            animation.UpdateFlight(new MjolnirFlightPose(
                ToUnity(state.Heading),
                state.Speed01,
                state.Bank01,
                state.Climb01,
                entry,
                state.PullStrength,
                levitating ? 1f : 0f,
                state.Phase == FlightPhase.Slam ? 1f : 0f));
        }

        /// <summary>
        /// The trail is attached even without a hammer anchor, but the hum, wind and lightning are
        /// not created then and stay null.
        /// </summary>
        private void StartVisuals()
        {
            hammerAnchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            trail = MjolnirLightningTrailEmitter.AttachToWielder(
                player, hammerAnchor, config);
            if (hammerAnchor == null)
            {
                logger.LogWarning("Mjolnir flight could not find its held hammer effect anchor.");
                return;
            }

            hum = MjolnirEffects.CreateChargeHum(hammerAnchor);
            wind = MjolnirEffects.CreateFlightWind(player.transform);
            flightLightning = MjolnirEffects.CreateFlightLightning(
                hammerAnchor, config);
        }

        /// <summary>
        /// The wind source goes through the same release call as the hum. The finally block always
        /// restores the camera and clears every presenter reference so the next flight builds fresh
        /// ones.
        /// </summary>
        private void StopVisuals()
        {
            // Visual cleanup must be isolated. If the held hammer has already
            // been destroyed or a particle system has been disabled elsewhere,
            // its cleanup must not destroy the remaining child presenters nor
            // leak camera state.
            try { MjolnirEffects.ReleaseChargeHum(hum); }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight electrical hum cleanup failed: " + exception);
            }
            try { MjolnirEffects.ReleaseChargeHum(wind); }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight wind cleanup failed: " + exception);
            }
            try { MjolnirEffects.ReleaseFlightLightning(flightLightning); }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight lightning cleanup failed: " + exception);
            }
            try
            {
                if (trail != null)
                    trail.Stop();
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight trail cleanup failed: " + exception);
            }
            finally
            {
                try { RestoreCamera(); }
                catch (Exception exception)
                {
                    logger.LogWarning("Mjolnir flight camera cleanup failed: " + exception);
                }
                hum = null;
                wind = null;
                flightLightning = null;
                trail = null;
                hammerAnchor = null;
            }
        }

        /// <summary>
        /// Captures the base field of view and smoothness on first use or when the camera instance
        /// changes, restoring the previous camera first. Within 2 m of the ground the effect drops
        /// to 35 percent, so a boost of 20 at 0.8 adds 16 in the air but 5.6 near the ground.
        /// </summary>
        private void UpdateCamera(float speed01)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null)
                return;
            if (!cameraCaptured || gameCamera != camera)
            {
                RestoreCamera();
                gameCamera = camera;
                cameraBaseFov = camera.m_fov;
                cameraBaseSmoothness = camera.m_smoothness;
                cameraCaptured = true;
            }
            float effect = environment.HasGround && environment.GroundDistance < 2f
                ? speed01 * 0.35f
                : speed01;
            camera.m_fov = cameraBaseFov + config.FlightCameraFovBoost.Value * effect;
            camera.m_smoothness = cameraBaseSmoothness + config.FlightCameraLag.Value * effect;
        }

        /// <summary>
        /// Writes back only values that were actually captured, and always clears the capture so
        /// the next UpdateCamera captures again.
        /// </summary>
        private void RestoreCamera()
        {
            if (!cameraCaptured || gameCamera == null)
            {
                gameCamera = null;
                cameraCaptured = false;
                return;
            }
            gameCamera.m_fov = cameraBaseFov;
            gameCamera.m_smoothness = cameraBaseSmoothness;
            gameCamera = null;
            cameraCaptured = false;
        }

        /// <summary>
        /// Draws the debug overlay only when the config enables it and a flight is active. The
        /// intent direction is recomputed from the current inputs and heading.
        /// </summary>
        private void OnGUI()
        {
            if (config == null || !config.FlightDebugOverlay.Value ||
                state.Phase == FlightPhase.None)
                return;

            Vector3 velocity = ToUnity(state.Velocity);
            Vector3 desired = ToUnity(FlightSim.DesiredDirection(ref inputs, state.Heading, ref tuning));
            string ground = environment.HasGround
                ? string.Format("{0:0.0} m", environment.GroundDistance) : "none";
            string surface = environment.HasGround
                ? string.Format("{0:0.0} deg ({1})", environment.GroundSurfaceAngle,
                    environment.ValidLandingSurface ? "valid" : "invalid")
                : "none";
            string text = "Mjolnir flight\n" +
                string.Format("state       {0} ({1:0.00}s)\n", state.Phase, state.PhaseTime) +
                string.Format("speed       {0:0.0} / horizontal {1:0.0}\n",
                    velocity.magnitude, state.Velocity.Horizontal.Magnitude) +
                string.Format("vertical    {0:0.0} / cmd {1:0.0}\n", velocity.y, state.CommandedSpeed) +
                string.Format("velocity    {0:0.0}, {1:0.0}, {2:0.0}\n",
                    velocity.x, velocity.y, velocity.z) +
                string.Format("intent dir  {0:0.00}, {1:0.00}, {2:0.00}\n",
                    desired.x, desired.y, desired.z) +
                string.Format("actual dir  {0:0.00}, {1:0.00}, {2:0.00}\n",
                    velocity.normalized.x, velocity.normalized.y, velocity.normalized.z) +
                string.Format("accel01     {0:0.00}   steer {1:0.00}   bank {2:0.00}\n",
                    state.Accel01, state.Steering01, state.Bank01) +
                "ground      " + ground + "   surface " + surface + "\n" +
                string.Format("headroom    {0:0.0}   contact {1:0.00}s\n",
                    environment.Headroom, state.GroundContactTime) +
                string.Format("collision   {0} (blocked {1}, {2:0.0} m)\n",
                    state.Contact, environment.Blocked, environment.BlockDistance) +
                string.Format("stamina x   {0:0.00}\n", StaminaMultiplier) +
                string.Format("pose        speed01 {0:0.00} climb {1:0.00} pull {2:0.00}",
                    state.Speed01, state.Climb01, state.PullStrength);
            GUI.Label(new Rect(12f, 12f, 520f, 260f), text);
        }

        /// <summary>
        /// Component-wise conversions between Unity vectors and the simulation's vector type.
        /// </summary>
        private static FlightVector ToSim(Vector3 value)
        {
            return new FlightVector(value.x, value.y, value.z);
        }

        private static Vector3 ToUnity(FlightVector value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Both lifecycle hooks end the flight so the camera is restored and the static
        /// registration cleared even when the component goes away unexpectedly.
        /// </summary>
        private void OnDisable() { StopImmediately(); }
        private void OnDestroy() { StopImmediately(); }
    }
}
