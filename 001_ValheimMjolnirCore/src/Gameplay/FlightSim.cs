/*
 * Advances a flight model one tick at a time: Step takes the current FlightState with inputs,
 * environment and tuning, and returns the updated state for the caller to store and pass into the
 * next Step. Step ages the timers, clears the contact and dispatches on Phase. Powered phases go
 * through StepFlying, which turns input into a commanded speed and heading, smooths velocity with
 * SmoothDamp carries kept on the state, resolves contact and lets SelectBand choose the next
 * phase. Releasing FlightHeld goes through BeginUnpowered into glide, descent and landing assist.
 * Holding it again goes through ResumePowered back into powered flight.
 */
using System;

using static System.Math;

namespace ValheimMjolnir.Core.Gameplay
{
    public static class FlightSim
    {
        /// <summary>
        /// Converts MaxClimbAngle from degrees to radians, since Sin takes radians.
        /// </summary>
        private const float DegreesToRadians = (float)(PI / 180.0);

        #region Basic numeric helpers

        public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);

        public static float Clamp(float value, float minimum, float maximum)
            => value < minimum ? minimum : (value > maximum ? maximum : value);

        /// <summary>
        /// Moves current toward target by at most maximumDelta and never overshoots. For example,
        /// current 2, target 10 and delta 3 give 5, while current 9 gives exactly 10.
        /// </summary>
        public static float MoveTowards(float current, float target, float maximumDelta)
        {
            // A zero or negative step leaves the value unchanged rather than moving it away from
            // target.
            if (maximumDelta <= 0f) return current;
            float delta = target - current;
            if (Abs(delta) <= maximumDelta) return target;
            return current + Sign(delta) * maximumDelta;
        }

        /// <summary>
        /// Unity-equivalent critically damped spring. Carry must be preserved by the caller.
        /// </summary>
        public static float SmoothDamp(float current, float target, ref float carry,
            float smoothTime, float dt)
        {
            // smoothTime is floored at 0.0001 so the division stays finite. A smoothTime of 0.2
            // gives a frequency of 10.
            float angularFrequency = 2f / Max(0.0001f, smoothTime);
            float omega = angularFrequency * dt;
            // The polynomial is the usual approximation of exp(-omega), used as the per-step decay
            // factor.
            float falloff = 1f / (1f + omega + 0.48f * omega * omega + 0.235f * omega * omega * omega);
            float offset = current - target;
            // carry is updated in place and acts as the spring's velocity. Passing a fresh or
            // different variable each tick restarts the smoothing.
            float temporary = (carry + angularFrequency * offset) * dt;
            carry = (carry - angularFrequency * temporary) * falloff;
            return target + (offset + temporary) * falloff;
        }

        /// <summary>
        /// Applies the same math as the scalar overload to whole vectors. StepFlying uses it for
        /// horizontal velocity, with the carry stored in state.HorizontalCarry.
        /// </summary>
        public static FlightVector SmoothDamp(FlightVector current, FlightVector target,
            ref FlightVector carry, float smoothTime, float dt)
        {
            float angularFrequency = 2f / Max(0.0001f, smoothTime);
            float omega = angularFrequency * dt;
            float falloff = 1f / (1f + omega + 0.48f * omega * omega + 0.235f * omega * omega * omega);
            FlightVector offset = current - target;
            FlightVector temporary = (carry + offset * angularFrequency) * dt;
            carry = (carry - temporary * angularFrequency) * falloff;
            return target + (offset + temporary) * falloff;
        }

        #endregion

        #region Intent and entry primitives

        /// <summary>
        /// Returns a unit horizontal direction to steer relative to. The camera's flattened forward
        /// is used when its length exceeds 0.08, meaning the camera is not pointing almost straight
        /// up or down. Otherwise it falls back to the current heading, and then to
        /// FlightVector.Forward.
        /// </summary>
        public static FlightVector YawBasis(FlightVector cameraForward, FlightVector currentHeading)
        {
            FlightVector horiz = cameraForward.Horizontal;
            if (horiz.SqrMagnitude > 0.08f * 0.08f) return horiz.Normalized;
            FlightVector fallback = currentHeading.Horizontal.Normalized;
            return fallback.SqrMagnitude > 1e-6f ? fallback : FlightVector.Forward;
        }

        public static FlightVector DesiredDirection(in FlightInputs inputs, FlightVector heading, in FlightTuning tuning)
        {
            FlightVector forward = YawBasis(inputs.CameraForward, heading);
            // right is Up crossed with forward, so strafe input acts perpendicular to the yaw
            // basis.
            FlightVector right = FlightVector.Cross(FlightVector.Up, forward).Normalized;
            // StrafeAuthority scales strafe before the sum is normalized, so it changes the angle
            // of the mix rather than its length. Forward 1, strafe 1 and authority 0.5 point about
            // 26.6 degrees off forward.
            FlightVector raw = forward * Clamp(inputs.Forward, -1f, 1f)
                + right * (Clamp(inputs.Strafe, -1f, 1f) * tuning.StrafeAuthority);
            // The result is either a unit vector or zero, and callers test its SqrMagnitude to
            // decide whether there is a direction.
            return raw.SqrMagnitude > 1e-6f ? raw.Normalized : FlightVector.Zero;
        }

