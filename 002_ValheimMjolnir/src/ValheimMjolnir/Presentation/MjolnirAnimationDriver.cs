/*
 * Drives a per-player state machine of hammer poses and writes them onto the humanoid rig in
 * LateUpdate, after the Animator has posed the frame. Gameplay code calls the Begin, Update, End
 * and Cancel methods to switch PoseState and stamp stateStarted. Update then advances timers and
 * blend weights (ikBlend, stormBlend, flightWeight and the smoothed flight parameters) and ends
 * timed states. LateUpdate rebinds bones if needed, undoes last frame's offsets and dispatches to
 * one Apply*Pose method. Every bone write goes through RotateLocal or SetBoneWorldRotation, so it
 * is recorded in boneOffsets and can be reverted on the next frame, on cancel or on disable.
 */
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Procedurally animates the player's humanoid bones during Mjölnir throws, recalls,
    /// storm calls, flight and guard. Offsets are applied after the Animator each frame:
    /// the arm uses a two-bone IK toward a target, and other bones receive additive
    /// local rotations that are undone before the next frame.
    /// </summary>
    internal sealed class MjolnirAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize. LateUpdate does nothing until it is set, and the pose methods use it
        /// without further null checks.
        /// </summary>
        private Player player;
        /// <summary>
        /// Cached so Initialize can tell when the Animator found under the player has changed and
        /// the bones must be looked up again.
        /// </summary>
        private Animator animator;
        /// <summary>
        /// Any of these can be null when the rig lacks that humanoid bone or is not humanoid.
        /// RotateLocal skips null bones, while the arm IK needs upper arm, lower arm and hand all
        /// present.
        /// </summary>
        private Transform spine, chest, rightShoulder, rightUpperArm, rightLowerArm, rightHand,
            rightMiddleProximal, leftShoulder, leftUpperArm, hips, leftUpperLeg, rightUpperLeg,
            leftLowerLeg, rightLowerLeg;

        /// <summary>
        /// stateStarted holds Time.time at the last state entry, and every timed phase measures its
        /// age from it.
        /// </summary>
        private PoseState state;
        private MjolnirThrowVariant variant;
        /// <summary>
        /// charge is the 0 to 1 wind-up amount written by SetCharge; BeginCharge and CancelPose
        /// reset it to 0.
        /// </summary>
        private float stateStarted, charge;
        /// <summary>
        /// Ensures TryConsumeReleaseEvent reports a release at most once per RequestRelease.
        /// </summary>
        private bool releaseConsumed;
        /// <summary>
        /// Point the recall, summon and catch poses reach toward. When it is null, ApplyRecallPose
        /// uses a point two metres in front of the player.
        /// </summary>
        private Transform incomingTarget;
        /// <summary>
        /// Every bone this driver has written, with its base and last applied local rotation. Only
        /// RestoreBoneOffsets clears it.
        /// </summary>
        private readonly Dictionary<Transform, BoneOffset> boneOffsets = new Dictionary<Transform, BoneOffset>();

        /// <summary>
        /// Global 0 to 1 weight multiplied into the poses. It moves at 8 per second, so a full
        /// blend in or out takes 0.125 s.
        /// </summary>
        private float ikBlend;
        /// <summary>
        /// Latest requested flight parameters. The flightPose* fields chase them at their own rates
        /// in TickFlightBlend, and flightWeight fades the whole flight pose in or out.
        /// </summary>
        private MjolnirFlightPose flightTarget;
        private Vector3 flightPoseDirection;
        private float flightPoseBank, flightPoseSpeed, flightPoseClimb,
            flightPoseBrake, flightPosePull, flightPoseHover, flightPoseDive,
            flightWeight, flightBlendOutSeconds;
        /// <summary>
        /// stormCharge scales the storm shake and chest bend; stormBlend is the storm pose weight
        /// driven by TickStormBlend.
        /// </summary>
        private float stormCharge, stormBlend;
        /// <summary>
        /// Time stormBlend needs to travel one full unit in the calling and lowering phases.
        /// </summary>
        private const float StormBlendSeconds = 0.26f;
        /// <summary>
        /// Length of the cast phase. Once a cast has lasted this long, TickStormBlend ends the
        /// pose.
        /// </summary>
        private const float StormCastSeconds = 0.50f;
        private const float StormHammerRollDegrees = 0f;
        /// <summary>Wrist roll, in degrees, applied around the forearm during flight.</summary>
        internal static float FlightHammerRollDegrees { get; set; }

        /// <summary>
        /// flightWeight climbs from 0 to 1 over this many seconds.
        /// </summary>
        private const float FlightBlendInSeconds = 0.22f;
        /// <summary>
        /// Turn rate, in degrees per second, of the smoothed flight direction. It is lerped toward
        /// FlightPullLagDegrees as pull rises, so at full pull the pose turns at only 90 degrees
        /// per second.
        /// </summary>
        private const float FlightDirectionLagDegrees = 210f;
        private const float FlightPullLagDegrees = 90f;
        /// <summary>
        /// Created on the first BeginCharge and reused afterwards. It is ticked only during
        /// charge, release, follow-through and throw cancelling.
        /// </summary>
        private MjolnirThrowSpin throwSpin;

        // The held weapon model posed this frame, with its local rotation before and after posing.
        private Transform posedHammerVisual;
        /// <summary>
        /// Restored by RestorePosedHammerVisual only if the model still holds
        /// posedHammerAppliedLocalRotation.
        /// </summary>
        private Quaternion posedHammerBaseLocalRotation = Quaternion.identity;
        private Quaternion posedHammerAppliedLocalRotation = Quaternion.identity;

        /// <summary>
        /// True while a pose is active, and also while ikBlend is still fading out after the pose
        /// ended.
        /// </summary>
        internal bool FitNetworkPose => state != PoseState.None || ikBlend > 0.001f;
        /// <summary>
        /// Returns a model only during the flight states, and only if a hammer model was posed this
        /// frame; otherwise null.
        /// </summary>
        internal Transform FitFlightHeldModel =>
            state == PoseState.Flight || state == PoseState.FlightBlendOut ? posedHammerVisual : null;

        /// <summary>
        /// None means no pose is running, although ikBlend may still be fading toward zero.
        /// </summary>
        private enum PoseState { None, Charging, Releasing, ThrowCancelling, FollowThrough, Recalling, Catching,
            Summoning, Flight, FlightBlendOut, StormCalling, StormCasting, StormLowering, Guard }

        internal bool IsStormCalling => state == PoseState.StormCalling;
        internal float FlightPoseWeight => flightWeight;
        internal Vector3 HandPosition
        {
            get
            {
                // Without a right hand bone, it estimates the hand as the eye point shifted 0.35 m
                // right and 0.30 m down.
                return rightHand != null
                    ? rightHand.position
                    : player.GetEyePoint() + player.transform.right * 0.35f - Vector3.up * 0.30f;
            }
        }

        /// <summary>World rotation of the right hand bone, or the player's rotation when
        /// the rig has no such bone.</summary>
        internal Quaternion HandRotation =>
            rightHand != null ? rightHand.rotation : player.transform.rotation;

        /// <summary>
        /// The Unity bool conversion also rejects a destroyed model, which falls back to the hand
        /// rotation.
        /// </summary>
        internal Quaternion HammerRotation =>
            posedHammerVisual != null && posedHammerVisual ? posedHammerVisual.rotation : HandRotation;
        /// <summary>
        /// Becomes true 0.12 s after entering Recalling or Summoning. Because repeated BeginRecall
        /// calls keep stateStarted, retargeting does not restart this delay.
        /// </summary>
        internal bool CatchReady =>
            (state == PoseState.Recalling
             || state == PoseState.Summoning)
            && Time.time - stateStarted >= 0.12f;

        /// <summary>
        /// Reuses the player's existing driver or adds one. It always calls Initialize, so a
        /// changed rig is rebound.
        /// </summary>
        internal static MjolnirAnimationDriver GetOrCreate(Player owner)
        {
            MjolnirAnimationDriver driver = owner.GetComponent<MjolnirAnimationDriver>();
            if (driver == null)
            {
                driver = owner.gameObject.AddComponent<MjolnirAnimationDriver>();
            }

            driver.Initialize(owner);
            return driver;
        }

        internal void Initialize(Player owner)
        {
            player = owner;
            Animator found = owner.GetComponentInChildren<Animator>();
            // Initialize also runs every LateUpdate, so this early return keeps bone lookups to
            // the frames where the Animator actually changed.
            if (animator == found)
            {
                return;
            }

            // Offsets recorded against the old rig's bones are reverted and cleared before
            // rebinding, so boneOffsets never mixes bones from two rigs.
            RestoreBoneOffsets();
            animator = found;
            if (animator == null || !animator.isHuman)
            {
                // With no humanoid Animator every bone is null, so all poses reduce to no-ops.
                spine = chest = rightShoulder = rightUpperArm = rightLowerArm = rightHand = null;
                rightMiddleProximal = leftShoulder = leftUpperArm = hips = leftUpperLeg = rightUpperLeg = leftLowerLeg = rightLowerLeg = null;
                return;
            }

            // Optional humanoid bones such as Chest or the shoulders can come back null; those
            // poses then skip that bone.
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            rightShoulder = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
            rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            rightMiddleProximal = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            leftShoulder = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            leftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            leftUpperLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            rightUpperLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            leftLowerLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            rightLowerLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
        }

        /// <summary>
        /// Enters Charging from any state and resets charge and the release flag before starting
        /// the throw spin.
        /// </summary>
        internal void BeginCharge(MjolnirThrowVariant throwVariant, MjolnirConfig config)
        {
            variant = throwVariant;
            state = PoseState.Charging;
            stateStarted = Time.time;
            releaseConsumed = false;
            charge = 0f;
            if (throwSpin == null)
            {
                throwSpin = new MjolnirThrowSpin();
            }

            throwSpin.Begin(player, config);
        }

        internal void SetCharge(ThrowProfile profile)
        {
            // Overcharge adds a little on top of the normalized charge. For example,
            // NormalizedCharge 0.9 with Overcharge 2 gives 0.9 + 0.16 = 1.06, which is clamped to
            // 1.
            charge = Mathf.Clamp01(profile.NormalizedCharge + profile.Overcharge * 0.08f);
            throwSpin?.SetCharge(profile.NormalizedCharge, profile.Overcharge);
            // The OverchargedThrow tier forces the Storm variant, and any tier other than
            // OverchargedThrow or QuickThrow forces PowerThrow. QuickThrow leaves the variant unchanged.
            if (profile.Tier == ThrowChargeTier.OverchargedThrow)
            {
                variant = MjolnirThrowVariant.Storm;
            }
            else if (profile.Tier != ThrowChargeTier.QuickThrow)
            {
                variant = MjolnirThrowVariant.PowerThrow;
            }
        }

        /// <summary>
        /// The actual release moment comes ReleaseDelay seconds later and is picked up by polling
        /// TryConsumeReleaseEvent.
        /// </summary>
        internal void RequestRelease(MjolnirThrowVariant throwVariant)
        {
            variant = throwVariant;
            state = PoseState.Releasing;
            stateStarted = Time.time;
            releaseConsumed = false;
            throwSpin?.BeginRelease(ReleaseDelay());
        }

        /// <summary>
        /// Returns true exactly once, when Releasing has lasted ReleaseDelay. It then moves to
        /// FollowThrough, which Update ends after 0.42 s.
        /// </summary>
        internal bool TryConsumeReleaseEvent()
        {
            if (state != PoseState.Releasing || releaseConsumed || Time.time - stateStarted < ReleaseDelay())
            {
                return false;
            }

            releaseConsumed = true;
            state = PoseState.FollowThrough;
            stateStarted = Time.time;
            return true;
        }

        /// <summary>
        /// Resets only the spin; the pose state is left to run its follow-through.
        /// </summary>
        internal void CompleteThrowRelease()
        {
            throwSpin?.Reset();
        }

        internal void BeginRecall(Transform target)
        {
            // While already recalling or summoning, only the target changes. stateStarted stays,
            // and Summoning is not downgraded to Recalling.
            if (state == PoseState.Recalling || state == PoseState.Summoning)
            {
                incomingTarget = target;
                return;
            }

            incomingTarget = target;
            state = PoseState.Recalling;
            stateStarted = Time.time;
        }

        /// <summary>
        /// Unlike BeginRecall, this always restarts the state timer.
        /// </summary>
        internal void BeginSummon(Transform target)
        {
            incomingTarget = target;
            state = PoseState.Summoning;
            stateStarted = Time.time;
        }

        /// <summary>
        /// Catching fades the recall pose from full to zero over 0.28 s, after which Update cancels
        /// the pose.
        /// </summary>
        internal void BeginCatch()
        {
            state = PoseState.Catching;
            stateStarted = Time.time;
        }

        /// <summary>Begins the raised storm-calling pose unless it is already running.</summary>
        internal void BeginStormCall()
        {
            if (state != PoseState.StormCalling)
            {
                state = PoseState.StormCalling;
                stateStarted = Time.time;
            }
        }

        /// <summary>
        /// Only stored here; ApplyStormCallPose reads it each frame.
        /// </summary>
        internal void SetStormCharge(float charge01)
        {
            stormCharge = Mathf.Clamp01(charge01);
        }

        /// <summary>
        /// During the cast, stormBlend is pushed toward 1.18 for the first 0.15 s (0.30 × 0.50),
        /// then toward 0. The pose ends at 0.5 s.
        /// </summary>
        internal void BeginStormCast()
        {
            state = PoseState.StormCasting;
            stateStarted = Time.time;
        }

        /// <summary>
        /// Only the calling and casting phases move into lowering, which TickStormBlend cancels
        /// once stormBlend reaches zero.
        /// </summary>
        internal void EndStormCall()
        {
            if (state == PoseState.StormCalling || state == PoseState.StormCasting)
            {
                state = PoseState.StormLowering;
                stateStarted = Time.time;
            }
        }

        /// <summary>
        /// Leaves throw, recall, flight and guard poses untouched.
        /// </summary>
        internal void CancelStormPose()
        {
            if (state == PoseState.StormCalling || state == PoseState.StormCasting || state == PoseState.StormLowering)
            {
                CancelPose();
            }
        }

        /// <summary>Begins the persistent held-weapon flight stance.</summary>
        internal void BeginFlight(Vector3 direction)
        {
            // The smoothed parameters start at zero with hover at 1. The held weight (1 - hover)
            // therefore starts at 0, and the body lean appears only as updates lower hover.
            flightTarget = new MjolnirFlightPose(direction, 0f, 0f, 0f, 0f, 0f, 1f, 0f);
            // A zero or near-zero direction falls back to the player's facing.
            flightPoseDirection = direction.sqrMagnitude > 0.001f
                ? direction.normalized
                : player.transform.forward;
            flightPoseBank = flightPoseSpeed = flightPoseClimb = flightPoseBrake = flightPosePull
                = flightPoseDive = 0f;
            flightPoseHover = 1f;
            flightWeight = 0f;
            flightBlendOutSeconds = 0f;
            state = PoseState.Flight;
            stateStarted = Time.time;
        }

        /// <summary>
        /// Called each frame with the desired pose. From FlightBlendOut or any other state it
        /// re-enters Flight, keeps the current smoothed values and weight, and cancels a pending
        /// blend out.
        /// </summary>
        internal void UpdateFlight(in MjolnirFlightPose pose)
        {
            flightTarget = pose;
            if (state != PoseState.Flight)
            {
                state = PoseState.Flight;
                stateStarted = Time.time;
            }
            flightBlendOutSeconds = 0f;
        }

        internal void BlendOutFlightPose(float seconds)
        {
            // The first call fixes the fade duration, with a minimum of 0.01 s; later calls during
            // the blend out are ignored, and non-flight states ignore it entirely.
            if (state == PoseState.Flight || state == PoseState.FlightBlendOut)
            {
                if (state != PoseState.FlightBlendOut)
                {
                    flightBlendOutSeconds = Mathf.Max(0.01f, seconds);
                    state = PoseState.FlightBlendOut;
                    stateStarted = Time.time;
                }
            }
        }

        internal void CancelFlightPose()
        {
            if (state == PoseState.Flight || state == PoseState.FlightBlendOut)
            {
                CancelPose();
            }
        }

        /// <summary>
        /// Bone and hammer offsets are reverted immediately. ikBlend is not reset, so it keeps
        /// fading from its current value over the following frames.
        /// </summary>
        internal void CancelPose()
        {
            // The spin is reset before the hammer model is restored, so the restore sees the
            // spin's last applied rotation.
            throwSpin?.Reset();
            RestorePosedHammerVisual();
            RestoreBoneOffsets();
            state = PoseState.None;
            charge = 0f;
            releaseConsumed = false;
            flightTarget = default(MjolnirFlightPose);
            flightPoseDirection = Vector3.zero;
            flightPoseBank = flightPoseSpeed = flightPoseClimb = flightPoseBrake = flightPosePull
                = flightPoseHover = flightPoseDive = 0f;
            flightWeight = 0f;
            flightBlendOutSeconds = 0f;
            stormCharge = stormBlend = 0f;
        }

        /// <summary>Backswing-only abort: rewind the held weapon locally instead of snapping
        /// directly to rest. Without an active throw spin this falls through to the
        /// ordinary clear.</summary>
        internal void CancelThrowChargePose()
        {
            if (throwSpin == null || !throwSpin.IsActive || player == null || !player)
            {
                CancelPose();
                return;
            }

            // ThrowCancelling lasts until the spin reports inactive, and Update then cancels the
            // pose. Meanwhile LateUpdate eases the throw pose out over 0.28 s.
            state = PoseState.ThrowCancelling;
            stateStarted = Time.time;
            releaseConsumed = false;
            throwSpin.BeginCancel();
        }

        internal void BeginGuard()
        {
            // Entering guard first clears any other pose, so guard offsets start from clean bones;
            // repeated calls while guarding do nothing.
            if (state != PoseState.Guard)
            {
                CancelPose();
                state = PoseState.Guard;
                stateStarted = Time.time;
            }
        }

        internal void EndGuard()
        {
            if (state == PoseState.Guard)
            {
                CancelPose();
            }
        }

        /// <summary>World positions of the right shoulder, elbow and hand joints.</summary>
        internal bool TryGetArmChain(out Vector3 shoulder, out Vector3 elbow, out Vector3 hand)
        {
            // All three joints are required; otherwise the outputs are zero vectors and the result
            // is false.
            if (rightUpperArm == null || rightLowerArm == null || rightHand == null)
            {
                shoulder = elbow = hand = Vector3.zero;
                return false;
            }

            shoulder = rightUpperArm.position;
            elbow = rightLowerArm.position;
            hand = rightHand.position;
            return true;
        }

        internal Vector3 GetReleaseDirection(Vector3 fallback)
        {
            // A zero fallback yields a zero vector, because Unity normalizes zero to zero.
            return fallback.normalized;
        }

        /// <summary>
        /// Used both for release timing and for easing the Releasing pose in LateUpdate. Every
        /// variant currently maps to 0.12 s.
        /// </summary>
        private float ReleaseDelay()
        {
            switch (variant)
            {
                case MjolnirThrowVariant.Quick: return 0.12f;
                case MjolnirThrowVariant.Airborne: return 0.12f;
                case MjolnirThrowVariant.Sprinting: return 0.12f;
                case MjolnirThrowVariant.Overcharged: return 0.12f;
                default: return 0.12f;
            }
        }

        /// <summary>
        /// Runs before LateUpdate, so a timed state ended here is already None when the same frame
        /// is posed.
        /// </summary>
        private void Update()
        {
            float age = Time.time - stateStarted;
            // FollowThrough ends at 0.42 s and Catching at 0.28 s, matching the durations
            // LateUpdate uses to fade those poses to zero.
            if ((state == PoseState.FollowThrough && age >= 0.42f)
                || (state == PoseState.Catching && age >= 0.28f))
            {
                CancelPose();
            }

            if (state == PoseState.Charging || state == PoseState.Releasing || state == PoseState.FollowThrough
                || state == PoseState.ThrowCancelling)
            {
                throwSpin?.Tick(Time.deltaTime);
                // A cancelling throw ends as soon as the spin has finished rewinding, or at once
                // if there is no spin.
                if (state == PoseState.ThrowCancelling && (throwSpin == null || !throwSpin.IsActive))
                {
                    CancelPose();
                    return;
                }
            }

            // The storm tick can cancel the pose, and running it before the ikBlend update lets
            // the fade-out start in that same frame.
            TickStormBlend();

            if (state != PoseState.None)
            {
                // ikBlend rises toward 1 while any pose is active and falls toward 0 otherwise.
                ikBlend = Mathf.MoveTowards(ikBlend, 1f, Time.deltaTime * 8f);
            }
            else
            {
                ikBlend = Mathf.MoveTowards(ikBlend, 0f, Time.deltaTime * 8f);
            }

            TickFlightBlend();
        }

        private void TickFlightBlend()
        {
            if (state == PoseState.FlightBlendOut)
            {
                // The weight drops at 1/flightBlendOutSeconds per second. With a 0.5 s blend out,
                // weight 1 takes 0.5 s to clear, and weight 0.4 takes 0.2 s.
                flightWeight = Mathf.MoveTowards(flightWeight, 0f,
                    Time.deltaTime / Mathf.Max(0.01f, flightBlendOutSeconds));
                if (flightWeight <= 0.001f)
                {
                    CancelPose();
                }
            }
            else if (state == PoseState.Flight)
            {
                flightWeight = Mathf.MoveTowards(flightWeight, 1f, Time.deltaTime / FlightBlendInSeconds);
                Vector3 target = flightTarget.Direction.sqrMagnitude > 0.001f
                    ? flightTarget.Direction.normalized
                    : player.transform.forward;
                // After a cancel the smoothed direction is zero, so it snaps to the target instead
                // of rotating from a zero vector.
                if (flightPoseDirection.sqrMagnitude < 0.001f)
                {
                    flightPoseDirection = target;
                }
                else
                {
                    // Pull slows the turn. Pull 0.5 gives 150 degrees per second, which is 2.5
                    // degrees per frame at 60 fps.
                    float lag = Mathf.Lerp(FlightDirectionLagDegrees, FlightPullLagDegrees, flightPosePull);
                    flightPoseDirection = Vector3.RotateTowards(
                        flightPoseDirection, target, lag * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
                }

                // Each parameter approaches its target at a fixed rate per second. For example,
                // bank moves 3.4 units per second, so a full swing from -1 to 1 takes about 0.59
                // s.
                flightPoseBank = Mathf.MoveTowards(flightPoseBank, flightTarget.Bank, 3.4f * Time.deltaTime);
                flightPoseSpeed = Mathf.MoveTowards(flightPoseSpeed, flightTarget.Speed01, 2.8f * Time.deltaTime);
                flightPoseClimb = Mathf.MoveTowards(flightPoseClimb, flightTarget.Climb, 3f * Time.deltaTime);
                flightPoseBrake = Mathf.MoveTowards(flightPoseBrake, flightTarget.Brake, 4f * Time.deltaTime);
                flightPosePull = Mathf.MoveTowards(flightPosePull, flightTarget.Pull01, 5f * Time.deltaTime);
                flightPoseHover = Mathf.MoveTowards(flightPoseHover, flightTarget.Hover01, 3.2f * Time.deltaTime);
                flightPoseDive = Mathf.MoveTowards(flightPoseDive, flightTarget.Dive01, 4.5f * Time.deltaTime);
            }
        }

        private void TickStormBlend()
        {
            if (state == PoseState.StormCalling || state == PoseState.StormCasting
                || state == PoseState.StormLowering)
            {
                float age = Time.time - stateStarted;
                float target;
                switch (state)
                {
                    case PoseState.StormCalling: target = 1f; break;
                    // The 1.18 overshoot feeds ApplyStormCallPose, where callExtension uses the
                    // unclamped amount. At 1.18 the arm reaches 0.976 of its length instead of
                    // 0.94.
                    case PoseState.StormCasting: target = age < StormCastSeconds * 0.30f ? 1.18f : 0f; break;
                    default: target = 0f; break;
                }
                // The cast moves at about 5.5 units per second (1/0.182), while the other storm
                // phases move at about 3.85 (1/0.26).
                float duration = state == PoseState.StormCasting
                    ? 0.182f
                    : StormBlendSeconds;
                stormBlend = Mathf.MoveTowards(stormBlend, target,
                    Time.deltaTime / Mathf.Max(0.01f, duration));

                // Lowering ends when the blend reaches zero, and casting ends by time at 0.5 s
                // whatever the blend. Calling never ends itself.
                bool terminalTargetReached = state == PoseState.StormLowering
                    ? stormBlend <= 0.001f
                    : state == PoseState.StormCasting && age >= StormCastSeconds;
                if (terminalTargetReached)
                {
                    CancelPose();
                }
            }
            else
            {
                // Outside the storm states, any leftover storm blend decays toward zero.
                stormBlend = Mathf.MoveTowards(stormBlend, 0f, Time.deltaTime / StormBlendSeconds);
            }
        }

        /// <summary>Keeps the additive rotations from accumulating frame over frame. A bone
        /// that still holds the rotation this driver last applied is reset to its base, while
        /// a bone the Animator has rewritten since adopts that new value as its base.</summary>
        private void PrepareBonesForIK()
        {
            foreach (KeyValuePair<Transform, BoneOffset> entry in boneOffsets)
            {
                Transform bone = entry.Key;
                BoneOffset offset = entry.Value;
                // Destroyed bones and entries that were never applied are skipped.
                if (bone == null || !offset.HasLocalValue)
                {
                    continue;
                }

                if (Quaternion.Angle(bone.localRotation, offset.AppliedLocalRotation) <= 0.05f)
                {
                    bone.localRotation = offset.BaseLocalRotation;
                }
                else
                {
                    // The Animator's new value stays on the bone, and the offset applied later
                    // this frame is composed on top of it.
                    offset.BaseLocalRotation = bone.localRotation;
                }
            }
        }

        private void LateUpdate()
        {
            if (player == null || !player)
            {
                return;
            }

            // Picks up a changed rig before anything is written; when the Animator is unchanged
            // this only reassigns player.
            Initialize(player);
            // Both restores run even with no active pose, so offsets from the last posed frame are
            // removed once the pose ends.
            RestorePosedHammerVisual();
            PrepareBonesForIK();
            // Once idle and fully faded, bones are left exactly as the Animator wrote them.
            if (state == PoseState.None && ikBlend <= 0.001f)
            {
                return;
            }

            switch (state)
            {
                case PoseState.Charging:
                    // The wind-up grows from 0.28 with no charge to 1 at full charge.
                    ApplyThrowPose(Mathf.Lerp(0.28f, 1f, charge));
                    break;
                case PoseState.Releasing:
                    float normalized = Mathf.Clamp01((Time.time - stateStarted) / Mathf.Max(0.01f, ReleaseDelay()));
                    float eased = normalized * normalized * (3f - 2f * normalized);
                    float start = Mathf.Lerp(0.28f, 1f, charge);
                    // Smoothstep from -start to 1 over ReleaseDelay. With charge 0.5, start is
                    // 0.64; at the midpoint eased is 0.5 and amount is 0.18. The sign flips
                    // partway, which mirrors the spine and chest twist through the throw.
                    ApplyThrowPose(Mathf.Lerp(-start, 1f, eased));
                    break;
                case PoseState.ThrowCancelling:
                    float cancel = Mathf.Clamp01((Time.time - stateStarted) / 0.28f);
                    float release = 1f - cancel * cancel * (3f - 2f * cancel);
                    // Holds the charged shape while poseBlend falls from 1 to 0 by smoothstep over
                    // 0.28 s; at 0.14 s it is 0.5.
                    ApplyThrowPose(Mathf.Lerp(0.28f, 1f, charge), release);
                    break;
                case PoseState.FollowThrough:
                    // Falls linearly from 1 to 0 over the same 0.42 s after which Update ends
                    // FollowThrough.
                    ApplyThrowPose(1f - Mathf.Clamp01((Time.time - stateStarted) / 0.42f));
                    break;
                case PoseState.Recalling:
                    // Recalling reaches at 0.75 strength, while Summoning reaches fully.
                    ApplyRecallPose(0.75f);
                    break;
                case PoseState.Summoning:
                    ApplyRecallPose(1f);
                    break;
                case PoseState.Catching:
                    ApplyRecallPose(1f - Mathf.Clamp01((Time.time - stateStarted) / 0.28f));
                    break;
                case PoseState.Flight:
                case PoseState.FlightBlendOut:
                    ApplyFlightPose(flightWeight);
                    break;
                case PoseState.StormCalling:
                case PoseState.StormCasting:
                case PoseState.StormLowering:
                    ApplyStormCallPose(stormBlend, stormCharge);
                    break;
                case PoseState.Guard:
                    ApplyGuardPose();
                    break;
                default:
                    // Covers None while ikBlend is still fading. Amount 0 gives zero strength, so
                    // bones get their base rotations and the arm IK is skipped.
                    if (ikBlend > 0f)
                    {
                        ApplyRecallPose(0f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Strength is |amount| × ikBlend × poseBlend. The sign of amount mirrors the spine and
        /// chest yaw and the hand roll, but not the shoulder pitch and roll.
        /// </summary>
        private void ApplyThrowPose(float amount, float poseBlend = 1f)
        {
            float clampedBlend = Mathf.Clamp01(poseBlend);
            float strength = Mathf.Clamp01(Mathf.Abs(amount)) * ikBlend * clampedBlend;
            float direction = amount >= 0f ? 1f : -1f;
            RotateLocal(spine, new Vector3(0f, direction * 15f * strength, direction * 5f * strength));
            RotateLocal(chest, new Vector3(direction * 5f * strength, direction * 20f * strength, 0f));
            RotateLocal(rightShoulder, new Vector3(-10f * strength, direction * 25f * strength, -10f * strength));

            if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
            {
                // The look direction is clamped to a 70-degree cone around the player's facing, so
                // the arm never aims behind the body.
                Vector3 look = player.GetLookDir();
                if (look.sqrMagnitude < 0.01f)
                {
                    look = player.transform.forward;
                }

                const float aimCone = 70f;
                if (Vector3.Angle(player.transform.forward, look) > aimCone)
                {
                    look = Vector3.RotateTowards(player.transform.forward, look, aimCone * Mathf.Deg2Rad, 0f);
                }

                // Without a shoulder bone, the shoulder is estimated 1.5 m above the player's
                // origin.
                Vector3 shoulder = rightShoulder != null ? rightShoulder.position : player.transform.position + Vector3.up * 1.5f;
                Vector3 localLaunch = player.transform.right * 0.45f;
                Vector3 localLookOffset = look * (amount * 0.6f);
                // The arc lift is sin(|amount|·π)·0.25. It peaks at 0.25 m when |amount| is 0.5
                // and is zero at 0 and 1.
                Vector3 localArcOffset = Vector3.up * (Mathf.Sin(Mathf.Clamp01(Mathf.Abs(amount)) * Mathf.PI) * 0.25f);
                // At amount 1 the target is the shoulder plus 0.45 m right plus 0.6 m along the
                // look direction.
                Vector3 target = shoulder + localLaunch + localLookOffset + localArcOffset;
                Vector3 pole = player.transform.right - Vector3.up * 0.5f;

                if (state == PoseState.Charging)
                {
                    // While charging, the target is a wind-up point above and to the right of the
                    // upper arm, scaled by arm length to fit any rig. With a reach of 0.6 m the
                    // offset is 0.39 right, 0.264 up and 0.048 forward, and the pole drops lower.
                    float armReach = Vector3.Distance(rightUpperArm.position, rightLowerArm.position)
                                   + Vector3.Distance(rightLowerArm.position, rightHand.position);
                    target = rightUpperArm.position
                        + (player.transform.right * 0.65f
                           + Vector3.up * 0.44f
                           + player.transform.forward * 0.08f)
                          * armReach;
                    pole = player.transform.right - Vector3.up * 0.80f;
                }

                // The IK weight ignores |amount|, so the arm follows its target fully even when
                // the body twist is near zero.
                ApplyArmIK(target, pole, ikBlend * clampedBlend);
                RotateLocal(rightHand, new Vector3(0f, 0f, direction * 15f * strength));
                // The spin visual is applied after the arm is posed, so it starts from the final
                // hand transform.
                if (throwSpin != null && throwSpin.IsActive)
                {
                    ApplyThrowSpinVisual();
                }
            }
        }

        private void ApplyGuardPose()
        {
            // Guard offsets are fixed and not scaled by ikBlend, so they apply at full strength
            // from the first frame.
            RotateLocal(spine, new Vector3(-4f, 0f, 0f));           // bracing lean
            RotateLocal(chest, new Vector3(-8f, 0f, 0f));
            RotateLocal(rightShoulder, new Vector3(-28f, 10f, 8f)); // brace hammer
            RotateLocal(rightUpperArm, new Vector3(-42f, 8f, 4f));
            RotateLocal(rightLowerArm, new Vector3(-34f, 0f, 0f));
            RotateLocal(leftShoulder, new Vector3(-16f, -8f, -5f)); // slight off-hand brace
            RotateLocal(leftUpperArm, new Vector3(-24f, -8f, -4f));
        }

        private void ApplyRecallPose(float amount)
        {
            // Strength is amount × ikBlend.
            float strength = Mathf.Clamp01(amount) * ikBlend;
            Vector3 returnPoint = incomingTarget != null ? incomingTarget.position : player.transform.position + player.transform.forward * 2f;
            // The look direction runs from the player's origin to the return point, and a point at
            // the origin falls back to facing.
            Vector3 look = (returnPoint - player.transform.position).normalized;
            if (look.sqrMagnitude < 0.001f)
            {
                look = player.transform.forward;
            }

            const float aimCone = 80f;
            // Clamped to an 80-degree cone around facing.
            if (Vector3.Angle(player.transform.forward, look) > aimCone)
            {
                look = Vector3.RotateTowards(player.transform.forward, look, aimCone * Mathf.Deg2Rad, 0f);
            }

            Vector3 localLook = player.transform.InverseTransformDirection(look);
            // The target's yaw in player space is clamped to ±45 degrees; the spine takes 40% and
            // the chest 60%. A target 30 degrees to the right gives 12 and 18 degrees at full
            // strength.
            float turn = Mathf.Clamp(Mathf.Atan2(localLook.x, localLook.z) * Mathf.Rad2Deg, -45f, 45f);
            RotateLocal(spine, new Vector3(0f, turn * 0.4f * strength, 0f));
            RotateLocal(chest, new Vector3(-5f * strength, turn * 0.6f * strength, 0f));
            RotateLocal(rightShoulder, new Vector3(-20f * strength, 10f * strength, -10f * strength));

            if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
            {
                Vector3 shoulder = rightUpperArm.position;
                // A fixed 0.6 m is used here, unlike the measured arm lengths in the other poses.
                float upperArmLength = 0.6f;
                Vector3 reachTarget = shoulder + look * upperArmLength;
                float targetDistance = Vector3.Distance(shoulder, returnPoint);
                // Within 1.2 m of the shoulder, the reach target slides toward the actual return
                // point; at 0.6 m it moves halfway.
                if (targetDistance < upperArmLength * 2f)
                {
                    reachTarget = Vector3.Lerp(reachTarget, returnPoint,
                        1f - (targetDistance / (upperArmLength * 2f)));
                }

                Vector3 pole = player.transform.up;
                ApplyArmIK(reachTarget, pole, strength);

                // Open the palm upward during the summon/catch.
                RotateLocal(rightHand, new Vector3(8f * strength, 0f, -8f * strength));
            }
        }

        private void ApplyStormCallPose(float amount, float charge)
        {
            float strength = Mathf.Clamp01(amount) * ikBlend;
            // A near-zero blend writes nothing, so the storm pose simply vanishes once faded.
            if (strength <= 0.001f)
            {
                return;
            }

            // Hunched casting stance; rising charge bends the chest further and adds
            // an escalating shake.
            float chargeNorm = Mathf.Clamp01(charge);
            // A sine at 34 rad/s (about 5.4 Hz) with amplitude 1.6 × charge² × strength degrees.
            // At charge 0.5 and full strength, the peak is 0.4 degrees.
            float shake = Mathf.Sin(Time.time * 34f) * 1.6f * chargeNorm * chargeNorm * strength;
            RotateLocal(spine, new Vector3(-6f * strength, 0f, shake * 0.3f));
            RotateLocal(chest, new Vector3(-9f * strength - 3f * chargeNorm * strength, 0f, shake * 0.5f));
            RotateLocal(hips, new Vector3(2f * strength, 0f, 0f));

            RotateLocal(leftShoulder, new Vector3(-6f * strength, -4f * strength, -12f * strength));
            RotateLocal(leftUpperArm, new Vector3(4f * strength, 0f, -22f * strength - 6f * chargeNorm * strength));

            RotateLocal(rightShoulder, new Vector3(-26f * strength, 4f * strength, -14f * strength));

            if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
            {
                float upperArmLength = Vector3.Distance(rightUpperArm.position, rightLowerArm.position);
                float lowerArmLength = Vector3.Distance(rightLowerArm.position, rightHand.position);
                float armReach = Mathf.Max(0.1f, upperArmLength + lowerArmLength);
                // Mostly upward, slightly forward and toward the player's left.
                Vector3 liftDirection = (Vector3.up * 6f
                                       + player.transform.forward * 0.4f
                                       - player.transform.right * 0.75f)
                                      .normalized;
                // Raise the arm from straight up toward the lift direction as the pose blends in.
                Vector3 armDirection = Vector3.Slerp(player.transform.up,
                    liftDirection,
                    Mathf.Clamp01(amount));
                // The extension scales with amount and is clamped between 0.70 and 1.02 of arm
                // reach. Amount 1 gives 0.94, 0.5 gives 0.84 and 1.18 gives 0.976.
                float callExtension = armReach * Mathf.Clamp(0.94f + (amount - 1f) * 0.20f, 0.70f, 1.02f);
                Vector3 callTarget = rightUpperArm.position + armDirection * callExtension;
                ApplyArmIK(callTarget, player.transform.forward,
                    Mathf.Clamp01(amount) * ikBlend, StormHammerRollDegrees);
                // Stands the held hammer upright on top of the raised arm.
                ApplyEquippedHammerVisual(Vector3.up, strength);
            }
        }

        /// <summary>
        /// Turns the first right-hand child that has an effect anchor so that its child-to-anchor
        /// vector points along direction, blended by weight. It records the rotations
        /// RestorePosedHammerVisual needs.
        /// </summary>
        private void ApplyEquippedHammerVisual(Vector3 direction, float weight)
        {
            if (direction.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            VisEquipment visEquipment = player.GetComponent<VisEquipment>();
            Transform rightHandSlot = visEquipment != null ? visEquipment.m_rightHand : null;
            if (rightHandSlot == null)
            {
                return;
            }

            for (int i = 0; i < rightHandSlot.childCount; i++)
            {
                Transform child = rightHandSlot.GetChild(i);
                Transform anchor = MjolnirEffects.FindHammerEffectAnchor(child.gameObject);
                if (anchor == null)
                {
                    continue;
                }

                Vector3 current = anchor.position - child.position;
                // An anchor at the child's own position ends the search here, without trying later
                // children.
                if (current.sqrMagnitude <= 0.000001f)
                {
                    return;
                }

                posedHammerVisual = child;
                posedHammerBaseLocalRotation = child.localRotation;
                // The world-space delta is applied before the current world rotation, so only the
                // hammer's axis swings and the rest follows.
                Quaternion delta = Quaternion.FromToRotation(current.normalized, direction.normalized);
                Quaternion target = delta * child.rotation;
                child.rotation = Quaternion.Slerp(child.rotation, target, Mathf.Clamp01(weight));
                posedHammerAppliedLocalRotation = child.localRotation;
                return;
            }
        }

        /// <summary>
        /// Uses the same model search as ApplyEquippedHammerVisual but lets the throw spin set the
        /// rotation, and still records base and applied rotations for the restore.
        /// </summary>
        private void ApplyThrowSpinVisual()
        {
            if (throwSpin == null)
            {
                return;
            }

            VisEquipment visEquipment = player.GetComponent<VisEquipment>();
            Transform rightHandSlot = visEquipment != null ? visEquipment.m_rightHand : null;
            if (rightHandSlot == null)
            {
                return;
            }

            for (int i = 0; i < rightHandSlot.childCount; i++)
            {
                Transform child = rightHandSlot.GetChild(i);
                Transform anchor = MjolnirEffects.FindHammerEffectAnchor(child.gameObject);
                if (anchor == null)
                {
                    continue;
                }

                Vector3 current = anchor.position - child.position;
                if (current.sqrMagnitude <= 0.000001f)
                {
                    return;
                }

                posedHammerVisual = child;
                posedHammerBaseLocalRotation = child.localRotation;
                throwSpin.ApplyHammerVisual(child, current);
                posedHammerAppliedLocalRotation = child.localRotation;
                return;
            }
        }

        /// <summary>
        /// The model is reverted only if it still holds the rotation this driver applied; a model
        /// rotated by anything else since is left alone. The record is always cleared.
        /// </summary>
        private void RestorePosedHammerVisual()
        {
            if (posedHammerVisual != null && Quaternion.Angle(posedHammerVisual.localRotation, posedHammerAppliedLocalRotation) <= 0.05f)
            {
                posedHammerVisual.localRotation = posedHammerBaseLocalRotation;
            }

            posedHammerVisual = null;
            posedHammerBaseLocalRotation = Quaternion.identity;
            posedHammerAppliedLocalRotation = Quaternion.identity;
        }

        private void ApplyFlightPose(float amount)
        {
            float presence = Mathf.Clamp01(amount);
            float strength = ikBlend * presence;
            if (strength <= 0.001f)
            {
                return;
            }

            float speed = Mathf.Clamp01(flightPoseSpeed);
            float hover = Mathf.Clamp01(flightPoseHover);
            float brake = Mathf.Clamp01(flightPoseBrake);
            float dive = Mathf.Clamp01(flightPoseDive);
            float bank = Mathf.Clamp(flightPoseBank, -1f, 1f);
            // Hover fades out the held pose. Hips, spine, chest, legs and left arm scale by
            // heldWeight, while the right shoulder, arm and hand interpolate between a hover shape
            // and a held shape.
            float heldWeight = 1f - hover;
            float heldStrength = strength * heldWeight;

            // Hip pitch blends by speed, then brake, then dive. Speed 0.5 gives 46 degrees, and
            // brake 0.5 lowers that to 36.5 degrees.
            float forward = Mathf.Lerp(34f, 58f, speed);
            forward = Mathf.Lerp(forward, 27f, brake);
            forward = Mathf.Lerp(forward, 72f, dive);
            RotateLocal(hips, new Vector3(forward * heldStrength, 0f, -bank * 10f * heldStrength));
            RotateLocal(spine, new Vector3((-7f - flightPoseClimb * 3f) * heldStrength, bank * 2f * heldStrength, -bank * 5f * heldStrength));
            RotateLocal(chest, new Vector3((-11f - flightPoseClimb * 4f) * heldStrength, bank * 3f * heldStrength, -bank * 8f * heldStrength));

            // Leg reach runs from 7 to 17 degrees with speed, the right leg 5 degrees further, and
            // the lower legs bend back.
            float reach = Mathf.Lerp(7f, 17f, speed);
            RotateLocal(leftUpperLeg, new Vector3(reach * heldStrength, 0f, 4f * heldStrength));
            RotateLocal(rightUpperLeg, new Vector3((reach + 5f) * heldStrength, 0f, -4f * heldStrength));
            RotateLocal(leftLowerLeg, new Vector3(-5f * heldStrength, 0f, 0f));
            RotateLocal(rightLowerLeg, new Vector3(-18f * heldStrength, 0f, 0f));

            RotateLocal(leftShoulder, new Vector3(-9f * heldStrength, -5f * heldStrength, -13f * heldStrength));
            RotateLocal(leftUpperArm, new Vector3(7f * heldStrength, 0f, Mathf.Lerp(-27f, -42f, speed) * heldStrength));

            RotateLocal(rightShoulder, new Vector3(
                Mathf.Lerp(-5f, -20f, heldWeight) * strength,
                Mathf.Lerp(4f, 7f, heldWeight) * strength,
                Mathf.Lerp(-3f, -12f, heldWeight) * strength));

            if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
            {
                float upperArmLength = Vector3.Distance(rightUpperArm.position, rightLowerArm.position);
                float lowerArmLength = Vector3.Distance(rightLowerArm.position, rightHand.position);
                float armReach = Mathf.Max(0.1f, upperArmLength + lowerArmLength);
                // Vertical tuck of the arm. Full speed gives 0.34, full dive -0.08 (arm slightly
                // below the flight line), and a full hover 0.18.
                float hoverTuck = Mathf.Lerp(0.72f, 0.34f, speed);
                hoverTuck = Mathf.Lerp(hoverTuck, -0.08f, dive);
                float verticalTuck = Mathf.Lerp(0.18f, hoverTuck, heldWeight);
                Vector3 flightDirection = flightPoseDirection.sqrMagnitude > 0.001f
                    ? flightPoseDirection.normalized
                    : player.transform.forward;
                Vector3 armDirection = (flightDirection + Vector3.up * verticalTuck
                                      + player.transform.right * 0.10f).normalized;

                // Reach is 0.82 of arm length when hovering. Held, it is between 0.94 and 0.985,
                // depending on the larger of speed and pull.
                float maxHailPull = Mathf.Lerp(0.94f, 0.985f,
                    Mathf.Max(speed, flightPosePull));
                float reachFactor = Mathf.Lerp(0.82f, maxHailPull, heldWeight);
                Vector3 target = rightUpperArm.position
                    + armDirection * (armReach * reachFactor);
                // The weight strength × 1.2 is full from strength 0.833 upward. The pole points
                // right and slightly down, and the wrist roll comes from the static property.
                ApplyArmIK(target, player.transform.right - Vector3.up * 0.20f,
                    Mathf.Clamp01(strength * 1.2f), FlightHammerRollDegrees);
                RotateLocal(rightHand, new Vector3(Mathf.Lerp(-3f, -8f, heldWeight) * strength, 0f, Mathf.Lerp(-2f, -5f, heldWeight) * strength));
                // Runs after the hand tilt and rotates the whole hand in world space, so it
                // overrides part of that tilt. The hammer is then aimed along the same flight
                // direction.
                AimFlightHandForward(flightDirection, strength);
                ApplyEquippedHammerVisual(flightDirection, strength);
            }
        }

        /// <summary>Turns the right hand so that its middle finger points along the given
        /// direction.</summary>
        private void AimFlightHandForward(Vector3 direction, float weight)
        {
            if (rightHand == null || rightMiddleProximal == null || direction.sqrMagnitude <= 0.000001f
                || weight <= 0f)
            {
                return;
            }

            // The hand-to-middle-finger vector serves as the hand's pointing axis.
            Vector3 current = rightMiddleProximal.position - rightHand.position;
            if (current.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            Quaternion delta = Quaternion.FromToRotation(current.normalized, direction.normalized);
            Quaternion target = delta * rightHand.rotation;
            // Goes through SetBoneWorldRotation, so the hand's change is recorded and reverted
            // next frame like the other offsets.
            SetBoneWorldRotation(rightHand, Quaternion.Slerp(rightHand.rotation, target,
                Mathf.Clamp01(weight)));
        }

        /// <summary>
        /// Analytic two-bone IK. It solves the shoulder angle by the law of cosines, bends in the
        /// plane set by the pole, and blends the result from the current upper and lower arm
        /// rotations by weight.
        /// </summary>
        private void ApplyArmIK(Vector3 targetPosition, Vector3 poleVector, float weight, float? wristRollDegrees = null)
        {
            if (rightUpperArm == null || rightLowerArm == null || rightHand == null || weight <= 0f)
            {
                return;
            }

            // Rotations as posed so far this frame; the result is slerped from these.
            Quaternion upperBaseRot = rightUpperArm.rotation;
            Quaternion lowerBaseRot = rightLowerArm.rotation;

            Vector3 upperPos = rightUpperArm.position;
            Vector3 lowerPos = rightLowerArm.position;
            Vector3 endPos = rightHand.position;

            float upperArmLength = Vector3.Distance(upperPos, lowerPos);
            float lowerArmLength = Vector3.Distance(lowerPos, endPos);
            float totalArmLength = upperArmLength + lowerArmLength;

            Vector3 vectorToTarget = targetPosition - upperPos;
            // The distance is clamped to 99.9% of the chain length, so the triangle stays valid
            // and the elbow never locks straight.
            float actualDistance = Mathf.Min(vectorToTarget.magnitude, totalArmLength * 0.999f);
            if (actualDistance < 0.001f)
            {
                return;
            }

            vectorToTarget.Normalize();
            // Upper 0.3, lower 0.3 and distance 0.42 give (0.09 + 0.1764 - 0.09) / 0.252 = 0.7, a
            // shoulder angle of about 45.6 degrees.
            float cosAngle = (upperArmLength * upperArmLength + actualDistance * actualDistance - lowerArmLength * lowerArmLength) /
                             (2f * upperArmLength * actualDistance);
            cosAngle = Mathf.Clamp(cosAngle, -1f, 1f);
            float shoulderAngle = Mathf.Acos(cosAngle) * Mathf.Rad2Deg;

            // The bend axis is perpendicular to the pole and the reach direction; when they are
            // parallel it falls back to world up.
            Vector3 bendAxis = Vector3.Cross(poleVector, vectorToTarget).normalized;
            if (bendAxis.sqrMagnitude < 0.001f)
            {
                bendAxis = Vector3.up;
            }

            Vector3 desiredUpperDir = Quaternion.AngleAxis(-shoulderAngle, bendAxis) * vectorToTarget;
            Vector3 desiredElbowPos = upperPos + desiredUpperDir * upperArmLength;

            Vector3 reachVector = upperPos + vectorToTarget * actualDistance;
            Vector3 desiredLowerDir = (reachVector - desiredElbowPos).normalized;

            // This is the current shoulder-to-elbow direction, which upperDelta swings onto the
            // solved upper arm direction.
            Vector3 currentLowerDir = (lowerPos - upperPos).normalized;
            Quaternion upperDelta = Quaternion.FromToRotation(currentLowerDir, desiredUpperDir);
            Quaternion desiredUpperWorldRot = upperDelta * upperBaseRot;

            // The lower arm must pivot with the upper arm when computing its rotation,
            // because the elbow is now at a new position.
            Vector3 currentForearmDir = (endPos - lowerPos).normalized;
            Vector3 rotatedCurrentForearmDir = upperDelta * currentForearmDir;

            // Now compute the delta needed to rotate the rotated forearm into the desired direction.
            Quaternion lowerDelta = Quaternion.FromToRotation(rotatedCurrentForearmDir, desiredLowerDir);
            Quaternion desiredLowerWorldRot = lowerDelta * upperDelta * lowerBaseRot;

            // Twists the forearm about its own axis by the requested roll minus the angle
            // TwistMath.TwistDegrees returns for the combined swing, applied after the swing.
            if (wristRollDegrees.HasValue)
            {
                Quaternion plane = lowerDelta * upperDelta;
                float triggerRoll = TwistMath.TwistDegrees(plane.x, plane.y, plane.z, plane.w,
                    new FlightVector(desiredLowerDir.x, desiredLowerDir.y, desiredLowerDir.z));
                desiredLowerWorldRot = Quaternion.AngleAxis(wristRollDegrees.Value - triggerRoll,
                    desiredLowerDir) * desiredLowerWorldRot;
            }

            // The hand is not rotated here; it follows as a child of the lower arm.
            SetBoneWorldRotation(rightUpperArm, Quaternion.Slerp(upperBaseRot, desiredUpperWorldRot, weight));
            SetBoneWorldRotation(rightLowerArm, Quaternion.Slerp(lowerBaseRot, desiredLowerWorldRot, weight));
        }

        /// <summary>
        /// The first write records the current local rotation as the base. Each call sets local =
        /// base × euler, so a second call on the same bone in one frame replaces the first rather
        /// than stacking.
        /// </summary>
        private void RotateLocal(Transform bone, Vector3 euler)
        {
            if (bone == null)
            {
                return;
            }

            if (!boneOffsets.TryGetValue(bone, out BoneOffset offset))
            {
                offset = new BoneOffset { BaseLocalRotation = bone.localRotation };
                boneOffsets.Add(bone, offset);
            }

            Quaternion applied = bone.localRotation = offset.BaseLocalRotation * Quaternion.Euler(euler);
            offset.AppliedLocalRotation = applied;
            offset.HasLocalValue = true;
        }

        private void SetBoneWorldRotation(Transform bone, Quaternion targetRotation)
        {
            // Callers guard against null bones, so this method does not check. The base is
            // recorded from the local rotation before this write.
            if (!boneOffsets.TryGetValue(bone, out BoneOffset offset))
            {
                offset = new BoneOffset { BaseLocalRotation = bone.localRotation };
                boneOffsets.Add(bone, offset);
            }

            bone.rotation = targetRotation;
            // The applied local value is read back after the world write, so PrepareBonesForIK can
            // compare it in local space.
            offset.AppliedLocalRotation = bone.localRotation;
            offset.HasLocalValue = true;
        }

        /// <summary>
        /// Reverts only bones still holding the applied rotation, then forgets every entry, so the
        /// next pose records fresh bases.
        /// </summary>
        private void RestoreBoneOffsets()
        {
            foreach (KeyValuePair<Transform, BoneOffset> entry in boneOffsets)
            {
                Transform bone = entry.Key;
                BoneOffset offset = entry.Value;
                if (bone != null && offset.HasLocalValue
                    && Quaternion.Angle(bone.localRotation, offset.AppliedLocalRotation) <= 0.05f)
                {
                    bone.localRotation = offset.BaseLocalRotation;
                }
            }

            boneOffsets.Clear();
        }

        /// <summary>
        /// Does the same cleanup as CancelPose without resetting the other fields, so the rig is
        /// left as the Animator wrote it while disabled.
        /// </summary>
        private void OnDisable()
        {
            throwSpin?.Reset();
            RestorePosedHammerVisual();
            RestoreBoneOffsets();
            state = PoseState.None;
        }

        /// <summary>
        /// A class rather than a struct, so PrepareBonesForIK can update BaseLocalRotation in place
        /// while enumerating the dictionary.
        /// </summary>
        private sealed class BoneOffset
        {
            internal Quaternion BaseLocalRotation;
            internal Quaternion AppliedLocalRotation;
            internal bool HasLocalValue;
        }
    }
}
