/*
 * Declares the settings of MjolnirConfig as get-only BepInEx ConfigEntry properties, each typed to
 * the kind of value it holds: float for most amounts, int where only whole numbers are accepted,
 * bool for switches, one string, and two entries typed to the WorthinessMode and PerformancePreset
 * enums. The properties run in blocks that share a name prefix, many of them opening with an
 * Enable* bool. Callers reach each setting through the entry's Value, which BepInEx updates when
 * the setting is assigned or the config file is reloaded.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMjolnir.Configuration
{
    public sealed partial class MjolnirConfig
    {
        /// <summary>
        /// The MultiAngleBarrageFinisher entries come first: six floats followed by two bools. Like
        /// every property here, each is a get-only auto-property, so its backing field is readonly
        /// and the entry object can be assigned only while a MjolnirConfig is being constructed;
        /// changing a setting afterwards means assigning the entry's Value, never swapping in a
        /// different entry.
        /// </summary>
        public ConfigEntry<float> MultiAngleBarrageFinisherLaunchSpeed { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherRiseSeconds { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherHangSeconds { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherSmashSpeed { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherImpactRadius { get; }
        public ConfigEntry<float> MultiAngleBarrageFinisherMaximumMass { get; }
        public ConfigEntry<bool> MultiAngleBarrageFinisherAllowBosses { get; }
        public ConfigEntry<bool> MultiAngleBarrageFinisherAlways { get; }
        /// <summary>
        /// The LargeEnemyCombo block runs from here through the finisher settings below; its two
        /// int entries, LargeEnemyComboHitCount and LargeEnemyComboFinisherAirHits, take only whole
        /// numbers, and the other entries are floats apart from three bools.
        /// </summary>
        public ConfigEntry<bool> EnableLargeEnemyCombo { get; }
        public ConfigEntry<float> LargeEnemyComboTargetRange { get; }
        public ConfigEntry<float> LargeEnemyComboSizeThreshold { get; }
        public ConfigEntry<float> LargeEnemyComboMassThreshold { get; }
        public ConfigEntry<float> LargeEnemyComboMaxHealthFallback { get; }
        public ConfigEntry<float> LargeEnemyComboSwitchSizeMultiplier { get; }
        public ConfigEntry<int> LargeEnemyComboHitCount { get; }
        public ConfigEntry<float> LargeEnemyComboMovementSpeed { get; }
        public ConfigEntry<float> LargeEnemyComboAcceleration { get; }
        public ConfigEntry<float> LargeEnemyComboDeceleration { get; }
        public ConfigEntry<float> LargeEnemyComboStagingDistance { get; }
        public ConfigEntry<float> LargeEnemyComboFollowThroughDistance { get; }
        public ConfigEntry<float> LargeEnemyComboTravelSeconds { get; }
        public ConfigEntry<float> LargeEnemyComboAnticipationSeconds { get; }
        public ConfigEntry<float> LargeEnemyComboHitRadius { get; }
        public ConfigEntry<float> LargeEnemyComboImpactInterval { get; }
        public ConfigEntry<float> LargeEnemyComboDamage { get; }
        public ConfigEntry<float> LargeEnemyComboStagger { get; }
        public ConfigEntry<float> LargeEnemyComboKnockback { get; }
        public ConfigEntry<float> LargeEnemyComboStamina { get; }
        public ConfigEntry<float> LargeEnemyComboCooldown { get; }
        /// <summary>
        /// LargeEnemyComboFinisherEnabled is its own bool, separate from EnableLargeEnemyCombo at
        /// the head of the block; the declarations do not link the two, so each is read
        /// independently.
        /// </summary>
        public ConfigEntry<bool> LargeEnemyComboFinisherEnabled { get; }
        /// <summary>
        /// The two HP threshold entries are independent floats; nothing in their declarations keeps
        /// one above or below the other.
        /// </summary>
        public ConfigEntry<float> LargeEnemyComboFinisherHpThreshold { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherGuaranteedHpThreshold { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherCaptureSeconds { get; }
        /// <summary>
        /// Minimum and maximum lift heights are separate entries with no declared constraint
        /// between them, so editing one leaves the other unchanged.
        /// </summary>
        public ConfigEntry<float> LargeEnemyComboFinisherLiftMinimumHeight { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherLiftMaximumHeight { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherLiftAcceleration { get; }
        public ConfigEntry<int> LargeEnemyComboFinisherAirHits { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherApexOvershootHeight { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherApexPauseSeconds { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherInitialDownwardVelocity { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherDownwardAcceleration { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherMaximumDownwardVelocity { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherLightningMultiplier { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherImpactCraterMultiplier { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherImpactShockwaveRadius { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherImpactDamage { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherRecoverySeconds { get; }
        public ConfigEntry<float> LargeEnemyComboFinisherMaximumMass { get; }
        public ConfigEntry<bool> LargeEnemyComboFinisherAllowBosses { get; }
        /// <summary>
        /// The ChainLightning group mixes float amounts with two int limits,
        /// ChainLightningMaximumJumps and ChainLightningMaximumMetalConductors, and two bool
        /// switches besides the enable flag.
        /// </summary>
        public ConfigEntry<bool> EnableChainLightning { get; }
        public ConfigEntry<float> ChainLightningDamage { get; }
        public ConfigEntry<float> ChainLightningRetained { get; }
        public ConfigEntry<float> ChainLightningJumpDistance { get; }
        public ConfigEntry<int> ChainLightningMaximumJumps { get; }
        public ConfigEntry<float> ChainLightningJumpInterval { get; }
        public ConfigEntry<bool> ChainLightningConductThroughMetal { get; }
        public ConfigEntry<bool> ChainLightningConductThroughWet { get; }
        public ConfigEntry<int> ChainLightningMaximumMetalConductors { get; }
        public ConfigEntry<float> ChainLightningStagger { get; }
        public ConfigEntry<float> ChainLightningKnockback { get; }
        public ConfigEntry<float> ChainLightningStamina { get; }
        public ConfigEntry<float> ChainLightningCooldown { get; }

        /// <summary>
        /// Reading entry.Value at the moment of use picks up the current setting, whereas copying a
        /// Value into a field keeps the old number until that field is refreshed; this holds for
        /// this group and every other entry in the class.
        /// </summary>
        public ConfigEntry<bool> EnableLightningPillars { get; }
        /// <summary>
        /// LightningPillarCount and LightningPillarActiveLimit are both int entries but separate
        /// settings; the declarations do not require either to stay at or below the other.
        /// </summary>
        public ConfigEntry<int> LightningPillarCount { get; }
        public ConfigEntry<int> LightningPillarActiveLimit { get; }
        public ConfigEntry<float> LightningPillarRingRadius { get; }
        public ConfigEntry<float> LightningPillarRange { get; }
        public ConfigEntry<float> LightningPillarRadius { get; }
        public ConfigEntry<float> LightningPillarHeight { get; }
        public ConfigEntry<float> LightningPillarDamage { get; }
        public ConfigEntry<float> LightningPillarStagger { get; }
        public ConfigEntry<float> LightningPillarKnockback { get; }
        public ConfigEntry<float> LightningPillarPulseInterval { get; }
        public ConfigEntry<float> LightningPillarRiseInterval { get; }
        public ConfigEntry<float> LightningPillarDuration { get; }
        public ConfigEntry<float> LightningPillarStamina { get; }
        public ConfigEntry<float> LightningPillarCooldown { get; }
        /// <summary>
        /// The GroundedLightningRod group ends with its own bool, GroundedLightningRodVfx, distinct
        /// from the enable switch at its start; GroundedLightningRodMaximumTargets is its only int
        /// entry.
        /// </summary>
        public ConfigEntry<bool> EnableGroundedLightningRod { get; }
        public ConfigEntry<float> GroundedLightningRodCooldown { get; }
        public ConfigEntry<float> GroundedLightningRodStamina { get; }
        public ConfigEntry<float> GroundedLightningRodDuration { get; }
        public ConfigEntry<float> GroundedLightningRodRadius { get; }
        public ConfigEntry<float> GroundedLightningRodScanInterval { get; }
        public ConfigEntry<float> GroundedLightningRodPulseInterval { get; }
        public ConfigEntry<int> GroundedLightningRodMaximumTargets { get; }
        public ConfigEntry<float> GroundedLightningRodDamage { get; }
        public ConfigEntry<float> GroundedLightningRodStagger { get; }
        public ConfigEntry<bool> GroundedLightningRodVfx { get; }

        /// <summary>
        /// The AssistedLeap group is one enable switch followed only by float entries.
        /// </summary>
        public ConfigEntry<bool> EnableAssistedLeap { get; }
        public ConfigEntry<float> AssistedLeapPullSpeed { get; }
        public ConfigEntry<float> AssistedLeapRange { get; }
        public ConfigEntry<float> AssistedLeapPullSeconds { get; }
        public ConfigEntry<float> AssistedLeapStamina { get; }
        public ConfigEntry<float> AssistedLeapCooldown { get; }
        public ConfigEntry<float> AssistedLeapProtectionSeconds { get; }

        /// <summary>
        /// FlightChargeLaunchSpeed and FlightChargeMaximumSpeed are independent floats; nothing in
        /// these declarations keeps the launch value within the maximum.
        /// </summary>
        public ConfigEntry<bool> EnableFlightCharge { get; }
        public ConfigEntry<float> FlightChargeLaunchSpeed { get; }
        public ConfigEntry<float> FlightChargeMaximumSpeed { get; }
        public ConfigEntry<float> FlightChargeSteering { get; }
        public ConfigEntry<float> FlightChargeMaximumSeconds { get; }
        public ConfigEntry<float> FlightChargeMaximumDistance { get; }
        public ConfigEntry<float> FlightChargeDamage { get; }
        public ConfigEntry<float> FlightChargeStagger { get; }
        public ConfigEntry<float> FlightChargeKnockback { get; }
        public ConfigEntry<float> FlightChargeImpactRadius { get; }
        public ConfigEntry<float> FlightChargeLightStructureThreshold { get; }
        public ConfigEntry<float> FlightChargeStamina { get; }
        public ConfigEntry<float> FlightChargeCooldown { get; }

        /// <summary>
        /// Besides its enable switch, the LightningStep group holds two more bools,
        /// LightningStepAllowAirborne and LightningStepPassLargeTargets; every other entry in it is
        /// a float.
        /// </summary>
        public ConfigEntry<bool> EnableLightningStep { get; }
        public ConfigEntry<float> LightningStepCooldown { get; }
        public ConfigEntry<float> LightningStepStamina { get; }
        public ConfigEntry<float> LightningStepRange { get; }
        public ConfigEntry<float> LightningStepSpeed { get; }
        public ConfigEntry<bool> LightningStepAllowAirborne { get; }
        public ConfigEntry<float> LightningStepVerticalLimit { get; }
        public ConfigEntry<float> LightningStepMomentumBlend { get; }
        public ConfigEntry<float> LightningStepDamage { get; }
        public ConfigEntry<float> LightningStepStagger { get; }
        public ConfigEntry<bool> LightningStepPassLargeTargets { get; }

        /// <summary>
        /// SentryZapDamageMinimum and SentryZapDamageMaximum are declared as two unlinked floats
        /// with no constraint between them.
        /// </summary>
        public ConfigEntry<bool> EnableSentry { get; }
        public ConfigEntry<float> SentryZapRange { get; }
        public ConfigEntry<float> SentryZapInterval { get; }
        public ConfigEntry<float> SentryZapDamageMinimum { get; }
        public ConfigEntry<float> SentryZapDamageMaximum { get; }
        public ConfigEntry<float> SentryBrightness { get; }
        public ConfigEntry<float> SentryOrbitRadius { get; }
        public ConfigEntry<float> SentryOrbitSpeed { get; }
        public ConfigEntry<float> SentryWorldReach { get; }
        /// <summary>
        /// ThunderGodOrbitPhantomCount is the group's only int; the entries after the enable switch
        /// are otherwise floats.
        /// </summary>
        public ConfigEntry<bool> EnableThunderGodOrbit { get; }
        public ConfigEntry<float> ThunderGodOrbitDuration { get; }
        public ConfigEntry<int> ThunderGodOrbitPhantomCount { get; }
        public ConfigEntry<float> ThunderGodOrbitRadius { get; }
        public ConfigEntry<float> ThunderGodOrbitSpeed { get; }
        public ConfigEntry<float> ThunderGodOrbitDiveInterval { get; }
        public ConfigEntry<float> ThunderGodOrbitDiveSpeed { get; }
        public ConfigEntry<float> ThunderGodOrbitDiveDamage { get; }
        public ConfigEntry<float> ThunderGodOrbitFinisherDamage { get; }
        public ConfigEntry<float> ThunderGodOrbitFinisherRadius { get; }
        public ConfigEntry<float> ThunderGodOrbitStamina { get; }
        public ConfigEntry<float> ThunderGodOrbitCooldown { get; }
        /// <summary>
        /// The CloneStorm group holds three int entries, CloneStormMaxHammers, CloneStormCount and
        /// CloneStormTargetsPerClone, among its floats; the two damage-fraction bounds and the hold
        /// and charge time entries are each separate settings with no declared link.
        /// </summary>
        public ConfigEntry<bool> EnableCloneStorm { get; }
        public ConfigEntry<float> CloneStormChargeThreshold { get; }
        public ConfigEntry<float> CloneStormMaxHoldSeconds { get; }
        public ConfigEntry<float> CloneStormSecondsPerHammer { get; }
        public ConfigEntry<int> CloneStormMaxHammers { get; }
        public ConfigEntry<float> CloneStormDamageFractionMin { get; }
        public ConfigEntry<float> CloneStormDamageFractionMax { get; }
        public ConfigEntry<float> CloneStormMaxChargeTime { get; }
        public ConfigEntry<int> CloneStormCount { get; }
        public ConfigEntry<float> CloneStormFormationAngle { get; }
        public ConfigEntry<float> CloneStormFormationRadius { get; }
        public ConfigEntry<float> CloneStormLaunchInterval { get; }
        public ConfigEntry<float> CloneStormDamagePerClone { get; }
        public ConfigEntry<int> CloneStormTargetsPerClone { get; }
        public ConfigEntry<float> CloneStormFinisherDamage { get; }
        public ConfigEntry<float> CloneStormDetonationDamage { get; }
        public ConfigEntry<float> CloneStormTrailLifetime { get; }
        public ConfigEntry<float> CloneStormStamina { get; }
        public ConfigEntry<float> CloneStormCooldown { get; }
        /// <summary>
        /// The two SentryPower entries are declared after the CloneStorm group rather than beside
        /// the Sentry entries; declaration order inside the class has no effect on reading a
        /// property by name.
        /// </summary>
        public ConfigEntry<float> SentryPowerTargetRadius { get; }
        public ConfigEntry<int> SentryPowerMaxTargets { get; }
        /// <summary>
        /// HeavenfallMinimumHeight and HeavenfallMaximumHeight carry no ordering constraint between
        /// them, and HeavenfallBranches is the group's only int.
        /// </summary>
        public ConfigEntry<bool> EnableHeavenfall { get; }
        public ConfigEntry<float> HeavenfallMinimumHeight { get; }
        public ConfigEntry<float> HeavenfallMaximumHeight { get; }
        public ConfigEntry<float> HeavenfallRange { get; }
        public ConfigEntry<float> HeavenfallDescentSeconds { get; }
        public ConfigEntry<float> HeavenfallRadius { get; }
        public ConfigEntry<float> HeavenfallDamage { get; }
        public ConfigEntry<float> HeavenfallStagger { get; }
        public ConfigEntry<float> HeavenfallKnockback { get; }
        public ConfigEntry<int> HeavenfallBranches { get; }
        public ConfigEntry<float> HeavenfallProtectionSeconds { get; }
        public ConfigEntry<float> HeavenfallStamina { get; }
        public ConfigEntry<float> HeavenfallCooldown { get; }

        /// <summary>
        /// ThunderSpear keeps two parallel float sets, plain and Blast-prefixed; they are distinct
        /// entries, so changing a spear value leaves its Blast counterpart as it was.
        /// </summary>
        public ConfigEntry<bool> EnableThunderSpear { get; }
        public ConfigEntry<float> ThunderSpearRange { get; }
        public ConfigEntry<float> ThunderSpearDamage { get; }
        public ConfigEntry<float> ThunderSpearStagger { get; }
        public ConfigEntry<float> ThunderSpearKnockback { get; }
        public ConfigEntry<float> ThunderSpearBlastRadius { get; }
        public ConfigEntry<float> ThunderSpearBlastDamage { get; }
        public ConfigEntry<float> ThunderSpearBlastStagger { get; }
        public ConfigEntry<float> ThunderSpearBlastKnockback { get; }
        public ConfigEntry<float> ThunderSpearStamina { get; }
        public ConfigEntry<float> ThunderSpearCooldown { get; }
        /// <summary>
        /// LightningResistance sits in this run without the Absorption prefix shared by the three
        /// floats after it; all four follow the single enable switch.
        /// </summary>
        public ConfigEntry<bool> EnableLightningAbsorption { get; }
        public ConfigEntry<float> LightningResistance { get; }
        public ConfigEntry<float> AbsorptionRatio { get; }
        public ConfigEntry<float> AbsorptionChargeCap { get; }
        public ConfigEntry<float> AbsorptionDecayPerSecond { get; }

        /// <summary>
        /// From here the charge, tier and empowerment entries each stand alone; the Enable*
        /// switches among them are separate bools, and the multipliers are plain floats with no
        /// range attached by these declarations.
        /// </summary>
        public ConfigEntry<float> BankedCharge { get; }
        public ConfigEntry<float> BaseChargeIntervalSeconds { get; }
        public ConfigEntry<float> StormChargePerSecond { get; }
        public ConfigEntry<bool> EnableImpactResistance { get; }
        public ConfigEntry<bool> EnableWorthinessTiers { get; }
        public ConfigEntry<float> TierDropMargin { get; }
        public ConfigEntry<bool> EnableStormEmpowerment { get; }
        /// <summary>
        /// The four Empowered*Multiplier entries are separate floats, so damage, stamina, cooldown
        /// and incoming-damage factors can each be set without affecting the others.
        /// </summary>
        public ConfigEntry<float> EmpoweredDamageMultiplier { get; }
        public ConfigEntry<float> EmpoweredStaminaMultiplier { get; }
        public ConfigEntry<float> EmpoweredCooldownMultiplier { get; }
        public ConfigEntry<float> EmpoweredIncomingDamageMultiplier { get; }
        public ConfigEntry<bool> ShowEmpowermentStatusIcon { get; }
        /// <summary>
        /// GodOfThunderStaminaMultiplier and GodOfThunderStaminaPerSecond are two different
        /// entries; apart from its enable switch the group holds only floats.
        /// </summary>
        public ConfigEntry<bool> EnableGodOfThunder { get; }
        public ConfigEntry<float> GodOfThunderMinimumCharge { get; }
        public ConfigEntry<float> GodOfThunderDurationSeconds { get; }
        public ConfigEntry<float> GodOfThunderDamageMultiplier { get; }
        public ConfigEntry<float> GodOfThunderStaminaMultiplier { get; }
        public ConfigEntry<float> GodOfThunderStaminaPerSecond { get; }
        public ConfigEntry<float> GodOfThunderStrikeInterval { get; }
        public ConfigEntry<float> GodOfThunderStrikeRange { get; }
        public ConfigEntry<float> GodOfThunderStrikeRadius { get; }
        public ConfigEntry<float> GodOfThunderStrikeDamage { get; }
        public ConfigEntry<float> GodOfThunderCooldown { get; }
        public ConfigEntry<bool> EnableSummonStorm { get; }
        /// <summary>
        /// SummonStormEnvironment is the only string entry in the class; its declaration does not
        /// restrict the value to any set of names.
        /// </summary>
        public ConfigEntry<string> SummonStormEnvironment { get; }
        public ConfigEntry<float> SummonStormDurationSeconds { get; }
        public ConfigEntry<float> SummonStormCharge { get; }
        public ConfigEntry<float> SummonStormStaminaCost { get; }
        public ConfigEntry<float> SummonStormUpkeepPerSecond { get; }
        public ConfigEntry<float> SummonStormCooldown { get; }
        public ConfigEntry<float> SummonStormHoldSeconds { get; }
        public ConfigEntry<float> SummonStormMaximumChargeSeconds { get; }
        /// <summary>
        /// SummonStormStrikesPerVolley and SummonStormCastLightningBranches are the SummonStorm
        /// group's int entries; the remaining settings after the enable switch are floats.
        /// </summary>
        public ConfigEntry<int> SummonStormStrikesPerVolley { get; }
        public ConfigEntry<float> SummonStormStrikeIntervalSeconds { get; }
        public ConfigEntry<float> SummonStormStrikeRadius { get; }
        public ConfigEntry<float> SummonStormStrikeImpactRadius { get; }
        public ConfigEntry<float> SummonStormStrikeDamage { get; }
        public ConfigEntry<int> SummonStormCastLightningBranches { get; }
        public ConfigEntry<float> SummonStormCastSpreadRadius { get; }
        public ConfigEntry<float> SummonStormCastLightningRadius { get; }
        public ConfigEntry<float> SummonStormCastLightningDamage { get; }

        /// <summary>
        /// DamagePlayerStructures and CosmeticCraters are standalone bool switches outside any
        /// prefixed group.
        /// </summary>
        public ConfigEntry<bool> DamagePlayerStructures { get; }
        public ConfigEntry<bool> CosmeticCraters { get; }
        /// <summary>
        /// Worthiness is typed to the WorthinessMode enum, so its Value is a WorthinessMode rather
        /// than a string or number.
        /// </summary>
        public ConfigEntry<WorthinessMode> Worthiness { get; }
        public ConfigEntry<bool> BypassWorthinessProgression { get; }
        public ConfigEntry<bool> BindOnFirstEquip { get; }

        public ConfigEntry<float> LivingWorthinessStart { get; }

        /// <summary>
        /// LivingWorthinessFloor and LivingWorthinessResistance are separate float entries; the
        /// declarations do not tie the floor to LivingWorthinessStart above.
        /// </summary>
        public ConfigEntry<float> LivingWorthinessFloor { get; }
        public ConfigEntry<float> LivingWorthinessResistance { get; }

        /// <summary>
        /// Ten float entries follow, one per deed and each with the Deed prefix, so any one can be
        /// tuned without touching the rest.
        /// </summary>
        public ConfigEntry<float> DeedSparedFleeingFoe { get; }
        public ConfigEntry<float> DeedStruckFleeingFoe { get; }
        public ConfigEntry<float> DeedDefeatedStrongerFoe { get; }
        public ConfigEntry<float> DeedStruckHelplessCreature { get; }
        public ConfigEntry<float> DeedPunchedDown { get; }
        public ConfigEntry<float> DeedHeldTheLine { get; }
        public ConfigEntry<float> DeedShieldedAnother { get; }
        public ConfigEntry<float> DeedDiedInHubris { get; }
        public ConfigEntry<float> DeedDiedFighting { get; }
        public ConfigEntry<float> DeedFelledAGuardian { get; }

        /// <summary>
        /// ShowDeedNotifications is a bool and DeedNotificationSpacing a float; both are separate
        /// from the deed values above.
        /// </summary>
        public ConfigEntry<bool> ShowDeedNotifications { get; }
        public ConfigEntry<float> DeedNotificationSpacing { get; }

        //
        // Deed thresholds.
        //
        public ConfigEntry<float> StrongerFoeHealthRatio { get; }
        /// <summary>
        /// The stronger and weaker foe ratios are separate entries, declared with no ordering
        /// between them.
        /// </summary>
        public ConfigEntry<float> WeakerFoeHealthRatio { get; }
        public ConfigEntry<float> HeldTheLineHealthRatio { get; }
        public ConfigEntry<float> SparedFleeingSeconds { get; }
        public ConfigEntry<float> FleeGraceSeconds { get; }

        /// <summary>
        /// The three RepeatedLoss entries are independent floats.
        /// </summary>
        public ConfigEntry<float> RepeatedLossFirstShare { get; }
        public ConfigEntry<float> RepeatedLossGrowth { get; }
        public ConfigEntry<float> RepeatedLossWindowSeconds { get; }

        /// <summary>
        /// LightningPotencyMinimumVisual and LightningPotencyMaximumVisual are independent floats,
        /// declared without any constraint keeping the minimum at or below the maximum.
        /// </summary>
        public ConfigEntry<bool> LightningPotencyEnabled { get; }
        public ConfigEntry<float> LightningPotencyMinimumDamage { get; }
        public ConfigEntry<float> LightningPotencyMinimumVisual { get; }
        public ConfigEntry<float> LightningPotencyMaximumVisual { get; }
        public ConfigEntry<float> LightningPotencyCurve { get; }

        /// <summary>
        /// UseClubsSkillForWorthiness is a plain bool switch, and DefaultWorthinessLevel below it a
        /// separate float.
        /// </summary>
        public ConfigEntry<bool> UseClubsSkillForWorthiness { get; }

        public ConfigEntry<float> DefaultWorthinessLevel { get; }

        /// <summary>
        /// The five threshold entries are independent floats; the declarations impose no ordering
        /// or range among them, so a change to one does not adjust the others.
        /// </summary>
        public ConfigEntry<float> UnworthyThreshold { get; }
        public ConfigEntry<float> BarelyWorthyThreshold { get; }
        public ConfigEntry<float> WorthyThreshold { get; }
        public ConfigEntry<float> HighlyWorthyThreshold { get; }
        public ConfigEntry<float> ExceptionalWorthinessThreshold { get; }

        /// <summary>
        /// Five damage-bonus floats and WorthinessCurveExponent follow as separate entries, none
        /// derived from the thresholds above.
        /// </summary>
        public ConfigEntry<float> MinimumWorthinessDamageBonus { get; }
        public ConfigEntry<float> BarelyWorthyDamageBonus { get; }
        public ConfigEntry<float> WorthyDamageBonus { get; }
        public ConfigEntry<float> HighlyWorthyDamageBonus { get; }
        public ConfigEntry<float> MaximumWorthinessDamageBonus { get; }
        public ConfigEntry<float> WorthinessCurveExponent { get; }

        /// <summary>
        /// Six Scale* bools precede five *DamageScale floats; ScaleMjolnirStructureDamage has no
        /// scale entry of its own among them.
        /// </summary>
        public ConfigEntry<bool> ScalePhysicalDamage { get; }
        public ConfigEntry<bool> ScaleElementalDamage { get; }
        public ConfigEntry<bool> ScaleLightningDamage { get; }
        public ConfigEntry<bool> ScaleUnarmedDamage { get; }
        public ConfigEntry<bool> ScaleMjolnirDamage { get; }
        public ConfigEntry<bool> ScaleMjolnirStructureDamage { get; }
        public ConfigEntry<float> PhysicalDamageScale { get; }
        public ConfigEntry<float> ElementalDamageScale { get; }
        public ConfigEntry<float> LightningDamageScale { get; }
        public ConfigEntry<float> UnarmedDamageScale { get; }
        public ConfigEntry<float> MjolnirDamageScale { get; }

        /// <summary>
        /// The three Held* immunity entries are independent bools, so each can be switched without
        /// the others.
        /// </summary>
        public ConfigEntry<bool> HeldStaggerImmunity { get; }

        public ConfigEntry<bool> HeldKnockbackImmunity { get; }
        public ConfigEntry<bool> HeldScreenShakeImmunity { get; }

        /// <summary>
        /// HeldStaminaCostReduction is a float, separate from the NoStaminaCost bool below.
        /// </summary>
        public ConfigEntry<float> HeldStaminaCostReduction { get; }

        public ConfigEntry<bool> NoStaminaCost { get; }

        /// <summary>
        /// OneShotKill is a standalone bool with no related entries in this class.
        /// </summary>
        public ConfigEntry<bool> OneShotKill { get; }

        /// <summary>
        /// GameplayDamageScale is its own float, declared apart from the per-category damage scales
        /// above.
        /// </summary>
        public ConfigEntry<float> GameplayDamageScale { get; }

        /// <summary>
        /// Performance is typed to the PerformancePreset enum, so its Value is a PerformancePreset.
        /// </summary>
        public ConfigEntry<PerformancePreset> Performance { get; }
    }
}