        /// <summary>
        /// An explicit vertical axis wins. Without one, camera pitch beyond PitchDeadzone is
        /// rescaled to start at zero outside the deadzone and capped at sin(MaxClimbAngle). Only
        /// positive forward input scales it, so looking up without moving forward gives no climb.
        /// With deadzone 0.1, pitch 0.55, a 30 degree cap, forward 1 and VerticalIntentSpeed 8, the
        /// result is 0.5 × 1 × 8 = 4.
        /// </summary>
        public static float VerticalIntent(in FlightInputs inputs, in FlightTuning tuning)
        {
            float axis = Clamp(inputs.Vertical, -1f, 1f);
            if (Abs(axis) > 0.001f) return axis * tuning.VerticalIntentSpeed;

            FlightVector look = inputs.CameraForward.Normalized;
            float pitch = look.SqrMagnitude > 1e-6f ? look.Y : 0f;
            if (Abs(pitch) <= tuning.PitchDeadzone) return 0f;
            float normalized = Sign(pitch) * ((Abs(pitch) - tuning.PitchDeadzone)
                / Max(0.0001f, 1f - tuning.PitchDeadzone));
            float maximumSlope = (float)Sin(tuning.MaxClimbAngle * DegreesToRadians);
            float slope = Clamp(normalized, -maximumSlope, maximumSlope);
            return slope * Clamp01(Max(0f, inputs.Forward)) * tuning.VerticalIntentSpeed;
        }

        /// <summary>
        /// Smoothstep ease that rises from AccelCurveFloor at rest to 1 at full speed. Floor 0.4 at
        /// speed01 0.5 gives ease 0.5 and a result of 0.7.
        /// </summary>
        public static float AccelCurve(float speed01, in FlightTuning tuning)
        {
            float x = Clamp01(speed01);
            float ease = x * x * (3f - 2f * x);
            return tuning.AccelCurveFloor + (1f - tuning.AccelCurveFloor) * ease;
        }

        /// <summary>
        /// Braking or having no desired direction asks for a full stop. Otherwise sprint picks
        /// SprintSpeed over CruiseSpeed.
        /// </summary>
        public static float TargetSpeed(in FlightInputs inputs, in FlightTuning tuning, bool hasDirection)
        {
            if (inputs.Brake || !hasDirection) return 0f;
            return inputs.Sprint ? tuning.SprintSpeed : tuning.CruiseSpeed;
        }

        /// <summary>
        /// Chooses among four cases in order. With no desired direction, speed decays exponentially
        /// by MomentumDrag. With a direction opposing heading (negative dot) above
        /// ReverseThreshold, the speed brakes at BrakeAccel and reversing is flagged. Above the
        /// target, it brakes toward the target. Otherwise it accelerates with MaxAccel scaled by
        /// AccelCurve. MomentumDrag 1 over dt 0.5 keeps about 61 percent of speed.
        /// </summary>
        public static float AdvanceCommandedSpeed(float commandedSpeed, FlightVector desired,
            FlightVector heading, float targetSpeed, in FlightTuning tuning, float dt, out bool reversing)
        {
            reversing = false;
            float speed = Max(0f, commandedSpeed);
            if (desired.SqrMagnitude < 1e-6f) return speed * (float)Exp(-tuning.MomentumDrag * dt);
            if (FlightVector.Dot(desired, heading) < 0f && speed > tuning.ReverseThreshold)
            {
                reversing = true;
                return Max(0f, speed - tuning.BrakeAccel * dt);
            }
            if (targetSpeed < speed) return MoveTowards(speed, targetSpeed, tuning.BrakeAccel * dt);
            float curve = AccelCurve(Clamp01(speed / Max(1f, tuning.SprintSpeed)), in tuning);
            return MoveTowards(speed, targetSpeed, tuning.MaxAccel * curve * dt);
        }

        /// <summary>
        /// Lateral acceleration equals speed times turn rate, so the rate is LatAccelLimit divided
        /// by speed, then clamped. Speed is floored at 0.5 to keep near-zero speeds finite. A limit
        /// of 20 at speed 10 gives 2 before clamping.
        /// </summary>
        public static float MaxTurnRate(float speed, in FlightTuning tuning)
            => Clamp(tuning.LatAccelLimit / Max(0.5f, speed),
                tuning.MinTurnRate, tuning.MaxTurnRate);

        /// <summary>
        /// Turn radius is speed divided by the allowed turn rate, with the rate floored above zero.
        /// </summary>
        public static float TurnRadius(float speed, in FlightTuning tuning)
            => Max(0f, speed) / Max(0.0001f, MaxTurnRate(speed, in tuning));

        /// <summary>
        /// Spring-damper solve. Returns vertical acceleration.
        /// </summary>
        public static float HoverAcceleration(float altitudeError, float verticalVelocity, in FlightTuning tuning)
        {
            // Critically damped spring with stiffness omega² and damping 2·omega. A positive
            // altitude error pushes upward, and existing vertical velocity is resisted.
            float omega = Max(0.1f, tuning.HoverFrequency);
            return omega * omega * altitudeError - 2f * omega * verticalVelocity;
        }

        /// <summary>
        /// Exponential fade of pull strength per tick, with strength first clamped to the 0 to 1
        /// range.
        /// </summary>
        public static float DecayPull(float strength, in FlightTuning tuning, float dt)
            => Clamp01(strength) * (float)Exp(-tuning.PullDecay * dt);

        /// <summary>
        /// Interpolates between PullAccelMin and PullAccelMax by charge, then scales by strength.
        /// Charge 0.5 between 10 and 30 gives 20, and strength 0.5 halves that to 10.
        /// </summary>
        public static float PullAcceleration(float charge, float strength, in FlightTuning tuning)
            => (tuning.PullAccelMin + (tuning.PullAccelMax - tuning.PullAccelMin) * Clamp01(charge))
                * Clamp01(strength);

        /// <summary>
        /// Same interpolation as PullAcceleration, applied to the extra target speed a pull grants.
        /// </summary>
        public static float PullSpeedBonus(float charge, float strength, in FlightTuning tuning)
            => (tuning.PullSpeedMin + (tuning.PullSpeedMax - tuning.PullSpeedMin) * Clamp01(charge))
                * Clamp01(strength);

