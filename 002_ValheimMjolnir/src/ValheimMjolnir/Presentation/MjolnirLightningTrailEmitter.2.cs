/*
 * Spawns short-lived lightning arc visuals around a player or a thrown hammer object. The static
 * entry points find or create one emitter component per host through Claim and configure it with
 * Begin, which resets all per-owner state; the first LateUpdate afterwards binds anchor transforms
 * into a seven-slot array. Each LateUpdate then smooths the root's velocity into a 0–1 speed
 * fraction and runs four timer-driven layers: local field arcs, discharge trail clusters, random
 * bursts and atmospheric arcs that reach toward nearby geometry. Every spawn first passes a shared
 * arc budget check, and takes its shape, rate and brightness from LightningTrailPolicy and the
 * config. Stop and Resume toggle spawning, and an ability-owned trail stops itself once its hold
 * time passes.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Dresses the wielder or the thrown hammer with lightning. A weighted selector chooses spawn
/// anchors: the hammer socket, the right forearm, the chest, both shoulders and both lower legs.
/// Travelling arcs trail behind the motion, heavier ones fork and fragment, and atmospheric arcs
/// reach for nearby terrain.
/// </summary>
internal sealed class MjolnirLightningTrailEmitter : MonoBehaviour
{
    /// <summary>
    /// Size of the emitters array and of every weight table. For the wielder, slot 0 is the hammer
    /// anchor, slot 1 the right forearm, slot 2 the chest, slots 3–4 the shoulders and slots 5–6
    /// the lower legs; for the hammer, slots 0–2 are the anchor, head and haft.
    /// </summary>
    private const int EmitterCount = 7;
    /// <summary>
    /// In metres per second; below it TryTrailDirection fails, so no discharge cluster spawns. It
    /// is compared squared against sqrMagnitude to avoid a square root.
    /// </summary>
    private const float MinimumTrailSpeed = 1.5f;
    private static readonly int EnvironmentLayers = LayerMask.GetMask(
        "Default", "terrain", "piece", "vehicle", "static_solid");

    /// <summary>
    /// Indexed by emitter slot and summed only over slots that are bound. Example: a non-humanoid
    /// wielder binds only slots 0 and 2, so a trail cluster starts at the hammer anchor with chance
    /// 38/54, about 70%.
    /// </summary>
    private static readonly int[] WielderTrailWeights = { 38, 15, 16, 10, 10, 5, 6 };
    /// <summary>
    /// With all seven slots bound, the total is 100, so the hammer anchor takes 52% of local arcs.
    /// </summary>
    private static readonly int[] WielderLocalWeights = { 52, 20, 12, 6, 6, 2, 2 };
    /// <summary>
    /// Slots 3–6 are always null for the hammer rig; head and haft share the remainder equally.
    /// </summary>
    private static readonly int[] HammerWeights = { 50, 25, 25, 0, 0, 0, 0 };

    /// <summary>
    /// Filled by Bind on the first LateUpdate after Begin; null or destroyed slots are skipped by
    /// every selection.
    /// </summary>
    private readonly Transform[] emitters = new Transform[EmitterCount];

    /// <summary>
    /// Per-second lerp rate for velocity smoothing: the factor is delta * 12, clamped to 1. At 60
    /// fps each frame moves 20% toward the observed velocity, and below about 12 fps it snaps
    /// fully.
    /// </summary>
    private const float VelocityTracking = 12f;
    /// <summary>
    /// Scatter radius in metres around the emitter for a core arc's origin; secondary arcs use 2.6
    /// times this, about 0.31 m.
    /// </summary>
    private const float EmissionScatter = 0.12f;
    /// <summary>
    /// During an ability trail speed01 is floored at this value times the fade factor, so local
    /// arcs keep coming while the owner stands still.
    /// </summary>
    private const float AbilityFieldIntensity = 0.55f;
    internal const float AbilityTailSeconds = 2.8f;
    /// <summary>
    /// The last 1.1 seconds of an ability hold ramp that speed floor linearly down to zero.
    /// </summary>
    private const float AbilityFadeSeconds = 1.1f;
    /// <summary>
    /// In radians per second, so the ring phase completes a turn in about 2.86 seconds.
    /// </summary>
    private const float OrbitSpeed = 2.2f;
    private const float OrbitSpread = 1.1f;
    /// <summary>
    /// Ring geometry for RingArc, in metres (clearance, radius, segment length) and as a unitless
    /// inward blend (lean).
    /// </summary>
    private const float OrbitMinimumClearance = 0.03f;
    private const float OrbitMaximumClearance = 0.12f;
    private const float OrbitMinimumRadius = 0.13f;
    private const float OrbitMaximumRadius = 0.38f;
    private const float OrbitMaximumLength = 0.32f;
    private const float OrbitInwardLean = 0.42f;
    internal const float AbilityPulseSeconds = 4f;
    /// <summary>
    /// Caps each accumulated timer at three intervals, so a long frame spawns at most three arcs
    /// per layer instead of a flood.
    /// </summary>
    private const float MaximumCatchUpIntervals = 3f;

    private ValheimMjolnir.Configuration.MjolnirConfig config = null!;
    private MjolnirTrailRig rig;
    private MjolnirTrailOwner ownerKind;
    /// <summary>
    /// Time.time at which ability ownership ends. DriveAbility only raises it; Begin and Stop reset
    /// it to zero.
    /// </summary>
    private float abilityHoldUntil;
    private Player owner = null!;
    private Transform hammerAnchor = null!;
    private Transform root = null!;
    /// <summary>
    /// Non-null only for the hammer rig when the sky path setting is on.
    /// </summary>
    private MjolnirLightningFlightPath? flightPath;
    private Vector3 lastRootPosition;
    private Vector3 velocity;
    private float localTimer;
    private float trailTimer;
    private float atmosphericTimer;
    private float burstTimer;
    /// <summary>
    /// Normalised 0–1 speed that feeds nearly every policy call. SetSpeed sets it directly;
    /// otherwise TrackVelocity derives it from the smoothed velocity.
    /// </summary>
    private float speed01;
    private float orbitPhase;
    /// <summary>
    /// Counts cores that actually spawned and gates MaybeLight; localOrdinal does the same for
    /// hammer-anchor local arcs.
    /// </summary>
    private int arcOrdinal;
    private int localOrdinal;
    private bool hasLastRootPosition;
    /// <summary>
    /// Once SetSpeed is called, TrackVelocity stops overwriting speed01 until the next Begin clears
    /// this flag.
    /// </summary>
    private bool speedProvided;
    /// <summary>
    /// Separate from enabled: LateUpdate disables the component whenever this is false, and
    /// OnDisable clears it.
    /// </summary>
    private bool spawning;
    private bool bound;

    internal static MjolnirLightningTrailEmitter? AttachToWielder(
        Player player,
        Transform? hammerEffectAnchor,
        ValheimMjolnir.Configuration.MjolnirConfig settings)
    {
        // The negated Unity object test also rejects a player whose object has already been
        // destroyed.
        if (player is null || !player
                || !settings.LightningTrailFlightEnabled.Value)
        {
            return null;
        }

        // Claim returns null without a graphics device, hence the conditional call.
        var emitter = Claim(player.gameObject);
        // Begin with the Flight owner replaces any ability state on this component, including its
        // hold time.
        emitter?.Begin(MjolnirTrailRig.Wielder, player, hammerEffectAnchor, settings,
            MjolnirTrailOwner.Flight);
        return emitter;
    }

    /// <summary>
    /// Starts or extends the ability's wielder trail without taking over the hammer flight
    /// trail. The hold only ever grows; a nonpositive time leaves the current hold unchanged.
    /// </summary>
    internal static void DriveAbility(
        Player player,
        ValheimMjolnir.Configuration.MjolnirConfig settings,
        float holdSeconds)
    {
        if (player is null || !player || !settings.LightningTrailAbilityEnabled.Value)
        {
            return;
        }

        // Looks up the component without Claim so ownership can be checked before anything is
        // restarted.
        var existing = player.GetComponents<MjolnirLightningTrailEmitter>();
        var emitter = existing.Length > 0 ? existing[0] : null;
        // An actively spawning flight trail wins, and the ability call is dropped entirely, hold
        // included.
        if (emitter is not null && emitter.ownerKind == MjolnirTrailOwner.Flight && emitter.spawning)
        {
            return; // Never clobber the thrown hammer's own charged wake.
        }
        // Claim runs only when the player has no emitter yet, and it may still return null on a
        // headless device.
        emitter ??= Claim(player.gameObject);
        if (emitter is null)
        {
            return;
        }

        // Re-Begin only when this is not already a live ability trail, so repeated calls extend
        // the hold without resetting timers or anchors.
        if (emitter.ownerKind != MjolnirTrailOwner.Ability || !emitter.spawning)
        {
            emitter.Begin(MjolnirTrailRig.Wielder, player,
                MjolnirEffects.FindHammerEffectAnchor(player.gameObject), settings,
                MjolnirTrailOwner.Ability);
        }
        // Example: the hold ends at 10.0 and now is 8.0. holdSeconds 1 gives max(10, 9) = 10,
        // unchanged; holdSeconds 5 raises it to 13.
        emitter.abilityHoldUntil = Mathf.Max(emitter.abilityHoldUntil,
            Time.time + Mathf.Max(0f, holdSeconds));
    }

    internal static MjolnirLightningTrailEmitter? AttachToHammer(
        GameObject actorRoot,
        ValheimMjolnir.Configuration.MjolnirConfig settings)
    {
        if (actorRoot is null || !settings.LightningTrailHammerEnabled.Value)
        {
            return null;
        }

        var emitter = Claim(actorRoot);
        // The hammer rig has no player; the actor root's transform serves as both the anchor and
        // the motion root.
        emitter?.Begin(MjolnirTrailRig.Hammer, null, actorRoot.transform, settings,
            MjolnirTrailOwner.Flight);
        return emitter;
    }

    /// <summary>The ability's completion strike: one bolt in tendril styling from the given
    /// origin to the struck point, fading quickly like a discharge.</summary>
    internal static void StrikeTo(Player player, Vector3 from, Vector3 to,
        ValheimMjolnir.Configuration.MjolnirConfig settings)
    {
        if (player is null || !player
                || !settings.LightningTrailAbilityEnabled.Value)
        {
            return;
        }

        var existing = player.GetComponents<MjolnirLightningTrailEmitter>();
        var emitter = existing.Length > 0 ? existing[0] : null;
        // Null config means Begin never ran on this component. No emitter is created here, so the
        // strike draws nothing without a prior attach.
        if (emitter is null || emitter.config is null)
        {
            return;
        }

        emitter.Strike(from, to);
    }

    private void Strike(Vector3 from, Vector3 to)
    {
        if (AtBudget())
        {
            return;
        }

        // One lifetime roll drives both the bolt and its light, so the two fade together.
        var lifetime = LightningTrailPolicy.AtmosphericLifetimeSeconds(Random.value);
        var spec = SpecFor(LightningTrailLayer.Tendril, Vector3.Distance(from, to), 1f);
        // Keeps the tendril look from SpecFor but forces the maximum point count and the
        // atmospheric lifetime.
        var specification = new MjolnirBoltSpec(LightningTrailPolicy.MaximumPointCount, spec.Wander,
            spec.CoreWidth, spec.GlowScale, spec.Brightness, lifetime, spec.FlickerRate);
        var trail = MjolnirLightningTrail.SpawnBetween(from, to, specification);
        // The light is flashed only when the spawn was accepted.
        if (trail is not null)
        {
            Light(to, spec.Brightness, lifetime);
        }
    }

    /// <summary>
    /// The ability's current strike source: the hammer anchor, or else the chest (wielder) or
    /// haft (hammer) anchor. False before the emitter has bound its anchors.
    /// </summary>
    internal bool TryGetStrikeOrigin(out Vector3 origin)
    {
        origin = default;
        if (!bound)
        {
            return false;
        }

        // Uses the Unity bool conversion, so a destroyed hammer anchor falls back to slot 2.
        var anchor = emitters[0] ? emitters[0] : emitters[2];
        if (anchor is null || !anchor)
        {
            return false;
        }

        origin = anchor.position;
        return true;
    }

    private static MjolnirLightningTrailEmitter? Claim(GameObject host)
    {
        // With the Null device type there is no renderer, so no component is added at all.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return null; // headless verification has no device for the trail material
        }
        var existing = host.GetComponents<MjolnirLightningTrailEmitter>();
        // Keeps the first component and destroys the rest, so each host ends up with one emitter
        // once the deferred Destroy calls complete.
        var emitter = existing.Length > 0 ? existing[0] : host.AddComponent<MjolnirLightningTrailEmitter>();
        for (var i = 1; i < existing.Length; i++)
        {
            if (existing[i] is not null)
            {
                Destroy(existing[i]);
            }
        }

        return emitter;
    }

    /// <summary>
    /// Disabling stops LateUpdate. Clearing ownerKind and the hold makes the next DriveAbility call
    /// run Begin again.
    /// </summary>
    internal void Stop()
    {
        spawning = false;
        enabled = false;
        flightPath?.StopEmitting();
        ownerKind = MjolnirTrailOwner.None;
        abilityHoldUntil = 0f;
    }

    /// <summary>
    /// Does nothing while already spawning. Otherwise it reuses the rig and anchors from the last
    /// Begin and clears motion, so the first frame does not read velocity from a stale position.
    /// </summary>
    internal void Resume()
    {
        if (spawning)
        {
            return;
        }
        ClearMotion();
        spawning = true;
        enabled = true;
        if (root is not null && root)
        {
            flightPath?.Begin(root.position);
        }
    }

    /// <summary>
    /// Example: 1.4 clamps to 1 and -0.2 to 0.
    /// </summary>
    internal void SetSpeed(float normalizedSpeed)
    {
        speedProvided = true;
        speed01 = Mathf.Clamp01(normalizedSpeed);
    }

    private void Begin(
        MjolnirTrailRig trailRig,
        Player? player,
        Transform anchor,
        ValheimMjolnir.Configuration.MjolnirConfig settings,
        MjolnirTrailOwner kind)
    {
        // Resets all per-owner state. bound is cleared so the next LateUpdate rebinds anchors for
        // the new owner or rig.
        rig = trailRig;
        ownerKind = kind;
        abilityHoldUntil = 0f;
        owner = player!;
        config = settings;
        hammerAnchor = anchor;
        // The motion root is the anchor for the hammer rig, or the player's transform for the
        // wielder; it is null if the player is gone.
        root = trailRig == MjolnirTrailRig.Hammer
            ? anchor
            : player is not null && player
                ? player.transform
                : null!;

        bound = false;
        spawning = true;
        speedProvided = false;
        arcOrdinal = 0;
        localOrdinal = 0;
        ClearMotion();
        // Only the hammer rig gets a sky path, and only with the setting on and a live root.
        flightPath = trailRig == MjolnirTrailRig.Hammer
            && settings.LightningTrailSkyPathEnabled.Value
            && root is not null && root
                ? MjolnirLightningFlightPath.Attach(root.gameObject, settings)
                : null;
        if (flightPath is not null && root is not null && root)
        {
            flightPath.Begin(root.position);
        }
        enabled = true;
    }
    /// <summary>
    /// burstTimer gets a fresh random interval instead of zero, so a burst does not fire on the
    /// first frame.
    /// </summary>
    private void ClearMotion()
    {
        velocity = Vector3.zero;
        hasLastRootPosition = false;
        localTimer = 0f;
        trailTimer = 0f;
        atmosphericTimer = 0f;
        burstTimer = LightningTrailPolicy.BurstIntervalSeconds(Random.value);
    }

    private void Bind()
    {
        // Set before binding, so a partial bind is not retried every frame.
        bound = true;
        if (rig == MjolnirTrailRig.Hammer)
        {
            BindHammer();
            return;
        }

        BindWielder();
    }

    private void BindWielder()
    {
        emitters[0] = hammerAnchor;
        var animator = owner is not null && owner ? owner.GetComponentInChildren<Animator>() : null;
        // Without a humanoid animator only slot 0 (hammer anchor) and slot 2 (player root) are
        // bound; the other slots are cleared so old bones from a previous owner cannot be picked.
        if (animator is null || !animator.isHuman)
        {
            emitters[2] = owner is not null && owner ? owner.transform : null!;
            emitters[1] = null!;
            for (var i = 3; i < EmitterCount; i++)
            {
                emitters[i] = null!;
            }
            return;
        }

        // GetBoneTransform returns null for a bone the rig lacks, so each limb falls back to a
        // neighbouring bone. The shoulders have no fallback and may stay empty.
        emitters[1] = animator.GetBoneTransform(HumanBodyBones.RightLowerArm)
            ?? animator.GetBoneTransform(HumanBodyBones.RightHand)!;
        emitters[2] = animator.GetBoneTransform(HumanBodyBones.Chest)
            ?? animator.GetBoneTransform(HumanBodyBones.Spine)!;
        emitters[3] = animator.GetBoneTransform(HumanBodyBones.LeftShoulder)!;
        emitters[4] = animator.GetBoneTransform(HumanBodyBones.RightShoulder)!;
        emitters[5] = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg)
            ?? animator.GetBoneTransform(HumanBodyBones.LeftFoot)!;
        emitters[6] = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg)
            ?? animator.GetBoneTransform(HumanBodyBones.RightFoot)!;
    }

    private void BindHammer()
    {
        emitters[0] = hammerAnchor;
        // Head and haft points sit 0.34 m either side of the anchor along its local z axis.
        emitters[1] = CreateOffset("Jalledex_Mjolnir_TrailHead", new Vector3(0f, 0f, 0.34f));
        emitters[2] = CreateOffset("Jalledex_Mjolnir_TrailHaft", new Vector3(0f, 0f, -0.34f));
        for (var i = 3; i < EmitterCount; i++)
        {
            emitters[i] = null!;
        }
    }

    private Transform? CreateOffset(string name, Vector3 localPosition)
    {
        if (hammerAnchor is null || !hammerAnchor)
        {
            return null;
        }

        // Reuses a child with the same name, so repeated binds do not pile up duplicate offset
        // objects.
        var existing = hammerAnchor.Find(name);
        if (existing is not null)
        {
            existing.localPosition = localPosition;
            return existing;
        }

        var child = new GameObject(name);
        // worldPositionStays is false, so the local position below is measured in the anchor's
        // space.
        child.transform.SetParent(hammerAnchor, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    /// <summary>
    /// Runs after animation each frame, so bone anchors are read at their current pose.
    /// </summary>
    private void LateUpdate()
    {
        // Covers a component re-enabled after OnDisable cleared spawning: it switches itself back
        // off.
        if (!spawning)
        {
            enabled = false;
            return;
        }

        // A destroyed wielder ends the trail, because the root and bones are gone.
        if (rig == MjolnirTrailRig.Wielder && (owner is null || !owner))
        {
            Stop();
            return;
        }

        if (!bound)
        {
            Bind();
        }

        var delta = Time.deltaTime;
        // A zero delta (for example while paused) would divide by zero in TrackVelocity, so the
        // frame is skipped.
        if (delta <= 0f)
        {
            return;
        }

        if (ownerKind == MjolnirTrailOwner.Ability && Time.time >= abilityHoldUntil)
        {
            Stop();
            return;
        }

        orbitPhase = Mathf.Repeat(orbitPhase + delta * OrbitSpeed, Mathf.PI * 2f);
        TrackVelocity(delta);
        if (flightPath is not null && root is not null && root)
        {
            flightPath.Sample(root.position);
        }

        // Example: the hold ends at 10.0 and now is 9.45, so fade is 0.5 and speed01 is floored at
        // 0.275.
        if (ownerKind == MjolnirTrailOwner.Ability)
        {
            var fade = Mathf.Clamp01((abilityHoldUntil - Time.time) / AbilityFadeSeconds);
            speed01 = Mathf.Max(speed01, AbilityFieldIntensity * fade);
        }
        // Local arcs and bursts run for every owner; the trail and atmospheric layers check
        // TrailAllowed themselves.
        RunLocalField(delta);
        RunDischargeTrail(delta);
        RunBursts(delta);
        RunAtmosphericDischarge(delta);
    }

    private void TrackVelocity(float delta)
    {
        if (root is null || !root)
        {
            velocity = Vector3.zero;
            hasLastRootPosition = false;
            return;
        }

        var position = root.position;
        // The first frame after a reset only records the position, since there is no previous
        // sample to difference against.
        if (!hasLastRootPosition)
        {
            hasLastRootPosition = true;
            lastRootPosition = position;
            return;
        }

        // Example: moving 0.2 m in 0.02 s observes 10 m/s; with a lerp factor of 0.24 the smoothed
        // velocity moves 24% of the way there.
        var observed = (position - lastRootPosition) / delta;
        lastRootPosition = position;
        velocity = Vector3.Lerp(velocity, observed, Mathf.Clamp01(delta * VelocityTracking));
        // The reference top speed is the throw impact maximum for the hammer and the flight speed
        // for the wielder.
        if (!speedProvided)
        {
            speed01 = LightningTrailPolicy.SpeedFraction(velocity.magnitude,
                rig == MjolnirTrailRig.Hammer
                    ? config.ThrowMaximumImpactSpeed.Value
                    : config.FlightSpeed.Value);
        }
    }

    private void RunLocalField(float delta)
    {
        var interval = LightningTrailPolicy.LocalArcInterval(
            config.LightningTrailLocalArcsPerSecond.Value, speed01);
        // An infinite or maximal interval means the configured rate yields no arcs, so nothing
        // accumulates.
        if (float.IsInfinity(interval) || interval >= float.MaxValue)
        {
            return;
        }

        // Example: interval 0.1 and a 0.5 s frame cap the timer at 0.3, so exactly three arcs
        // spawn.
        localTimer = Mathf.Min(localTimer + delta, interval * MaximumCatchUpIntervals);
        while (localTimer >= interval)
        {
            localTimer -= interval;
            SpawnLocalArc();
        }
    }

    private bool TrailAllowed()
    {
        // The ability shows only the local field: the discharge trail and atmospheric arcs
        // are flight residue.
        if (ownerKind == MjolnirTrailOwner.Ability)
        {
            return false;
        }
        if (rig == MjolnirTrailRig.Hammer)
        {
            return true;
        }

        // The wielder's trail is allowed for remote players or a missing owner; for the local
        // player only while off the ground.
        return owner is null || !owner || owner != Player.m_localPlayer || !((Character)owner).IsOnGround();
    }

    private void RunDischargeTrail(float delta)
    {
        if (!TrailAllowed())
        {
            // Reset while disallowed so that lifting off does not spend an old backlog at once.
            trailTimer = 0f;
            return;
        }
        var interval = LightningTrailPolicy.TrailInterval(
            config.LightningTrailArcsPerSecond.Value, speed01);
        if (float.IsInfinity(interval) || interval >= float.MaxValue)
        {
            return;
        }

        trailTimer = Mathf.Min(trailTimer + delta, interval * MaximumCatchUpIntervals);
        while (trailTimer >= interval)
        {
            trailTimer -= interval;
            EmitCluster(burst: false);
        }
    }

    private void RunBursts(float delta)
    {
        // The countdown runs whatever the speed and is re-rolled before the speed check, so an
        // idle owner still waits a full interval.
        burstTimer -= delta;
        if (burstTimer > 0f)
        {
            return;
        }
        burstTimer = LightningTrailPolicy.BurstIntervalSeconds(Random.value);

        if (speed01 < 0.12f)
        {
            return; // idle owners earn no burst: the residue layers need real motion
        }
        var arcs = LightningTrailPolicy.BurstArcCount(Random.value);
        for (var i = 0; i < arcs; i++)
        {
            SpawnLocalArc(LightningTrailPolicy.BurstBrightnessScale);
        }
        // The cluster still needs at least 1.5 m/s of smoothed velocity, so a slow burst may
        // produce only local arcs.
        EmitCluster(burst: true);
    }

    private void EmitCluster(bool burst)
    {
        // Checks run in order: budget, then motion direction, then emitter pick; any failure drops
        // the whole cluster.
        if (AtBudget() || !TryTrailDirection(out var backwards) || !TryPickEmitter(WeightsFor(local: false),
                out var emitter))
        {
            return;
        }
        var brightnessScale = burst ? LightningTrailPolicy.BurstBrightnessScale : 1f;
        var cone = LightningTrailPolicy.TrailConeRadians(speed01);
        var coreLength = LightningTrailPolicy.TrailLengthMetres(
            config.LightningTrailMinimumLength.Value, config.LightningTrailMaximumLength.Value,
            speed01, Random.value, Random.value);
        var source = emitter.position;
        var heading = Cone(backwards, cone);
        var origin = Scatter(source, EmissionScatter);
        var travel = heading;
        var length = coreLength;
        var coreSpecification = SpecFor(LightningTrailLayer.Core, coreLength, brightnessScale);
        var core = MjolnirLightningTrail.Spawn(origin, travel, length, coreSpecification);
        // A refused core aborts its lights, branches, secondaries and fragments, and leaves
        // arcOrdinal unchanged.
        if (core is null)
        {
            return;
        }

        MaybeLight(core, brightnessScale);
        MaybeBranch(core, coreLength, brightnessScale);
        EmitSecondaries(source, backwards, cone, coreLength, brightnessScale);
        EmitFragments(core, coreLength, brightnessScale);
        arcOrdinal++;
    }

    private void EmitSecondaries(Vector3 source, Vector3 backwards, float cone, float coreLength,
        float burstScale)
    {
        // Secondaries are 30–70% of the core length, start 2.6 times farther scattered and leave
        // within a cone 1.7 times wider.
        var count = LightningTrailPolicy.SecondaryArcCount(speed01, Random.value);
        for (var i = 0; i < count; i++)
        {
            // The budget is rechecked per arc, because each spawn raises the shared active count.
            if (AtBudget())
            {
                return;
            }
            var secondaryLength = coreLength * Random.Range(0.30f, 0.70f);
            var origin = Scatter(source, EmissionScatter * 2.6f);
            var travel = Cone(backwards, cone * 1.7f);
            var length = secondaryLength;
            var specification = SpecFor(LightningTrailLayer.Secondary, secondaryLength, burstScale);
            MjolnirLightningTrail.Spawn(origin, travel, length, specification);
        }
    }

    private void EmitFragments(MjolnirLightningTrailArc core, float coreLength, float burstScale)
    {
        var fragments = LightningTrailPolicy.FragmentCount(speed01, Random.value);
        // Fragments start from the core's end point and end heading; with no fragments or no end,
        // none are drawn.
        if (fragments <= 0 || !core.TryGetEnd(out var origin, out var heading))
        {
            return;
        }

        for (var i = 0; i < fragments; i++)
        {
            if (AtBudget())
            {
                return;
            }
            // Each fragment sits a policy-given fraction of the core length ahead along the
            // heading, pushed sideways by up to 12% of the core length.
            var pointOrigin = origin
                + heading * (coreLength * LightningTrailPolicy.FragmentReach(i, fragments, Random.value))
                + Vector3.ProjectOnPlane(Random.insideUnitSphere, heading) * (coreLength * 0.12f);
            var length = coreLength * LightningTrailPolicy.FragmentLengthFraction(Random.value);
            // The travel direction lies within 0.9 radians of the core's end heading.
            var backwards = Cone(heading, 0.9f);
            var travel = backwards;
            var fragmentLength = length;
            var specification = SpecFor(LightningTrailLayer.Fragment, length, burstScale);
            MjolnirLightningTrail.Spawn(pointOrigin, travel, fragmentLength, specification);
        }
    }

    private void SpawnLocalArc(float brightnessScale = 1f)
    {
        if (AtBudget() || !TryPickEmitter(WeightsFor(local: true), out var emitter, out var isHammer))
        {
            return;
        }

        // isHammer is true only for slot 0, so only the hammer anchor crawls; the hammer rig's
        // head and haft slots use the ring path like body bones.
        var crawl = isHammer && Random.value < LightningTrailPolicy.CrawlChance;
        var length = crawl
            ? LightningTrailPolicy.CrawlArcLengthMetres(Random.value)
            : LightningTrailPolicy.LocalArcLengthMetres(Random.value);
        Vector3 origin;
        Vector3 direction;
        // Hammer-anchor arcs crawl outward from a scattered point, and crawling ones scatter more
        // than twice as far (0.16 m against 0.072 m).
        if (crawl || isHammer)
        {
            origin = Scatter(emitter.position, crawl ? 0.16f : 0.072f);
            direction = CrawlDirection(origin);
        }
        else
        {
            RingArc(emitter.position, out origin, out direction);
            // Keep orbital segments short so they read as a ring around the body.
            length = Mathf.Min(length, OrbitMaximumLength);
        }
        var orbitSpecification = SpecFor(LightningTrailLayer.LocalOrbit,
            length, brightnessScale * (isHammer ? 1.25f : 0.9f));
        var arc = MjolnirLightningTrail.Spawn(origin, direction, length, orbitSpecification);
        if (arc is null)
        {
            return;
        }

        // Hammer-anchor local arcs get a light only when the trail layers are off, every Nth arc
        // by quality preset.
        if (isHammer && !TrailAllowed()
                && LightningTrailPolicy.ShouldLightArc(
                    localOrdinal, LightningTrailPolicy.LocalLightEveryNthArc(
                        config.LightningTrailQualityPreset.Value)))
        {
            Light(origin, orbitSpecification.Brightness, orbitSpecification.Lifetime);
        }
        localOrdinal++;
    }

    private void MaybeBranch(MjolnirLightningTrailArc parent, float parentLength, float burstScale)
    {
        var quality = config.LightningTrailQualityPreset.Value;
        // One roll per core decides whether any branching happens; the count is drawn only after
        // it succeeds.
        if (Random.value
            >= LightningTrailPolicy.BranchChance(config.LightningTrailBranchChance.Value, quality, speed01))
        {
            return;
        }

        var count = LightningTrailPolicy.BranchCount(
            config.LightningTrailMaximumBranches.Value, Random.value);
        for (var i = 0; i < count; i++)
        {
            // A failed point lookup on the parent stops the remaining branches as well.
            if (AtBudget()
                || !parent.TryGetPointAt(
                    LightningTrailPolicy.BranchOriginFraction(Random.value), out var origin, out var heading))
            {
                return;
            }

            var length = parentLength * LightningTrailPolicy.BranchLengthFraction(Random.value);
            // Each branch starts at a random fraction along the parent and is rotated off the
            // local heading by a policy angle.
            var travel = Fork(heading, LightningTrailPolicy.BranchAngleRadians(Random.value));
            var branchLength = length;
            var specification = SpecFor(LightningTrailLayer.Branch, length, burstScale);
            MjolnirLightningTrail.Spawn(origin, travel, branchLength, specification);
        }
    }

    private void RunAtmosphericDischarge(float delta)
    {
        // Atmospheric arcs are flight residue only.
        if (!TrailAllowed())
        {
            atmosphericTimer = 0f;
            return;
        }
        // One chance roll every 0.8 s of allowed time; the timer resets whether or not the roll
        // succeeds.
        atmosphericTimer += delta;
        if (atmosphericTimer < 0.8f)
        {
            return;
        }
        atmosphericTimer = 0f;
        if (AtBudget() || Random.value
            >= LightningTrailPolicy.AtmosphericChance(
                    config.LightningTrailAtmosphericChance.Value, speed01) || !TryPickSource(out var source))
        {
            return;
        }

        var origin = source.position;
        var range = LightningTrailPolicy.AtmosphericRangeMetres(speed01);
        // Adding 0.45 of down before normalising tilts the random direction toward the ground, so
        // more rays can meet terrain.
        var direction = (Random.onUnitSphere + Vector3.down * 0.45f).normalized;
        Vector3 end;
        // Triggers are ignored. A hit ends the arc on the surface; a miss ends it in open air at
        // 45–80% of the range.
        if (Physics.Raycast(origin, direction, out var hit, range, EnvironmentLayers,
                QueryTriggerInteraction.Ignore))
        {
            end = hit.point;
        }
        else
        {
            end = origin + direction * (range * Random.Range(0.45f, 0.8f));
        }

        var lifetime = LightningTrailPolicy.AtmosphericLifetimeSeconds(Random.value);
        var travelledSpecification = SpecFor(LightningTrailLayer.Tendril, Vector3.Distance(origin, end), 1f);
        var specification = new MjolnirBoltSpec(LightningTrailPolicy.MaximumPointCount,
            travelledSpecification.Wander, travelledSpecification.CoreWidth,
            travelledSpecification.GlowScale, travelledSpecification.Brightness,
            lifetime, travelledSpecification.FlickerRate);
        var trail = MjolnirLightningTrail.SpawnBetween(origin, end, specification);
        if (trail is not null)
        {
            Light(end, travelledSpecification.Brightness, lifetime);
        }
    }

    private MjolnirBoltSpec SpecFor(LightningTrailLayer layer, float length, float brightnessScale)
    {
        // Each call draws its own random width, brightness and lifetime. Width is capped by a
        // length-based ceiling, and the layer profile scales width, brightness, lifetime and
        // flicker.
        var layerProfile = LightningTrailPolicy.LayerProfile(layer);
        var baseIntensity = config.LightningTrailIntensity.Value;
        return new MjolnirBoltSpec(
            LightningTrailPolicy.PointCount(config.LightningTrailQualityPreset.Value, length),
            LightningTrailPolicy.Wander(speed01),
            Mathf.Min(LightningTrailPolicy.CoreWidth(baseIntensity, speed01, Random.value)
                    * layerProfile.Width,
                LightningTrailPolicy.WidthCeiling(length)),
            LightningTrailPolicy.GlowWidthScale(config.LightningTrailGlowIntensity.Value),
            LightningTrailPolicy.ArcBrightness(baseIntensity, speed01, Random.value)
                * layerProfile.Brightness * brightnessScale,
            LightningTrailPolicy.ArcLifetimeSeconds(config.LightningTrailLifetime.Value, Random.value)
                * layerProfile.Lifetime,
            layerProfile.Flicker * LightningTrailPolicy.FlickerRateScale(speed01));
    }

    private void MaybeLight(MjolnirLightningTrailArc arc, float burstScale)
    {
        // The light sits 30% along the arc and uses fixed rolls (0.8 brightness, 0.5 lifetime), so
        // companion lights vary only with speed and settings.
        var nth = LightningTrailPolicy.LightEveryNthArc(config.LightningTrailQualityPreset.Value);
        if (!LightningTrailPolicy.ShouldLightArc(arcOrdinal, nth)
            || !arc.TryGetPointAt(0.3f, out var point, out var heading))
        {
            return;
        }

        var brightness = LightningTrailPolicy.ArcBrightness(
            config.LightningTrailIntensity.Value, speed01, 0.8f) * burstScale;
        Light(point, brightness,
            LightningTrailPolicy.ArcLifetimeSeconds(config.LightningTrailLifetime.Value, 0.5f));
    }

    private void Light(Vector3 position, float brightness, float lifetime)
    {
        var maximumLights = config.LightningTrailMaximumLights.Value;
        // A limit of zero or less turns off every companion light this emitter would flash.
        if (maximumLights <= 0)
        {
            return; // the owner's own light switch: arcs travel without companion lights
        }
        MjolnirLighting.Flash(position,
            LightningTrailPolicy.LightScale(
                config.LightningTrailLightIntensity.Value, speed01, brightness),
            LightningTrailPolicy.LightDuration(lifetime), config, maximumLights);
    }

    /// <summary>
    /// Compares the count of active trails shared by every emitter against the configured maximum,
    /// not a per-emitter count.
    /// </summary>
    private bool AtBudget() => LightningTrailPolicy.AtArcBudget(
        MjolnirLightningTrail.ActiveCount, config.LightningTrailMaximumArcs.Value);

    private bool TryTrailDirection(out Vector3 backwards)
    {
        backwards = Vector3.zero;
        if (velocity.sqrMagnitude < MinimumTrailSpeed * MinimumTrailSpeed)
        {
            return false;
        }

        // The trail heads opposite the smoothed velocity, behind the motion.
        backwards = -velocity.normalized;
        return true;
    }

    private int[] WeightsFor(bool local)
    {
        if (rig == MjolnirTrailRig.Hammer)
        {
            return HammerWeights;
        }

        return local ? WielderLocalWeights : WielderTrailWeights;
    }

    private bool TryPickSource(out Transform source)
    {
        // Atmospheric arcs start at the hammer anchor when it is alive, and otherwise at a
        // weighted local pick.
        var anchor = emitters[0];
        if (anchor is not null && anchor)
        {
            source = anchor;
            return true;
        }

        return TryPickEmitter(WeightsFor(local: true), out source);
    }

    private bool TryPickEmitter(int[] weights, out Transform emitter)
        => TryPickEmitter(weights, out emitter, out _);

    /// <summary>
    /// Two passes: the first sums weights of live slots, the second walks the same slots
    /// subtracting weights from a ticket in [0, total). Example: all seven local slots with total
    /// 100 and ticket 60 give 60-52=8, then 8-20=-12, so slot 1 is picked.
    /// </summary>
    private bool TryPickEmitter(int[] weights, out Transform emitter, out bool isHammer)
    {
        emitter = null!;
        isHammer = false;
        var total = 0;
        for (var i = 0; i < EmitterCount; i++)
        {
            var candidate = emitters[i];
            if (candidate is not null && candidate)
            {
                total += weights[i];
            }
        }
        if (total <= 0)
        {
            return false;
        }

        var ticket = Random.Range(0, total);
        for (var i = 0; i < EmitterCount; i++)
        {
            var candidate = emitters[i];
            if (candidate is null || !candidate)
            {
                continue;
            }
            // A zero-weight slot can never win, because subtracting zero never takes the ticket
            // below zero.
            ticket -= weights[i];
            if (ticket < 0)
            {
                emitter = candidate;
                isHammer = i == 0;
                return true;
            }
        }
        return false;
    }

    private void RingArc(Vector3 emitterPosition, out Vector3 origin, out Vector3 direction)
    {
        // The ring centre is the root's vertical axis at the emitter's height, so each bone gets
        // its own ring level.
        var center = root is not null && root
            ? new Vector3(root.position.x, emitterPosition.y, root.position.z)
            : emitterPosition;
        var radial = emitterPosition - center;
        radial.y = 0f;
        // Example: an emitter 0.30 m from the axis plus 0.05 clearance gives 0.35; at 0.40 m it
        // clamps to 0.38; near the axis 0.02 + 0.03 rises to 0.13.
        var radius = Mathf.Clamp(
            radial.magnitude + Random.Range(OrbitMinimumClearance, OrbitMaximumClearance),
            OrbitMinimumRadius, OrbitMaximumRadius);
        var azimuth = orbitPhase + Random.Range(-OrbitSpread, OrbitSpread);
        var sideways = new Vector3(Mathf.Cos(azimuth), 0f, Mathf.Sin(azimuth));
        origin = center + sideways * radius + Vector3.up * Random.Range(-0.1f, 0.1f);
        var around = Vector3.Cross(Vector3.up, sideways).normalized
            * (Random.value < 0.5f ? -1f : 1f);
        // The arc runs along the ring in a random sense, leaning inward by 0.42 with up to 0.4 of
        // vertical tilt.
        direction = (around - sideways * OrbitInwardLean
            + Vector3.up * Random.Range(-0.4f, 0.4f)).normalized;
    }

    private Vector3 CrawlDirection(Vector3 origin)
    {
        var outward = root is not null && root ? origin - root.position : Vector3.zero;
        // Blends 0.6 of the outward direction from the root with a random unit vector, and falls
        // back to straight up if the sum nearly vanishes.
        var blend = (outward.sqrMagnitude > 0.0001f ? outward.normalized * 0.6f : Vector3.zero)
            + Random.onUnitSphere;
        return blend.sqrMagnitude > 0.000001f ? blend.normalized : Vector3.up;
    }

    private static Vector3 Cone(Vector3 axis, float halfAngle)
    {
        // The perpendicular offset is shorter than one and is scaled by tan(halfAngle), so for a
        // unit axis the result deviates at most halfAngle from it.
        var sideways = Vector3.ProjectOnPlane(Random.insideUnitSphere, axis);
        var heading = axis + sideways * Mathf.Tan(halfAngle);
        return heading.sqrMagnitude > 0.000001f ? heading.normalized : axis;
    }

    private static Vector3 Fork(Vector3 heading, float angle)
    {
        // Rotates the heading by exactly the given angle about a random perpendicular axis, and
        // leaves it unchanged if no perpendicular can be formed.
        var axis = Vector3.ProjectOnPlane(Random.onUnitSphere, heading);
        if (axis.sqrMagnitude < 0.000001f)
        {
            return heading;
        }
        return Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis.normalized) * heading;
    }

    /// <summary>
    /// Uniformly random point inside a ball of the given radius.
    /// </summary>
    private static Vector3 Scatter(Vector3 position, float radius)
        => position + Random.insideUnitSphere * radius;

    private void OnDisable()
    {
        // Clearing spawning means a later re-enable shuts itself off in LateUpdate unless Resume
        // or Begin runs first.
        spawning = false;
    }

    private void OnDestroy()
    {
        spawning = false;
    }
}
