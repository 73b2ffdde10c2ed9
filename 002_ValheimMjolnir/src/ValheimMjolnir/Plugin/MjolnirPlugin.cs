/*
 * Bootstraps the thunder hammer add-on as a BepInEx plugin. Awake builds the configuration,
 * services and console commands in dependency order and applies every Harmony patch in the
 * assembly. It marks the foundation enabled only once all of that has succeeded. Update drives the
 * per-frame ticks of those services. On a deferred item registration failure or any thrown
 * exception, Update calls ShutdownFoundation, which tears everything down in roughly reverse order
 * and leaves the plugin inert until restart. Two config change handlers keep the flight roll angle
 * and equipment visuals current, and two flags record which of those subscriptions must be
 * removed.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Input;
using ValheimMjolnir.Items;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.UI;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Plugin
{
    /// <summary>
    /// The hard dependency means BepInEx loads this plugin only when Jotunn is present.
    /// </summary>
    [BepInPlugin("com.jalledex.valheimmjolnir", "Forged in Thunder", "0.4.1")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    internal sealed class MjolnirPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every service field is nullable because ShutdownFoundation clears each one, and later
        /// uses go through ?. so a partly built or torn-down plugin is tolerated.
        /// </summary>
        private Harmony? harmony;
        private MjolnirItemRegistry? itemRegistry;
        private MjolnirAbilityController? abilities;
        private InputBindingService? input;
        private KeybindConflictReporter? keybindConflicts;
        private MjolnirSettingsMenu? settingsMenu;
        private MjolnirActiveRegistry? activeRegistry;
        private MjolnirAuthorityGateway? authority;
        private MjolnirWorthinessService? worthiness;
        private MjolnirDeedObserver? deeds;
        private MjolnirDeedNotifier? deedNotifier;
        private MjolnirConsoleCommand? consoleCommand;
        private MjolnirNetService? networking;
        private MjolnirRavenNarrator? raven;
        private MjolnirRestingSite? restingSite;
        private MjolnirConfig? configuration;
        /// <summary>
        /// Set only after the matching SettingChanged handler is attached, so shutdown detaches
        /// only handlers that were actually added, even if Awake threw partway through.
        /// </summary>
        private bool flightRollSubscribed;
        private bool storageAttachmentSubscribed;
        /// <summary>
        /// Becomes true only as the last step of Awake and false at the start of every shutdown;
        /// Update ticks nothing while it is false.
        /// </summary>
        private bool foundationEnabled;

        /// <summary>
        /// Static hooks that write through this plugin's logger; ShutdownFoundation nulls them so
        /// nothing keeps logging through a torn-down plugin.
        /// </summary>
        internal static System.Action<string>? DebugLog { get; private set; }
        internal static System.Action<string>? HipAttachmentLog { get; private set; }

        private void Awake()
        {
            // The configuration is kept even when the plugin is disabled, but after the early
            // return no service exists, foundationEnabled stays false and Update does nothing.
            var config = this.configuration = new MjolnirConfig(Config);
            if (!config.Enabled.Value || !ConfigMigration.Validate(Config, config, Logger))
            {
                Logger.LogWarning("Forged in Thunder is disabled by configuration or schema validation.");
                return;
            }

            // Any exception below skips the foundationEnabled assignment and tears down whatever
            // had been built so far.
            try
            {
                DebugLog = msg => Logger.LogDebug(msg);
                HipAttachmentLog = msg => Logger.LogInfo(msg);
                MjolnirNativeLightAccess.LogAvailability(Logger);
                MjolnirNativeAiAccess.LogAvailability(Logger);
                MjolnirRavenVoice.LogAvailability(Logger);
                this.raven = new MjolnirRavenNarrator(config, Logger);
                this.restingSite = new MjolnirRestingSite(config, Logger, this.raven);
                MjolnirArrival.Bind(config, Logger);
                // The world anchor now carries the new-world arrival; the old
                // first-spawn shouldering would drop the hammer into New Game's
                // starting inventory instead.
                FirstSpawnMjolnirPatch.SupersededByWorldPlacement = config.WorldPlacedHammer.Value;
                // The two StormPowerCommand instances differ only by their constructor flag.
                CommandManager.Instance.AddConsoleCommand(new StormPowerCommand(true));
                CommandManager.Instance.AddConsoleCommand(new StormPowerCommand(false));
                CommandManager.Instance.AddConsoleCommand(new StormReforgeAuditCommand());
                // Construction order follows the constructor arguments: the authority gateway
                // before the active registry and ability controller, and the worthiness service
                // before the deed observer, notifier, abilities and menu that share it.
                this.authority = new MjolnirAuthorityGateway(config, Logger, new ValheimWorldIdentityProvider());
                this.activeRegistry = new MjolnirActiveRegistry(Logger, this.authority);
                this.itemRegistry = new MjolnirItemRegistry(config, Logger);
                this.itemRegistry.Subscribe();
                this.input = new InputBindingService(config);
                this.worthiness = new MjolnirWorthinessService(config, Logger);
                this.deeds = new MjolnirDeedObserver(config, this.worthiness, Logger);
                this.deedNotifier = new MjolnirDeedNotifier(config, this.worthiness);
                this.abilities = new MjolnirAbilityController(config, this.input, Logger, this.worthiness, this.activeRegistry, this.authority);
                // The prefab is supplied as a lambda, so networking reads the registry's current
                // item at each call; it yields null while the registry or its item is absent
                // instead of capturing a value now.
                this.networking = new MjolnirNetService(config, Logger, new ValheimWorldIdentityProvider(), () => this.itemRegistry?.Item?.ItemPrefab);
                this.networking.Enable();
                // The current roll is copied once here; later edits arrive through
                // OnFlightHammerRollChanged.
                MjolnirAnimationDriver.FlightHammerRollDegrees = config.FlightHammerRoll.Value;
                config.FlightHammerRoll.SettingChanged += OnFlightHammerRollChanged;
                this.flightRollSubscribed = true;
                config.StorageAttachmentMode.SettingChanged += OnStorageAttachmentModeChanged;
                this.storageAttachmentSubscribed = true;

                // PatchAll applies every patch class in this assembly under this instance's id,
                // including the settings-menu input block, so UnpatchSelf can later remove exactly
                // these.
                this.harmony = new Harmony("com.jalledex.valheimmjolnir.harmony");
                this.harmony.PatchAll(typeof(MjolnirPlugin).Assembly);
                StormCraftBuildIdentity.Log();
                ConsoleSpawnArrivalPatch.Apply(this.harmony, Logger);

                // Bindings are registered before the conflict reporter inspects them; the reporter
                // reports once now and then subscribes.
                this.input.Register();
                this.keybindConflicts = new KeybindConflictReporter(config, Logger);
                this.keybindConflicts.Report();
                this.keybindConflicts.Subscribe();
                this.settingsMenu = new MjolnirSettingsMenu(config, this.input, this.abilities, this.worthiness, Logger);
                this.consoleCommand = new MjolnirConsoleCommand(this.abilities, this.authority, this.restingSite);
                CommandManager.Instance.AddConsoleCommand(this.consoleCommand);
                CommandManager.Instance.AddConsoleCommand(new WorthinessConsoleCommand());
                // Reached only if every step above succeeded.
                this.foundationEnabled = true;
                Logger.LogInfo("Forged in Thunder local gameplay initialized.");
            }
            catch (System.Exception exception)
            {
                Logger.LogError($"Foundation initialization failed; gameplay remains disabled: {exception}");
                ShutdownFoundation();
            }
        }

        private void Update()
        {
            // Checked before foundationEnabled so a failure reported after Awake still triggers
            // shutdown; shutdown nulls itemRegistry, so this fires once rather than every frame.
            if (this.itemRegistry != null && this.itemRegistry.RegistrationFailed)
            {
                Logger.LogError("Deferred item registration failed; shutting down all Mjolnir gameplay services.");
                ShutdownFoundation();
                return;
            }
            if (!this.foundationEnabled)
            {
                return;
            }

            try
            {
                // Per-frame order: menu, deed tracking and notices, hip attachments for every
                // player, then abilities, networking and the resting site.
                this.settingsMenu?.Tick();
                this.deeds?.Tick();
                this.deedNotifier?.Tick();
                if (this.configuration != null)
                {
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        // The first test catches a null reference; the Unity bool conversion also
                        // rejects a destroyed player whose C# reference is still held.
                        if (player != null && player)
                        {
                            MjolnirHipAttachment.EnsureFor(player, this.configuration);
                        }
                    }
                }

                this.abilities?.Tick();
                // LiveActor is null once the active registry is gone; networking receives it
                // together with the local player.
                this.networking?.Tick(this.activeRegistry?.LiveActor, Player.m_localPlayer);
                this.restingSite?.Tick(Player.m_localPlayer);
            }
            catch (System.Exception exception)
            {
                // foundationEnabled is set only in Awake, so after this shutdown gameplay stays
                // off until the game restarts.
                Logger.LogError($"Local ability tick failed; Mjolnir gameplay is disabled until restart: {exception}");
                ShutdownFoundation();
            }
        }

        private void OnDestroy()
        {
            // Also runs when Awake returned early or failed; every step below tolerates fields
            // that are already null.
            ShutdownFoundation();
        }

        private void ShutdownFoundation()
        {
            // Cleared first so Update stops ticking services while they are being torn down.
            this.foundationEnabled = false;

            // Capture-and-clear ordering keeps every disposal step retryable and
            // idempotent: a throwing dispose still removes its static entry point
            // afterward, so failures can never strand live handlers or menus.
            TryShutdown("hip attachment", () => MjolnirHipAttachment.ShutdownAll(Logger));

            // Nulled only after the hip attachment shutdown has run.
            HipAttachmentLog = null;
            DebugLog = null;

            // Each field is copied to a local and nulled before its disposal, so a repeated
            // ShutdownFoundation call finds null and skips that step.
            var command = this.consoleCommand;
            this.consoleCommand = null;
            TryShutdown("console command", () => command?.Disable());
            TryShutdown("console arrival", MjolnirArrival.Unbind);

            // Unpatching comes before the controller and menu are disposed, so the input postfix
            // stops consulting the menu first.
            var installedHarmony = this.harmony;
            this.harmony = null;
            TryShutdown("Harmony patches", () => installedHarmony?.UnpatchSelf());

            var controller = this.abilities;
            this.abilities = null;
            TryShutdown("ability controller", () => controller?.Dispose());

            var menu = this.settingsMenu;
            this.settingsMenu = null;
            TryShutdown("settings menu", () => menu?.Dispose());

            var conflicts = this.keybindConflicts;
            this.keybindConflicts = null;
            TryShutdown("keybind conflict reporter", () => conflicts?.Unsubscribe());
            // The binding service is pure-state; it carries no live Valheim handler.
            this.input = null;

            var notifier = this.deedNotifier;
            this.deedNotifier = null;
            TryShutdown("deed notifier", () => notifier?.Dispose());
            var observer = this.deeds;
            this.deeds = null;
            TryShutdown("deed observer", () => observer?.Dispose());
            var worthinessService = this.worthiness;
            this.worthiness = null;
            TryShutdown("worthiness service", () => worthinessService?.Dispose());

            var items = this.itemRegistry;
            this.itemRegistry = null;
            TryShutdown("item registry", () => items?.Unsubscribe());

            if (this.flightRollSubscribed && this.configuration != null)
            {
                // The flag is cleared before unsubscribing so a throwing removal is not retried;
                // the lambda still sees configuration because it is nulled only afterwards.
                this.flightRollSubscribed = false;
                TryShutdown("flight roll subscription", () => this.configuration.FlightHammerRoll.SettingChanged -= OnFlightHammerRollChanged);
            }
            if (this.storageAttachmentSubscribed && this.configuration != null)
            {
                this.storageAttachmentSubscribed = false;
                TryShutdown("storage attachment subscription", () => this.configuration.StorageAttachmentMode.SettingChanged -= OnStorageAttachmentModeChanged);
            }
            // Cleared after both unsubscriptions that need it; the two change handlers do nothing
            // if invoked after this.
            this.configuration = null;

            // The resting site was built with the narrator, and it is reset before the narrator
            // is.
            this.restingSite?.Reset();
            this.restingSite = null;
            this.raven?.Reset();
            this.raven = null;

            var net = this.networking;
            this.networking = null;
            TryShutdown("networking", () => net?.Dispose());

            // After its consumers (abilities, networking), before the gateway
            // that keeps clearing it safe to call.
            var registry = this.activeRegistry;
            // Nulled before disposal, like the other services, so a repeated shutdown skips it.
            this.activeRegistry = null;
            TryShutdown("active registry", () => registry?.Dispose());
            var authorityGateway = this.authority;
            this.authority = null;
            TryShutdown("authority gateway", () => authorityGateway?.Dispose());

            // Static effect pools and map presentation are released last, after every service has
            // been shut down.
            TryShutdown("effect pools", MjolnirEffects.DisposePools);
            TryShutdown("map presentation", () =>
            {
                // The shared MapIcon reference is cleared before the icon itself is disposed.
                MjolnirEffects.MapIcon = null;
                MjolnirMapIcon.Dispose();
                MjolnirReactiveIconPresenter.Dispose();
            });
        }

        /// <summary>
        /// Copies the new roll angle into the animation driver's static value; it is ignored once
        /// shutdown has cleared configuration.
        /// </summary>
        private void OnFlightHammerRollChanged(object sender, System.EventArgs eventArgs)
        {
            if (this.configuration != null)
            {
                MjolnirAnimationDriver.FlightHammerRollDegrees = this.configuration.FlightHammerRoll.Value;
            }
        }

        /// <summary>
        /// Reapplies equipment visuals when the storage attachment mode changes; the configuration
        /// check makes it a no-op after shutdown.
        /// </summary>
        private void OnStorageAttachmentModeChanged(object sender, System.EventArgs eventArgs)
        {
            if (this.configuration != null)
            {
                MjolnirEquipmentVisualRefresh.RefreshAll(Logger);
            }
        }

        /// <summary>
        /// Catches and logs any exception from one step without rethrowing, so the remaining
        /// shutdown steps still run.
        /// </summary>
        private void TryShutdown(string component, System.Action shutdown)
        {
            try
            {
                shutdown();
            }
            catch (System.Exception exception)
            {
                Logger.LogError($"Failed to shut down Mjolnir {component}; continuing cleanup: {exception}");
            }
        }
    }
}
