/*
 * Runs the hammer's sentry mode as a small state machine. Toggle either winds up a throw from the
 * hand or pulls a nearby lying hammer into the inventory, Launch builds a free-standing visual,
 * and Tick moves it each frame through Tossed, Orbiting and Returning. While orbiting, Fly keeps
 * the hammer on a circle around the player that shrinks at once against walls and low roofs, and
 * Zap fires lightning at the nearest hostile creature that is engaged with the player and in
 * sight. The item stays in the inventory throughout. Finish is the single exit: it clears all
 * state through Reset and can re-equip the item, so losing the item, a manual re-equip or any
 * exception ends up there. Current exposes the most recently constructed controller to the equip
 * patch.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Passives;

internal sealed class MjolnirSentryController
{
    /// <summary>
    /// The watchdog launches the hammer even if the animation never reports its release. The toss
    /// lasts 0.4 s before orbiting begins. The return ends after 2 s even if the hammer has not
    /// reached catch distance.
    /// </summary>
    private const float ReleaseWatchdogSeconds = 1f, TossSeconds = 0.4f, ReturnTimeoutSeconds = 2f;
    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;
    private Phase phase;
    private float phaseStartedAt;
    /// <summary>
    /// The inventory item behind the flying visual, compared by reference with RightItem and with
    /// inventory contents.
    /// </summary>
    private ItemDrop.ItemData token;
    /// <summary>
    /// root is the spawned object. anchor is the effect anchor found inside the attached visual and
    /// is the origin of arcs and zaps.
    /// </summary>
    private GameObject root;
    private Transform anchor;
    private MjolnirSentryLight glow;
    private MjolnirMistClearer mistClearer;
    /// <summary>
    /// Shared by Toss, Fly and ReturnHome (the latter two use it as SmoothDamp's ref velocity), so
    /// motion carries over smoothly across phase changes.
    /// </summary>
    private Vector3 velocity;
    /// <summary>
    /// uprightFromVisual turns the visual's grip-to-handle-top direction onto world up, and stays
    /// identity if the shape cannot be resolved. heading is the current yaw facing.
    /// </summary>
    private Quaternion uprightFromVisual = Quaternion.identity, heading = Quaternion.identity;
    /// <summary>
    /// orbitAngle is in degrees around the player, measured from +x toward +z. reach is the current
    /// horizontal radius and headroom the current height above the player's feet.
    /// </summary>
    private float orbitAngle, reach, headroom, nextCrackleAt, nextZapAt, nextGroundArcAt;
    private MjolnirAnimationDriver animation;
    private bool attacksPaused, motionOverridden;
    /// <summary>
    /// Built lazily on first use and shared by every instance; -1 means not built yet.
    /// </summary>
    private static int sightMask = -1;
    private const float OrbitHeight = 1.75f, ClearanceRadius = 0.28f;

    internal static MjolnirSentryController Current { get; private set; }
    internal Transform RootTransform => root != null ? root.transform : null;
    internal Transform Anchor => anchor;
    internal MjolnirSentryLight Glow => glow;
    internal bool IsActive => phase != Phase.None;
    internal ItemDrop.ItemData Token => token;
    internal bool IsOrbiting => phase == Phase.Orbiting && root != null;
    /// <summary>
    /// Unlike IsActive, this is false during WindingUp, when nothing is in the air yet.
    /// </summary>
    internal bool IsOut => phase is Phase.Tossed or Phase.Orbiting or Phase.Returning;

    internal MjolnirSentryController(MjolnirConfig config, ManualLogSource logger)
    {
        this.config = config;
        this.logger = logger;
        Current = this;
        config.Model.SettingChanged += OnModelSettingChanged;
    }

    private void OnModelSettingChanged(object sender, EventArgs e)
    {
        try
        {
            // Only a live visual is rebuilt, on the existing root.
            if (root != null)
            {
                var prefab = PrefabManager.Instance?.GetPrefab("FIT_Mjolnir")
                    ?? token?.m_dropPrefab;
                if (prefab != null) MjolnirHammerVisual.Attach(prefab, root.transform);
            }
        }
        catch (Exception exception) { logger.LogWarning($"Could not refresh sentry visual on model change: {exception}"); }
    }

    internal void PauseAttacks(bool pause) => attacksPaused = pause;

    internal void SetMotionOverride(bool overridden) => motionOverridden = overridden;

    /// <summary>
    /// True only for the very same item reference, and only once it has left the hand.
    /// </summary>
    internal bool IsHovering(ItemDrop.ItemData item) => item != null && item == token && IsOut;

    internal void Toggle(Player player, MjolnirAbilityContext context, MjolnirWorldActor worldHammer, Action takeWorldHammer)
    {
        // A second toggle recalls an active sentry, or cancels it during wind-up.
        if (IsActive) { BeginReturn(player); return; }
        if (!config.EnableSentry.Value) return;
        // Starts only while no other hammer ability is running.
        if (context.State.Ability != Core.State.MjolnirAbilityState.Idle)
        {
            context.Messages.Show(player, "$msg_mjolnir_sentry_busy");
            return;
        }

        try
        {
            var held = context.Token;
            // Held hammer: start the throw animation. The actual launch happens later in Tick.
            if (context.HasHeldToken && held != null && MjolnirItemIdentity.IsMjolnir(held)
                && held.m_dropPrefab != null)
            {
                if (!context.Worthiness.CanUse(player, held, false, true)) return;
                WindUp(player, held, context);
            }
            else if (worldHammer != null && worldHammer && worldHammer.Owner == player
                     && !worldHammer.IsReturning && worldHammer.Token != null
                     && worldHammer.Token.m_dropPrefab != null
                     && Vector3.Distance(worldHammer.transform.position, player.transform.position)
                         <= config.SentryWorldReach.Value
                     && MjolnirItemIdentity.PermitsUse(worldHammer.Token, player)
                     && context.Worthiness.CanUse(player, worldHammer.Token, false, true))
            {
                // Lying hammer: the launch point is read before takeWorldHammer runs. The launch
                // goes ahead only if the item really landed in the inventory.
                var source = worldHammer.Token;
                var reveal = (MjolnirEffects.FindHammerEffectAnchor(worldHammer.gameObject)
                    ?? worldHammer.transform).position;
                takeWorldHammer();
                if (player.GetInventory().ContainsItem(source))
                {
                    animation = context.Host.EnsureAnimation(player);
                    // Launches straight up at 5 m/s from where the hammer lay, skipping the
                    // wind-up.
                    Launch(player, source, reveal, Vector3.up * 5f);
                }
            }
            else if (worldHammer != null && worldHammer)
                context.Messages.Show(player, "$msg_mjolnir_sentry_too_far");
        }
        catch (Exception exception) { logger.LogWarning($"Mjolnir sentry could not start: {exception}"); Finish(player, true); }
    }

    internal void BeginReturn(Player player)
    {
        // During wind-up nothing is airborne and the item is still in hand, so recall only cancels
        // the pose and ends without re-equipping.
        if (phase == Phase.WindingUp) { animation?.CancelPose(); Finish(player, false); return; }
        // Calls while Returning or inactive are ignored.
        if (phase is not (Phase.Tossed or Phase.Orbiting)) return;
        phase = Phase.Returning;
        phaseStartedAt = Time.time;
        animation?.BeginRecall(root != null ? root.transform : player.transform);
    }

    internal void Tick(Player player, MjolnirAbilityContext context)
    {
        if (phase == Phase.None || token == null) return;
        // If the item leaves the inventory (dropped, moved), the sentry ends without equipping
        // anything.
        if (!player.GetInventory().ContainsItem(token)) { Finish(player, false); return; }
        try
        {
            if (phase == Phase.WindingUp)
            {
                // Switching weapons mid-wind-up aborts.
                if (player.RightItem != token) { Finish(player, false); return; }
                // Releases on the animation event or after 1 s. A look direction of (0,-0.5,1)
                // flattens to (0,0,1), giving a launch velocity of (0,2.5,7).
                if ((animation != null && animation.TryConsumeReleaseEvent())
                    || Time.time - phaseStartedAt >= ReleaseWatchdogSeconds)
                {
                    animation?.CompleteThrowRelease();
                    var aim = Aim(player);
                    Launch(player, token, HandPosition(player), aim * 7f + Vector3.up * 2.5f);
                }
                return;
            }

            if (root == null || anchor == null) { Finish(player, false); return; }
            // If the player re-equips it (manually), hand control back cleanly.
            if (player.RightItem == token) { Finish(player, false); return; }

            switch (phase)
            {
                case Phase.Tossed:
                    Toss(Time.deltaTime);
                    // The switch to orbiting happens after this frame's toss step.
                    if (Time.time - phaseStartedAt >= TossSeconds) phase = Phase.Orbiting;
                    break;
                case Phase.Orbiting:
                    // Other code can take over motion or suspend zaps through these flags while
                    // orbiting continues.
                    if (!motionOverridden) Fly(player, Time.deltaTime);
                    if (!attacksPaused) Zap(player, context);
                    break;
                case Phase.Returning:
                    // Finish destroys the visual, so this returns before Crackle can touch the
                    // anchor.
                    if (ReturnHome(player, Time.deltaTime)) { animation?.BeginCatch(); Finish(player, true); return; }
                    break;
            }
            Crackle();
        }
        catch (Exception exception) { logger.LogWarning($"Mjolnir sentry failed and was called home: {exception}"); Finish(player, true); }
    }

    /// <summary>
    /// Clears everything, including both pause flags, and never re-equips.
    /// </summary>
    internal void Reset() { attacksPaused = false; motionOverridden = false; DestroyVisual(); token = null; phase = Phase.None; }

    /// <summary>
    /// Only records the token and phase and starts the pose. If the animation fails, animation is
    /// null and Tick relies on the watchdog.
    /// </summary>
    private void WindUp(Player player, ItemDrop.ItemData held, MjolnirAbilityContext context)
    {
        token = held;
        phase = Phase.WindingUp;
        phaseStartedAt = Time.time;
        try
        {
            animation = context.Host.EnsureAnimation(player);
            animation.BeginCharge(MjolnirThrowVariant.Quick, config);
            animation.RequestRelease(MjolnirThrowVariant.Quick);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Mjolnir sentry throw animation failed: {exception}");
            animation = null;
        }
    }

    /// <summary>
    /// A near-vertical look (flattened length squared at most 0.001) falls back to the body's
    /// forward.
    /// </summary>
    private static Vector3 Aim(Player player)
    {
        var look = player.GetLookDir();
        look.y = 0;
        return look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
    }

    /// <summary>
    /// If the visual has no effect anchor, the launch aborts back to None with the item left where
    /// it was.
    /// </summary>
    private void Launch(Player player, ItemDrop.ItemData hammer, Vector3 from, Vector3 initialVelocity)
    {
        root = new GameObject("Jalledex_Mjolnir_Sentry");
        root.transform.SetPositionAndRotation(from, Quaternion.identity);
        var prefab = PrefabManager.Instance?.GetPrefab("FIT_Mjolnir") ?? hammer.m_dropPrefab;
        MjolnirHammerVisual.Attach(prefab, root.transform);
        anchor = MjolnirEffects.FindHammerEffectAnchor(root);
        if (anchor == null) { DestroyVisual(); phase = Phase.None; token = null; return; }
        if (MjolnirChargeLightningFrame.For(anchor).TryResolve(out var shape))
        {
            uprightFromVisual = Quaternion.FromToRotation(
                (shape.Frame.TransformDirection(shape.HandleTop - shape.Grip)).normalized, Vector3.up);
        }
        glow = MjolnirSentryLight.Attach(anchor, config);
        mistClearer = MjolnirMistClearer.Attach(root.transform);
        velocity = initialVelocity;
        var flat = player.transform.forward; flat.y = 0;
        heading = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : Quaternion.identity;
        var around = from - player.transform.position;
        // The orbit starts at the hammer's current bearing so there is no jump. A start 2 m along
        // +x gives angle 0 and reach 2, with reach never below 0.5.
        orbitAngle = Mathf.Atan2(around.z, around.x) * Mathf.Rad2Deg;
        reach = Mathf.Max(0.5f, new Vector2(around.x, around.z).magnitude);
        headroom = OrbitHeight;
        // The first zap comes no sooner than 1 s after launch.
        nextZapAt = Time.time + 1f;
        token = hammer;
        phase = Phase.Tossed;
        phaseStartedAt = Time.time;
        // Must be unequipped, or Tick's next frame would read RightItem == token as a manual
        // re-equip and finish.
        if (player.RightItem == hammer) player.UnequipItem(hammer);
        MjolnirEffects.CreateSilentLightningBolt(from, from + Vector3.up * 1.2f, config, 0.6f);
        glow?.Surge(1.2f);
        logger.LogDebug("Mjolnir sentry launched.");
    }

    /// <summary>
    /// Gravity of 5 m/s² plus exponential drag of 1.5 per second, with one end-over-end turn about
    /// heading's right axis eased by SmoothStep over the toss.
    /// </summary>
    private void Toss(float deltaTime)
    {
        velocity += Vector3.down * 5f * deltaTime;
        velocity *= Mathf.Exp(-1.5f * deltaTime);
        var next = root.transform.position + velocity * deltaTime;
        var normalized = (Time.time - phaseStartedAt) / TossSeconds;
        var spin = Quaternion.AngleAxis(Mathf.Lerp(0f, 360f, Mathf.SmoothStep(0f, 1f, normalized)),
            heading * Vector3.right);
        root.transform.SetPositionAndRotation(next, spin * heading * uprightFromVisual);
    }

    /// <summary>
    /// The hand is re-read every frame so a moving player is followed (smooth time 0.13 s, at most
    /// 40 m/s). The hammer faces its travel pitched 80°, and the return is done within 0.35 m or
    /// after 2 s.
    /// </summary>
    private bool ReturnHome(Player player, float deltaTime)
    {
        var hand = HandPosition(player);
        var next = Vector3.SmoothDamp(root.transform.position, hand, ref velocity, 0.13f, 40f, deltaTime);
        var travel = hand - next;
        var target = travel.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(travel.normalized, Vector3.up) * Quaternion.Euler(80f, 0f, 0f) * uprightFromVisual
            : root.transform.rotation;
        // 1 - exp(-14·dt) keeps turning frame-rate independent, about 0.21 per frame at 60 fps.
        root.transform.SetPositionAndRotation(next, Quaternion.Slerp(root.transform.rotation, target, 1f - Mathf.Exp(-14f * deltaTime)));
        return travel.magnitude < 0.35f || Time.time - phaseStartedAt >= ReturnTimeoutSeconds;
    }

    private void Finish(Player player, bool equip)
    {
        // Both values are captured before Reset clears them.
        var tok = token; var returning = phase == Phase.Returning;
        Reset();
        // Equips only a living player who still has the item and is not already holding it.
        if (equip && tok != null && player != null && player && !player.IsDead()
            && player.GetInventory().ContainsItem(tok) && player.RightItem != tok)
        {
            player.EquipItem(tok, !returning);
            // After a flight home, a short bolt falls from 0.9 m above the hand into it.
            if (returning) MjolnirEffects.CreateSilentLightningBolt(HandPosition(player) + Vector3.up * 0.9f, HandPosition(player), config, TossSeconds);
        }
        logger.LogDebug("Mjolnir sentry ended.");
    }

    /// <summary>
    /// Orbits at a configurable radius and speed, lowering for roofs and pulling in for walls, then
    /// smooths toward the target point.
    /// </summary>
    private void Fly(Player player, float deltaTime)
    {
        if (sightMask < 0)
        {
            sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        var radius = config.SentryOrbitRadius.Value;
        // Advances at SentryOrbitSpeed degrees per second, wrapped to [0, 360).
        orbitAngle = Mathf.Repeat(orbitAngle + config.SentryOrbitSpeed.Value * deltaTime, 360f);
        var angle = orbitAngle * Mathf.Deg2Rad;
        var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        var center = player.transform.position;
        var eye = center + Vector3.up * 1.2f;
        const float HeightSwayAmplitude = 0.12f;
        // Height sways between 1.63 and 1.87 m.
        var height = OrbitHeight + Mathf.Sin(Time.time * 1.7f) * HeightSwayAmplitude;
        // low is the rise wanted above the 1.2 m eye point, about 0.55 m. The upward cast checks
        // that plus the sphere radius.
        var low = height - 1.2f;
        if (Physics.SphereCast(eye, ClearanceRadius, Vector3.up, out var roofHit, low + ClearanceRadius, sightMask, QueryTriggerInteraction.Ignore))
        {
            // Stays 0.1 m under the roof hit, never below eye level.
            low = Mathf.Max(0f, roofHit.distance - 0.1f);
        }

        // A roof hit at 0.4 m gives low 0.3 and a ceiling of 1.5 m.
        var ceiling = 1.2f + Mathf.Min(low, height - 1.2f);

        // Drop at once under a low roof and climb slowly back.
        headroom = ceiling < headroom ? ceiling : Mathf.MoveTowards(headroom, ceiling, deltaTime * 1.5f);

        var pivot = center + Vector3.up * headroom;
        var clearance = radius;
        // A wall hit at 1.2 m on a 3 m radius gives a clearance of 1.1 m, never less than 0.35 m.
        if (Physics.SphereCast(pivot - outward * 0.05f, ClearanceRadius, outward, out var wallHit, radius, sightMask, QueryTriggerInteraction.Ignore))
        {
            clearance = Mathf.Max(0.35f, wallHit.distance - 0.1f);
        }

        // Walls stop it at once; open space lets the orbit walk back out.
        reach = clearance < reach ? clearance : Mathf.MoveTowards(reach, clearance, deltaTime * 2.5f);

        // Drift by the player's own motion too, so a sprint does not leave the hammer standing
        // where they were.
        var offset = pivot + outward * reach + player.GetVelocity() * 0.06f;

        var position = root.transform.position;
        // Farther than 12 m from the target, the hammer snaps there with zero velocity instead of
        // chasing.
        if (Vector3.Distance(position, offset) > 12f)
        {
            position = offset;
            velocity = Vector3.zero;
        }
        else
        {
            position = Vector3.SmoothDamp(position, offset, ref velocity, 0.09f, 45f, deltaTime);
        }

        var horizontal = velocity;
        horizontal.y = 0f;
        // Heading updates only above 0.2 m/s of horizontal speed, so jitter does not spin it.
        if (horizontal.sqrMagnitude > 0.04f)
        {
            heading = Quaternion.LookRotation(horizontal.normalized, Vector3.up);
        }

        // Leans 2.5° per m/s, capped at 22°: 4 m/s gives 10°.
        var lean = Mathf.Clamp(horizontal.magnitude * 2.5f, 0f, 22f);
        var target = heading * Quaternion.Euler(lean, 0f, 0f) * uprightFromVisual;
        root.transform.SetPositionAndRotation(
            position,
            Quaternion.Slerp(root.transform.rotation, target, 1f - Mathf.Exp(-10f * deltaTime)));
    }

    /// <summary>
    /// Arcs come about every 0.1 s (0.22 s in Performance mode) with ±30% jitter. While orbiting, a
    /// long arc with a glow surge comes every 0.8–1.8 s.
    /// </summary>
    private void Crackle()
    {
        if (Time.time < nextCrackleAt) return;
        var interval = config.Performance.Value == PerformancePreset.Low ? 0.22f : 0.1f;
        nextCrackleAt = Time.time + UnityEngine.Random.Range(interval * 0.7f, interval * 1.3f);
        var long_ = phase == Phase.Orbiting && Time.time >= nextGroundArcAt;
        if (long_)
        {
            nextGroundArcAt = Time.time + UnityEngine.Random.Range(0.8f, 1.8f);
            glow?.Surge(0.6f);
        }

        MjolnirEffects.CreateChargeArc(anchor, config, UnityEngine.Random.Range(0.65f, 0.9f), long_);
    }

    private void Zap(Player player, MjolnirAbilityContext context)
    {
        if (Time.time < nextZapAt) return;
        // The timer advances even when no target is found, which also paces the search.
        nextZapAt = Time.time + config.SentryZapInterval.Value * UnityEngine.Random.Range(0.8f, 1.2f);
        var from = anchor.position;
        var target = FindAttacker(player, from);
        if (target == null) return;
        var aim = target.GetCenterPoint();
        // Min and max are ordered, so swapped settings still work. Rounded damage of 0 shows the
        // bolt but deals nothing.
        var minimum = Mathf.Min(config.SentryZapDamageMinimum.Value, config.SentryZapDamageMaximum.Value);
        var maximum = Mathf.Max(config.SentryZapDamageMinimum.Value, config.SentryZapDamageMaximum.Value);
        var damage = Mathf.Round(UnityEngine.Random.Range(minimum, maximum));
        MjolnirEffects.CreateSilentLightningBolt(from, aim, config, 0.6f);
        MjolnirLighting.Flash(aim, 0.35f, 0.18f, config, 2);
        glow?.Surge(0.9f);
        if (damage > 0f) context.Impact.DamageCharacter(player, target, aim, damage, 0f, 0f, true);
    }

    /// <summary>
    /// Picks the nearest hostile within SentryZapRange of the player, not of the hammer, that
    /// targets the player or is alerted within 60% of range. With range 10, an alerted creature at
    /// 5 qualifies, while one at 7 must be targeting the player.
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
        foreach (var character in Character.GetAllCharacters())
        {
            if (!MjolnirAbilityCommon.IsHostile(player, character)) continue;
            var distance = Vector3.Distance(player.transform.position, character.transform.position);
            // bestDistance only shrinks, so farther candidates skip the costlier checks.
            if (distance > range || distance >= bestDistance) continue;
            var ai = character.GetComponent<BaseAI>();
            // Only strike something that is actually fighting: a target of the player, or alerted and on them.
            if (ai == null || (ai.GetTargetCreature() != player && !(ai.IsAlerted() && distance <= range * 0.6f))) continue;
            var aim = character.GetCenterPoint();
            // Sight runs from the hammer. A hit blocks unless it belongs to the target itself.
            if (Physics.Linecast(from, aim, out var hit, sightMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Character>() != character)
            {
                continue;
            }

            best = character;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// Uses the right-hand bone if present, otherwise 1.2 m above the feet.
    /// </summary>
    private static Vector3 HandPosition(Player player)
    {
        var visual = player.GetComponentInChildren<VisEquipment>();
        var hand = visual?.m_rightHand;
        return hand != null ? hand.position : player.transform.position + Vector3.up * 1.2f;
    }

    private void DestroyVisual()
    {
        glow = null; mistClearer = null; anchor = null;
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }

    private enum Phase { None, WindingUp, Tossed, Orbiting, Returning }
}