        /// <summary>
        /// Kinematic stopping distance v²/(2a), clamped to the probe range. Speed 20 with
        /// BrakeAccel 10 gives 20 before clamping.
        /// </summary>
        public static float StoppingDistance(float speed, in FlightTuning tuning)
        {
            float s = Max(0f, speed);
            return Clamp(s * s / (2f * Max(0.1f, tuning.BrakeAccel)), tuning.MinProbe, tuning.MaxProbe);
        }

        #endregion

        #region Contact and surface helpers

        /// <summary>
        /// Checks run in order. Near-zero speed or a degenerate normal gives None. Descending onto
        /// an upward-facing surface with normal Y above 0.55 gives Ground. A shallow approach or a
        /// large sliding component gives Glancing. A slow hit gives Obstruction. Only a fast hit
        /// within 1.5 × MinProbe is Direct, and anything else falls back to Glancing.
        /// </summary>
        public static FlightContact Classify(FlightVector velocity, FlightVector surfaceNormal,
            float distance, bool descending, in FlightTuning tuning)
        {
            float speed = velocity.Magnitude;
            FlightVector normal = surfaceNormal.Normalized;
            if (speed < 0.05f || normal.SqrMagnitude < 1e-6f) return FlightContact.None;
            if (descending && normal.Y > 0.55f) return FlightContact.Ground;
            // The angle is zero for a head-on hit, because -normal points into the surface.
            float angle = FlightVector.Angle(velocity, -normal);
            FlightVector slide = FlightVector.ProjectOnPlane(velocity, normal);
            if (angle > tuning.GlanceAngle || slide.Magnitude > speed * tuning.GlanceKeep)
                return FlightContact.Glancing;
            if (speed <= tuning.ObstructionSpeed) return FlightContact.Obstruction;
            return speed >= tuning.HardCollisionSpeed && distance <= tuning.MinProbe * 1.5f
                ? FlightContact.Direct : FlightContact.Glancing;
        }

        /// <summary>
        /// Frame-rate-independent blend. Damping 5 over dt 0.1 covers about 39 percent of the gap.
        /// Negative damping or dt gives alpha 0, which returns current unchanged.
        /// </summary>
        public static float ExponentialApproach(float current, float target, float damping, float dt)
        {
            float alpha = 1f - (float)Exp(-Max(0f, damping) * Max(0f, dt));
            return current + (target - current) * alpha;
        }

        /// <summary>
        /// Landing assist applies only when not climbing faster than 0.5. It also needs the body to
        /// be grounded, or to have a valid landing surface within LandingProbe below.
        /// </summary>
        public static bool ShouldAssist(in FlightState state, in FlightEnvironment environment, in FlightTuning tuning)
            => state.Velocity.Y <= 0.5f
               && (environment.Grounded
                   || (environment.HasGround && environment.ValidLandingSurface
                       && environment.GroundDistance <= tuning.LandingProbe));

        public static float YawRate(float speed01, in FlightTuning tuning)
            => tuning.YawRateLow + (tuning.YawRateHigh - tuning.YawRateLow) * Clamp01(speed01);

        /// <summary>
        /// Lateral acceleration is normalized to the -1 to 1 range against LatAccelLimit, then
        /// scaled by MaxBankDegrees and a factor that grows from 0.45 at rest to 1 at full speed.
        /// Half the limit at rest gives 0.225 × MaxBankDegrees.
        /// </summary>
        public static float BankDegrees(float lateralAccel, float speed01, in FlightTuning tuning)
            => Clamp(lateralAccel / Max(0.1f, tuning.LatAccelLimit), -1f, 1f)
                * tuning.MaxBankDegrees * (0.45f + 0.55f * Clamp01(speed01));

        /// <summary>
        /// Re-entering the current phase is a no-op, so PhaseTime keeps accumulating. LandingAssist
        /// resets the settle flag and ground-contact timer, and Grounded marks the landing as
        /// settled.
        /// </summary>
        public static FlightState EnterPhase(FlightState state, FlightPhase phase)
        {
            if (state.Phase == phase) return state;
            state.Phase = phase;
            state.PhaseTime = 0f;
            if (phase == FlightPhase.LandingAssist)
            {
                state.LandingSettled = false;
                state.GroundContactTime = 0f;
            }
            else if (phase == FlightPhase.Grounded)
            {
                state.LandingSettled = true;
            }
            return state;
        }

        #endregion

        /// <summary>
        /// A zero direction falls back to the current heading. Strength starts at 1 and is decayed
        /// each tick by StepFlying until it falls below PullSpentThreshold.
        /// </summary>
        public static FlightState CommitPull(FlightState state, FlightVector direction, float charge)
        {
            FlightVector normalized = direction.Normalized;
            state.PullDirection = normalized.SqrMagnitude > 1e-6f ? normalized : state.Heading;
            state.PullCharge = Clamp01(charge);
            state.PullStrength = 1f;
            return EnterPhase(state, FlightPhase.Pulling);
        }

        /// <summary>
        /// Clears pull values in any phase, but changes phase only when currently Pulling, moving
        /// it to Cruise.
        /// </summary>
        public static FlightState CancelPull(FlightState state)
        {
            state.PullStrength = 0f;
            state.PullCharge = 0f;
            return state.Phase == FlightPhase.Pulling ? EnterPhase(state, FlightPhase.Cruise) : state;
        }

        /// <summary>
        /// PhaseTime is advanced by Step and reset by EnterPhase, so this measures time since the
        /// windup began.
        /// </summary>
        public static bool SlamWindupComplete(in FlightState state, in FlightTuning tuning)
            => state.Phase == FlightPhase.SlamWindup && state.PhaseTime >= tuning.SlamWindupSeconds;

        public static bool CancelledDescentLanded(in FlightState state, in FlightEnvironment environment,
            in FlightTuning tuning)
            => state.Phase == FlightPhase.Cancelled && environment.Grounded
               && state.Velocity.Horizontal.Magnitude <= tuning.GroundedReleaseSpeed;

