/*
 * Decides whether a player may use or benefit from the hammer, and by how much. CanUse checks
 * the worthiness mode, binding and the quarantine entry, HasHeldPowers adds the active registry's ownership check and
 * caches its answer per frame and player, and ApplyDamageBonus turns a worthiness level into
 * damage multipliers. GetWorthinessLevel picks the level source by mode: the Living ledger, a
 * saved override, boss progression keys, the Clubs skill or a configured default. In Living mode
 * RecordDeed moves the ledger, with repeated death penalties eased by a loss escalator, and
 * GatingTier holds a tier with hysteresis for one player at a time. The constructor publishes the
 * instance through Current, and Dispose withdraws it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Worthiness;

internal sealed class MjolnirWorthinessService : IDisposable
{
    /// <summary>
    /// Player custom-data key for the Living ledger, written by WriteLedger with up to three
    /// decimals in invariant culture.
    /// </summary>
    internal const string LedgerKey = "mjolnir_worthiness_ledger";
    /// <summary>
    /// Player custom-data key for a manually set level, written by TrySetWorthiness with two
    /// decimals; when present it wins over every mode except Living.
    /// </summary>
    internal const string OverrideKey = "mjolnir_worthiness_override";
    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;

    // The priority-400 guard and the later presentation hooks can observe the
    // same held hammer within one frame; one scan and one ownership resolution
    // drive every consumer.
    private int heldPowersFrame = -1, heldPowersPlayerId;
    /// <summary>
    /// Valid only while heldPowersFrame and heldPowersPlayerId match the current frame and player;
    /// any other pair re-evaluates and overwrites it.
    /// </summary>
    private bool heldPowersResult;
    /// <summary>
    /// Set by the constructor, so the most recently built service is the one the static patches
    /// reach; callers treat null as no service.
    /// </summary>
    internal static MjolnirWorthinessService Current { get; private set; }
    internal bool PreventHeldStagger => config.HeldStaggerImmunity.Value;
    internal bool PreventHeldKnockback => config.HeldKnockbackImmunity.Value;
    internal bool PreventHeldScreenShake => config.HeldScreenShakeImmunity.Value;
    /// <summary>
    /// Besides the tier and potency paths, bypass makes ApplyDamageBonus use CanUse instead of the
    /// custom providers and gives full lightning potency.
    /// </summary>
    internal bool IsBypassed => config.BypassWorthinessProgression.Value;

    internal MjolnirWorthinessService(MjolnirConfig config, ManualLogSource logger)
    {
        this.config = config;
        this.logger = logger;
        Current = this;
    }

    /// <summary>
    /// The worthiness mode (Evaluate, which may bind on first equip) unless bypassed, a hammer bound
    /// to this player or to nobody, and the absence of the quarantine entry decide. With showMessage
    /// false a refusal is neither logged nor shown, which the held-power and damage paths depend on.
    /// </summary>
    internal bool CanUse(Player player, ItemDrop.ItemData hammer, bool bindIfAllowed, bool showMessage = true)
    {
        Items.MjolnirItemIdentity.Ensure(hammer);
        bool result = (IsBypassed || Evaluate(player, hammer, bindIfAllowed))
            && (Items.MjolnirItemIdentity.IsBoundTo(hammer, player) || Items.MjolnirItemIdentity.GetHammerOwner(hammer) == null)
            && !hammer.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine");
        if (!result && showMessage)
            UnityEngine.Debug.Log($"Stormcaller ownership denied: character={Items.MjolnirItemIdentity.PlayerIdentity(player)} owner={Items.MjolnirItemIdentity.GetHammerOwner(hammer)} id={Items.MjolnirItemIdentity.GetId(hammer)}");
        if (!result && showMessage) player.Message(MessageHud.MessageType.Center, StormRecallMemory.IsStormbreaker(hammer) ? "This weapon belongs to another." : "This weapon belongs to another.");
        return result;
    }

    internal void ShowUnworthyMessage(Player player)
    {
        // Both the message detail setting and the failure-message switch must allow it, and
        // nothing appears when no ability controller exists.
        if (config.Messages.Value != ValheimMjolnir.Contracts.MessageMode.Off && config.ShowFailureMessages.Value)
            Gameplay.MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_unworthy");
    }
    /// <summary>
    /// Runs the identity pass over the whole inventory before the registry audit, so the audit
    /// reads items that have already been through Ensure.
    /// </summary>
    internal void NormalizeInventory(Player player)
    {
        Items.MjolnirItemIdentity.EnsureInventory(player.GetInventory());
        Gameplay.MjolnirActiveRegistry.Current?.AuditInventory(player.GetInventory(), player);
    }

    // The single authorization chain for everything that applies the hammer:
    // presentation, throw, grip, lightning.  It changes nothing and reports
    // nothing; warnings about a failed check belong to the use paths
    // (CanUse), where a player is actively acting.
    internal bool HasHeldPowers(Player player)
    {
        // Checks both a null reference and a destroyed Unity object; either means no powers.
        if (player == null || !player) return false;
        // Only one cached entry exists, so two players queried in the same frame each cost a fresh
        // evaluation.
        int frame = UnityEngine.Time.frameCount, playerId = player.GetInstanceID();
        if (heldPowersFrame == frame && heldPowersPlayerId == playerId) return heldPowersResult;
        heldPowersFrame = frame; heldPowersPlayerId = playerId;
        return heldPowersResult = EvaluateHeldPowers(player);
    }
    private bool EvaluateHeldPowers(Player player)
    {
        // The right-hand item must be a hammer without the quarantine entry, the registry must
        // name that exact object (by reference, not by id) as the player's legitimately owned
        // token, and the silent CanUse must pass.
        ItemDrop.ItemData right = player.RightItem;
        if (right == null || !Items.MjolnirItemIdentity.IsMjolnir(right)
            || right.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")) return false;
        Gameplay.MjolnirActiveRegistry reg = Gameplay.MjolnirActiveRegistry.Current;
        return reg != null && reg.TryGetLegitimatelyOwnedToken(player, out ItemDrop.ItemData token)
            && ReferenceEquals(token, right) && CanUse(player, right, false, false);
    }
    /// <summary>
    /// The configured reduction is scaled by the level as a fraction: reduction 40 at level 50
    /// passes 20 to StaminaCostMultiplier, and level 0 passes 0.
    /// </summary>
    internal float GetHeldStaminaCostMultiplier(Player player) => AbilityMath.StaminaCostMultiplier(config.HeldStaminaCostReduction.Value * (GetWorthinessLevel(player) / 100f));

    private static readonly object ScaledMarker = new();
    /// <summary>
    /// Marks each HitData already scaled, so a hit passing through here twice is multiplied once;
    /// entries disappear with the HitData.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object> scaledHits = new();
    internal void ApplyDamageBonus(Player player, HitData hit, bool mjolnirDamage)
    {
        if (player == null || !player || hit == null || scaledHits.TryGetValue(hit, out _)) return;
        var reg = Gameplay.MjolnirActiveRegistry.Current;
        if (reg == null || !reg.TryGetLegitimatelyOwnedToken(player, out ItemDrop.ItemData hammer)) return;
        float? customLevel = null;
        // In CustomProviders mode without bypass the providers replace CanUse: a denial, a
        // throwing provider or no Allow leaves the hit untouched, and the provider level feeds the
        // bonus.
        if (config.Worthiness.Value == WorthinessMode.CustomProviders && !config.BypassWorthinessProgression.Value)
        {
            if (!TryEvaluateCustomWorthiness(player, hammer, out float evaluated)) return;
            customLevel = evaluated;
        }
        else if (!CanUse(player, hammer, false, false)) return;
        // The hit is marked before the bonus is known, so a zero bonus still marks it and later
        // calls do not retry.
        scaledHits.Add(hit, ScaledMarker);
        float bonus = CalculateDamageBonus(player, hammer, customLevel);
        if (bonus <= 0f) return;
        // Hammer damage scales every type at once through Modify and returns before the per-family
        // branches below.
        if (mjolnirDamage)
        {
            if (config.ScaleMjolnirDamage.Value) hit.m_damage.Modify(1f + bonus * config.MjolnirDamageScale.Value);
            return;
        }
        if (hit.m_skill == Skills.SkillType.Unarmed)
        {
            if (config.ScaleUnarmedDamage.Value) hit.m_damage.Modify(1f + bonus * config.UnarmedDamageScale.Value);
            return;
        }
        // Each family has its own switch and scale: bonus 0.2 with PhysicalDamageScale 0.5 gives
        // factor 1.1 on damage, blunt, slash and pierce, independently of the elemental and
        // lightning factors.
        if (config.ScalePhysicalDamage.Value) { float f = 1f + bonus * config.PhysicalDamageScale.Value; hit.m_damage.m_damage *= f; hit.m_damage.m_blunt *= f; hit.m_damage.m_slash *= f; hit.m_damage.m_pierce *= f; }
        if (config.ScaleElementalDamage.Value) { float f = 1f + bonus * config.ElementalDamageScale.Value; hit.m_damage.m_fire *= f; hit.m_damage.m_frost *= f; hit.m_damage.m_poison *= f; hit.m_damage.m_spirit *= f; }
        if (config.ScaleLightningDamage.Value) hit.m_damage.m_lightning *= 1f + bonus * config.LightningDamageScale.Value;
    }
    /// <summary>
    /// Forwarded as hammer damage, so ScaleMjolnirDamage must also be on for any change.
    /// </summary>
    internal void ApplyMjolnirStructureDamageBonus(Player player, HitData hit) { if (config.ScaleMjolnirStructureDamage.Value) ApplyDamageBonus(player, hit, true); }
    /// <summary>
    /// Clears Current only when it still points here, so disposing an older service leaves a newer
    /// one published.
    /// </summary>
    public void Dispose() { lossEscalator.Reset(); gatingTierPlayerId = -1; gatingTier = WorthinessTier.Dormant; if (ReferenceEquals(Current, this)) Current = null; }

    private bool Evaluate(Player player, ItemDrop.ItemData hammer, bool bindIfAllowed)
    {
        if (config.Worthiness.Value == WorthinessMode.Disabled) return true;
        if (GetWorthinessLevel(player) <= config.UnworthyThreshold.Value) return false;
        switch (config.Worthiness.Value)
        {
            case WorthinessMode.EveryoneWorthy: return true;
            case WorthinessMode.Living: return true;
            case WorthinessMode.ProgressionBased:
                if (TryGetSavedWorthiness(player, out float savedWorthiness)) return savedWorthiness > config.UnworthyThreshold.Value;
                return ZoneSystem.instance != null && (ZoneSystem.instance.GetGlobalKey("defeated_dragon") || ZoneSystem.instance.GetGlobalKey("defeated_moder"));
            case WorthinessMode.CustomProviders: return EvaluateProviders(player, hammer);
            default:
                if (Items.MjolnirItemIdentity.IsBoundTo(hammer, player)) return true;
                if (!Items.MjolnirItemIdentity.IsUnbound(hammer)) return false;
                if (bindIfAllowed && config.BindOnFirstEquip.Value)
                {
                    Items.MjolnirItemIdentity.Bind(hammer, player);
                    logger.LogInfo($"Mjolnir {hammer.m_customData["com.jalledex.valheimmjolnir.id"]} bound to local character {player.GetPlayerID()}.");
                }
                return true;
        }
    }
    /// <summary>
    /// Any Deny or throwing provider refuses at once; otherwise at least one Allow is needed, so an
    /// empty provider list refuses.
    /// </summary>
    private bool EvaluateProviders(Player player, ItemDrop.ItemData hammer)
    {
        bool explicitlyAllowed = false;
        foreach (IMjolnirWorthinessProvider provider in MjolnirApi.RegisteredProviders)
        {
            WorthinessDecision decision;
            try { decision = provider.Evaluate(player, hammer); }
            catch (Exception exception) { WarnDecisionProvider(provider, exception); return false; }
            if (decision == WorthinessDecision.Deny) return false;
            explicitlyAllowed |= decision == WorthinessDecision.Allow;
        }
        return explicitlyAllowed;
    }
    private float CalculateDamageBonus(Player player, ItemDrop.ItemData hammer, float? providedLevel)
    {
        // Levels and thresholds are given to the curve as fractions: level 65 becomes 0.65 and a
        // threshold of 40 becomes 0.4.
        float level = (providedLevel ?? GetWorthinessLevel(player)) / 100f;
        return WorthinessCurve.CalculateBonus(level,
            config.UnworthyThreshold.Value / 100f, config.BarelyWorthyThreshold.Value / 100f,
            config.WorthyThreshold.Value / 100f, config.HighlyWorthyThreshold.Value / 100f,
            config.ExceptionalWorthinessThreshold.Value / 100f,
            config.MinimumWorthinessDamageBonus.Value / 100f, config.BarelyWorthyDamageBonus.Value / 100f,
            config.WorthyDamageBonus.Value / 100f, config.HighlyWorthyDamageBonus.Value / 100f,
            config.MaximumWorthinessDamageBonus.Value / 100f, config.WorthinessCurveExponent.Value);
    }
    /// <summary>
    /// In Living mode the first read for a player seeds the ledger and writes it to custom data, so
    /// this getter can change saved state. Outside Living an override wins; otherwise the mode
    /// decides, e.g. three bosses in ProgressionBased give about 42.86.
    /// </summary>
    internal float GetWorthinessLevel(Player player)
    {
        if (config.Worthiness.Value == WorthinessMode.Living) return LivingWorthiness(player);
        if (TryGetSavedWorthiness(player, out float savedWorthiness)) return savedWorthiness;
        return config.Worthiness.Value switch
        {
            WorthinessMode.Disabled => 0f,
            WorthinessMode.ProgressionBased => ProgressionWorthiness(),
            WorthinessMode.CustomProviders => BuiltInWorthiness(player),
            _ => BuiltInWorthiness(player)
        };
    }

    internal bool IsLiving => config.Worthiness.Value == WorthinessMode.Living;

    // See Core.Gameplay.WorthinessTierGate: a held tier is yielded only past a
    // hysteresis margin, never by a single point.
    private WorthinessTier gatingTier;
    private int gatingTierPlayerId = -1;

    internal WorthinessTier GatingTier(Player player)
    {
        // A null or destroyed player is Unworthy without touching the held tier.
        if (player == null || !player) return WorthinessTier.Dormant;
        float level = GetWorthinessLevel(player);
        // With tiers disabled the tier follows the level directly and the held tier is neither
        // read nor updated.
        if (!config.EnableWorthinessTiers.Value)
            return WorthinessTierPolicy.FromLevel(level);
        int playerId = player.GetInstanceID();
        // The held tier belongs to one player; a different player reseeds it from the level with
        // no hysteresis, so alternating players reseed on every call.
        if (playerId != gatingTierPlayerId)
        {
            gatingTierPlayerId = playerId;
            return gatingTier = WorthinessTierPolicy.FromLevel(level);
        }
        return gatingTier = WorthinessTierGate.Resolve(gatingTier, level, config.TierDropMargin.Value);
    }

    // Re-seats the gate from the current level even when no deed fires.
    internal void RefreshGatingTier(Player player) => GatingTier(player);

    internal bool RecordDeed(Player player, WorthinessDeed deed)
    {
        // Refuses a null or destroyed player, None, and any mode and bypass combination the
        // progression policy excludes from deed recording.
        if (player == null || !player || deed == WorthinessDeed.None || !WorthinessProgressionPolicy.ShouldRecordDeeds(IsLiving, IsBypassed)) return false;
        try
        {
            // Reading the ledger can seed and persist it even when the deed later produces no
            // change.
            float current = LivingWorthiness(player);
            var settings = config.LedgerSettings();
            WorthinessLedgerSettings effective = Escalated(settings, deed);
            // Apply returns the new value and the change; a zero change writes nothing and raises
            // no event.
            float value = WorthinessLedger.Apply(current, deed, ref effective, out float delta);
            if (delta == 0f) return false;
            // The ledger is written before the event fires, so handlers that read the level see
            // the new value.
            WriteLedger(player, value);
            DeedRecorded?.Invoke(player, deed, delta);
            return true;
        }
        catch (Exception exception) { logger.LogWarning($"Worthiness deed {deed} could not be recorded: {exception.Message}"); return false; }
    }

    // Repeated deaths scale the death penalties by the loss escalator's factor.
    private readonly RepeatedLossEscalator lossEscalator = new(RepeatedLossSettings.Default);
    /// <summary>
    /// Only the two death deeds are eased. The escalator is retuned from config on every death, so
    /// edited settings apply to the next one. With factor 0.5 and DiedFighting at -10 the penalty
    /// becomes -5 and DiedInHubris keeps its configured value; a factor of 1 or more returns the
    /// settings unchanged.
    /// </summary>
    private WorthinessLedgerSettings Escalated(in WorthinessLedgerSettings settings, WorthinessDeed deed)
    {
        if (deed != WorthinessDeed.DiedInHubris && deed != WorthinessDeed.DiedFighting) return settings;
        lossEscalator.Retune(config.LossEscalation());
        float eased = lossEscalator.Record(deed, UnityEngine.Time.time);
        if (eased >= 1f) return settings;
        float hubris = deed == WorthinessDeed.DiedInHubris ? settings.DiedInHubris * eased : settings.DiedInHubris;
        float fighting = deed == WorthinessDeed.DiedFighting ? settings.DiedFighting * eased : settings.DiedFighting;
        return new WorthinessLedgerSettings(
            settings.SparedFleeingFoe, settings.StruckFleeingFoe, settings.DefeatedStrongerFoe,
            settings.StruckHelplessCreature, settings.PunchedDown, settings.HeldTheLine,
            settings.ShieldedAnother, hubris, fighting, settings.FelledAGuardian,
            settings.HighWorthinessResistance, settings.Floor);
    }

    // Full potency while bypassed; otherwise the potency is read from the
    // caller's current worthiness level, the same number the tier gate reads.
    internal LightningPotency LightningPotencyFor(Player player)
    {
        // A missing player or bypass yields full potency, and so does any exception while reading
        // the level or the ramp.
        if (player == null || !player || IsBypassed) return LightningPotency.Full;
        try
        {
            float level = GetWorthinessLevel(player);
            var settings = config.LightningPotencyRamp();
            return LightningPotencyPolicy.For(level, in settings);
        }
        catch (Exception exception)
        {
            logger.LogWarning("Lightning potency could not be resolved: " + exception.Message);
            return LightningPotency.Full;
        }
    }

    internal event Action<Player, WorthinessDeed, float> DeedRecorded;
    private float LivingWorthiness(Player player)
    {
        // A cached ledger value returns at once; a missing or unparsable entry seeds a new one and
        // persists it.
        if (savedLedger.TryRead(player, LedgerKey, out float ledger)) return ledger;
        float seed = SeedFor(player);
        WriteLedger(player, seed);
        return seed;
    }
    /// <summary>
    /// Takes the largest of the Living start value, any saved override and, when enabled, the
    /// clamped Clubs skill, then passes it through the ledger's Seed. Start 30, override 55 and
    /// Clubs 20 give 55 before Seed.
    /// </summary>
    private float SeedFor(Player player)
    {
        float seed = config.LivingWorthinessStart.Value;
        if (TryGetSavedWorthiness(player, out float saved)) seed = Math.Max(seed, saved);
        if (config.UseClubsSkillForWorthiness.Value) seed = Math.Max(seed, ClampWorthiness(player.GetSkillLevel(Skills.SkillType.Clubs)));
        var settings = config.LedgerSettings();
        return WorthinessLedger.Seed(seed, in settings);
    }
    private void WriteLedger(Player player, float value)
    {
        var settings = config.LedgerSettings();
        // Written values pass through the same Seed as new ledgers, so a ledger written here obeys
        // the same limits as a seeded one.
        float clamped = WorthinessLedger.Seed(value, in settings);
        player.m_customData ??= new Dictionary<string, string>();
        player.m_customData[LedgerKey] = clamped.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // Forces the next ledger read to parse the stored text again instead of returning the
        // cached number.
        savedLedger.Invalidate();
    }

    /// <summary>
    /// The Clubs skill is clamped to 0 through 100; with the skill option off every player gets the
    /// configured default.
    /// </summary>
    private float BuiltInWorthiness(Player player) => config.UseClubsSkillForWorthiness.Value ? Math.Max(0f, Math.Min(100f, player.GetSkillLevel(Skills.SkillType.Clubs))) : config.DefaultWorthinessLevel.Value;
    // Caches the parsed value of one custom-data entry until the player or the
    // stored text changes, so repeated reads skip parsing.
    private sealed class PersistedWorthiness
    {
        private int playerId;
        private string raw;
        private float value;
        /// <summary>
        /// A cache hit needs the same instance id and identical stored text. Missing, unparsable or
        /// non-finite text returns false and leaves the cache as it was; parsed values are clamped
        /// to 0 through 100.
        /// </summary>
        internal bool TryRead(Player player, string key, out float result)
        {
            result = 0f;
            if (player == null || !player || player.m_customData == null || !player.m_customData.TryGetValue(key, out string text)) return false;
            int id = player.GetInstanceID();
            if (id == playerId && raw == text) { result = value; return true; }
            if (!float.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float parsed)
                || float.IsNaN(parsed) || float.IsInfinity(parsed)) return false;
            result = ClampWorthiness(parsed);
            playerId = id; raw = text; value = result;
            return true;
        }
        internal void Invalidate() => raw = null;
    }
    private readonly PersistedWorthiness savedOverride = new();
    private readonly PersistedWorthiness savedLedger = new();
    private bool TryGetSavedWorthiness(Player player, out float value) => savedOverride.TryRead(player, OverrideKey, out value);

    // Rejects non-finite input rather than writing NaN into custom data (where
    // it could never clear) or clamping the sentinel into a real value.
    internal bool TrySetWorthiness(Player player, float value, out float appliedValue)
    {
        // The clamped value is assigned before validation, so even a refused call reports a
        // number, 0 for NaN or infinity.
        appliedValue = ClampWorthiness(value);
        if (player == null || !player || float.IsNaN(value) || float.IsInfinity(value)) return false;
        player.m_customData ??= new Dictionary<string, string>();
        if (IsLiving)
        {
            // Living's source of truth is the ledger; an override key written
            // here would make the menu report a result the mode ignores.
            player.m_customData.Remove(OverrideKey);
            savedOverride.Invalidate();
            WriteLedger(player, appliedValue);
            return true;
        }
        // Stored with two decimals: 42.857 becomes "42.86".
        player.m_customData[OverrideKey] = appliedValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        savedOverride.Invalidate();
        return true;
    }
    /// <summary>
    /// Resets to the Living start value in Living mode and to the default level otherwise, through
    /// the same validation and storage as a manual set.
    /// </summary>
    internal bool ResetWorthiness(Player player, out float appliedValue) => TrySetWorthiness(player, IsLiving ? config.LivingWorthinessStart.Value : config.DefaultWorthinessLevel.Value, out appliedValue);
    private static float ClampWorthiness(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(100f, value));

    private bool TryEvaluateCustomWorthiness(Player player, ItemDrop.ItemData hammer, out float level)
    {
        bool allowed = false, levelProviderActive = false;
        float highestLevel = 0f;
        foreach (IMjolnirWorthinessProvider provider in MjolnirApi.RegisteredProviders)
        {
            WorthinessDecision decision;
            try { decision = provider.Evaluate(player, hammer); }
            catch (Exception exception) { WarnDecisionProvider(provider, exception); level = 0f; return false; }
            if (decision == WorthinessDecision.Deny) { level = 0f; return false; }
            if (decision != WorthinessDecision.Allow) continue;
            allowed = true;
            // A level provider that throws is logged once per type and skipped, while its Allow
            // still counts.
            if (provider is IMjolnirWorthinessLevelProvider levelProvider)
                try
                {
                    float providerLevel = levelProvider.GetWorthinessLevel(player, hammer);
                    providerLevel = float.IsNaN(providerLevel) || float.IsInfinity(providerLevel) ? 0f : Math.Max(0f, Math.Min(100f, providerLevel));
                    highestLevel = Math.Max(highestLevel, providerLevel); levelProviderActive = true;
                }
                catch (Exception exception)
                { Type providerType = provider.GetType(); if (warnedLevelProviders.Add(providerType)) logger.LogWarning($"Worthiness level provider {providerType.FullName} failed: {exception.Message}"); }
        }
        // With no level supplied by an allowing provider, the level falls back to the built-in
        // Clubs or default value.
        level = levelProviderActive ? highestLevel : BuiltInWorthiness(player);
        return allowed;
    }
    private static float ProgressionWorthiness()
    {
        if (ZoneSystem.instance == null) return 0f;
        // Dragon and moder count as one boss, so there are seven slots of 100/7 each: three
        // defeated give about 42.86, all seven give 100.
        int defeatedCount = (HasGlobalKey("defeated_eikthyr") ? 1 : 0) + (HasGlobalKey("defeated_gdking") ? 1 : 0) + (HasGlobalKey("defeated_bonemass") ? 1 : 0) + ((HasGlobalKey("defeated_dragon") || HasGlobalKey("defeated_moder")) ? 1 : 0) + (HasGlobalKey("defeated_goblinking") ? 1 : 0) + (HasGlobalKey("defeated_queen") ? 1 : 0) + (HasGlobalKey("defeated_fader") ? 1 : 0);
        return defeatedCount * (100f / 7f);
    }
    private static bool HasGlobalKey(string key) => ZoneSystem.instance.GetGlobalKey(key);
    /// <summary>
    /// Each failing provider type is warned about once for the lifetime of this service.
    /// </summary>
    private readonly HashSet<Type> warnedDecisionProviders = new();
    private readonly HashSet<Type> warnedLevelProviders = new();
    private void WarnDecisionProvider(IMjolnirWorthinessProvider provider, Exception exception)
    { Type providerType = provider.GetType(); if (warnedDecisionProviders.Add(providerType)) logger.LogWarning($"Worthiness provider {providerType.FullName} failed closed: {exception.Message}"); }
}
