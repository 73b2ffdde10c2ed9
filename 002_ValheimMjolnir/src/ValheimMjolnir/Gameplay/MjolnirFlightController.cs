/*
 * Runs a Valheim player's hammer-driven flight by replacing the player Rigidbody's velocity each
 * physics step with the output of a separate flight simulation. GetOrCreate attaches and
 * configures the component, Begin seeds the simulation from the current velocity and look
 * direction, SetInput records controls, and Simulate probes the world, steps FlightSim and writes
 * the result back to the body. UpdateVisuals then drives audio, lightning, trail, camera and
 * animation pose from the same state. Motion is handed back to the game through ReleaseMotion, and
 * StopImmediately tears everything down and clears the static active controller that For returns.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    // The flight body. Owns MJOLNIR's local motion and camera behaviour only.
    internal sealed class MjolnirFlightController : MonoBehaviour
    {
        /// <summary>
        /// One shared hit buffer for every NonAlloc cast; each cast overwrites it, so
        /// TrySelectNearest must read the hits before the next cast, and hits beyond 24 are
        /// dropped.
        /// </summary>
        private readonly RaycastHit[] probeHits = new RaycastHit[24];
        /// <summary>
        /// Set by Begin, and cleared by StopImmediately only while it still points at this
        /// instance, so at most one controller is reported by For.
        /// </summary>
        private static MjolnirFlightController active;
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
        /// <summary>
        /// Camera field of view and smoothness as they were before flight offsets were added;
        /// RestoreCamera writes them back.
        /// </summary>
        private float cameraBaseFov, cameraBaseSmoothness;
        /// <summary>
        /// motionReleased stops OwnsMotion and UpdatePose; powerCut latches so SetInput cannot
        /// re-enable FlightHeld; bodyFailureHandled makes the missing-body warning fire once;
        /// landingResolved makes ResolveLanding run once per flight.
        /// </summary>
        private bool cameraCaptured, motionReleased, powerCut, finished, bodyFailureHandled, heavyLanding, landingResolved;
        /// <summary>
        /// Velocity from the last step in which the player was not grounded, so landing severity
        /// uses the speed before ground contact slowed it.
        /// </summary>
        private Vector3 lastAirborneVelocity;
        private Vector3 landingPoint;
        private bool hasLandingPoint;
        /// <summary>
        /// Time.time before which HandleCancelled will not spawn another obstruction impact effect.
        /// </summary>
        private float impactCooldownUntil;
        /// <summary>
        /// Animation pose weight at or above which Probe reports PoseReady; UpdatePose also uses it
        /// as the ControlledDescent pose weight.
        /// </summary>
        private const float EntryPoseThreshold = 0.55f;
        /// <summary>
        /// Seconds spent in the Cancelled phase after which motion is handed back even if the
        /// player has not landed.
        /// </summary>
        private const float CancelledHandoffSeconds = 12f;

        /// <summary>
        /// Constants that depend only on the current flight phase, read through Profiles.
        /// </summary>
        private readonly struct StateProfile
        {
            internal StateProfile(float staminaMultiplier, float cameraEffect, bool consumesStamina, bool probesCollision, bool ownsMotion)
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
        /// Indexed by casting state.Phase to int, so entries must stay in the enum's declaration
        /// order; a phase value outside 0 to 12 would throw IndexOutOfRangeException.
        /// </summary>
        private static readonly StateProfile[] Profiles =
        {
            new StateProfile(0f, 0f, false, false, false),
            new StateProfile(1.15f, 0.2f, true, true, true),
            new StateProfile(0.75f, 0.1f, true, true, true),
            new StateProfile(1f, 0.7f, true, true, true),
            new StateProfile(1.6f, 1f, true, true, true),
            new StateProfile(1.35f, 1f, true, true, true),
            new StateProfile(0.55f, 0.35f, true, true, true),
            new StateProfile(0f, 0.5f, false, true, true),
            new StateProfile(0f, 0.3f, false, true, true),
            new StateProfile(0f, 0.15f, false, true, true),
            new StateProfile(0f, 0f, false, false, true),
            new StateProfile(0.9f, 0.4f, false, false, true),
            new StateProfile(0f, 0.2f, false, true, true)
        };

        internal FlightPhase State { get { return state.Phase; } }
        internal bool OwnsMotion
        {
            // False once motion is released, when the phase profile does not own motion, or when
            // the body is missing or kinematic.
            get { return !motionReleased && Profiles[(int)state.Phase].OwnsMotion && body != null && !body.isKinematic; }
        }
        internal bool MotionBodyUnavailable { get { return body == null || body.isKinematic; } }
        internal Action<float> ExternalDriver { get; set; }
        internal bool IsFinished { get { return finished; } }
        internal bool ConsumesStamina { get { return Profiles[(int)state.Phase].ConsumesStamina; } }
        internal float StaminaMultiplier { get { return Profiles[(int)state.Phase].StaminaMultiplier; } }
        /// <summary>
        /// Falls back to the simulated velocity when there is no Rigidbody.
        /// </summary>
        internal Vector3 LastVelocity { get { return body != null ? body.linearVelocity : ToUnity(state.Velocity); } }
        internal Vector3 LastAirborneVelocity { get { return lastAirborneVelocity; } }
        internal float CurrentSpeed { get { return state.Velocity.Magnitude; } }
        internal float Acceleration01 { get { return state.Accel01; } }
        internal float Climb01 { get { return Mathf.Clamp01(state.Climb01); } }
        internal float Steering01 { get { return state.Steering01; } }
        internal float Speed01 { get { return state.Speed01; } }
        internal bool LowSpeedLift { get { return state.Phase == FlightPhase.Hover; } }
        internal bool UsesLevitationPose
        {
            get { return state.Phase == FlightPhase.Braking || state.Phase == FlightPhase.Hover; }
        }
        /// <summary>
        /// Passes state and tuning by reference, so FlightSim reads the live fields.
        /// </summary>
        internal bool SlamWindupComplete { get { return FlightSim.SlamWindupComplete(ref state, ref tuning); } }

        /// <summary>
        /// Returns the active controller only if it is still a live Unity object, belongs to this
        /// player and is not Inactive; the `!current` test uses Unity's overloaded bool, which also
        /// catches destroyed components.
        /// </summary>
        internal static MjolnirFlightController For(Player candidate)
        {
            MjolnirFlightController current = active;
            if (current == null || !current || candidate == null || current.player != candidate
                || current.state.Phase == FlightPhase.Inactive)
            {
                return null;
            }

            return current;
        }

        /// <summary>
        /// Reuses an existing component on the player and overwrites its settings on every call; a
        /// missing Rigidbody is only logged, and Simulate later releases motion on its first step.
        /// </summary>
        internal static MjolnirFlightController GetOrCreate(Player owner, MjolnirConfig settings, ManualLogSource log,
            MjolnirAnimationDriver driver)
        {
            MjolnirFlightController controller = owner.GetComponent<MjolnirFlightController>();
            if (controller == null)
            {
                controller = owner.gameObject.AddComponent<MjolnirFlightController>();
            }

            controller.config = settings;
            controller.logger = log;
            controller.player = owner;
            controller.animation = driver;
            controller.body = owner.GetComponent<Rigidbody>();
            if (controller.body == null)
            {
                log.LogWarning("Mjolnir flight cannot find the local player Rigidbody.");
            }

            return controller;
        }

        internal void Begin()
        {
            // Ignored while a flight is already running, so repeated calls do not reset state
            // mid-flight.
            if (state.Phase != FlightPhase.Inactive)
            {
                return;
            }

            // Stops any running leap pull first so two systems are not driving the player's motion
            // at once.
            MjolnirLeapPull leapPull = MjolnirLeapPull.For(player);
            if (leapPull != null)
            {
                leapPull.StopImmediately();
            }

            // Tuning is rebuilt from config on each Begin, so config changes take effect on the
            // next flight, not the current one.
            tuning = BuildTuning();
            Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
            Vector3 look = player.GetLookDir();
            // A near-zero look direction falls back to the body's forward so the simulation always
            // starts with a usable heading.
            if (look.sqrMagnitude < 0.001f)
            {
                look = player.transform.forward;
            }

            state = FlightState.Begin(ToSim(velocity), ToSim(look), player.transform.position.y, ref tuning);
            inputs = new FlightInputs { CameraForward = ToSim(look), FlightHeld = true };
            environment = new FlightEnvironment();
            // Clears every per-flight flag left over from a previous flight before this controller
            // becomes active.
            motionReleased = false;
            powerCut = false;
            finished = false;
            bodyFailureHandled = false;
            heavyLanding = false;
            landingResolved = false;
            hasLandingPoint = false;
            landingPoint = Vector3.zero;
            lastAirborneVelocity = velocity;
            impactCooldownUntil = 0f;
            ExternalDriver = null;
            active = this;

            animation.BeginFlight(look);
            StartVisuals();
            logger.LogDebug("Mjolnir flight entered; the hammer pull owns motion.");
        }

        /// <summary>
        /// Called with raw control values; axes are clamped to the range -1 to 1, so a forward
        /// value of 1.7 becomes 1 and -3 becomes -1.
        /// </summary>
        internal void SetInput(bool isRequested, bool isSprinting, bool isBraking,
            float forward, float strafe, float vertical)
        {
            // The double check covers both a null reference and a destroyed Unity object before
            // calling into the player.
            Vector3 look = player != null && player ? player.GetLookDir() : Vector3.forward;
            if (look.sqrMagnitude < 0.001f)
            {
                look = player != null && player ? player.transform.forward : Vector3.forward;
            }

            // After CutPower, FlightHeld stays false even while the player keeps requesting
            // flight.
            inputs.FlightHeld = isRequested && !powerCut;
            inputs.Sprint = isSprinting;
            inputs.Brake = isBraking;
            inputs.Forward = Mathf.Clamp(forward, -1f, 1f);
            inputs.Strafe = Mathf.Clamp(strafe, -1f, 1f);
            inputs.Vertical = Mathf.Clamp(vertical, -1f, 1f);
            inputs.CameraForward = ToSim(look);
        }

        /// <summary>
        /// Drops the pull so the simulation glides down on its own; unlike Interrupt it does not
        /// force a phase, and it acts only once per flight.
        /// </summary>
        internal void CutPower(string reason)
        {
            switch (state.Phase)
            {
                case FlightPhase.Inactive:
                case FlightPhase.Cancelled:
                    return;
            }

            if (powerCut)
            {
                return;
            }

            powerCut = true;
            inputs.FlightHeld = false;
            state = FlightSim.CancelPull(state);
            logger.LogDebug("Mjolnir flight lost its pull (" + reason + "); gliding down to land.");
        }

        /// <summary>
        /// Cancels the pull and forces the Cancelled phase, after which Simulate routes each step
        /// through HandleCancelled until landing or handoff.
        /// </summary>
        internal void Interrupt(string reason)
        {
            switch (state.Phase)
            {
                case FlightPhase.Inactive:
                case FlightPhase.Cancelled:
                    return;
                default:
                    logger.LogWarning("Mjolnir flight interrupted: " + reason + ".");
                    state = FlightSim.CancelPull(state);
                    state = FlightSim.EnterPhase(state, FlightPhase.Cancelled);
                    BeginPoseBlendOut();
                    break;
            }
        }

        /// <summary>
        /// Any running flight, whatever its phase, is switched to SlamWindup with its pull dropped.
        /// </summary>
        internal void BeginSlamWindup()
        {
            if (state.Phase != FlightPhase.Inactive)
            {
                state = FlightSim.CancelPull(state);
                state = FlightSim.EnterPhase(state, FlightPhase.SlamWindup);
            }
        }

        /// <summary>
        /// Only in the flying phases; a near-zero direction falls back to the current heading, and
        /// the charge is clamped to 0 through 1 before being stored.
        /// </summary>
        internal void PreviewDirectionalPull(Vector3 direction, float normalizedCharge)
        {
            if (!IsFlyingBand()) return;
            Vector3 preview = direction.sqrMagnitude > 0.001f ? direction.normalized : ToUnity(state.Heading);
            state.PullDirection = ToSim(preview);
            state.PullCharge = Mathf.Clamp01(normalizedCharge);
        }

        /// <summary>
        /// Same direction fallback as the preview, but the charge is handed to CommitPull without
        /// clamping here.
        /// </summary>
        internal void CommitDirectionalPull(Vector3 direction, float normalizedCharge)
        {
            if (!IsFlyingBand()) return;
            Vector3 effective = direction.sqrMagnitude > 0.001f ? direction.normalized : ToUnity(state.Heading);
            state = FlightSim.CommitPull(state, ToSim(effective), normalizedCharge);
        }

        internal void CancelDirectionalPull()
        {
            if (state.Phase != FlightPhase.Inactive) state = FlightSim.CancelPull(state);
        }

        /// <summary>
        /// Must run once per physics step while flight is active; it probes, steps the simulation,
        /// writes velocity to the body, then handles landing or cancellation.
        /// </summary>
        internal void Simulate(float fixedDeltaTime)
        {
            if (state.Phase == FlightPhase.Inactive)
            {
                return;
            }

            // Without a usable dynamic body, velocity cannot be applied, so motion is handed back
            // and the warning is logged once.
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

            // Clamped away from zero so the simulation never receives a zero or negative step.
            float dt = Mathf.Max(0.0001f, fixedDeltaTime);
            // An external driver replaces the simulation for this step; the body's velocity is
            // read back so state stays consistent when the driver is later removed.
            Action<float> driver = ExternalDriver;
            if (driver != null)
            {
                driver(dt);
                state.Velocity = ToSim(body.linearVelocity);
                state.CommandedSpeed = state.Velocity.Horizontal.Magnitude;
                lastAirborneVelocity = body.linearVelocity;
                return;
            }

            // The environment is probed before stepping so the simulation reacts to this step's
            // surroundings.
            environment = Probe(dt);
            state = FlightSim.Step(state, ref inputs, ref environment, ref tuning, dt, player.transform.position.y);
            Vector3 velocity = ToUnity(state.Velocity);
            // Velocity is set directly, overriding whatever physics produced, and angular velocity
            // is zeroed so collisions cannot spin the player.
            body.linearVelocity = velocity;
            body.angularVelocity = Vector3.zero;
            // Grounded steps are skipped so lastAirborneVelocity keeps the pre-touchdown speed
            // used by ResolveLanding.
            if (!environment.Grounded)
            {
                lastAirborneVelocity = velocity;
            }

            ApplyBodyFacing(dt);
            // Landing effects are resolved on entry to either landing phase, and motion is
            // released once the simulation reports the landing settled.
            if (state.Phase == FlightPhase.LandingAssist || state.Phase == FlightPhase.Grounded)
            {
                ResolveLanding();
                if (state.LandingSettled)
                {
                    ReleaseMotion(true);
                }
            }
            else if (state.Phase == FlightPhase.Cancelled)
            {
                HandleCancelled();
            }
        }

        /// <summary>
        /// Entry point for a caller that caught a simulation exception; logging is guarded because
        /// logger may not be set yet.
        /// </summary>
        internal void AbandonMotion(Exception exception)
        {
            if (logger != null)
            {
                logger.LogError("Mjolnir flight simulation failed; motion returned to the game: " + exception);
            }

            ReleaseMotion(true);
        }

        internal void UpdateVisuals()
        {
            if (state.Phase == FlightPhase.Inactive)
            {
                return;
            }

            // Camera and audio intensity is the speed fraction scaled by the phase's CameraEffect;
            // Speed01 0.8 in a phase with CameraEffect 0.7 gives 0.56, and the hum level becomes
            // Lerp(0.58, 1, 0.56), about 0.82.
            float cameraSpeed01 = Mathf.Clamp01(state.Speed01) * Profiles[(int)state.Phase].CameraEffect;
            float chargeAudio = Mathf.Lerp(0.58f, 1f, cameraSpeed01);
            MjolnirEffects.UpdateChargeHum(hum, chargeAudio);
            StormMotionAudio.WindUpdate(
                wind,
                Mathf.Clamp01(CurrentSpeed / Mathf.Max(1f, config.FlightSpeed.Value * 0.6f * config.FlightSprintMultiplier.Value)),
                config);
            MjolnirEffects.UpdateFlightLightning(flightLightning, chargeAudio);
            if (trail != null)
            {
                trail.SetSpeed(state.Speed01);
            }

            UpdateCamera(cameraSpeed01);
            UpdatePose();
        }

        /// <summary>
        /// Full teardown, also run from OnDisable and OnDestroy; each cleanup sits in its own try
        /// so one failing effect cannot skip the rest or the state reset.
        /// </summary>
        internal void StopImmediately()
        {
            ExternalDriver = null;
            try
            {
                if (animation != null)
                {
                    animation.BlendOutFlightPose(tuning.LandingBlend);
                }
            }
            catch (Exception exception)
            {
                if (logger != null)
                {
                    logger.LogWarning("Mjolnir flight pose cleanup failed: " + exception);
                }
            }

            try
            {
                StopVisuals();
            }
            catch (Exception exception)
            {
                if (logger != null)
                {
                    logger.LogWarning("Mjolnir flight presentation cleanup failed: " + exception);
                }
            }

            state = new FlightState { Phase = FlightPhase.Inactive };
            inputs = new FlightInputs();
            environment = new FlightEnvironment();
            // motionReleased is left true so OwnsMotion stays false until the next Begin clears
            // it.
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
            {
                active = null;
            }
        }

        /// <summary>
        /// Conditions under which a cancelled flight may keep control; any of dead, teleporting,
        /// swimming or attached hands motion back.
        /// </summary>
        private bool CanKeepFlying()
        {
            return player != null && player && !player.IsDead() && !player.IsTeleporting() && !player.IsSwimming()
                && !player.IsAttached() && !player.IsAttachedToShip();
        }

        /// <summary>
        /// Phases in which directional pulls may be previewed or committed.
        /// </summary>
        private bool IsFlyingBand()
        {
            switch (state.Phase)
            {
                case FlightPhase.Hover:
                case FlightPhase.Braking:
                case FlightPhase.Cruise:
                case FlightPhase.HighSpeed:
                case FlightPhase.Pulling:
                case FlightPhase.Entering:
                    return true;
                default:
                    return false;
            }
        }

        private FlightTuning BuildTuning()
        {
            // The configured flight speed is scaled by 0.6 before use, so a setting of 30 gives a
            // simulated cruise speed of 18.
            FlightTuning value = FlightTuning.Create(
                config.FlightSpeed.Value * 0.6f,
                config.FlightAcceleration.Value,
                config.FlightSprintMultiplier.Value,
                config.FlightSteering.Value,
                config.FlightHardCollisionSpeed.Value,
                config.FlightCollisionWarningDistance.Value,
                config.FlightLaunchPull.Value);
            value.MomentumRetention = config.FlightMomentumRetention.Value;
            value.GlideDrag = config.FlightGlideDrag.Value;
            value.GlideGravityMultiplier = config.FlightGlideGravityMultiplier.Value;
            value.GlideSteeringStrength = config.FlightGlideSteeringStrength.Value;
            value.DescentAcceleration = config.FlightDescentAcceleration.Value;
            value.MaximumDescentSpeed = config.FlightMaximumDescentSpeed.Value;
            value.LandingProbe = config.FlightLandingAssistHeight.Value;
            value.LandingAssistDamping = config.FlightLandingAssistDamping.Value;
            value.MaximumSafeLandingSpeed = config.FlightMaximumSafeLandingSpeed.Value;
            value.MaximumLandingSlopeDegrees = config.FlightMaximumLandingSlope.Value;
            value.GroundContactConfirmationSeconds = config.FlightGroundContactConfirmation.Value;
            return value;
        }

        private FlightEnvironment Probe(float dt)
        {
            // Defaults describe "nothing found": infinite ground distance and headroom, a 180
            // degree surface that is never a valid landing, and PoseReady true when there is no
            // animation driver.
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
                PoseReady = animation == null || animation.FlightPoseWeight >= EntryPoseThreshold
            };

            Vector3 center = player.GetCenterPoint();
            RaycastHit hit;
            float surfaceDistance;
            // Ground is searched only within the landing assist height, so HasGround stays false
            // higher up.
            if (TryGroundProbe(center, tuning.LandingProbe, out hit, out surfaceDistance))
            {
                result.HasGround = true;
                result.GroundDistance = surfaceDistance;
                result.GroundNormal = ToSim(hit.normal);
                result.GroundSurfaceAngle = Vector3.Angle(hit.normal, Vector3.up);
                // A surface is a valid landing only when its tilt from vertical is within the
                // configured slope limit.
                result.ValidLandingSurface = result.GroundSurfaceAngle <= tuning.MaximumLandingSlopeDegrees;
            }

            RaycastHit above;
            // Casts upward twice the entry headroom; headroom is the hit distance minus half the
            // capsule height, so a hit at 1.5 m with a 1.8 m capsule leaves 0.6 m.
            if (TryProbe(center, Vector3.up, tuning.EntryHeadroom * 2f, out above))
            {
                result.Headroom = Mathf.Max(0f, above.distance - tuning.CapsuleHeight * 0.5f);
            }

            // Phases whose profile does not probe collision skip the path cast, so Blocked stays
            // false.
            if (!Profiles[(int)state.Phase].ProbesCollision)
            {
                return result;
            }

            Vector3 velocity = ToUnity(state.Velocity);
            float speed = velocity.magnitude;
            // Below 0.5 m/s the path cast is skipped, which also keeps the division below away
            // from near-zero speeds.
            if (speed < 0.5f)
            {
                return result;
            }

            Vector3 direction = velocity / speed;
            // Looks at least as far as the simulation needs to stop, and never less than 1.5 steps
            // ahead; at 20 m/s and 0.02 s the floor is 0.6 m.
            float range = Mathf.Max(FlightSim.StoppingDistance(speed, ref tuning), speed * dt * 1.5f);
            RaycastHit path;
            if (TryCapsuleCast(center, direction, range, out path))
            {
                result.Blocked = true;
                result.BlockDistance = path.distance;
                result.BlockNormal = ToSim(path.normal);
            }

            return result;
        }

        /// <summary>
        /// Raycast that ignores triggers and returns the nearest hit that survives
        /// TrySelectNearest's filters.
        /// </summary>
        private bool TryProbe(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            int count = Physics.RaycastNonAlloc(
                origin, direction, probeHits, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            return TrySelectNearest(count, out nearest);
        }

        /// <summary>
        /// Sweeps a slightly shrunk sphere down from the capsule's lower hemisphere; with radius
        /// 0.4, skin 0.05 and height 1.8, the sphere has radius 0.35 and starts 0.55 below the
        /// centre.
        /// </summary>
        private bool TryGroundProbe(Vector3 center, float distance, out RaycastHit nearest, out float groundDistance)
        {
            float radius = Mathf.Max(0.05f, tuning.CapsuleRadius - tuning.SkinWidth);
            float centerOffset = Mathf.Max(0f, tuning.CapsuleHeight * 0.5f - radius);
            Vector3 bottom = center - Vector3.up * centerOffset;
            int count = Physics.SphereCastNonAlloc(
                bottom, radius, Vector3.down, probeHits, distance + tuning.SkinWidth,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (TrySelectNearest(count, out nearest))
            {
                // The skin width added to the cast length is subtracted back so the distance is
                // measured from the capsule surface.
                groundDistance = Mathf.Max(0f, nearest.distance - tuning.SkinWidth);
                return true;
            }

            // If the sphere cast finds nothing usable, a ray from the centre is tried, with half
            // the capsule height removed to get a surface distance.
            if (TryProbe(center, Vector3.down, distance + tuning.CapsuleHeight * 0.5f, out nearest))
            {
                groundDistance = Mathf.Max(0f, nearest.distance - tuning.CapsuleHeight * 0.5f);
                return true;
            }

            groundDistance = float.MaxValue;
            return false;
        }

        /// <summary>
        /// Capsule endpoints are the centres of its end spheres, so each is offset by half the
        /// height minus the radius; the cast radius is shrunk by the skin width.
        /// </summary>
        private bool TryCapsuleCast(Vector3 center, Vector3 direction, float distance, out RaycastHit nearest)
        {
            float centerOffset = Mathf.Max(0f, tuning.CapsuleHeight * 0.5f - tuning.CapsuleRadius);
            Vector3 top = center + Vector3.up * centerOffset;
            Vector3 bottom = center - Vector3.up * centerOffset;
            int count = Physics.CapsuleCastNonAlloc(
                top, bottom, Mathf.Max(0.05f, tuning.CapsuleRadius - tuning.SkinWidth),
                direction, probeHits, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            return TrySelectNearest(count, out nearest);
        }

        /// <summary>
        /// Picks the closest hit among the buffer's first count entries, skipping the player's own
        /// colliders, any Character, and colliders the foliage policy ignores; returns false and a
        /// default hit when none remain.
        /// </summary>
        private bool TrySelectNearest(int count, out RaycastHit nearest)
        {
            nearest = new RaycastHit();
            float nearestDistance = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = probeHits[index];
                if (hit.collider == null || hit.distance >= nearestDistance
                    || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() != null
                    || ShouldIgnore(hit.collider))
                {
                    continue;
                }

                nearest = hit;
                nearestDistance = hit.distance;
            }

            return nearestDistance < float.MaxValue;
        }

        /// <summary>
        /// Gathers layer, pickable and destructible facts about the collider and lets
        /// FoliageCollisionPolicy decide; the collider's own name stands in when it has no root.
        /// </summary>
        private bool ShouldIgnore(Collider collider)
        {
            Transform root = collider.transform.root;
            // NameToLayer returns -1 for an unknown layer name, which no collider's layer equals,
            // so the test is then always false.
            bool viewBlocker = collider.gameObject.layer == LayerMask.NameToLayer("viewblock");
            bool pickable = collider.GetComponentInParent<Pickable>() != null;
            bool destructible = collider.GetComponentInParent<WearNTear>() != null
                || collider.GetComponentInParent<Destructible>() != null;
            return FoliageCollisionPolicy.ShouldIgnore(
                collider.name, root != null ? root.name : collider.name, viewBlocker, pickable, destructible);
        }

        /// <summary>
        /// Turns the player only about the vertical axis; a heading that is straight up or down has
        /// no horizontal part and leaves the rotation unchanged.
        /// </summary>
        private void ApplyBodyFacing(float dt)
        {
            Vector3 heading = ToUnity(state.Heading);
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Quaternion desired = Quaternion.LookRotation(heading.normalized, Vector3.up);
            float rate = FlightSim.YawRate(state.Speed01, ref tuning);
            // RotateTowards limits the turn to rate times dt degrees per step, so the body swings
            // gradually towards the heading.
            player.transform.rotation = Quaternion.RotateTowards(player.transform.rotation, desired, rate * dt);
        }

        /// <summary>
        /// Runs once per flight; landing severity comes from pre-touchdown velocity, and the
        /// landing point is found by a 2 m ray starting 0.6 m above the feet.
        /// </summary>
        private void ResolveLanding()
        {
            if (landingResolved)
            {
                return;
            }

            landingResolved = true;
            float horizontal = new Vector3(lastAirborneVelocity.x, 0f, lastAirborneVelocity.z).magnitude;
            heavyLanding = FlightMath.IsHeavyLanding(horizontal, -lastAirborneVelocity.y);
            RaycastHit hit;
            hasLandingPoint = TryProbe(player.transform.position + Vector3.up * 0.6f, Vector3.down, 2f, out hit);
            if (hasLandingPoint)
            {
                landingPoint = hit.point;
            }

            BeginPoseBlendOut();
            // The impact effect is spawned only for a heavy landing with a found point; the pose
            // blend-out above happens in either case.
            if (!heavyLanding || !hasLandingPoint)
            {
                return;
            }

            try
            {
                MjolnirEffects.CreateFlightImpact(player, landingPoint, config,
                    Mathf.Clamp01(Mathf.Max(horizontal / 20f, -lastAirborneVelocity.y / 14f)));
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight landing presentation failed: " + exception);
            }
        }

        /// <summary>
        /// Runs each physics step while Cancelled, handing motion back after 12 seconds or as soon
        /// as the player can no longer fly.
        /// </summary>
        private void HandleCancelled()
        {
            if (state.PhaseTime >= CancelledHandoffSeconds || !CanKeepFlying())
            {
                ReleaseMotion(true);
                return;
            }

            if (Time.time < impactCooldownUntil)
            {
                return;
            }

            // An impact effect is shown only while the simulation reports an obstruction and the
            // probe also sees one, at most once per 0.35 s; strength is speed over the
            // hard-collision speed, clamped to 1.
            if (state.Contact == FlightContact.Obstruction && environment.Blocked)
            {
                impactCooldownUntil = Time.time + 0.35f;
                try
                {
                    MjolnirEffects.CreateFlightImpact(player,
                        player.GetCenterPoint() + ToUnity(state.Heading) * tuning.CapsuleRadius, config,
                        Mathf.Clamp01(CurrentSpeed / Mathf.Max(1f, tuning.HardCollisionSpeed)));
                }
                catch (Exception exception)
                {
                    logger.LogWarning("Mjolnir flight impact presentation failed: " + exception);
                }
            }

            // Once the simulation reports the descent landed, the phase moves to LandingAssist so
            // the next Simulate step resolves the landing.
            if (FlightSim.CancelledDescentLanded(ref state, ref environment, ref tuning))
            {
                state = FlightSim.EnterPhase(state, FlightPhase.LandingAssist);
            }
        }

        /// <summary>
        /// Marks motion as handed back and starts blending out the flight pose; finish also sets
        /// IsFinished for callers polling the controller.
        /// </summary>
        private void ReleaseMotion(bool finish)
        {
            motionReleased = true;
            if (finish)
            {
                finished = true;
            }

            BeginPoseBlendOut();
        }

        /// <summary>
        /// Safe to call repeatedly; failures are logged rather than thrown so landing and release
        /// paths continue.
        /// </summary>
        private void BeginPoseBlendOut()
        {
            try
            {
                if (animation != null)
                {
                    animation.BlendOutFlightPose(tuning.LandingBlend);
                }
            }
            catch (Exception exception)
            {
                if (logger != null)
                {
                    logger.LogWarning("Mjolnir flight pose blend-out failed: " + exception);
                }
            }
        }

        private void UpdatePose()
        {
            // No pose updates while landing, cancelled or released, so the blend-out started
            // elsewhere is not overwritten.
            if (state.Phase == FlightPhase.LandingAssist || state.Phase == FlightPhase.Cancelled || motionReleased)
            {
                return;
            }

            float threshold;
            // Entering and Pulling drive the full pose, MomentumGlide a quarter, ControlledDescent
            // the entry threshold, and every other phase weight 0.
            switch (state.Phase)
            {
                case FlightPhase.Entering: threshold = 1f; break;
                case FlightPhase.MomentumGlide: threshold = 0.25f; break;
                case FlightPhase.ControlledDescent: threshold = EntryPoseThreshold; break;
                case FlightPhase.Pulling: threshold = 1f; break;
                default: threshold = 0f; break;
            }

            float poseWeight = threshold;
            bool levitating = state.Phase == FlightPhase.Braking || state.Phase == FlightPhase.Hover;
            MjolnirFlightPose pose = new MjolnirFlightPose(
                ToUnity(state.Heading), state.Speed01, state.Bank01, state.Climb01, poseWeight,
                state.PullStrength, levitating ? 1f : 0f, state.Phase == FlightPhase.SlamWindup ? 1f : 0f);
            animation.UpdateFlight(in pose);
        }

        /// <summary>
        /// The trail is attached even without an anchor; hum, wind and lightning are created only
        /// when the held hammer's anchor is found, and otherwise stay null.
        /// </summary>
        private void StartVisuals()
        {
            hammerAnchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            trail = MjolnirLightningTrailEmitter.AttachToWielder(player, hammerAnchor, config);
            if (hammerAnchor == null)
            {
                logger.LogWarning("Mjolnir flight could not find its held hammer effect anchor.");
                return;
            }

            hum = MjolnirEffects.CreateChargeHum(hammerAnchor);
            wind = StormMotionAudio.CreateWind(player, config);
            flightLightning = MjolnirEffects.CreateFlightLightning(hammerAnchor, config);
        }

        /// <summary>
        /// Each effect is released in its own try, and the finally block restores the camera and
        /// clears every reference even if a release step fails.
        /// </summary>
        private void StopVisuals()
        {
            try
            {
                MjolnirEffects.ReleaseChargeHum(hum);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight electrical hum cleanup failed: " + exception);
            }

            try
            {
                MjolnirEffects.ReleaseChargeHum(wind);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight wind cleanup failed: " + exception);
            }

            try
            {
                MjolnirEffects.ReleaseFlightLightning(flightLightning);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight lightning cleanup failed: " + exception);
            }

            try
            {
                if (trail != null)
                {
                    trail.Stop();
                }
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir flight trail cleanup failed: " + exception);
            }
            finally
            {
                try
                {
                    RestoreCamera();
                }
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

        private void UpdateCamera(float speed01)
        {
            // The game camera can be absent, for example before it exists, in which case no
            // offsets are applied.
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                return;
            }

            // Base values are captured on first use, or again after restoring the old camera when
            // the camera instance changes, so offsets never stack on top of earlier offsets.
            if (!cameraCaptured || gameCamera != camera)
            {
                RestoreCamera();
                gameCamera = camera;
                cameraBaseFov = camera.m_fov;
                cameraBaseSmoothness = camera.m_smoothness;
                cameraCaptured = true;
            }

            // Within 2 m of ground the effect is cut to 35 percent; speed01 0.6 with a FOV boost
            // of 10 adds 6 degrees in the air but 2.1 near the ground.
            float groundDamping = environment.HasGround && environment.GroundDistance < 2f ? speed01 * 0.35f : speed01;
            camera.m_fov = cameraBaseFov + config.FlightCameraFovBoost.Value * groundDamping;
            camera.m_smoothness = cameraBaseSmoothness + config.FlightCameraLag.Value * groundDamping;
        }

        /// <summary>
        /// Writes back the captured base values only if a camera was captured and still exists, and
        /// always clears the capture state.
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
        /// Draws a text panel of the live simulation values when the debug overlay setting is on
        /// and a flight is active.
        /// </summary>
        private void OnGUI()
        {
            if (config == null || !config.FlightDebugOverlay.Value || state.Phase == FlightPhase.Inactive)
            {
                return;
            }

            Vector3 velocity = ToUnity(state.Velocity);
            // The intent direction is recomputed from the current inputs and heading, so it can
            // differ from the actual velocity direction shown below it.
            Vector3 intent = ToUnity(FlightSim.DesiredDirection(ref inputs, state.Heading, ref tuning));
            string groundDistance = environment.HasGround ? environment.GroundDistance.ToString("0.0") + " m" : "none";
            string surface = environment.HasGround
                ? environment.GroundSurfaceAngle.ToString("0.0") + " deg (" + (environment.ValidLandingSurface ? "valid" : "invalid") + ")"
                : "none";
            string text =
                "Mjolnir flight\n" +
                "state       " + state.Phase + " (" + state.PhaseTime.ToString("0.00") + "s)\n" +
                "speed       " + velocity.magnitude.ToString("0.0") + " / horizontal " + state.Velocity.Horizontal.Magnitude.ToString("0.0") + "\n" +
                "vertical    " + velocity.y.ToString("0.0") + " / cmd " + state.CommandedSpeed.ToString("0.0") + "\n" +
                "velocity    " + velocity.x.ToString("0.0") + ", " + velocity.y.ToString("0.0") + ", " + velocity.z.ToString("0.0") + "\n" +
                "intent dir  " + intent.x.ToString("0.00") + ", " + intent.y.ToString("0.00") + ", " + intent.z.ToString("0.00") + "\n" +
                "actual dir  " + velocity.normalized.x.ToString("0.00") + ", " + velocity.normalized.y.ToString("0.00") + ", " + velocity.normalized.z.ToString("0.00") + "\n" +
                "accel01     " + state.Accel01.ToString("0.00") + "   steer " + state.Steering01.ToString("0.00") + "   bank " + state.Bank01.ToString("0.00") + "\n" +
                "ground      " + groundDistance + "   surface " + surface + "\n" +
                "headroom    " + environment.Headroom.ToString("0.0") + "   contact " + state.GroundContactTime.ToString("0.00") + "s\n" +
                "collision   " + state.Contact + " (blocked " + environment.Blocked + ", " + environment.BlockDistance.ToString("0.0") + " m)\n" +
                "stamina x   " + StaminaMultiplier.ToString("0.00") + "\n" +
                "pose        speed01 " + state.Speed01.ToString("0.00") + " climb " + state.Climb01.ToString("0.00") + " pull " + state.PullStrength.ToString("0.00");
            GUI.Label(new Rect(12f, 12f, 520f, 260f), text);
        }

        /// <summary>
        /// Component-wise copies between Unity vectors and the simulation's own vector type.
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
        /// Disabling or destroying the component mid-flight runs the full teardown, so camera and
        /// effects are restored.
        /// </summary>
        private void OnDisable()
        {
            StopImmediately();
        }

        private void OnDestroy()
        {
            StopImmediately();
        }
    }
}
