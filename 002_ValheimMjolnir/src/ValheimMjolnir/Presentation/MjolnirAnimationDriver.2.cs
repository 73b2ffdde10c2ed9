/*
 * Layers procedural bone offsets and a two-bone arm IK on top of a Valheim player's humanoid
 * animation, covering throw, recall, catch, flight, storm-call and guard poses. Callers drive a
 * small state machine through the Begin, Set, Request and Cancel methods. Update advances timers,
 * fades and automatic exits, and LateUpdate runs after the Animator has written its sample and
 * applies the pose for the current state. Every bone write goes through RotateLocal or
 * SetBoneWorldRotation, which record the pre-pose and written rotations in boneOffsets, so the
 * next frame, CancelPose and OnDisable can put a bone back while it still holds the written value.
 * A throw runs as BeginCharge, repeated SetCharge, RequestRelease, then polling
 * TryConsumeReleaseEvent until it returns true, then CompleteThrowRelease.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    // Additive poses on top of Valheim's humanoid animation: charge leans the
    // thrower back, release snaps the arm forward, and the projectile launches
    // on the same motion. Recall turns the arm toward the incoming hammer.
    internal sealed class MjolnirAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// Each value selects one branch in LateUpdate. Update ends FollowThrough after 0.42 s and
        /// Catching after 0.28 s, and ends ThrowCancelling once the throw spin is inactive.
        /// TickStormBlend ends StormCasting and StormLowering, and TickFlightBlend ends
        /// FlightBlendOut. The remaining states last until a caller changes them.
        /// </summary>
        private enum PoseState
        {
            None,
            Charging,
            Releasing,
            ThrowCancelling,
            FollowThrough,
            Recalling,
            Catching,
            Summoning,
            Flight,
            FlightBlendOut,
            StormCalling,
            StormCasting,
            StormLowering,
            Guard
        }

        /// <summary>
        /// Set by Initialize. LateUpdate does nothing once this Unity object has been destroyed.
        /// </summary>
        private Player player;
        private Animator animator;

        /// <summary>
        /// Bone cache filled by Initialize from the humanoid avatar. Any entry may be null when the
        /// rig lacks that bone, and each pose routine skips null bones. The arm IK needs the upper
        /// arm, lower arm and hand all present.
        /// </summary>
        private Transform spine;
        private Transform chest;
        private Transform rightShoulder;
        private Transform rightUpperArm;
        private Transform rightLowerArm;
        private Transform rightHand;
        private Transform rightMiddleProximal;
        private Transform leftShoulder;
        private Transform leftUpperArm;
        private Transform hips;
        private Transform leftUpperLeg;
        private Transform rightUpperLeg;
        private Transform leftLowerLeg;
        private Transform rightLowerLeg;

        /// <summary>
        /// For each bone posed so far, holds the rotation to restore and the rotation last written.
        /// Entries stay across frames until RestoreBoneOffsets clears them.
        /// </summary>
        private readonly Dictionary<Transform, BoneOffset> boneOffsets = new Dictionary<Transform, BoneOffset>();

        /// <summary>
        /// stateStarted is the Time.time at which the current state was entered, and each timed
        /// branch measures from it. charge is 0..1 and sets how far the arm winds back while
        /// charging.
        /// </summary>
        private PoseState state = PoseState.None;
        private MjolnirThrowVariant variant;
        private float stateStarted;
        private float charge;
        /// <summary>
        /// Guards TryConsumeReleaseEvent so that it reports a launch once per RequestRelease.
        /// </summary>
        private bool releaseConsumed;
        /// <summary>
        /// Point the recall pose turns toward. When it is null, ApplyRecallPose aims 2 m in front
        /// of the player.
        /// </summary>
        private Transform incomingTarget;
        /// <summary>
        /// Global fade for every pose, moved at 8 units per second in Update, so a full fade in or
        /// out takes about 0.125 s.
        /// </summary>
        private float ikBlend;
        /// <summary>
        /// Latest target pose from the flight caller. The flightPose fields below chase it at
        /// per-field rates in TickFlightBlend, so the body eases between flight targets instead of
        /// snapping.
        /// </summary>
        private MjolnirFlightPose flightTarget;
        private Vector3 flightPoseDirection;
        private float flightPoseBank;
        private float flightPoseSpeed;
        private float flightPoseClimb;
        private float flightPoseBrake;
        private float flightPosePull;
        private float flightPoseHover;
        private float flightPoseDive;
        /// <summary>
        /// Flight fade weight. It rises to 1 over 0.22 s and falls over flightBlendOutSeconds once
        /// a blend-out starts.
        /// </summary>
        private float flightWeight;
        private float flightBlendOutSeconds;
        /// <summary>
        /// stormCharge (0..1) drives the shake and extra chest lean. stormBlend is the fade of the
        /// storm pose and can overshoot to 1.18 at the start of a cast.
        /// </summary>
        private float stormCharge;
        private float stormBlend;
        private const float StormBlendSeconds = 0.26f;
        private const float StormCastSeconds = 0.5f;
        private const float StormHammerRollDegrees = 0f;
        /// <summary>
        /// Created on the first BeginCharge and reused for later throws.
        /// </summary>
        private MjolnirThrowSpin throwSpin;
        /// <summary>
        /// The equipped item rotated this frame, with its local rotation before and after posing,
        /// so the next LateUpdate can undo the change.
        /// </summary>
        private Transform posedHammerVisual;
        private Quaternion posedHammerBaseLocalRotation = Quaternion.identity;
        private Quaternion posedHammerAppliedLocalRotation = Quaternion.identity;

        /// <summary>
        /// The flight pose heading turns toward the target at 210 degrees per second with no pull
        /// and 90 degrees per second at full pull. For example, pull 0.5 gives 150 degrees per
        /// second.
        /// </summary>
        private const float FlightBlendInSeconds = 0.22f;
        private const float FlightDirectionLagDegrees = 210f;
        private const float FlightPullLagDegrees = 90f;

        /// <summary>
        /// Static, so every driver shares it. It is passed as the wrist roll to the flight arm IK.
        /// </summary>
        internal static float FlightHammerRollDegrees { get; set; }

        /// <summary>
        /// Reuses the component already on the player when there is one. Calling Initialize again
        /// costs little when the animator has not changed.
        /// </summary>
        internal static MjolnirAnimationDriver GetOrCreate(Player owner)
        {
            var driver = owner.GetComponent<MjolnirAnimationDriver>();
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
            var foundAnimator = owner.GetComponentInChildren<Animator>();
            // Same animator means the cached bones are still valid, so nothing needs to be reset.
            if (animator == foundAnimator)
            {
                return;
            }

            // Put the old rig's bones back and clear their records before switching, so
            // boneOffsets holds no entries keyed by the previous rig's transforms.
            RestoreBoneOffsets();
            animator = foundAnimator;
            // Without a humanoid animator every bone is cleared, and each pose routine then skips
            // its bone writes.
            if (animator == null || !animator.isHuman)
            {
                spine = chest = rightShoulder = rightUpperArm = rightLowerArm = rightHand =
                    rightMiddleProximal = leftShoulder = leftUpperArm =
                        hips = leftUpperLeg = rightUpperLeg = leftLowerLeg = rightLowerLeg = null;
                return;
            }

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

        internal void BeginCharge(MjolnirThrowVariant throwVariant, MjolnirConfig config)
        {
            variant = throwVariant;
            state = PoseState.Charging;
            stateStarted = Time.time;
            releaseConsumed = false;
            charge = 0f;
            // The spin object is created lazily and begun anew on every charge, using the player
            // and config.
            if (throwSpin == null)
            {
                throwSpin = new MjolnirThrowSpin();
            }

            throwSpin.Begin(player, config);
        }

        internal void SetCharge(ThrowProfile profile)
        {
            // Overcharge adds a little on top of normalized charge. For example, 0.9 normalized
            // with 0.5 overcharge gives 0.9 + 0.04 = 0.94, and the clamp caps the result at 1.
            charge = Mathf.Clamp01(profile.NormalizedCharge + profile.Overcharge * 0.08f);
            throwSpin?.SetCharge(profile.NormalizedCharge, profile.Overcharge);
            // Overcharged tier forces the Overcharged variant and Tap keeps the current variant.
            // Every other tier becomes Charged, which changes ReleaseDelay.
            variant = profile.Tier == ThrowChargeTier.OverCharged
                ? MjolnirThrowVariant.Overcharged
                : profile.Tier == ThrowChargeTier.Tap ? variant : MjolnirThrowVariant.Charged;
        }

        internal void RequestRelease(MjolnirThrowVariant throwVariant)
        {
            // Restarting the timer here starts the windup that LateUpdate plays over ReleaseDelay
            // seconds. The spin receives the same delay so both finish together.
            variant = throwVariant;
            state = PoseState.Releasing;
            stateStarted = Time.time;
            releaseConsumed = false;
            throwSpin?.BeginRelease(ReleaseDelay());
        }

        internal bool TryConsumeReleaseEvent()
        {
            // Returns false until ReleaseDelay seconds have passed since RequestRelease, and after
            // the event has been taken once. For example, with the Quick variant the first poll at
            // or after 0.28 s returns true.
            if (state != PoseState.Releasing || releaseConsumed || Time.time - stateStarted < ReleaseDelay())
            {
                return false;
            }

            // Taking the event moves to FollowThrough and restarts the timer, so the 0.42 s
            // follow-through fade starts at launch.
            releaseConsumed = true;
            state = PoseState.FollowThrough;
            stateStarted = Time.time;
            return true;
        }

        /// <summary>The projectile path has been armed.</summary>
        internal void CompleteThrowRelease()
        {
            // Only resets the spin. The follow-through pose keeps running until Update ends it.
            throwSpin?.Reset();
        }

        internal void BeginRecall(Transform target)
        {
            // A recall or summon already under way only changes its target. Its timer is kept, so
            // CatchReady is not delayed again.
            if (state == PoseState.Recalling || state == PoseState.Summoning)
            {
                incomingTarget = target;
                return;
            }

            incomingTarget = target;
            state = PoseState.Recalling;
            stateStarted = Time.time;
        }

        internal void BeginSummon(Transform target)
        {
            // Unlike BeginRecall, this always restarts the timer, even from Summoning.
            incomingTarget = target;
            state = PoseState.Summoning;
            stateStarted = Time.time;
        }

        internal void BeginCatch()
        {
            state = PoseState.Catching;
            stateStarted = Time.time;
        }

        internal void BeginStormCall()
        {
            // Repeated calls while already calling keep the current timer.
            if (state == PoseState.StormCalling)
            {
                return;
            }

            state = PoseState.StormCalling;
            stateStarted = Time.time;
        }

        internal void SetStormCharge(float charge01)
        {
            // Clamped to 0..1. Values outside that range behave as the nearest end.
            stormCharge = Mathf.Clamp01(charge01);
        }

        internal bool IsStormCalling => state == PoseState.StormCalling;

        internal void BeginStormCast()
        {
            state = PoseState.StormCasting;
            stateStarted = Time.time;
        }

        internal void EndStormCall()
        {
            // Lowering can only start from calling or casting. TickStormBlend then fades the pose
            // out and cancels it.
            if (state != PoseState.StormCalling && state != PoseState.StormCasting)
            {
                return;
            }

            state = PoseState.StormLowering;
            stateStarted = Time.time;
        }

        internal void CancelStormPose()
        {
            // Leaves any non-storm pose running, such as flight or guard.
            if (state == PoseState.StormCalling ||
                state == PoseState.StormCasting ||
                state == PoseState.StormLowering)
            {
                CancelPose();
            }
        }

        internal void BeginFlight(Vector3 direction)
        {
            // Hover 1 and weight 0 make the flight pose start from the hover shape and fade in
            // over 0.22 s. A near-zero direction falls back to the player's forward.
            flightTarget = new MjolnirFlightPose(direction, 0f, 0f, 0f, 0f, 0f, 1f, 0f);
            flightPoseDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : player.transform.forward;
            flightPoseBank = 0f;
            flightPoseSpeed = 0f;
            flightPoseClimb = 0f;
            flightPoseBrake = 0f;
            flightPosePull = 0f;
            flightPoseHover = 1f;
            flightPoseDive = 0f;
            flightWeight = 0f;
            flightBlendOutSeconds = 0f;
            state = PoseState.Flight;
            stateStarted = Time.time;
        }

        internal void UpdateFlight(in MjolnirFlightPose pose)
        {
            // Any state, including FlightBlendOut, is taken back into Flight. The smoothed values
            // and the current weight are kept, so a resumed flight fades up from wherever the
            // blend-out had reached.
            flightTarget = pose;
            if (state != PoseState.Flight)
            {
                state = PoseState.Flight;
                stateStarted = Time.time;
            }

            // Clearing this marks that no blend-out is in progress.
            flightBlendOutSeconds = 0f;
        }

        internal float FlightPoseWeight => flightWeight;

        internal void BlendOutFlightPose(float seconds)
        {
            // A blend-out starts only from Flight. Repeated calls during a blend-out are ignored,
            // so the first duration stays in effect.
            if (state != PoseState.Flight && state != PoseState.FlightBlendOut)
            {
                return;
            }

            if (state == PoseState.FlightBlendOut)
            {
                return;
            }

            // The 0.01 s floor keeps the divisor in TickFlightBlend above zero. Zero or negative
            // input gives a near-instant fade.
            flightBlendOutSeconds = Mathf.Max(0.01f, seconds);
            state = PoseState.FlightBlendOut;
            stateStarted = Time.time;
        }

        internal void CancelFlightPose()
        {
            if (state == PoseState.Flight || state == PoseState.FlightBlendOut)
            {
                CancelPose();
            }
        }

        internal void CancelPose()
        {
            // Hammer and bones are restored before the fields reset, while the records of what was
            // written still exist. ikBlend is left as it is and fades to 0 in Update.
            throwSpin?.Reset();
            RestorePosedHammerVisual();
            RestoreBoneOffsets();
            state = PoseState.None;
            charge = 0f;
            releaseConsumed = false;
            flightTarget = default;
            flightPoseDirection = Vector3.zero;
            flightPoseBank = 0f;
            flightPoseSpeed = 0f;
            flightPoseClimb = 0f;
            flightPoseBrake = 0f;
            flightPosePull = 0f;
            flightPoseHover = 0f;
            flightPoseDive = 0f;
            flightWeight = 0f;
            flightBlendOutSeconds = 0f;
            stormCharge = 0f;
            stormBlend = 0f;
        }

        /// <summary>Cancel a live throw charge by easing it off the already charged arm pose.</summary>
        internal void CancelThrowChargePose()
        {
            // With no active spin, or when the player is gone, nothing can be eased, so the pose
            // ends at once.
            if (throwSpin == null || !throwSpin.IsActive || player == null || !player)
            {
                CancelPose();
                return;
            }

            // ThrowCancelling fades the charged pose out over 0.28 s in LateUpdate. Update ends it
            // when the spin turns inactive.
            state = PoseState.ThrowCancelling;
            stateStarted = Time.time;
            releaseConsumed = false;
            throwSpin.BeginCancel();
        }

        /// <summary>Hold a guard pose with the arms raised while the Hammer is drawn.</summary>
        internal void BeginGuard()
        {
            if (state == PoseState.Guard)
            {
                return;
            }

            // CancelPose first clears any throw, flight or storm pose and its data, so the guard
            // starts from unposed bones.
            CancelPose();
            state = PoseState.Guard;
            stateStarted = Time.time;
        }

        internal void EndGuard()
        {
            if (state == PoseState.Guard)
            {
                CancelPose();
            }
        }

        internal Vector3 HandPosition
        {
            get
            {
                // The bone position reflects the most recent pose written in LateUpdate. The
                // fallback sits 0.35 m to the right of and 0.3 m below the eye point.
                if (rightHand != null)
                {
                    return rightHand.position;
                }

                // Character eye height, not the pelvis — any humanoid body
                // orientation works without a per-model anatomy table.
                return player.GetEyePoint() + player.transform.right * 0.35f - Vector3.up * 0.3f;
            }
        }

        /// <summary>
        /// Falls back to the player's own rotation when the rig has no right hand.
        /// </summary>
        internal Quaternion HandRotation => rightHand != null
            ? rightHand.rotation
            : player.transform.rotation;

        /// <summary>
        /// posedHammerVisual is set only from a pose's hammer write until the next LateUpdate
        /// restore. The second check catches a destroyed Unity object that the null comparison
        /// misses.
        /// </summary>
        internal Quaternion HammerRotation => posedHammerVisual != null && posedHammerVisual
            ? posedHammerVisual.rotation
            : HandRotation;

        /// <summary>
        /// The latest shoulder-elbow-wrist chain after Valheim's humanoid animation and
        /// Mjolnir's additive pose have been applied.
        /// </summary>
        internal bool TryGetArmChain(out Vector3 shoulder, out Vector3 elbow, out Vector3 hand)
        {
            // When any of the three arm bones is missing, all outputs are zero and the method
            // returns false.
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

        /// <summary>
        /// Becomes true 0.12 s after Recalling or Summoning began. A retarget through BeginRecall
        /// does not reset this.
        /// </summary>
        internal bool CatchReady
        {
            get { return (state == PoseState.Recalling || state == PoseState.Summoning)
                    && Time.time - stateStarted >= 0.12f; }
        }

        /// <summary>
        /// Ignores the pose and returns the given direction normalized. Unity returns the zero
        /// vector for a zero fallback.
        /// </summary>
        internal Vector3 GetReleaseDirection(Vector3 fallback)
        {
            return fallback.normalized;
        }

        /// <summary>
        /// How far through the windup the hand should be when the projectile
        /// launches. Roughly when the arm has swung across — so the hammer
        /// leaves on the body's motion rather than racing the animation.
        /// </summary>
        private float ReleaseDelay()
        {
            // Also sets the length of the Releasing windup in LateUpdate and the spin's release
            // delay, so launch, arm swing and spin line up.
            switch (variant)
            {
                case MjolnirThrowVariant.Quick: return 0.28f;
                case MjolnirThrowVariant.Airborne: return 0.34f;
                case MjolnirThrowVariant.Sprinting: return 0.32f;
                case MjolnirThrowVariant.Overcharged: return 0.48f;
            }

            // Charged, and any variant not listed above, uses 0.38 s.
            return 0.38f;
        }

        private void Update()
        {
            // The timeouts below match the fade lengths in LateUpdate, so each pose has faded to
            // zero by the time it is cancelled.
            float elapsed = Time.time - stateStarted;
            if ((state == PoseState.FollowThrough && elapsed >= 0.42f) ||
                (state == PoseState.Catching && elapsed >= 0.28f))
            {
                CancelPose();
            }

            if (state == PoseState.Charging || state == PoseState.Releasing ||
                state == PoseState.ThrowCancelling)
            {
                // The spin advances only in the three throw states. A finished cancel returns
                // early, which skips this frame's storm, ikBlend and flight ticks.
                throwSpin?.Tick(Time.deltaTime);
                if (state == PoseState.ThrowCancelling && (throwSpin == null || !throwSpin.IsActive))
                {
                    CancelPose();
                    return;
                }
            }

            // Runs in every state so a storm pose left by another transition still fades toward
            // zero.
            TickStormBlend();

            // At 8 per second, the 0 to 1 fade takes about 0.125 s.
            ikBlend = state != PoseState.None
                ? Mathf.MoveTowards(ikBlend, 1f, Time.deltaTime * 8f)
                : Mathf.MoveTowards(ikBlend, 0f, Time.deltaTime * 8f);
            // Runs after the ikBlend update so a FlightBlendOut cancel this frame leaves ikBlend
            // to fade from the next Update.
            TickFlightBlend();
        }

        private void TickFlightBlend()
        {
            if (state == PoseState.FlightBlendOut)
            {
                // The rate is 1/seconds per second, so a full weight fades out in the requested
                // time. For example, 0.5 s gives a rate of 2 per second, and the pose is cancelled
                // once the weight falls below 0.001.
                flightWeight = Mathf.MoveTowards(flightWeight, 0f, Time.deltaTime / Mathf.Max(0.01f, flightBlendOutSeconds));
                if (flightWeight <= 0.001f)
                {
                    CancelPose();
                }

                return;
            }

            if (state != PoseState.Flight)
            {
                return;
            }

            // 1/0.22 per second, so a blend from 0 to 1 takes 0.22 s.
            flightWeight = Mathf.MoveTowards(flightWeight, 1f, Time.deltaTime / FlightBlendInSeconds);
            // A zero target direction falls back to the player's forward, which keeps
            // RotateTowards fed with a usable vector.
            Vector3 targetDirection = flightTarget.Direction.sqrMagnitude > 0.001f
                ? flightTarget.Direction.normalized
                : player.transform.forward;
            // An empty heading (after CancelPose, for example) snaps straight to the target
            // instead of rotating from zero.
            if (flightPoseDirection.sqrMagnitude < 0.001f)
            {
                flightPoseDirection = targetDirection;
            }
            else
            {
                // Stronger pull slows the heading. At 60 fps with no pull the heading turns at
                // most 3.5 degrees per frame, and at full pull 1.5 degrees.
                float poseLag = Mathf.Lerp(FlightDirectionLagDegrees, FlightPullLagDegrees, flightPosePull);
                flightPoseDirection = Vector3.RotateTowards(flightPoseDirection, targetDirection,
                    poseLag * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
            }

            // Each value moves at a fixed rate per second. For example, bank moves 3.4 units per
            // second, so going from 0 to 1 takes about 0.29 s, and pull at 5 per second takes 0.2
            // s.
            flightPoseBank = Mathf.MoveTowards(flightPoseBank, flightTarget.Bank, 3.4f * Time.deltaTime);
            flightPoseSpeed = Mathf.MoveTowards(flightPoseSpeed, flightTarget.Speed01, 2.8f * Time.deltaTime);
            flightPoseClimb = Mathf.MoveTowards(flightPoseClimb, flightTarget.Climb, 3f * Time.deltaTime);
            flightPoseBrake = Mathf.MoveTowards(flightPoseBrake, flightTarget.Brake, 4f * Time.deltaTime);
            flightPosePull = Mathf.MoveTowards(flightPosePull, flightTarget.Pull01, 5f * Time.deltaTime);
            flightPoseHover = Mathf.MoveTowards(flightPoseHover, flightTarget.Hover01, 3.2f * Time.deltaTime);
            flightPoseDive = Mathf.MoveTowards(flightPoseDive, flightTarget.Dive01, 4.5f * Time.deltaTime);
        }

        private void TickStormBlend()
        {
            // Outside the storm states the blend falls to zero over 0.26 s.
            if (state != PoseState.StormCalling && state != PoseState.StormCasting && state != PoseState.StormLowering)
            {
                stormBlend = Mathf.MoveTowards(stormBlend, 0f, Time.deltaTime / StormBlendSeconds);
                return;
            }

            float elapsed = Time.time - stateStarted;
            // Calling targets 1. Casting targets 1.18 for its first 0.15 s and 0 after that, and
            // Lowering targets 0.
            float target = state == PoseState.StormCalling ? 1f
                : state == PoseState.StormCasting && elapsed < 0.15f ? 1.18f : 0f;
            // Casting moves at 1/(0.5 × 0.364) ≈ 5.5 units per second. From 1, it reaches 1.18
            // within about 0.03 s, then falls to 0 in about 0.21 s once the 0.15 s peak ends,
            // before the 0.5 s cutoff.
            float seconds = state == PoseState.StormCasting ? StormCastSeconds * 0.364f : StormBlendSeconds;
            stormBlend = Mathf.MoveTowards(stormBlend, target, Time.deltaTime / Mathf.Max(0.01f, seconds));
            // Lowering ends when the blend has faded out. Casting ends 0.5 s after BeginStormCast
            // regardless of the blend, which leaves the pose in state None.
            if ((state == PoseState.StormLowering && stormBlend <= 0.001f) ||
                (state == PoseState.StormCasting && elapsed >= StormCastSeconds))
            {
                CancelPose();
            }
        }

        /// <summary>
        /// Re-bases each recorded bone every frame before any pose is written. Without this,
        /// RotateLocal would stack its offset onto last frame's output whenever the Animator left a
        /// bone unchanged.
        /// </summary>
        private void PrepareBonesForIK()
        {
            foreach (var entry in boneOffsets)
            {
                Transform bone = entry.Key;
                BoneOffset offset = entry.Value;
                // Entries are class instances, so updating BaseLocalRotation here changes the
                // stored record without modifying the dictionary during enumeration.
                if (bone == null || !offset.HasLocalValue)
                {
                    continue;
                }

                // Keep posing reversible, but do not remove Valheim's new animation sample
                // when nothing additive was applied after it. IK then works from real bones.
                if (Quaternion.Angle(bone.localRotation, offset.AppliedLocalRotation) <= 0.05f)
                {
                    // The bone still holds what was written last frame (within 0.05 degrees), so
                    // the Animator did not resample it. Returning to the stored base keeps offsets
                    // from accumulating.
                    bone.localRotation = offset.BaseLocalRotation;
                }
                else
                {
                    // The Animator wrote a new sample, so that sample becomes the base for this
                    // frame's offsets.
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

            // Called every frame so that a replaced animator or rig is picked up before any bone
            // is touched.
            Initialize(player);
            // The hammer is restored before bones are re-based, so each pose writes from the
            // item's unposed rotation.
            RestorePosedHammerVisual();
            PrepareBonesForIK();
            // Nothing is posed and the fade has finished. PrepareBonesForIK has already put any
            // unchanged bones back.
            if (state == PoseState.None && ikBlend <= 0.001f)
            {
                return;
            }

            switch (state)
            {
                case PoseState.Charging:
                    // Zero charge still leans 0.28 of the way, and full charge leans all the way.
                    // For example, charge 0.5 gives 0.64.
                    ApplyThrowPose(Mathf.Lerp(0.28f, 1f, charge), 1f);
                    break;
                case PoseState.Releasing:
                    // release runs 0 to 1 over ReleaseDelay and is smoothstepped. The pose then
                    // runs from -back to +1, and the negative range flips the side used in
                    // ApplyThrowPose. At full charge, back is 1, so the sign changes exactly
                    // halfway through the delay.
                    float release = Mathf.Clamp01((Time.time - stateStarted) / Mathf.Max(0.01f, ReleaseDelay()));
                    float smoothed = release * release * (3f - 2f * release);
                    float back = Mathf.Lerp(0.28f, 1f, charge);
                    ApplyThrowPose(Mathf.Lerp(-back, 1f, smoothed), 1f);
                    break;
                case PoseState.ThrowCancelling:
                    // The charged pose is scaled by a smoothstep falling from 1 to 0 over 0.28 s,
                    // the same length as the catch fade.
                    float cancel = Mathf.Clamp01((Time.time - stateStarted) / 0.28f);
                    float easedCancel = 1f - cancel * cancel * (3f - 2f * cancel);
                    ApplyThrowPose(Mathf.Lerp(0.28f, 1f, charge), easedCancel);
                    break;
                case PoseState.FollowThrough:
                    // A linear fade from 1 to 0 over 0.42 s, the same time after which Update
                    // cancels the state.
                    ApplyThrowPose(1f - Mathf.Clamp01((Time.time - stateStarted) / 0.42f), 1f);
                    break;
                case PoseState.Recalling:
                    // Recall holds the turn at 0.75 strength, and Summoning uses full strength.
                    ApplyRecallPose(0.75f);
                    break;
                case PoseState.Summoning:
                    ApplyRecallPose(1f);
                    break;
                case PoseState.Catching:
                    // A linear fade from 1 to 0 over 0.28 s, matching the timeout in Update.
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
                    // In state None while ikBlend is still fading, a zero-strength recall writes
                    // each torso bone's base rotation and skips the arm IK, whose weight is then
                    // zero.
                    if (ikBlend > 0f)
                    {
                        ApplyRecallPose(0f);
                    }

                    break;
            }
        }

        /// <summary>
        /// amount is signed. Its sign chooses the side of the torso twist, and its magnitude,
        /// scaled by ikBlend and poseBlend, sets the strength. The torso offsets are written before
        /// the arm check, so they still apply on rigs without a full arm chain.
        /// </summary>
        private void ApplyThrowPose(float amount, float poseBlend = 1f)
        {
            float blend = Mathf.Clamp01(poseBlend);
            float power = Mathf.Clamp01(Mathf.Abs(amount)) * ikBlend * blend;
            float side = amount >= 0f ? 1f : -1f;
            RotateLocal(spine, new Vector3(0f, side * 15f * power, side * 5f * power));
            RotateLocal(chest, new Vector3(side * 5f * power, side * 20f * power, 0f));
            RotateLocal(rightShoulder, new Vector3(-10f * power, side * 25f * power, -10f * power));

            if (rightUpperArm == null || rightLowerArm == null || rightHand == null)
            {
                return;
            }

            // A near-zero look direction falls back to the body's forward.
            Vector3 aim = player.GetLookDir();
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = player.transform.forward;
            }

            const float armMaxLeadDegrees = 70f;
            // The aim may lead the body by at most 70 degrees. A look 120 degrees off forward is
            // rotated back to exactly 70 degrees.
            if (Vector3.Angle(player.transform.forward, aim) > armMaxLeadDegrees)
            {
                aim = Vector3.RotateTowards(player.transform.forward, aim, armMaxLeadDegrees * Mathf.Deg2Rad, 0f);
            }

            // Without a shoulder bone, the anchor is a point 1.5 m above the player's origin.
            Vector3 shoulder = rightShoulder != null ? rightShoulder.position : player.transform.position + Vector3.up * 1.5f;
            // Keeps the hand 0.45 m to the right so the arm path stays clear of the hip.
            Vector3 hipClearance = player.transform.right * 0.45f;
            // At amount 1 the hand reaches 0.6 m along the aim, and at -1 it reaches 0.6 m behind.
            Vector3 throwLift = aim * (amount * 0.6f);
            // The arc peaks at 0.25 m when the magnitude is 0.5 and is zero at 0 and 1, lifting
            // the hand mid-swing.
            Vector3 followLift = Vector3.up * (Mathf.Sin(Mathf.Clamp01(Mathf.Abs(amount)) * Mathf.PI) * 0.25f);
            Vector3 target = shoulder + hipClearance + throwLift + followLift;
            // A pole to the right and slightly down sets which way the elbow bends.
            Vector3 pole = player.transform.right - Vector3.up * 0.5f;
            // The IK weight leaves out the magnitude of amount, so the arm follows its target
            // fully even when the torso offset is small.
            ApplyArmIK(target, pole, ikBlend * blend);
            // The hand roll is written after the IK, on top of the hand's new world placement from
            // the solved forearm.
            RotateLocal(rightHand, new Vector3(0f, 0f, side * 15f * power));
            // The hammer spin is drawn only while the spin object is active.
            if (throwSpin != null && throwSpin.IsActive)
            {
                ApplyThrowSpinVisual();
            }
        }

        /// <summary>
        /// Fixed offsets that are not scaled by ikBlend, so the guard shows at full strength on its
        /// first frame.
        /// </summary>
        private void ApplyGuardPose()
        {
            RotateLocal(spine, new Vector3(-4f, 0f, 0f));
            RotateLocal(chest, new Vector3(-8f, 0f, 0f));
            RotateLocal(rightShoulder, new Vector3(-28f, 10f, 8f));
            RotateLocal(rightUpperArm, new Vector3(-42f, 8f, 4f));
            RotateLocal(rightLowerArm, new Vector3(-34f, 0f, 0f));
            RotateLocal(leftShoulder, new Vector3(-16f, -8f, -5f));
            RotateLocal(leftUpperArm, new Vector3(-24f, -8f, -4f));
        }

        private void ApplyRecallPose(float amount)
        {
            // Torso strength comes from amount times the global fade. A zero amount writes base
            // rotations only.
            float power = Mathf.Clamp01(amount) * ikBlend;
            // The direction is measured from the player's origin, not the shoulder.
            Vector3 targetPos = incomingTarget != null
                ? incomingTarget.position
                : player.transform.position + player.transform.forward * 2f;
            // Normalizing a zero difference gives zero, which the check below replaces with
            // forward.
            Vector3 toTarget = (targetPos - player.transform.position).normalized;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                toTarget = player.transform.forward;
            }

            const float maxTurnDegrees = 80f;
            // The reach is limited to 80 degrees from forward so the torso never twists toward a
            // target behind the player.
            if (Vector3.Angle(player.transform.forward, toTarget) > maxTurnDegrees)
            {
                toTarget = Vector3.RotateTowards(player.transform.forward, toTarget,
                    maxTurnDegrees * Mathf.Deg2Rad, 0f);
            }

            Vector3 localTarget = player.transform.InverseTransformDirection(toTarget);
            // The local yaw is clamped to ±45 degrees, then 40% goes to the spine and 60% to the
            // chest. For example, a target 80 degrees to the right gives 45, so the spine turns 18
            // degrees and the chest 27 at full power.
            float turn = Mathf.Clamp(Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg, -45f, 45f);
            RotateLocal(spine, new Vector3(0f, turn * 0.4f * power, 0f));
            RotateLocal(chest, new Vector3(-5f * power, turn * 0.6f * power, 0f));
            RotateLocal(rightShoulder, new Vector3(-20f * power, 10f * power, -10f * power));

            if (rightUpperArm == null || rightLowerArm == null || rightHand == null)
            {
                return;
            }

            // The hand sits 0.6 m from the shoulder along the direction to the target.
            Vector3 shoulderPos = rightUpperArm.position;
            const float desiredDist = 0.6f;
            Vector3 desiredTarget = shoulderPos + toTarget * desiredDist;
            float distToTarget = Vector3.Distance(shoulderPos, targetPos);
            // Inside 1.2 m the hand is drawn toward the target itself. At 0.6 m away it goes
            // halfway, and at 0 m it lands on the target.
            if (distToTarget < desiredDist * 2f)
            {
                desiredTarget = Vector3.Lerp(desiredTarget, targetPos, 1f - (distToTarget / (desiredDist * 2f)));
            }

            // The pole points up, so the elbow bends upward for the catch.
            Vector3 pole = player.transform.up;
            ApplyArmIK(desiredTarget, pole, power);
            RotateLocal(rightHand, new Vector3(8f * power, 0f, -8f * power));
        }

        /// <summary>
        /// The torso and left arm are scaled by the storm blend. The raised right arm follows
        /// amount directly, so the 1.18 overshoot reaches slightly farther.
        /// </summary>
        private void ApplyStormCallPose(float amount, float charge)
        {
            float power = Mathf.Clamp01(amount) * ikBlend;
            // A faded-out blend writes nothing, which lets the bones be left at the Animator's
            // sample.
            if (power <= 0.001f)
            {
                return;
            }

            float chargePower = Mathf.Clamp01(charge);
            // A shake at 34 rad/s (about 5.4 Hz) of at most 1.6 degrees, growing with charge
            // squared. For example, charge 0.5 gives at most 0.4 degrees.
            float quake = Mathf.Sin(Time.time * 34f) * 1.6f * chargePower * chargePower * power;
            RotateLocal(spine, new Vector3(-6f * power, 0f, quake * 0.3f));
            RotateLocal(chest, new Vector3(-9f * power - 3f * chargePower * power, 0f, quake * 0.5f));
            RotateLocal(hips, new Vector3(2f * power, 0f, 0f));
            RotateLocal(leftShoulder, new Vector3(-6f * power, -4f * power, -12f * power));
            RotateLocal(leftUpperArm, new Vector3(4f * power, 0f, -22f * power - 6f * chargePower * power));
            RotateLocal(rightShoulder, new Vector3(-26f * power, 4f * power, -14f * power));

            // The torso and left arm are posed before this check, so they still apply without a
            // full right arm chain.
            if (rightUpperArm == null || rightLowerArm == null || rightHand == null)
            {
                return;
            }

            // The hammer must stand straight above the hand before the bolt is
            // released. Keep the arm chain near full reach so the arm stretches skyward.
            float upper = Vector3.Distance(rightUpperArm.position, rightLowerArm.position);
            // The chain length is floored at 0.1 m to keep the reach positive on a degenerate rig.
            float lower = Vector3.Distance(rightLowerArm.position, rightHand.position);
            float chainLength = Mathf.Max(0.1f, upper + lower);
            // Mostly straight up, tilted slightly forward and toward the player's left.
            Vector3 upward = (Vector3.up * 6f + player.transform.forward * 0.4f - player.transform.right * 0.75f).normalized;
            // amount 0 keeps the arm along the player's up axis, and amount 1 points it along the
            // tilted upward direction.
            Vector3 desiredDirection = Vector3.Slerp(player.transform.up, upward, Mathf.Clamp01(amount));
            // Reach is 0.94 of the chain at amount 1, 0.976 at the 1.18 overshoot, and 0.74 at
            // amount 0, clamped to 0.7..1.02. ApplyArmIK caps any reach at 0.999 of the chain.
            float reach = chainLength * Mathf.Clamp(0.94f + (amount - 1f) * 0.2f, 0.7f, 1.02f);
            Vector3 desiredTarget = rightUpperArm.position + desiredDirection * reach;
            // Wrist roll 0 sets the forearm twist to a fixed value during the cast.
            ApplyArmIK(desiredTarget, player.transform.forward, Mathf.Clamp01(amount) * ikBlend, 0f);
            // The hammer head is turned toward world up at the torso strength.
            ApplyEquippedHammerVisual(Vector3.up, power);
        }

        /// <summary>
        /// Turns the equipped item so the vector from its origin to its effect anchor points along
        /// direction, blended by weight. Rotations before and after are recorded for
        /// RestorePosedHammerVisual.
        /// </summary>
        private void ApplyEquippedHammerVisual(Vector3 direction, float weight)
        {
            if (direction.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            // Without VisEquipment or a right-hand anchor there is no item to turn.
            VisEquipment equipment = player.GetComponent<VisEquipment>();
            Transform handAnchor = equipment != null ? equipment.m_rightHand : null;
            if (handAnchor == null)
            {
                return;
            }

            // Only the first child with a hammer effect anchor is posed. The method returns after
            // it, or at the first one whose anchor sits on its origin.
            for (int i = 0; i < handAnchor.childCount; i++)
            {
                Transform equippedItem = handAnchor.GetChild(i);
                Transform effectAnchor = MjolnirEffects.FindHammerEffectAnchor(equippedItem.gameObject);
                if (effectAnchor == null)
                {
                    continue;
                }

                Vector3 currentHead = effectAnchor.position - equippedItem.position;
                if (currentHead.sqrMagnitude <= 0.000001f)
                {
                    return;
                }

                posedHammerVisual = equippedItem;
                posedHammerBaseLocalRotation = equippedItem.localRotation;
                // The world rotation is built as the swing from the current head vector to the
                // target, times the current rotation, then slerped by weight.
                Quaternion ideal = Quaternion.FromToRotation(currentHead.normalized, direction.normalized) * equippedItem.rotation;
                equippedItem.rotation = Quaternion.Slerp(equippedItem.rotation, ideal, Mathf.Clamp01(weight));
                posedHammerAppliedLocalRotation = equippedItem.localRotation;
                return;
            }
        }

        /// <summary>
        /// Uses the same search as ApplyEquippedHammerVisual, but the spin object sets the rotation
        /// from the item and its head vector.
        /// </summary>
        private void ApplyThrowSpinVisual()
        {
            if (throwSpin == null)
            {
                return;
            }

            VisEquipment equipment = player.GetComponent<VisEquipment>();
            Transform handAnchor = equipment != null ? equipment.m_rightHand : null;
            if (handAnchor == null)
            {
                return;
            }

            for (int i = 0; i < handAnchor.childCount; i++)
            {
                Transform equippedItem = handAnchor.GetChild(i);
                Transform effectAnchor = MjolnirEffects.FindHammerEffectAnchor(equippedItem.gameObject);
                if (effectAnchor == null)
                {
                    continue;
                }

                Vector3 currentHead = effectAnchor.position - equippedItem.position;
                if (currentHead.sqrMagnitude <= 0.000001f)
                {
                    return;
                }

                posedHammerVisual = equippedItem;
                posedHammerBaseLocalRotation = equippedItem.localRotation;
                // The local rotation is read again after the spin writes, so the restore compares
                // against what was actually applied.
                throwSpin.ApplyHammerVisual(equippedItem, currentHead);
                posedHammerAppliedLocalRotation = equippedItem.localRotation;
                return;
            }
        }

        /// <summary>
        /// Runs at the start of each LateUpdate and in CancelPose. The record is always cleared, so
        /// HammerRotation falls back to the hand until a pose writes again.
        /// </summary>
        private void RestorePosedHammerVisual()
        {
            // Undoes the change only if the item still holds the written rotation within 0.05
            // degrees. Any later change by other code is left in place.
            if (posedHammerVisual != null &&
                Quaternion.Angle(posedHammerVisual.localRotation, posedHammerAppliedLocalRotation) <= 0.05f)
            {
                posedHammerVisual.localRotation = posedHammerBaseLocalRotation;
            }

            posedHammerVisual = null;
            posedHammerBaseLocalRotation = Quaternion.identity;
            posedHammerAppliedLocalRotation = Quaternion.identity;
        }

        /// <summary>
        /// hover blends between a hover shape (flying 0) and a flying shape (flying 1). Legs, hips
        /// tuck and left arm use flyingPower and vanish in hover, while the right shoulder and arm
        /// use power and stay posed.
        /// </summary>
        private void ApplyFlightPose(float amount)
        {
            float pose = Mathf.Clamp01(amount);
            float power = ikBlend * pose;
            if (power <= 0.001f)
            {
                return;
            }

            float speed = Mathf.Clamp01(flightPoseSpeed);
            float hover = Mathf.Clamp01(flightPoseHover);
            float brake = Mathf.Clamp01(flightPoseBrake);
            float dive = Mathf.Clamp01(flightPoseDive);
            float bank = Mathf.Clamp(flightPoseBank, -1f, 1f);
            float flying = 1f - hover;
            float flyingPower = power * flying;

            // Hip tuck grows from 34 to 58 degrees with speed, then is pulled toward 27 by brake
            // and toward 72 by dive. For example, speed 1 with dive 1 gives 72.
            float tuck = Mathf.Lerp(34f, 58f, speed);
            tuck = Mathf.Lerp(tuck, 27f, brake);
            tuck = Mathf.Lerp(tuck, 72f, dive);
            RotateLocal(hips, new Vector3(tuck * flyingPower, 0f, -bank * 10f * flyingPower));
            RotateLocal(spine, new Vector3((-7f - flightPoseClimb * 3f) * flyingPower, bank * 2f * flyingPower, -bank * 5f * flyingPower));
            RotateLocal(chest, new Vector3((-11f - flightPoseClimb * 4f) * flyingPower, bank * 3f * flyingPower, -bank * 8f * flyingPower));

            // The right thigh kicks 5 degrees more than the left, and the right shin bends
            // further.
            float kick = Mathf.Lerp(7f, 17f, speed);
            RotateLocal(leftUpperLeg, new Vector3(kick * flyingPower, 0f, 4f * flyingPower));
            RotateLocal(rightUpperLeg, new Vector3((kick + 5f) * flyingPower, 0f, -4f * flyingPower));
            RotateLocal(leftLowerLeg, new Vector3(-5f * flyingPower, 0f, 0f));
            RotateLocal(rightLowerLeg, new Vector3(-18f * flyingPower, 0f, 0f));

            // Clear the hips/legs: throwing arm back, steering arm out.
            RotateLocal(leftShoulder, new Vector3(-9f * flyingPower, -5f * flyingPower, -13f * flyingPower));
            RotateLocal(leftUpperArm, new Vector3(7f * flyingPower, 0f, Mathf.Lerp(-27f, -42f, speed) * flyingPower));
            // Lerped by flying, so hover keeps a small raise and full flight lifts the shoulder
            // further.
            RotateLocal(rightShoulder, new Vector3(
                Mathf.Lerp(-5f, -20f, flying) * power,
                Mathf.Lerp(4f, 7f, flying) * power,
                Mathf.Lerp(-3f, -12f, flying) * power));

            if (rightUpperArm == null || rightLowerArm == null || rightHand == null)
            {
                return;
            }

            // The chain length comes from the current bone positions and is floored at 0.1 m.
            float upper = Vector3.Distance(rightUpperArm.position, rightLowerArm.position);
            float lower = Vector3.Distance(rightLowerArm.position, rightHand.position);
            float chainLength = Mathf.Max(0.1f, upper + lower);
            // The arm lift above the heading shrinks from 0.72 at rest to 0.34 at full speed, and
            // dive pulls it to -0.08, slightly below the heading. In full hover the lift is 0.18.
            float desiredDistance = Mathf.Lerp(0.72f, 0.34f, speed);
            desiredDistance = Mathf.Lerp(desiredDistance, -0.08f, dive);
            float armDistance = Mathf.Lerp(0.18f, desiredDistance, flying);
            Vector3 heading = flightPoseDirection.sqrMagnitude > 0.001f
                ? flightPoseDirection.normalized
                : player.transform.forward;
            // The target direction is the heading plus that lift and 0.1 to the right, normalized.
            // Only its direction matters here.
            Vector3 target = (heading + Vector3.up * armDistance + player.transform.right * 0.1f).normalized;
            // Reach is 0.94 to 0.985 of the chain, driven by the larger of speed and pull, and
            // 0.82 in hover.
            float armReach01 = Mathf.Lerp(0.94f, 0.985f, Mathf.Max(speed, flightPosePull));
            float reachScale = Mathf.Lerp(0.82f, armReach01, flying);
            Vector3 desiredTarget = rightUpperArm.position + target * (chainLength * reachScale);
            Vector3 pole = player.transform.right - Vector3.up * 0.2f;
            // The weight reaches 1 once power is about 0.83 or more, so the arm locks on before
            // the body fade finishes.
            ApplyArmIK(desiredTarget, pole, Mathf.Clamp01(power * 1.2f), FlightHammerRollDegrees);
            // A small hand tilt is written before the hand is aimed, and AimFlightHandForward then
            // turns the whole hand from there.
            RotateLocal(rightHand, new Vector3(
                Mathf.Lerp(-3f, -8f, flying) * power,
                0f,
                Mathf.Lerp(-2f, -5f, flying) * power));
            // Finish the wrist against the actual flight vector after the
            // full-reach arm IK: the hammer head is the aerodynamic surface.
            AimFlightHandForward(heading, power);
            // The hammer head is turned along the smoothed heading, not the raw target.
            ApplyEquippedHammerVisual(heading, power);
        }

        /// <summary>
        /// Rotates the hand so the wrist-to-middle-knuckle axis points along direction, blended by
        /// weight. It writes through SetBoneWorldRotation so the change can be undone.
        /// </summary>
        private void AimFlightHandForward(Vector3 direction, float weight)
        {
            // Needs both the hand and the middle knuckle bone, a non-zero direction and a positive
            // weight.
            if (rightHand == null || rightMiddleProximal == null || direction.sqrMagnitude <= 0.000001f || weight <= 0f)
            {
                return;
            }

            // A knuckle sitting on the wrist gives no usable axis, so nothing is written.
            Vector3 currentFingerAxis = rightMiddleProximal.position - rightHand.position;
            if (currentFingerAxis.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            Quaternion ideal = Quaternion.FromToRotation(currentFingerAxis.normalized, direction.normalized) * rightHand.rotation;
            SetBoneWorldRotation(rightHand, Quaternion.Slerp(rightHand.rotation, ideal, Mathf.Clamp01(weight)));
        }

        /// <summary>
        /// An analytic two-bone solve that writes only the upper and lower arm. The hand keeps its
        /// local rotation and follows the forearm.
        /// </summary>
        private void ApplyArmIK(Vector3 targetPosition, Vector3 poleVector, float weight, float? wristRollDegrees = null)
        {
            if (rightUpperArm == null || rightLowerArm == null || rightHand == null || weight <= 0f)
            {
                return;
            }

            // Capture the complete arm chain before applying aim. The IK must be solved as one
            // shoulder-elbow-wrist chain; changing the hand afterward moves the lower arm.
            Quaternion capturedUpperBase = rightUpperArm.rotation;
            // These are world rotations. Both swings below are applied on top of them.
            Quaternion capturedLowerBase = rightLowerArm.rotation;
            Vector3 shoulder = rightUpperArm.position;
            Vector3 elbow = rightLowerArm.position;
            Vector3 wrist = rightHand.position;
            float upperLength = Vector3.Distance(shoulder, elbow);
            float lowerLength = Vector3.Distance(elbow, wrist);
            float chainLength = upperLength + lowerLength;

            Vector3 targetDirection = targetPosition - shoulder;
            // The reach is capped at 99.9% of the chain so the arm never fully straightens, and
            // the elbow bend direction stays defined.
            float reachDistance = Mathf.Min(targetDirection.magnitude, chainLength * 0.999f);
            // A target on the shoulder gives no direction to aim at.
            if (reachDistance < 0.001f)
            {
                return;
            }

            targetDirection.Normalize();
            // Law of cosines for the angle at the shoulder. For example, upper 0.3, lower 0.3 and
            // reach 0.42 give cos 0.7, which is about 45.6 degrees. The clamp keeps Acos defined
            // when rounding pushes the ratio past ±1.
            float cosine = Mathf.Clamp((upperLength * upperLength + reachDistance * reachDistance - lowerLength * lowerLength)
                                       / (2f * upperLength * reachDistance), -1f, 1f);
            float shoulderSwing = Mathf.Acos(cosine) * Mathf.Rad2Deg;

            // The bend axis is perpendicular to both pole and aim, so the elbow bends in the plane
            // they span.
            Vector3 bendAxis = Vector3.Cross(poleVector, targetDirection).normalized;
            // A pole parallel to the aim gives a zero cross product, and Unity's normalized
            // returns zero, so world up is used instead.
            if (bendAxis.sqrMagnitude < 0.001f)
            {
                bendAxis = Vector3.up;
            }

            // The upper arm is the aim rotated by the shoulder angle about the bend axis. The
            // elbow lands at upper-arm length along it.
            Vector3 desiredUpperDirection = Quaternion.AngleAxis(-shoulderSwing, bendAxis) * targetDirection;
            Vector3 desiredElbowPosition = shoulder + desiredUpperDirection * upperLength;
            // The forearm points from the solved elbow to the capped target point.
            Vector3 desiredLowerDirection =
                (shoulder + targetDirection * reachDistance - desiredElbowPosition).normalized;

            // A minimal swing from the current upper-arm direction to the solved one, applied in
            // world space.
            Quaternion upperSwing = Quaternion.FromToRotation(
                (elbow - shoulder).normalized, desiredUpperDirection);
            Quaternion targetUpperRotation = upperSwing * capturedUpperBase;

            Vector3 originalLowerDirection = (wrist - elbow).normalized;
            // The upper swing also carries the forearm, so the forearm's own swing starts from its
            // carried direction.
            Vector3 lowerAimDirection = upperSwing * originalLowerDirection;
            Quaternion lowerSwing = Quaternion.FromToRotation(lowerAimDirection, desiredLowerDirection);
            // The forearm receives both swings on top of its captured rotation.
            Quaternion targetLowerRotation = lowerSwing * upperSwing * capturedLowerBase;
            // When a roll is given, the twist the swings add about the forearm axis is measured
            // and then corrected to the requested roll. Because the correction turns about the
            // forearm's aimed axis, the elbow position is unchanged.
            if (wristRollDegrees.HasValue)
            {
                Quaternion forearmSwing = lowerSwing * upperSwing;
                float currentRoll = TwistMath.TwistDegrees(
                    forearmSwing.x, forearmSwing.y, forearmSwing.z, forearmSwing.w,
                    new FlightVector(desiredLowerDirection.x, desiredLowerDirection.y, desiredLowerDirection.z));
                targetLowerRotation = Quaternion.AngleAxis(wristRollDegrees.Value - currentRoll, desiredLowerDirection)
                    * targetLowerRotation;
            }

            // The forearm rolls about its own aimed axis, so the wrist roll does not move the elbow bend.
            SetBoneWorldRotation(rightUpperArm, Quaternion.Slerp(capturedUpperBase, targetUpperRotation, weight));
            // Both bones are slerped from their captured rotations, so weight 0.5 places the arm
            // halfway between the animated pose and the solved pose.
            SetBoneWorldRotation(rightLowerArm, Quaternion.Slerp(capturedLowerBase, targetLowerRotation, weight));
        }

        /// <summary>
        /// The offset is applied to the stored base, not the bone's current rotation, so calling
        /// this again in the same frame replaces the earlier offset instead of adding to it.
        /// </summary>
        private void RotateLocal(Transform bone, Vector3 euler)
        {
            if (bone == null)
            {
                return;
            }

            // The first write to a bone records its current local rotation as the base to return
            // to.
            if (!boneOffsets.TryGetValue(bone, out BoneOffset offset))
            {
                offset = new BoneOffset { BaseLocalRotation = bone.localRotation };
                boneOffsets.Add(bone, offset);
            }

            // Euler angles are in degrees and interpreted in the parent's local frame, after the
            // base rotation.
            Quaternion target = offset.BaseLocalRotation * Quaternion.Euler(euler);
            bone.localRotation = target;
            offset.AppliedLocalRotation = target;
            offset.HasLocalValue = true;
        }

        /// <summary>
        /// Writes a world rotation and records the resulting local rotation, so world-space IK
        /// writes can be undone like local offsets. Callers check the bone for null first.
        /// </summary>
        private void SetBoneWorldRotation(Transform bone, Quaternion targetRotation)
        {
            if (!boneOffsets.TryGetValue(bone, out BoneOffset offset))
            {
                offset = new BoneOffset { BaseLocalRotation = bone.localRotation };
                boneOffsets.Add(bone, offset);
            }

            // The local value is read back after the write, so the recorded value matches what
            // PrepareBonesForIK and RestoreBoneOffsets will compare against.
            bone.rotation = targetRotation;
            offset.AppliedLocalRotation = bone.localRotation;
            offset.HasLocalValue = true;
        }

        /// <summary>
        /// Returns each bone to its base only while it still holds the written rotation within 0.05
        /// degrees, leaving any fresher Animator sample in place.
        /// </summary>
        private void RestoreBoneOffsets()
        {
            foreach (var entry in boneOffsets)
            {
                Transform bone = entry.Key;
                BoneOffset offset = entry.Value;
                if (bone != null && offset.HasLocalValue &&
                    Quaternion.Angle(bone.localRotation, offset.AppliedLocalRotation) <= 0.05f)
                {
                    bone.localRotation = offset.BaseLocalRotation;
                }
            }

            // Clearing means the next pose records fresh bases from whatever the bones hold then.
            boneOffsets.Clear();
        }

        /// <summary>
        /// Restores the hammer and bones and drops to state None when the component is disabled.
        /// Flight and storm values stay until the next Begin or CancelPose call overwrites them.
        /// </summary>
        private void OnDisable()
        {
            throwSpin?.Reset();
            RestorePosedHammerVisual();
            RestoreBoneOffsets();
            state = PoseState.None;
        }

        /// <summary>
        /// A class rather than a struct, so PrepareBonesForIK can update an entry in place while it
        /// enumerates the dictionary.
        /// </summary>
        private sealed class BoneOffset
        {
            /// <summary>
            /// The local rotation to return to. It is re-based each frame when the Animator has
            /// written a new sample.
            /// </summary>
            internal Quaternion BaseLocalRotation;
            /// <summary>
            /// The local rotation last written by this driver, compared within 0.05 degrees to tell
            /// whether anything has overwritten the bone since.
            /// </summary>
            internal Quaternion AppliedLocalRotation;
            internal bool HasLocalValue;
        }
    }
}
