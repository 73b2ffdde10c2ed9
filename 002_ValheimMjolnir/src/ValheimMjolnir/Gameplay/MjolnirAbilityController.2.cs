/*
 * Drives the local player's hammer powers once per frame. Tick picks the local player and cleans
 * up only once while that player is absent or dead. It rebinds state when the player changes, then
 * runs the passive, sentry, status and per-ability ticks. Last, it routes input through a priority
 * chain in which any branch that returns blocks every later branch. Abilities share one
 * MjolnirAbilityContext, which Context refreshes with the player, held item, world actor and
 * arbitrated hammer and ability state; they call back through IMjolnirAbilityHost for the actor,
 * sequence numbers and touchdown protection. The same instance feeds the HUD panels, answers
 * damage and hotbar hooks, and serves diagnostic and recovery commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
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
using ValheimMjolnir.Items;
using ValheimMjolnir.UI;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Host members are implemented explicitly, so abilities reach them only through
    /// IMjolnirAbilityHost while other callers use the internal surface. The static Current refers
    /// to the most recently constructed instance until that instance is disposed.
    /// </summary>
    internal sealed class MjolnirAbilityController : IDisposable, IMjolnirAbilityHost
    {
        private readonly MjolnirConfig config;
        private readonly InputBindingService input;
        private readonly ManualLogSource logger;
        private readonly MjolnirWorthinessService worthiness;
        private readonly MjolnirActiveRegistry activeRegistry;
        private readonly MjolnirAuthorityGateway authority;
        /// <summary>
        /// Created here rather than injected, and emptied by ForceCleanupAbilities. Abilities
        /// receive it through the shared context.
        /// </summary>
        private readonly MjolnirConductorRegistry conductors = new MjolnirConductorRegistry();
        private readonly MjolnirMessageService messages;
        private readonly MjolnirHudPresenter hud;
        private readonly MjolnirAbilityHudPresenter abilityHud;
        private readonly MjolnirUnlockNotifier unlocks;
        private readonly MjolnirTrackingPresenter tracking;
        private readonly MjolnirStatusEffectPresenter statusEffects;
        private readonly MjolnirStaminaService stamina;
        private readonly MjolnirCooldownService cooldowns;
        private readonly MjolnirImpactService impact;
        private readonly MjolnirEmpowermentService empowerment;
        private readonly MjolnirAbilityContext abilityContext;
        private readonly GodOfThunderAbility godOfThunderAbility;
        private readonly SummonStormAbility summonStormAbility;
        private readonly MjolnirWeatherService weather;
        private readonly ThrowAbility throwAbility = new ThrowAbility();
        private readonly GroundSlamAbility groundSlamAbility = new GroundSlamAbility();
        private readonly LightningAbility lightningAbility;
        private readonly CrosshairControlAbility crosshairControlAbility = new CrosshairControlAbility();
        private readonly FlightAbility flightAbility;
        private readonly SummonAbility summonAbility = new SummonAbility();
        private readonly ThunderClapAbility thunderClapAbility = new ThunderClapAbility();
        private readonly OverheadSlamAbility overheadSlamAbility = new OverheadSlamAbility();
        private readonly StormLineAbility stormLineAbility = new StormLineAbility();
        private readonly CycloneAbility cycloneAbility = new CycloneAbility();
        private readonly ImbuementController imbuement;
        private readonly MjolnirPassiveController passives;
        private readonly MjolnirSentryController sentry;
        private readonly SentryPowerController sentryPowers;
        private readonly LargeEnemyComboAbility largeEnemyComboAbility = new LargeEnemyComboAbility();
        private readonly MultiAngleBarrageAbility multiAngleBarrageAbility = new MultiAngleBarrageAbility();
        private readonly ChainLightningAbility chainLightningAbility = new ChainLightningAbility();
        private readonly LightningPillarAbility lightningPillarAbility = new LightningPillarAbility();
        private readonly GroundedLightningRodAbility groundedLightningRodAbility =
            new GroundedLightningRodAbility();
        private readonly AssistedLeapAbility assistedLeapAbility = new AssistedLeapAbility();
        private readonly FlightChargeAbility flightChargeAbility = new FlightChargeAbility();
        private readonly LightningStepAbility lightningStepAbility = new LightningStepAbility();
        private readonly HeavenfallAbility heavenfallAbility = new HeavenfallAbility();
        private readonly ThunderSpearAbility thunderSpearAbility = new ThunderSpearAbility();
        private readonly GodBlastAbility godBlastAbility = new GodBlastAbility();
        private readonly GuardAbility guardAbility = new GuardAbility();
        /// <summary>
        /// ForceCleanupAbilities and CancelActiveAbilitiesForSettings walk this array, so its order
        /// is the order in which abilities are cleaned up or cancelled.
        /// </summary>
        private readonly IMjolnirAbility[] abilities;
        /// <summary>
        /// One slot per claim written by ObserveAbilityState, indices 0 to 11. The array is reused
        /// on every observation to avoid allocation, so its length must match the highest index
        /// written there.
        /// </summary>
        private readonly MjolnirAbilityState[] occupancyClaims =
            new MjolnirAbilityState[12];
        /// <summary>
        /// Holds one reading per id in CooldownDisplayOrder, rebuilt in place every HUD frame.
        /// </summary>
        private readonly CooldownReading[] cooldownCandidates =
            new CooldownReading[CooldownDisplayOrder.Length];
        /// <summary>
        /// Output buffer for HudCooldownPolicy.Select. cooldownDurations is indexed by the same
        /// slot numbers, so both arrays keep the same length.
        /// </summary>
        private readonly CooldownReading[] cooldownRows =
            new CooldownReading[5];
        private readonly float[] cooldownDurations =
            new float[5];
        /// <summary>
        /// Cached once from the worthiness service so unlocks.Tick gets the same delegate every
        /// frame instead of a new method-group conversion.
        /// </summary>
        private readonly Func<Player, WorthinessTier> resolveTier;
        /// <summary>
        /// Seconds between reclaim announcements. A RequestReclaim call inside this window returns
        /// false without announcing anything.
        /// </summary>
        private const float ReclaimRequestCooldown = 2f;
        /// <summary>
        /// Layer mask for the StrikeGround raycast, computed once because LayerMask.GetMask
        /// resolves layer names at runtime.
        /// </summary>
        private static readonly int FieldArcGroundLayers =
            LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
        /// <summary>
        /// Candidate order for the cooldown rows. TickCooldownRows reads the remaining time for
        /// every id here and lets HudCooldownPolicy choose which of them fill the limited HUD
        /// slots.
        /// </summary>
        private static readonly string[] CooldownDisplayOrder =
            {
                "mjolnir.overheadslam", "mjolnir.thunderclap",
                "mjolnir.stormline", "mjolnir.lightning",
                "mjolnir.chainlightning", "mjolnir.cyclone",
                "mjolnir.multianglebarrage", "mjolnir.lightningpillar", "mjolnir.groundedlightningrod",
                "mjolnir.assistedleap", "mjolnir.flightcharge",
                "mjolnir.lightningstep", "mjolnir.heavenfall",
                "mjolnir.thunderspear", "mjolnir.godofthunder",
                "mjolnir.godblast", "mjolnir.summonstorm"
            };

        /// <summary>
        /// The world hammer this controller is responsible for. Abilities replace it through the
        /// host property, and it is cleared on catch, loss, recovery, reset or when its owner no
        /// longer matches the local player.
        /// </summary>
        private MjolnirWorldActor actor;
        private MjolnirAnimationDriver animationDriver;
        private Player currentPlayer;
        /// <summary>
        /// Time before which RequestReclaim refuses to announce again.
        /// </summary>
        private float nextReclaimRequestTime;
        /// <summary>
        /// Set together with groundSlamProtectionUntil by BeginTouchdownProtection.
        /// ProtectsFromFlightFallDamage honours the pair only for this player and only until the
        /// stored time.
        /// </summary>
        private Player groundSlamTouchdownOwner;
        private float groundSlamProtectionUntil;
        /// <summary>
        /// Whether last frame's right hand held an active hammer. TickUnequipWatch compares it with
        /// this frame to detect the moment the hammer leaves the hand.
        /// </summary>
        private bool heldActiveToken;
        /// <summary>
        /// Latch so the absent-or-dead cleanup in Tick runs once per absence and not every frame;
        /// it is cleared as soon as a live player is seen again.
        /// </summary>
        private bool deadStateCleaned;
        /// <summary>
        /// Last frame's teleport flag, used to fire cleanup only on the frame teleporting begins.
        /// </summary>
        private bool wasTeleporting;
        /// <summary>
        /// Time the flight key went down, or -1 while it is up. IsFlightHeldLongEnough measures
        /// hold length from it.
        /// </summary>
        private float flightPressStarted = -1f;
        /// <summary>
        /// Throttle timestamp shared with abilities through the host NextChargeArcAt property.
        /// </summary>
        private float nextLightningChargeEffect;
        /// <summary>
        /// OverlapSphereNonAlloc fills at most 48 colliders into this buffer. Further overlaps are
        /// ignored, so in a crowded area the nearest hostile may be missed.
        /// </summary>
        private readonly Collider[] fieldArcOverlaps = new Collider[48];
        private float nextFieldArcAt;
        private float nextInventoryAudit;
        /// <summary>
        /// Debounce for the recall toggle in TickThrowInput, pushed 0.12 seconds forward after each
        /// toggle attempt.
        /// </summary>
        private float nextRecallToggleTime;
        /// <summary>
        /// Frame number for which storedTokenPresent is valid; -1 forces the next HasStoredToken
        /// call to search the inventory again.
        /// </summary>
        private int storedTokenFrame = -1;
        private bool storedTokenPresent;
        /// <summary>
        /// Counters are pre-incremented, so the first issued value is 1 and 0 can mean no sequence.
        /// summonSequence feeds both summon returns and BeginAbilitySequence, recallSequence feeds
        /// the other returns, and currentAbilitySequence keeps the last begun value until
        /// EndAbilitySequence zeroes it.
        /// </summary>
        private long throwSequence;
        private long recallSequence;
        private long summonSequence;
        private long currentAbilitySequence;

        /// <summary>
        /// Construction order matters: passives exist before the God of Thunder and storm abilities
        /// that take them, weather exists before the storm, and lightning and flight wrap the
        /// already-built throw and lightning. The context is created last because it needs every
        /// service and this host. Current is assigned only at the end.
        /// </summary>
        internal MjolnirAbilityController(
            MjolnirConfig config,
            InputBindingService input,
            ManualLogSource logger,
            MjolnirWorthinessService worthiness,
            MjolnirActiveRegistry activeRegistry,
            MjolnirAuthorityGateway authority)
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
            // Taken after the worthiness field is set; the same delegate is reused on every
            // unlocks tick.
            resolveTier = worthiness.GatingTier;
            tracking = new MjolnirTrackingPresenter(config);
            statusEffects = new MjolnirStatusEffectPresenter(config, logger);
            messages = new MjolnirMessageService(config);
            imbuement = new ImbuementController(config);
            passives = new MjolnirPassiveController(config);
            sentry = new MjolnirSentryController(config, logger);
            sentryPowers = new SentryPowerController(config, logger);
            godOfThunderAbility = new GodOfThunderAbility(passives);
            weather = new MjolnirWeatherService(logger);
            summonStormAbility = new SummonStormAbility(passives, weather);
            // The passive drop must stand down exactly while a storm is running.
            passives.SummonedStormActive = () => summonStormAbility.IsSummonedStormActive;
            // Empowerment reads God of Thunder activity lazily through a lambda, so it follows the
            // ability without being told each time it starts or ends.
            empowerment = new MjolnirEmpowermentService(
                config,
                () => godOfThunderAbility.IsActive);
            stamina = new MjolnirStaminaService(config);
            cooldowns = new MjolnirCooldownService();
            // Actor and player are passed as lambdas because both are null now and change over the
            // controller's life; the impact service reads their current values whenever it needs
            // them.
            impact = new MjolnirImpactService(config, logger, worthiness, () => actor, () => currentPlayer,
                () => passives.MarkSelfGenerated());
            // LightningAbility composes the throw and imbuement, and FlightAbility composes throw
            // and lightning, so these two lines must follow the fields they wrap.
            lightningAbility = new LightningAbility(throwAbility, imbuement);
            flightAbility = new FlightAbility(throwAbility, lightningAbility);
            abilities = new IMjolnirAbility[]
            {
                throwAbility, lightningAbility, summonAbility,
                crosshairControlAbility, thunderClapAbility,
                overheadSlamAbility, stormLineAbility, cycloneAbility,
                largeEnemyComboAbility, multiAngleBarrageAbility,
                chainLightningAbility, lightningPillarAbility, groundedLightningRodAbility,
                assistedLeapAbility, flightChargeAbility,
                lightningStepAbility, heavenfallAbility,
                thunderSpearAbility, godOfThunderAbility, godBlastAbility,
                summonStormAbility, groundSlamAbility, flightAbility, guardAbility
            };
            // Empowerment is injected by property after construction, so every service that scales
            // damage, stamina cost or cooldowns shares this one empowerment state.
            stamina.Empowerment = empowerment;
            cooldowns.Empowerment = empowerment;
            impact.Empowerment = empowerment;
            passives.Empowerment = empowerment;
            // God Blast draws extra power from Guard by draining its stored energy as a 0–1
            // fraction of the guard cap.
            SetGodBlastExternalEmpowermentConsumer(
                () => ConsumeGuardStoredEnergyNormalized());

            abilityContext = new MjolnirAbilityContext(
                config, input, logger, worthiness, activeRegistry, authority,
                stamina, cooldowns, impact, conductors, messages, this);
            // Published last, so static callers never see a partly constructed controller.
            Current = this;
        }

        /// <summary>
        /// Abilities both read and replace the world actor through this property; controller code
        /// reads and clears the same field.
        /// </summary>
        MjolnirWorldActor IMjolnirAbilityHost.Actor { get => actor; set => actor = value; }

        internal static MjolnirAbilityController Current { get; private set; }
        /// <summary>
        /// True while any of the six listed abilities is building a charge. Other abilities do not
        /// count here.
        /// </summary>
        internal bool IsCharging =>
            throwAbility.IsCharging || godBlastAbility.IsCharging ||
            summonStormAbility.IsCharging || overheadSlamAbility.IsCharging ||
            thunderClapAbility.IsCharging || lightningAbility.IsCharging;

        /// <summary>
        /// Fixed-step hook for Lightning Step. It returns false without ticking when the step
        /// belongs to another player or none, so the caller learns whether anything was driven.
        /// </summary>
        internal bool DriveLightningStepMotion(Player player, float fixedDeltaTime)
        {
            if (lightningStepAbility.Owner != player) return false;
            lightningStepAbility.FixedTick(Context(player), fixedDeltaTime);
            return true;
        }

        /// <summary>
        /// Decides whether a number-key press is claimed by a hammer shortcut instead of using a
        /// hotbar item. Only the local player who can accept input qualifies. For example, God
        /// Blast bound to Alpha3 and pressed while an active hammer is in hand suppresses slot 3.
        /// The grounded rod shortcut instead requires a world actor owned by this player.
        /// </summary>
        internal bool ShouldSuppressHotbarUse(Player player, int slot)
        {
            // The implicit bool check also rejects a destroyed Unity object, which a plain null
            // comparison would not catch.
            if (player == null || !player || player != Player.m_localPlayer
                || !MjolnirAbilityCommon.CanAcceptGameplayInput(player)) return false;
            var right = player.RightItem;
            bool heldMjolnir = right != null
                && MjolnirItemIdentity.IsMjolnir(right)
                && activeRegistry.IsActive(right);
            bool fieldApparatus = actor != null && actor && actor.Owner == player;
            bool suppress =
                (MatchesHotbarSlot(config.GodBlastKey.Value, slot)
                    && config.EnableGodBlast.Value && heldMjolnir)
                || (MatchesHotbarSlot(config.GroundedLightningRodKey.Value, slot)
                    && config.EnableGroundedLightningRod.Value && fieldApparatus)
                || (MatchesHotbarSlot(config.LightningStepKey.Value, slot)
                    && config.EnableLightningStep.Value && heldMjolnir)
                || (MatchesHotbarSlot(config.GuardKey.Value, slot)
                    && config.EnableGuard.Value && heldMjolnir);
            if (suppress && config.VerboseLogging.Value)
                logger.LogInfo("Mjolnir consumed expansion shortcut for hotbar slot " + slot
                    + "; vanilla item use was suppressed.");
            return suppress;
        }

        /// <summary>
        /// Slots 1 to 8 map to the top-row digit keys and any other slot maps to KeyCode.None. A
        /// match also needs the shortcut to be down through the input service, which covers its
        /// modifiers.
        /// </summary>
        private bool MatchesHotbarSlot(KeyboardShortcut shortcut, int slot)
        {
            KeyCode key = slot == 1 ? KeyCode.Alpha1 : slot == 2 ? KeyCode.Alpha2
                : slot == 3 ? KeyCode.Alpha3 : slot == 4 ? KeyCode.Alpha4
                : slot == 5 ? KeyCode.Alpha5 : slot == 6 ? KeyCode.Alpha6
                : slot == 7 ? KeyCode.Alpha7 : slot == 8 ? KeyCode.Alpha8 : KeyCode.None;
            return shortcut.MainKey == key && input.IsShortcutDown(shortcut);
        }

        /// <summary>
        /// Resolves the player as argument, then currentPlayer, then the local player. It refreshes
        /// the one shared context in place and returns it, so a context obtained earlier is
        /// overwritten by the next call and should not be held across calls.
        /// </summary>
        private MjolnirAbilityContext Context(Player player = null)
        {
            Player resolved = player ?? currentPlayer ?? Player.m_localPlayer;
            bool hasPlayer = resolved != null && resolved;
            var right = hasPlayer ? resolved.RightItem : null;
            abilityContext.Refresh(
                hasPlayer ? resolved : null, right, actor, animationDriver,
                new MjolnirAggregateState(
                    ObserveHammerState(hasPlayer ? resolved : null, right),
                    ObserveAbilityState()),
                hasPlayer && MjolnirAbilityCommon.CanAcceptGameplayInput(resolved));
            return abilityContext;
        }

        /// <summary>
        /// Precedence: a live world actor wins, then an active hammer in hand (release pending
        /// beats charging beats held), then a world snapshot in the registry, then a hammer in the
        /// inventory. Only when none applies is it not equipped.
        /// </summary>
        private MjolnirHammerState ObserveHammerState(Player player, ItemDrop.ItemData token)
        {
            if (actor != null && actor)
                return HammerStateProjection.FromLogicalState(actor.LogicalState);
            if (token != null && MjolnirItemIdentity.IsMjolnir(token) && activeRegistry.IsActive(token))
                return throwAbility.IsReleasePending
                    ? MjolnirHammerState.ReleasePending
                    : throwAbility.IsCharging ? MjolnirHammerState.Charging : MjolnirHammerState.Held;
            if (activeRegistry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot))
                return HammerStateProjection.FromLogicalState(snapshot.State);
            return HasStoredToken(player) ? MjolnirHammerState.Stored : MjolnirHammerState.NotEquipped;
        }

        /// <summary>
        /// Caches the inventory search per frame, so several callers in one frame trigger at most
        /// one FindToken. The cache is keyed only on the frame number, which is why EnsurePlayer
        /// resets storedTokenFrame on a player change.
        /// </summary>
        private bool HasStoredToken(Player player)
        {
            if (player == null || !player) return false;
            int frame = Time.frameCount;
            if (storedTokenFrame == frame) return storedTokenPresent;
            storedTokenFrame = frame;
            storedTokenPresent = MjolnirAbilityCommon.FindToken(player) != null;
            return storedTokenPresent;
        }

        /// <summary>
        /// Trail effects and ground arcs run only while some ability claims occupancy; with no
        /// active ability nothing is emitted.
        /// </summary>
        private void TickAbilityLightning(Player player)
        {
            if (ObserveAbilityState() == MjolnirAbilityState.None) return;
            MjolnirLightningTrailEmitter.DriveAbility(player, config, 2.8f);
            TickFieldGroundArc(player);
        }

        /// <summary>
        /// Arcs require the setting, a grounded player and an elapsed timer. The interval is
        /// floored at 0.2 seconds, so a configured 0.05 still waits 0.2 seconds between arcs.
        /// </summary>
        private void TickFieldGroundArc(Player player)
        {
            if (!config.LightningTrailGroundArcsEnabled.Value
                || !player.IsOnGround() || Time.time < nextFieldArcAt) return;
            // The timer advances before the emitter and origin checks, so a frame that finds no
            // strike origin still waits the full interval before trying again.
            nextFieldArcAt = Time.time
                + Mathf.Max(0.2f, config.LightningTrailGroundArcInterval.Value);
            var emitter = player.GetComponent<MjolnirLightningTrailEmitter>();
            if (emitter == null || !emitter.TryGetStrikeOrigin(out Vector3 origin)) return;
            // A living target is a better contact than the heel: jumping
            // cannot be the only way to land a strike on an enemy.
            if (TryStrikeNearbyEnemy(player, origin)) return;
            StrikeGround(player, origin);
        }

        /// <summary>
        /// Snaps the strongest field arc to a hostile inside its reach,
        /// as a bolt that connects origin to wound.
        /// </summary>
        private bool TryStrikeNearbyEnemy(Player player, Vector3 origin)
        {
            // Picks the hostile whose center point is closest to the origin by squared distance.
            // Several colliders of one character just compare the same center again.
            float radius = config.LightningTrailGroundArcRadius.Value;
            int found = Physics.OverlapSphereNonAlloc(
                origin, radius, fieldArcOverlaps, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            Character nearest = null;
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                Collider collider = fieldArcOverlaps[i];
                if (collider == null || !collider) continue;
                var character = collider.GetComponentInParent<Character>();
                if (character == null || !character
                    || !MjolnirAbilityCommon.IsHostile(player, character)) continue;
                float sqr = Vector3.SqrMagnitude(character.GetCenterPoint() - origin);
                if (sqr >= nearestSqr) continue;
                nearestSqr = sqr;
                nearest = character;
            }
            // With no hostile in reach the caller falls back to a ground strike.
            if (nearest == null) return false;

            Vector3 strikePoint = nearest.GetCenterPoint();
            // Only the nearest hostile is tested. If that one is blocked, no farther hostile is
            // tried and the caller strikes the ground instead.
            if (!impact.HasLightningLineOfEffect(origin, strikePoint, nearest, true, player))
                return false;
            MjolnirEffects.DrawFieldStrike(player, origin, strikePoint, config);

            // The bolt is drawn even when the configured damage is zero or below; only the damage
            // call is skipped.
            float damage = config.LightningTrailGroundArcDamage.Value;
            if (damage > 0f)
                impact.DamageCharacter(player, nearest, strikePoint, damage, 0f, 0f, true, 0f, true);
            return true;
        }

        /// <summary>
        /// A spark biting the ground still earns its reach. The far end
        /// stays almost where the hand is and clear of the feet.
        /// </summary>
        private void StrikeGround(Player player, Vector3 origin)
        {
            // insideUnitSphere gives an offset of up to 1.6 m, and flattening y leaves a
            // horizontal spread no wider than that. The ray starts 0.5 m above origin height and
            // runs 6 m down, so ground down to 5.5 m below the origin can be hit; a miss draws
            // nothing.
            Vector3 aim = origin + UnityEngine.Random.insideUnitSphere * 1.6f;
            aim.y = origin.y;
            if (!Physics.Raycast(aim + Vector3.up * 0.5f, Vector3.down,
                out RaycastHit hit, 6f, FieldArcGroundLayers,
                QueryTriggerInteraction.Ignore)) return;

            MjolnirEffects.DrawFieldStrike(player, origin, hit.point, config);
        }

        /// <summary>
        /// Each slot holds one claim or None. Slot 2 folds flight, flight charge and Heavenfall
        /// into Flight, and slot 4 folds combo and barrage together. Lightning reports charging
        /// before busy, and God Blast reports charging before discharging. AbilityOccupancyPolicy
        /// reduces the twelve claims to one state.
        /// </summary>
        private MjolnirAbilityState ObserveAbilityState()
        {
            occupancyClaims[0] = groundSlamAbility.IsActive
                ? MjolnirAbilityState.GroundSlam : MjolnirAbilityState.None;
            occupancyClaims[1] = lightningStepAbility.IsActive
                ? MjolnirAbilityState.LightningStep : MjolnirAbilityState.None;
            occupancyClaims[2] = flightAbility.IsActive || flightChargeAbility.IsActive
                || heavenfallAbility.IsActive
                ? MjolnirAbilityState.Flight : MjolnirAbilityState.None;
            occupancyClaims[3] = cycloneAbility.IsActive
                ? MjolnirAbilityState.Cyclone : MjolnirAbilityState.None;
            occupancyClaims[4] = largeEnemyComboAbility.IsActive
                || multiAngleBarrageAbility.IsActive
                ? MjolnirAbilityState.LargeEnemyCombo : MjolnirAbilityState.None;
            occupancyClaims[5] = groundedLightningRodAbility.IsActive
                ? MjolnirAbilityState.GroundedLightningRod : MjolnirAbilityState.None;
            occupancyClaims[6] = crosshairControlAbility.OwnsHammer(actor)
                ? MjolnirAbilityState.CrosshairControl : MjolnirAbilityState.None;
            occupancyClaims[7] = thunderClapAbility.IsCharging
                ? MjolnirAbilityState.ThunderCharge : MjolnirAbilityState.None;
            occupancyClaims[8] = overheadSlamAbility.IsActive
                ? MjolnirAbilityState.Slam : MjolnirAbilityState.None;
            occupancyClaims[9] = lightningAbility.IsCharging
                ? MjolnirAbilityState.LightningCharge
                : lightningAbility.IsBusy ? MjolnirAbilityState.Lightning
                : MjolnirAbilityState.None;
            occupancyClaims[10] = godBlastAbility.IsCharging
                ? MjolnirAbilityState.GodBlastCharge
                : godBlastAbility.IsDischarging ? MjolnirAbilityState.GodBlast
                : MjolnirAbilityState.None;
            occupancyClaims[11] = guardAbility.IsActive
                ? MjolnirAbilityState.Guard : MjolnirAbilityState.None;
            return AbilityOccupancyPolicy.Resolve(occupancyClaims);
        }

        MjolnirHudPresenter IMjolnirAbilityHost.Hud => hud;
        MjolnirAnimationDriver IMjolnirAbilityHost.Animation => animationDriver;
        Player IMjolnirAbilityHost.FlightOwner => flightAbility.Owner;
        /// <summary>
        /// Creates the animation driver lazily and keeps it for later calls; EnsurePlayer replaces
        /// it when the player changes.
        /// </summary>
        MjolnirAnimationDriver IMjolnirAbilityHost.EnsureAnimation(Player player)
        {
            return animationDriver ?? (animationDriver = MjolnirAnimationDriver.GetOrCreate(player));
        }
        Player IMjolnirAbilityHost.CurrentPlayer => currentPlayer;

        /// <summary>
        /// On a barrage handoff the barrage stops before the combo starts. The combo receives the
        /// inverse flag as its first boolean, so a direct start and a handoff are distinguished in
        /// both arguments.
        /// </summary>
        AbilityStartResult IMjolnirAbilityHost.TryStartLargeEnemyCombo(
            MjolnirAbilityContext context, Character target, bool fromBarrageHandoff)
        {
            // A stream is what opens the combo on a held target, so that
            // handoff releases the beam first; a deliberate tap leaves a
            // live stream alone.
            if (fromBarrageHandoff)
                multiAngleBarrageAbility.StopForHandoff(context);
            return largeEnemyComboAbility.StartForLockedTarget(
                context, target, !fromBarrageHandoff, fromBarrageHandoff);
        }
        void IMjolnirAbilityHost.ClearWorldTracking() => tracking.ClearWorld();
        /// <summary>
        /// Pre-increment, so the first throw sequence is 1.
        /// </summary>
        long IMjolnirAbilityHost.NextThrowSequence() => ++throwSequence;
        long IMjolnirAbilityHost.NextReturnSequence(bool summon) => NextReturnSequence(summon);
        void IMjolnirAbilityHost.StopFlight(bool transitionAuthority, bool observeLanding)
        {
            StopFlight(transitionAuthority, observeLanding);
        }
        /// <summary>
        /// Defaults let internal callers stop flight with authority transition on and landing
        /// observation off; the input-blocked, finished and settings paths ask for landing
        /// observation explicitly.
        /// </summary>
        private void StopFlight(bool transitionAuthority = true, bool observeLanding = false)
        {
            flightAbility.Stop(Context(), transitionAuthority, observeLanding);
        }
        void IMjolnirAbilityHost.NotifyActorCaught(MjolnirWorldActor caught) => OnActorCaught(caught);
        void IMjolnirAbilityHost.NotifyActorLost(MjolnirWorldActor lost) => OnActorLost(lost);
        void IMjolnirAbilityHost.NotifyActorEvent(MjolnirActorEvent actorEvent) => OnActorEvent(actorEvent);
        /// <summary>
        /// Backed by a controller field so the charge-arc throttle survives across abilities and
        /// context refreshes.
        /// </summary>
        float IMjolnirAbilityHost.NextChargeArcAt
        {
            get => nextLightningChargeEffect;
            set => nextLightningChargeEffect = value;
        }
        /// <summary>
        /// The window is absolute game time, e.g. 1.5 seconds at Time.time 100 protects until 101.5
        /// inclusive, and only for this player.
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
        /// Draws from the same counter as summon returns, so ability sequences and summon sequences
        /// never repeat each other's numbers.
        /// </summary>
        long IMjolnirAbilityHost.BeginAbilitySequence() => currentAbilitySequence = ++summonSequence;
        void IMjolnirAbilityHost.EndAbilitySequence() => currentAbilitySequence = 0L;

        /// <summary>
        /// The cancel helpers use the default Context resolution, so they act on currentPlayer or
        /// the local player.
        /// </summary>
        private void CancelThrowCharge()
        {
            throwAbility.Cancel(Context(), AbilityCancelReason.Manual);
        }

        private void CancelGroundSlam()
        {
            groundSlamAbility.Cancel(Context(), AbilityCancelReason.Manual);
        }

        private void CancelLightningCharge()
        {
            lightningAbility.CancelCharge(Context());
        }

        private void CancelPendingLightning()
        {
            lightningAbility.CancelPending(Context());
        }

        internal MjolnirConfig Config => config;
        internal MjolnirPassiveController Passives => passives;
        /// <summary>
        /// Recomputed on each read rather than cached.
        /// </summary>
        internal MjolnirAbilityState ActiveAbilityState => ObserveAbilityState();
        internal MjolnirEmpowermentService Empowerment => empowerment;
        internal bool IsGodOfThunderActive => godOfThunderAbility.IsActive;

        internal void SetGodBlastExternalEmpowermentConsumer(Func<float> consumer)
        {
            godBlastAbility.SetExternalEmpowermentConsumer(consumer);
        }

        /// <summary>
        /// Forwards to God Blast only for the local, current player, only for hits that do not come
        /// from the player and that carry positive total damage.
        /// </summary>
        internal void NotifyIncomingDamage(Player player, HitData hit)
        {
            if (player != currentPlayer || player != Player.m_localPlayer
                || hit.GetAttacker() == (Character)player || hit.m_damage.GetTotalDamage() <= 0f)
                return;
            godBlastAbility.NotifyIncomingDamage(Context(player));
        }

        internal float GodOfThunderRemaining01 => godOfThunderAbility.Remaining01;

        internal Player FlightOwner => flightAbility.Owner;
        /// <summary>
        /// Fall damage is waived while flying, while ground slamming, inside the touchdown window
        /// after a ground slam, or while the landing observer protects the player.
        /// </summary>
        internal bool ProtectsFromFlightFallDamage(Player player)
        {
            return flightAbility.Owner == player || groundSlamAbility.Owner == player
                || (groundSlamTouchdownOwner == player
                    && Time.time <= groundSlamProtectionUntil)
                || MjolnirFlightLandingObserver.IsProtecting(player);
        }

        internal bool TryGuardIncomingDamage(Player player, HitData hit) =>
            guardAbility.TryGuard(Context(player), player, hit);
        internal float ConsumeGuardStoredEnergy() => guardAbility.ConsumeStoredEnergy();
        internal float GuardStoredEnergy => guardAbility.StoredEnergy;
        /// <summary>
        /// Converts whatever Guard hands over into a fraction of the cap. For a cap of 50, 30
        /// energy gives 0.6 and 80 clamps to 1. The cap is floored at 0.01 so a zero setting cannot
        /// divide by zero.
        /// </summary>
        internal float ConsumeGuardStoredEnergyNormalized()
        {
            float cap = Mathf.Max(0.01f, config.GuardChargeCap.Value);
            return Mathf.Clamp01(guardAbility.ConsumeStoredEnergy() / cap);
        }

        /// <summary>
        /// Stored guard energy is reset only for the listed reasons where the hammer or session is
        /// gone; other reasons keep it. One context serves every ability, and each ForceCleanup is
        /// isolated so a throwing ability does not stop the rest from cleaning up.
        /// </summary>
        private void ForceCleanupAbilities(AbilityCancelReason reason)
        {
            if (reason is AbilityCancelReason.HammerLost or AbilityCancelReason.Unequipped
                or AbilityCancelReason.PlayerDeath or AbilityCancelReason.Teleport
                or AbilityCancelReason.WorldUnload or AbilityCancelReason.ModDisabled)
                guardAbility.ResetStoredEnergy();

            var context = Context();
            foreach (IMjolnirAbility ability in abilities)
            {
                try
                {
                    ability.ForceCleanup(context);
                }
                catch (Exception exception)
                {
                    logger.LogWarning("Mjolnir " + ability.Id
                        + " force cleanup threw during " + reason + ": " + exception);
                }
            }
            // Shared services are cleared after the per-ability loop, so abilities can still use
            // drains and conductors while they clean up.
            stamina.StopAllDrains();
            conductors.Clear();
            sentryPowers.Cancel(reason, sentry);
        }

        /// <summary>
        /// Fires on the frame the active hammer leaves the hand, but only while the hammer is not
        /// in the world: no actor, no active throw and no world snapshot. A throw therefore does
        /// not count as unequipping.
        /// </summary>
        private void TickUnequipWatch(Player player)
        {
            var right = player.RightItem;
            bool activeNow = right != null
                && MjolnirItemIdentity.IsMjolnir(right)
                && activeRegistry.IsActive(right);
            if (heldActiveToken && !activeNow && actor == null && !throwAbility.IsActive
                && !activeRegistry.TryGetWorldSnapshot(out _))
            {
                logger.LogDebug("Mjolnir was unequipped; cancelling every ability that needed it in hand.");
                ForceCleanupAbilities(AbilityCancelReason.Unequipped);
            }
            // Updated every frame, so the cleanup fires once per falling edge.
            heldActiveToken = activeNow;
        }

        /// <summary>
        /// Cleanup runs only on the first frame of a teleport, not for its whole duration.
        /// </summary>
        private void TickTeleportWatch(Player player)
        {
            bool teleporting = player.IsTeleporting();
            if (teleporting && !wasTeleporting)
            {
                logger.LogDebug("Mjolnir owner started teleporting; cancelling every ability.");
                ForceCleanupAbilities(AbilityCancelReason.Teleport);
            }
            wasTeleporting = teleporting;
        }

        /// <summary>
        /// The gating tier is refreshed before unlocks reads it through resolveTier, so unlock
        /// notices see this frame's tier.
        /// </summary>
        private void TickHud(Player player)
        {
            worthiness.RefreshGatingTier(player);
            unlocks.Tick(player, resolveTier);
            TickAbilityPanel(player);
        }

        /// <summary>
        /// The panel shows a label whenever any hammer state exists. Worthiness counts as in hand
        /// for every state except stored and not equipped, which includes the world and thrown
        /// states.
        /// </summary>
        private void TickAbilityPanel(Player player)
        {
            MjolnirHammerState hammerState = ObserveHammerState(player, player.RightItem);
            abilityHud.SetHammerState(new MjolnirHammerStateLabel(
                hammerState != MjolnirHammerState.NotEquipped,
                MjolnirPowerNames.HammerToken(hammerState),
                MjolnirPowerNames.AbilityToken(ObserveAbilityState())));
            bool hammerInHand = hammerState != MjolnirHammerState.NotEquipped
                && hammerState != MjolnirHammerState.Stored;
            abilityHud.SetWorthiness(hammerInHand, worthiness.GetWorthinessLevel(player));
            // With absorption disabled the cap sent to the HUD is zero.
            float absorptionCap = config.EnableLightningAbsorption.Value
                ? config.AbsorptionChargeCap.Value : 0f;
            abilityHud.SetStoredLightning(passives.Charge, absorptionCap);
            TickChargeMeter();
            TickCooldownRows();
        }

        /// <summary>
        /// Only one meter is shown, chosen in this order: God Blast, storm, overhead slam, thunder
        /// clap, lightning. The God Blast mark sits at minimum/maximum, e.g. 0.5 and 2 put it at
        /// 0.25; a maximum below the minimum is raised to it, which puts the mark at 1.
        /// </summary>
        private void TickChargeMeter()
        {
            if (godBlastAbility.IsCharging)
            {
                float minimum = Mathf.Max(0.01f, config.GodBlastMinimumCharge.Value);
                float maximum = Mathf.Max(minimum, config.GodBlastMaximumCharge.Value);
                abilityHud.SetCharge(
                    MjolnirPowerNames.Token("mjolnir.godblast"), null,
                    godBlastAbility.Charge01, minimum / maximum);
                return;
            }

            if (summonStormAbility.IsCharging)
            {
                float hold = config.SummonStormHoldSeconds.Value;
                float maximum = config.SummonStormMaximumChargeSeconds.Value;
                abilityHud.SetCharge(
                    MjolnirPowerNames.Token("mjolnir.summonstorm"), null,
                    StormCallMath.HoldProgress(summonStormAbility.ChargeSeconds, hold, maximum),
                    StormCallMath.CommitMark(hold, maximum));
                return;
            }

            // The stage label comes from the hold classification, and two marks show where the
            // braced and charged stages begin on the progress bar.
            if (overheadSlamAbility.IsCharging)
            {
                float held = overheadSlamAbility.ChargeSeconds;
                float braced = config.OverheadSlamBracedSeconds.Value;
                float charged = config.OverheadSlamChargedSeconds.Value;
                float thunderous = config.OverheadSlamThunderousSeconds.Value;
                abilityHud.SetCharge(
                    MjolnirPowerNames.Token("mjolnir.overheadslam"),
                    SlamStageToken(OverheadSlamMath.ClassifyHold(
                        held, braced, charged, thunderous)),
                    OverheadSlamMath.ChargeProgress(held, braced, charged, thunderous),
                    OverheadSlamMath.StageMark(OverheadSlamStage.Braced, braced, charged, thunderous),
                    OverheadSlamMath.StageMark(OverheadSlamStage.Charged, braced, charged, thunderous));
                return;
            }

            if (thunderClapAbility.IsCharging)
            {
                abilityHud.SetCharge(
                    MjolnirPowerNames.Token("mjolnir.thunderclap"), null,
                    Normalize(thunderClapAbility.ChargeSeconds, config.ThunderClapMaximumCharge.Value));
                return;
            }

            if (lightningAbility.IsCharging)
            {
                abilityHud.SetCharge(
                    MjolnirPowerNames.Token("mjolnir.lightning"), null,
                    Normalize(lightningAbility.ChargeSeconds,
                        config.LightningMaximumCharge.Value));
                return;
            }

            // Clears the meter when none of the five is charging.
            abilityHud.ClearCharge();
        }

        /// <summary>
        /// Rebuilds every candidate reading, lets the policy choose and order the rows, then looks
        /// up the full duration for each chosen row so the HUD can draw remaining time as a
        /// fraction.
        /// </summary>
        private void TickCooldownRows()
        {
            for (int candidate = 0; candidate < CooldownDisplayOrder.Length; candidate++)
            {
                string abilityId = CooldownDisplayOrder[candidate];
                cooldownCandidates[candidate] = new CooldownReading(
                    abilityId, cooldowns.GetRemaining(abilityId));
            }
            int displayed = HudCooldownPolicy.Select(
                cooldownCandidates, cooldownCandidates.Length, cooldownRows);
            for (int slot = 0; slot < displayed; slot++)
            {
                cooldownDurations[slot] = cooldowns.GetDuration(cooldownRows[slot].AbilityId);
            }
            abilityHud.SetCooldowns(cooldownRows, displayed, cooldownDurations);
        }

        /// <summary>
        /// Any stage not listed, including none, falls back to the none token.
        /// </summary>
        private static string SlamStageToken(OverheadSlamStage stage)
        {
            switch (stage)
            {
                case OverheadSlamStage.Braced:
                    return "$hud_mjolnir_slam_stage_braced";
                case OverheadSlamStage.Charged:
                    return "$hud_mjolnir_slam_stage_charged";
                case OverheadSlamStage.Thunderous:
                    return "$hud_mjolnir_slam_stage_thunderous";
                default:
                    return "$hud_mjolnir_slam_stage_none";
            }
        }

        /// <summary>
        /// Returns the charge fraction, e.g. 1.5 held of a 3 second maximum gives 0.5. A maximum at
        /// or below zero is floored to 0.01, so any positive hold then reads as full.
        /// </summary>
        private static float Normalize(float held, float maximum)
        {
            return Mathf.Clamp01(held / Mathf.Max(0.01f, maximum));
        }

        /// <summary>
        /// Gives up a borrowed hammer when another character claims it. It returns false for no
        /// player, id 0, a claim by the player's own character, no matching hammer, a token gone
        /// after unequip, or any exception; on success the token is dropped to the ground.
        /// </summary>
        internal bool ReleaseHammerToOwner(long claimantCharacterId)
        {
            Player player = currentPlayer != null && currentPlayer
                ? currentPlayer : Player.m_localPlayer;
            if (player == null || !player || claimantCharacterId == 0)
                return false;
            // Formatted with the invariant culture so it compares byte-for-byte with the identity
            // strings below.
            string claimant = claimantCharacterId.ToString(
                CultureInfo.InvariantCulture);
            if (string.Equals(
                    MjolnirItemIdentity.PlayerIdentity(player), claimant,
                    StringComparison.Ordinal))
                return false; // a claim on my own character is not an eviction

            ItemDrop.ItemData token = FindHammerOwnedBy(player, claimant);
            if (token == null) return false;
            try
            {
                var ownedActor = actor;
                // If the claimed hammer is this controller's world actor, it is pulled back
                // without equipping, unregistered and forgotten before the token is touched.
                if (ownedActor != null && ownedActor && ownedActor.Token == token)
                {
                    ownedActor.RecoverNow(false);
                    MjolnirActiveRegistry.Current?.UnregisterActor(ownedActor);
                    actor = null;
                    tracking.ClearWorld();
                }
                // Abilities are cancelled before unequipping so none keeps using a hammer that is
                // about to leave.
                CancelActiveAbilitiesForSettings();
                MjolnirItemIdentity.ClearBorrower(token);
                // The token is marked stored before it is unequipped and dropped, so the dropped
                // item carries a stored state.
                token.m_customData["com.jalledex.valheimmjolnir.state"] = MjolnirState.Stored.ToString();
                player.UnequipItem(token, false);
                var inventory = player.GetInventory();
                if (!inventory.ContainsItem(token)) return false;
                // Drops the whole stack in one call.
                player.DropItem(inventory, token, token.m_stack);
                ShowFailureAlert(player, "$msg_mjolnir_reclaimed");
                logger.LogInfo("Mjolnir was called home by character " + claimant
                    + "; released to the ground.");
                return true;
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir could not be released to its owner: " + exception);
                return false;
            }
        }

        /// <summary>
        /// The cooldown is set before announcing, so a failed or missing network announcement still
        /// uses up the 2 second window. It returns true only when the net service exists and
        /// reports success.
        /// </summary>
        internal bool RequestReclaim(Player player)
        {
            if (player == null || !player) return false;
            if (Time.time < nextReclaimRequestTime) return false;
            nextReclaimRequestTime = Time.time + ReclaimRequestCooldown;
            if (MjolnirNetService.Current?.AnnounceReclaim(player) != true)
                return false;
            ShowFailureAlert(player, "$msg_mjolnir_calling_home");
            return true;
        }

        /// <summary>The Mjolnir in this inventory recorded as owned by the given character, or null.</summary>
        private static ItemDrop.ItemData FindHammerOwnedBy(
            Player player, string ownerCharacterId)
        {
            var inventory = player.GetInventory();
            if (inventory == null) return null;
            foreach (var item in inventory.GetAllItems())
            {
                // Quarantine-marked hammers are skipped even when the owner matches, and the first
                // match in inventory order is returned.
                if (!MjolnirItemIdentity.IsMjolnir(item)
                    || item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")
                    || !string.Equals(MjolnirItemIdentity.GetHammerOwner(item),
                        ownerCharacterId, StringComparison.Ordinal))
                    continue;
                return item;
            }
            return null;
        }

        internal void ShowFailureAlert(Player player, string localizationToken)
        {
            messages.Show(player, localizationToken, 0L, 2f);
        }

        /// <summary>
        /// Order matters below: player binding and watches run before ability ticks, background
        /// ability ticks run before any input branch, and each early return blocks all input
        /// handling after it.
        /// </summary>
        internal void Tick()
        {
            Player player = Player.m_localPlayer;
            // Covers a missing, destroyed or dead local player. The reason passed to cleanup is
            // world unload when no network scene exists, and player death otherwise.
            if (player == null || !player || player.IsDead())
            {
                if (!deadStateCleaned)
                {
                    deadStateCleaned = true;
                    ForceCleanupAbilities(ZNetScene.instance == null || !ZNetScene.instance
                        ? AbilityCancelReason.WorldUnload
                        : AbilityCancelReason.PlayerDeath);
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
                // Runs every frame while the player is absent, so a returning hammer is released
                // each time it is seen returning.
                if (actor != null && actor.IsReturning) actor.ReleaseRecallForUnavailableOwner();
                return;
            }
            deadStateCleaned = false;
            // Binding comes first so cleanup for a changed player runs before any tick uses the
            // new one.
            EnsurePlayer(player);
            TickHud(player);
            TickTeleportWatch(player);
            TickUnequipWatch(player);
            imbuement.Tick(actor, currentPlayer);
            passives.Tick(player, Time.deltaTime);
            sentry.Tick(player, Context(player));
            // An exception in sentry powers is logged so the rest of Tick still runs this frame.
            try { sentryPowers.Tick(player, Context(player), sentry, Time.deltaTime); }
            catch (Exception exception) { logger.LogError("Sentry powers tick failed: " + exception); }
            if (CanAcceptGameplayInput(player))
            {
                // With the modifier held or a power running, input goes to sentry powers.
                // Otherwise the sentry key toggles the sentry, and the throw key begins its return
                // while it is deployed; TickThrowInput ignores the throw key in that case.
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
            }
            statusEffects.Tick(
                player,
                empowerment.IsActive,
                godOfThunderAbility.IsActive,
                godOfThunderAbility.RemainingSeconds,
                summonStormAbility.IsActive,
                summonStormAbility.RemainingSeconds);
            // These background ticks run every frame with a live player, whatever the input branch
            // below does.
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
            godBlastAbility.Tick(Context(player), Time.deltaTime);
            guardAbility.Tick(Context(player), Time.deltaTime);
            TickAbilityLightning(player);
            // When drains can no longer be paid, every ability that uses a stamina drain is
            // cancelled and all drains stop.
            if (!stamina.TickDrains(player, Time.deltaTime))
            {
                CancelGuarded(cycloneAbility, AbilityCancelReason.OutOfStamina);
                CancelGuarded(overheadSlamAbility, AbilityCancelReason.OutOfStamina);
                CancelGuarded(godOfThunderAbility, AbilityCancelReason.OutOfStamina);
                CancelGuarded(summonStormAbility, AbilityCancelReason.OutOfStamina);
                CancelGuarded(guardAbility, AbilityCancelReason.OutOfStamina);
                CancelGuarded(godBlastAbility, AbilityCancelReason.OutOfStamina);
                stamina.StopAllDrains();
            }
            overheadSlamAbility.Tick(Context(player), Time.deltaTime);
            // God Blast fires when its key is released while charging.
            if (godBlastAbility.IsCharging && input.IsUp(input.GodBlast))
                godBlastAbility.Release(Context(player));
            // An active God Blast, a pending lightning strike, Heavenfall or a ground slam each
            // block all later handling this frame.
            if (godBlastAbility.IsActive) return;
            if (lightningAbility.TickPending(Context(player), player)) return;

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
            // Drops the reference when the actor was destroyed or now belongs to someone else.
            if (actor != null && (!actor || actor.Owner != player)) actor = null;
            summonAbility.Tick(Context(player), Time.deltaTime);
            tracking.Tick(player, activeRegistry);
            // Combo and barrage keep the hammer busy, so no other input is read while either runs.
            if (largeEnemyComboAbility.IsActive || multiAngleBarrageAbility.IsActive)
                return;

            // When input is blocked, charges and held stances end and flight stops with landing
            // observation, so nothing is left mid-charge behind a menu.
            if (!CanAcceptGameplayInput(player))
            {
                CancelThrowCharge();
                CancelLightningCharge();
                CancelGuarded(lightningStepAbility, AbilityCancelReason.Conflict);
                CancelGuarded(guardAbility, AbilityCancelReason.Conflict);
                CancelGuarded(godBlastAbility, AbilityCancelReason.Conflict);
                StopFlight(observeLanding: true);
                CancelGuarded(crosshairControlAbility, AbilityCancelReason.Manual);
                return;
            }

            // The cancel key ends every ability and any recall, and nothing else is read this
            // frame.
            if (input.IsDown(input.CancelAbility))
            {
                CancelActiveAbilitiesForSettings();
                return;
            }

            // While flying, the first match wins: Lightning Step, then its start, flight charge,
            // Thunder Spear, Heavenfall, a new flight charge, and plain flight. Directional pull
            // applies only without the modifier.
            if (flightAbility.Owner == player)
            {
                if (flightAbility.IsFinished)
                {
                    StopFlight(observeLanding: true);
                    return;
                }
                bool shiftHeld = input.IsModifierHeld;
                if (lightningStepAbility.IsActive)
                {
                    // The throw key cancels an active Lightning Step and goes straight into throw
                    // handling on the same frame.
                    if (input.IsDown(input.ThrowRecall))
                    {
                        lightningStepAbility.Cancel(Context(player), AbilityCancelReason.Manual);
                        TickThrowInput(player);
                        return;
                    }
                    lightningStepAbility.Tick(Context(player), Time.deltaTime);
                    return;
                }
                if (input.IsDown(input.LightningStep))
                {
                    lightningStepAbility.Start(Context(player));
                    return;
                }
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
                if (flightChargeAbility.IsActive)
                {
                    flightAbility.Tick(Context(player), Time.deltaTime);
                    return;
                }
                if (!shiftHeld) flightAbility.TickDirectionalPull(Context(player), player);
                flightAbility.Tick(Context(player), Time.deltaTime);
                return;
            }

            // During a throw only the throw ticks; a throw press while release is pending queues a
            // recall for after the release.
            if (throwAbility.IsActive)
            {
                if (throwAbility.IsReleasePending && input.IsDown(input.ThrowRecall))
                    throwAbility.RequestRecallAfterRelease();
                throwAbility.Tick(Context(player), Time.deltaTime);
                return;
            }

            // Ground handling follows the same Lightning Step rules as in flight, then ticks the
            // charge abilities with the modifier state.
            bool held = input.IsModifierHeld;
            if (lightningStepAbility.IsActive)
            {
                if (input.IsDown(input.ThrowRecall))
                {
                    lightningStepAbility.Cancel(Context(player), AbilityCancelReason.Manual);
                    TickThrowInput(player);
                    return;
                }
                lightningStepAbility.Tick(Context(player), Time.deltaTime);
                return;
            }
            if (input.IsDown(input.LightningStep))
            {
                lightningStepAbility.Start(Context(player));
                return;
            }
            thunderClapAbility.TickInput(Context(player), player, held);
            stormLineAbility.TickInput(Context(player), player, held);
            overheadSlamAbility.TickInput(Context(player), player, held);
            summonStormAbility.TickInput(Context(player), player, held);
            if (config.VerboseLogging.Value)
            {
                if (input.IsDown(input.Flight) || input.IsDown(input.Lightning)
                    || input.IsDown(input.ThrowRecall) || input.IsDown(input.CrosshairControl))
                {
                    logger.LogInfo(
                        "Mjolnir key pressed: modifier=" + held + ", "
                        + "flight=" + input.IsDown(input.Flight) + ", lightning=" + input.IsDown(input.Lightning) + ", "
                        + "throw=" + input.IsDown(input.ThrowRecall) + ", crosshair=" + input.IsDown(input.CrosshairControl) + ", "
                        + "flying=" + (flightAbility.Owner == player) + ".");
                }
            }
            cycloneAbility.TickInput(Context(player), player, held);
            chainLightningAbility.TickInput(Context(player), player, held);
            lightningPillarAbility.TickInput(Context(player), player, held);
            groundedLightningRodAbility.TickInput(Context(player), player);
            multiAngleBarrageAbility.TickInput(Context(player), player, held);
            // A combo started by any of the lines above claims the rest of the frame.
            if (largeEnemyComboAbility.IsActive) return;
            godOfThunderAbility.TickInput(Context(player), player, held);
            guardAbility.TickInput(Context(player), player);
            // A successful God Blast start ends the frame; a refused start lets the other inputs
            // run.
            if (input.IsDown(input.GodBlast)
                && godBlastAbility.Start(Context(player)) == AbilityStartResult.Started)
                return;

            // An unmodified throw or lightning press suppresses the landing pose, so the action is
            // not hidden by a landing animation.
            if (!held && (input.IsDown(input.ThrowRecall) || input.IsDown(input.Lightning)))
                MjolnirFlightLandingObserver.SuppressPoseFor(player);

            if (!held) TickThrowInput(player);
            if (!cycloneAbility.IsActive && !largeEnemyComboAbility.IsActive
                && !multiAngleBarrageAbility.IsActive)
                crosshairControlAbility.TickInput(Context(player), held);
            assistedLeapAbility.TickInput(Context(player), player, held);
            // Flight ticks once it is owned, or when the key has been held past the hold
            // threshold; a tap alone does not reach here.
            if (!held && (flightAbility.Owner == player || IsFlightHeldLongEnough(player)))
                flightAbility.Tick(Context(player), Time.deltaTime);
            if (flightAbility.Owner == player) return;
            // Lightning input is read only on the ground and without the modifier.
            if (!held) lightningAbility.TickInput(Context(player), player);
        }

        /// <summary>
        /// Ends landing observation and cleans up abilities before recovering the actor and
        /// clearing presenters. The HUD objects are destroyed, and Current is cleared only if it
        /// still refers to this instance.
        /// </summary>
        public void Dispose()
        {
            MjolnirFlightLandingObserver.CancelFor(Player.m_localPlayer);
            ForceCleanupAbilities(AbilityCancelReason.ModDisabled);
            sentryPowers.Dispose(); cooldowns.ClearAll(); RecoverActor(false);
            imbuement.Reset();
            statusEffects.Clear(); tracking.Dispose(); unlocks.Reset();
            MjolnirDeferredEffects.Clear();
            if (hud != null) UnityEngine.Object.Destroy(hud.gameObject);
            if (abilityHud != null) UnityEngine.Object.Destroy(abilityHud.gameObject);
            currentPlayer = null;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Builds a console readout from the first hammer found in the inventory, not the one in
        /// hand. A missing stored state reads as Stored, and the arbitration line notes when an
        /// ability is blocking others.
        /// </summary>
        internal string DescribeStatus()
        {
            Player player = Player.m_localPlayer;
            var token = player != null ? MjolnirAbilityCommon.FindToken(player) : null;
            if (player == null || token == null)
                return "Mjolnir: no local inventory token.";

            string storedState;
            token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out storedState);
            string owner = MjolnirItemIdentity.IsUnbound(token) ? "no" : "yes";
            float level = worthiness.GetWorthinessLevel(player);
            WorthinessTier tier = WorthinessTierPolicy.FromLevel(level);
            return "Mjolnir: state=" + (storedState ?? "Stored")
                + ", actor=" + (actor != null ? "active" : "none")
                + ", bound=" + owner + ", "
                + "worthiness=" + level.ToString("0") + " (" + tier + "), "
                + "charge=" + passives.Charge.ToString("0") + "/"
                + config.AbsorptionChargeCap.Value.ToString("0") + ", "
                + "godOfThunder=" + DescribeGodOfThunderReadiness(level) + ", "
                + "summonedStorm=" + DescribeSummonStormState(level) + ", "
                + "empowered=" + DescribeEmpowerment() + ".\n"
                + "  Arbitration: "
                + new MjolnirAggregateState(
                    ObserveHammerState(player, player.RightItem), ObserveAbilityState())
                + (ObserveAbilityState() == MjolnirAbilityState.None
                    ? string.Empty : " (blocks other powers)")
                + ".\n"
                + DescribeBindings();
        }

        /// <summary>
        /// The source names God of Thunder when it is active, adds storm when the empowerment also
        /// reports one, and otherwise credits the storm alone.
        /// </summary>
        private string DescribeEmpowerment()
        {
            if (!empowerment.IsActive) return "no";
            var multipliers = empowerment.Multipliers;
            string source = godOfThunderAbility.IsActive
                ? (empowerment.IsStorm
                    ? "God of Thunder + storm" : "God of Thunder")
                : "storm";
            return "yes via " + source + " (damage x"
                + multipliers.Damage.ToString("0.##") + ", stamina x"
                + multipliers.StaminaCost.ToString("0.##") + ", cooldown x"
                + multipliers.Cooldown.ToString("0.##") + ", incoming x"
                + multipliers.IncomingDamage.ToString("0.##") + ")";
        }

        /// <summary>
        /// Uses only each shortcut's main key, so modifiers attached to a shortcut are not shown.
        /// </summary>
        private string DescribeBindings()
        {
            KeyCode modifier = config.AbilityModifierKey.Value.MainKey;
            KeyCode lightning = config.LightningKey.Value.MainKey;
            KeyCode throwKey = config.ThrowRecallKey.Value.MainKey;
            KeyCode crosshair = config.CrosshairControlKey.Value.MainKey;
            KeyCode flight = config.FlightKey.Value.MainKey;
            KeyCode slam = config.OverheadSlamKey.Value.MainKey;
            return "Mjolnir bindings: modifier=" + modifier + ", throw/recall=" + throwKey
                + ", lightning=" + lightning + ", crosshair=" + crosshair + ", flight=" + flight
                + ", overhead slam=" + slam + ".\n"
                + "  In hand:  " + modifier + "+" + lightning + " thunder clap, "
                + modifier + "+" + throwKey + " storm line, "
                + modifier + "+" + crosshair + " pillars, "
                + modifier + "+" + flight + " God of Thunder.\n"
                + "  Hammer away:  " + modifier + "+" + lightning + " chain lightning, "
                + modifier + "+" + throwKey + " cyclone, "
                + modifier + "+" + crosshair + " multi-angle barrage.\n"
                + "  Flying:  " + lightning + " Heavenfall, " + modifier + "+" + lightning
                + " Thunder Spear, " + modifier + "+" + throwKey + " flight charge.\n"
                + "  " + flight + ": tap to leap, hold to fly.\n"
                + "  " + slam + ": hold on the ground to charge an overhead slam, release to land it.\n"
                + "  " + modifier + "+" + slam + ": hold to summon the storm.";
        }

        /// <summary>
        /// Checks run in order: disabled, active, locked by worthiness, cooling down, short of
        /// charge, ready. The first failing check is the one reported.
        /// </summary>
        private string DescribeGodOfThunderReadiness(float worthinessLevel)
        {
            if (!config.EnableGodOfThunder.Value) return "disabled";
            if (godOfThunderAbility.IsActive)
                return "active (" + (godOfThunderAbility.Remaining01 * 100f).ToString("0")
                    + "% left)";
            if (config.EnableWorthinessTiers.Value
                && !WorthinessTierPolicy.IsUnlockedAt("mjolnir.godofthunder", worthinessLevel))
                return "locked (needs worthiness " + 85f.ToString("0") + ")";
            if (!cooldowns.IsReady("mjolnir.godofthunder"))
                return "cooling down (" + cooldowns.GetRemaining("mjolnir.godofthunder").ToString("0") + "s)";
            float requiredCharge = config.GodOfThunderMinimumCharge.Value;
            if (passives.Charge < requiredCharge)
                return "needs charge (" + passives.Charge.ToString("0")
                    + "/" + requiredCharge.ToString("0") + ")";
            return "ready";
        }

        /// <summary>Self-diagnostic readout of the storm call's readiness.</summary>
        private string DescribeSummonStormState(float worthinessLevel)
        {
            if (!config.EnableSummonStorm.Value) return "disabled";
            if (summonStormAbility.IsActive)
                return "active (" + summonStormAbility.RemainingSeconds.ToString("0")
                    + "s left, forcing " + weather.DescribeForcedEnvironment() + ")";
            string chosen = config.SummonStormEnvironment.Value;
            if (!weather.IsEnvironmentAvailable(chosen))
                return "unavailable (no environment named '" + chosen + "')";
            if (config.EnableWorthinessTiers.Value
                && !WorthinessTierPolicy.IsUnlockedAt("mjolnir.summonstorm", worthinessLevel))
                return "locked (needs worthiness " + 60f.ToString("0") + ")";
            if (!cooldowns.IsReady("mjolnir.summonstorm"))
                return "cooling down (" + cooldowns.GetRemaining("mjolnir.summonstorm").ToString("0") + "s)";
            float requiredCharge = config.SummonStormCharge.Value;
            if (passives.Charge < requiredCharge)
                return "needs charge (" + passives.Charge.ToString("0")
                    + "/" + requiredCharge.ToString("0") + ")";
            return "ready";
        }

        /// <summary>
        /// Ends charges, pending strikes, combos, flight and ground slam first, then recovers any
        /// actor with equip requested. After that it finds the hammer token and tries to equip it,
        /// marking it Held only when equipping succeeds.
        /// </summary>
        internal bool ForceRecoverToHand()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            CancelLightningCharge(); CancelPendingLightning();
            CancelGuarded(multiAngleBarrageAbility, AbilityCancelReason.Manual);
            CancelGuarded(largeEnemyComboAbility, AbilityCancelReason.Manual);
            StopFlight(); CancelGroundSlam();
            RecoverActor(true);
            var token = MjolnirAbilityCommon.FindToken(player);
            if (token == null) return false;
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
            if (!player.EquipItem(token, true)) return false;
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            return true;
        }

        /// <summary>
        /// Returns true only when a token exists and actually carried the owner key.
        /// </summary>
        internal bool ResetLocalBinding()
        {
            Player player = Player.m_localPlayer;
            var token = player != null ? MjolnirAbilityCommon.FindToken(player) : null;
            return token != null && token.m_customData.Remove(
                "com.jalledex.valheimmjolnir.owner");
        }

        /// <summary>
        /// Tokens are collected into a list first because unequipping and removing would change the
        /// inventory while it is enumerated. Registry and actor are cleared between unequip and
        /// removal, and the frame cache is reset so the next HasStoredToken searches again.
        /// </summary>
        internal int ResetForWorldRespawn()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player) return 0;
            ForceCleanupAbilities(AbilityCancelReason.HammerLost);
            var inventory = player.GetInventory();
            var tokens = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
                if (MjolnirItemIdentity.IsMjolnir(item)) tokens.Add(item);
            foreach (var token in tokens) player.UnequipItem(token, true);
            activeRegistry.ResetForWorldRespawn();
            actor = null; tracking.ClearWorld();
            foreach (var token in tokens)
                if (inventory.ContainsItem(token)) inventory.RemoveItem(token);
            authority.ResetCurrentWorld();
            heldActiveToken = false;
            storedTokenFrame = -1; storedTokenPresent = false;
            logger.LogWarning("Manual world-hammer reset removed " + tokens.Count
                + " local inventory token(s).");
            return tokens.Count;
        }

        /// <summary>
        /// Flight is stopped with landing observation instead of a plain cancel, and each step is
        /// isolated so one failure does not leave the others running. A recall in progress is
        /// cancelled last.
        /// </summary>
        internal void CancelActiveAbilitiesForSettings()
        {
            foreach (var ability in abilities)
            {
                if (ability == flightAbility)
                    Guarded("StopFlight", () => StopFlight(observeLanding: true));
                else
                    CancelGuarded(ability);
            }
            Guarded("CancelRecall", () =>
            {
                if (actor != null && actor.IsReturning)
                    actor.CancelRecall(true, true);
            });
        }

        /// <summary>
        /// Logs instead of rethrowing, so callers that cancel several abilities in a row keep going
        /// after a failure.
        /// </summary>
        private void CancelGuarded(
            IMjolnirAbility ability,
            AbilityCancelReason reason = AbilityCancelReason.Manual)
        {
            try
            {
                ability.Cancel(Context(), reason);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir " + ability.Id + " threw while cancelling for "
                    + reason + ": " + exception);
            }
        }

        private void Guarded(string step, Action action)
        {
            try { action(); }
            catch (Exception exception)
            { logger.LogWarning("Mjolnir " + step + " threw while cancelling for the settings menu: " + exception); }
        }

        /// <summary>
        /// Applies only to melee hits by the current player with a hammer in the right hand. Imbued
        /// hits gain scaled lightning damage; every qualifying hit draws a bolt from the hand
        /// anchor, with 0.75 passed instead of 0.45 for imbued hits.
        /// </summary>
        internal void ApplyMeleeLightning(Character target, HitData hit)
        {
            if (hit.m_ranged || currentPlayer == null || target == null || !target) return;
            var attacker = hit.GetAttacker();
            var right = currentPlayer.RightItem;
            if (attacker != currentPlayer || right == null
                || !MjolnirItemIdentity.IsMjolnir(right)) return;

            bool imbued = imbuement.IsImbued(right);
            if (imbued)
                hit.m_damage.m_lightning += config.ImbuedLightningDamage.Value
                    * MjolnirDamageScaling.GetMultiplier(config);

            // A zero hit point falls back to the target's center point.
            Vector3 point = hit.m_point == Vector3.zero
                ? target.GetCenterPoint() : hit.m_point;
            Transform hand = MjolnirEffects.FindHammerEffectAnchor(
                currentPlayer.gameObject);
            MjolnirEffects.CreateLightningBolt(
                hand != null ? hand.position : currentPlayer.GetCenterPoint(),
                point, config, imbued ? 0.75f : 0.45f);
        }

        /// <summary>
        /// On a player change, ongoing actions are cancelled, an actor owned by someone else is
        /// recovered, and guard energy, imbuement, cooldowns and the token cache are reset before
        /// the new player is stored. Stale token states are then repaired.
        /// </summary>
        private void EnsurePlayer(Player player)
        {
            if (currentPlayer != player)
            {
                CancelThrowCharge();
                CancelLightningCharge();
                CancelPendingLightning();
                summonAbility.CancelAndClear();
                CancelGuarded(multiAngleBarrageAbility, AbilityCancelReason.HammerLost);
                CancelGuarded(largeEnemyComboAbility, AbilityCancelReason.HammerLost);
                if (actor != null && actor.Owner != player) RecoverActor(false);
                StopFlight();
                CancelGroundSlam();
                guardAbility.ResetStoredEnergy();
                imbuement.Reset();
                cooldowns.ClearAll();
                storedTokenFrame = -1;
                currentPlayer = player;
                animationDriver = MjolnirAnimationDriver.GetOrCreate(player);
                weather.ResetValidation();
                int recovered = MjolnirItemIdentity.RecoverStaleWorldStates(
                    player.GetInventory());
                worthiness.NormalizeInventory(player);
                if (recovered > 0)
                    logger.LogWarning("Recovered " + recovered
                        + " stale local Mjolnir state(s) from the inventory token.");
            }
            // Covers a driver lost while the player stayed the same.
            if (animationDriver == null)
                animationDriver = MjolnirAnimationDriver.GetOrCreate(player);
            // Runs every frame, while the inventory audit below runs at most once every 2 seconds.
            weather.ValidateConfiguredEnvironment(config.SummonStormEnvironment.Value);
            if (Time.time >= nextInventoryAudit)
            {
                nextInventoryAudit = Time.time + 2f;
                worthiness.NormalizeInventory(player);
            }
        }

        /// <summary>
        /// Does nothing while the sentry is deployed. With an actor out, the throw key toggles
        /// recall, at most once per 0.12 seconds; otherwise it queues a recall after release, asks
        /// for a reclaim when no token exists, or starts a throw.
        /// </summary>
        private void TickThrowInput(Player player)
        {
            if (sentry.IsActive) return;

            if (flightAbility.Owner == player)
            {
                flightAbility.TickDirectionalPull(Context(player), player);
                return;
            }
            if (input.IsDown(input.ThrowRecall))
            {
                CancelLightningCharge();
                if (actor != null)
                {
                    CancelThrowCharge();
                    if (Time.time >= nextRecallToggleTime)
                    {
                        if (actor.IsReturning) actor.CancelRecall(true, true);
                        else if (!MjolnirItemIdentity.PermitsUse(actor.Token, player))
                            ShowFailureAlert(player, "$msg_mjolnir_not_yours");
                        else if (worthiness.CanUse(player, actor.Token, false, true))
                            actor.BeginRecall(
                                actor.DistanceToOwner >= config.LightningSummonDistance.Value, 0L);
                        nextRecallToggleTime = Time.time + 0.12f;
                    }
                }
                else if (throwAbility.IsReleasePending)
                    throwAbility.RequestRecallAfterRelease();
                else if (MjolnirAbilityCommon.FindToken(player) == null)
                {
                    RequestReclaim(player);
                }
                else throwAbility.Start(Context(player));
            }
            // Holding the throw key is forwarded every frame while the hammer returns.
            if (actor != null && actor.IsReturning)
                actor.UpdateRecallHold(input.IsPressed(input.ThrowRecall));
            // Ticks the throw on every call, whether or not the key was pressed.
            throwAbility.Tick(Context(player), Time.deltaTime);
        }

        /// <summary>
        /// Restarts timing whenever the key is up. The held time since the first pressed frame is
        /// classified against the configured hold threshold.
        /// </summary>
        private bool IsFlightHeldLongEnough(Player player)
        {
            if (!input.IsPressed(input.Flight)) { flightPressStarted = -1f; return false; }
            if (flightPressStarted < 0f) flightPressStarted = Time.time;
            return InputGesturePolicy.ClassifyHeld(
                Time.time - flightPressStarted, input.HoldSeconds) == InputGesture.Hold;
        }

        /// <summary>
        /// Input is refused while dead or while the settings menu, game menu, inventory, text input
        /// or chat has focus.
        /// </summary>
        private static bool CanAcceptGameplayInput(Player player) =>
            player != null && player && !player.IsDead()
            && !MjolnirSettingsMenu.IsVisible && !Menu.IsVisible()
            && !InventoryGui.IsVisible() && !TextInput.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus());

        internal void TriggerAutomaticLightning(
            Player player, ItemDrop.ItemData token,
            float normalizedCharge, Vector3 strikePoint)
        {
            lightningAbility.TriggerAutomatic(Context(), player, token, normalizedCharge, strikePoint);
        }

        /// <summary>
        /// Ignores any actor other than the tracked one. The catch is completed first and the state
        /// set to Stored; it becomes Held only if the owner still has the token, may use it and
        /// equipping succeeds.
        /// </summary>
        private void OnActorCaught(MjolnirWorldActor caught)
        {
            if (actor != caught) return;
            var owner = caught.Owner;
            var token = caught.Token;
            actor = null;
            activeRegistry.CompleteCatch(
                token, owner != null && owner ? owner.GetInventory() : null, owner);
            token.m_customData["com.jalledex.valheimmjolnir.state"] = "Stored";
            if (owner != null && owner && owner.GetInventory().ContainsItem(token)
                && worthiness.CanUse(owner, token, true, false) && owner.EquipItem(token, true))
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            tracking.ClearWorld();
        }

        /// <summary>
        /// Only the tracked actor is cleared; a report about any other actor is ignored.
        /// </summary>
        private void OnActorLost(MjolnirWorldActor lost)
        {
            if (actor != lost) return;
            actor = null;
            tracking.ClearWorld();
            logger.LogWarning(
                "Mjolnir's physical actor was destroyed unexpectedly; authority marked the hammer unavailable for recovery.");
        }

        /// <summary>
        /// Only emergency recovery produces a message, shown with the event's sequence.
        /// </summary>
        private void OnActorEvent(MjolnirActorEvent actorEvent)
        {
            var player = currentPlayer;
            if (player == null || !player) return;
            if (actorEvent.Type == MjolnirActorEventType.EmergencyRecovered)
                messages.Show(player, "$msg_mjolnir_recovered", actorEvent.Sequence, 0f);
        }

        /// <summary>
        /// The field is cleared before RecoverNow, so any host callback raised during recovery
        /// finds no tracked actor.
        /// </summary>
        private void RecoverActor(bool equip)
        {
            if (actor == null) return;
            var recovered = actor;
            actor = null;
            recovered.RecoverNow(equip);
            tracking.ClearWorld();
        }

        /// <summary>
        /// Summon returns share summonSequence with ability sequences, and other returns count on
        /// recallSequence.
        /// </summary>
        private long NextReturnSequence(bool summon) => summon ? ++summonSequence : ++recallSequence;
    }
}