        #region Simulation tick

        /// <summary>
        /// dt is floored so the divisions by dt in StepFlying stay finite. Contact is cleared every
        /// tick so it reports only this tick's ResolveContact result. Inactive still ages the
        /// timers before returning. Phases not listed here fall through to StepFlying.
        /// </summary>
        public static FlightState Step(FlightState state, in FlightInputs inputs,
            in FlightEnvironment environment, in FlightTuning tuning, float dt, float altitude)
        {
            float clampedDelta = Max(0.0001f, dt);
            state.PhaseTime += clampedDelta;
            state.RecontactTimer = Max(0f, state.RecontactTimer - clampedDelta);
            state.HoverPhase += tuning.HoverSwayRate * clampedDelta;
            state.Contact = FlightContact.None;
            switch (state.Phase)
            {
                case FlightPhase.Inactive: return state;
                case FlightPhase.SlamWindup: return StepSlamWindup(state, in tuning, clampedDelta);
                case FlightPhase.Cancelled: return StepCancelled(state, in tuning, clampedDelta);
                case FlightPhase.MomentumGlide:
                case FlightPhase.ControlledDescent:
                case FlightPhase.LandingAssist:
                    return StepUnpowered(state, in inputs, in environment, in tuning, clampedDelta, altitude);
                case FlightPhase.Grounded:
                    return StepGrounded(state, in tuning);
                case FlightPhase.Entering:
                    return StepEntering(state, in inputs, in environment, in tuning, clampedDelta, altitude);
                default:
                    return StepFlying(state, in inputs, in environment, in tuning, clampedDelta, altitude);
            }
        }

        /// <summary>
        /// Releasing flight during entry drops straight into unpowered flight. Otherwise the body
        /// rises toward 0.35 × EntryAccel, or holds level when Headroom is below EntryHeadroom.
        /// Horizontal velocity is capped at MaxEntryCarry.
        /// </summary>
        private static FlightState StepEntering(FlightState state, in FlightInputs inputs,
            in FlightEnvironment environment, in FlightTuning tuning, float dt, float altitude)
        {
            if (!inputs.FlightHeld) return StepUnpowered(BeginUnpowered(state, in tuning), in inputs, in environment, in tuning, dt, altitude);
            bool tooLow = environment.Headroom < tuning.EntryHeadroom;
            float targetVy = tooLow ? 0f : tuning.EntryAccel * 0.35f;
            float newVy = MoveTowards(state.Velocity.Y, targetVy, tuning.EntryAccel * dt);
            FlightVector carry = FlightVector.ClampMagnitude(state.Velocity.Horizontal, tuning.MaxEntryCarry);
            state.Velocity = (carry + FlightVector.Up * newVy);
            state.CommandedSpeed = carry.Magnitude;
            state.Speed01 = Clamp01(state.CommandedSpeed / Max(1f, tuning.SprintSpeed));
            state.Climb01 = Clamp(newVy / Max(1f, tuning.VerticalIntentSpeed), -1f, 1f);
            // Entry keeps waiting while ground is closer than EntryClearance or the pose is not
            // ready. When headroom is too small it exits at once instead of waiting.
            if (((environment.HasGround && environment.GroundDistance < tuning.EntryClearance)
                || !environment.PoseReady) && !tooLow)
            {
                return state;
            }
            // Latches the hover altitude at the exit height, then picks Cruise or Hover from the
            // carried speed.
            state.HoverAltitude = altitude;
            return EnterPhase(state, state.CommandedSpeed >= tuning.HoverExitSpeed
                ? FlightPhase.Cruise : FlightPhase.Hover);
        }

