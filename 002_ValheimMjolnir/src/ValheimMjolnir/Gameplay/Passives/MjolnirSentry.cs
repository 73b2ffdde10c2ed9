/*
 * Keeps an owned hammer floating beside its player as a visual-only sentry while the real item
 * stays in the inventory, unequipped. A phase machine, None → WindingUp → Tossed → Orbiting →
 * Returning → None, is advanced each frame by Tick. Toggle starts a flight from the held hammer (a
 * throw animation, then Launch) or from a nearby world hammer (an immediate Launch), or calls an
 * active sentry home. Finish and Reset destroy the spawned GameObject and may re-equip the item.
 * The constructor publishes the instance as Current, which lets the Harmony patch turn an equip of
 * the hovering item into a return.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Passives
{
    /// <summary>
    /// Mjolnir stays airborne beside its wielder: orbiting at headroom, bobbing,
    /// crackling with lightning, and zapping hostiles that target them.
    /// Fully client-local.
    /// </summary>
    internal sealed class MjolnirSentryController
    {
        private enum Phase
        {
            None,
            WindingUp,
            Tossed,
            Orbiting,
            Returning
        }

        /// <summary>
        /// During wind-up the hammer launches after this many seconds even if the animation never
        /// reports its release event.
        /// </summary>
        private const float ReleaseWatchdogSeconds = 1f;
        private const float TossSeconds = 0.4f;
        private const float ReturnTimeoutSeconds = 2f;
        private const float OrbitHeight = 1.75f;
        private const float ClearanceRadius = 0.28f;
        /// <summary>
        /// Static and built lazily: -1 means the layer mask has not been computed yet. Fly and
        /// FindAttacker both fill it on first use.
        /// </summary>
        private static int sightMask = -1;
        private readonly ValheimMjolnir.Configuration.MjolnirConfig config;
        private readonly ManualLogSource logger;
        private Phase phase;
        private float phaseStartedAt;
        /// <summary>
        /// The inventory item the flight stands for. Tick stops at once while it is null, and the
        /// flight ends if the item leaves the inventory.
        /// </summary>
        private ItemDrop.ItemData token;
        private GameObject root;
        private Transform anchor;
        private ValheimMjolnir.Presentation.MjolnirSentryLight glow;
        private ValheimMjolnir.Presentation.MjolnirMistClearer mistClearer;
        private Vector3 velocity;
        private float orbitAngle;
        private float reach;
        private float headroom;
        /// <summary>
        /// Absolute Time.time deadlines for the next crackle, zap and wide arc.
        /// </summary>
        private float nextCrackleAt, nextZapAt, nextGroundArcAt;
        private ValheimMjolnir.Presentation.MjolnirAnimationDriver animation;
        private bool attacksPaused;
        private bool motionOverridden;
        /// <summary>
        /// Rotation that turns the visual's grip-to-handle-top direction to world up. Every pose
        /// multiplies it on the right so the model stands upright whatever its mesh axes are.
        /// </summary>
        private Quaternion uprightFromVisual = Quaternion.identity;
        private Quaternion heading = Quaternion.identity;

        internal MjolnirSentryController(ValheimMjolnir.Configuration.MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
            // Current always points at the most recently constructed controller.
            Current = this;
            config.Model.SettingChanged += OnModelSettingChanged;
        }

        private void OnModelSettingChanged(object sender, EventArgs e)
        {
            try
            {
                if (root != null)
                {
                    // Same prefab choice as Launch, so a model change rebuilds the visual in place
                    // on the existing root.
                    var prefab = PrefabManager.Instance?.GetPrefab("Jalledex_Mjolnir_Item") ?? token?.m_dropPrefab;
                    if (prefab != null)
                    {
                        ValheimMjolnir.Presentation.MjolnirHammerVisual.Attach(prefab, root.transform);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Could not refresh sentry visual on model change: {ex}");
            }
        }

        internal static MjolnirSentryController Current { get; private set; }
        internal Transform RootTransform => root == null ? null : root.transform;
        internal Transform Anchor => anchor;
        internal ValheimMjolnir.Presentation.MjolnirSentryLight Glow => glow;
        internal void PauseAttacks(bool pause)
        {
            attacksPaused = pause;
        }

        internal void SetMotionOverride(bool overridden)
        {
            motionOverridden = overridden;
        }

        internal bool IsActive => phase != Phase.None;
        internal ItemDrop.ItemData Token => token;
        internal bool IsOrbiting => phase == Phase.Orbiting && root != null;

        internal bool IsHovering(ItemDrop.ItemData item) => item != null && item == token && IsOut;
        internal bool IsOut => phase is Phase.Tossed or Phase.Orbiting or Phase.Returning;

        internal void Toggle(
            Player player,
            MjolnirAbilityContext context,
            MjolnirWorldActor worldHammer,
            Action takeWorldHammer)
        {
            // Toggle doubles as the recall key: any active phase, including wind-up, goes to
            // BeginReturn.
            if (IsActive)
            {
                BeginReturn(player);
                return;
            }

            if (!config.EnableSentry.Value)
            {
                return;
            }

            if (context.State.Ability != MjolnirAbilityState.None)
            {
                context.Messages.Show(player, "$msg_mjolnir_sentry_busy");
                return;
            }

            try
            {
                var held = context.Token;
                // The held-hammer path returns whether or not the player is worthy, so a held
                // hammer never falls through to the world-hammer path.
                if (context.HasHeldToken && held != null && MjolnirItemIdentity.IsMjolnir(held) && held.m_dropPrefab != null)
                {
                    if (context.Worthiness.CanUse(player, held))
                    {
                        WindUp(player, held, context);
                    }
                    return;
                }

                // The implicit bool check on worldHammer also rejects a Unity object that has
                // already been destroyed.
                if (worldHammer != null && worldHammer &&
                    worldHammer.Owner == player &&
                    !worldHammer.IsReturning &&
                    worldHammer.Token != null &&
                    worldHammer.Token.m_dropPrefab != null &&
                    Vector3.Distance(worldHammer.transform.position, player.transform.position) <=
                    config.SentryWorldReach.Value &&
                    MjolnirItemIdentity.PermitsUse(worldHammer.Token, player) &&
                    context.Worthiness.CanUse(player, worldHammer.Token))
                {
                    var wildToken = worldHammer.Token;
                    // The start point is read before takeWorldHammer is invoked, so the sentry
                    // launches from where the world hammer was.
                    var wildFrom = (
                        MjolnirEffects.FindHammerEffectAnchor(worldHammer.gameObject) ??
                        worldHammer.transform).position;
                    takeWorldHammer();
                    // Launches only if the callback actually put the token into the inventory;
                    // otherwise nothing starts.
                    if (player.GetInventory().ContainsItem(wildToken))
                    {
                        animation = context.Host.EnsureAnimation(player);
                        Launch(
                            player,
                            wildToken,
                            wildFrom,
                            Vector3.up * 5f);
                    }
                    return;
                }

                if (worldHammer != null && worldHammer)
                {
                    // Reached whenever a world hammer exists but any of the conditions above
                    // failed, not only the distance check.
                    context.Messages.Show(player, "$msg_mjolnir_sentry_too_far");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Mjolnir sentry could not start: {ex}");
                Finish(player, equip: true);
            }
        }

        internal void BeginReturn(Player player)
        {
            // During wind-up the hammer is still in the hand, so the pose is cancelled and the
            // flight ends without equipping.
            if (phase == Phase.WindingUp)
            {
                animation?.CancelPose();
                Finish(player, equip: false);
                return;
            }

            if (!IsOut)
            {
                return;
            }

            // Calling this again while returning restarts the two-second return timeout.
            phase = Phase.Returning;
            phaseStartedAt = Time.time;
            animation?.BeginRecall(root != null ? root.transform : player.transform);
        }

        internal void Tick(Player player, MjolnirAbilityContext context)
        {
            if (phase == Phase.None || token == null)
            {
                return;
            }

            // Losing the item from the inventory (dropped, stored, consumed) ends the flight
            // silently.
            if (!player.GetInventory().ContainsItem(token))
            {
                Finish(player, equip: false);
                return;
            }

            try
            {
                if (phase == Phase.WindingUp)
                {
                    // Wind-up requires the hammer to stay in the right hand; switching weapons
                    // aborts the throw.
                    if (player.RightItem != token)
                    {
                        Finish(player, equip: false);
                        return;
                    }

                    // Launches on the animation's release event or, failing that, after the
                    // one-second watchdog, so a missing or failed animation still throws.
                    var released =
                        (animation != null && animation.TryConsumeReleaseEvent()) ||
                        Time.time - phaseStartedAt >= ReleaseWatchdogSeconds;
                    if (released)
                    {
                        animation?.CompleteThrowRelease();
                        var aim = Aim(player);
                        // For example, a flat aim of (0,0,1) gives a launch velocity of (0, 2.5,
                        // 7): a forward lob.
                        Launch(player, token, HandPosition(player), aim * 7f + Vector3.up * 2.5f);
                    }
                    return;
                }

                if (root == null || anchor == null)
                {
                    Finish(player, equip: false);
                    return;
                }

                // A pickup preempts the flight: the hammer belongs in the hand
                // once taken.
                if (player.RightItem == token)
                {
                    Finish(player, equip: false);
                    return;
                }

                switch (phase)
                {
                    case Phase.Tossed:
                        Toss(Time.deltaTime);
                        // Tossed lasts TossSeconds (0.4 s) of Toss motion, then hands over to
                        // orbiting from wherever the toss left the hammer.
                        if (Time.time - phaseStartedAt >= TossSeconds)
                        {
                            phase = Phase.Orbiting;
                        }
                        break;
                    case Phase.Orbiting:
                        if (!motionOverridden)
                        {
                            Fly(player, Time.deltaTime);
                        }
                        if (!attacksPaused)
                        {
                            Zap(player, context);
                        }
                        break;
                    case Phase.Returning:
                        if (ReturnHome(player, Time.deltaTime))
                        {
                            animation?.BeginCatch();
                            Finish(player, equip: true);
                            return;
                        }
                        break;
                }

                // Crackling runs in every phase past wind-up except the frame on which the return
                // completes.
                Crackle();
            }
            catch (Exception e)
            {
                logger.LogWarning($"Mjolnir sentry failed and was called home: {e}");
                Finish(player, equip: true);
            }
        }

        /// <summary>
        /// Clears the flight without re-equipping. The animation driver and the timing fields are
        /// left as they are.
        /// </summary>
        internal void Reset()
        {
            attacksPaused = false;
            motionOverridden = false;

            DestroyVisual();
            token = null;
            phase = Phase.None;
        }

        private void WindUp(
            Player player,
            ItemDrop.ItemData held,
            MjolnirAbilityContext context)
        {
            // Token and phase are set before the animation calls, so if the animation fails Tick
            // still launches through the watchdog, with animation left null.
            token = held;
            phase = Phase.WindingUp;
            phaseStartedAt = Time.time;
            try
            {
                animation = context.Host.EnsureAnimation(player);
                animation.BeginCharge(MjolnirThrowVariant.Quick, config);
                animation.RequestRelease(MjolnirThrowVariant.Quick);
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Mjolnir sentry throw animation failed: {ex}");
                animation = null;
            }
        }

        private static Vector3 Aim(Player player)
        {
            var aim = player.GetLookDir();
            aim.y = 0f;
            // Falls back to the body's forward direction when the look direction is almost
            // straight up or down and nothing is left after flattening.
            return aim.sqrMagnitude > 0.001f ? aim.normalized : player.transform.forward;
        }

        private void Launch(
            Player player,
            ItemDrop.ItemData hammer,
            Vector3 from,
            Vector3 initialVelocity)
        {
            root = new GameObject("Jalledex_Mjolnir_Sentry");
            root.transform.SetPositionAndRotation(from, Quaternion.identity);
            var prefab = PrefabManager.Instance?.GetPrefab("Jalledex_Mjolnir_Item")
                ?? hammer.m_dropPrefab;
            ValheimMjolnir.Presentation.MjolnirHammerVisual.Attach(prefab, root.transform);
            // Without an effect anchor there is nowhere to attach the light and arcs, so the
            // launch is undone and the controller goes back to None.
            anchor = MjolnirEffects.FindHammerEffectAnchor(root);
            if (anchor == null)
            {
                DestroyVisual();
                phase = Phase.None;
                token = null;
                return;
            }

            if (MjolnirChargeLightningFrame.For(anchor).TryResolve(out var shape))
            {
                var gripWorld = shape.Frame.TransformDirection(shape.HandleTop - shape.Grip);
                uprightFromVisual = Quaternion.FromToRotation(gripWorld.normalized, Vector3.up);
            }
            glow = ValheimMjolnir.Presentation.MjolnirSentryLight.Attach(anchor, config);
            mistClearer = ValheimMjolnir.Presentation.MjolnirMistClearer.Attach(root.transform);
            velocity = initialVelocity;
            var forward = player.transform.forward;
            forward.y = 0f;
            heading = forward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : Quaternion.identity;
            var offset = from - player.transform.position;
            // Atan2(z, x) matches Fly's outward vector (cos, sin), so the orbit starts at the
            // launch bearing. For example, an offset of (0, y, 1) gives 90°, and outward is then
            // (0, 0, 1).
            orbitAngle = Mathf.Atan2(offset.z, offset.x) * Mathf.Rad2Deg;
            reach = Mathf.Max(0.5f, new Vector2(offset.x, offset.z).magnitude);
            headroom = OrbitHeight;
            // The first zap comes at least one second after launch.
            nextZapAt = Time.time + 1f;
            token = hammer;
            phase = Phase.Tossed;
            phaseStartedAt = Time.time;
            // Unequipping here is required: once the hammer is out, Tick ends the flight whenever
            // the token is back in the right hand.
            if (player.RightItem == hammer)
            {
                player.UnequipItem(hammer, triggerEquipEffects: true);
            }
            MjolnirEffects.CreateSilentLightningBolt(
                from, from + Vector3.up * 1.2f,
                config, 0.6f, null, 1f);
            glow?.Surge(1.2f);
            logger.LogDebug("Mjolnir sentry launched.");
        }

        private void Toss(float deltaTime)
        {
            // Gravity of 5 m/s² plus exponential drag. Over the full 0.4 s toss, drag alone scales
            // the velocity by e^-0.6 ≈ 0.55.
            velocity += Vector3.down * 5f * deltaTime;
            velocity *= Mathf.Exp(-1.5f * deltaTime);
            var next = root.transform.position + velocity * deltaTime;
            // One full somersault about the sideways axis over the toss.
            var progress = (Time.time - phaseStartedAt) / TossSeconds;
            var flip = Quaternion.AngleAxis(
                Mathf.Lerp(0f, 360f, Mathf.SmoothStep(0f, 1f, progress)),
                heading * Vector3.right);
            root.transform.SetPositionAndRotation(next, flip * heading * uprightFromVisual);
        }

        private bool ReturnHome(Player player, float deltaTime)
        {
            var hand = HandPosition(player);
            // Smooth time 0.13 s and a speed cap of 40 m/s. This reuses the orbit's velocity, so
            // the return continues smoothly from the current motion.
            var position = Vector3.SmoothDamp(root.transform.position, hand, ref velocity, 0.13f, 40f, deltaTime);
            var remaining = hand - position;
            var pose = remaining.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(remaining.normalized, Vector3.up) * Quaternion.Euler(80f, 0f, 0f) * uprightFromVisual
                : root.transform.rotation;
            root.transform.SetPositionAndRotation(
                position,
                Quaternion.Slerp(root.transform.rotation, pose, 1f - Mathf.Exp(-14f * deltaTime)));
            // The return completes within 0.35 m of the hand, or after two seconds regardless of
            // distance.
            return remaining.magnitude < 0.35f || Time.time - phaseStartedAt >= ReturnTimeoutSeconds;
        }

        private void Finish(Player player, bool equip)
        {
            // The token and the returning flag are captured before Reset clears them.
            var held = token;
            var returning = phase == Phase.Returning;
            // Reset must run before EquipItem: with phase back at None, the equip patch no longer
            // sees the item as hovering and lets the equip through.
            Reset();
            if (equip && held != null && player != null && player && !player.IsDead() &&
                player.GetInventory().ContainsItem(held) && player.RightItem != held)
            {
                // A hammer caught on return equips without equip effects and gets a short bolt
                // down into the hand instead.
                player.EquipItem(held, !returning);
                if (returning)
                {
                    MjolnirEffects.CreateSilentLightningBolt(
                        HandPosition(player) + Vector3.up * 0.9f, HandPosition(player),
                        config, TossSeconds, null, 1f);
                }
            }
            logger.LogDebug("Mjolnir sentry ended.");
        }

        private void Fly(Player player, float deltaTime)
        {
            if (sightMask < 0)
            {
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            var orbitRadius = config.SentryOrbitRadius.Value;
            orbitAngle = Mathf.Repeat(
                orbitAngle + config.SentryOrbitSpeed.Value * deltaTime, 360f);
            var toward = orbitAngle * Mathf.Deg2Rad;
            var outward = new Vector3(Mathf.Cos(toward), 0f, Mathf.Sin(toward));

            // The orbit must stay in open air: a low ceiling lowers the hover,
            // a nearby wall pulls the orbit in.
            var playerPosition = player.transform.position;
            var eye = playerPosition + Vector3.up * 1.2f;
            // The hover height bobs ±0.12 m around 1.75 m, measured from an eye point 1.2 m above
            // the feet.
            var idealHeadroom = OrbitHeight + Mathf.Sin(Time.time * 1.7f) * 0.12f;
            var idealRise = idealHeadroom - 1.2f;
            if (Physics.SphereCast(
                eye, ClearanceRadius, Vector3.up,
                out var roof, idealRise + ClearanceRadius, sightMask,
                QueryTriggerInteraction.Ignore))
            {
                // For example, a roof hit at 0.4 m limits the rise to 0.3 m, so the headroom
                // becomes 1.5 m.
                idealRise = Mathf.Max(0f, roof.distance - 0.1f);
            }
            var idealHeadroomLimited = 1.2f + Mathf.Min(idealRise, idealHeadroom - 1.2f);
            // The headroom drops at once to clear a ceiling but rises back at only 1.5 m/s.
            headroom = idealHeadroomLimited < headroom
                ? idealHeadroomLimited
                : Mathf.MoveTowards(headroom, idealHeadroomLimited, deltaTime * 1.5f);
            var center = playerPosition + Vector3.up * headroom;

            var idealReach = orbitRadius;
            // The cast starts 0.05 m behind the centre so it still detects a wall the sphere is
            // already touching.
            if (Physics.SphereCast(
                center - outward * 0.05f, ClearanceRadius, outward,
                out var wall, orbitRadius, sightMask,
                QueryTriggerInteraction.Ignore))
            {
                idealReach = Mathf.Max(0.35f, wall.distance - 0.1f);
            }
            // Like the headroom, the reach shrinks at once for walls, grows back at 2.5 m/s, and
            // never goes below 0.35 m.
            reach = idealReach < reach
                ? idealReach
                : Mathf.MoveTowards(reach, idealReach, deltaTime * 2.5f);
            // Leads the target by 0.06 s of the player's velocity so the orbit keeps pace with
            // movement.
            var target = center + outward * reach + player.GetVelocity() * 0.06f;

            var position = root.transform.position;
            // When more than 12 m behind (after a teleport or fast travel), the hammer snaps to
            // the target instead of chasing it.
            if (Vector3.Distance(position, target) > 12f)
            {
                position = target;
                velocity = Vector3.zero;
            }
            else
            {
                position = Vector3.SmoothDamp(position, target, ref velocity, 0.09f, 45f, deltaTime);
            }

            var horizontal = velocity;
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > 0.04f)
            {
                heading = Quaternion.LookRotation(horizontal.normalized, Vector3.up);
            }
            // The forward lean is 2.5° per m/s of horizontal speed, capped at 22°. For example, 4
            // m/s leans 10°.
            var lean = Mathf.Clamp(horizontal.magnitude * 2.5f, 0f, 22f);
            var pose = heading * Quaternion.Euler(lean, 0f, 0f) * uprightFromVisual;
            var rotation = Quaternion.Slerp(root.transform.rotation, pose, 1f - Mathf.Exp(-10f * deltaTime));
            root.transform.SetPositionAndRotation(position, rotation);
        }

        private void Crackle()
        {
            if (Time.time < nextCrackleAt)
            {
                return;
            }

            // A Performance value of 0 crackles about every 0.22 s; any other value about every
            // 0.10 s. Each interval is jittered ±30%.
            var high = (int)config.Performance.Value == 0;
            var baseInterval = high ? 0.22f : 0.10f;
            nextCrackleAt = Time.time + UnityEngine.Random.Range(baseInterval * 0.7f, baseInterval * 1.3f);

            // Wide discharges of its own now and then.
            var wide = phase == Phase.Orbiting && Time.time >= nextGroundArcAt;
            if (wide)
            {
                nextGroundArcAt = Time.time + UnityEngine.Random.Range(0.8f, 1.8f);
                glow?.Surge(0.6f);
            }
            MjolnirEffects.CreateChargeArc(anchor, config,
                UnityEngine.Random.Range(0.65f, 0.9f), wide);
        }

        private void Zap(Player player, MjolnirAbilityContext context)
        {
            if (Time.time < nextZapAt)
            {
                return;
            }

            // The deadline advances even when no target is found, so the target search runs at
            // most once per zap interval.
            nextZapAt = Time.time + config.SentryZapInterval.Value * UnityEngine.Random.Range(0.8f, 1.2f);
            var from = anchor.position;
            var target = FindAttacker(player, from);
            if (target == null)
            {
                return;
            }

            var chest = target.GetCenterPoint();
            // Min and max are reordered so swapped settings still give a valid range.
            var minimumDamage = Mathf.Min(config.SentryZapDamageMinimum.Value,
                config.SentryZapDamageMaximum.Value);
            var maximumDamage = Mathf.Max(config.SentryZapDamageMinimum.Value,
                config.SentryZapDamageMaximum.Value);
            var damage = Mathf.Round(UnityEngine.Random.Range(minimumDamage, maximumDamage));
            MjolnirEffects.CreateSilentLightningBolt(from, chest, config, 0.6f, null, 1f);
            MjolnirLighting.Flash(chest, 0.35f, 0.18f, config, 2);
            glow?.Surge(0.9f);
            // The bolt and flash play even when the rounded damage is zero; only the hit itself is
            // skipped.
            if (damage > 0f)
            {
                context.Impact.DamageCharacter(
                    player, target, chest, damage,
                    0f, 0f, true, 0f, false);
            }
        }

        /// <summary>
        /// Picks the hostile nearest to the player within zap range that is targeting the player or
        /// is alerted within 60% of the range. For example, with range 20 an alerted creature
        /// qualifies only within 12 m. Line of sight runs from the hammer's anchor: a candidate is
        /// accepted when the linecast hits nothing or hits one of the candidate's own colliders.
        /// </summary>
        private Character FindAttacker(Player player, Vector3 from)
        {
            if (sightMask < 0)
            {
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            var range = config.SentryZapRange.Value;
            Character best = null;
            var bestDistance = float.MaxValue;
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (!MjolnirAbilityCommon.IsHostile(player, candidate))
                {
                    continue;
                }

                var distance = Vector3.Distance(player.transform.position, candidate.transform.position);
                // Uses >= here, so among equally distant candidates the first one found wins.
                if (distance > range || distance >= bestDistance)
                {
                    continue;
                }

                // Only creatures targeting the player, or alerted ones close by.
                var ai = candidate.GetComponent<BaseAI>();
                if (ai == null ||
                    !(ai.GetTargetCreature() == player || (ai.IsAlerted() && distance <= range * 0.6f)))
                {
                    continue;
                }

                var center = candidate.GetCenterPoint();
                if (!Physics.Linecast(from, center, out var hit, sightMask, QueryTriggerInteraction.Ignore) ||
                    hit.collider.GetComponentInParent<Character>() == candidate)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static Vector3 HandPosition(Player player)
        {
            var hand = player.GetComponentInChildren<VisEquipment>()?.m_rightHand;
            // Falls back to 1.2 m above the feet when no right-hand bone is found.
            return hand != null ? hand.position : player.transform.position + Vector3.up * 1.2f;
        }

        private void DestroyVisual()
        {
            glow = null;
            mistClearer = null;
            anchor = null;
            // Unity's null check also treats an already destroyed root as null, so it is not
            // destroyed twice.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
        }
    }

    /// Equipping the hovering hammer calls it home instead of swapping it in
    /// directly. Only intercepted for the local player while the sentry is out;
    /// otherwise the vanilla equip goes through untouched.
    [HarmonyPatch]
    internal static class MjolnirSentryEquipPatch
    {
        /// <summary>
        /// A prefix that returns false skips the vanilla EquipItem and reports false as its result.
        /// It only does this for the local player equipping the hovering token, and turns that
        /// equip into a recall.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), typeof(ItemDrop.ItemData), typeof(bool))]
        [HarmonyPrefix]
        private static bool CallSentryHome(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            var sentry = MjolnirSentryController.Current;
            if (sentry != null && sentry.IsHovering(item) && __instance is Player player && player == Player.m_localPlayer)
            {
                sentry.BeginReturn(player);
                __result = false;
                return false;
            }
            return true;
        }
    }
}
