/*
 * The rest of the configuration: the Bind helper the constructor calls for every ranged or plain
 * entry, the entries the other pieces do not declare, Save, and the three settings snapshots the
 * worthiness service hands to the core ledger, loss escalator and lightning potency policy.
 */
using BepInEx.Configuration;
using ValheimMjolnir.Contracts;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Configuration
{
    public sealed partial class MjolnirConfig
    {
        /// <summary>
        /// Every entry is get-only, so it is assigned once while the object is built and never
        /// replaced. Code that keeps an entry still sees its live Value, which BepInEx changes when
        /// the menu assigns it or the file is reloaded, and the entry raises SettingChanged when
        /// the value actually changes.
        /// </summary>
        public ConfigEntry<bool> EnableLightning { get; }
        public ConfigEntry<bool> EnableGroundSlam { get; }
        public ConfigEntry<bool> EnableSummon { get; }
        /// <summary>
        /// Enum entries are written to the file by member name, so a renamed member of
        /// MjolnirModelSelection no longer matches text already saved.
        /// MjolnirModelCatalog.Normalize turns a saved Official, or any value other than Default,
        /// Ornate and Legacy, into Default.
        /// </summary>
        public ConfigEntry<MjolnirModelSelection> Model { get; }
        public ConfigEntry<bool> CustomModel { get; }
        public ConfigEntry<float> CustomModelScale { get; }
        public ConfigEntry<bool> CustomModelFlip { get; }
        public ConfigEntry<float> CustomModelRotationX { get; }
        public ConfigEntry<float> CustomModelRotationY { get; }
        public ConfigEntry<float> CustomModelRotationZ { get; }
        public ConfigEntry<bool> EnablePowerAudio { get; }
        public ConfigEntry<float> PowerAudioVolume { get; }
        public ConfigEntry<bool> ReducedLightningFlash { get; }
        public ConfigEntry<float> ScreenShake { get; }
        public ConfigEntry<MessageMode> Messages { get; }
        public ConfigEntry<bool> ShowThrowMessages { get; }
        public ConfigEntry<bool> ShowRecallMessages { get; }
        public ConfigEntry<bool> ShowSummonMessages { get; }
        public ConfigEntry<bool> ShowDamageMessages { get; }
        public ConfigEntry<bool> ShowFailureMessages { get; }
        public ConfigEntry<float> MessageDisplayDuration { get; }
        public ConfigEntry<float> MessageCooldown { get; }
        public ConfigEntry<bool> ShowChargeHud { get; }
        public ConfigEntry<bool> ShowHammerDirectionIndicator { get; }
        public ConfigEntry<bool> ShowAbilityHud { get; }
        public ConfigEntry<bool> ShowHammerStateIndicator { get; }
        public ConfigEntry<bool> ShowStoredLightningMeter { get; }
        public ConfigEntry<bool> ShowWorthiness { get; }
        public ConfigEntry<bool> ShowAbilityChargeMeter { get; }
        public ConfigEntry<bool> ShowCooldownIndicators { get; }
        public ConfigEntry<float> AbilityHudAnchorX { get; }
        public ConfigEntry<float> AbilityHudAnchorY { get; }
        public ConfigEntry<bool> ShowUnlockNotifications { get; }
        public ConfigEntry<bool> ShowHammerMapMarker { get; }
        public ConfigEntry<float> HammerMapStationaryDelay { get; }
        public ConfigEntry<float> HammerMapStationarySpeed { get; }
        public ConfigEntry<float> HammerMapMovementResetSpeed { get; }
        public ConfigEntry<float> HammerMapUpdateInterval { get; }
        /// <summary>
        /// KeyboardShortcut entries are saved as text that names a main key followed by any
        /// modifier keys.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> OpenSettingsMenuKey { get; }
        public ConfigEntry<KeyboardShortcut> ThrowRecallKey { get; }
        public ConfigEntry<KeyboardShortcut> LightningKey { get; }
        public ConfigEntry<KeyboardShortcut> GodBlastKey { get; }
        public ConfigEntry<KeyboardShortcut> FlightKey { get; }
        public ConfigEntry<KeyboardShortcut> CancelAbilityKey { get; }
        public ConfigEntry<KeyboardShortcut> CrosshairControlKey { get; }
        public ConfigEntry<KeyboardShortcut> OverheadSlamKey { get; }
        public ConfigEntry<KeyboardShortcut> GroundedLightningRodKey { get; }
        public ConfigEntry<KeyboardShortcut> LightningStepKey { get; }
        public ConfigEntry<KeyboardShortcut> GuardKey { get; }
        public ConfigEntry<KeyboardShortcut> SentryKey { get; }
        public ConfigEntry<KeyboardShortcut> BifrostSelectKey { get; }
        public ConfigEntry<KeyboardShortcut> BifrostActivateKey { get; }
        public ConfigEntry<KeyboardShortcut> BifrostDepartKey { get; }
        public ConfigEntry<bool> EnableGuard { get; }
        public ConfigEntry<float> GuardAngle { get; }
        public ConfigEntry<float> GuardMitigation { get; }
        public ConfigEntry<float> GuardStaminaPerSecond { get; }
        public ConfigEntry<float> GuardAbsorptionStamina { get; }
        public ConfigEntry<float> GuardPerfectWindow { get; }
        public ConfigEntry<float> GuardLightningMultiplier { get; }
        public ConfigEntry<float> GuardElementalMultiplier { get; }
        public ConfigEntry<float> GuardBossMultiplier { get; }
        public ConfigEntry<float> GuardChargeCap { get; }
        public ConfigEntry<float> GuardChargeConversion { get; }
        public ConfigEntry<KeyboardShortcut> AbilityModifierKey { get; }
        public ConfigEntry<float> AbilityHoldSeconds { get; }
        public ConfigEntry<bool> EnableGodBlast { get; }
        public ConfigEntry<float> GodBlastMinimumCharge { get; }
        public ConfigEntry<float> GodBlastMaximumCharge { get; }
        public ConfigEntry<float> GodBlastTurnRate { get; }
        public ConfigEntry<float> GodBlastRange { get; }
        public ConfigEntry<float> GodBlastWidth { get; }
        public ConfigEntry<float> GodBlastDamage { get; }
        public ConfigEntry<float> GodBlastStagger { get; }
        public ConfigEntry<float> GodBlastRecoil { get; }
        public ConfigEntry<float> GodBlastTickInterval { get; }
        public ConfigEntry<float> GodBlastStaminaPerSecond { get; }
        public ConfigEntry<float> GodBlastEitrCost { get; }
        public ConfigEntry<float> GodBlastCooldown { get; }
        public ConfigEntry<float> GodBlastDuration { get; }
        public ConfigEntry<float> GodBlastPostDischargeSeconds { get; }
        public ConfigEntry<bool> GodBlastStructureDamage { get; }
        public ConfigEntry<float> GodBlastStructureDamageMultiplier { get; }
        public ConfigEntry<float> GodBlastVfxIntensity { get; }
        public ConfigEntry<bool> WorldPlacedHammer { get; }
        public ConfigEntry<bool> RavenCommentaryEnabled { get; }
        public ConfigEntry<bool> RestingBeaconEnabled { get; }
        public ConfigEntry<float> RestingBeaconMinimumInterval { get; }
        public ConfigEntry<float> RestingBeaconMaximumInterval { get; }
        public ConfigEntry<float> RestingBeaconBoltHeight { get; }
        public ConfigEntry<bool> FearEnabled { get; }
        public ConfigEntry<float> FearRadius { get; }
        public ConfigEntry<bool> DistantThunderEnabled { get; }
        public ConfigEntry<float> DistantThunderRange { get; }
        public ConfigEntry<float> FlightHammerRoll { get; }
        public ConfigEntry<MjolnirStorageAttachmentMode> StorageAttachmentMode { get; }
        public ConfigEntry<bool> MultiplayerEnabled { get; }
        public ConfigEntry<Networking.MjolnirNetLogLevel> NetworkLogLevel { get; }
        public ConfigEntry<bool> DeveloperMode { get; }
        public ConfigEntry<bool> VerboseLogging { get; }
        public ConfigEntry<float> HipAttachmentPositionX { get; }
        public ConfigEntry<float> HipAttachmentPositionY { get; }
        public ConfigEntry<float> HipAttachmentPositionZ { get; }
        public ConfigEntry<float> HipAttachmentLegFollow { get; }
        public ConfigEntry<bool> HipAttachmentHeadUp { get; }
        public ConfigEntry<float> HipAttachmentRotationX { get; }
        public ConfigEntry<float> HipAttachmentRotationY { get; }
        public ConfigEntry<float> HipAttachmentRotationZ { get; }
        public ConfigEntry<float> HipAttachmentScale { get; }
        public ConfigEntry<bool> HipAttachmentDebug { get; }
        public ConfigEntry<bool> HipAttachmentDebugVisualization { get; }
        /// <summary>
        /// Disabled is the enum's zero member, the value default(MjolnirAuthorityMode) yields.
        /// </summary>
        public ConfigEntry<MjolnirAuthorityMode> AuthorityMode { get; }

        /// <summary>
        /// Writes every entry to the file now, as the menu does after each change.
        /// </summary>
        public void Save() => configFile.Save();

        /// <summary>
        /// Builds a fresh WorthinessLedgerSettings from the entries' current values on every call,
        /// so a changed setting reaches the ledger only the next time this is called. The twelve
        /// values are passed by position, ten Deed entries and then the living resistance and
        /// floor, so their order has to follow the constructor's parameters.
        /// </summary>
        internal WorthinessLedgerSettings LedgerSettings() => new WorthinessLedgerSettings(
            DeedSparedFleeingFoe.Value,
            DeedStruckFleeingFoe.Value,
            DeedDefeatedStrongerFoe.Value,
            DeedStruckHelplessCreature.Value,
            DeedPunchedDown.Value,
            DeedHeldTheLine.Value,
            DeedShieldedAnother.Value,
            DeedDiedInHubris.Value,
            DeedDiedFighting.Value,
            DeedFelledAGuardian.Value,
            LivingWorthinessResistance.Value,
            LivingWorthinessFloor.Value);

        /// <summary>
        /// Like LedgerSettings, this reads current values into a new snapshot on each call. The
        /// three values go by position: first share, growth, then window seconds.
        /// </summary>
        internal RepeatedLossSettings LossEscalation() => new RepeatedLossSettings(
            RepeatedLossFirstShare.Value,
            RepeatedLossGrowth.Value,
            RepeatedLossWindowSeconds.Value);

        /// <summary>
        /// With WorthinessLightning.Enabled off, every bolt lands as authored at any worthiness.
        /// </summary>
        internal LightningPotencySettings LightningPotencyRamp() => LightningPotencyEnabled.Value
            ? new LightningPotencySettings(
                LightningPotencyMinimumDamage.Value,
                LightningPotencyMinimumVisual.Value,
                LightningPotencyMaximumVisual.Value,
                LightningPotencyCurve.Value)
            : LightningPotencySettings.Disabled;

        /// <summary>
        /// Binds one entry under section and key with its description and, when given, the range
        /// or list BepInEx holds its value to.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(
            ConfigFile config,
            string section,
            string key,
            T defaultValue,
            string description,
            AcceptableValueBase? acceptableValues = null)
        {
            // ConfigFile.Bind hands back the entry already bound under the same section and key
            // rather than creating a second one. A value already stored in the file under that key
            // wins over defaultValue, which only seeds a missing key. A null acceptableValues
            // leaves the value unrestricted.
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}