        private static FlightState StepFlying(FlightState state, in FlightInputs inputs,
            in FlightEnvironment environment, in FlightTuning tuning, float dt, float altitude)
        {
            FlightVector desired = DesiredDirection(in inputs, state.Heading, in tuning);
            bool hasDirection = desired.SqrMagnitude > 1e-6f;

            // Releasing flight hands this tick to the unpowered path, after BeginUnpowered has
            // reset the carries and picked a glide phase.
            if (!inputs.FlightHeld) return StepUnpowered(BeginUnpowered(state, in tuning), in inputs, in environment, in tuning, dt, altitude);
            state.Gliding = false;

            // Pull strength fades each tick. Once at or below PullSpentThreshold it is zeroed, so
            // the pull ends cleanly rather than trailing off.
            state.PullStrength = DecayPull(state.PullStrength, in tuning, dt);
            bool pulling = state.PullStrength > tuning.PullSpentThreshold;
            if (!pulling) state.PullStrength = 0f;
            float pullBonus = pulling ? PullSpeedBonus(state.PullCharge, state.PullStrength, in tuning) : 0f;
            float pullAccel = pulling ? PullAcceleration(state.PullCharge, state.PullStrength, in tuning) : 0f;

            // The Braking phase forces a target of zero until SelectBand moves out of it.
            float target = state.Phase == FlightPhase.Braking || inputs.Brake
                ? 0f : TargetSpeed(in inputs, in tuning, hasDirection);
            // A pull lifts the target to at least CruiseSpeed, then adds the bonus on top.
            if (pulling) target = Max(target, tuning.CruiseSpeed) + pullBonus;

            float previousSpeed = state.CommandedSpeed;
            bool reversing;
            state.CommandedSpeed = AdvanceCommandedSpeed(state.CommandedSpeed, desired,
                state.Heading, target, in tuning, dt, out reversing);

            // While pulling, steering follows the pull's horizontal direction rather than input.
            // With neither, the current heading keeps Steering01 at zero.
            FlightVector steerTarget = pulling ? state.PullDirection.Horizontal.Normalized : desired;
            if (steerTarget.SqrMagnitude < 1e-6f) steerTarget = state.Heading;
            // Steering01 reaches 1 at an angle of 75 off the current heading.
            state.Steering01 = Clamp01(FlightVector.Angle(state.Heading, steerTarget) / 75f);
            // While reversing, heading stays fixed and only speed bleeds off, so the body brakes
            // before turning round.
            if (!reversing)
            {
                float maxTurn = pulling ? tuning.PullTurnRate : MaxTurnRate(state.CommandedSpeed, in tuning);
                state.Heading = FlightVector.RotateTowards(state.Heading, steerTarget, maxTurn * dt);
            }

            float intent = VerticalIntent(in inputs, in tuning);
            float targetVy;
            // Altitude hold applies only when idle: no direction, no brake, slower than
            // HoverExitSpeed and negligible vertical intent.
            if (!hasDirection && !inputs.Brake && state.CommandedSpeed < tuning.HoverExitSpeed
                    && Abs(intent) < 0.05f)
            {
                // The hover target bobs by HoverSway on a sine driven by HoverPhase, which Step
                // advances every tick.
                float targetAltitude = state.HoverAltitude + (float)Sin(state.HoverPhase) * tuning.HoverSway;
                // Near the ground the latched altitude is raised to restore clearance. Clearance 3
                // with ground 1 below at altitude 50 latches 52.
                if (environment.HasGround && environment.GroundDistance < tuning.HoverGroundClearance)
                {
                    state.HoverAltitude = altitude + (tuning.HoverGroundClearance - environment.GroundDistance);
                    targetAltitude = state.HoverAltitude;
                }
                // Spring acceleration over one tick gives the target vertical speed, which is
                // smoothed again below.
                targetVy = state.Velocity.Y + HoverAcceleration(targetAltitude - altitude,
                    state.Velocity.Y, in tuning) * dt;
            }
            else
            {
                // Outside hover, the altitude is re-latched every tick, so hovering resumes at the
                // height where motion stopped.
                state.HoverAltitude = altitude;
                targetVy = intent;
            }

            FlightVector targetVelocity = state.Heading * state.CommandedSpeed;
            if (pulling)
            {
                // A pull adds a one-tick push along its direction on top of the commanded
                // velocity, including a vertical share.
                targetVelocity += state.PullDirection.Horizontal.Normalized * (pullAccel * dt);
                targetVy += state.PullDirection.Y * pullAccel * dt;
            }

            FlightVector oldVelocity = state.Velocity;
            // Both carries live on the state, so smoothing persists between ticks. BeginUnpowered
            // and ResumePowered zero them.
            FlightVector newHorizontal = SmoothDamp(oldVelocity.Horizontal, targetVelocity,
                ref state.HorizontalCarry, tuning.HorizontalResponse, dt);
            float newVerticalBase = SmoothDamp(oldVelocity.Y, targetVy,
                ref state.VerticalCarry, tuning.VerticalResponse, dt);
            FlightVector candidate = newHorizontal + FlightVector.Up * newVerticalBase;

            // The change is limited to 3 × MaxAccel per second, and the total to MaxSafeSpeed plus
            // any pull bonus. MaxAccel 20 at dt 0.02 allows at most 1.2 of change per tick.
            FlightVector accel = candidate - oldVelocity;
            accel = FlightVector.ClampMagnitude(accel / dt, tuning.MaxAccel * 3f);
            candidate = FlightVector.ClampMagnitude(oldVelocity + accel * dt, tuning.MaxSafeSpeed + pullBonus);

            // Contact resolution sets the final velocity and may also change heading, commanded
            // speed or phase.
            state = ResolveContact(state, candidate, in environment, in tuning);

            FlightVector right = FlightVector.Cross(FlightVector.Up, state.Heading).Normalized;
            // The lateral part of this tick's acceleration, measured along the new heading's right
            // axis, drives the smoothed bank.
            float rawLateral = FlightVector.Dot(accel, right);
            state.LateralAccel = SmoothDamp(state.LateralAccel, rawLateral, ref state.BankCarry,
                tuning.BankResponse, dt);
            state.Speed01 = Clamp01(state.Velocity.Horizontal.Magnitude / Max(1f, tuning.SprintSpeed));
            state.Bank01 = Clamp(BankDegrees(state.LateralAccel, state.Speed01, in tuning)
                / Max(1f, tuning.MaxBankDegrees), -1f, 1f);
            state.Climb01 = Clamp(state.Velocity.Y / Max(1f, tuning.VerticalIntentSpeed), -1f, 1f);
            // Accel01 is the commanded-speed change as a fraction of the most MaxAccel allows in
            // this tick.
            state.Accel01 = Clamp01(Abs(state.CommandedSpeed - previousSpeed)
                / Max(0.001f, tuning.MaxAccel * dt));
            // SelectBand runs last so it sees contact results, and it leaves glide, descent,
            // cancelled and windup phases untouched.
            return SelectBand(state, in inputs, in tuning, pulling, hasDirection, reversing);
        }

        /// <summary>
        /// Cancels any pull and clears the powered carries so they do not leak into the glide.
        /// Velocity is scaled by MomentumRetention and heading follows the remaining horizontal
        /// velocity. Speed above ControlledDescentSpeed glides, and anything slower descends.
        /// </summary>
        private static FlightState BeginUnpowered(FlightState state, in FlightTuning tuning)
        {
            state = CancelPull(state);
            state.Gliding = true;
            state.LandingSettled = false;
            state.GroundContactTime = 0f;
            state.HorizontalCarry = FlightVector.Zero;
            state.VerticalCarry = 0f;
            float retention = Clamp01(tuning.MomentumRetention);
            state.Velocity = state.Velocity * retention;
            state.CommandedSpeed = state.Velocity.Horizontal.Magnitude;
            if (state.Velocity.Horizontal.SqrMagnitude > 1e-6f)
                state.Heading = state.Velocity.Horizontal.Normalized;
            return EnterPhase(state, state.CommandedSpeed > tuning.ControlledDescentSpeed
                ? FlightPhase.MomentumGlide : FlightPhase.ControlledDescent);
        }

