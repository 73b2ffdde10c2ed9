/*
 * Spawns short-lived lightning arcs around a flying or ability-holding player and around a thrown
 * hammer, choosing how many, how long and how bright from a normalized speed. The static entry
 * points find or create one component per host through Claim and rebind it with Begin. Each frame
 * LateUpdate binds emitter transforms lazily, tracks velocity, and runs timers that spawn local,
 * trail, burst and atmospheric arcs. Every spawn gets its look from SpecFor and is drawn by
 * MjolnirLightningTrail, and all spawns stop at the shared arc budget checked by AtBudget. Stop,
 * OnDisable and OnDestroy clear spawning, and the entry points read that flag to decide whether to
 * rebind.
 */
using UnityEngine;
using UnityEngine.Rendering;

using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// The continuous lightning trail and local energy field that belong to an actor.
///
/// A wielder carries one while flying or throwing, and while the ability is held. The hammer
/// carries one while it travels.
///
/// Arcs are spawned on a timer and left to expire rather than being retargeted, so a live arc
/// never jumps anywhere. Continuity comes from overlap: several short-lived arcs are alive at once.
/// </summary>
internal sealed class MjolnirLightningTrailEmitter : MonoBehaviour
{
    /// <summary>
    /// Fixed slot count for the emitters array and every weight table. Each weight array must have
    /// exactly this many entries, because TryPickEmitter indexes them in parallel with the
    /// emitters.
    /// </summary>
    private const int EmitterCount = 7;
    /// <summary>
    /// Only colliders on these layers can end an atmospheric strike on the ground. The raycast
    /// passes through everything else and also ignores triggers.
    /// </summary>
    private static readonly int EnvironmentLayers = LayerMask.GetMask(
        "Default",
        "terrain",
        "piece",
        "vehicle",
        "static_solid");

    /// <summary>
    /// Wielder emitter preference, in <see cref="MjolnirLightningTrailEmitter.emitters"/> order:
    /// hammer anchor, right forearm, chest, shoulders, then lower legs.
    ///
    /// Trail arcs favour the arms. Local arcs favour the hammer even more strongly, but keep a small
    /// chance of coming from anywhere on the body.
    /// </summary>
    private static readonly int[] WielderTrailWeights = { 38, 15, 16, 10, 10, 5, 6 };
    /// <summary>
    /// Both wielder tables sum to 100, so with every bone bound each weight reads as a percentage:
    /// a local arc comes from the hammer anchor 52 times in 100.
    /// </summary>
    private static readonly int[] WielderLocalWeights = { 52, 20, 12, 6, 6, 2, 2 };

    /// <summary>Hammer emitters are the anchor and its two offset ends, ordered head to haft.</summary>
    private static readonly int[] HammerWeights = { 50, 25, 25, 0, 0, 0, 0 };

    /// <summary>Below this speed, in metres per second, the actor has no trail direction.</summary>
    private const float MinimumTrailSpeed = 1.5f;

    /// <summary>How quickly the tracked velocity follows the true velocity, per second.</summary>
    private const float VelocityTracking = 12f;

    /// <summary>Spawn scatter around the emitter, in metres.</summary>
    private const float EmissionScatter = 0.12f;

    /// <summary>Field intensity while the ability is held, as a fraction of full.</summary>
    private const float AbilityFieldIntensity = 0.55f;

    /// <summary>How long the trail lingers after the ability ends, in seconds.</summary>
    internal const float AbilityTailSeconds = 2.8f;

    /// <summary>How long before <see cref="abilityHoldUntil"/> the field begins fading out.</summary>
    private const float AbilityFadeSeconds = 1.1f;

    /// <summary>Radians per second of the local field's orbit around the wielder.</summary>
    private const float OrbitSpeed = 2.2f;

    /// <summary>Half width in radians of the arc around the current heading that arcs emit into.</summary>
    private const float OrbitSpread = 1.1f;

    /// <summary>How far off the surface an orbiting arc hangs, in metres.</summary>
    private const float OrbitMinimumClearance = 0.03f;
    /// <summary>
    /// Paired with OrbitMinimumClearance. RingArc adds a random clearance from this range to the
    /// emitter's horizontal distance from the actor's centre.
    /// </summary>
    private const float OrbitMaximumClearance = 0.12f;

    /// <summary>Bounds on the orbit radius, so a far emitter still hugs the wielder.</summary>
    private const float OrbitMinimumRadius = 0.13f;
    /// <summary>
    /// Paired with OrbitMinimumRadius. The clamp in RingArc is applied after the clearance is
    /// added, so an emitter farther out than this bound gets its arcs pulled in to it.
    /// </summary>
    private const float OrbitMaximumRadius = 0.38f;

    /// <summary>Orbiting arcs stay short so the field reads as a body, not a haze.</summary>
    private const float OrbitMaximumLength = 0.32f;

    /// <summary>How strongly orbiting arcs point back toward the body. Higher reads as a lash.</summary>
    private const float OrbitInwardLean = 0.42f;

    /// <summary>Length of an ability pulse, in seconds.</summary>
    internal const float AbilityPulseSeconds = 4f;

    /// <summary>An accumulated burst no longer than this many intervals, so a stall yields bounded arcs.</summary>
    private const float MaximumCatchUpIntervals = 3f;

    /// <summary>The emitters, indexed to match <see cref="WielderTrailWeights"/>.</summary>
    private readonly Transform[] emitters = new Transform[EmitterCount];

    /// <summary>
    /// Decides which transforms Bind resolves, wielder bones or hammer offsets. It also decides
    /// whether the wielder-only trail, burst and atmospheric layers run.
    /// </summary>
    private MjolnirTrailRig rig;
    /// <summary>
    /// Who drives the component now: Flight, Ability, or None after Stop. DriveAbility reads it to
    /// decide whether to defer to flight or rebind.
    /// </summary>
    private MjolnirTrailOwner ownerKind;

    /// <summary>When the ability field ends.</summary>
    private float abilityHoldUntil;
    /// <summary>
    /// Set by Begin and read by every spec, budget and light call. StrikeTo refuses to draw while
    /// it is still null, that is before any Begin.
    /// </summary>
    private MjolnirConfig config;
    private Player owner;
    /// <summary>
    /// Fills emitter slot 0. For the hammer rig it is also the root and the parent of the offset
    /// emitters.
    /// </summary>
    private Transform hammerAnchor;

