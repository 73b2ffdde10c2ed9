/*
 * Loads a BepInEx plugin that binds its settings, migrates old stored values, adjusts the bundled
 * Mjolnir plugin's config, installs Harmony patches and, on clients, creates the element menu and
 * charge HUD objects. A file watcher flags config writes from another thread, and Update turns
 * each burst of them into one reload that refreshes the cached menu key and selected element.
 * TrySpawnElementStrike is the strike entry point: it checks the enable flags, the selected
 * element and its ring, and broadcasts the visual. It then calls DamageEnemiesAt or DamageEnemies,
 * which scale damage by skill and ring and pass it to DamageEnemiesAtCore for the enemy filter and
 * the hit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CalvoDex.NorseFx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CalvoDex
{
    /// <summary>
    /// BepInEx loads every hard dependency before this plugin and skips this plugin if one of them
    /// is absent; the two soft dependencies only affect load order when they are installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("mushokutensei.magia", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ObdatorConfigRedirectPlugin.MjolnirGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlotsCustomSlots", BepInDependency.DependencyFlags.SoftDependency)]
    public class CalvoDexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "odin.obdator.raja.mods";
        public const string PluginName = "CalvoDex";
        public const string PluginVersion = "1.5.1";

        /// <summary>
        /// Allowed values for MenuKey, shown as a dropdown; each entry must be a
        /// UnityEngine.KeyCode name, because RefreshMenuKeyCode parses the chosen text into a
        /// KeyCode.
        /// </summary>
        private static readonly string[] MenuKeyPresets =
        {
            "Semicolon", "F7", "F8", "F9", "F10", "B", "N", "J", "K", "L",
            "LeftBracket", "RightBracket", "Minus", "Equals", "BackQuote", "Quote"
        };

        /// <summary>
        /// Ring quality at or above this value switches a staff-free cast's damage area from Radius
        /// to LandingRadius in TrySpawnElementStrike.
        /// </summary>
        private const int CastLandingDamageMinQuality = 3;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Mode;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<string> ColorHex;
        internal static ConfigEntry<bool> AffectMk1Jump;
        internal static ConfigEntry<bool> Damage;
        internal static ConfigEntry<float> DamageMin;
        internal static ConfigEntry<float> DamageMax;
        internal static ConfigEntry<bool> SyncToOthers;
        internal static ConfigEntry<string> MenuKey;
        internal static ConfigEntry<string> SelectedElement;
        internal static ConfigEntry<float> RingDamageBonus;
        internal static ConfigEntry<float> RingDamageBonusPerLevel;
        internal static ConfigEntry<bool> EnableSecondTrinketSlot;

        // Staff-free Wind Impulse feature.
        internal static ConfigEntry<bool> EnableStaffFreeWindImpulse;
        /// <summary>
        /// Stored as text from StaffFreeCastKeyPresets; the "Alt+" entries are not KeyCode names,
        /// so MigrateStaffFreeCastKey ignores them and only checks single-key values.
        /// </summary>
        internal static ConfigEntry<string> StaffFreeCastKey;
        private static readonly string[] StaffFreeCastKeyPresets =
        {
            "Alt+E", "Alt+R", "Alt+F", "Alt+Q", "Alt+T", "Alt+G", "Alt+V", "Alt+C",
            "E", "R", "F", "Q", "T", "G", "V", "C"
        };
        /// <summary>
        /// Parsed form of MenuKey, kept so IsMenuKeyDown can poll it each frame without parsing;
        /// RefreshMenuKeyCode updates it at startup, on SettingChanged and after a hot reload.
        /// </summary>
        internal static UnityEngine.KeyCode MenuKeyCode = UnityEngine.KeyCode.Semicolon;

        // Norse FX: selected packaged VFX/SFX from norsefx.bundle.
        internal static ConfigEntry<bool> EnableNorseFx;

        // Landing impact: elemental impact when the fall was long enough (requires the matching ring).
        internal static ConfigEntry<bool> LandingBoom;
        internal static ConfigEntry<float> LandingHeight;
        internal static ConfigEntry<float> LandingRadius;
        internal static ConfigEntry<bool> LandingThunder;
        internal static ConfigEntry<float> LandingThunderHeight;
        internal static ConfigEntry<float> LandingThunderRadius;

        // Mjolnir impact: a lightning strike and AoE damage when the hammer hits terrain or a structure.
        internal static ConfigEntry<bool> MjolnirImpactEnabled;
        internal static ConfigEntry<bool> MjolnirImpactVfx;
        internal static ConfigEntry<bool> MjolnirImpactDamageEnabled;
        internal static ConfigEntry<float> MjolnirImpactRadius;
        internal static ConfigEntry<float> MjolnirImpactDamageAmount;
        internal static ConfigEntry<float> MjolnirImpactMinSpeed;
        internal static ConfigEntry<bool> MjolnirImpactStructures;
        internal static ConfigEntry<bool> MjolnirImpactPlayerStructures;
        internal static ConfigEntry<float> MjolnirImpactCooldown;

        internal static ConfigEntry<float> MjolnirHudRightMargin;
        internal static ConfigEntry<float> MjolnirHudBottomMargin;

        // Mjolnir in-game menu (disabled by default).
        internal static ConfigEntry<bool> MjolnirMenuEnabled;
        internal static ConfigEntry<KeyboardShortcut> MjolnirMenuOpenKey;

        /// <summary>
        /// Set at the start of Awake, before any static helper here logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set first in Awake so that static methods such as MigrateObdatorMjolnirDefaults can
        /// reach the instance's Config.
        /// </summary>
        internal static CalvoDexPlugin Instance;
        /// <summary>
        /// True for batch-mode servers or when there is no graphics device; Awake then skips the
        /// input, UI and camera work.
        /// </summary>
        internal static bool IsHeadless { get; private set; }

        /// <summary>
        /// Holds every patch installed in Awake under this plugin's GUID.
        /// </summary>
        private Harmony _harmony;
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Set by the watcher callback, which runs off the Unity main thread, and read in Update;
        /// volatile so the main thread sees the write.
        /// </summary>
        private volatile bool _pendingReload;
        /// <summary>
        /// Seconds left before a pending reload runs; zero or below means none is scheduled.
        /// </summary>
        private float _reloadDelay;

        /// <summary>
        /// Order matters: Mjolnir's defaults come first, then every entry is bound, then
        /// migrations, then the cached values are refreshed, and patches are installed last, once
        /// all config entries exist.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            IsHeadless = Application.isBatchMode ||
                         SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // Mjolnir's config problems are caught and logged here so they cannot stop this plugin
            // from loading.
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ObdatorConfigRedirectPlugin.MjolnirGuid, out var mj))
                {
                    Log.LogInfo("Bundled Mjolnir active: v" + mj.Metadata.Version + " (" + mj.Location + ")");
                    // Null-conditional access because the plugin info may have no live instance or
                    // config.
                    string mjCfg = mj.Instance?.Config?.ConfigFilePath;
                    if (!string.IsNullOrEmpty(mjCfg))
                    {
                        Log.LogInfo("Mjolnir config: " + mjCfg);
                        // Only logs a warning when the file name differs; loading continues either
                        // way.
                        if (!string.Equals(System.IO.Path.GetFileName(mjCfg), "odin.obdator.raja.mods.mjolnir.cfg", StringComparison.Ordinal))
                            Log.LogWarning("Mjolnir config path redirect did not apply.");
                    }
                    ApplyBundledMjolnirDefaults(mj.Instance?.Config);
                }
            }
            catch (Exception e) { Log.LogWarning("Could not verify bundled Mjolnir: " + e.Message); }

            // All Bind calls below must finish before the migrations and the Refresh calls, which
            // read these entries.
            Enabled = Config.Bind("General", "Enabled", true,
                "Add or replace an elemental VFX on the Wind Impulse / Wind Boost dash.");
            Mode = Config.Bind("General", "Mode", "Add",
                new ConfigDescription(
                    "Add = keep the wind VFX and overlay the selected element. " +
                    "Replace = selected element only when its ring is equipped. " +
                    "Staff-free casts always use the Obdator VFX.",
                    new AcceptableValueList<string>("Add", "Replace")));
            Duration = Config.Bind("General", "Duration", 1.5f, "Lifetime of the single elemental strike VFX in seconds.");
            Radius = Config.Bind("General", "Radius", 0.5f, "Blast radius for the strike visuals and damage.");
            Height = Config.Bind("General", "Height", 1.8f, "Elemental VFX height factor.");
            ColorHex = Config.Bind("General", "Color", "59BFFF", "Lightning tint as hex RRGGBB. Other elements use their own tint.");
            AffectMk1Jump = Config.Bind("General", "AffectMk1Jump", false,
                "Also trigger the strike (and damage) on the Mk-I armor jump (which shares the same VFX call).");
            Damage = Config.Bind("General", "Damage", true,
                "Deal elemental damage to hostile enemies only (never to you, other players, tames or NPCs).");
            DamageMin = Config.Bind("General", "DamageMin", 8f, "Elemental damage at Elemental Magic skill level 0.");
            DamageMax = Config.Bind("General", "DamageMax", 60f, "Elemental damage at Elemental Magic skill level 100.");
            SyncToOthers = Config.Bind("General", "SyncToOthers", true,
                "Broadcast the strike to every player in range (client-side RPC). Off = only you see it.");
            MenuKey = Config.Bind("General", "MenuKey", "Semicolon",
                new ConfigDescription("Key that toggles the element class menu (preset dropdown).",
                    new AcceptableValueList<string>(MenuKeyPresets)));
            SelectedElement = Config.Bind("General", "SelectedElement", "Foudre",
                new ConfigDescription("Selected element class (persisted).",
                    new AcceptableValueList<string>("Foudre", "Roche", "Feu", "Poison", "Glace")));
            RingDamageBonus = Config.Bind("Rings", "DamageBonus", 0.15f,
                new ConfigDescription("Damage bonus applied when the matching Obdator ring is equipped. 0.15 = +15%.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Per the description, quality 4 is three levels above 1: 0.15 base + 3 × 0.15 = 0.60,
            // i.e. +60%.
            RingDamageBonusPerLevel = Config.Bind("Rings", "DamageBonusPerLevel", 0.15f,
                new ConfigDescription("Additional damage bonus per ring quality above 1. 0.15 = +15% per level; quality 4 gives +60% total.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            EnableSecondTrinketSlot = Config.Bind("Rings", "SecondTrinketSlot", true,
                "Enable a second trinket slot through ExtraSlotsCustomSlots. Set ExtraSlotsCustomSlots custom slot 1 Enabled=true.");
            EnableStaffFreeWindImpulse = Config.Bind("Rings", "StaffFreeWindImpulse", true,
                "Cast Wind Impulse without a staff using any Obdator ring quality. Own charge/jump system with free movement and no charge animation.");
            StaffFreeCastKey = Config.Bind("Rings", "StaffFreeCastKey", "Alt+F",
                new ConfigDescription("Shortcut for staff-free Wind Impulse. Alt+F keeps plain F free for MT Toki Step.",
                    new AcceptableValueList<string>(StaffFreeCastKeyPresets)));
            LandingBoom = Config.Bind("General", "LandingBoom", true,
                "Spawn an elemental landing impact when landing after a fall (requires the matching ring; non-Lightning impacts have no light flash).");
            LandingHeight = Config.Bind("General", "LandingHeight", 10f,
                new ConfigDescription(
                    "Minimum fall height for the landing impact, meters. Vanilla fall damage: 10 m ~= 37.5, 20 m = 100.",
                    new AcceptableValueRange<float>(4f, 50f)));
            LandingRadius = Config.Bind("General", "LandingRadius", 4f,
                new ConfigDescription(
                    "Elemental landing and q3/q4 cast damage radius, meters. Damage uses DamageMin/DamageMax, the ElementalMagic skill and the ring bonus.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LandingThunder = Config.Bind("General", "LandingThunder", true,
                "Spawn the high-fall lightning VFX on landing from a higher fall (Lightning class only).");
            // Per the description, the effective high-fall threshold is at least LandingHeight, so
            // with LandingHeight 15 and this at 10 the lightning needs 15 m.
            LandingThunderHeight = Config.Bind("General", "LandingThunderHeight", 20f,
                new ConfigDescription(
                    "Minimum fall height for the high-fall lightning VFX and damage, meters. Effective threshold is at least LandingHeight.",
                    new AcceptableValueRange<float>(10f, 80f)));
            LandingThunderRadius = Config.Bind("General", "LandingThunderRadius", 4f,
                new ConfigDescription(
                    "High-fall lightning damage radius, meters. Damage uses DamageMin/DamageMax and the ElementalMagic skill.",
                    new AcceptableValueRange<float>(1f, 10f)));
            MjolnirImpactEnabled = Config.Bind("Mjolnir Impact", "Enabled", true,
                "Add a lightning strike and area damage when a thrown Mjolnir hits terrain, a structure or an enemy.");
            MjolnirImpactVfx = Config.Bind("Mjolnir Impact", "LightningVfx", true,
                "Spawn the lightning strike VFX on terrain and structure impacts. Enemy impacts keep Mjolnir's native bolt.");
            MjolnirImpactDamageEnabled = Config.Bind("Mjolnir Impact", "Damage", true,
                "Deal area damage around the impact point.");
            MjolnirImpactRadius = Config.Bind("Mjolnir Impact", "Radius", 8f,
                new ConfigDescription("Area damage and lightning VFX radius, meters.",
                    new AcceptableValueRange<float>(1f, 15f)));
            MjolnirImpactDamageAmount = Config.Bind("Mjolnir Impact", "DamageAmount", 250f,
                new ConfigDescription("Flat lightning damage dealt to each enemy and structure in the radius.",
                    new AcceptableValueRange<float>(0f, 600f)));
            MjolnirImpactMinSpeed = Config.Bind("Mjolnir Impact", "MinImpactSpeed", 8f,
                new ConfigDescription("Minimum hammer speed at impact for the effect to trigger, m/s.",
                    new AcceptableValueRange<float>(0f, 80f)));
            MjolnirImpactStructures = Config.Bind("Mjolnir Impact", "DamageStructures", true,
                "Damage structures in the impact radius.");
            MjolnirImpactPlayerStructures = Config.Bind("Mjolnir Impact", "DamagePlayerStructures", true,
                "Allow damage to player-built pieces when the local ward access check permits it.");
            MjolnirImpactCooldown = Config.Bind("Mjolnir Impact", "Cooldown", 0.4f,
                new ConfigDescription("Minimum seconds between two impact effects.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            MjolnirHudRightMargin = Config.Bind("Mjolnir HUD", "RightMargin", 12f,
                new ConfigDescription("Distance in pixels between Mjolnir's ability panel and the right screen edge.",
                    new AcceptableValueRange<float>(0f, 200f)));
            MjolnirHudBottomMargin = Config.Bind("Mjolnir HUD", "BottomMargin", 72f,
                new ConfigDescription("Distance in pixels between Mjolnir's ability panel and the bottom screen edge.",
                    new AcceptableValueRange<float>(0f, 200f)));
            MjolnirMenuEnabled = Config.Bind("Mjolnir Menu", "Enabled", false,
                "Allow opening Mjolnir's in-game settings menu. Disabled by default.");
            MjolnirMenuOpenKey = Config.Bind("Mjolnir Menu", "OpenKey",
                new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Keyboard shortcut that opens Mjolnir's settings menu when Enabled is true. Mjolnir's F4 binding is ignored.");
            // Migrations run after binding so they can read and overwrite stored values, and
            // before the Refresh calls so the caches reflect the migrated values.
            MigrateObdatorMjolnirDefaults();
            MigrateSelectedElement();
            // Skipped on headless servers, which have no input to conflict.
            if (!IsHeadless)
                MigrateStaffFreeCastKey();
            RefreshMenuKeyCode();
            RefreshSelectedElement();

            // Keeps the cached KeyCode and current element in step with in-game config edits.
            MenuKey.SettingChanged += delegate { RefreshMenuKeyCode(); };
            SelectedElement.SettingChanged += delegate { RefreshSelectedElement(); };

            ObdatorRings.Register();
            MjolnirRecipeOverride.Register();
            ObdatorConsoleCommands.Register();
            ValidateElementRegistry();
            // The entry is only bound when the catalog has effects, so EnableNorseFx stays null
            // otherwise.
            if (NorseFxCatalog.Count > 0)
                EnableNorseFx = Config.Bind("Norse FX", "Enabled", true,
                    "Use the selected VFX/SFX from the local norsefx.bundle. Vanilla fallback when the bundle is missing.");

            SetupConfigWatcher();
            // Headless servers get no menu or HUD objects.
            if (!IsHeadless)
            {
                CreateElementMenu();
                CreateWindChargeHud();
            }

            _harmony = new Harmony(PluginGuid);
            // All patches share one try, so an exception from one patch stops the later ones in
            // this block from being installed; the error is logged and loading goes on.
            try
            {
                _harmony.PatchAll(typeof(WindImpulsePatch));
                _harmony.PatchAll(typeof(ZNetAwakePatch));
                _harmony.PatchAll(typeof(LandingBoomPatch));
                MjolnirImpactPatch.Apply(_harmony);
                SecondTrinketSlot.Apply(_harmony);
                // Cursor, camera, staff-free casting, Mjolnir HUD and menu patches are
                // client-only.
                if (!IsHeadless)
                {
                    _harmony.PatchAll(typeof(CursorCapturePatch));
                    _harmony.PatchAll(typeof(CameraLookPatch));
                    StaffFreeWindImpulse.Initialize(_harmony);
                    MjolnirHudPosition.Apply(_harmony);
                    MjolnirMenuGuard.Apply(_harmony);
                }
                Log.LogInfo("CalvoDex loaded: patched WindImpulseVfx.Spawn (Mode=" + Mode.Value +
                            ", rings + elemental VFX), landing effects" +
                            (IsHeadless ? "; headless server mode (client input/UI disabled)." : " and staff-free Wind Impulse (own charge/jump)."));
            }
            catch (Exception e) { Log.LogError("Could not install Harmony patches: " + e); }

            if (NorseFxCatalog.Count > 0)
                Log.LogInfo("Norse FX module: " + NorseFxCatalog.Count +
                            " selected effect(s), bundle " + (NorseFxResolver.BundlePresent ? "found." : "missing (vanilla fallback)."));
        }

        /// <summary>
        /// Creates a persistent host object for the element selector UI; DontDestroyOnLoad keeps it
        /// across scene loads. A failure is logged and leaves the plugin running without the menu.
        /// </summary>
        private static void CreateElementMenu()
        {
            try
            {
                GameObject host = new GameObject("Obdator_ElementMenuHost");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<ElementSelectorUi>();
            }
            catch (Exception e) { Log.LogError("Could not create the element menu: " + e); }
        }

        /// <summary>
        /// Same pattern as CreateElementMenu, for the Wind Impulse charge HUD.
        /// </summary>
        private static void CreateWindChargeHud()
        {
            try
            {
                GameObject host = new GameObject("Obdator_WindChargeHud");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<WindChargeHud>();
            }
            catch (Exception e) { Log.LogError("Could not create the Wind Impulse charge HUD: " + e); }
        }

        /// <summary>
        /// Always false on headless servers; otherwise true only on the frame the cached
        /// MenuKeyCode is pressed.
        /// </summary>
        internal static bool IsMenuKeyDown()
        {
            return !IsHeadless && Input.GetKeyDown(MenuKeyCode);
        }

        /// <summary>
        /// Case-insensitive parse of the MenuKey text into a KeyCode; a missing entry or unparsable
        /// text falls back to Semicolon, e.g. "f9" gives KeyCode.F9 and "Foo" gives Semicolon.
        /// </summary>
        private static void RefreshMenuKeyCode()
        {
            KeyCode parsed;
            MenuKeyCode = (MenuKey != null && Enum.TryParse(MenuKey.Value, true, out parsed))
                ? parsed
                : KeyCode.Semicolon;
        }

        /// <summary>
        /// Copies the parsed selection into ElementRegistry.Current, which TrySpawnElementStrike
        /// reads for each strike.
        /// </summary>
        private static void RefreshSelectedElement()
        {
            ElementRegistry.Current = ElementRegistry.Parse(SelectedElement.Value);
        }

        /// <summary>
        /// Rewrites a stored "Vent" or "Wind" (any letter case) to "Roche" and leaves every other
        /// value alone; it runs before RefreshSelectedElement so the parse sees the new value.
        /// </summary>
        private static void MigrateSelectedElement()
        {
            string v = SelectedElement.Value;
            if (!string.Equals(v, "Vent", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(v, "Wind", StringComparison.OrdinalIgnoreCase))
                return;

            SelectedElement.Value = "Roche";
            Log.LogInfo("Migrated SelectedElement from Vent/Wind to Roche.");
        }

        /// <summary>
        /// Sets selected Mjolnir entries to the values this package ships, saving Mjolnir's config
        /// only if at least one entry was changed.
        /// </summary>
        private static void ApplyBundledMjolnirDefaults(ConfigFile config)
        {
            if (config == null)
                return;

            bool changed = false;
            changed |= ApplyBundledMjolnirDefault(config, "Presentation", "CustomModelFlip", false);
            changed |= ApplyBundledMjolnirDefault(config, "TerrainImpact", "CratersEnabled", true);
            changed |= ApplyBundledMjolnirDefault(config, "TerrainImpact", "MaximumRadius", 10f);
            changed |= ApplyBundledMjolnirDefault(config, "TerrainImpact", "MaximumDepth", 6f);
            changed |= ApplyBundledMjolnirDefault(config, "TerrainImpact", "DistanceForMaximumContribution", 250f);
            changed |= ApplyBundledMjolnirDefault(config, "TerrainImpact", "FallAltitudeForMaximumContribution", 40f);
            changed |= ApplyBundledMjolnirDefault(config, "Throwing", "ImpactDamage", 250f);
            if (!changed)
                return;

            config.Save();
            Log.LogInfo("Applied Obdator's shipped Mjolnir defaults.");
        }

        /// <summary>
        /// Changes an entry only when it still holds its own default and that default differs from
        /// the target. A value the user edited is kept, but a value set back to the entry's default
        /// is replaced again at the next start. Returns true only when it wrote a value, and false
        /// when the entry is missing.
        /// </summary>
        private static bool ApplyBundledMjolnirDefault<T>(ConfigFile config, string section, string key, T value)
        {
            if (config == null)
                return false;
            if (!config.TryGetEntry<T>(section, key, out var entry))
            {
                Log.LogWarning("Mjolnir config entry missing; default not applied: " + section + "." + key);
                return false;
            }
            // Example: MaximumRadius still at its default and the default is not 10 → set to 10
            // and return true; already 10, or edited to another value → return false.
            if (!Equals(entry.Value, entry.DefaultValue) || Equals(entry.Value, value))
                return false;

            entry.Value = value;
            return true;
        }

        /// <summary>
        /// Moves the impact and HUD entries from earlier shipped defaults to the current ones and
        /// saves this plugin's config once if any of them moved.
        /// </summary>
        private static void MigrateObdatorMjolnirDefaults()
        {
            bool changed = false;
            changed |= MigrateDefault(MjolnirImpactRadius, 5f, 8f);
            changed |= MigrateDefault(MjolnirImpactDamageAmount, 120f, 250f);
            changed |= MigrateDefault(MjolnirImpactMinSpeed, 12f, 8f);
            changed |= MigrateDefault(MjolnirHudBottomMargin, 24f, 72f);

            if (!changed)
                return;
            // Relies on Instance being set at the start of Awake.
            Instance.Config.Save();
            Log.LogInfo("Applied Obdator's shipped Mjolnir impact and HUD defaults.");
        }

        /// <summary>
        /// Replaces the stored value only when it exactly equals the earlier default, e.g. Radius 5
        /// becomes 8 while a user's 6 stays 6; returns whether it wrote.
        /// </summary>
        private static bool MigrateDefault<T>(ConfigEntry<T> entry, T previous, T current)
        {
            if (entry == null || !EqualityComparer<T>.Default.Equals(entry.Value, previous))
                return false;
            entry.Value = current;
            return true;
        }

        /// <summary>
        /// Moves the staff-free cast key to "Alt+F" when it is a single key equal to F or to the MT
        /// Toki Step key; any exception is logged and the setting is left unchanged.
        /// </summary>
        private void MigrateStaffFreeCastKey()
        {
            try
            {
                if (!EnableStaffFreeWindImpulse.Value)
                    return;
                // Combo values like "Alt+F" fail this KeyCode parse and return here, so only
                // single-key settings are checked.
                if (!Enum.TryParse(StaffFreeCastKey.Value, true, out KeyCode key) || key == KeyCode.None)
                    return;

                // Example: "F" parses to KeyCode.F and conflicts; "G" conflicts only if MT's Paso
                // key is also G.
                bool conflicts = key == KeyCode.F ||
                    (MT.Core.MTKeys.Paso != null && key == MT.Core.MTKeys.Paso.Value);
                if (!conflicts)
                    return;

                // Saved at once so the migrated key is stored even if nothing else writes the
                // config.
                StaffFreeCastKey.Value = "Alt+F";
                Config.Save();
                Log.LogWarning("StaffFreeCastKey " + key + " conflicts with MT Toki Step; migrated to Alt+F.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not migrate StaffFreeCastKey: " + e.Message);
            }
        }

        /// <summary>
        /// Logs one error for each entry whose Id, cast to int, differs from its index in
        /// ElementRegistry.All; loading continues regardless.
        /// </summary>
        private static void ValidateElementRegistry()
        {
            for (int i = 0; i < ElementRegistry.All.Length; i++)
            {
                if ((int)ElementRegistry.All[i].Id != i)
                    Log.LogError("Element registry order mismatch at index " + i + ": " +
                                 ElementRegistry.All[i].Id);
            }
        }

        /// <summary>
        /// Watches only this plugin's config file; if the watcher cannot be created, hot reload is
        /// skipped and a warning is logged.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (string.IsNullOrEmpty(path)) return;
                _configWatcher = new FileSystemWatcher(
                    System.IO.Path.GetDirectoryName(path),
                    System.IO.Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime | NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                // Created and Renamed are handled too, so a replaced file also counts as a change,
                // not only an edit in place.
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
            }
            catch (Exception e) { Log.LogWarning("Config hot-reload unavailable: " + e.Message); }
        }

        /// <summary>
        /// Runs on the watcher's thread, so it only sets a flag; the reload itself happens in
        /// Update on the main thread.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            _pendingReload = true;
        }

        /// <summary>
        /// Debounce: each flagged change restarts a 0.35 s timer, so several writes in a row give
        /// one reload 0.35 s after the last. Unscaled time keeps the timer running when the game's
        /// time scale is zero.
        /// </summary>
        private void Update()
        {
            if (_pendingReload)
            {
                _pendingReload = false;
                _reloadDelay = 0.35f;
                return;
            }
            if (_reloadDelay <= 0f) return;
            _reloadDelay -= Time.unscaledDeltaTime;
            if (_reloadDelay > 0f) return;
            try
            {
                // Reload rereads the file; the two Refresh calls then rebuild the values cached
                // from MenuKey and SelectedElement.
                Config.Reload();
                RefreshMenuKeyCode();
                RefreshSelectedElement();
                Log.LogInfo("Config hot-reloaded (MenuKey=" + MenuKey.Value + ").");
            }
            catch (Exception e) { Log.LogWarning("Config reload failed: " + e.Message); }
        }

        /// <summary>
        /// Removes the recipe override, unloads the FX bundle and stops and disposes the file
        /// watcher so it raises no events after the plugin is gone.
        /// </summary>
        private void OnDestroy()
        {
            MjolnirRecipeOverride.Unregister();
            NorseFxResolver.Unload();
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }
        }

        // --------------------------- strike logic ------------------------

        internal static bool TrySpawnElementStrike(Player player)
        {
            // Returns false without effect for a null player, the Enabled switch off, a filtered
            // Mk-I jump, an unimplemented element, a missing ring or an exception; true means the
            // strike was broadcast.
            if (player == null) return false;
            if (!Enabled.Value) return false;

            // The stack check runs for every call, even when AffectMk1Jump is on, because isMk1
            // also decides the damage radius below.
            bool isMk1 = IsFromMk1Jump();
            if (!AffectMk1Jump.Value && isMk1) return false;

            try
            {
                Element element = ElementRegistry.Current;
                ElementDef def = ElementRegistry.Get(element);
                if (!def.Implemented || !ObdatorRings.IsEquipped(player, element)) return false;

                // Only Lightning uses the configurable hex tint; the other elements keep the tint
                // from their registry entry.
                Color tint = element == Element.Lightning ? ParseColor(ColorHex.Value) : def.Tint;
                RpcSync.Broadcast(element, player.transform.position,
                    Duration.Value, Radius.Value, Height.Value, tint);

                // Example with defaults: a non-Mk-I cast with a quality 3 ring hits enemies within
                // LandingRadius 4 m, while quality 2 or a Mk-I jump uses Radius 0.5 m.
                if (Damage.Value)
                {
                    // Staff-free q3/q4 casts use the landing radius; Mk-I jumps and q1/q2 keep the cast radius.
                    if (!isMk1 && ObdatorRings.GetEquippedQuality(player, element) >= CastLandingDamageMinQuality)
                        DamageEnemiesAt(player, player.transform.position, LandingRadius.Value, element);
                    else
                        DamageEnemies(player, Radius.Value, element);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.LogError("TrySpawnElementStrike failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Shorthand for DamageEnemiesAt centered on the player.
        /// </summary>
        private static void DamageEnemies(Player player, float radius, Element element)
        {
            DamageEnemiesAt(player, player.transform.position, radius, element);
        }

        /// <summary>
        /// Returns without damage when the player lacks the element's ring. Damage is interpolated
        /// between DamageMin and DamageMax by ElementalMagic level, then scaled by the ring
        /// multiplier.
        /// </summary>
        internal static void DamageEnemiesAt(Player player, Vector3 center, float radius, Element element)
        {
            if (player == null) return;
            if (!ObdatorRings.IsEquipped(player, element)) return;
            ElementDef def = ElementRegistry.Get(element);
            float level = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
            // Example with defaults 8 and 60: level 50 gives 8 + 52 × 0.5 = 34; level 0 gives 8,
            // and any level above 100 is clamped to 60.
            float damage = Mathf.Lerp(DamageMin.Value, DamageMax.Value, Mathf.Clamp01(level / 100f));
            damage *= ObdatorRings.GetDamageMultiplier(player, element);

            DamageEnemiesAtCore(player, center, radius, def, damage, level);
        }

        /// <summary>Lightning-typed area damage (high-fall thunder) with the same enemy filter
        /// as the elemental strike damage.</summary>
        internal static void DamageEnemiesWithLightning(Player player, Vector3 center, float radius, float damage)
        {
            // Unlike DamageEnemiesAt, this path checks no ring and applies the given damage
            // without scaling; the skill level is only recorded on the hit.
            if (player == null) return;
            float level = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
            DamageEnemiesAtCore(player, center, radius, ElementRegistry.Get(Element.Lightning), damage, level);
        }

        /// <summary>
        /// Hits each living, hostile, untamed non-player character that is not a trader and lies
        /// inside a sphere of the given radius around center, with one damage type chosen by the
        /// element.
        /// </summary>
        private static void DamageEnemiesAtCore(Player player, Vector3 center, float radius, ElementDef def, float damage, float level)
        {
            float r2 = radius * radius;
            // Iterates over a copy, so characters that die or despawn during c.Damage cannot
            // change the list being enumerated.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c == player || c.IsDead()) continue;
                if (c.IsPlayer() || c.IsTamed()) continue;
                if (c.GetComponent<Trader>() != null) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;

                Vector3 d = c.transform.position - center;
                // Compares squared distances to avoid a square root: radius 4 gives r2 = 16, so a
                // target at offset (3, 0, 3) has 18 and is skipped.
                if (d.sqrMagnitude > r2) continue;

                HitData hit = new HitData();
                // Blunt, Fire, Poison and Frost map to their own damage fields; Lightning and any
                // other value fall to the default lightning field.
                switch (def.Damage)
                {
                    case ElementDamage.Blunt: hit.m_damage.m_blunt = damage; break;
                    case ElementDamage.Fire: hit.m_damage.m_fire = damage; break;
                    case ElementDamage.Poison: hit.m_damage.m_poison = damage; break;
                    case ElementDamage.Frost: hit.m_damage.m_frost = damage; break;
                    default: hit.m_damage.m_lightning = damage; break;
                }
                hit.m_staggerMultiplier = def.StaggerMultiplier;
                hit.m_point = c.GetCenterPoint();
                // Pushes away from the impact center; a target exactly at the center gets a zero
                // direction.
                hit.m_dir = d.normalized;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                hit.m_skillLevel = level;
                // Recorded as the player's hit so that BaseAI and skill handling treat the player
                // as the attacker.
                hit.SetAttacker(player);
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Detects the Mk-I jump by scanning the call stack for any frame whose declaring type is
        /// named Mk1SaltoPatch; any failure while reading frames counts as not Mk-I.
        /// </summary>
        private static bool IsFromMk1Jump()
        {
            try
            {
                var st = new StackTrace(false);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    var m = st.GetFrame(i)?.GetMethod();
                    var t = m == null ? null : m.DeclaringType;
                    if (t != null && t.Name == "Mk1SaltoPatch") return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns "RRGGBB" with an optional leading '#' into an opaque Color; empty input uses the
        /// default tint, and text too short or not hex returns the fixed fallback color.
        /// </summary>
        internal static Color ParseColor(string hex)
        {
            if (string.IsNullOrEmpty(hex)) hex = "59BFFF";
            hex = hex.TrimStart('#');
            try
            {
                // Example: "#FF8000" becomes "FF8000", giving r = 255/255 = 1, g = 128/255 ≈
                // 0.502, b = 0.
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            }
            catch { return new Color(0.35f, 0.75f, 1f); }
        }
    }
}
