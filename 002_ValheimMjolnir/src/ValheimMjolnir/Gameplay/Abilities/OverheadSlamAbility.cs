/*
 * Runs the charged ground slam as a state machine with three phases: charging, a timed swing, and
 * a recovery window. TickInput starts or cancels a charge, and it fires once the hold reaches 5
 * seconds and the left mouse button is pressed. Fire pays the stamina and durability, builds the
 * profile and schedules the landing time. Each Tick then calls TickSwing, which waits for that
 * time and applies damage, lightning and visuals at the ground point. ClearCharge and ClearSwing
 * reset each phase on their own. Cancel and ForceCleanup reset all of it.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Gameplay.Services;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class OverheadSlamAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.overheadslam";
        private const string DrainId = "mjolnir.overheadslam.charge";
        private const float AbandonSwingAfterSeconds = 3f;

        /// <summary>
        /// Holds the player who began the charge, so TickInput can drop the charge if a different
        /// player is passed in.
        /// </summary>
        private Player chargingPlayer;
        /// <summary>
        /// Stores the time the charge began, and is negative when no charge is running. Every
        /// charge test keys on this sign.
        /// </summary>
        private float chargeStart = -1f;
        /// <summary>
        /// Ensures the "ready" log fires once per charge. ClearCharge resets it.
        /// </summary>
        private bool stormReadyNotice;
        /// <summary>
        /// A static field, so code outside this instance can see who is charging. Tick reads it to
        /// aim the ready sparks, and ClearCharge is the only place here that nulls it.
        /// </summary>
        internal static Player StormChargingPlayer;
        private float recoveryUntil;
        private Player swingPlayer;
        /// <summary>
        /// Stores the profile built at fire time and used at landing. It is reset to default by
        /// ClearSwing.
        /// </summary>
        private OverheadSlamProfile swingProfile;
        /// <summary>
        /// Records the item that was in the right hand when the swing began. TickSwing abandons the
        /// swing if the hand holds anything else.
        /// </summary>
        private ItemDrop.ItemData stormSwingToken;
        /// <summary>
        /// Stores the scheduled landing time, and is negative when no swing is queued.
        /// </summary>
        private float swingLandsAt = -1f;

        public string Id => AbilityId;
        /// <summary>
        /// Counts as active while charging, while a swing is still pending, and until the recovery
        /// time has passed. This blocks a new start during any of these phases.
        /// </summary>
        public bool IsActive => chargeStart >= 0f || IsSwingPending || Time.time < recoveryUntil;
        internal bool IsCharging => chargeStart >= 0f;
        internal float ChargeSeconds => chargeStart < 0f ? -1f : Time.time - chargeStart;
        /// <summary>
        /// Gives a swing 3 seconds of grace past its landing time. For example, a swing that lands
        /// at t=10 stays pending until t=13, and after that TickSwing treats it as abandoned.
        /// </summary>
        private bool IsSwingPending => swingLandsAt >= 0f && Time.time <= swingLandsAt + AbandonSwingAfterSeconds;

        /// <summary>
        /// Checks the same conditions Start enforces, but without messages or side effects. The
        /// stamina check is left out.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // The player is tested both against C# null and through Unity's overloaded bool, so a
            // destroyed player object also fails.
            return player != null && player && !IsActive && context.Config.EnableOverheadSlam.Value
                && AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true)
                && player.IsOnGround() && !player.IsSwimming();
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableOverheadSlam.Value || IsActive)
            {
                return AbilityStartResult.Rejected;
            }
            // A non-null result from the shared gate is passed back to the caller unchanged.
            AbilityStartResult? refusal = AbilityGate.Refuse(
                context, player, AbilityId, player.RightItem, true, true);
            if (refusal.HasValue)
            {
                return refusal.Value;
            }
            if (!player.IsOnGround() || player.IsSwimming())
            {
                context.Messages.Show(player, "$msg_mjolnir_need_ground");
                return AbilityStartResult.Blocked;
            }
            // Only checks that 40 stamina could be paid and takes none of it yet. Fire pays the
            // cost when the slam is released.
            if (!context.Stamina.CanPay(player, 40f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            chargingPlayer = player;
            // Setting chargeStart is what puts the ability into the charging phase. IsActive,
            // IsCharging and Tick all read it.
            chargeStart = Time.time;
            stormReadyNotice = false;
            StormChargingPlayer = player;
            context.Logger.LogInfo("Thunder Quake charging (tap mode).");
            // Opens a stamina drain under DrainId at rate 0. ClearCharge stops this same drain.
            context.Stamina.BeginDrain(DrainId, 0f);
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Runs once per frame with the current input. If the modifier key is held, any running
        /// charge is dropped so that modifier combinations don't trigger the slam.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            if (modifierHeld)
            {
                if (chargeStart >= 0f)
                {
                    ClearCharge(context);
                }
                return;
            }
            // Pressing the slam key starts a charge only if no charge or pending swing exists. The
            // return skips the other checks for that frame.
            if (context.Input.IsDown(context.Input.OverheadSlam)
                && chargeStart < 0f && !IsSwingPending)
            {
                Start(context);
                return;
            }
            if (chargeStart < 0f)
            {
                return;
            }
            // Drops the charge if the player changes, can no longer throw, no longer holds the
            // hammer in the right hand, or starts swimming.
            if (chargingPlayer != player || !MjolnirAbilityCommon.CanContinueThrow(player)
                || player.RightItem == null || !MjolnirItemIdentity.IsMjolnir(player.RightItem)
                || player.IsSwimming())
            {
                ClearCharge(context);
                return;
            }
            if (context.Input.IsDown(context.Input.CancelAbility))
            {
                ClearCharge(context);
                return;
            }
            // Fires only after a full 5-second hold plus a left-mouse press, so ClassifyHold
            // always returns Maximum on this path.
            if (Time.time - chargeStart >= 5f && UnityEngine.Input.GetMouseButtonDown(0))
            {
                Fire(context, player);
            }
        }

        /// <summary>
        /// Turns a finished charge into a scheduled swing. If any step fails, the finally block
        /// undoes the slam effect and the swing speed, so a failed fire leaves no visuals running.
        /// </summary>
        private void Fire(MjolnirAbilityContext context, Player player)
        {
            float heldSeconds = Time.time - chargeStart;
            OverheadSlamStage stage = ClassifyHold(context.Config, heldSeconds);
            // Clears the charge first but keeps the slam effect, so the charge visual carries into
            // the swing. The finally block stops it if the swing never begins.
            ClearCharge(context, true);
            bool swingStarted = false;
            try
            {
                if (stage == OverheadSlamStage.None)
                {
                    return;
                }
                // Probes the ground before spending anything, so a slam started in mid-air or over
                // a steep surface costs no stamina or durability.
                if (!TryResolveSurface(player, out RaycastHit preflightHit))
                {
                    context.Messages.Show(player, "$msg_mjolnir_need_ground");
                    return;
                }
                var item = player.RightItem;
                if (item == null || item.m_durability < 10f)
                {
                    context.Messages.Show(player, "Thunder Quake / Storm Cleaver requires 10 durability.");
                    return;
                }
                float staminaBefore = player.GetStamina();
                if (!context.Stamina.TryPay(player, 40f))
                {
                    context.Messages.Show(player, "$msg_mjolnir_stamina");
                    return;
                }
                // Takes 10 durability and clamps at 0, after the 10-durability check above.
                item.m_durability = Mathf.Max(0f, item.m_durability - 10f);
                context.Logger.LogInfo($"Thunder Quake requested stamina={40f * StormDamage.CostFactor(item.m_quality):F1}, actual={staminaBefore - player.GetStamina():F2}, durability={item.m_durability:F1} (-10)");
                OverheadSlamProfile profile = OverheadSlamMath.Build(
                    stage,
                    context.Config.OverheadSlamMinimumRadius.Value,
                    context.Config.OverheadSlamMaximumRadius.Value,
                    StormDamage.Slam(player.RightItem.m_quality),
                    StormDamage.Slam(player.RightItem.m_quality),
                    context.Config.OverheadSlamMinimumStagger.Value,
                    context.Config.OverheadSlamMaximumStagger.Value,
                    context.Config.OverheadSlamMinimumKnockback.Value,
                    context.Config.OverheadSlamMaximumKnockback.Value,
                    context.Config.OverheadSlamCraterRadius.Value,
                    context.Config.OverheadSlamCraterDepth.Value);
                // The 300-second cooldown starts once payment succeeds, even if the animation code
                // below throws.
                context.Cooldowns.Start(AbilityId, 300f);
                float swingSpeed = StormSlamSwingSpeed.Begin(player);
                // Animation failures are logged and otherwise ignored, so the slam still lands
                // without its pose.
                try
                {
                    StormBluntSlamPose.Begin(player, context.Config.OverheadSlamImpactDelay.Value / swingSpeed);
                    StormSlamSwingSpeed.NetworkSwing(player, context.Config.OverheadSlamImpactDelay.Value / swingSpeed);
                    MjolnirBorrowedAnimation.TryPlay(player, StormWeaponMode.SlashHeld(player) ? "Battleaxe" : "SledgeIron", context.Logger);
                }
                catch (Exception animationError)
                {
                    context.Logger.LogWarning($"Mjolnir overhead slam animation failed: {animationError}");
                }
                swingPlayer = player;
                swingProfile = profile;
                stormSwingToken = player.RightItem;
                // The landing delay is divided by the swing speed. For example, a 0.6 s impact
                // delay at speed 1.2 lands 0.5 s later. A negative configured delay is clamped to
                // 0.
                swingLandsAt = Time.time + (Mathf.Max(0f, context.Config.OverheadSlamImpactDelay.Value) / swingSpeed);
                swingStarted = true;
                context.Logger.LogInfo($"[SLAM][SWING] speed={swingSpeed} impactDelay={swingLandsAt - Time.time} chargeEffectRetained=true");
                context.Logger.LogInfo($"Mjolnir overhead slam swing started at {stage}.");
            }
            finally
            {
                if (!swingStarted)
                {
                    StormSpecialFeedback.StopSlamEffect();
                    StormSlamSwingSpeed.End();
                }
            }
        }

        /// <summary>
        /// Advances a queued swing once per frame. Before landing time it keeps the swing speed and
        /// the full-intensity sparks going. At landing it applies the slam once and clears the
        /// swing.
        /// </summary>
        private void TickSwing(MjolnirAbilityContext context)
        {
            if (swingLandsAt < 0f)
            {
                return;
            }
            // Cancels the swing if the player is gone, dead or teleporting, or if the right-hand
            // item is no longer the one that started it.
            if (swingPlayer == null || swingPlayer.IsDead() || swingPlayer.IsTeleporting() || stormSwingToken == null || swingPlayer.RightItem != stormSwingToken) { ClearSwing(); return; }
            if (Time.time < swingLandsAt) { StormSlamSwingSpeed.Tick(swingPlayer); StormReadySparks.Slam(swingPlayer, context.Config, 1f); }
            if (swingLandsAt < 0f)
            {
                return;
            }
            Player player = swingPlayer;
            if (player == null || !player || player.IsDead() || player.IsTeleporting())
            {
                ClearSwing();
                return;
            }
            if (!IsSwingPending)
            {
                context.Logger.LogWarning(
                    "Mjolnir overhead slam swing outlived its landing window and was abandoned.");
                ClearSwing();
                return;
            }
            if (Time.time < swingLandsAt)
            {
                return;
            }
            // The profile is copied before ClearSwing, because ClearSwing resets swingProfile to
            // default.
            OverheadSlamProfile profile = swingProfile;
            ClearSwing();
            // Recovery starts at landing, even if the ground probe below fails, so IsActive stays
            // true for the configured recovery time.
            recoveryUntil = Time.time + context.Config.OverheadSlamRecoverySeconds.Value;
            if (!TryResolveSurface(player, out RaycastHit resolvedGroundHit))
            {
                context.Messages.Show(player, "$msg_mjolnir_need_ground");
                return;
            }
            Vector3 center = resolvedGroundHit.point;
            // Uses the hit normal unless it is nearly zero, and falls back to straight up in that
            // case.
            Vector3 surfaceNormal = resolvedGroundHit.normal.sqrMagnitude > 0.001f
                ? resolvedGroundHit.normal.normalized : Vector3.up;
            context.Logger.LogDebug(
                $"Mjolnir overhead slam landed at {profile.Stage} on {center}.");
            ApplyImpact(context, player, center, profile);
            DeployGroundLightning(context, player, center, profile);
            Present(context, player, center, surfaceNormal, profile);
        }

        /// <summary>
        /// A reused buffer of 16 slots, so the probe does not allocate. Any hits beyond 16 are
        /// dropped by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] groundProbeHits = new RaycastHit[16];
        private const float GroundProbeDistance = 2f;

        /// <summary>
        /// Finds the nearest usable ground under a grounded player. It casts from 0.65 above the
        /// feet down 2 units, which reaches about 1.35 below the feet. Hits on the Ignore Raycast
        /// layer and triggers are skipped.
        /// </summary>
        private bool TryResolveSurface(Player player, out RaycastHit resolvedHit)
        {
            resolvedHit = default;
            if (!player.IsOnGround())
            {
                return false;
            }
            Vector3 origin = player.transform.position + Vector3.up * 0.65f;
            int hitCount = Physics.RaycastNonAlloc(
                origin, Vector3.down, groundProbeHits, GroundProbeDistance, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = groundProbeHits[i];
                // Rejects surfaces steeper than a normal.y of 0.25, the player's own colliders,
                // and any collider belonging to a Character, so the slam centers on terrain or
                // structures rather than creatures.
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.25f
                    || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                nearest = hit.distance; resolvedHit = hit;
            }
            // Returns false when no hit passed the filters, because nearest then keeps its
            // MaxValue start.
            return nearest < float.MaxValue;
        }

        private static void DeployGroundLightning(MjolnirAbilityContext context, Player player, Vector3 center, OverheadSlamProfile profile) => StormThunderLegacy.SlamVisual(context, center);

        private static OverheadSlamStage ClassifyHold(MjolnirConfig config, float heldSeconds)
        {
            // Any hold of 5 seconds or more maps to Maximum, and anything shorter maps to None,
            // which Fire treats as no slam.
            return heldSeconds >= 5f ? OverheadSlamStage.Thunderous : OverheadSlamStage.None;
        }

        /// <summary>
        /// Applies damage, skill gain and noise. Any exception is logged here and not rethrown, so
        /// Present still runs.
        /// </summary>
        private static void ApplyImpact(MjolnirAbilityContext context, Player player, Vector3 center, OverheadSlamProfile profile)
        {
            try
            {
                StormEnvironmentalImpact.Apply(player, center);
                // StormSlamImpact is set only for the duration of the damage call, and the finally
                // block resets it even if the call throws.
                MjolnirImpactService.StormSlamImpact = true;
                try { context.Impact.DamageDestructiblesAt(player, center, profile.Radius, profile.Damage, false, profile.Stagger, profile.Knockback, true); }
                finally { MjolnirImpactService.StormSlamImpact = false; }
                player.RaiseSkill(Skills.SkillType.Clubs, 2f);
                player.AddNoise(100f);
            }
            catch (Exception exception)
            {
                context.Logger.LogError($"Mjolnir overhead slam impact failed: {exception}");
            }
        }

        /// <summary>
        /// Plays the visual side of the landing. Each step runs inside one try block, so a failure
        /// skips the remaining effects but never affects the damage already applied.
        /// </summary>
        private static void Present(MjolnirAbilityContext context, Player player, Vector3 center, Vector3 surfaceNormal, OverheadSlamProfile profile)
        {
            try
            {
                // The crater is made only when the player is not in slash mode. Even then it is
                // enabled only if both the crater depth and the radius are positive.
                if (!StormWeaponMode.SlashHeld(player))
                {
                    MjolnirTerrainCrater.TryCreate(center, new CraterProfile(
                        profile.CraterDepth > 0f && profile.CraterRadius > 0f,
                        OverheadSlamMath.StageScale(profile.Stage),
                        profile.CraterRadius,
                        profile.CraterDepth));
                }
                MjolnirEffects.CreateSlamImpact(center, surfaceNormal, context.Config, true);
                float scale = OverheadSlamMath.StageScale(profile.Stage);
                // Worthiness is divided by 100 before the fear wave uses it. For example, a level
                // of 50 becomes 0.5.
                MjolnirFearWave.Apply(center, context.Worthiness.GetWorthinessLevel(player) / 100f, scale, context.Config);
                MjolnirEffects.CreateAreaLightningImpact(center, context.Config, 0.9f);
                if (profile.Stage == OverheadSlamStage.Thunderous)
                {
                    MjolnirEffects.CreateOverheadSlamDoublePulse(center, surfaceNormal, profile.Radius, context.Config);
                }
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                // The camera shake reaches three times the damage radius.
                MjolnirEffects.Shake(center, profile.Radius * 3f, 1.1f, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir overhead slam presentation failed: {exception}");
            }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            // Spark intensity ramps with the hold time. For example, 2.5 s into the 5-second
            // charge gives 0.5, and it stays at 1 after that.
            if (chargeStart >= 0f && StormChargingPlayer != null) StormReadySparks.Slam(StormChargingPlayer, context.Config, Mathf.Clamp01((Time.time - chargeStart) / 5f));
            if (chargeStart >= 0f && !stormReadyNotice && Time.time - chargeStart >= 5f)
            {
                stormReadyNotice = true;
                context.Logger.LogInfo("Thunder Quake ready.");
            }
            TickSwing(context);
        }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            ClearCharge(context);
            ClearSwing();
            // Sets recovery to 0 so IsActive turns false at once after a cancel.
            recoveryUntil = 0f;
        }

        private void ClearSwing()
        {
            StormSpecialFeedback.StopSlamEffect();
            StormSlamSwingSpeed.End();
            stormSwingToken = null; swingPlayer = null; swingProfile = default; swingLandsAt = -1f;
        }

        /// <summary>
        /// Ends the charge phase. The slam effect is left running only when Fire passes true. The
        /// stamina drain opened in Start is always stopped.
        /// </summary>
        private void ClearCharge(MjolnirAbilityContext context, bool preserveSlamEffect = false)
        {
            StormChargingPlayer = null;
            stormReadyNotice = false;
            if (!preserveSlamEffect) StormSpecialFeedback.StopSlamEffect();
            chargingPlayer = null;
            chargeStart = -1f;
            context.Stamina.StopDrain(DrainId);
        }

        /// <summary>
        /// If Cancel throws, the catch resets the fields and effects directly, so the ability
        /// cannot stay stuck in an active state.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                StormSpecialFeedback.StopSlamEffect();
                StormSlamSwingSpeed.End();
                stormSwingToken = null;
                context.Logger.LogWarning($"Mjolnir overhead slam force cleanup failed: {exception}");
                chargingPlayer = null; chargeStart = -1f; swingPlayer = null;
                swingLandsAt = -1f; recoveryUntil = 0f;
            }
        }
    }
}
