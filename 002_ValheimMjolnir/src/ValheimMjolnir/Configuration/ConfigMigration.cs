/*
 * Brings a loaded configuration up to the supported schema at startup. Validate first drops a long
 * list of retired keys and notes whether any of them still appeared in the file on disk. It then
 * compares the stored schema number with MjolnirConfig.CurrentSchema. A newer schema disables
 * gameplay by returning false. An older one runs every step whose threshold is above the stored
 * number, then stamps the current schema and saves once. Most steps replace a value only while it
 * still equals a former shipped default within 0.001, so values a user has customised are left
 * alone.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Configuration
{
    internal static class ConfigMigration
    {
        /// <summary>
        /// Returns false only when the stored schema is newer than supported; a migrated, unchanged
        /// or cleaned configuration all return true. The file is saved at most once per call.
        /// </summary>
        internal static bool Validate(ConfigFile config, MjolnirConfig settings, ManualLogSource logger)
        {
            // Snapshotted before the retired Presentation/CustomModel entry is removed on the next
            // line, so the schema < 61 step can still turn the old flag into a Model choice.
            bool legacyRenderingConfigured = settings.CustomModel.Value;
            // The non-short-circuit | makes every RemoveRetiredEntry call run even after one
            // returns true; with || the removals would stop at the first key found. The combined
            // flag only matters when no migration runs, where it decides whether the cleaned file
            // is saved.
            bool removedLegacy = RemoveRetiredEntry(config, "Networking", "ProtocolStrict", true) | RemoveRetiredEntry(config, "Networking", "SnapshotRate", 12) | RemoveRetiredEntry(config, "Terrain", "PermanentCraters", false) | RemoveRetiredEntry(config, "Lightning", "ChainRadius", 12f) | RemoveRetiredEntry(config, "Lightning", "MaximumChainTargets", 5) | RemoveRetiredEntry(config, "Lightning", "ChainDamageMultiplier", 0.72f) | RemoveRetiredEntry(config, "Lightning", "StaggerMultiplier", 1.2f) | RemoveRetiredEntry(config, "Lightning", "WetWeatherDamageMultiplier", 1.25f) | RemoveRetiredEntry(config, "GodOfThunder", "MinimumSeconds", 8f) | RemoveRetiredEntry(config, "GodOfThunder", "MaximumSeconds", 22f) | RemoveRetiredEntry(config, "Throwing", "Speed", 36f) | RemoveRetiredEntry(config, "Throwing", "AutoRecallSeconds", 5f) | RemoveRetiredEntry(config, "Recall", "MaximumSpeed", 52f) | RemoveRetiredEntry(config, "Recall", "Acceleration", 55f) | RemoveRetiredEntry(config, "HUD", "ShowHammerDistance", true) | RemoveRetiredEntry(config, "MultiAngleBarrage", "ReturnOnEnd", true) | RemoveRetiredEntry(config, "MultiAngleBarrage", "AttackRadius", 5.75f) | RemoveRetiredEntry(config, "FlightTrail", "Enabled", true) | RemoveRetiredEntry(config, "FlightTrail", "Intensity", 1f) | RemoveRetiredEntry(config, "FlightTrail", "SpawnsPerSecond", 14f) | RemoveRetiredEntry(config, "FlightTrail", "MaximumArcs", 48) | RemoveRetiredEntry(config, "FlightTrail", "MaximumLights", 3) | RemoveRetiredEntry(config, "FlightTrail", "LightIntensity", 1f) | RemoveRetiredEntry(config, "FlightTrail", "LifetimeSeconds", 0.45f) | RemoveRetiredEntry(config, "FlightTrail", "Quality", LightningTrailQuality.Medium) | RemoveRetiredEntry(config, "LightningTrail", "SpawnsPerSecond", 14f) | RemoveRetiredEntry(config, "LightningTrail", "HaloIntensity", 1f) | RemoveRetiredEntry(config, "AssistedLeap", "ForwardSpeed", 17f) | RemoveRetiredEntry(config, "AssistedLeap", "UpwardSpeed", 13f) | RemoveRetiredEntry(config, "Cyclone", "InnerRadius", 4f) | RemoveRetiredEntry(config, "Cyclone", "VerticalAmplitude", 2.2f) | RemoveRetiredEntry(config, "Cyclone", "Tilt", 0.35f) | RemoveRetiredEntry(config, "Cyclone", "PerTargetCooldownSeconds", 0.55f) | RemoveRetiredEntry(config, "Cyclone", "MaximumSeconds", 10f) | RemoveRetiredEntry(config, "Cyclone", "Retarget", true) | RemoveRetiredEntry(config, "Cyclone", "CentreGlideSpeed", 14f) | RemoveRetiredEntry(config, "Cyclone", "ArcIntervalSeconds", 0.7f) | RemoveRetiredEntry(config, "Cyclone", "ArcTargets", 2) | RemoveRetiredEntry(config, "Cyclone", "ArcDamage", 35f) | RemoveRetiredEntry(config, "Cyclone", "ArcStagger", 20f) | RemoveRetiredEntry(config, "Cyclone", "PullSpeed", 7f) | RemoveRetiredEntry(config, "Cyclone", "CollapseSeconds", 0.35f) | RemoveRetiredEntry(config, "Cyclone", "FinisherRadius", 8f) | RemoveRetiredEntry(config, "Cyclone", "FinisherDamage", 130f) | RemoveRetiredEntry(config, "Cyclone", "FinisherStagger", 90f) | RemoveRetiredEntry(config, "Cyclone", "FinisherKnockback", 140f) | RemoveRetiredEntry(config, "Cyclone", "ReturnOnEnd", true) | RemoveRetiredEntry(config, "LargeEnemyCombo", "OrbitDistance", 5f) | RemoveRetiredEntry(config, "LargeEnemyCombo", "OrbitSeconds", 0.14f) | RemoveRetiredEntry(config, "LargeEnemyCombo", "ScaleThreshold", 1.75f) | RemoveRetiredEntry(config, "LargeEnemyCombo", "FinisherLiftHeight", 28f) | RemoveRetiredEntry(config, "LargeEnemyCombo", "FinisherProbability", 1f) | RemoveRetiredEntry(config, "HUD", "ShowTargetMarkers", true) | RemoveRetiredEntry(config, "HUD", "ShowLandingMarker", true) | RemoveRetiredEntry(config, "Presentation", "CustomModel", true);
            int schema = settings.ConfigSchema.Value;
            // Nothing is rewritten for a newer schema, so the file stays as the newer build wrote
            // it.
            if (schema > MjolnirConfig.CurrentSchema)
            {
                logger.LogError($"Configuration schema {schema} is newer than supported schema {MjolnirConfig.CurrentSchema}. Gameplay is disabled.");
                return false;
            }
            // Steps are cumulative: a configuration at schema 3 passes through every block below,
            // and a later block sees values already changed by an earlier one.
            if (schema < MjolnirConfig.CurrentSchema)
            {
                logger.LogInfo($"Migrating configuration schema {schema} to {MjolnirConfig.CurrentSchema}.");
                if (schema < 4)
                {
                    UpgradeLongRangeAndAreaLightningDefaults(settings);
                }
                if (schema < 5)
                {
                    // Runs after the schema < 4 step, so a schema 3 file with target radius 6
                    // first gets 12 there and then copies 12 into the damage radius here.
                    settings.LightningDamageRadius.Value = settings.LightningTargetRadius.Value;
                    // Unlike most steps, this overwrites the user's value without checking for an
                    // old default.
                    settings.RequireUniqueHammer.Value = true;
                }
                if (schema < 6)
                {
                    UpgradeDistanceCraterAndLightningDefaults(settings);
                }
                // Only a value still at the old default of 25 moves to 5; any other stamina floor
                // is kept.
                if (schema < 17 && System.Math.Abs(settings.CrosshairControlMinimumStamina.Value - 25f) < 0.001f) settings.CrosshairControlMinimumStamina.Value = 5f;
                if (schema < 18 && System.Math.Abs(settings.CrosshairControlMinimumWorthiness.Value - 50f) < 0.001f) settings.CrosshairControlMinimumWorthiness.Value = 0f;
                if (schema < 20) UpgradeCrosshairControlSpeedDefaults(settings);
                // Together with the next line, this lowers the base cost from 16 to 2 and zeroes
                // each per-factor multiplier that is still at its old default.
                if (schema < 22 && System.Math.Abs(settings.CrosshairControlBaseStamina.Value - 16f) < 0.001f) settings.CrosshairControlBaseStamina.Value = 2f;
                if (schema < 22) UpgradeCrosshairControlStaminaDefaults(settings);
                if (schema < 23 && System.Math.Abs(settings.FlightSpeed.Value - 18f) < 0.001f) settings.FlightSpeed.Value = 24f;
                // A server that kept WorthinessMode=Classic was making a deliberate choice; any other
                // mode is an opt-in the shipped defaults now serve - adopt it, keep its level.
                if (schema < 40) AdoptLivingWorthiness(settings, logger);
                // Logs how many weights moved, so an operator can tell whether the retune applied.
                if (schema < 47) RetuneLedgerFrequentDeeds(settings, logger);
                if (schema < 51) RetuneCycloneAsEnemyChain(settings);
                // Only configurations still at the old damping of 0.8 move to 2.2.
                if (schema < 56) UpgradeDefault(settings.ThrowRestingAngularDamping, 0.8f, 2.2f);
                // Uses == rather than <, so only a file saved exactly at schema 57 has a roll of
                // 90 reset to 0.
                if (schema == 57) UpgradeDefault(settings.FlightHammerRoll, 90f, 0f);
                if (schema < 59) RetuneLedgerForNormalPlay(settings, logger);
                // The two Model lines combine: a schema 50 file with CustomModel true gets Legacy
                // here and then Official on the next line; with CustomModel false it ends as
                // Legacy.
                if (schema < 61) settings.Model.Value = legacyRenderingConfigured ? MjolnirModelSelection.Legacy : MjolnirModelSelection.Official;
                // A file already at schema 61 skips the line above and only has its stored Model
                // swapped between Legacy and Official.
                if (schema < 62) settings.Model.Value = settings.Model.Value == MjolnirModelSelection.Legacy ? MjolnirModelSelection.Official : MjolnirModelSelection.Legacy;
                if (schema < 63 && System.Math.Abs(settings.LightningTrailLifetime.Value - 0.45f) < 0.001f) settings.LightningTrailLifetime.Value = 0.16f;
                if (schema < 64)
                {
                    UpgradeDefault(settings.LightningTrailLocalArcsPerSecond, 9f, 20f);
                    UpgradeDefault(settings.LightningTrailMinimumLength, 2f, 1f);
                    UpgradeDefault(settings.LightningTrailBranchChance, 0.3f, 0.35f);
                    // Integer settings are compared exactly, so only an arc cap still at 48 is
                    // raised to 96.
                    if (settings.LightningTrailMaximumArcs.Value == 48)
                    {
                        settings.LightningTrailMaximumArcs.Value = 96;
                    }
                }
                if (schema < 68)
                {
                    UpgradeDefault(settings.MultiAngleBarrageDetourChance, 0.6f, 0.75f);
                    if (settings.MultiAngleBarrageMaximumSecondaries.Value == 2)
                    {
                        settings.MultiAngleBarrageMaximumSecondaries.Value = 3;
                    }
                }
                // Any schema below 70 loses FinisherAlways=true, even if it was set on purpose.
                if (schema < 70 && settings.MultiAngleBarrageFinisherAlways.Value) settings.MultiAngleBarrageFinisherAlways.Value = false;
                if (schema < 71) UpgradeDefault(settings.MultiAngleBarrageTargetRange, 8f, 20f);
                if (schema < 72) UpgradeDefault(settings.MultiAngleBarrageFinisherHitsFromDeath, 3f, 5f);
                if (schema < 73) UpgradeDefault(settings.MultiAngleBarrageFinisherChance, 0.4f, 1f);
                if (schema < 81)
                {
                    UpgradeDefault(settings.LargeEnemyComboHitCount, 7, 10);
                    UpgradeDefault(settings.LargeEnemyComboImpactInterval, 0.08f, 0.14f);
                }
                // This and the next line cancel out for an untouched value (1 to 0.15 and back to
                // 1); the schema < 91 step below then gives 0.4. A schema 80 file at 1 therefore
                // ends at 0.4.
                if (schema < 82) UpgradeDefault(settings.LargeEnemyComboFinisherHpThreshold, 1f, 0.15f);
                if (schema < 83) UpgradeDefault(settings.LargeEnemyComboFinisherHpThreshold, 0.15f, 1f);
                if (schema < 84) UpgradeDefault(settings.LargeEnemyComboStagingDistance, 6f, 11f);
                if (schema < 85)
                {
                    // The impact-interval chain compounds across blocks: a schema 80 file at 0.08
                    // goes to 0.14, then 0.04 here, then 0.05, then 0.02. The hit count moves 7 to
                    // 10 to 6 to 8 in the same way.
                    UpgradeDefault(settings.LargeEnemyComboMovementSpeed, 95f, 180f);
                    UpgradeDefault(settings.LargeEnemyComboAcceleration, 360f, 900f);
                    UpgradeDefault(settings.LargeEnemyComboDeceleration, 520f, 1200f);
                    UpgradeDefault(settings.LargeEnemyComboTravelSeconds, 0.95f, 0.38f);
                    UpgradeDefault(settings.LargeEnemyComboAnticipationSeconds, 0.3f, 0.11f);
                    UpgradeDefault(settings.LargeEnemyComboImpactInterval, 0.14f, 0.04f);
                }
                if (schema < 87)
                {
                    UpgradeDefault(settings.LargeEnemyComboHitCount, 10, 6);
                    UpgradeDefault(settings.LargeEnemyComboTravelSeconds, 0.38f, 1.45f);
                    UpgradeDefault(settings.LargeEnemyComboAnticipationSeconds, 0.11f, 0.22f);
                    UpgradeDefault(settings.LargeEnemyComboImpactInterval, 0.04f, 0.05f);
                }
                if (schema < 88)
                {
                    UpgradeDefault(settings.LargeEnemyComboHitCount, 6, 8);
                    UpgradeDefault(settings.LargeEnemyComboMovementSpeed, 180f, 260f);
                    UpgradeDefault(settings.LargeEnemyComboAcceleration, 900f, 2000f);
                    UpgradeDefault(settings.LargeEnemyComboDeceleration, 1200f, 2200f);
                    UpgradeDefault(settings.LargeEnemyComboStagingDistance, 11f, 17f);
                    UpgradeDefault(settings.LargeEnemyComboFollowThroughDistance, 6f, 9f);
                    UpgradeDefault(settings.LargeEnemyComboTravelSeconds, 1.45f, 0.95f);
                    UpgradeDefault(settings.LargeEnemyComboAnticipationSeconds, 0.22f, 0.16f);
                    UpgradeDefault(settings.LargeEnemyComboImpactInterval, 0.05f, 0.02f);
                }
                if (schema < 91) UpgradeDefault(settings.LargeEnemyComboFinisherHpThreshold, 1f, 0.4f);
                // Either of the two old delays, 0.35 or 1.35, moves to 1.2. The step only touches
                // this one entry, so it does not depend on the blocks above.
                if (schema < 27 && (System.Math.Abs(settings.OverheadSlamImpactDelay.Value - 0.35f) < 0.001f || System.Math.Abs(settings.OverheadSlamImpactDelay.Value - 1.35f) < 0.001f)) settings.OverheadSlamImpactDelay.Value = 1.2f;
                // Runs on every migration whatever the schema. It only matches the exact spelling
                // "Forge".
                if (settings.CraftingStation.Value == "Forge") settings.CraftingStation.Value = "forge";
                // The schema is stamped only after every step has run, so the file is saved once
                // with both the migrated values and the new number.
                settings.ConfigSchema.Value = MjolnirConfig.CurrentSchema; config.Save();
            }
            else if (removedLegacy)
            {
                logger.LogInfo("Removed retired fixed-speed, protocol, terrain, and G-lightning entries from the configuration.");
                config.Save();
            }
            return true;
        }

        /// <summary>
        /// Some entries get two calls, which map two different earlier defaults onto one value; for
        /// example, a height of either 1.8 or 1.4 becomes 1.6. Each call matches only its own old
        /// value, so the pair can never apply twice.
        /// </summary>
        private static void RetuneCycloneAsEnemyChain(MjolnirConfig settings)
        {
            UpgradeDefault(settings.CycloneRadius, 7f, 6f);
            UpgradeDefault(settings.CycloneHeight, 1.8f, 1.6f);
            UpgradeDefault(settings.CycloneHeight, 1.4f, 1.6f);
            UpgradeDefault(settings.CycloneLinearSpeed, 40f, 36f);
            UpgradeDefault(settings.CycloneLinearSpeed, 26f, 36f);
            UpgradeDefault(settings.CycloneDamage, 55f, 75f);
            UpgradeDefault(settings.CycloneKnockback, 30f, 45f);
            UpgradeDefault(settings.CycloneStagger, 25f, 40f);
            UpgradeDefault(settings.CycloneStaminaPerSecond, 12f, 14f);
            UpgradeDefault(settings.CycloneSpinUpSeconds, 1.25f, 0.45f);
            UpgradeDefault(settings.CycloneSpinUpSeconds, 0.5f, 0.45f);
        }

        /// <summary>
        /// Compares within 0.001 rather than exactly, so a value read back from text that differs
        /// only in its last float digits still counts as the old default.
        /// </summary>
        private static void UpgradeDefault(ConfigEntry<float> entry, float oldValue, float newValue)
        {
            if (System.Math.Abs(entry.Value - oldValue) < 0.001f) entry.Value = newValue;
        }

        /// <summary>
        /// Integer values are matched exactly.
        /// </summary>
        private static void UpgradeDefault(ConfigEntry<int> entry, int oldValue, int newValue)
        {
            if (entry.Value == oldValue) entry.Value = newValue;
        }

        /// <summary>
        /// Moves only weights that still hold their former shipped values and counts the moves, so
        /// the log can report either a retune or that every weight was customised.
        /// </summary>
        private static void RetuneLedgerFrequentDeeds(MjolnirConfig settings, ManualLogSource logger)
        {
            int moved = 0;
            moved += MoveUntouched(settings.DeedPunchedDown, -0.15f, -0.05f);
            moved += MoveUntouched(settings.DeedStruckFleeingFoe, -0.75f, -0.3f);
            moved += MoveUntouched(settings.DeedSparedFleeingFoe, 0.35f, 0.25f);
            moved += MoveUntouched(settings.DeedFelledAGuardian, 12f, 10f);
            logger.LogInfo(moved == 0
                ? "Worthiness deed weights were all customised and were left exactly as they are."
                : $"Retuned {moved} untouched worthiness deed weight(s): routine kills and follow-through "
                    + "swings no longer cost what deliberate cruelty does.");
        }

        /// <summary>
        /// Behaves like UpgradeDefault but returns 1 when it changes the entry and 0 otherwise, so
        /// callers can sum the number of moves.
        /// </summary>
        private static int MoveUntouched(ConfigEntry<float> entry, float shippedBefore, float shippedNow)
        {
            if (System.Math.Abs(entry.Value - shippedBefore) >= 0.001f) return 0;
            entry.Value = shippedNow;
            return 1;
        }

        private static void RetuneLedgerForNormalPlay(MjolnirConfig settings, ManualLogSource logger)
        {
            int moved = 0;
            moved += MoveUntouched(settings.DeedStruckFleeingFoe, -0.5f, -0.3f);
            moved += MoveUntouched(settings.DeedSparedFleeingFoe, 0.45f, 0.25f);
            moved += MoveUntouched(settings.DeedDiedFighting, -1.5f, -0.75f);
            moved += MoveUntouched(settings.StrongerFoeHealthRatio, 1.6f, 1.35f);
            logger.LogInfo(moved == 0
                ? "Worthiness routine-loss weights were all customised and were left exactly as they are."
                : $"Softened {moved} untouched worthiness value(s): routine survival no longer erodes worthiness, "
                    + "and a fair death is forgiven on the first occurrence.");
        }

        /// <summary>
        /// Both Classic and Never are treated as deliberate and kept; any other previous mode
        /// becomes Living, and only the mode setting changes.
        /// </summary>
        private static void AdoptLivingWorthiness(MjolnirConfig settings, ManualLogSource logger)
        {
            WorthinessMode previous = settings.Worthiness.Value;
            bool deliberate = previous == WorthinessMode.Classic || previous == WorthinessMode.Never;
            if (deliberate)
            {
                logger.LogInfo($"Worthiness mode {previous} kept as-is. Living worthiness is available but was not "
                    + "imposed on a mode that was chosen deliberately.");
                return;
            }
            settings.Worthiness.Value = WorthinessMode.Living;
            logger.LogInfo($"Worthiness mode migrated from {previous} to Living. Worthiness is now earned and lost by "
                + "what you do; your current level carries over, and Worthiness.Mode can be set back at any time.");
        }

        private static void UpgradeLongRangeAndAreaLightningDefaults(MjolnirConfig settings)
        {
            // These checks use <= rather than a match to a default, so any value at or below the
            // old figure is raised. A quick speed of 20 becomes 65, while 30 is kept.
            if (settings.ThrowQuickSpeed.Value <= 25.001f) settings.ThrowQuickSpeed.Value = 65f;
            if (settings.ThrowMaximumSpeed.Value <= 85.001f) settings.ThrowMaximumSpeed.Value = 120f;
            if (settings.ThrowQuickRange.Value <= 50.001f) settings.ThrowQuickRange.Value = 400f;
            if (settings.ThrowMaximumRange.Value <= 400.001f) settings.ThrowMaximumRange.Value = 1000f;
            if (settings.LightningTargetRadius.Value <= 6.001f) settings.LightningTargetRadius.Value = 12f;
        }

        /// <summary>
        /// Both range clamps apply unconditionally, capping any range at 1000; this matches the
        /// maximum the schema &lt; 4 step can set.
        /// </summary>
        private static void UpgradeDistanceCraterAndLightningDefaults(MjolnirConfig settings)
        {
            settings.ThrowQuickRange.Value = System.Math.Min(settings.ThrowQuickRange.Value, 1000f);
            settings.ThrowMaximumRange.Value = System.Math.Min(settings.ThrowMaximumRange.Value, 1000f);
            if (System.Math.Abs(settings.CraterMaximumRadius.Value - 6.5f) < 0.001f) settings.CraterMaximumRadius.Value = 3.25f;
            if (System.Math.Abs(settings.CraterMaximumDepth.Value - 4f) < 0.001f) settings.CraterMaximumDepth.Value = 1.25f;
            if (System.Math.Abs(settings.LightningVisualRadius.Value - 4.5f) < 0.001f) settings.LightningVisualRadius.Value = 9.5f;
        }

        private static void UpgradeCrosshairControlSpeedDefaults(MjolnirConfig settings)
        {
            if (System.Math.Abs(settings.CrosshairControlAcceleration.Value - 42f) < 0.001f) settings.CrosshairControlAcceleration.Value = 90f;
            if (System.Math.Abs(settings.CrosshairControlDeceleration.Value - 70f) < 0.001f) settings.CrosshairControlDeceleration.Value = 120f;
            if (System.Math.Abs(settings.CrosshairControlMaximumSpeed.Value - 42f) < 0.001f) settings.CrosshairControlMaximumSpeed.Value = 70f;
            if (System.Math.Abs(settings.CrosshairControlMinimumSpeed.Value - 3f) < 0.001f) settings.CrosshairControlMinimumSpeed.Value = 8f;
            if (System.Math.Abs(settings.CrosshairControlTargetSmoothing.Value - 7f) < 0.001f) settings.CrosshairControlTargetSmoothing.Value = 10f;
        }

        private static void UpgradeCrosshairControlStaminaDefaults(MjolnirConfig settings)
        {
            if (System.Math.Abs(settings.CrosshairControlSpeedMultiplier.Value - 2.5f) < 0.001f) settings.CrosshairControlSpeedMultiplier.Value = 0f;
            if (System.Math.Abs(settings.CrosshairControlDistanceMultiplier.Value - 0.025f) < 0.001f) settings.CrosshairControlDistanceMultiplier.Value = 0f;
            if (System.Math.Abs(settings.CrosshairControlLiftMultiplier.Value - 0.04f) < 0.001f) settings.CrosshairControlLiftMultiplier.Value = 0f;
            if (System.Math.Abs(settings.CrosshairControlCameraMultiplier.Value - 0.08f) < 0.001f) settings.CrosshairControlCameraMultiplier.Value = 0f;
        }

        /// <summary>
        /// Presence is judged by two separate text searches over the whole file, one for the
        /// "[Section]" header and one for "Key =". A missing file simply yields false. Binding
        /// first makes the definition a known entry of the ConfigFile so that Remove can drop it.
        /// The default value only supplies the entry type.
        /// </summary>
        private static bool RemoveRetiredEntry<T>(ConfigFile config, string section, string key, T defaultValue)
        {
            bool existed = false;
            if (System.IO.File.Exists(config.ConfigFilePath))
            {
                string text = System.IO.File.ReadAllText(config.ConfigFilePath);
                existed = text.IndexOf("[" + section + "]", System.StringComparison.Ordinal) >= 0 &&
                    text.IndexOf(key + " =", System.StringComparison.Ordinal) >= 0;
            }
            var definition = new ConfigDefinition(section, key);
            config.Bind(definition, defaultValue, new ConfigDescription("Retired setting; removed during local-only migration."));
            config.Remove(definition);
            return existed;
        }
    }
}