        /// <summary>
        /// Picks up powered flight from the current velocity with fresh carries. Hover altitude is
        /// latched at the current height. Slow speeds hover, and sprinting at or above
        /// HighSpeedEnter goes straight to HighSpeed.
        /// </summary>
        private static FlightState ResumePowered(FlightState state, in FlightInputs inputs,
            in FlightTuning tuning, float altitude)
        {
            state.Gliding = false;
            state.LandingSettled = false;
            state.GroundContactTime = 0f;
            state.HorizontalCarry = FlightVector.Zero;
            state.VerticalCarry = 0f;
            state.HoverAltitude = altitude;
            state.CommandedSpeed = state.Velocity.Horizontal.Magnitude;
            if (state.Velocity.Horizontal.SqrMagnitude > 1e-6f)
                state.Heading = state.Velocity.Horizontal.Normalized;
            FlightPhase phase = state.CommandedSpeed < tuning.HoverExitSpeed
                ? FlightPhase.Hover
                : (inputs.Sprint
                    && state.CommandedSpeed >= tuning.HighSpeedEnter
                    ? FlightPhase.HighSpeed : FlightPhase.Cruise);
            return EnterPhase(state, phase);
        }

        /// <summary>
        /// Holding flight resumes powered flight and runs StepFlying within the same tick.
        /// Otherwise the landing assist test runs every tick, and leaving its conditions drops back
        /// to glide or descent by speed.
        /// </summary>
        private static FlightState StepUnpowered(FlightState state, in FlightInputs inputs,
            in FlightEnvironment environment, in FlightTuning tuning, float dt, float altitude)
        {
            if (inputs.FlightHeld) return StepFlying(ResumePowered(state, in inputs, in tuning, altitude), in inputs, in environment, in tuning, dt, altitude);

            state.Gliding = true;
            if (ShouldAssist(in state, in environment, in tuning))
            {
                state = EnterPhase(state, FlightPhase.LandingAssist);
            }
            else if (state.Phase == FlightPhase.LandingAssist)
            {
                state = EnterPhase(state, state.Velocity.Horizontal.Magnitude
                    > tuning.ControlledDescentSpeed
                    ? FlightPhase.MomentumGlide : FlightPhase.ControlledDescent);
            }
            if (state.Phase == FlightPhase.LandingAssist)
                return StepLandingAssist(state, in environment, in tuning, dt);

            FlightVector before = state.Velocity;
            FlightVector horizontal = before.Horizontal;
            float speed = horizontal.Magnitude;
            // Heading comes from actual velocity, falling back to the stored heading when nearly
            // still.
            FlightVector heading = speed > 0.00001f ? horizontal / speed : state.Heading;

            FlightVector desired = DesiredDirection(in inputs, state.Heading, in tuning);
            // Gliding steers at MaxTurnRate scaled by GlideSteeringStrength clamped to the 0 to 1
            // range, and only once moving faster than 0.05.
            if (desired.SqrMagnitude > 1e-6f && speed > 0.05f)
            {
                float turn = MaxTurnRate(speed, in tuning)
                    * Clamp01(tuning.GlideSteeringStrength) * dt;
                heading = FlightVector.RotateTowards(heading, desired, turn);
            }
            speed *= (float)Exp(-Max(0f, tuning.GlideDrag) * dt);
            horizontal = heading.Normalized * speed;

            // Downward acceleration blends from DescentAcceleration at ControlledDescentSpeed to
            // full glide gravity at CruiseSpeed. With speeds 4 and 14, a speed of 9 sits halfway.
            float fullCurveThreshold = Max(1f, tuning.CruiseSpeed - tuning.ControlledDescentSpeed);
            float full01 = Clamp01((speed - tuning.ControlledDescentSpeed) / fullCurveThreshold);
            float gravity = 9.81f * Max(0f, tuning.GlideGravityMultiplier);
            float downwardAcceleration = tuning.DescentAcceleration
                + (gravity - tuning.DescentAcceleration) * full01;
            float targetDown = -Abs(tuning.MaximumDescentSpeed);
            // Falling faster than MaximumDescentSpeed eases back toward the cap at
            // DescentAcceleration. Otherwise speed builds downward but never past the cap.
            float newVy = before.Y < targetDown
                ? MoveTowards(before.Y, targetDown,
                    Max(0f, tuning.DescentAcceleration) * dt)
                : Max(targetDown,
                    before.Y - Max(0f, downwardAcceleration) * dt);

            FlightVector candidate = horizontal + FlightVector.Up * newVy;
            state = ResolveContact(state, candidate, in environment, in tuning);
            // Contact may have started landing assist or a cancel. Otherwise glide or descent is
            // chosen again from the resolved speed.
            if (state.Phase != FlightPhase.LandingAssist && state.Phase != FlightPhase.Cancelled)
                state = EnterPhase(state, state.Velocity.Horizontal.Magnitude > tuning.ControlledDescentSpeed
                    ? FlightPhase.MomentumGlide : FlightPhase.ControlledDescent);
            return UpdateUnpoweredTelemetry(state, before, desired, in tuning, dt);
        }

