/*
 * Owns every hammer power and runs them once per frame from Tick, handing each one a single
 * shared, reusable context that carries the services and the current world actor. Each frame Tick
 * finds the local player and tears state down on death or on a change of player. It refreshes the
 * HUD, watches for teleport and unequip edges, then walks a fixed priority ladder of input checks
 * in which the first branch that acts returns. Abilities call back through the IMjolnirAbilityHost
 * members for the thrown actor, the animation driver, sequence numbers and touchdown protection.
 * Hammer and ability state are never stored; they are recomputed from the abilities' flags
 * whenever they are read. Cleanup paths wrap each ability in its own try/catch so that one failure
 * cannot stop the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Gameplay.Sentry;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Input;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Items;
using ValheimMjolnir.UI;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// The IMjolnirAbilityHost members are implemented explicitly, so abilities reach them only through
/// the host reference, and they are not part of the controller's internal API.
/// </summary>
internal sealed class MjolnirAbilityController : IDisposable, IMjolnirAbilityHost
{
    /// <summary>
    /// Seconds between reclaim broadcasts. RequestReclaim stamps the next allowed time before it
    /// tries the network, so a failed announce still uses up the window.
    /// </summary>
    private const float ReclaimRequestCooldown = 2f;
    /// <summary>
    /// Assigned as the last step of the constructor. Dispose clears it only while it still points
    /// at the instance being disposed, so a newer controller that registered first keeps the slot.
    /// </summary>
    internal static MjolnirAbilityController Current { get; private set; }

    private readonly MjolnirConfig config;
    private readonly InputBindingService input;
    private readonly ManualLogSource logger;
    private readonly MjolnirWorthinessService worthiness;
    private readonly MjolnirActiveRegistry activeRegistry;
    private readonly MjolnirAuthorityGateway authority;
    private readonly MjolnirMessageService messages;
    private readonly MjolnirHudPresenter hud;
    private readonly MjolnirAbilityHudPresenter abilityHud;
    private readonly MjolnirUnlockNotifier unlocks;
    private readonly MjolnirTrackingPresenter tracking;
    private readonly MjolnirStatusEffectPresenter statusEffects;
    private readonly MjolnirStaminaService stamina;
    private readonly MjolnirCooldownService cooldowns;
    private readonly MjolnirImpactService impact;
    /// <summary>
    /// Created here and passed into the shared context. Every forced cleanup empties it.
    /// </summary>
    private readonly MjolnirConductorRegistry conductors = new();
    private readonly MjolnirEmpowermentService empowerment;
    private readonly MjolnirAbilityContext abilityContext;
    private readonly ThrowAbility throwAbility = new();
    private readonly GodOfThunderAbility godOfThunderAbility;
    private readonly GroundSlamAbility groundSlamAbility = new();
    private readonly CrosshairControlAbility crosshairControlAbility = new();
    private readonly SummonAbility summonAbility = new();
    private readonly SummonStormAbility summonStormAbility;
    private readonly ThunderClapAbility thunderClapAbility = new();
    private readonly OverheadSlamAbility overheadSlamAbility = new();
    private readonly StormLineAbility stormLineAbility = new();
    private readonly CycloneAbility cycloneAbility = new();
    private readonly LargeEnemyComboAbility largeEnemyComboAbility = new();
    private readonly MultiAngleBarrageAbility multiAngleBarrageAbility = new();
    private readonly ChainLightningAbility chainLightningAbility = new();
    private readonly LightningPillarAbility lightningPillarAbility = new();
    private readonly GroundedLightningRodAbility groundedLightningRodAbility = new();
    private readonly AssistedLeapAbility assistedLeapAbility = new();
    private readonly FlightChargeAbility flightChargeAbility = new();
    private readonly LightningStepAbility lightningStepAbility = new();
    private readonly HeavenfallAbility heavenfallAbility = new();
    private readonly ThunderSpearAbility thunderSpearAbility = new();
    private readonly LightningAbility lightningAbility;
    private readonly FlightAbility flightAbility;
    private readonly GodBlastAbility godBlastAbility = new();
    /// <summary>
    /// Also handed to lightningAbility. It is reset on death or world unload, on a change of player
    /// and on Dispose.
    /// </summary>
    private readonly ValheimMjolnir.Gameplay.Passives.ImbuementController imbuement;
    private readonly ValheimMjolnir.Gameplay.Passives.MjolnirPassiveController passives;
    private readonly ValheimMjolnir.Gameplay.Passives.MjolnirSentryController sentry;
    private readonly SentryPowerController sentryPowers;
    private readonly GuardAbility guardAbility = new();
    private readonly MjolnirWeatherService weather;
    /// <summary>
    /// Forced cleanup and settings-menu cancel both walk this order. The settings path gives
    /// flightAbility special handling and cancels the rest through CancelGuarded.
    /// </summary>
    private readonly IMjolnirAbility[] abilities;
    /// <summary>
    /// Bound to worthiness.GatingTier. TickHud calls RefreshGatingTier before it passes this
    /// delegate to the unlock notifier, so the notifier reads a current tier.
    /// </summary>
    private readonly Func<Player, WorthinessTier> resolveTier;
    /// <summary>
    /// One slot per claim group filled by ObserveAbilityState (indexes 0 to 11). The array is
    /// reused on every call, so its length must match the highest index written there.
    /// </summary>
    private readonly MjolnirAbilityState[] occupancyClaims = new MjolnirAbilityState[12];
    /// <summary>
    /// Holds one reading per entry of CooldownDisplayOrder. Static initialisers run before any
    /// instance is constructed, so the length is available here.
    /// </summary>
    private readonly CooldownReading[] cooldownCandidates = new CooldownReading[CooldownDisplayOrder.Length];
    /// <summary>
    /// At most five rows reach the panel. HudCooldownPolicy.Select fills this array, and
    /// cooldownDurations holds the matching total durations at the same indexes.
    /// </summary>
    private readonly CooldownReading[] cooldownRows = new CooldownReading[HudCooldownPolicy.MaximumRows];
    private readonly float[] cooldownDurations = new float[HudCooldownPolicy.MaximumRows];
    private MjolnirWorldActor actor;
    private MjolnirAnimationDriver animationDriver;
    private Player currentPlayer;
    /// <summary>
    /// A value of -1 means the Flight key is not held. The first pressed frame records Time.time
    /// here, and any frame without the key resets it to -1.
    /// </summary>
    private float flightPressStarted = -1f;
    private float nextReclaimRequestTime;
    /// <summary>
    /// The touchdown protection has one owner and one expiry. A new BeginTouchdownProtection
    /// overwrites both, and ClearTouchdownProtection resets them to null and 0.
    /// </summary>
    private Player groundSlamTouchdownOwner;
    private float groundSlamProtectionUntil;
    /// <summary>
    /// Scratch buffer for OverlapSphereNonAlloc. Only the first 48 colliders in the sphere are
    /// examined, so any others are never considered as arc targets.
    /// </summary>
    private readonly Collider[] fieldArcOverlaps = new Collider[48];
    /// <summary>
    /// Ground layers the downward ray in StrikeGround may hit. Surfaces on other layers never
    /// receive a ground arc.
    /// </summary>
    private static readonly int FieldArcGroundLayers = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
    /// <summary>
    /// Last frame's "holding an active hammer" value. TickUnequipWatch compares against it to catch
    /// the moment the hammer leaves the hand.
    /// </summary>
    private bool heldActiveToken;
    /// <summary>
    /// A latch so that the death or unload cleanup in Tick runs once. It is cleared on the first
    /// frame with a live player.
    /// </summary>
    private bool deadStateCleaned;
    /// <summary>
    /// Last frame's teleport flag, so that cleanup fires only on the frame teleporting starts.
    /// </summary>
    private bool wasTeleporting;
    /// <summary>
    /// Exposed to abilities as NextChargeArcAt; they read and write it to pace the charge arc
    /// effects.
    /// </summary>
    private float nextLightningChargeEffect;
    /// <summary>
    /// Next time EnsurePlayer normalises the inventory through worthiness. It is advanced by 2
    /// seconds on each audit.
    /// </summary>
    private float nextInventoryAudit;
    /// <summary>
    /// Debounce for the recall toggle. After each accepted press, the next one is ignored for 0.12
    /// seconds.
    /// </summary>
    private float nextRecallToggleTime;
    /// <summary>
    /// Per-frame cache for HasStoredToken. A frame value of -1 forces a fresh inventory search on
    /// the next call.
    /// </summary>
    private bool storedTokenPresent;
    private int storedTokenFrame = -1;
    /// <summary>
    /// Ability ids polled for the cooldown panel, in the order they are offered to
    /// HudCooldownPolicy.Select.
    /// </summary>
    private static readonly string[] CooldownDisplayOrder =
    {
        "mjolnir.overheadslam", "mjolnir.thunderclap", "mjolnir.stormline", "mjolnir.lightning",
        "mjolnir.chainlightning", "mjolnir.cyclone", "mjolnir.multianglebarrage",
        "mjolnir.lightningpillar", "mjolnir.groundedlightningrod", "mjolnir.assistedleap",
        "mjolnir.flightcharge", "mjolnir.lightningstep", "mjolnir.heavenfall", "mjolnir.thunderspear",
        "mjolnir.godofthunder", "mjolnir.godblast", "mjolnir.summonstorm"
    };
    /// <summary>
    /// These counters are pre-incremented, so the first id handed out is 1 and 0 is never issued.
    /// </summary>
    private long throwSequence;
    private long recallSequence;
    /// <summary>
    /// Shared by summon returns and BeginAbilitySequence, so a summon return and an ability
    /// sequence never get the same id.
    /// </summary>
    private long summonSequence;
    /// <summary>
    /// Zero means no ability sequence is running. EndAbilitySequence puts it back to zero.
    /// </summary>
    private long currentAbilitySequence;

    /// <summary>
    /// True while any of the six chargeable powers is building charge. Abilities that cannot charge
    /// are not consulted.
    /// </summary>
    internal bool IsCharging => throwAbility.IsCharging || godBlastAbility.IsCharging ||
        summonStormAbility.IsCharging || overheadSlamAbility.IsCharging ||
        thunderClapAbility.IsCharging || lightningAbility.IsCharging;
    /// <summary>
    /// Settable so that abilities can install or clear the thrown actor. Later calls to Context
    /// pass the new value on.
    /// </summary>
    MjolnirWorldActor IMjolnirAbilityHost.Actor { get => actor; set => actor = value; }
    MjolnirHudPresenter IMjolnirAbilityHost.Hud => hud;
    MjolnirAnimationDriver IMjolnirAbilityHost.Animation => animationDriver;
    Player IMjolnirAbilityHost.FlightOwner => flightAbility.Owner;
    Player IMjolnirAbilityHost.CurrentPlayer => currentPlayer;
    float IMjolnirAbilityHost.NextChargeArcAt { get => nextLightningChargeEffect; set => nextLightningChargeEffect = value; }
    internal MjolnirConfig Config => config;
    internal MjolnirPassiveController Passives => passives;
    /// <summary>
    /// Recomputed from the abilities' flags on every read, so it is never stale but costs a full
    /// occupancy pass each time.
    /// </summary>
    internal MjolnirAbilityState ActiveAbilityState => ObserveAbilityState();
    internal MjolnirEmpowermentService Empowerment => empowerment;
    internal bool IsGodOfThunderActive => godOfThunderAbility.IsActive;
    internal float GodOfThunderRemaining01 => godOfThunderAbility.Remaining01;
    internal Player FlightOwner => flightAbility.Owner;
    internal float GuardStoredEnergy => guardAbility.StoredEnergy;

    /// <summary>
    /// The construction order matters. passives must exist before God of Thunder and Summon Storm.
    /// throwAbility, a field initialiser, must exist before lightningAbility, and lightningAbility
    /// before flightAbility. Empowerment is wired into the services only after they are built. The
    /// context is created last, because it captures every service and this instance.
    /// </summary>
    internal MjolnirAbilityController(MjolnirConfig config, InputBindingService input, ManualLogSource logger,
        MjolnirWorthinessService worthiness, MjolnirActiveRegistry activeRegistry, MjolnirAuthorityGateway authority)
    {
        this.config = config;
        this.input = input;
        this.logger = logger;
        this.worthiness = worthiness;
        this.activeRegistry = activeRegistry;
        this.authority = authority;
        abilityHud = MjolnirAbilityHudPresenter.Create(config);
        hud = MjolnirHudPresenter.Create(config, abilityHud);
        unlocks = new MjolnirUnlockNotifier(config);
        resolveTier = worthiness.GatingTier;
        tracking = new MjolnirTrackingPresenter(config);
        statusEffects = new MjolnirStatusEffectPresenter(config, logger);
        messages = new MjolnirMessageService(config);
        imbuement = new ValheimMjolnir.Gameplay.Passives.ImbuementController(config);
        passives = new ValheimMjolnir.Gameplay.Passives.MjolnirPassiveController(config);
        sentry = new ValheimMjolnir.Gameplay.Passives.MjolnirSentryController(config, logger);
        sentryPowers = new SentryPowerController(config, logger);
        godOfThunderAbility = new GodOfThunderAbility(passives);
        weather = new MjolnirWeatherService(logger);
        summonStormAbility = new SummonStormAbility(passives, weather);
        // This lambda is assigned after summonStormAbility exists, so passives always query the
        // live storm state.
        passives.SummonedStormActive = () => summonStormAbility.IsSummonedStormActive;
        empowerment = new MjolnirEmpowermentService(config, () => godOfThunderAbility.IsActive);
        stamina = new MjolnirStaminaService(config);
        cooldowns = new MjolnirCooldownService();
        // The actor and player are passed as lambdas, so impact reads the current fields at call
        // time and sees later reassignments.
        impact = new MjolnirImpactService(config, logger, worthiness, () => actor, () => currentPlayer, () => passives.MarkSelfGenerated());
        lightningAbility = new LightningAbility(throwAbility, imbuement);
        flightAbility = new FlightAbility(throwAbility, lightningAbility);
        abilities = new IMjolnirAbility[]
        {
            throwAbility, lightningAbility, summonAbility, crosshairControlAbility, thunderClapAbility, overheadSlamAbility, stormLineAbility,
            cycloneAbility, largeEnemyComboAbility, multiAngleBarrageAbility, chainLightningAbility, lightningPillarAbility, groundedLightningRodAbility,
            assistedLeapAbility, flightChargeAbility, lightningStepAbility, heavenfallAbility, thunderSpearAbility, godOfThunderAbility, godBlastAbility, summonStormAbility, groundSlamAbility, flightAbility, guardAbility
        };
        stamina.Empowerment = empowerment;
        cooldowns.Empowerment = empowerment;
        impact.Empowerment = empowerment;
        passives.Empowerment = empowerment;
        // God Blast draws its external boost from the guard's stored energy, scaled to 0–1 by
        // ConsumeGuardStoredEnergyNormalized.
        SetGodBlastExternalEmpowermentConsumer(ConsumeGuardStoredEnergyNormalized);
        abilityContext = new MjolnirAbilityContext(config, input, logger, worthiness, activeRegistry, authority, stamina, cooldowns, impact, conductors, messages, this);
        Current = this;
    }

    /// <summary>
    /// Drives Lightning Step's movement on the player's FixedUpdate tick.
    /// </summary>
    internal bool DriveLightningStepMotion(Player player, float fixedDeltaTime)
    {
        // For anyone other than Lightning Step's current owner this returns false without ticking.
        // True means this fixed step advanced the step motion.
        if (lightningStepAbility.Owner != player)
            return false;

        lightningStepAbility.FixedTick(Context(player), fixedDeltaTime);
        return true;
    }

    internal bool ShouldSuppressHotbarUse(Player player, int slot)
    {
        // Only the local player with gameplay input open can have a hotbar press taken over.
        // Remote players, menus and chat always fall through to normal item use.
        if (player is null || !player || player != Player.m_localPlayer || !MjolnirAbilityCommon.CanAcceptGameplayInput(player))
            return false;

        var right = player.RightItem;
        // The Grounded Lightning Rod shortcut needs the player to own the thrown actor. The other
        // three shortcuts need the active hammer in the right hand.
        var holdingMjolnir = right is not null && MjolnirItemIdentity.IsMjolnir(right) && activeRegistry.IsActive(right);
        var hasOwnedMjolnir = actor is not null && actor && actor.Owner == player;

        // The flags are ORed together, so any one match suppresses the slot. Example: GuardKey
        // bound to Alpha3, slot 3 pressed, guard enabled and the hammer held gives a value of 1,
        // and vanilla use is blocked.
        byte matches = 0;
        matches |= (byte)(MatchesHotbarSlot(config.GodBlastKey.Value, slot) && config.EnableGodBlast.Value && holdingMjolnir ? 1 : 0);
        matches |= (byte)(MatchesHotbarSlot(config.GroundedLightningRodKey.Value, slot) && config.EnableGroundedLightningRod.Value && hasOwnedMjolnir ? 1 : 0);
        matches |= (byte)(MatchesHotbarSlot(config.LightningStepKey.Value, slot) && config.EnableLightningStep.Value && holdingMjolnir ? 1 : 0);
        matches |= (byte)(MatchesHotbarSlot(config.GuardKey.Value, slot) && config.EnableGuard.Value && holdingMjolnir ? 1 : 0);
        if (matches != 0 && config.VerboseLogging.Value)
            logger.LogInfo($"Mjolnir consumed expansion shortcut for hotbar slot {slot}; vanilla item use was suppressed.");
        return matches != 0;
    }

    /// <summary>
    /// Slots 1–8 map to the number-row keys and any other slot maps to KeyCode.None. A match also
    /// needs the whole shortcut, modifiers included, to be down this frame.
    /// </summary>
    private bool MatchesHotbarSlot(BepInEx.Configuration.KeyboardShortcut shortcut, int slot) =>
        shortcut.MainKey == slot switch
        {
            1 => KeyCode.Alpha1, 2 => KeyCode.Alpha2, 3 => KeyCode.Alpha3, 4 => KeyCode.Alpha4,
            5 => KeyCode.Alpha5, 6 => KeyCode.Alpha6, 7 => KeyCode.Alpha7, 8 => KeyCode.Alpha8,
            _ => KeyCode.None
        } && input.IsShortcutDown(shortcut);

    /// <summary>
    /// Refreshes and returns the one shared context instance, so a context kept by a caller changes
    /// on the next call. The owner falls back from the argument to currentPlayer to the local
    /// player, and a destroyed Unity object counts as no owner.
    /// </summary>
    private MjolnirAbilityContext Context(Player player = null)
    {
        var owner = player ?? currentPlayer ?? Player.m_localPlayer;
        var hasOwner = owner is not null && owner;
        var right = hasOwner ? owner.RightItem : null;
        abilityContext.Refresh(
            hasOwner ? owner : null,
            right,
            actor,
            animationDriver,
            new MjolnirAggregateState(
                ObserveHammerState(hasOwner ? owner : null, right),
                ObserveAbilityState()),
            hasOwner && MjolnirAbilityCommon.CanAcceptGameplayInput(owner));
        return abilityContext;
    }

    /// <summary>
    /// The checks run in priority order. A live actor's logical state wins. An active token in hand
    /// comes next, reported as pending release before charging. Then comes the registry's world
    /// snapshot, and last a token in the inventory, reported as Stored; failing all of these the
    /// result is Unavailable.
    /// </summary>
    private MjolnirHammerState ObserveHammerState(Player player, ItemDrop.ItemData token)
    {
        if (actor is not null && actor)
            return HammerStateProjection.FromLogicalState(actor.LogicalState);
        if (token is not null && MjolnirItemIdentity.IsMjolnir(token) && activeRegistry.IsActive(token))
        {
            return throwAbility.IsReleasePending ? MjolnirHammerState.ReleasePending :
                throwAbility.IsCharging ? MjolnirHammerState.ThrowCharging : MjolnirHammerState.Held;
        }
        if (activeRegistry.TryGetWorldSnapshot(out var snapshot))
            return HammerStateProjection.FromLogicalState(snapshot.State);
        return HasStoredToken(player) ? MjolnirHammerState.Stored : MjolnirHammerState.Unavailable;
    }

    /// <summary>
    /// The lookup is cached per frame, because the HUD and the context can both ask several times
    /// in one frame. A call with another player in the same frame gets the cached answer.
    /// </summary>
    private bool HasStoredToken(Player player)
    {
        if (player is null || !player)
            return false;
        var frame = Time.frameCount;
        if (storedTokenFrame == frame)
            return storedTokenPresent;
        storedTokenFrame = frame;
        storedTokenPresent = MjolnirAbilityCommon.FindToken(player) is not null;
        return storedTokenPresent;
    }

    /// <summary>
    /// While an ability occupies the hammer, drives the ability lightning trail and
    /// the field ground arcs beneath the user.
    /// </summary>
    private void TickAbilityLightning(Player player)
    {
        // Does nothing unless some ability occupies the hammer, so the trail and the ground arcs
        // appear only during powers.
        if (ObserveAbilityState() == MjolnirAbilityState.Idle) return;
        MjolnirLightningTrailEmitter.DriveAbility(player, config, MjolnirLightningTrailEmitter.AbilityTailSeconds);
        TickFieldGroundArc(player);
    }

    /// <summary>
    /// Time.time before which no field ground arc may fire.
    /// </summary>
    private float nextFieldArcAt;

    /// <summary>
    /// While the hammer's arcing, a bolt may strike through the ground beneath the wielder
    /// onto a nearby enemy, or into the ground when no enemy is in reach.
    /// Interval-gated so it reads as an occurrence, never a strobe.
    /// </summary>
    private void TickFieldGroundArc(Player player)
    {
        // This config switch turns the arcs off without affecting the trail drawn by the caller.
        if (!config.LightningTrailGroundArcsEnabled.Value)
            return;
        if (!player.IsOnGround() || Time.time < nextFieldArcAt)
            return;
        // The interval has a floor of 0.2 s; for example, a configured 0.05 still waits 0.2 s. The
        // timer moves forward before the emitter check, so a missing strike origin also waits out
        // a full interval.
        nextFieldArcAt = Time.time + Mathf.Max(0.2f, config.LightningTrailGroundArcInterval.Value);
        var emitter = player.GetComponent<MjolnirLightningTrailEmitter>();
        if (emitter == null || !emitter.TryGetStrikeOrigin(out var strikeOrigin))
            return;
        // An enemy strike takes priority. The ground is struck only when no hostile was hit.
        if (TryStrikeNearbyEnemy(player, strikeOrigin))
            return;
        StrikeGround(player, strikeOrigin);
    }

    /// <summary>
    /// Picks the hostile whose centre point is closest to the origin. Several colliders on one
    /// character just repeat the same comparison. If that nearest target fails the line-of-effect
    /// check, this returns false and no farther enemy is tried.
    /// </summary>
    private bool TryStrikeNearbyEnemy(Player player, Vector3 origin)
    {
        var radius = config.LightningTrailGroundArcRadius.Value;
        var count = Physics.OverlapSphereNonAlloc(origin, radius, fieldArcOverlaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Character best = null;
        var bestDistanceSquared = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var collider = fieldArcOverlaps[i];
            if (collider is null || !collider) continue;
            var character = collider.GetComponentInParent<Character>();
            if (character is null || !character || !MjolnirAbilityCommon.IsHostile(player, character)) continue;
            var distanceSquared = (character.GetCenterPoint() - origin).sqrMagnitude;
            if (distanceSquared >= bestDistanceSquared) continue;
            bestDistanceSquared = distanceSquared;
            best = character;
        }
        if (best is null) return false;
        var target = best.GetCenterPoint();
        if (!impact.HasLightningLineOfEffect(origin, target, best, true, player)) return false;
        MjolnirEffects.DrawFieldStrike(player, origin, target, config);
        var damage = config.LightningTrailGroundArcDamage.Value;
        // A damage setting of zero or less still draws the strike but deals no damage.
        if (damage > 0f)
            impact.DamageCharacter(player, best, target, damage, 0f, 0f, true, 0f, true);
        return true;
    }

    private void StrikeGround(Player player, Vector3 origin)
    {
        // The landing point is a random offset of up to 1.6 units around the origin, flattened
        // back to the origin's height. The ray starts 0.5 above that point and searches 6
        // downward, and nothing is drawn on a miss.
        var landing = origin + UnityEngine.Random.insideUnitSphere * 1.6f;
        landing.y = origin.y;
        if (Physics.Raycast(landing + Vector3.up * 0.5f, Vector3.down, out var ground, 6f, FieldArcGroundLayers, QueryTriggerInteraction.Ignore))
        {
            MjolnirEffects.DrawFieldStrike(player, origin, ground.point, config);
        }
    }

    /// <summary>
    /// Each group writes its claim or Idle, and AbilityOccupancyPolicy.Resolve picks the winner.
    /// Flight, Flight Charge and Heavenfall share one Flight claim. Thunder Clap claims
    /// only while charging, and Crosshair Control only while it owns the current actor.
    /// </summary>
    private MjolnirAbilityState ObserveAbilityState()
    {
        occupancyClaims[0] = groundSlamAbility.IsActive ? MjolnirAbilityState.GroundSlam : MjolnirAbilityState.Idle;
        occupancyClaims[1] = lightningStepAbility.IsActive ? MjolnirAbilityState.LightningStep : MjolnirAbilityState.Idle;
        occupancyClaims[2] = flightAbility.IsActive || flightChargeAbility.IsActive || heavenfallAbility.IsActive ?
            MjolnirAbilityState.Flight : MjolnirAbilityState.Idle;
        occupancyClaims[3] = cycloneAbility.IsActive ? MjolnirAbilityState.Cyclone : MjolnirAbilityState.Idle;
        occupancyClaims[4] = largeEnemyComboAbility.IsActive || multiAngleBarrageAbility.IsActive ?
            MjolnirAbilityState.MultiAngleBarrage : MjolnirAbilityState.Idle;
        occupancyClaims[5] = groundedLightningRodAbility.IsActive ? MjolnirAbilityState.GroundedLightningRod : MjolnirAbilityState.Idle;
        occupancyClaims[6] = crosshairControlAbility.OwnsHammer(actor) ? MjolnirAbilityState.CrosshairControl : MjolnirAbilityState.Idle;
        occupancyClaims[7] = thunderClapAbility.IsCharging ? MjolnirAbilityState.ThunderClap : MjolnirAbilityState.Idle;
        occupancyClaims[8] = overheadSlamAbility.IsActive ? MjolnirAbilityState.OverheadSlam : MjolnirAbilityState.Idle;
        occupancyClaims[9] = lightningAbility.IsCharging ? MjolnirAbilityState.LightningCharging :
            (lightningAbility.IsBusy ? MjolnirAbilityState.LightningExecuting : MjolnirAbilityState.Idle);
        occupancyClaims[10] = godBlastAbility.IsCharging ? MjolnirAbilityState.GodBlastCharging :
            (godBlastAbility.IsDischarging ? MjolnirAbilityState.GodBlastDischarging : MjolnirAbilityState.Idle);
        occupancyClaims[11] = guardAbility.IsActive ? MjolnirAbilityState.Guard : MjolnirAbilityState.Idle;
        return AbilityOccupancyPolicy.Resolve(occupancyClaims);
    }

    /// <summary>
    /// The driver is created lazily for the first player that asks, and the same one is reused
    /// until EnsurePlayer replaces it on a change of player.
    /// </summary>
    MjolnirAnimationDriver IMjolnirAbilityHost.EnsureAnimation(Player player) =>
        animationDriver ??= MjolnirAnimationDriver.GetOrCreate(player);

    AbilityStartResult IMjolnirAbilityHost.TryStartLargeEnemyCombo(MjolnirAbilityContext context,
        Character target, bool fromBarrageHandoff)
    {
        // On a handoff the barrage is stopped for the handoff instead of cancelled, and the combo
        // is told it came from a handoff.
        if (fromBarrageHandoff)
            multiAngleBarrageAbility.StopForHandoff(context);
        return largeEnemyComboAbility.StartForLockedTarget(context, target, !fromBarrageHandoff, fromBarrageHandoff);
    }

    void IMjolnirAbilityHost.ClearWorldTracking() => tracking.ClearWorld();

    long IMjolnirAbilityHost.NextThrowSequence() => ++throwSequence;
    long IMjolnirAbilityHost.NextReturnSequence(bool summon) => NextReturnSequence(summon);
    void IMjolnirAbilityHost.StopFlight(bool transitionAuthority, bool observeLanding) => StopFlight(transitionAuthority, observeLanding);

    private void StopFlight(bool transitionAuthority = true, bool observeLanding = false) =>
        flightAbility.Stop(Context(), transitionAuthority, observeLanding);

    void IMjolnirAbilityHost.NotifyActorCaught(MjolnirWorldActor caught) => OnActorCaught(caught);
    void IMjolnirAbilityHost.NotifyActorLost(MjolnirWorldActor lost) => OnActorLost(lost);
    void IMjolnirAbilityHost.NotifyActorEvent(MjolnirActorEvent actorEvent) => OnActorEvent(actorEvent);

    /// <summary>
    /// Stores one owner and an absolute expiry. ProtectsFromFlightFallDamage compares Time.time
    /// against this expiry.
    /// </summary>
    void IMjolnirAbilityHost.BeginTouchdownProtection(Player player, float seconds)
    {
        groundSlamTouchdownOwner = player;
        groundSlamProtectionUntil = Time.time + seconds;
    }

    void IMjolnirAbilityHost.ClearTouchdownProtection()
    {
        groundSlamTouchdownOwner = null;
        groundSlamProtectionUntil = 0f;
    }

    /// <summary>
    /// Draws from the same counter as summon returns and records the id as the running sequence.
    /// </summary>
    long IMjolnirAbilityHost.BeginAbilitySequence() =>
        currentAbilitySequence = ++summonSequence;
    void IMjolnirAbilityHost.EndAbilitySequence() => currentAbilitySequence = 0;

    private void CancelThrowCharge() => throwAbility.Cancel(Context(), AbilityCancelReason.Manual);
    private void CancelGroundSlam() => groundSlamAbility.Cancel(Context(), AbilityCancelReason.Manual);
    private void CancelLightningCharge() => lightningAbility.CancelCharge(Context());
    private void CancelPendingLightning() => lightningAbility.CancelPending(Context());

    internal void SetGodBlastExternalEmpowermentConsumer(Func<float> consumer) =>
        godBlastAbility.SetExternalEmpowermentConsumer(consumer);

    internal void NotifyIncomingDamage(Player player, HitData hit)
    {
        // Only positive damage from someone other than the player, landing on the local player
        // this controller serves, can notify God Blast.
        if (player != currentPlayer || player != Player.m_localPlayer || hit.GetAttacker() == player || hit.m_damage.GetTotalDamage() <= 0f)
            return;
        godBlastAbility.NotifyIncomingDamage(Context(player));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so touchdown protection counts only for its recorded owner
    /// and only until the expiry.
    /// </summary>
    internal bool ProtectsFromFlightFallDamage(Player player) =>
        flightAbility.Owner == player
        || groundSlamAbility.Owner == player
        || groundSlamTouchdownOwner == player && Time.time <= groundSlamProtectionUntil
        || MjolnirFlightLandingObserver.IsProtecting(player);

    internal bool TryGuardIncomingDamage(Player player, HitData hit) =>
        guardAbility.TryGuard(Context(player), player, hit);

    internal float ConsumeGuardStoredEnergy() => guardAbility.ConsumeStoredEnergy();

    /// <summary>
    /// Stored energy is scaled by the configured cap, which has a floor of 0.01. For example, 20
    /// against a cap of 50 gives 0.4, and 75 against a cap of 50 clamps to 1.
    /// </summary>
    internal float ConsumeGuardStoredEnergyNormalized()
    {
        var cap = Mathf.Max(0.01f, config.GuardChargeCap.Value);
        var consumed = guardAbility.ConsumeStoredEnergy();
        return Mathf.Clamp01(consumed / cap);
    }

    /// <summary>
    /// Storm Sentry is stopped only on death, world unload or mod disable. Guard energy is wiped
    /// for six reasons. Every ability then gets ForceCleanup inside its own try/catch, so a throw
    /// is logged and the loop goes on to the rest.
    /// </summary>
    private void ForceCleanupAbilities(AbilityCancelReason reason)
    {
        if (reason == AbilityCancelReason.PlayerDeath || reason == AbilityCancelReason.WorldUnload || reason == AbilityCancelReason.ModDisabled)
            StormSentry.Stop(false);
        if (reason == AbilityCancelReason.HammerLost || reason == AbilityCancelReason.Unequipped ||
            reason == AbilityCancelReason.PlayerDeath || reason == AbilityCancelReason.Teleport ||
            reason == AbilityCancelReason.WorldUnload || reason == AbilityCancelReason.ModDisabled)
        {
            // Stored ward energy must not survive the tool that earned it.
            guardAbility.ResetStoredEnergy();
        }
        var context = Context();
        foreach (var ability in abilities)
        {
            try { ability.ForceCleanup(context); }
            catch (Exception e) { logger.LogWarning($"Mjolnir {ability.Id} force cleanup threw during {reason}: {e}"); }
        }
        // These buff services own their own timers and are not IMjolnirAbility values.
        stamina.StopAllDrains();
        conductors.Clear();
        sentryPowers.Cancel(reason, sentry);
    }

    /// <summary>
    /// Fires on the frame the held active hammer is replaced by something else. It is skipped while
    /// an actor, a throw or a world snapshot exists, so throwing the hammer does not count as
    /// unequipping it.
    /// </summary>
    private void TickUnequipWatch(Player player)
    {
        var right = player.RightItem;
        var isMjolnir = right is not null && MjolnirItemIdentity.IsMjolnir(right) && activeRegistry.IsActive(right);
        if (heldActiveToken && !isMjolnir && actor == null && !throwAbility.IsActive && !activeRegistry.TryGetWorldSnapshot(out _))
        {
            logger.LogDebug("Mjolnir was unequipped; cancelling every ability that needed it in hand.");
            ForceCleanupAbilities(AbilityCancelReason.Unequipped);
        }
        heldActiveToken = isMjolnir;
    }

    /// <summary>
    /// Cleanup happens once, on the rising edge. Staying in a teleport does not repeat it.
    /// </summary>
    private void TickTeleportWatch(Player player)
    {
        var teleporting = player.IsTeleporting();
        if (teleporting && !wasTeleporting)
        {
            logger.LogDebug("Mjolnir owner started teleporting; cancelling every ability.");
            ForceCleanupAbilities(AbilityCancelReason.Teleport);
        }
        wasTeleporting = teleporting;
    }

    private void TickHud(Player player)
    {
        // The owned actor's token is preferred, and otherwise the inventory token is used. A
        // quality of 0 means no hammer, and real tokens are clamped to the range 1–8.
        var local = actor != null && actor.Owner == player ? actor.Token : MjolnirAbilityCommon.FindToken(player);
        var tokenQuality = local is null ? 0 : Mathf.Clamp(local.m_quality, 1, 8);
        var stormCharge = throwAbility.StormHudCharge(player);
        var stormFlight = flightAbility.StormHudFlight(player);
        var sentryRemaining = StormSentry.HudRemaining(player);
        var stormThunder = StormThunderLegacy.HudCharge(player);
        var stormThrow = ThrowAbility.StormThrowRemaining(player);
        // The first matching state wins. Example: stormCharge 0.437 with no throw timer gives
        // "Charge 43%", and any value from 1 up shows "Charge 100%".
        var stormHammer = stormCharge >= 0f && stormThrow <= 0f ? "Charge " + (stormCharge >= 1f ? 100 : Mathf.FloorToInt(stormCharge * 100f)) + "%" :
            StormRecallMemory.Flying(player) ? "Returning" :
            actor != null && actor.Owner == player && actor.IsReturning ? "Returning" :
            stormThrow > 0f ? StormLegacyHud.TimeLeft(stormThrow) :
            actor != null && actor.Owner == player ? "Recall" : throwAbility.IsReleasePending ? "Throwing" : "Ready";
        var stormFlightCooldown = flightAbility.StormHudCooldown(player);
        var stormFly = stormFlight >= 0f ? "Flying " + StormLegacyHud.TimeLeft(stormFlight) :
            flightAbility.StormAwaitingLanding(player) ? "Awaiting landing" :
            stormFlightCooldown > 0f ? StormLegacyHud.TimeLeft(stormFlightCooldown) : "Ready";
        // The slam meter advances 20% per second. 4.99 s floors to 99%, and only 5 s or more reads
        // 100%.
        var stormSlam = overheadSlamAbility.IsCharging ?
            overheadSlamAbility.ChargeSeconds >= 5f ? "Charge 100%" :
            "Charge " + Mathf.Clamp(Mathf.FloorToInt(overheadSlamAbility.ChargeSeconds * 20f), 0, 99) + "%"
            : overheadSlamAbility.IsActive ? "Attack" : StormLegacyHud.Cooldown(cooldowns.GetRemaining("mjolnir.overheadslam"));
        StormLegacyHud.Update(player, tokenQuality, new[] { stormHammer, stormFly, crosshairControlAbility.IsActive ? "Active" : StormBlockRules.Chance(tokenQuality) + "% chance",
            stormSlam,
            StormLegacyHud.Cooldown(cooldowns.GetRemaining("mjolnir.lightning")), sentryRemaining >= 0f ? (StormSentry.IsActive ? "Active " : "Paused ") + StormLegacyHud.TimeLeft(sentryRemaining) : StormLegacyHud.Cooldown(cooldowns.GetRemaining("mjolnir.sentry")), stormThunder >= 0f ? "Charge " + StormLegacyHud.TimeLeft(stormThunder) : StormLegacyHud.Cooldown(cooldowns.GetRemaining("mjolnir.godblast")), StormBifrost.Hud(player, cooldowns.GetRemaining("stormbreaker.bifrost")) });
        // The tier is refreshed before unlocks.Tick, so the notifier resolves unlocks against this
        // frame's worthiness.
        worthiness.RefreshGatingTier(player);
        unlocks.Tick(player, resolveTier);
        TickAbilityPanel(player);
    }

    private void TickAbilityPanel(Player player)
    {
        // Reads the hammer state once and derives the hammer label, the worthiness visibility and
        // the ability token from it.
        var hammerState = ObserveHammerState(player, player.RightItem);
        abilityHud.SetHammerState(new MjolnirHammerStateLabel(
            hammerState != MjolnirHammerState.Unavailable,
            MjolnirPowerNames.HammerToken(hammerState),
            MjolnirPowerNames.AbilityToken(ObserveAbilityState())));
        // Worthiness is shown only while the hammer is in hand or in the world, not when it is
        // Stored or absent.
        abilityHud.SetWorthiness(hammerState != MjolnirHammerState.Unavailable &&
            hammerState != MjolnirHammerState.Stored, worthiness.GetWorthinessLevel(player));
        // When absorption is disabled the cap is passed as 0.
        abilityHud.SetStoredLightning(passives.Charge,
            config.EnableLightningAbsorption.Value ? config.AbsorptionChargeCap.Value : 0f);
        TickChargeMeter();
        TickCooldownRows();
    }

    /// <summary>
    /// Only one charge meter is shown, chosen in this fixed order. When nothing is charging, the
    /// meter is cleared.
    /// </summary>
    private void TickChargeMeter()
    {
        if (godBlastAbility.IsCharging)
        {
            // The maximum is raised to at least the minimum, so the mark stays within 0–1.
            // Example: minimum 20 and maximum 100 put the mark at 0.2.
            var minimum = Mathf.Max(0.01f, config.GodBlastMinimumCharge.Value);
            var maximum = Mathf.Max(minimum, config.GodBlastMaximumCharge.Value);
            abilityHud.SetCharge(MjolnirPowerNames.Token("mjolnir.godblast"), null,
                godBlastAbility.Charge01, minimum / maximum, -1f);
        }
        else if (summonStormAbility.IsCharging)
        {
            var hold = config.SummonStormHoldSeconds.Value;
            var maximum = config.SummonStormMaximumChargeSeconds.Value;
            abilityHud.SetCharge(MjolnirPowerNames.Token("mjolnir.summonstorm"), null,
                StormCallMath.HoldProgress(summonStormAbility.ChargeSeconds, hold, maximum),
                StormCallMath.CommitMark(hold, maximum), -1f);
        }
        else if (overheadSlamAbility.IsCharging)
        {
            var held = overheadSlamAbility.ChargeSeconds;
            var braced = config.OverheadSlamBracedSeconds.Value;
            var charged = config.OverheadSlamChargedSeconds.Value;
            var thunderous = config.OverheadSlamThunderousSeconds.Value;
            abilityHud.SetCharge(MjolnirPowerNames.Token("mjolnir.overheadslam"),
                SlamStageToken(OverheadSlamMath.ClassifyHold(held, braced, charged, thunderous)),
                OverheadSlamMath.ChargeProgress(held, braced, charged, thunderous),
                OverheadSlamMath.StageMark(OverheadSlamStage.Braced, braced, charged, thunderous),
                OverheadSlamMath.StageMark(OverheadSlamStage.Charged, braced, charged, thunderous));
        }
        else if (thunderClapAbility.IsCharging)
        {
            // The last argument of -1 here, and in the following branch, marks an unused stage
            // marker. Only the overhead slam supplies two markers.
            var maximum = config.ThunderClapMaximumCharge.Value;
            abilityHud.SetCharge(MjolnirPowerNames.Token("mjolnir.thunderclap"), null,
                Normalize(thunderClapAbility.ChargeSeconds, maximum), -1f, -1f);
        }
        else if (lightningAbility.IsCharging)
        {
            var maximum = config.LightningMaximumCharge.Value;
            abilityHud.SetCharge(MjolnirPowerNames.Token("mjolnir.lightning"), null,
                Normalize(lightningAbility.ChargeSeconds, maximum), -1f, -1f);
        }
        else
            abilityHud.ClearCharge();
    }

    /// <summary>
    /// Reads the remaining time for every listed id, lets the policy choose up to five rows, then
    /// looks up each chosen row's full duration for the panel.
    /// </summary>
    private void TickCooldownRows()
    {
        for (var i = 0; i < CooldownDisplayOrder.Length; i++)
        {
            var abilityId = CooldownDisplayOrder[i];
            cooldownCandidates[i] = new CooldownReading(abilityId, cooldowns.GetRemaining(abilityId));
        }
        var count = HudCooldownPolicy.Select(cooldownCandidates, cooldownCandidates.Length, cooldownRows);
        for (var i = 0; i < count; i++)
            cooldownDurations[i] = cooldowns.GetDuration(cooldownRows[i].AbilityId);
        abilityHud.SetCooldowns(cooldownRows, count, cooldownDurations);
    }

    private static string SlamStageToken(OverheadSlamStage stage) => stage switch
    {
        OverheadSlamStage.Braced => "$hud_mjolnir_slam_stage_braced",
        OverheadSlamStage.Charged => "$hud_mjolnir_slam_stage_charged",
        OverheadSlamStage.Thunderous => "$hud_mjolnir_slam_stage_thunderous",
        _ => "$hud_mjolnir_slam_stage_none",
    };

    /// <summary>
    /// The maximum has a floor of 0.01, so a maximum of 0 makes any positive hold read as full.
    /// Example: 1.5 s held of 3 gives 0.5.
    /// </summary>
    private static float Normalize(float held, float maximum) =>
        Mathf.Clamp01(held / Mathf.Max(0.01f, maximum));

    /// <summary>
    /// Runs on the borrower's side when another character claims the hammer. It refuses a zero id,
    /// the player's own id, or the case where no borrowed hammer belongs to the claimant. Otherwise
    /// it recovers any live actor, cancels powers, clears the borrower, marks the token Stored,
    /// unequips it and drops it.
    /// </summary>
    internal bool ReleaseHammerToOwner(long claimantCharacterId)
    {
        var player = currentPlayer is not null && currentPlayer ? currentPlayer : Player.m_localPlayer;
        if (player == null || !player || claimantCharacterId == 0L)
            return false;
        var claimantText = claimantCharacterId.ToString(CultureInfo.InvariantCulture);
        if (string.Equals(MjolnirItemIdentity.PlayerIdentity(player), claimantText, StringComparison.Ordinal))
            return false;
        var token = FindHammerOwnedBy(player, claimantText);
        if (token is null)
            return false;

        try
        {
            var liveActor = actor;
            // The actor is taken down only when it carries this exact token. An actor carrying a
            // different hammer is left alone.
            if (liveActor != null && liveActor && ReferenceEquals(liveActor.Token, token))
            {
                liveActor.RecoverNow(false);
                MjolnirActiveRegistry.Current?.UnregisterActor(liveActor);
                actor = null;
                tracking.ClearWorld();
            }
            CancelActiveAbilitiesForSettings();
            MjolnirItemIdentity.ClearBorrower(token);
            // The token is marked Stored before it is dropped, so the item leaves in a resting
            // state.
            token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Stored.ToString();
            player.UnequipItem(token, false);
            var inventory = player.GetInventory();
            // If the token is no longer in the inventory after unequipping, nothing is dropped and
            // the call reports failure.
            if (!inventory.ContainsItem(token))
                return false;
            player.DropItem(inventory, token, token.m_stack);
            ShowFailureAlert(player, "$msg_mjolnir_reclaimed");
            logger.LogInfo($"Mjolnir was called home by character {claimantText}; released to the ground.");
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning($"Mjolnir could not be released to its owner: {e}");
            return false;
        }
    }

    /// <summary>
    /// Throttled by ReclaimRequestCooldown, even when the announce fails. The alert appears only
    /// after the net service accepts the announce.
    /// </summary>
    internal bool RequestReclaim(Player player)
    {
        if (player == null || !player || Time.time < nextReclaimRequestTime)
            return false;
        nextReclaimRequestTime = Time.time + ReclaimRequestCooldown;
        var net = MjolnirNetService.Current;
        if (net == null || !net.AnnounceReclaim(player))
            return false;
        ShowFailureAlert(player, "$msg_mjolnir_calling_home");
        return true;
    }

    /// <summary>
    /// Returns the first hammer whose owner id equals the claimant's. Tokens tagged with the
    /// quarantine key are skipped.
    /// </summary>
    private static ItemDrop.ItemData FindHammerOwnedBy(Player player, string ownerCharacterId)
    {
        var inventory = player.GetInventory();
        if (inventory == null)
            return null;
        foreach (var item in inventory.GetAllItems())
        {
            if (MjolnirItemIdentity.IsMjolnir(item) && !item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine") &&
                string.Equals(MjolnirItemIdentity.GetHammerOwner(item), ownerCharacterId, StringComparison.Ordinal))
                return item;
        }
        return null;
    }

    /// <summary>
    /// Alerts use sequence 0 and last 2 seconds.
    /// </summary>
    internal void ShowFailureAlert(Player player, string localizationToken) =>
        messages.Show(player, localizationToken, 0L, 2f);

    internal void Tick()
    {
        var player = Player.m_localPlayer;
        // A missing, destroyed or dead player sends the frame here. Cleanup runs once per absence,
        // using WorldUnload when no live ZNetScene exists and PlayerDeath otherwise.
        if (player is null || !player || player.IsDead())
        {
            if (!deadStateCleaned)
            {
                deadStateCleaned = true;
                ForceCleanupAbilities(ZNetScene.instance == null || !ZNetScene.instance ? AbilityCancelReason.WorldUnload : AbilityCancelReason.PlayerDeath);
                heldActiveToken = false;
                wasTeleporting = false;
                imbuement.Reset();
                passives.Reset();
                sentry.Reset();
                statusEffects.Clear();
                tracking.ClearWorld();
                abilityHud.Clear();
                unlocks.Reset();
                currentPlayer = null;
            }
            // This check repeats every frame while the player is absent, so a recall already under
            // way is released for the missing owner.
            if (actor != null && actor.IsReturning)
                actor.ReleaseRecallForUnavailableOwner();
            return;
        }

        deadStateCleaned = false;
        // EnsurePlayer must run first, so a change of player cancels the old player's powers
        // before the HUD or the watches read them.
        EnsurePlayer(player);
        TickHud(player);
        TickTeleportWatch(player);
        TickUnequipWatch(player);
        imbuement.Tick(actor, currentPlayer);
        passives.Tick(player, Time.deltaTime);
        sentry.Tick(player, Context(player));
        try { sentryPowers.Tick(player, Context(player), sentry, Time.deltaTime); }
        catch (Exception exception) { logger.LogError("Sentry powers tick failed: " + exception); }
        statusEffects.Tick(player, empowerment.IsActive, godOfThunderAbility.IsActive, godOfThunderAbility.RemainingSeconds,
            summonStormAbility.IsActive, summonStormAbility.RemainingSeconds);
        // These timed effects advance every frame, even when menus block input or a later branch
        // returns early.
        godOfThunderAbility.Tick(Context(player), Time.deltaTime);
        summonStormAbility.Tick(Context(player), Time.deltaTime);
        thunderClapAbility.TickRing(Context(player), Time.deltaTime);
        stormLineAbility.TickSegments(Context(player));
        chainLightningAbility.TickArcs(Context(player));
        lightningPillarAbility.TickPillars(Context(player));
        groundedLightningRodAbility.Tick(Context(player), Time.deltaTime);
        cycloneAbility.Tick(Context(player), Time.deltaTime);
        largeEnemyComboAbility.Tick(Context(player), Time.deltaTime);
        multiAngleBarrageAbility.Tick(Context(player), Time.deltaTime);
        guardAbility.Tick(Context(player), Time.deltaTime);
        TickAbilityLightning(player);
        // Once the drains can no longer be paid, every draining power is cancelled and all drains
        // stop together.
        if (!stamina.TickDrains(player, Time.deltaTime))
        {
            CancelGuarded(cycloneAbility, AbilityCancelReason.OutOfStamina);
            CancelGuarded(overheadSlamAbility, AbilityCancelReason.OutOfStamina);
            CancelGuarded(godOfThunderAbility, AbilityCancelReason.OutOfStamina);
            CancelGuarded(summonStormAbility, AbilityCancelReason.OutOfStamina);
            CancelGuarded(guardAbility, AbilityCancelReason.OutOfStamina);
            stamina.StopAllDrains();
        }
        // An actor owned by another player is dropped from this controller's view without being
        // recovered.
        if (actor != null && actor.Owner != player)
            actor = null;
        summonAbility.Tick(Context(player), Time.deltaTime);
        tracking.Tick(player, activeRegistry);
        // While Storm Sentry runs, Hide pauses it and ends the frame before any other input
        // handling.
        if (StormSentry.IsActive && (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide")))
        {
            StormSentry.Pause(false);
            return;
        }
        StormSpecialFeedback.Config = Context(player).Config;
        StormSpecialFeedback.SlamWatch(player);
        StormSentry.Tick(Context(player));

        // Flight keeps simulating while menus block input, so the flyer is not left frozen in the
        // air.
        if (flightAbility.Owner == player && !CanAcceptGameplayInput(player))
        {
            flightAbility.Tick(Context(player), Time.deltaTime);
            return;
        }
        // When Storm Bifrost reports that it handled the frame, nothing else runs this frame. The
        // flag tells it whether another hammer activity is already under way.
        if (StormBifrost.Tick(Context(player), actor != null || StormRecallMemory.Flying(player) || StormSentry.IsActive || overheadSlamAbility.IsActive || throwAbility.IsActive || flightAbility.IsActive || crosshairControlAbility.IsActive || lightningAbility.IsBusy || StormThunderLegacy.HudCharge(player) >= 0f))
            return;
        if (heavenfallAbility.IsActive)
        {
            heavenfallAbility.Tick(Context(player), Time.deltaTime);
            return;
        }
        if (groundSlamAbility.IsActive)
        {
            groundSlamAbility.Tick(Context(player), Time.deltaTime);
            return;
        }
        if (largeEnemyComboAbility.IsActive || multiAngleBarrageAbility.IsActive)
            return;
        // Input is blocked by a menu, the inventory or chat. Only the inventory lets a throw
        // charge or a slam charge continue; a pending throw release is cancelled there, and every
        // other blocker cancels the throw charge. A held guard or step is cancelled.
        if (!CanAcceptGameplayInput(player))
        {
            CancelGuarded(lightningStepAbility, AbilityCancelReason.Conflict);
            CancelGuarded(guardAbility, AbilityCancelReason.Conflict);
            if (flightAbility.Owner == player)
            {
                flightAbility.Tick(Context(player), Time.deltaTime);
                return;
            }
            if (InventoryGui.IsVisible())
            {
                if (throwAbility.IsCharging)
                {
                    throwAbility.Tick(Context(player), Time.deltaTime);
                }
                else if (throwAbility.IsReleasePending)
                {
                    CancelThrowCharge();
                }
                if (overheadSlamAbility.IsCharging)
                {
                    // A slam charge survives the open inventory only while the hammer is still in
                    // the right hand and the player is neither teleporting nor staggering.
                    // Otherwise it is cancelled as a Conflict.
                    if (player.RightItem is not null && MjolnirItemIdentity.IsMjolnir(player.RightItem) &&
                        !player.IsTeleporting() && !player.IsStaggering())
                    {
                        overheadSlamAbility.Tick(Context(player), Time.deltaTime);
                    }
                    else
                    {
                        overheadSlamAbility.Cancel(Context(player), AbilityCancelReason.Conflict);
                    }
                }
                return;
            }
            CancelThrowCharge();
            return;
        }

        // The cancel key pauses Storm Sentry with true and then cancels every power, including a
        // recall in progress.
        if (input.IsDown(input.CancelAbility))
        {
            StormSentry.Pause(true);
            CancelActiveAbilitiesForSettings();
            return;
        }

        // While Storm Sentry is active, the only inputs read are its own key and Hide, which pause
        // it with true and false respectively. Everything else is ignored.
        if (StormSentry.IsActive)
        {
            if (input.IsDown(input.Sentry))
            {
                StormSentry.Pause(true);
            }
            else if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide"))
            {
                StormSentry.Pause(false);
            }
            return;
        }

        var rightItem = player.RightItem;
        var holdingMjolnir = rightItem is not null && MjolnirItemIdentity.IsMjolnir(rightItem);
        var missingAdvancedDenied = StormRecallMemory.HasStormbreaker(player) ? "Equip Stormcaller first." : "Equip Mjolnir first.";
        // When the legacy thunder tick reports that it acted, it takes the whole frame.
        if (StormThunderLegacy.Tick(Context(player), input.IsDown(input.GodBlast))) return;
        // While flying, Lightning Step comes first, then flight charge, Thunder Spear,
        // Heavenfall, and finally plain flight with the directional pull. Each one ends the frame.
        if (flightAbility.Owner == player)
        {
            var shiftHeld = input.IsModifierHeld;
            if (TickLightningStep(player))
                return;
            if (flightChargeAbility.IsActive)
            {
                flightChargeAbility.Tick(Context(player), Time.deltaTime);
                flightAbility.Tick(Context(player), Time.deltaTime);
                return;
            }
            if (thunderSpearAbility.TickInput(Context(player), shiftHeld))
            {
                flightAbility.Tick(Context(player), Time.deltaTime);
                return;
            }
            heavenfallAbility.TickInput(Context(player), player, shiftHeld);
            if (heavenfallAbility.IsActive) return;
            flightChargeAbility.TickInput(Context(player), player, shiftHeld);
            if (!shiftHeld && !flightChargeAbility.IsActive) flightAbility.TickDirectionalPull(Context(player), player);
            flightAbility.Tick(Context(player), Time.deltaTime);
            return;
        }
        // A Flight press below quality 2 shows an alert but does not return, so the later flight
        // check applies its own quality gate. Modifier presses belong to the modifier powers.
        if (!input.IsModifierHeld && input.IsDown(input.Flight)) { if (!holdingMjolnir || rightItem.m_quality < 2) ShowFailureAlert(player, holdingMjolnir ? "Flight locked at Bronze level." : missingAdvancedDenied); }
        if (!input.IsModifierHeld && (MjolnirAbilityCommon.FindToken(player) is not null || actor != null))
        {
            // Lightning below quality 5 and slam below 4 report as locked. Quality 3 or more
            // reads Silver, 2 reads Iron, and lower reads Bronze. Processing still continues
            // after the alert.
            if ((input.IsDown(input.Lightning) && (!holdingMjolnir || rightItem.m_quality < 5)) ||
                (input.IsDown(input.OverheadSlam) && (!holdingMjolnir || rightItem.m_quality < 4))) { logger.LogInfo("Stormcaller: advanced ability blocked."); ShowFailureAlert(player, !holdingMjolnir ? missingAdvancedDenied : rightItem.m_quality >= 3 ? "Ability locked at Silver level." : rightItem.m_quality >= 2 ? "Ability locked at Iron level." : "Ability locked at Bronze level."); }
        }
        // The slam is ticked every frame, before its input gate, so an active slam advances even
        // on frames without the key.
        overheadSlamAbility.Tick(Context(player), Time.deltaTime);
        if (overheadSlamAbility.IsActive || (holdingMjolnir && rightItem.m_quality >= 4 && input.IsDown(input.OverheadSlam)))
        {
            overheadSlamAbility.TickInput(Context(player), player, input.IsModifierHeld);
            return;
        }
        // The first branch that starts a power ends the frame, so slam, sentry and lightning take
        // precedence in that order.
        if (holdingMjolnir && rightItem.m_quality >= 6 && input.IsDown(input.Sentry))
        {
            StormSentry.Start(Context(player));
            return;
        }
        // With the modifier held, or a sentry power running, input goes to the sentry powers.
        // Otherwise the sentry key toggles, and throw/recall calls an active sentry home.
        if (input.IsModifierHeld || sentryPowers.IsPowerActive)
        {
            try { sentryPowers.HandleInput(player, Context(player), sentry, input.IsModifierHeld); }
            catch (Exception exception) { logger.LogError("Sentry powers input handling failed: " + exception); }
        }
        else if (input.IsDown(input.Sentry))
            sentry.Toggle(player, Context(player), actor, () => RecoverActor(false));
        else if (sentry.IsActive && input.IsDown(input.ThrowRecall))
        {
            sentry.BeginReturn(player);
            sentryPowers.Cancel(AbilityCancelReason.Manual, sentry);
        }
        if (holdingMjolnir && rightItem.m_quality >= 5 && !input.IsModifierHeld && input.IsDown(input.Lightning))
        {
            lightningAbility.Start(Context(player));
            return;
        }
        // && binds tighter than ||, so crosshair input runs for an actor of quality 3 or more, or
        // whenever crosshair control is already active.
        if (actor != null && actor.Token is not null && actor.Token.m_quality >= 3 || crosshairControlAbility.IsActive)
            crosshairControlAbility.TickInput(Context(player), input.IsModifierHeld);
        else if (!input.IsModifierHeld && input.IsDown(input.CrosshairControl) && actor != null)
            ShowFailureAlert(player, "Crosshair control unlocks at Silver level.");
        if (crosshairControlAbility.IsActive)
            return;

        if (throwAbility.IsActive)
        {
            // A recall pressed during a pending release is queued, so the hammer comes back once
            // it is out.
            if (throwAbility.IsReleasePending && input.IsDown(input.ThrowRecall))
                throwAbility.RequestRecallAfterRelease();
            throwAbility.Tick(Context(player), Time.deltaTime);
            return;
        }

        var held = input.IsModifierHeld;
        if (TickLightningStep(player))
            return;
        thunderClapAbility.TickInput(Context(player), player, held);
        stormLineAbility.TickInput(Context(player), player, held);
        summonStormAbility.TickInput(Context(player), player, held);
        cycloneAbility.TickInput(Context(player), player, held);
        chainLightningAbility.TickInput(Context(player), player, held);
        lightningPillarAbility.TickInput(Context(player), player, held);
        groundedLightningRodAbility.TickInput(Context(player), player);
        multiAngleBarrageAbility.TickInput(Context(player), player, held);
        if (largeEnemyComboAbility.IsActive) return;
        godOfThunderAbility.TickInput(Context(player), player, held);
        guardAbility.TickInput(Context(player), player);
        assistedLeapAbility.TickInput(Context(player), player, held);

        // Flight runs if this player already flies, or once an unmodified Flight hold with a
        // hammer of quality 2 or more lasts long enough. A tap leaves the owner unset and falls
        // through.
        if (flightAbility.Owner == player || (!input.IsModifierHeld && holdingMjolnir && rightItem.m_quality >= 2 && IsFlightHeldLongEnough(player)))
        {
            flightAbility.Tick(Context(player), Time.deltaTime);
            if (flightAbility.Owner == player) return;
        }

        // Keeps the press timer accurate on frames where the flight branch did not call it,
        // resetting it after a release.
        if (!input.IsPressed(input.Flight)) IsFlightHeldLongEnough(player);

        if (!input.IsModifierHeld)
            TickThrowInput(player);
    }

    /// <summary>
    /// Sentry and Bifrost are stopped and landing protection is cancelled before the abilities are
    /// force-cleaned. The actor is then recovered unequipped, and the HUD objects are destroyed.
    /// Current is released last.
    /// </summary>
    public void Dispose()
    {
        StormSentry.Stop(false);
        StormBifrost.Reset();
        MjolnirFlightLandingObserver.CancelFor(Player.m_localPlayer);
        ForceCleanupAbilities(AbilityCancelReason.ModDisabled);
        sentryPowers.Dispose();
        cooldowns.ClearAll();
        RecoverActor(false);
        imbuement.Reset();
        statusEffects.Clear();
        tracking.Dispose();
        unlocks.Reset();
        MjolnirDeferredEffects.Clear();
        if (hud != null)
            UnityEngine.Object.Destroy(hud.gameObject);
        if (abilityHud != null)
            UnityEngine.Object.Destroy(abilityHud.gameObject);
        currentPlayer = null;
        if (ReferenceEquals(Current, this))
            Current = null;
    }


    /// <summary>
    /// Builds a multi-line diagnostic. A missing token reports Stored as the state string, and a
    /// running ability adds a note that other powers are blocked.
    /// </summary>
    internal string DescribeStatus()
    {
        var player = Player.m_localPlayer;
        var token = player != null ? MjolnirAbilityCommon.FindToken(player) : null;
        if (player == null || token is null)
            return "Mjolnir: no local inventory token.";
        token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out var state);
        var level = worthiness.GetWorthinessLevel(player);
        var tier = WorthinessTierPolicy.FromLevel(level);
        return $"Mjolnir: state={state ?? "Stored"}, actor={(actor == null ? "none" : "active")}, " +
            $"bound={(MjolnirItemIdentity.IsUnbound(token) ? "no" : "yes")}, " +
            $"worthiness={level:0} ({tier}), charge={passives.Charge:0}/{config.AbsorptionChargeCap.Value:0}, " +
            $"godOfThunder={DescribeGodOfThunderReadiness(level)}, summonedStorm={DescribeSummonStormState(level)}, " +
            $"empowered={DescribeEmpowerment()}.\n" +
            $"  Arbitration: {new MjolnirAggregateState(ObserveHammerState(player, player.RightItem), ObserveAbilityState())}" +
            (ObserveAbilityState() == MjolnirAbilityState.Idle ? string.Empty : " (blocks other powers)") + ".\n" +
            DescribeBindings();
    }

    private string DescribeEmpowerment()
    {
        if (!empowerment.IsActive)
            return "no";
        var multipliers = empowerment.Multipliers;
        // God of Thunder inactive while empowered is reported as storm, and both active reads as
        // God of Thunder plus storm.
        var cause = !godOfThunderAbility.IsActive ? "storm" :
            empowerment.IsStorm ? "God of Thunder + storm" : "God of Thunder";
        return $"yes via {cause} (damage x{multipliers.Damage:0.##}, stamina x{multipliers.StaminaCost:0.##}, " +
            $"cooldown x{multipliers.Cooldown:0.##}, incoming x{multipliers.IncomingDamage:0.##})";
    }

    /// <summary>
    /// Lists only the main key of each shortcut, so modifiers configured on those shortcuts are not
    /// shown.
    /// </summary>
    private string DescribeBindings()
    {
        var modifier = config.AbilityModifierKey.Value.MainKey;
        var lightning = config.LightningKey.Value.MainKey;
        var recall = config.ThrowRecallKey.Value.MainKey;
        var crosshair = config.CrosshairControlKey.Value.MainKey;
        var flight = config.FlightKey.Value.MainKey;
        var slam = config.OverheadSlamKey.Value.MainKey;
        return $"Mjolnir bindings: modifier={modifier}, throw/recall={recall}, lightning={lightning}, " +
            $"crosshair={crosshair}, flight={flight}, overhead slam={slam}.\n" +
            $"  In hand:  {modifier}+{lightning} thunder clap, {modifier}+{recall} storm line, " +
            $"{modifier}+{crosshair} pillars, {modifier}+{flight} God of Thunder.\n" +
            $"  Hammer away:  {modifier}+{lightning} chain lightning, {modifier}+{recall} cyclone, " +
            $"{modifier}+{crosshair} multi-angle barrage.\n" +
            $"  Flying:  {lightning} Heavenfall, {modifier}+{lightning} Thunder Spear, " +
            $"{modifier}+{recall} flight charge.\n" +
            $"  {flight}: tap to leap, hold to fly.\n" +
            $"  {slam}: hold on the ground to charge an overhead slam, release to land it.\n" +
            $"  {modifier}+{slam}: hold to summon the storm.";
    }

    /// <summary>
    /// The checks run in this order: disabled, active, tier lock, cooldown, charge. Only the first
    /// failing reason is reported.
    /// </summary>
    private string DescribeGodOfThunderReadiness(float worthinessLevel)
    {
        if (!config.EnableGodOfThunder.Value)
            return "disabled";
        if (godOfThunderAbility.IsActive)
            return $"active ({godOfThunderAbility.Remaining01 * 100f:0}% left)";
        if (config.EnableWorthinessTiers.Value &&
            !WorthinessTierPolicy.IsUnlockedAt("mjolnir.godofthunder", worthinessLevel))
            return "locked (needs worthiness 85)";
        if (!cooldowns.IsReady("mjolnir.godofthunder"))
            return $"cooling down ({cooldowns.GetRemaining("mjolnir.godofthunder"):0}s)";
        var minimumCharge = config.GodOfThunderMinimumCharge.Value;
        if (passives.Charge < minimumCharge)
            return $"needs charge ({passives.Charge:0}/{minimumCharge:0})";
        return "ready";
    }

    /// <summary>
    /// An active storm is reported before the environment check, so a later configuration change
    /// does not hide a running storm.
    /// </summary>
    private string DescribeSummonStormState(float worthinessLevel)
    {
        if (!config.EnableSummonStorm.Value)
            return "disabled";
        if (summonStormAbility.IsActive)
            return $"active ({summonStormAbility.RemainingSeconds:0}s left, forcing {weather.DescribeForcedEnvironment()})";
        var environment = config.SummonStormEnvironment.Value;
        if (!weather.IsEnvironmentAvailable(environment))
            return $"unavailable (no environment named '{environment}')";
        if (config.EnableWorthinessTiers.Value &&
            !WorthinessTierPolicy.IsUnlockedAt("mjolnir.summonstorm", worthinessLevel))
            return "locked (needs worthiness 60)";
        if (!cooldowns.IsReady("mjolnir.summonstorm"))
            return $"cooling down ({cooldowns.GetRemaining("mjolnir.summonstorm"):0}s)";
        var minimumCharge = config.SummonStormCharge.Value;
        if (passives.Charge < minimumCharge)
            return $"needs charge ({passives.Charge:0}/{minimumCharge:0})";
        return "ready";
    }

    /// <summary>
    /// Stops every power that could hold the hammer, then recovers the actor into the hand. The
    /// token is marked Stored before EquipItem and Held only if equipping succeeds.
    /// </summary>
    internal bool ForceRecoverToHand()
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return false;
        CancelLightningCharge();
        CancelPendingLightning();
        CancelGuarded(multiAngleBarrageAbility);
        CancelGuarded(largeEnemyComboAbility);
        StopFlight();
        CancelGroundSlam();
        RecoverActor(true);
        var token = MjolnirAbilityCommon.FindToken(player);
        if (token is null)
            return false;
        token.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
        if (!player.EquipItem(token, true))
            return false;
        token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
        return true;
    }

    internal bool ResetLocalBinding()
    {
        var player = Player.m_localPlayer;
        var token = player != null ? MjolnirAbilityCommon.FindToken(player) : null;
        if (token is null)
            return false;
        // Returns true only when an owner binding was present and removed.
        return token.m_customData.Remove("com.jalledex.valheimmjolnir.owner");
    }

    /// <summary>
    /// Force-cleans with HammerLost and unequips every hammer token. Registry pointers and the
    /// actor are cleared before the tokens are removed from the inventory, and then authority for
    /// the world is reset. The count of tokens found is returned.
    /// </summary>
    internal int ResetForWorldRespawn()
    {
        var player = Player.m_localPlayer;
        if (player == null || !player)
            return 0;
        ForceCleanupAbilities(AbilityCancelReason.HammerLost);
        var inventory = player.GetInventory();
        var candidates = new List<ItemDrop.ItemData>();
        foreach (var item in inventory.GetAllItems())
            if (MjolnirItemIdentity.IsMjolnir(item))
                candidates.Add(item);
        foreach (var item in candidates)
            player.UnequipItem(item, true);
        // Clear every cached world pointer before removing the local inventory tokens.
        activeRegistry.ResetForWorldRespawn();
        actor = null;
        tracking.ClearWorld();
        foreach (var item in candidates)
            if (inventory.ContainsItem(item))
                inventory.RemoveItem(item);
        authority.ResetCurrentWorld();
        heldActiveToken = false;
        storedTokenFrame = -1;
        storedTokenPresent = false;
        logger.LogWarning($"Manual world-hammer reset removed {candidates.Count} local inventory token(s).");
        return candidates.Count;
    }

    internal void CancelActiveAbilitiesForSettings()
    {
        foreach (var ability in abilities)
        {
            // Flight stops with authority transition and landing observation, so the player is
            // protected on the way down. All other abilities cancel one at a time through
            // CancelGuarded.
            if (ReferenceEquals(ability, flightAbility))
                Guarded("StopFlight", () => StopFlight(true, true));
            else
                CancelGuarded(ability);
        }
        Guarded("CancelRecall", () => { if (actor != null && actor.IsReturning) actor.CancelRecall(true, true); });
    }

    /// <summary>
    /// Cancels one ability in isolation and contains any plugin exception. A throw
    /// from one state owner must never prevent the remaining owners from releasing
    /// their own camera, movement, or input state.
    /// </summary>
    private void CancelGuarded(IMjolnirAbility ability, AbilityCancelReason reason = AbilityCancelReason.Manual)
    {
        try { ability.Cancel(Context(), reason); }
        catch (Exception e) { logger.LogWarning($"Mjolnir {ability.Id} threw while cancelling for {reason}: {e}"); }
    }

    /// <summary>
    /// Runs one cancel step and logs any exception, so the rest of the settings cancel still runs.
    /// </summary>
    private void Guarded(string step, Action action)
    {
        try { action(); }
        catch (Exception e) { logger.LogWarning($"Mjolnir {step} threw while cancelling for the settings menu: {e}"); }
    }

    internal void ApplyMeleeLightning(Character target, HitData hit)
    {
        // Applies only to non-ranged hits by the current player's hammer on a live target.
        if (hit.m_ranged || currentPlayer == null || target == null || !target) return;
        var attacker = hit.GetAttacker();
        var right = currentPlayer.RightItem;
        if (attacker != currentPlayer || right is null || !MjolnirItemIdentity.IsMjolnir(right)) return;
        var imbued = imbuement.IsImbued(right);
        // The imbued bonus is the configured damage times the global scaling multiplier. A hit
        // that is not imbued still draws a thinner bolt.
        if (imbued) hit.m_damage.m_lightning += config.ImbuedLightningDamage.Value * MjolnirDamageScaling.GetMultiplier(config);
        // A hit point of Vector3.zero is treated as missing, and the target's centre is used
        // instead.
        var impact = hit.m_point == Vector3.zero ? target.GetCenterPoint() : hit.m_point;
        var nozzle = MjolnirEffects.FindHammerEffectAnchor(currentPlayer.gameObject);
        MjolnirEffects.CreateLightningBolt(nozzle != null ? nozzle.position : currentPlayer.GetCenterPoint(), impact, config,
            imbued ? 0.75f : 0.45f);
    }

    private void EnsurePlayer(Player player)
    {
        // On a change of player every carried state is torn down, including guard energy,
        // imbuement and cooldowns. The actor is recovered unequipped when its owner differs, and
        // the stored-token cache is invalidated. Stale token states are then recovered and the
        // inventory normalised.
        if (currentPlayer != player)
        {
            CancelThrowCharge();
            CancelLightningCharge();
            CancelPendingLightning();
            summonAbility.CancelAndClear();
            CancelGuarded(multiAngleBarrageAbility, AbilityCancelReason.HammerLost);
            CancelGuarded(largeEnemyComboAbility, AbilityCancelReason.HammerLost);
            if (actor != null && actor.Owner != player)
                RecoverActor(false);
            StopFlight(observeLanding: false);
            CancelGroundSlam();
            // Stored ward energy is bound to one character's tool; carrying it across
            // a character change would let the next owner spend a stranger's buildup.
            guardAbility.ResetStoredEnergy();
            imbuement.Reset();
            cooldowns.ClearAll();
            storedTokenFrame = -1;
            currentPlayer = player;
            animationDriver = MjolnirAnimationDriver.GetOrCreate(player);
            weather.ResetValidation();
            var recoveredStates = MjolnirItemIdentity.RecoverStaleWorldStates(player.GetInventory());
            worthiness.NormalizeInventory(player);
            if (recoveredStates > 0)
                logger.LogWarning($"Recovered {recoveredStates} stale local Mjolnir state(s) from the inventory token.");
        }
        animationDriver ??= MjolnirAnimationDriver.GetOrCreate(player);
        weather.ValidateConfiguredEnvironment(config.SummonStormEnvironment.Value);

        // Normalisation also reruns every 2 seconds for the same player.
        if (Time.time >= nextInventoryAudit)
        {
            nextInventoryAudit = Time.time + 2f;
            worthiness.NormalizeInventory(player);
        }
    }

    private void TickThrowInput(Player player)
    {
        // Throw input is ignored while the passive sentry is active.
        if (sentry.IsActive)
        {
            return;
        }

        // While flying, this key steers the directional pull instead of throwing.
        if (flightAbility.Owner == player)
        {
            flightAbility.TickDirectionalPull(Context(player), player);
            return;
        }

        // The throw/recall press branches on state: an actor present toggles recall with a
        // debounce, a pending release queues a recall, no token asks the owner's client for a
        // reclaim, and otherwise a throw charge begins.
        if (input.IsDown(input.ThrowRecall))
        {
            CancelLightningCharge();
            if (actor != null)
            {
                CancelThrowCharge();
                if (Time.time >= nextRecallToggleTime)
                {
                    if (actor.IsReturning)
                        actor.CancelRecall(true, true);
                    else if (!MjolnirItemIdentity.PermitsUse(actor.Token, player))
                        ShowFailureAlert(player, "$msg_mjolnir_not_yours");
                    else if (worthiness.CanUse(player, actor.Token, false, true))
                        actor.BeginRecall(actor.DistanceToOwner >= config.LightningSummonDistance.Value, 0L);
                    nextRecallToggleTime = Time.time + 0.12f;
                }
            }
            else if (throwAbility.IsReleasePending)
            {
                throwAbility.RequestRecallAfterRelease();
            }
            else if (MjolnirAbilityCommon.FindToken(player) is null)
            {
                // Another client may legitimately own the physical hammer. Ask
                // for an owner-only return instead of failing locally.
                RequestReclaim(player);
            }
            else
            {
                throwAbility.Start(Context(player));
            }
        }

        // The recall keeps reading the held key every frame, and the throw ticks even on frames
        // without a press.
        if (actor != null && actor.IsReturning)
            actor.UpdateRecallHold(input.IsPressed(input.ThrowRecall));
        throwAbility.Tick(Context(player), Time.deltaTime);
    }

    /// <summary>
    /// Drives a running Lightning Step, or starts one on its key. Throw/recall cancels the step and
    /// is handled as a throw press in the same frame. True ends the frame.
    /// </summary>
    private bool TickLightningStep(Player player)
    {
        if (lightningStepAbility.IsActive)
        {
            if (input.IsDown(input.ThrowRecall))
            {
                lightningStepAbility.Cancel(Context(player), AbilityCancelReason.Manual);
                TickThrowInput(player);
                return true;
            }
            lightningStepAbility.Tick(Context(player), Time.deltaTime);
            return true;
        }
        if (!input.IsDown(input.LightningStep))
            return false;
        lightningStepAbility.Start(Context(player));
        return true;
    }

    /// <summary>
    /// Measures how long Flight has been held since the first pressed frame and lets
    /// InputGesturePolicy classify it against HoldSeconds. A release resets the start time.
    /// </summary>
    private bool IsFlightHeldLongEnough(Player player)
    {
        if (!input.IsPressed(input.Flight))
        {
            flightPressStarted = -1f;
            return false;
        }
        if (flightPressStarted < 0f)
            flightPressStarted = Time.time;
        return InputGesturePolicy.ClassifyHeld(Time.time - flightPressStarted, input.HoldSeconds) == InputGesture.Hold;
    }

    private static bool CanAcceptGameplayInput(Player player) =>
        player != null && player && !player.IsDead() && !MjolnirSettingsMenu.IsVisible && !Menu.IsVisible() && !InventoryGui.IsVisible() &&
        !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    internal void TriggerAutomaticLightning(Player player, ItemDrop.ItemData token, float normalizedCharge, Vector3 strikePoint) { }

    private void OnActorCaught(MjolnirWorldActor caught)
    {
        // Ignores catches from an actor this controller no longer tracks. The token is marked
        // Stored first and becomes Held only if the owner still has it, may use it and equips it.
        if (actor != caught) return;
        var owner = caught.Owner;
        var token = caught.Token;
        actor = null;
        activeRegistry.CompleteCatch(token, owner != null && owner ? owner.GetInventory() : null, owner);
        token.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
        if (owner != null && owner && owner.GetInventory().ContainsItem(token) && worthiness.CanUse(owner, token, true, false) && owner.EquipItem(token, true))
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
        tracking.ClearWorld();
    }

    private void OnActorLost(MjolnirWorldActor lost)
    {
        // A loss is handled only for the actor currently tracked. Losses of other actors are
        // ignored.
        if (ReferenceEquals(actor, lost))
        {
            actor = null;
            tracking.ClearWorld();
            logger.LogWarning("Mjolnir's physical actor was destroyed unexpectedly; authority marked the hammer unavailable for recovery.");
        }
    }

    private void OnActorEvent(MjolnirActorEvent actorEvent)
    {
        var player = currentPlayer;
        if (player is null || !player)
            return;
        // Only the emergency-recovered event shows a message, keyed by the event's sequence.
        if (actorEvent.Type == MjolnirActorEventType.EmergencyRecovered)
            messages.Show(player, "$msg_mjolnir_recovered", actorEvent.Sequence, 0f);
    }

    private void RecoverActor(bool equip)
    {
        // The field is cleared before RecoverNow runs. Any catch or loss callback fired during
        // recovery therefore finds that actor no longer tracked and does nothing.
        if (actor == null) return;
        var previous = actor;
        actor = null;
        previous.RecoverNow(equip);
        tracking.ClearWorld();
    }

    /// <summary>
    /// Summon returns and recalls draw from separate counters.
    /// </summary>
    private long NextReturnSequence(bool summon) => summon ? ++summonSequence : ++recallSequence;
}
