/*
 * Plugin entry point that builds the Mjolnir gameplay services in dependency order, installs
 * Harmony patches and console commands, and then drives the services from Unity's per-frame
 * Update. Awake sets foundationEnabled only after every setup step has succeeded. Any exception,
 * whether during setup or in a frame tick, goes to ShutdownFoundation, and so does a deferred
 * item-registration failure. ShutdownFoundation can run more than once, from Update, from a catch
 * block or from OnDestroy. Each step clears its field before tearing the service down, so later
 * runs skip that work. Each step also runs inside TryShutdown, so a failing component does not
 * stop cleanup of the rest.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Input;
using ValheimMjolnir.Items;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.UI;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Plugin
{
    [BepInPlugin("com.jalledex.valheimmjolnir", "Valheim Mjolnir", "2.6.4")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    internal sealed class MjolnirPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept so that shutdown can remove exactly the patches this plugin installed.
        /// </summary>
        private Harmony harmony;
        private MjolnirItemRegistry itemRegistry;
        private MjolnirAbilityController abilities;
        private InputBindingService input;
        private KeybindConflictReporter keybindConflicts;
        private MjolnirSettingsMenu settingsMenu;
        private MjolnirActiveRegistry activeRegistry;
        private MjolnirAuthorityGateway authority;
        private MjolnirWorthinessService worthiness;
        private MjolnirDeedObserver deeds;
        private MjolnirDeedNotifier deedNotifier;
        private MjolnirConsoleCommand consoleCommand;
        private MjolnirNetService networking;
        private MjolnirRavenNarrator raven;
        private MjolnirRestingSite restingSite;
        private MjolnirConfig configuration;
        /// <summary>
        /// Set only after the matching SettingChanged handler is attached, so shutdown removes
        /// handlers that were actually added.
        /// </summary>
        private bool flightRollSubscribed;
        private bool storageAttachmentSubscribed;
        /// <summary>
        /// Gates Update. It becomes true only at the end of a successful Awake and is cleared first
        /// thing in ShutdownFoundation.
        /// </summary>
        private bool foundationEnabled;

        /// <summary>
        /// Static logging hooks for code outside this class. They are assigned during setup and set
        /// back to null on shutdown, so they are null both before setup and after teardown.
        /// </summary>
        internal static Action<string> DebugLog { get; private set; }
        internal static Action<string> HipAttachmentLog { get; private set; }

        private void Awake()
        {
            MjolnirConfig config = new MjolnirConfig(base.Config);
            configuration = config;
            // Returns before the try block, so no service is created, foundationEnabled stays
            // false and Update has nothing to tick.
            if (!config.Enabled.Value || !ConfigMigration.Validate(base.Config, config, base.Logger))
            {
                base.Logger.LogWarning("Valheim Mjolnir is disabled by configuration or schema validation.");
                return;
            }

            try
        {
            DebugLog = delegate (string msg) { base.Logger.LogDebug(msg); };
            HipAttachmentLog = delegate (string msg) { base.Logger.LogInfo(msg); };

            MjolnirNativeLightAccess.LogAvailability(base.Logger);
            MjolnirNativeAiAccess.LogAvailability(base.Logger);
            MjolnirRavenVoice.LogAvailability(base.Logger);
            raven = new MjolnirRavenNarrator(config, base.Logger);
            restingSite = new MjolnirRestingSite(config, base.Logger, raven);
            MjolnirArrival.Bind(config, base.Logger);
            // A static switch read elsewhere: when the world-placed hammer setting is on, the
            // first-spawn patch is marked as superseded.
            FirstSpawnMjolnirPatch.SupersededByWorldPlacement = config.WorldPlacedHammer.Value;
            // Created before the active registry and the ability controller, which both take it as
            // a constructor argument.
            authority = new MjolnirAuthorityGateway(
                config, base.Logger, new ValheimWorldIdentityProvider());
            activeRegistry = new MjolnirActiveRegistry(base.Logger, authority);
            itemRegistry = new MjolnirItemRegistry(config, base.Logger);
            itemRegistry.Subscribe();
            input = new InputBindingService(config);
            worthiness = new MjolnirWorthinessService(config, base.Logger);
            deeds = new MjolnirDeedObserver(config, worthiness, base.Logger);
            deedNotifier = new MjolnirDeedNotifier(config, worthiness);
            abilities = new MjolnirAbilityController(
                config, input, base.Logger, worthiness, activeRegistry, authority);
            // Gets its own identity provider instance, separate from the gateway's. The prefab is
            // supplied through a lambda evaluated later, and the null-conditional chain makes it
            // yield null until the registry, its item and the prefab all exist.
            networking = new MjolnirNetService(
                config, base.Logger, new ValheimWorldIdentityProvider(),
                () => itemRegistry?.Item?.ItemPrefab);
            networking.Enable();
            // The current roll value is applied once here. After that, only the change handler
            // keeps the static value in sync.
            MjolnirAnimationDriver.FlightHammerRollDegrees =
                config.FlightHammerRoll.Value;
            config.FlightHammerRoll.SettingChanged += OnFlightHammerRollChanged;
            flightRollSubscribed = true;
            config.StorageAttachmentMode.SettingChanged +=
                OnStorageAttachmentModeChanged;
            storageAttachmentSubscribed = true;
            harmony = new Harmony("com.jalledex.valheimmjolnir.harmony");
            harmony.PatchAll(typeof(MjolnirPlugin).Assembly);
            ConsoleSpawnArrivalPatch.Apply(harmony, base.Logger);
            input.Register();
            keybindConflicts = new KeybindConflictReporter(config, base.Logger);
            keybindConflicts.Report();
            keybindConflicts.Subscribe();
            settingsMenu = new MjolnirSettingsMenu(
                config,
                input,
                abilities,
                worthiness,
                base.Logger);
            consoleCommand = new MjolnirConsoleCommand(abilities, authority, restingSite);
            CommandManager.Instance.AddConsoleCommand(consoleCommand);
            CommandManager.Instance.AddConsoleCommand(new WorthinessConsoleCommand());
            // Set last, so Update starts ticking services only after every step above has
            // completed without throwing.
            foundationEnabled = true;
            base.Logger.LogInfo((object)"Valheim Mjolnir 2.6.4 local gameplay initialized.");
            }
            catch (Exception ex)
            {
                base.Logger.LogError((object)$"Foundation initialization failed; gameplay remains disabled: {ex}");
                // Tears down whatever part of the setup had already been built before the
                // exception.
                ShutdownFoundation();
            }
        }

        private void Update()
        {
            // Checked before foundationEnabled so a failure is still caught. Shutdown sets
            // itemRegistry to null, which makes this branch fire at most once.
            if (itemRegistry?.RegistrationFailed == true)
            {
                base.Logger.LogError("Deferred item registration failed; shutting down all Mjolnir gameplay services.");
                ShutdownFoundation();
                return;
            }

            if (!foundationEnabled)
            {
                return;
            }

            try
            {
            settingsMenu?.Tick();
            deeds?.Tick();
            deedNotifier?.Tick();
            if (configuration != null)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    // The second test uses Unity's object truth check, which also rejects players
                    // whose native object has been destroyed.
                    if (player != null && player)
                    {
                        ValheimMjolnir.Presentation.MjolnirHipAttachment
                            .EnsureFor(player, configuration);
                    }
                }
            }
            abilities?.Tick();
            // The live actor may be null here because of the null-conditional access. The local
            // player is passed as it stands.
            networking?.Tick(activeRegistry?.LiveActor, Player.m_localPlayer);
            restingSite?.Tick(Player.m_localPlayer);
            }
            catch (Exception ex)
            {
                base.Logger.LogError($"Local ability tick failed; Mjolnir gameplay is disabled until restart: {ex}");
                // Any exception thrown by a tick disables all gameplay services for the rest of
                // the session. The foundation is not rebuilt.
                ShutdownFoundation();
            }
        }

        private void OnDestroy()
        {
            ShutdownFoundation();
        }

        private void ShutdownFoundation()
        {
            // Cleared before any teardown step, so Update stops ticking even while cleanup is
            // still in progress.
            foundationEnabled = false;
            TryShutdown("hip attachment", delegate () {
                ValheimMjolnir.Presentation.MjolnirHipAttachment.ShutdownAll(base.Logger);
            });
            HipAttachmentLog = null;
            DebugLog = null;
            // Same pattern for each service: copy the field to a local, clear the field, then tear
            // down through the local. A repeated call sees null, and a throwing teardown still
            // leaves the field cleared.
            MjolnirConsoleCommand command = consoleCommand;
            consoleCommand = null;
            TryShutdown("console command", delegate () { command?.Disable(); });
            TryShutdown("console arrival", MjolnirArrival.Unbind);
            Harmony installedHarmony = harmony;
            harmony = null;
            TryShutdown("Harmony patches", delegate () { installedHarmony?.UnpatchSelf(); });
            MjolnirAbilityController controller = abilities;
            abilities = null;
            TryShutdown("ability controller", delegate () { controller?.Dispose(); });
            MjolnirSettingsMenu menu = settingsMenu;
            settingsMenu = null;
            TryShutdown("settings menu", delegate () { menu?.Dispose(); });
            KeybindConflictReporter conflicts = keybindConflicts;
            keybindConflicts = null;
            TryShutdown("keybind conflict reporter", delegate () { conflicts?.Unsubscribe(); });
            // Only the reference is dropped; no teardown method is called on the binding service
            // here.
            input = null;
            MjolnirDeedNotifier notifier = deedNotifier;
            deedNotifier = null;
            TryShutdown("deed notifier", delegate () { notifier?.Dispose(); });
            MjolnirDeedObserver observer = deeds;
            deeds = null;
            TryShutdown("deed observer", delegate () { observer?.Dispose(); });
            MjolnirWorthinessService worthinessService = worthiness;
            worthiness = null;
            TryShutdown("worthiness service", delegate () { worthinessService?.Dispose(); });
            MjolnirItemRegistry items = itemRegistry;
            itemRegistry = null;
            TryShutdown("item registry", delegate () { items?.Unsubscribe(); });
            // The flag is cleared before the removal is attempted, so a removal that throws is not
            // retried on a later shutdown.
            if (flightRollSubscribed && configuration != null)
            {
                flightRollSubscribed = false;
                TryShutdown("flight roll subscription", delegate () {
                    configuration.FlightHammerRoll.SettingChanged -=
                        OnFlightHammerRollChanged;
                });
            }
            if (storageAttachmentSubscribed && configuration != null)
            {
                storageAttachmentSubscribed = false;
                TryShutdown("storage attachment subscription", delegate () {
                    configuration.StorageAttachmentMode.SettingChanged -=
                        OnStorageAttachmentModeChanged;
                });
            }
            // Cleared after both handlers are removed. The handlers check configuration for null,
            // so an event arriving after this does nothing.
            configuration = null;
            restingSite?.Reset();
            restingSite = null;
            raven?.Reset();
            raven = null;
            MjolnirNetService net = networking;
            networking = null;
            // Networking, the active registry and the authority gateway are disposed after the
            // services that were constructed with them.
            TryShutdown("networking", delegate () { net?.Dispose(); });
            MjolnirActiveRegistry registry = activeRegistry;
            activeRegistry = null;
            TryShutdown("active registry", delegate () { registry?.Dispose(); });
            MjolnirAuthorityGateway authorityGateway = authority;
            authority = null;
            TryShutdown("authority gateway", delegate () { authorityGateway?.Dispose(); });
            // Static presentation state is released last, after every service instance is gone.
            TryShutdown("effect pools", ValheimMjolnir.Presentation.MjolnirEffects.DisposePools);
            TryShutdown("map presentation", delegate () {
                ValheimMjolnir.Presentation.MjolnirEffects.MapIcon = null;
                ValheimMjolnir.Presentation.MjolnirMapIcon.Dispose();
                ValheimMjolnir.Presentation.MjolnirReactiveIconPresenter.Dispose();
            });
        }

        private void OnFlightHammerRollChanged(object sender, EventArgs eventArgs)
        {
            if (configuration != null)
            {
                // Copies the new config value into the static field that the animation driver
                // reads.
                MjolnirAnimationDriver.FlightHammerRollDegrees =
                    configuration.FlightHammerRoll.Value;
            }
        }

        private void OnStorageAttachmentModeChanged(object sender, EventArgs eventArgs)
        {
            if (configuration != null)
            {
                // Re-applies equipment visuals on all targets once the storage attachment mode
                // changes.
                MjolnirEquipmentVisualRefresh.RefreshAll(base.Logger);
            }
        }

        /// <summary>
        /// Logs the exception and then swallows it, so each component's failure is reported while
        /// the remaining cleanup steps still run.
        /// </summary>
        private void TryShutdown(string component, Action shutdown)
        {
            try
            {
                shutdown();
            }
            catch (Exception ex)
            {
                base.Logger.LogError($"Failed to shut down Mjolnir {component}; continuing cleanup: {ex}");
            }
        }
    }
}