    /// <summary>The transform whose translation defines the actor's velocity.</summary>
    private Transform root;
    private MjolnirLightningFlightPath flightPath;

    /// <summary>
    /// Root position from the previous LateUpdate. It is only meaningful while hasLastRootPosition
    /// is true.
    /// </summary>
    private Vector3 lastRootPosition;
    /// <summary>
    /// Smoothed world velocity. Its direction sets the trail's backwards axis and, unless a speed
    /// was supplied, its magnitude sets speed01.
    /// </summary>
    private Vector3 velocity;
    /// <summary>
    /// Seconds accumulated toward the next local arc. trailTimer does the same for trail clusters,
    /// burstTimer counts down to the next burst, and atmosphericTimer counts up to a fixed 0.8 s.
    /// </summary>
    private float localTimer;
    private float trailTimer;
    private float atmosphericTimer;
    private float burstTimer;
    /// <summary>
    /// Normalized speed in 0..1. The policy calls use it to scale rate, length, width, brightness,
    /// flicker and branching.
    /// </summary>
    private float speed01;
    /// <summary>
    /// Kept in [0, 2π) by LateUpdate. RingArc centres new orbiting arcs around this angle.
    /// </summary>
    private float orbitPhase;
    /// <summary>
    /// Counts spawned trail core arcs. MaybeLight lights only those whose ordinal passes the
    /// quality stride.
    /// </summary>
    private int arcOrdinal;
    /// <summary>
    /// Counts spawned local arcs, for the same stride test on lights from hammer-sourced local
    /// arcs.
    /// </summary>
    private int localOrdinal;
    private bool hasLastRootPosition;
    /// <summary>
    /// Once SetSpeed is called, TrackVelocity stops overwriting speed01 until the next Begin clears
    /// this flag.
    /// </summary>
    private bool speedProvided;
    /// <summary>
    /// True while arcs may be spawned. The static entry points treat false as a stopped emitter
    /// that needs Begin or Resume.
    /// </summary>
    private bool spawning;
    /// <summary>
    /// False until the first LateUpdate after Begin, so emitter transforms are resolved on the next
    /// frame rather than inside the caller's call.
    /// </summary>
    private bool bound;

    /// <summary>
    /// The continuous trail and local field a player carries while flying or throwing.
    ///
    /// Reuses the emitter already on the wielder if there is one and removes any extra copies, so
    /// the arc rate never doubles.
    /// </summary>
    internal static MjolnirLightningTrailEmitter AttachToWielder(
        Player player,
        Transform hammerEffectAnchor,
        MjolnirConfig settings)
    {
        // Returns null when flight trails are turned off in config, so callers must handle having
        // no emitter.
        if (player == null || !player || !settings.LightningTrailFlightEnabled.Value)
        {
            return null;
        }

        // Claim returns null when there is no graphics device. Begin is then skipped and null is
        // passed back.
        MjolnirLightningTrailEmitter emitter = Claim(player.gameObject);

        if (emitter != null)
        {
            // Rebinding sets ownerKind to Flight even while the ability was running, which is how
            // flight takes over from an ability field.
            emitter.Begin(
                MjolnirTrailRig.Wielder,
                player,
                hammerEffectAnchor,
                settings,
                MjolnirTrailOwner.Flight);
        }

        return emitter;
    }

    /// <summary>
    /// Starts, or keeps alive, the ability discharge for its duration.
    ///
    /// Does nothing while a flight trail is emitting on the player: flight wins, and stacking two
    /// instances would double the arc rate.
    /// </summary>
    internal static void DriveAbility(Player player, MjolnirConfig settings, float holdSeconds)
    {
        if (player == null || !player || !settings.LightningTrailAbilityEnabled.Value)
        {
            return;
        }

        // Takes the first emitter on the player, which is the one Claim keeps.
        MjolnirLightningTrailEmitter[] emitters = player.GetComponents<MjolnirLightningTrailEmitter>();
        MjolnirLightningTrailEmitter emitter = emitters.Length > 0 ? emitters[0] : null;

        // Flight only wins while it is actively spawning. A stopped flight emitter falls through
        // and is rebound to the ability below.
        if (emitter != null && emitter.ownerKind == MjolnirTrailOwner.Flight && emitter.spawning)
        {
            return;
        }

        if (emitter == null)
        {
            // No emitter yet. Without a graphics device none can be claimed, and nothing changes.
            emitter = Claim(player.gameObject);

            if (emitter == null)
            {
                return;
            }
        }

        // An emitter that is not already running the ability is rebound as a whole, so no field
        // is left pointing at a previous owner.
        if (emitter.ownerKind != MjolnirTrailOwner.Ability || !emitter.spawning)
        {
            emitter.Begin(
                MjolnirTrailRig.Wielder,
                player,
                MjolnirEffects.FindHammerEffectAnchor(player.gameObject),
                settings,
                MjolnirTrailOwner.Ability);
        }

        // Begin has just reset the hold to zero when rebinding, so the max only matters on repeat
        // calls, which can extend the hold but never shorten it. With a 4 s hold at time 10 and
        // then a 1 s hold at time 12, the end stays at 14. A negative hold counts as zero.
        emitter.abilityHoldUntil = Mathf.Max(
            emitter.abilityHoldUntil,
            Time.time + Mathf.Max(0f, holdSeconds));
    }

    /// <summary>
    /// The continuous trail a hammer carries while it travels.
    /// </summary>
    internal static MjolnirLightningTrailEmitter AttachToHammer(
        GameObject actorRoot,
        MjolnirConfig settings)
    {
        // A missing host or a disabled hammer-trail setting returns null without touching any
        // component.
        if (actorRoot == null || !settings.LightningTrailHammerEnabled.Value)
        {
            return null;
        }

        MjolnirLightningTrailEmitter emitter = Claim(actorRoot);

        if (emitter != null)
        {
            // The hammer rig has no Player and uses the host's own transform as both anchor and
            // root. The owner checks in LateUpdate and TrailAllowed therefore never stop it.
            emitter.Begin(MjolnirTrailRig.Hammer, null, actorRoot.transform, settings, MjolnirTrailOwner.Flight);
        }

        return emitter;
    }

    /// <summary>Finds the component on <paramref name="host"/>, creating it if needed.</summary>
    private static MjolnirLightningTrailEmitter Claim(GameObject host)
    {
        // A null graphics device means nothing can be drawn, as in batch mode, so no component is
        // created at all.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return null;
        }