        /// <summary>
        /// Drag adds 0.35 × LandingAssistDamping to GlideDrag. On the ground, the slide is capped
        /// at LandingMaxSlide, vertical speed is dropped, and Grounded follows after
        /// GroundContactConfirmationSeconds of continuous contact.
        /// </summary>
        private static FlightState StepLandingAssist(FlightState state, in FlightEnvironment environment,
            in FlightTuning tuning, float dt)
        {
            FlightVector before = state.Velocity;
            FlightVector horizontal = before.Horizontal;
            float drag = Max(0f, tuning.GlideDrag) + Max(0f, tuning.LandingAssistDamping) * 0.35f;
            horizontal *= (float)Exp(-drag * dt);
            if (environment.Grounded)
            {
                state.GroundContactTime += dt;
                float slide = Min(horizontal.Magnitude, tuning.LandingMaxSlide);
                state.Velocity = horizontal.Normalized * slide;
                state.CommandedSpeed = slide;
                if (state.GroundContactTime >= Max(0f, tuning.GroundContactConfirmationSeconds))
                    state = EnterPhase(state, FlightPhase.Grounded);
                return UpdateUnpoweredTelemetry(state, before, FlightVector.Zero, in tuning, dt);
            }
            // Leaving the ground resets the confirmation timer, so contact must be continuous.
            state.GroundContactTime = 0f;
            // Target sink rate runs from TouchdownVy at the ground up to MaximumSafeLandingSpeed
            // at LandingProbe distance, along a square-root curve. Values 1 and 5 at half the
            // probe give about 3.83.
            float normalizedDistance = Clamp01(environment.GroundDistance / Max(0.05f, tuning.LandingProbe));
            float touchdown = Abs(tuning.TouchdownVy);
            float ceiling = Max(touchdown, Abs(tuning.MaximumSafeLandingSpeed));
            float targetDown = touchdown + (ceiling - touchdown) * (float)Sqrt(normalizedDistance);
            float targetVy = -Max(0.1f, targetDown);
            float newVy = ExponentialApproach(before.Y, targetVy,
                tuning.LandingAssistDamping, dt);
            state = ResolveContact(state, horizontal + FlightVector.Up * newVy,
                in environment, in tuning);
            return UpdateUnpoweredTelemetry(state, before, FlightVector.Zero, in tuning, dt);
        }

        /// <summary>
        /// Keeps only horizontal velocity, capped at LandingMaxSlide, and holds the landing settled
        /// with no climb or glide.
        /// </summary>
        private static FlightState StepGrounded(FlightState state, in FlightTuning tuning)
        {
            FlightVector horizontal = state.Velocity.Horizontal;
            state.Velocity = FlightVector.ClampMagnitude(horizontal, tuning.LandingMaxSlide);
            state.CommandedSpeed = state.Velocity.Magnitude;
            state.Climb01 = 0f;
            state.LandingSettled = true;
            state.Gliding = false;
            return state;
        }

        /// <summary>
        /// Shared by the unpowered paths. Acceleration comes from the velocity change over dt.
        /// Accel01 here is a fraction of MaxAccel per second, and Steering01 is zero without a
        /// desired direction.
        /// </summary>
        private static FlightState UpdateUnpoweredTelemetry(FlightState state, FlightVector previousVelocity,
            FlightVector desired, in FlightTuning tuning, float dt)
        {
            FlightVector horizontal = state.Velocity.Horizontal;
            if (horizontal.SqrMagnitude > 1e-6f) state.Heading = horizontal.Normalized;
            FlightVector accel = (state.Velocity - previousVelocity) / Max(0.0001f, dt);
            FlightVector right = FlightVector.Cross(FlightVector.Up, state.Heading).Normalized;
            state.LateralAccel = SmoothDamp(state.LateralAccel, FlightVector.Dot(accel, right),
                ref state.BankCarry, tuning.BankResponse, dt);
            state.CommandedSpeed = horizontal.Magnitude;
            state.Speed01 = Clamp01(horizontal.Magnitude / Max(1f, tuning.SprintSpeed));
            state.Bank01 = Clamp(BankDegrees(state.LateralAccel, state.Speed01, in tuning)
                / Max(1f, tuning.MaxBankDegrees), -1f, 1f);
            state.Climb01 = Clamp(state.Velocity.Y / Max(1f, tuning.VerticalIntentSpeed), -1f, 1f);
            state.Accel01 = Clamp01(accel.Magnitude / Max(1f, tuning.MaxAccel));
            state.Steering01 = desired.SqrMagnitude > 1e-6f
                ? Clamp01(FlightVector.Angle(state.Heading, desired) / 75f) : 0f;
            return state;
        }

        /// <summary>
        /// Priority runs in order: the listed unpowered and special phases stay as they are, then
        /// pulling, then brake or reverse, then leaving Braking, then speed bands.
        /// </summary>
        private static FlightState SelectBand(FlightState state, in FlightInputs inputs,
            in FlightTuning tuning, bool pulling, bool hasDirection, bool reversing)
        {
            if (state.Phase == FlightPhase.MomentumGlide || state.Phase == FlightPhase.ControlledDescent
                || state.Phase == FlightPhase.LandingAssist || state.Phase == FlightPhase.Grounded
                || state.Phase == FlightPhase.Cancelled || state.Phase == FlightPhase.SlamWindup)
                return state;
            if (pulling) return EnterPhase(state, FlightPhase.Pulling);

            FlightVector horizontal = state.Velocity.Horizontal;
            float speed = horizontal.Magnitude;
            if (inputs.Brake || reversing) return EnterPhase(state, FlightPhase.Braking);

            // Braking ends in Hover below HoverEnterSpeed, or in Cruise once a direction is given.
            // It holds otherwise.
            if (state.Phase == FlightPhase.Braking)
            {
                if (speed < tuning.HoverEnterSpeed) return EnterPhase(state, FlightPhase.Hover);
                if (!hasDirection) return state;
                return EnterPhase(state, FlightPhase.Cruise);
            }

            // Separate enter and exit speeds for Hover and HighSpeed keep the phase from toggling
            // each tick near a single threshold, when they are tuned apart.
            switch (state.Phase)
            {
                case FlightPhase.Pulling:
                    return EnterPhase(state, speed >= tuning.HighSpeedEnter
                        ? FlightPhase.HighSpeed : FlightPhase.Cruise);
                case FlightPhase.Hover:
                    if (speed > tuning.HoverExitSpeed) return EnterPhase(state, FlightPhase.Cruise);
                    break;
                case FlightPhase.Cruise:
                    if (speed < tuning.HoverEnterSpeed && !hasDirection)
                        return EnterPhase(state, FlightPhase.Hover);
                    if (inputs.Sprint && speed >= tuning.HighSpeedEnter) return EnterPhase(state, FlightPhase.HighSpeed);
                    break;
                case FlightPhase.HighSpeed:
                    if (!inputs.Sprint || speed <= tuning.HighSpeedExit)
                        return EnterPhase(state, FlightPhase.Cruise);
                    break;
            }
            return state;
        }

