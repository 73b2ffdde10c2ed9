/*
 * Declares the hammer's BepInEx settings as get-only ConfigEntry<T> properties on the partial
 * MjolnirConfig class, grouped by name prefix such as Throw, Recall, LightningTrail,
 * CrosshairControl, Flight, ThunderClap, OverheadSlam, StormLine, Cyclone and MultiAngleBarrage.
 * No property here has a setter, so each entry reference can only be assigned while MjolnirConfig
 * is being constructed, and it stays fixed for the object's lifetime. The setting itself still
 * lives in the entry's Value, which BepInEx lets change at runtime and reports through the entry's
 * SettingChanged event. Code that uses these settings should therefore read Value when it needs
 * the number, rather than keeping a copy that would miss later edits.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMjolnir.Configuration
{
    public sealed partial class MjolnirConfig
    {
        /// <summary>
        /// Every property in this part is an auto-property with no body, so it adds no checks or
        /// defaults of its own. Any default, description or acceptable range is set where the entry
        /// is bound through BepInEx, not in these declarations. The sealed modifier applies to the
        /// whole class, because a partial type is sealed if any one of its parts says so.
        /// </summary>
        public ConfigEntry<int> ConfigSchema { get; }
        /// <summary>
        /// Enabled and ItemEnabled are separate boolean entries, so each can be switched
        /// independently in the config file; nothing in these declarations ties one to the other.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<bool> ItemEnabled { get; }
        public ConfigEntry<bool> Craftable { get; }
        /// <summary>
        /// This is a string entry, so BepInEx stores whatever text is written to the config file;
        /// the declaration does not limit it to any fixed set of names.
        /// </summary>
        public ConfigEntry<string> CraftingStation { get; }
        /// <summary>
        /// This is an integer entry, so fractional levels cannot be stored; any lower or upper
        /// bound depends on how the entry was bound.
        /// </summary>
        public ConfigEntry<int> MinimumStationLevel { get; }
        public ConfigEntry<bool> RequireUniqueHammer { get; }
        public ConfigEntry<bool> UseDurability { get; }
        public ConfigEntry<bool> AllowTeleport { get; }
        /// <summary>
        /// Melee damage and imbuement values are single-precision floats, each with its own entry,
        /// so they can be tuned separately without affecting the throw group below.
        /// </summary>
        public ConfigEntry<float> MeleeBluntDamage { get; }
        public ConfigEntry<float> MeleeLightningDamage { get; }
        public ConfigEntry<float> ImbuedLightningDamage { get; }
        public ConfigEntry<float> ImbuementDuration { get; }
        /// <summary>
        /// The three charge times form a minimum, full and maximum set of floats; these
        /// declarations do not require minimum ≤ full ≤ maximum, so any ordering has to come from
        /// the values chosen or from checks applied where the entries are bound.
        /// </summary>
        public ConfigEntry<float> ThrowMinimumChargeTime { get; }
        public ConfigEntry<float> ThrowFullChargeTime { get; }
        public ConfigEntry<float> ThrowMaximumChargeTime { get; }
        /// <summary>
        /// Speed and range come as quick and maximum pairs of floats, and the declarations leave
        /// any order between the two members of each pair unchecked.
        /// </summary>
        public ConfigEntry<float> ThrowQuickSpeed { get; }
        public ConfigEntry<float> ThrowMaximumSpeed { get; }
        public ConfigEntry<float> ThrowQuickRange { get; }
        public ConfigEntry<float> ThrowMaximumRange { get; }
        /// <summary>
        /// The three charge multipliers are separate entries for damage, structure damage and
        /// knockback, so one can be scaled without changing the other two.
        /// </summary>
        public ConfigEntry<float> ThrowChargeDamageMultiplier { get; }
        public ConfigEntry<float> ThrowChargeStructureDamageMultiplier { get; }
        public ConfigEntry<float> ThrowChargeKnockbackMultiplier { get; }
        /// <summary>
        /// A boolean entry, read through Value like the others; the declaration gives it no
        /// default.
        /// </summary>
        public ConfigEntry<bool> AllowThrowOvercharge { get; }
        public ConfigEntry<float> ThrowInheritedVelocity { get; }
        public ConfigEntry<float> ThrowMass { get; }
        public ConfigEntry<float> ThrowDrag { get; }
        public ConfigEntry<float> ThrowMaximumImpactSpeed { get; }
        public ConfigEntry<float> ThrowStamina { get; }
        public ConfigEntry<float> ThrowDamage { get; }
        public ConfigEntry<float> ThrowAimAssistDegrees { get; }
        /// <summary>
        /// The spin and wobble entries are plain floats, and the declarations place no range on
        /// them, so zero or negative values are not rejected here.
        /// </summary>
        public ConfigEntry<float> ThrowSpinRadius { get; }
        public ConfigEntry<float> ThrowSpinSpeed { get; }
        public ConfigEntry<float> ThrowSpinAcceleration { get; }
        public ConfigEntry<float> ThrowSpinMaximumRpm { get; }
        public ConfigEntry<float> ThrowSpinEffectIntensity { get; }
        public ConfigEntry<float> ThrowOrientationAuthority { get; }
        public ConfigEntry<float> ThrowMaximumWobble { get; }
        public ConfigEntry<float> ThrowWobbleStableSpeed { get; }
        public ConfigEntry<float> ThrowWobbleFrequency { get; }
        public ConfigEntry<float> ThrowWobbleDecay { get; }
        /// <summary>
        /// These three entries hold a UnityEngine.Vector3 each, so x, y and z travel together as
        /// one setting. The declaration does not normalize the vector, so an axis may be read back
        /// with any length.
        /// </summary>
        public ConfigEntry<Vector3> ThrowHeadForwardAxis { get; }
        public ConfigEntry<Vector3> ThrowHandleUpAxis { get; }
        public ConfigEntry<Vector3> ThrowCenterOfMassOffset { get; }
        /// <summary>
        /// The resting damping and sleep threshold entries are separate floats from the flight-time
        /// drag entry ThrowDrag above.
        /// </summary>
        public ConfigEntry<float> ThrowRestingLinearDamping { get; }
        public ConfigEntry<float> ThrowRestingAngularDamping { get; }
        public ConfigEntry<float> ThrowRestingSleepThreshold { get; }
        /// <summary>
        /// Magnetism, chaining and avoidance each have an on/off boolean followed by their own
        /// float tuning entries; the booleans and the numbers are independent settings.
        /// </summary>
        public ConfigEntry<bool> ThrowMagnetismEnabled { get; }
        public ConfigEntry<float> ThrowMagnetismRadius { get; }
        public ConfigEntry<float> ThrowMagnetismConeDegrees { get; }
        public ConfigEntry<float> ThrowMagnetismTurnRate { get; }
        public ConfigEntry<float> ThrowMagnetismMinimumSpeed { get; }
        public ConfigEntry<float> ThrowMagnetismMinimumCharge { get; }
        public ConfigEntry<bool> ThrowChainingEnabled { get; }
        /// <summary>
        /// An integer entry, so the maximum number of chain targets is always a whole count.
        /// </summary>
        public ConfigEntry<int> ThrowChainMaximumTargets { get; }
        public ConfigEntry<float> ThrowChainRadius { get; }
        public ConfigEntry<float> ThrowChainConeDegrees { get; }
        public ConfigEntry<float> ThrowChainSpeedRetention { get; }
        public ConfigEntry<float> ThrowChainMinimumCharge { get; }
        public ConfigEntry<bool> ThrowAvoidanceEnabled { get; }
        public ConfigEntry<float> ThrowAvoidanceProbeDistance { get; }
        public ConfigEntry<float> ThrowAvoidanceVerticalBias { get; }
        /// <summary>
        /// Four boolean switches for the lightning trail come first, followed by its numeric tuning
        /// entries; each switch is its own entry.
        /// </summary>
        public ConfigEntry<bool> LightningTrailFlightEnabled { get; }
        public ConfigEntry<bool> LightningTrailHammerEnabled { get; }
        public ConfigEntry<bool> LightningTrailAbilityEnabled { get; }
        public ConfigEntry<bool> LightningTrailGroundArcsEnabled { get; }
        public ConfigEntry<float> LightningTrailGroundArcInterval { get; }
        public ConfigEntry<float> LightningTrailGroundArcRadius { get; }
        public ConfigEntry<float> LightningTrailGroundArcDamage { get; }
        public ConfigEntry<float> LightningTrailIntensity { get; }
        /// <summary>
        /// The sky path group has its own boolean switch plus lifetime, two widths and a noise
        /// amplitude, kept apart from the general trail lifetime in LightningTrailLifetime below.
        /// </summary>
        public ConfigEntry<bool> LightningTrailSkyPathEnabled { get; }
        public ConfigEntry<float> LightningTrailSkyPathLifetime { get; }
        public ConfigEntry<float> LightningTrailSkyPathCoreWidth { get; }
        public ConfigEntry<float> LightningTrailSkyPathGlowWidth { get; }
        public ConfigEntry<float> LightningTrailSkyPathNoiseAmplitude { get; }
        /// <summary>
        /// Arc rates and lengths are floats; the minimum and maximum length pair carries no
        /// enforced ordering in these declarations.
        /// </summary>
        public ConfigEntry<float> LightningTrailArcsPerSecond { get; }
        public ConfigEntry<float> LightningTrailLocalArcsPerSecond { get; }
        public ConfigEntry<float> LightningTrailMinimumLength { get; }
        public ConfigEntry<float> LightningTrailMaximumLength { get; }
        public ConfigEntry<float> LightningTrailBranchChance { get; }
        /// <summary>
        /// Branch, arc and light limits are integer entries, so they hold whole counts, unlike the
        /// float chance and intensity entries around them.
        /// </summary>
        public ConfigEntry<int> LightningTrailMaximumBranches { get; }
        public ConfigEntry<float> LightningTrailAtmosphericChance { get; }
        public ConfigEntry<float> LightningTrailGlowIntensity { get; }
        public ConfigEntry<int> LightningTrailMaximumArcs { get; }
        public ConfigEntry<int> LightningTrailMaximumLights { get; }
        public ConfigEntry<float> LightningTrailLightIntensity { get; }
        public ConfigEntry<float> LightningTrailLifetime { get; }
        /// <summary>
        /// The qualified name Core.Gameplay is resolved by searching outward from this namespace,
        /// so it can refer to ValheimMjolnir.Core.Gameplay without a using directive for it.
        /// </summary>
        public ConfigEntry<Core.Gameplay.LightningTrailQuality> LightningTrailQualityPreset { get; }
        /// <summary>
        /// Recall speed is set by base and long-distance pairs for acceleration and maximum speed,
        /// next to two distance thresholds, all as independent floats.
        /// </summary>
        public ConfigEntry<float> RecallBaseAcceleration { get; }
        public ConfigEntry<float> RecallLongDistanceAcceleration { get; }
        public ConfigEntry<float> RecallBaseMaximumSpeed { get; }
        public ConfigEntry<float> RecallLongDistanceMaximumSpeed { get; }
        public ConfigEntry<float> RecallLongDistanceThreshold { get; }
        public ConfigEntry<float> RecallExtremeDistanceThreshold { get; }
        /// <summary>
        /// The catch entries cover deceleration distance, blend time in seconds and catch distance;
        /// their names keep them separate from the probe and steering entries further down.
        /// </summary>
        public ConfigEntry<float> RecallCatchDecelerationDistance { get; }
        public ConfigEntry<float> RecallCatchBlendSeconds { get; }
        public ConfigEntry<float> RecallCatchDistance { get; }
        public ConfigEntry<float> RecallDamageMultiplier { get; }
        public ConfigEntry<float> RecallTimeout { get; }
        /// <summary>
        /// RecallCollisionMode is referenced by its simple name, with only BepInEx.Configuration
        /// and UnityEngine imported, so it resolves from this namespace, an enclosing one, or one
        /// of those two imports.
        /// </summary>
        public ConfigEntry<RecallCollisionMode> RecallCollisions { get; }
        /// <summary>
        /// The steering group starts with a boolean switch, followed by float probe, avoidance and
        /// timing entries, and ends with the fallback setting.
        /// </summary>
        public ConfigEntry<bool> RecallSteeringEnabled { get; }
        public ConfigEntry<float> RecallProbeDistance { get; }
        public ConfigEntry<float> RecallProbeRadius { get; }
        public ConfigEntry<float> RecallAvoidanceStrength { get; }
        public ConfigEntry<float> RecallVerticalBias { get; }
        public ConfigEntry<float> RecallSteeringResponsiveness { get; }
        public ConfigEntry<float> RecallMaximumDetourTime { get; }
        public ConfigEntry<float> RecallStuckDetectionTime { get; }
        /// <summary>
        /// RecallSteeringFallback is resolved by simple name in the same way as
        /// RecallCollisionMode.
        /// </summary>
        public ConfigEntry<RecallSteeringFallback> RecallFallbackMode { get; }
        public ConfigEntry<float> LightningSummonDistance { get; }
        /// <summary>
        /// Crosshair control has a boolean switch, then float entries for range, motion, hover and
        /// stamina; the minimum and maximum range and speed pairs are not ordered by these
        /// declarations.
        /// </summary>
        public ConfigEntry<bool> CrosshairControlEnabled { get; }
        public ConfigEntry<float> CrosshairControlHoldThreshold { get; }
        public ConfigEntry<float> CrosshairControlMaximumRange { get; }
        public ConfigEntry<float> CrosshairControlMinimumRange { get; }
        public ConfigEntry<float> CrosshairControlSurfaceOffset { get; }
        public ConfigEntry<float> CrosshairControlAcceleration { get; }
        public ConfigEntry<float> CrosshairControlDeceleration { get; }
        public ConfigEntry<float> CrosshairControlMaximumSpeed { get; }
        public ConfigEntry<float> CrosshairControlMinimumSpeed { get; }
        public ConfigEntry<float> CrosshairControlTargetSmoothing { get; }
        public ConfigEntry<float> CrosshairControlHoverOscillation { get; }
        public ConfigEntry<float> CrosshairControlHoverFrequency { get; }
        /// <summary>
        /// The stamina-related entries include a base value, four multipliers, a maintenance drain,
        /// a minimum and an exhaustion lockout, each tunable on its own.
        /// </summary>
        public ConfigEntry<float> CrosshairControlBaseStamina { get; }
        public ConfigEntry<float> CrosshairControlSpeedMultiplier { get; }
        public ConfigEntry<float> CrosshairControlDistanceMultiplier { get; }
        public ConfigEntry<float> CrosshairControlLiftMultiplier { get; }
        public ConfigEntry<float> CrosshairControlCameraMultiplier { get; }
        public ConfigEntry<float> CrosshairControlMaintenanceDrain { get; }
        public ConfigEntry<float> CrosshairControlMinimumStamina { get; }
        public ConfigEntry<float> CrosshairControlMinimumWorthiness { get; }
        public ConfigEntry<float> CrosshairControlExhaustionLockout { get; }
        /// <summary>
        /// Structure damage has a boolean switch and a cinematic switch, then one float multiplier
        /// per material or structure name, so each category scales independently.
        /// </summary>
        public ConfigEntry<bool> DamageStructures { get; }
        public ConfigEntry<bool> CinematicDestruction { get; }
        public ConfigEntry<float> LightWoodMultiplier { get; }
        public ConfigEntry<float> CoreWoodMultiplier { get; }
        public ConfigEntry<float> HeavyWoodMultiplier { get; }
        public ConfigEntry<float> StoneMultiplier { get; }
        public ConfigEntry<float> ReinforcedStoneMultiplier { get; }
        public ConfigEntry<float> IronReinforcedMultiplier { get; }
        public ConfigEntry<float> BlackMarbleMultiplier { get; }
        public ConfigEntry<float> MetalMultiplier { get; }
        public ConfigEntry<float> ShipMultiplier { get; }
        /// <summary>
        /// Crater and grind trail settings each have a boolean switch and their own float size
        /// entries; CraterFallAltitudeScale is listed after the grind entries but its name groups
        /// it with the crater scales.
        /// </summary>
        public ConfigEntry<bool> ImpactCraters { get; }
        public ConfigEntry<float> CraterMaximumRadius { get; }
        public ConfigEntry<float> CraterMaximumDepth { get; }
        public ConfigEntry<float> CraterDistanceScale { get; }
        public ConfigEntry<bool> GrindTrails { get; }
        public ConfigEntry<float> GrindTrailRadius { get; }
        public ConfigEntry<float> GrindTrailDepth { get; }
        public ConfigEntry<float> GrindTrailLength { get; }
        public ConfigEntry<float> CraterFallAltitudeScale { get; }
        /// <summary>
        /// Lightning damage and stamina entries include minimum values alongside the main ones, and
        /// tap, charge-per-second and minimum stamina are separate floats.
        /// </summary>
        public ConfigEntry<float> LightningDamage { get; }
        public ConfigEntry<float> LightningMinimumDamage { get; }
        public ConfigEntry<float> LightningStamina { get; }
        public ConfigEntry<float> LightningTapStamina { get; }
        public ConfigEntry<float> LightningChargeStaminaPerSecond { get; }
        public ConfigEntry<float> LightningMinimumStamina { get; }
        public ConfigEntry<float> LightningRange { get; }
        public ConfigEntry<float> LightningTargetRadius { get; }
        public ConfigEntry<float> LightningDamageRadius { get; }
        public ConfigEntry<float> LightningMinimumDamageRadius { get; }
        public ConfigEntry<float> LightningStagger { get; }
        public ConfigEntry<float> LightningKnockback { get; }
        public ConfigEntry<float> LightningVisualRadius { get; }
        public ConfigEntry<float> LightningEffectIntensity { get; }
        public ConfigEntry<float> LightningLightIntensity { get; }
        public ConfigEntry<float> LightningEffectDuration { get; }
        /// <summary>
        /// The property and its type share the name LightingMode, and the same holds for
        /// LightningBoltStyle below. Inside this class C# resolves such a name to the type or to
        /// the property depending on use, so a bare LightingMode can mean either.
        /// </summary>
        public ConfigEntry<LightingMode> LightingMode { get; }
        public ConfigEntry<LightningBoltStyle> LightningBoltStyle { get; }
        public ConfigEntry<bool> LightningDistortion { get; }
        public ConfigEntry<float> LightningDistortionStrength { get; }
        public ConfigEntry<float> LightningDistortionLifetime { get; }
        /// <summary>
        /// Charge maximum, charge bonus and cooldown are floats, separate from the integer strike
        /// counts that follow.
        /// </summary>
        public ConfigEntry<float> LightningMaximumCharge { get; }
        public ConfigEntry<float> LightningMaximumChargeBonus { get; }
        public ConfigEntry<float> LightningCooldown { get; }
        /// <summary>
        /// Strike counts are integers: a minimum and maximum pair for normal strikes and a single
        /// count for charged strikes. The declarations do not require the minimum to be at most the
        /// maximum.
        /// </summary>
        public ConfigEntry<int> LightningNormalStrikeMinimum { get; }
        public ConfigEntry<int> LightningNormalStrikeMaximum { get; }
        public ConfigEntry<int> LightningChargedStrikeCount { get; }
        /// <summary>
        /// Spread radius, minimum spacing, strike interval and shockwave radius are float entries
        /// with no range attached here.
        /// </summary>
        public ConfigEntry<float> LightningStrikeSpreadRadius { get; }
        public ConfigEntry<float> LightningMinimumStrikeSpacing { get; }
        public ConfigEntry<float> LightningStrikeInterval { get; }
        public ConfigEntry<float> LightningShockwaveRadius { get; }
        /// <summary>
        /// Flight has a boolean switch followed by float tuning for speed, steering, collision,
        /// camera, stamina, gliding, descent and landing.
        /// </summary>
        public ConfigEntry<bool> EnableFlight { get; }
        public ConfigEntry<float> FlightSpeed { get; }
        public ConfigEntry<float> FlightAcceleration { get; }
        public ConfigEntry<float> FlightSteering { get; }
        public ConfigEntry<float> FlightLaunchPull { get; }
        public ConfigEntry<float> FlightSprintMultiplier { get; }
        public ConfigEntry<float> FlightCollisionWarningDistance { get; }
        public ConfigEntry<float> FlightHardCollisionSpeed { get; }
        public ConfigEntry<float> FlightMinimumStamina { get; }
        public ConfigEntry<float> FlightCameraLag { get; }
        public ConfigEntry<float> FlightCameraFovBoost { get; }
        public ConfigEntry<float> FlightStaminaPerSecond { get; }
        public ConfigEntry<float> FlightMomentumRetention { get; }
        public ConfigEntry<float> FlightGlideDrag { get; }
        public ConfigEntry<float> FlightGlideGravityMultiplier { get; }
        public ConfigEntry<float> FlightGlideSteeringStrength { get; }
        public ConfigEntry<float> FlightDescentAcceleration { get; }
        public ConfigEntry<float> FlightMaximumDescentSpeed { get; }
        /// <summary>
        /// The landing entries include an assist height and damping, a maximum safe speed, a
        /// maximum slope and a contact confirmation value, each its own float entry.
        /// </summary>
        public ConfigEntry<float> FlightLandingAssistHeight { get; }
        public ConfigEntry<float> FlightLandingAssistDamping { get; }
        public ConfigEntry<float> FlightMaximumSafeLandingSpeed { get; }
        public ConfigEntry<float> FlightMaximumLandingSlope { get; }
        public ConfigEntry<float> FlightGroundContactConfirmation { get; }
        /// <summary>
        /// A boolean entry, separate from the EnableFlight switch above.
        /// </summary>
        public ConfigEntry<bool> FlightDebugOverlay { get; }
        public ConfigEntry<float> GroundSlamDamage { get; }
        public ConfigEntry<float> GroundSlamRadius { get; }
        public ConfigEntry<float> GroundSlamLightningDamage { get; }
        public ConfigEntry<float> GroundSlamLightningRadius { get; }
        /// <summary>
        /// The branch count is an integer entry, while the other ground slam values around it are
        /// floats.
        /// </summary>
        public ConfigEntry<int> GroundSlamLightningBranches { get; }
        public ConfigEntry<float> GroundSlamCraterRadius { get; }
        public ConfigEntry<float> GroundSlamCraterDepth { get; }
        public ConfigEntry<bool> EnableThunderClap { get; }
        /// <summary>
        /// Thunder clap settings come as minimum and maximum pairs for radius, damage, stagger,
        /// knockback and expansion, plus maximum charge, stamina and cooldown. The declarations
        /// impose no order within each pair.
        /// </summary>
        public ConfigEntry<float> ThunderClapMinimumRadius { get; }
        public ConfigEntry<float> ThunderClapMaximumRadius { get; }
        public ConfigEntry<float> ThunderClapMinimumDamage { get; }
        public ConfigEntry<float> ThunderClapMaximumDamage { get; }
        public ConfigEntry<float> ThunderClapMinimumStagger { get; }
        public ConfigEntry<float> ThunderClapMaximumStagger { get; }
        public ConfigEntry<float> ThunderClapMinimumKnockback { get; }
        public ConfigEntry<float> ThunderClapMaximumKnockback { get; }
        public ConfigEntry<float> ThunderClapMinimumExpansion { get; }
        public ConfigEntry<float> ThunderClapMaximumExpansion { get; }
        public ConfigEntry<float> ThunderClapMaximumCharge { get; }
        public ConfigEntry<float> ThunderClapStamina { get; }
        public ConfigEntry<float> ThunderClapCooldown { get; }
        public ConfigEntry<bool> EnableOverheadSlam { get; }
        /// <summary>
        /// Three second-based thresholds named braced, charged and thunderous are independent
        /// floats, with no ordering between them enforced here.
        /// </summary>
        public ConfigEntry<float> OverheadSlamBracedSeconds { get; }
        public ConfigEntry<float> OverheadSlamChargedSeconds { get; }
        public ConfigEntry<float> OverheadSlamThunderousSeconds { get; }
        /// <summary>
        /// Overhead slam settings repeat the minimum and maximum pair pattern for radius, damage,
        /// stagger and knockback, followed by crater, stamina, timing and lightning entries.
        /// </summary>
        public ConfigEntry<float> OverheadSlamMinimumRadius { get; }
        public ConfigEntry<float> OverheadSlamMaximumRadius { get; }
        public ConfigEntry<float> OverheadSlamMinimumDamage { get; }
        public ConfigEntry<float> OverheadSlamMaximumDamage { get; }
        public ConfigEntry<float> OverheadSlamMinimumStagger { get; }
        public ConfigEntry<float> OverheadSlamMaximumStagger { get; }
        public ConfigEntry<float> OverheadSlamMinimumKnockback { get; }
        public ConfigEntry<float> OverheadSlamMaximumKnockback { get; }
        public ConfigEntry<float> OverheadSlamCraterRadius { get; }
        public ConfigEntry<float> OverheadSlamCraterDepth { get; }
        public ConfigEntry<float> OverheadSlamChargeStaminaPerSecond { get; }
        public ConfigEntry<float> OverheadSlamStamina { get; }
        public ConfigEntry<float> OverheadSlamCooldown { get; }
        public ConfigEntry<float> OverheadSlamRecoverySeconds { get; }
        public ConfigEntry<float> OverheadSlamLightningDamage { get; }
        public ConfigEntry<float> OverheadSlamLightningRadius { get; }
        /// <summary>
        /// A string entry, so it stores any text written to the config file; the declaration places
        /// no limit on the value.
        /// </summary>
        public ConfigEntry<string> OverheadSlamAnimationDonor { get; }
        public ConfigEntry<float> OverheadSlamImpactDelay { get; }
        /// <summary>
        /// Storm line has a boolean switch and float entries for geometry, combat, step-up and
        /// step-down limits, stamina and cooldown.
        /// </summary>
        public ConfigEntry<bool> EnableStormLine { get; }
        public ConfigEntry<float> StormLineLength { get; }
        public ConfigEntry<float> StormLineSpacing { get; }
        public ConfigEntry<float> StormLineSegmentInterval { get; }
        public ConfigEntry<float> StormLineRadius { get; }
        public ConfigEntry<float> StormLineDamage { get; }
        public ConfigEntry<float> StormLineStagger { get; }
        public ConfigEntry<float> StormLineKnockback { get; }
        public ConfigEntry<float> StormLineMaximumStepUp { get; }
        public ConfigEntry<float> StormLineMaximumStepDown { get; }
        public ConfigEntry<float> StormLineStamina { get; }
        public ConfigEntry<float> StormLineCooldown { get; }
        /// <summary>
        /// Cyclone settings are all floats after the switch, including a minimum and maximum orbit
        /// duration pair that these declarations do not order.
        /// </summary>
        public ConfigEntry<bool> EnableCyclone { get; }
        public ConfigEntry<float> CycloneRadius { get; }
        public ConfigEntry<float> CycloneHeight { get; }
        public ConfigEntry<float> CycloneOrbitVerticalAmplitude { get; }
        public ConfigEntry<float> CycloneGroundClearance { get; }
        public ConfigEntry<float> CycloneLinearSpeed { get; }
        public ConfigEntry<float> CycloneDamage { get; }
        public ConfigEntry<float> CycloneHitRadius { get; }
        public ConfigEntry<float> CycloneKnockback { get; }
        public ConfigEntry<float> CycloneStagger { get; }
        public ConfigEntry<float> CycloneStaminaPerSecond { get; }
        public ConfigEntry<float> CycloneTargetRange { get; }
        public ConfigEntry<float> CycloneChainTargetTimeout { get; }
        public ConfigEntry<float> CycloneOrbitMinimumSeconds { get; }
        public ConfigEntry<float> CycloneOrbitMaximumSeconds { get; }
        public ConfigEntry<float> CycloneSpinUpSeconds { get; }
        public ConfigEntry<float> CycloneWakeInterval { get; }
        /// <summary>
        /// The barrage group has a boolean switch and float tuning, with a minimum and maximum
        /// attack radius pair left unordered here.
        /// </summary>
        public ConfigEntry<bool> EnableMultiAngleBarrage { get; }
        public ConfigEntry<float> MultiAngleBarrageTargetRange { get; }
        public ConfigEntry<float> MultiAngleBarrageMinimumAttackRadius { get; }
        public ConfigEntry<float> MultiAngleBarrageMaximumAttackRadius { get; }
        public ConfigEntry<float> MultiAngleBarrageTransitionSpeed { get; }
        public ConfigEntry<float> MultiAngleBarrageImpactInterval { get; }
        public ConfigEntry<float> MultiAngleBarrageDamage { get; }
        public ConfigEntry<float> MultiAngleBarrageStagger { get; }
        public ConfigEntry<float> MultiAngleBarrageKnockback { get; }
        public ConfigEntry<float> MultiAngleBarrageStamina { get; }
        public ConfigEntry<float> MultiAngleBarrageCooldown { get; }
        public ConfigEntry<float> MultiAngleBarrageDetourChance { get; }
        public ConfigEntry<float> MultiAngleBarrageDetourRadius { get; }
        /// <summary>
        /// Secondary and arc target limits are integer entries, while the damage fraction entries
        /// next to them are floats.
        /// </summary>
        public ConfigEntry<int> MultiAngleBarrageMaximumSecondaries { get; }
        public ConfigEntry<float> MultiAngleBarrageSecondaryDamageFraction { get; }
        public ConfigEntry<float> MultiAngleBarrageReturnSpeedMultiplier { get; }
        public ConfigEntry<int> MultiAngleBarrageImpactArcTargets { get; }
        public ConfigEntry<float> MultiAngleBarrageImpactArcRadius { get; }
        public ConfigEntry<float> MultiAngleBarrageImpactArcDamageFraction { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherChance { get; }
        /// <summary>
        /// Declared as a float entry, so fractional values can be stored even though the name
        /// speaks of hits.
        /// </summary>
        public ConfigEntry<float> MultiAngleBarrageFinisherHitsFromDeath { get; }
    }
}