        // Keeping index 0 matches the first-component lookup in DriveAbility and StrikeTo. The
        // duplicates are destroyed, so only one component spawns arcs and the rate is not doubled.
        MjolnirLightningTrailEmitter[] existing = host.GetComponents<MjolnirLightningTrailEmitter>();
        MjolnirLightningTrailEmitter emitter = existing.Length > 0
            ? existing[0]
            : host.AddComponent<MjolnirLightningTrailEmitter>();

        for (int index = 1; index < existing.Length; index++)
        {
            if (existing[index] != null)
            {
                // Object.Destroy takes effect after the current update loop, so the duplicate is
                // removed at the end of the frame rather than at once.
                UnityEngine.Object.Destroy(existing[index]);
            }
        }

        return emitter;
    }

    /// <summary>Draws a bolt between two points through the emitter already on the player.</summary>
    internal static void StrikeTo(
        Player player,
        Vector3 from,
        Vector3 to,
        MjolnirConfig settings)
    {
        if (player == null || !player || !settings.LightningTrailAbilityEnabled.Value)
        {
            return;
        }

        // Takes the first emitter on the player, which is the one Claim keeps.
        MjolnirLightningTrailEmitter[] emitters = player.GetComponents<MjolnirLightningTrailEmitter>();
        MjolnirLightningTrailEmitter emitter = emitters.Length > 0 ? emitters[0] : null;
        // A component whose Begin never ran has no config, and every spec, budget and light call
        // needs it, so the strike is dropped.
        if (emitter == null || emitter.config == null)
        {
            return;
        }

        emitter.Strike(from, to);
    }

    /// <summary>One bolt between two points, with a flash where it lands.</summary>
    private void Strike(Vector3 from, Vector3 to)
    {
        // The budget counts arcs from every emitter through MjolnirLightningTrail.ActiveCount, so
        // a strike can be refused because other actors already fill it.
        if (AtBudget())
        {
            return;
        }

        // An atmospheric lifetime draw. It goes into the sixth slot of the new spec, the slot
        // RunAtmosphericDischarge fills with its lifetime, and it also sets the flash duration.
        float lifetime = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtmosphericLifetimeSeconds(UnityEngine.Random.value);
        MjolnirBoltSpec spec = SpecFor(
            ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Atmospheric,
            Vector3.Distance(from, to),
            1f);
        // The layer spec supplies wander, width, glow, brightness and flicker. The strike raises
        // the point count to the policy maximum and puts its own draw in the sixth slot.
        MjolnirBoltSpec strike = new MjolnirBoltSpec(
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.MaximumPointCount,
            spec.Wander,
            spec.CoreWidth,
            spec.GlowScale,
            spec.Brightness,
            lifetime,
            spec.FlickerRate);
        // A null return means no arc was drawn, and then no flash is made either.
        if (MjolnirLightningTrail.SpawnBetween(from, to, strike) != null)
        {
            Light(to, spec.Brightness, lifetime);
        }
    }

    /// <summary>
    /// Where a strike from this body starts: the hammer anchor, else the chest.
    /// </summary>
    internal bool TryGetStrikeOrigin(out Vector3 origin)
    {
        // Assigned first because an out parameter must be set on every return path.
        origin = default;

        // Before the first LateUpdate after Begin, the emitters array is either empty or holds a
        // previous binding, so no origin is offered.
        if (!bound)
        {
            return false;
        }

        // Slot 0 is the hammer anchor. Slot 2 is the chest or spine bone, or the player transform
        // when the rig is not humanoid.
        Transform point = emitters[0] ?? emitters[2];

        if (point == null || !point)
        {
            return false;
        }

        origin = point.position;
        return true;
    }

    /// <summary>Stops emitting and releases the emitter's current owner.</summary>
    internal void Stop()
    {
        // Clearing spawning and disabling the component stops LateUpdate. With ownerKind at None
        // and a zero hold, the next DriveAbility or attach call rebinds with Begin instead of
        // continuing.
        spawning = false;
        enabled = false;
        flightPath?.StopEmitting();
        ownerKind = MjolnirTrailOwner.None;
        abilityHoldUntil = 0f;
    }

    /// <summary>Starts emitting again after a <see cref="Stop"/>, from a fresh history.</summary>
    internal void Resume()
    {
        if (spawning)
        {
            return;
        }

        // Without this, the first frame would measure all the movement made while stopped as one
        // step, and the timers would fire from leftover time.
        ClearMotion();

        spawning = true;
        enabled = true;

        if (root != null && root)
        {
            flightPath?.Begin(root.position);
        }
    }

    /// <summary>
    /// The true speed, when the caller can supply it. Unset, it falls back to measuring the root's
    /// own displacement.
    /// </summary>
    internal void SetSpeed(float normalizedSpeed)
    {
        speedProvided = true;
        // Out-of-range values are clamped: 1.4 becomes 1 and a negative value becomes 0.
        speed01 = Mathf.Clamp01(normalizedSpeed);
    }

    private void Begin(
        MjolnirTrailRig trailRig,
        Player player,
        Transform anchor,
        MjolnirConfig settings,
        MjolnirTrailOwner kind)
    {
        // Begin resets every binding field, so a component moved from hammer to wielder, or from
        // ability to flight, keeps nothing of the previous owner.
        rig = trailRig;
        ownerKind = kind;
        abilityHoldUntil = 0f;
        owner = player;
        config = settings;
        hammerAnchor = anchor;
        // For the hammer rig the anchor is also the root whose movement gives velocity. For a
        // wielder the root is the player's transform, or nothing when the player is gone.
        root = trailRig == MjolnirTrailRig.Hammer
            ? anchor
            : player != null && player ? player.transform : null;
        // Forces Bind on the next LateUpdate, because the emitter slots still belong to the
        // previous rig.
        bound = false;
        spawning = true;
        speedProvided = false;
        arcOrdinal = 0;
        localOrdinal = 0;
        ClearMotion();

        flightPath = null;

        // Re-enables LateUpdate, which Stop or an earlier frame with spawning false had turned
        // off.
        enabled = true;
    }

    /// <summary>Wipes the measured motion. Used when emitting begins or resumes.</summary>
    private void ClearMotion()
    {
        velocity = Vector3.zero;
        hasLastRootPosition = false;
        localTimer = 0f;
        trailTimer = 0f;
        atmosphericTimer = 0f;
        // The burst timer starts at a random interval rather than zero, so a newly started emitter
        // does not burst on its first moving frame.
        burstTimer = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BurstIntervalSeconds(UnityEngine.Random.value);
    }

    private void Bind()
    {
        // Set first, so a rig whose bones are missing still counts as bound and Bind is not
        // retried every frame.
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
        // Emitter 0 is the hammer effect anchor; the rest are bones of a humanoid rig.
        emitters[0] = hammerAnchor;

        // Takes the first Animator under the player. A missing or non-humanoid Animator falls into
        // the branch below.
        Animator animator = owner != null && owner ? owner.GetComponentInChildren<Animator>() : null;

        // Without humanoid bones only slot 0 and slot 2, the player transform, remain. The wielder
        // trail weights then reduce to 38 and 16, a total of 54.
        if (animator == null || !animator.isHuman)
        {
            emitters[1] = null;
            emitters[2] = owner != null && owner ? owner.transform : null;

            for (int index = 3; index < EmitterCount; index++)
            {
                emitters[index] = null;
            }

            return;
        }

        // Each ?? falls back to a nearby bone. GetBoneTransform returns null for bones the avatar
        // does not map, so slots can still end up empty, and TryPickEmitter skips them.
        emitters[1] = animator.GetBoneTransform(HumanBodyBones.RightLowerArm)
            ?? animator.GetBoneTransform(HumanBodyBones.RightHand);
        emitters[2] = animator.GetBoneTransform(HumanBodyBones.Chest)
            ?? animator.GetBoneTransform(HumanBodyBones.Spine);
        emitters[3] = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
        emitters[4] = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
        emitters[5] = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg)
            ?? animator.GetBoneTransform(HumanBodyBones.LeftFoot);
        emitters[6] = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg)
            ?? animator.GetBoneTransform(HumanBodyBones.RightFoot);
    }

    private void BindHammer()
    {
        // A continuous trail from one point would arc from a dot, which never reads as a bolt, so a
        // hammer trail emits from the anchor and from two points either side of it along its axis.
        emitters[0] = hammerAnchor;
        // The head and haft points sit 0.34 m either way along the anchor's local z axis.
        emitters[1] = CreateOffset("Jalledex_Mjolnir_TrailHead", new Vector3(0f, 0f, 0.34f));
        emitters[2] = CreateOffset("Jalledex_Mjolnir_TrailHaft", new Vector3(0f, 0f, -0.34f));

        // Slots 3 to 6 have zero hammer weight. They are cleared so no bone from an earlier
        // wielder binding is kept.
        for (int index = 3; index < EmitterCount; index++)
        {
            emitters[index] = null;
        }
    }

    private Transform CreateOffset(string name, Vector3 localPosition)
    {
        if (hammerAnchor == null || !hammerAnchor)
        {
            return null;
        }

        // Reusing a child of the same name stops repeated binds from piling up duplicate holder
        // objects under the anchor.
        Transform existing = hammerAnchor.Find(name);

        if (existing != null)
        {
            existing.localPosition = localPosition;
            return existing;
        }

        GameObject holder = new GameObject(name);
        // Parenting with worldPositionStays false makes the following local offset relative to the
        // anchor.
        holder.transform.SetParent(hammerAnchor, false);
        holder.transform.localPosition = localPosition;
        return holder.transform;
    }

    private void LateUpdate()
    {
        // Reaching here with spawning false, for example after OnDisable, turns the component off
        // until Begin or Resume enables it again.
        if (!spawning)
        {
            enabled = false;
            return;
        }

        // A wielder whose player was destroyed stops. A hammer has no owner and is not checked
        // here.
        if (rig == MjolnirTrailRig.Wielder && (owner == null || !owner))
        {
            Stop();
            return;
        }

        if (!bound)
        {
            Bind();
        }

        float delta = Time.deltaTime;

        // A zero delta, as when time is paused, would divide by zero in TrackVelocity, so the
        // whole frame is skipped.
        if (delta <= 0f)
        {
            return;
        }

        // An ability field ends when its hold runs out.
        if (ownerKind == MjolnirTrailOwner.Ability && Time.time >= abilityHoldUntil)
        {
            Stop();
            return;
        }

        // At 2.2 rad/s the orbit makes a full turn in about 2.9 s.
        orbitPhase = Mathf.Repeat(orbitPhase + (delta * OrbitSpeed), Mathf.PI * 2f);

        // Velocity must be tracked before the ability floor below, because TrackVelocity
        // recomputes speed01 and would otherwise overwrite the floor.
        TrackVelocity(delta);

        if (flightPath != null && root != null && root)
        {
            flightPath.Sample(root.position);
        }

        if (ownerKind == MjolnirTrailOwner.Ability)
        {
            // The ability field runs at reduced intensity and fades out over the last
            // AbilityFadeSeconds of the hold.
            float keyUp = Mathf.Clamp01((abilityHoldUntil - Time.time) / AbilityFadeSeconds);
            // With 0.55 s left, keyUp is 0.5 and speed01 is raised to at least 0.275. With 2 s
            // left, keyUp clamps to 1 and the floor is 0.55.
            speed01 = Mathf.Max(speed01, AbilityFieldIntensity * keyUp);
        }

        // The local field runs for both rigs. The three layers below run only for a wielder.
        RunLocalField(delta);

        if (rig != MjolnirTrailRig.Hammer)
        {
            RunDischargeTrail(delta);
            RunBursts(delta);
            RunAtmosphericDischarge(delta);
        }
    }

    private void TrackVelocity(float delta)
    {
        if (root == null || !root)
        {
            // With no root there is no velocity, so the trail direction fails. A fresh first
            // sample is needed once a root exists again.
            velocity = Vector3.zero;
            hasLastRootPosition = false;
            return;
        }

        Vector3 position = root.position;

        if (!hasLastRootPosition)
        {
            // The first sample only records a position. Velocity keeps its previous value, which
            // is zero after ClearMotion.
            hasLastRootPosition = true;
            lastRootPosition = position;
            return;
        }

        Vector3 instantaneous = (position - lastRootPosition) / delta;
        lastRootPosition = position;
        // The lerp factor is delta times 12, so at 60 frames per second about 0.2 of the gap
        // closes each frame. Any frame of 1/12 s or longer jumps straight to the instantaneous
        // value.
        velocity = Vector3.Lerp(velocity, instantaneous, Mathf.Clamp01(delta * VelocityTracking));

        if (!speedProvided)
        {
            // Hammer speed is measured against the maximum throw impact speed and wielder speed
            // against flight speed. SpeedFraction turns the magnitude into speed01.
            float reference = rig == MjolnirTrailRig.Hammer
                ? config.ThrowMaximumImpactSpeed.Value
                : config.FlightSpeed.Value;
            speed01 = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.SpeedFraction(
                velocity.magnitude,
                reference);
        }
    }

    private void RunLocalField(float delta)
    {
        float interval = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LocalArcInterval(
            config.LightningTrailLocalArcsPerSecond.Value,
            speed01);

        // An infinite or maximum-float interval is treated as off, and the timer is left as it
        // was.
        if (float.IsInfinity(interval) || interval >= float.MaxValue)
        {
            return;
        }

        // The cap bounds the backlog after a stall. With a 0.1 s interval the cap is 0.3 s, so a
        // one-second hitch yields three local arcs rather than ten.
        localTimer = Mathf.Min(localTimer + delta, interval * MaximumCatchUpIntervals);

        // Subtracting the interval instead of zeroing the timer keeps the leftover time, so the
        // average rate holds across frames of uneven length.
        while (localTimer >= interval)
        {
            localTimer -= interval;
            SpawnLocalArc();
        }
    }

    /// <summary>
    /// Whether the trail, bursts and atmospheric discharge should emit at all.
    ///
    /// Never for the ability field. Always for the hammer. For a wielder, the local player must be
    /// off the ground; other players always emit.
    /// </summary>
    private bool TrailAllowed()
    {
        if (ownerKind == MjolnirTrailOwner.Ability)
        {
            return false;
        }

        if (rig == MjolnirTrailRig.Hammer)
        {
            return true;
        }

        if (owner == null || !owner)
        {
            return true;
        }

        return owner != Player.m_localPlayer || !owner.IsOnGround();
    }

    private void RunDischargeTrail(float delta)
    {
        if (!TrailAllowed())
        {
            // Zeroing the timer while the trail is disallowed means it restarts from empty,
            // instead of firing a catch-up cluster when the player lifts off.
            trailTimer = 0f;
            return;
        }

        float interval = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.TrailInterval(
            config.LightningTrailArcsPerSecond.Value,
            speed01);

        if (float.IsInfinity(interval) || interval >= float.MaxValue)
        {
            return;
        }

        trailTimer = Mathf.Min(trailTimer + delta, interval * MaximumCatchUpIntervals);

        while (trailTimer >= interval)
        {
            trailTimer -= interval;
            // Each tick emits a whole cluster of several arcs. EmitCluster and its helpers each
            // stop at the budget on their own.
            EmitCluster(burst: false);
        }
    }

    private void RunBursts(float delta)
    {
        burstTimer -= delta;

        if (burstTimer > 0f)
        {
            return;
        }

        // The next interval is drawn before the speed test, so a nearly still actor waits a full
        // new interval instead of bursting the moment it moves.
        burstTimer = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BurstIntervalSeconds(UnityEngine.Random.value);

        // No burst while nearly still.
        if (speed01 < 0.12f)
        {
            return;
        }

        // A burst is a number of brighter local arcs followed by one trail cluster at burst scale.
        // That cluster still needs a trail direction and may be skipped.
        int arcs = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BurstArcCount(UnityEngine.Random.value);

        for (int index = 0; index < arcs; index++)
        {
            SpawnLocalArc(ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BurstBrightnessScale);
        }

        EmitCluster(burst: true);
    }

    /// <summary>Fires a trail arc plus its secondaries from a weighted emitter.</summary>
    private void EmitCluster(bool burst)
    {
        // Nothing is emitted and arcOrdinal stays put when the budget is full, the actor is under
        // 1.5 m/s, or no emitter is bound.
        if (AtBudget() || !TryTrailDirection(out Vector3 backwards)
            || !TryPickEmitter(WeightsFor(false), out Transform chosen))
        {
            return;
        }

        float scale = burst ? ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BurstBrightnessScale : 1f;
        // The cone half-angle and the length both come from speed01, so faster movement reshapes
        // the discharge. The core runs along the negated velocity.
        float cone = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.TrailConeRadians(speed01);
        float coreLength = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.TrailLengthMetres(
            config.LightningTrailMinimumLength.Value,
            config.LightningTrailMaximumLength.Value,
            speed01,
            UnityEngine.Random.value,
            UnityEngine.Random.value);
        Vector3 anchor = chosen.position;
        Vector3 discharge = Cone(backwards, cone);
        // The core starts within 0.12 m of the emitter, so successive cores from the same bone do
        // not share one exact origin.
        Vector3 lashOrigin = Scatter(anchor, EmissionScatter);
        Vector3 lashDirection = discharge;
        float lashLength = coreLength;
        MjolnirBoltSpec lashSpec = SpecFor(ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Core, coreLength, scale);
        MjolnirLightningTrailArc core = MjolnirLightningTrail.Spawn(
            lashOrigin,
            lashDirection,
            lashLength,
            lashSpec);

        if (core == null)
        {
            return;
        }

        // MaybeLight tests the current arcOrdinal, which only advances once a core has spawned, so
        // a refused core never shifts the light pattern.
        MaybeLight(core, scale);
        MaybeBranch(core, coreLength, scale);
        // Secondaries are cast from the emitter position rather than the scattered core origin,
        // and fragments from the core's tip.
        EmitSecondaries(anchor, backwards, cone, coreLength, scale);
        EmitFragments(core, coreLength, scale);
        arcOrdinal++;
    }

    /// <summary>
    /// Thin tendrils spawned from the same point as the core arc and lashing backwards. They are
    /// what makes a discharge read as a cloud of arcs rather than one bolt dragging behind a limb.
    /// </summary>
    private void EmitSecondaries(
        Vector3 source,
        Vector3 backwards,
        float cone,
        float coreLength,
        float burstScale)
    {
        int count = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.SecondaryArcCount(speed01, UnityEngine.Random.value);

        for (int index = 0; index < count; index++)
        {
            // Checked on every tendril, because a single cluster spawns several arcs and could
            // otherwise overrun the cap.
            if (AtBudget())
            {
                break;
            }

            // Tendrils are 30 to 70 percent of the core length. They scatter up to 0.312 m from
            // the emitter and spread over a cone 1.7 times wider than the core's.
            float length = coreLength * UnityEngine.Random.Range(0.3f, 0.7f);
            Vector3 tendrilOrigin = Scatter(source, EmissionScatter * 2.6f);
            Vector3 tendrilDirection = Cone(backwards, cone * 1.7f);
            float tendrilLength = length;
            MjolnirBoltSpec tendrilSpec = SpecFor(
                ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Secondary,
                length,
                burstScale);
            MjolnirLightningTrail.Spawn(
                tendrilOrigin,
                tendrilDirection,
                tendrilLength,
                tendrilSpec);
        }
    }

    /// <summary>
    /// Forks shooting off the end of the core arc itself.
    ///
    /// The difference from the secondaries is where they start: those are cast from the emitter,
    /// so they run alongside the bolt from its origin. These start out near the bolt's tip and rake
    /// off it.
    /// </summary>
    private void EmitFragments(MjolnirLightningTrailArc core, float coreLength, float burstScale)
    {
        int count = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.FragmentCount(speed01, UnityEngine.Random.value);

        // No fragments are made when the count is zero or the core cannot report its end point and
        // direction.
        if (count <= 0 || !core.TryGetEnd(out Vector3 tip, out Vector3 tipDirection))
        {
            return;
        }

        for (int index = 0; index < count; index++)
        {
            if (AtBudget())
            {
                break;
            }

            float fromTip = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.FragmentReach(
                index,
                count,
                UnityEngine.Random.value);
            // Drift is random in the plane across the tip direction and reaches up to 12 percent
            // of the core length, so a 2 m core spreads fragments up to 0.24 m sideways.
            Vector3 drift = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, tipDirection)
                * (coreLength * 0.12f);
            // FragmentReach gives this fragment's distance along the tip direction as a fraction
            // of the core length, based on its index among count.
            Vector3 origin = tip + (tipDirection * (coreLength * fromTip)) + drift;
            float length = coreLength * ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.FragmentLengthFraction(
                UnityEngine.Random.value);
            // Fragments leave the tip direction at up to 0.9 rad, about 52 degrees.
            Vector3 direction = Cone(tipDirection, 0.9f);
            float forkLength = length;
            MjolnirBoltSpec forkSpec = SpecFor(
                ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Fragment,
                length,
                burstScale);
            MjolnirLightningTrail.Spawn(
                origin,
                direction,
                forkLength,
                forkSpec);
        }
    }

    /// <summary>
    /// An arc that orbits the body: it rises from a point around the actor, hangs off it by a few
    /// centimetres, and runs tangentially with a lean back into the surface. Arcs from the hammer
    /// instead crawl outward from it.
    /// </summary>
    private void SpawnLocalArc(float brightnessScale = 1f)
    {
        if (AtBudget() || !TryPickEmitter(WeightsFor(true), out Transform chosen, out bool fromHammer))
        {
            return;
        }

        // Only hammer-sourced arcs can crawl, and the crawl chance is rolled once per arc.
        bool crawling = fromHammer && UnityEngine.Random.value < ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.CrawlChance;
        float length = crawling
            ? ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.CrawlArcLengthMetres(UnityEngine.Random.value)
            : ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LocalArcLengthMetres(UnityEngine.Random.value);

        Vector3 origin;
        Vector3 direction;

        // Arcs from the hammer start near it and point outward. Crawling ones scatter up to 0.16 m
        // and the rest up to 0.072 m.
        if (crawling || fromHammer)
        {
            origin = Scatter(chosen.position, crawling ? 0.16f : EmissionScatter * 0.6f);
            direction = CrawlDirection(origin);
        }
        else
        {
            // Arcs from body emitters become orbiting arcs and are held to OrbitMaximumLength.
            RingArc(chosen.position, out origin, out direction);
            length = Mathf.Min(length, OrbitMaximumLength);
        }

        // On the hammer rig every local arc is held to the same cap, crawls included.
        if (rig == MjolnirTrailRig.Hammer)
        {
            length = Mathf.Min(length, OrbitMaximumLength);
        }

        // Hammer-sourced arcs are drawn a quarter brighter and body arcs a tenth dimmer, on top of
        // any burst scale passed in.
        MjolnirBoltSpec spec = SpecFor(
            ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Local,
            length,
            brightnessScale * (fromHammer ? 1.25f : 0.9f));
        MjolnirLightningTrailArc arc = MjolnirLightningTrail.Spawn(origin, direction, length, spec);

        if (arc == null)
        {
            return;
        }

        // Hammer-sourced local arcs light only while the trail layers are disallowed, that is
        // during the ability field or for the local player on the ground. For the hammer rig
        // TrailAllowed is always true, so its local arcs never light.
        if (fromHammer && !TrailAllowed() && ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ShouldLightArc(
                localOrdinal,
                ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LocalLightEveryNthArc(
                    config.LightningTrailQualityPreset.Value)))
        {
            Light(origin, spec.Brightness, spec.Lifetime);
        }

        // Advances only for arcs that spawned, whether or not they lit.
        localOrdinal++;
    }

    /// <summary>
    /// Sometimes forks an arc into further arcs rooted part-way along it, each heading off in its
    /// own direction.
    /// </summary>
    private void MaybeBranch(
        MjolnirLightningTrailArc parent,
        float parentLength,
        float burstScale)
    {
        ValheimMjolnir.Core.Gameplay.LightningTrailQuality quality = config.LightningTrailQualityPreset.Value;

        // The branch passes when the random value is below the chance built from config, quality
        // and speed. A chance of zero never branches.
        if (UnityEngine.Random.value >= ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BranchChance(
                config.LightningTrailBranchChance.Value,
                quality,
                speed01))
        {
            return;
        }

        int count = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BranchCount(
            config.LightningTrailMaximumBranches.Value,
            UnityEngine.Random.value);

        for (int index = 0; index < count; index++)
        {
            // Each branch samples a random point along the parent. A failed sample or a full
            // budget ends the loop and drops the remaining branches.
            if (AtBudget() || !parent.TryGetPointAt(ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BranchOriginFraction(
                    UnityEngine.Random.value),
                    out Vector3 forkOrigin,
                    out Vector3 heading))
            {
                break;
            }

            float forkLength = parentLength * ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BranchLengthFraction(
                UnityEngine.Random.value);
            // Fork tilts the heading at that point by the drawn angle around a random
            // perpendicular axis.
            Vector3 forkDirection = Fork(
                heading,
                ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.BranchAngleRadians(UnityEngine.Random.value));
            MjolnirBoltSpec branchSpec = SpecFor(
                ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Branch,
                forkLength,
                burstScale);
            MjolnirLightningTrail.Spawn(
                forkOrigin,
                forkDirection,
                forkLength,
                branchSpec);
        }
    }

    private void RunAtmosphericDischarge(float delta)
    {
        if (!TrailAllowed())
        {
            atmosphericTimer = 0f;
            return;
        }

        atmosphericTimer += delta;

        if (atmosphericTimer < ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtmosphericIntervalSeconds)
        {
            return;
        }

        // Resetting to zero rather than subtracting discards leftover time, so strikes are tried
        // at most once per 0.8 s. The chance roll below then decides whether one happens.
        atmosphericTimer = 0f;

        if (AtBudget()
            || UnityEngine.Random.value >= ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtmosphericChance(
                config.LightningTrailAtmosphericChance.Value,
                speed01)
            || !TryPickSource(out Transform source))
        {
            return;
        }

        Vector3 from = source.position;
        float range = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtmosphericRangeMetres(speed01);
        // Adding 0.45 of straight down before normalising tilts the bearing toward the ground, so
        // a strike more often finds terrain within range.
        Vector3 bearing = (UnityEngine.Random.onUnitSphere + (Vector3.down * 0.45f)).normalized;

        // Lands on the environment when there is ground within range; otherwise ends in the air.
        Vector3 to = Physics.Raycast(
            from,
                bearing,
                out RaycastHit hit,
                range,
                EnvironmentLayers,
                QueryTriggerInteraction.Ignore)
            ? hit.point
            : from + (bearing * (range * UnityEngine.Random.Range(0.45f, 0.8f)));

        // The layer spec is reused for its shape. The point count is raised to the maximum and
        // this lifetime draw replaces the layer lifetime and also times the flash.
        float lifetime = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtmosphericLifetimeSeconds(UnityEngine.Random.value);
        MjolnirBoltSpec spec = SpecFor(
            ValheimMjolnir.Core.Gameplay.LightningTrailLayer.Atmospheric,
            Vector3.Distance(from, to),
            1f);
        MjolnirBoltSpec atmospheric = new MjolnirBoltSpec(
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.MaximumPointCount,
            spec.Wander,
            spec.CoreWidth,
            spec.GlowScale,
            spec.Brightness,
            lifetime,
            spec.FlickerRate);
        if (MjolnirLightningTrail.SpawnBetween(
            from,
            to,
            atmospheric) != null)
        {
            // The flash sits at the end point, whether that is a ground hit or a mid-air end.
            Light(to, spec.Brightness, lifetime);
        }
    }

    private MjolnirBoltSpec SpecFor(
        ValheimMjolnir.Core.Gameplay.LightningTrailLayer layer,
        float length,
        float brightnessScale)
    {
        // The layer profile scales the policy's width, brightness, lifetime and flicker, so the
        // layers differ from each other only through their profiles.
        ValheimMjolnir.Core.Gameplay.LightningTrailLayerProfile profile = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LayerProfile(layer);
        float intensity = config.LightningTrailIntensity.Value;

        // Core width is the smaller of the profile-scaled draw and a ceiling set by length, so a
        // short arc cannot grow wider than its length allows. The point count follows quality and
        // length.
        return new MjolnirBoltSpec(
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.PointCount(config.LightningTrailQualityPreset.Value, length),
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.Wander(speed01),
            Mathf.Min(
                ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.CoreWidth(intensity, speed01, UnityEngine.Random.value) * profile.Width,
                ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.WidthCeiling(length)),
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.GlowWidthScale(config.LightningTrailGlowIntensity.Value),
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ArcBrightness(intensity, speed01, UnityEngine.Random.value)
                * profile.Brightness
                * brightnessScale,
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ArcLifetimeSeconds(config.LightningTrailLifetime.Value, UnityEngine.Random.value)
                * profile.Lifetime,
            profile.Flicker * ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.FlickerRateScale(speed01));
    }

    /// <summary>
    /// One of every few arcs flashes a light, sampled part-way along the arc rather than at its
    /// connecting point.
    /// </summary>
    private void MaybeLight(
        MjolnirLightningTrailArc arc,
        float burstScale)
    {
        // The quality preset sets how many trail arcs pass between lights. ShouldLightArc tests
        // arcOrdinal against that stride.
        int stride = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LightEveryNthArc(config.LightningTrailQualityPreset.Value);

        // The light sits 30 percent of the way along the arc. If the arc cannot report that point,
        // no light is made.
        if (!ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ShouldLightArc(arcOrdinal, stride)
            || !arc.TryGetPointAt(0.3f, out Vector3 at, out _))
        {
            return;
        }

        // Fixed values 0.8 and 0.5 take the place of the random draws used for the arc itself.
        // Every trail flash at a given speed and intensity therefore gets the same brightness and
        // duration.
        float brightness = ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ArcBrightness(
            config.LightningTrailIntensity.Value,
            speed01,
            0.8f) * burstScale;
        Light(at, brightness, ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.ArcLifetimeSeconds(
            config.LightningTrailLifetime.Value,
            0.5f));
    }

    private void Light(
        Vector3 position,
        float brightness,
        float lifetime)
    {
        int cap = config.LightningTrailMaximumLights.Value;

        // A light cap of zero or less turns off every flash: strikes, atmospheric discharges and
        // local and trail arcs alike.
        if (cap <= 0)
        {
            return;
        }

        MjolnirLighting.Flash(
            position,
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LightScale(
                config.LightningTrailLightIntensity.Value,
                speed01,
                brightness),
            ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.LightDuration(lifetime),
            config,
            cap);
    }

    private bool AtBudget()
    {
        // The count includes arcs from every emitter, because ActiveCount is a static total on
        // MjolnirLightningTrail.
        return ValheimMjolnir.Core.Gameplay.LightningTrailPolicy.AtArcBudget(
            MjolnirLightningTrail.ActiveCount,
            config.LightningTrailMaximumArcs.Value);
    }

    /// <summary>Whether the actor is moving fast enough for the discharge to have a direction.</summary>
    private bool TryTrailDirection(out Vector3 backwards)
    {
        backwards = Vector3.zero;

        // Comparing squared magnitudes avoids a square root. The 1.5 m/s limit becomes a threshold
        // of 2.25.
        if (velocity.sqrMagnitude < MinimumTrailSpeed * MinimumTrailSpeed)
        {
            return false;
        }

        backwards = -velocity.normalized;
        return true;
    }

    private int[] WeightsFor(bool local)
    {
        // The hammer rig uses one table for both local and trail picks.
        return rig == MjolnirTrailRig.Hammer
            ? HammerWeights
            : local ? WielderLocalWeights : WielderTrailWeights;
    }

    private bool TryPickSource(out Transform source)
    {
        Transform pinned = emitters[0];

        // Emitter 0 is the anchor for both rigs. Atmospheric strikes leave from it whenever it
        // exists and fall back to a weighted pick only when it is gone.
        if (pinned != null && pinned)
        {
            source = pinned;
            return true;
        }

        return TryPickEmitter(WeightsFor(local: true), out source);
    }

    private bool TryPickEmitter(int[] weights, out Transform emitter)
    {
        return TryPickEmitter(weights, out emitter, out _);
    }

    private bool TryPickEmitter(int[] weights, out Transform emitter, out bool isHammer)
    {
        emitter = null;
        isHammer = false;

        int total = 0;

        // Only slots whose transform is present and alive count toward the total, so missing bones
        // shift the probability onto those that remain.
        for (int index = 0; index < EmitterCount; index++)
        {
            if (emitters[index] != null && emitters[index])
            {
                total += weights[index];
            }
        }

        if (total <= 0)
        {
            return false;
        }

        // Random.Range with int bounds excludes total. With HammerWeights and three bound slots
        // the total is 100: a roll of 60 passes slot 0 (60 - 50 = 10), then drops below zero at
        // slot 1 (10 - 25 = -15), which picks the head point.
        int roll = UnityEngine.Random.Range(0, total);

        for (int index = 0; index < EmitterCount; index++)
        {
            Transform candidate = emitters[index];

            if (candidate == null || !candidate)
            {
                continue;
            }

            // A zero-weight slot leaves the roll unchanged, so it is never picked even when bound.
            roll -= weights[index];

            if (roll >= 0)
            {
                continue;
            }

            emitter = candidate;
            // Reporting slot 0 as the hammer lets SpawnLocalArc switch to crawling, brighter arcs
            // and their lights.
            isHammer = index == 0;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A point hanging off the actor and the direction of a tangential lash from it.
    ///
    /// The hang distance is measured from the actor's centre rather than from the emitter, so the
    /// arc sits at the body's edge wherever the emitter happens to be.
    /// </summary>
    private void RingArc(
        Vector3 emitterPosition,
        out Vector3 origin,
        out Vector3 direction)
    {
        // The centre takes the root's horizontal position at the emitter's height, so the outward
        // vector is purely horizontal once its y is zeroed.
        Vector3 center = root != null && root
            ? new Vector3(root.position.x, emitterPosition.y, root.position.z)
            : emitterPosition;
        Vector3 outward = emitterPosition - center;
        outward.y = 0f;
        // An emitter 0.2 m off the axis with 0.05 m of clearance gives 0.25 m. A foot bone at 0.05
        // m gives 0.08 m, clamped up to 0.13 m. An arm held out at 0.6 m is clamped in to 0.38 m.
        float orbitRadius = Mathf.Clamp(
            outward.magnitude + UnityEngine.Random.Range(OrbitMinimumClearance, OrbitMaximumClearance),
            OrbitMinimumRadius,
            OrbitMaximumRadius);
        // New arcs land within ±1.1 rad of the current orbit phase, so the field gathers on one
        // rotating side of the body rather than all around it.
        float angle = orbitPhase + UnityEngine.Random.Range(-OrbitSpread, OrbitSpread);
        Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        // Origins also vary up to 0.1 m up or down.
        origin = center + (radial * orbitRadius)
            + (Vector3.up * UnityEngine.Random.Range(-0.1f, 0.1f));

        // The cross product of up and the horizontal radial is a horizontal tangent. The random
        // sign sends the arc either way around the body.
        Vector3 tangent = Vector3.Cross(Vector3.up, radial).normalized
            * (UnityEngine.Random.value < 0.5f ? -1f : 1f);

        // Lean back into the body and scatter vertically: an arc that only ever ran tangentially
        // reads as a ring, and a ring does not read as lightning.
        direction = (tangent - (radial * OrbitInwardLean)
                + (Vector3.up * UnityEngine.Random.Range(-0.4f, 0.4f)))
            .normalized;
    }

    /// <summary>
    /// A random direction for an arc that starts on the hammer, biased outward from the root so it
    /// does not walk back into the actor.
    /// </summary>
    private Vector3 CrawlDirection(Vector3 origin)
    {
        // With no root the bias is zero and the direction is fully random.
        Vector3 fromRoot = root != null && root ? origin - root.position : Vector3.zero;
        // The outward bias has length 0.6 against a unit random vector, so the sum points away
        // from the root more often than toward it.
        Vector3 bias = fromRoot.sqrMagnitude > 0.0001f ? fromRoot.normalized * 0.6f : Vector3.zero;
        Vector3 direction = bias + UnityEngine.Random.onUnitSphere;

        return direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.up;
    }

    private static Vector3 Cone(Vector3 axis, float halfAngle)
    {
        // Projecting a point inside the unit sphere onto the plane across the axis gives a
        // sideways offset of length at most one. Scaled by tan(halfAngle) and added to a unit
        // axis, it leans the result at most halfAngle away; for 0.9 rad the tangent is about 1.26.
        Vector3 perpendicular = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, axis);
        Vector3 cone = axis + (perpendicular * Mathf.Tan(halfAngle));

        // Falls back to the axis when the sum nearly vanishes.
        return cone.sqrMagnitude > 1e-6f ? cone.normalized : axis;
    }

    private static Vector3 Fork(Vector3 heading, float angle)
    {
        Vector3 axis = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, heading);

        // When the random axis nearly lines up with the heading, its projection vanishes and the
        // heading is returned unforked.
        if (axis.sqrMagnitude < 1e-6f)
        {
            return heading;
        }

        // AngleAxis takes degrees, hence the conversion from radians.
        return Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis.normalized) * heading;
    }

    private static Vector3 Scatter(Vector3 position, float radius)
    {
        // Offsets fall anywhere inside a ball of the given radius.
        return position + (UnityEngine.Random.insideUnitSphere * radius);
    }

    private void OnDisable()
    {
        // Clearing spawning here makes a component disabled from outside count as stopped for
        // DriveAbility, Resume and LateUpdate.
        spawning = false;
    }

    private void OnDestroy()
    {
        // A destroyed component is likewise marked as not spawning.
        spawning = false;
    }
}