        /// <summary>
        /// Unblocked movement takes the candidate as is. When blocked, the hit is classified with
        /// descending set for a candidate Y below -0.1, and each class handles velocity its own
        /// way.
        /// </summary>
        private static FlightState ResolveContact(FlightState state, FlightVector candidate,
            in FlightEnvironment environment, in FlightTuning tuning)
        {
            if (!environment.Blocked)
            {
                state.Velocity = candidate;
                return state;
            }

            FlightContact contact = Classify(candidate, environment.BlockNormal,
                environment.BlockDistance, candidate.Y < -0.1f, in tuning);
            state.Contact = contact;

            switch (contact)
            {
                case FlightContact.Ground:
                    state.Velocity = candidate;
                    // Ground contact starts landing assist only while gliding, on a slope within
                    // MaximumLandingSlopeDegrees and within LandingProbe.
                    bool landable = FlightVector.Angle(environment.BlockNormal, FlightVector.Up) <= tuning.MaximumLandingSlopeDegrees;
                    if (state.Gliding && landable && environment.BlockDistance <= tuning.LandingProbe)
                        return EnterPhase(state, FlightPhase.LandingAssist);
                    return state;
                case FlightContact.Direct:
                    // A direct hit keeps 15 percent of velocity, zeroes commanded speed and
                    // cancels flight.
                    state.Velocity = candidate * 0.15f;
                    state.CommandedSpeed = 0f;
                    return EnterPhase(state, FlightPhase.Cancelled);
                case FlightContact.Obstruction:
                    // An obstruction slides along the surface at 20 percent of the projected
                    // velocity.
                    state.Velocity = FlightVector.ProjectOnPlane(candidate, environment.BlockNormal) * 0.2f;
                    state.CommandedSpeed = 0f;
                    return state;
                case FlightContact.Glancing:
                    // Within RecontactGrace of a glance off a surface whose normal differs by
                    // under 12, the candidate passes through unchanged, so the same wall does not
                    // deflect the body every tick.
                    if (state.RecontactTimer > 0f && FlightVector.Angle(state.RecontactNormal, environment.BlockNormal) < 12f)
                    {
                        state.Velocity = candidate;
                        return state;
                    }
                    FlightVector slide = FlightVector.ProjectOnPlane(candidate, environment.BlockNormal);
                    state.Velocity = slide;
                    // Commanded speed is capped at the slide speed so the next tick does not
                    // re-accelerate into the wall.
                    state.CommandedSpeed = Min(state.CommandedSpeed, slide.Horizontal.Magnitude);
                    if (slide.Horizontal.SqrMagnitude > 1e-6f) state.Heading = slide.Horizontal.Normalized;
                    state.RecontactTimer = tuning.RecontactGrace;
                    state.RecontactNormal = environment.BlockNormal.Normalized;
                    return state;
                default:
                    state.Velocity = candidate;
                    return state;
            }
        }

        /// <summary>
        /// Falls toward CancelTerminalVy at CancelGravity while horizontal speed brakes at 60
        /// percent of BrakeAccel. The phase stays Cancelled, and CancelledDescentLanded reports
        /// when it has come to rest.
        /// </summary>
        private static FlightState StepCancelled(FlightState state, in FlightTuning tuning, float dt)
        {
            float terminal = -Abs(tuning.CancelTerminalVy);
            float vy = MoveTowards(state.Velocity.Y, terminal, tuning.CancelGravity * dt);
            FlightVector horizontal = state.Velocity.Horizontal;
            horizontal = horizontal.Normalized * MoveTowards(horizontal.Magnitude, 0f, tuning.BrakeAccel * 0.6f * dt);
            state.Velocity = horizontal + FlightVector.Up * vy;
            state.CommandedSpeed = horizontal.Magnitude;
            state.Speed01 = Clamp01(state.CommandedSpeed / Max(1f, tuning.SprintSpeed));
            return state;
        }

        /// <summary>
        /// Over SlamWindupSeconds, t ramps from 0 to 1, and the vertical target scales
        /// SlamDescentSpeed by t. Horizontal speed brakes at full BrakeAccel. Speed01 tracks
        /// vertical speed and Climb01 is pinned at -1.
        /// </summary>
        private static FlightState StepSlamWindup(FlightState state, in FlightTuning tuning, float dt)
        {
            float t = Clamp01(state.PhaseTime / Max(0.01f, tuning.SlamWindupSeconds));
            FlightVector horizontal = state.Velocity.Horizontal;
            horizontal = horizontal.Normalized * MoveTowards(horizontal.Magnitude, 0f, tuning.BrakeAccel * dt);
            float vy = MoveTowards(state.Velocity.Y, tuning.SlamDescentSpeed * t, tuning.MaxAccel * 2f * dt);
            state.Velocity = horizontal + FlightVector.Up * vy;
            state.CommandedSpeed = horizontal.Magnitude;
            state.Speed01 = Clamp01(Abs(vy) / Max(1f, tuning.SprintSpeed));
            state.Climb01 = -1f;
            return state;
        }

        #endregion
    }
}
