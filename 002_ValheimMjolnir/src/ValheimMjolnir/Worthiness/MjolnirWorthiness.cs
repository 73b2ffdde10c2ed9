/*
 * Gates use of the Mjolnir hammer item behind a worthiness check and scales the holder's damage,
 * stamina cost, tier and lightning by a worthiness level from 0 to 100. The service builds that
 * level from the configured mode: a living ledger, a saved override, boss global keys, the clubs
 * skill, or registered providers. Both stored values are invariant-culture strings in the player's
 * custom data, and each is cached per player instance so it is not reparsed on every call. The
 * Harmony prefixes at the end reach the service through the static Current instance, which the
 * constructor sets and Dispose clears. While Current is null, every check lets the game's own
 * logic run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;
using UnityEngine;

namespace ValheimMjolnir.Worthiness;

/// <summary>
/// Holds caches keyed by player instance ID, so values for one character never leak to another
/// after switching characters.
/// </summary>
internal sealed class MjolnirWorthinessService : IDisposable
{
    /// <summary>
    /// Custom-data key for the living ledger, written as a number with up to three decimals.
    /// </summary>
    internal const string LedgerKey = "mjolnir_worthiness_ledger";
    /// <summary>
    /// Custom-data key for a level set by hand; in Living mode it only raises the first seed,
    /// elsewhere it replaces the computed level.
    /// </summary>
    internal const string OverrideKey = "mjolnir_worthiness_override";

    /// <summary>
    /// Value stored for every scaled hit; only the presence of a key in the table matters, so one
    /// shared object is enough.
    /// </summary>
    private static readonly object ScaledMarker = new();

    /// <summary>
    /// Remembers the last raw string parsed for one player instance, so repeated reads of an
    /// unchanged value skip float parsing.
    /// </summary>
    private sealed class PersistedWorthiness
    {
        private int playerId;
        private string? raw;
        private float value;

        /// <summary>
        /// Returns false for a destroyed player (Unity's overloaded bool), missing custom data, a
        /// missing key, or text that does not parse to a finite number; parsed values are clamped,
        /// so "150" reads as 100 and "-3" as 0.
        /// </summary>
        internal bool TryRead(Player player, string key, out float result)
        {
            result = 0f;
            if (player == null || !player || player.m_customData == null
                || !player.m_customData.TryGetValue(key, out var raw)) return false;
            var instance = player.GetInstanceID();
            // A hit needs both the same instance and an ordinally equal string, so an outside edit
            // to the stored text forces a fresh parse.
            if (instance == this.playerId && string.Equals(this.raw, raw, StringComparison.Ordinal))
            {
                result = this.value;
                return true;
            }
            // On a parse failure the cache is left untouched, and the method reports no value
            // rather than falling back to the old one.
            if (!float.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                || float.IsNaN(parsed) || float.IsInfinity(parsed)) return false;
            result = ClampWorthiness(parsed);
            this.playerId = instance;
            this.raw = raw;
            this.value = result;
            return true;
        }

        /// <summary>
        /// Writers call this after replacing the stored string, so the next read cannot reuse a
        /// cached value.
        /// </summary>
        internal void Invalidate()
        {
            this.raw = null;
        }
    }

    /// <summary>
    /// Makes each HitData scale at most once, even when several patches pass it through here;
    /// entries vanish with the hit, so no cleanup is needed.
    /// </summary>
    private readonly ConditionalWeakTable<HitData, object> scaledHits = new();
    /// <summary>
    /// Both sets log a provider failure once per provider type instead of on every evaluation.
    /// </summary>
    private readonly HashSet<Type> warnedDecisionProviders = new();
    private readonly HashSet<Type> warnedLevelProviders = new();
    /// <summary>
    /// The held-powers answer is reused for the rest of a frame for the same player; -1 never
    /// equals Time.frameCount, so the first call always evaluates.
    /// </summary>
    private int heldPowersFrame = -1;
    private int heldPowersPlayerId;
    private bool heldPowersResult;
    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;
    private readonly PersistedWorthiness savedOverride = new();
    private readonly PersistedWorthiness savedLedger = new();
    private readonly RepeatedLossEscalator lossEscalator = new();
    /// <summary>
    /// State for tier hysteresis; -1 means no player has been seen since construction or Dispose.
    /// </summary>
    private int gatingTierPlayerId = -1;
    private WorthinessTier gatingTier;

    /// <summary>
    /// A newer instance replaces the static Current reference.
    /// </summary>
    internal MjolnirWorthinessService(MjolnirConfig config, ManualLogSource logger)
    { this.config = config; this.logger = logger; Current = this; }
    internal static MjolnirWorthinessService? Current { get; private set; }

    /// <summary>
    /// Ensure runs first so the identity data read by the checks exists. The quarantine tag denies
    /// even when the bypass is on. The bypass skips Evaluate, so no binding happens while it is
    /// set.
    /// </summary>
    internal bool CanUse(Player player, ItemDrop.ItemData hammer, bool bindIfAllowed, bool showMessage = true)
    {
        MjolnirItemIdentity.Ensure(hammer);
        bool permitted = !hammer.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")
            && (this.config.BypassWorthinessProgression.Value
            || Evaluate(player, hammer, bindIfAllowed));
        if (!permitted && showMessage) ShowUnworthyMessage(player);
        return permitted;
    }

    internal void ShowUnworthyMessage(Player player)
    {
        // A message needs both a message mode other than None and failure messages enabled.
        if (this.config.Messages.Value != MessageMode.None && this.config.ShowFailureMessages.Value)
            MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_unworthy");
    }

    /// <summary>
    /// Identities are made sure of before the registry audits the inventory, so the audit sees
    /// tagged items.
    /// </summary>
    internal void NormalizeInventory(Player player)
    {
        MjolnirItemIdentity.EnsureInventory(player.GetInventory());
        MjolnirActiveRegistry.Current?.AuditInventory(player.GetInventory(), player);
    }

    /// <summary>
    /// Called often enough to be cached per frame; a change within the same frame shows up only on
    /// the next frame.
    /// </summary>
    internal bool HasHeldPowers(Player player)
    {
        if (player == null || !player) return false;
        int frame = Time.frameCount;
        int instance = player.GetInstanceID();
        if (this.heldPowersFrame == frame && this.heldPowersPlayerId == instance)
            return this.heldPowersResult;
        this.heldPowersFrame = frame;
        this.heldPowersPlayerId = instance;
        this.heldPowersResult = EvaluateHeldPowers(player);
        return this.heldPowersResult;
    }

    private bool EvaluateHeldPowers(Player player)
    {
        // Powers need four things: a held Mjolnir without the quarantine tag, the registry's
        // legitimately owned token being this exact item instance, and a silent CanUse that never
        // binds.
        var held = player.RightItem;
        if (held == null || !MjolnirItemIdentity.IsMjolnir(held)
            || held.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")) return false;
        var active = MjolnirActiveRegistry.Current;
        return active != null && active.TryGetLegitimatelyOwnedToken(player, out var owner)
            && ReferenceEquals(owner, held)
            && CanUse(player, held, bindIfAllowed: false, showMessage: false);
    }

    /// <summary>
    /// The configured reduction is scaled by the level as a fraction, so a reduction of 0.5 at
    /// level 60 passes 0.3 on to AbilityMath.
    /// </summary>
    internal float GetHeldStaminaCostMultiplier(Player player)
    {
        float worthiness = GetWorthinessLevel(player) / 100f;
        return AbilityMath.StaminaCostMultiplier(this.config.HeldStaminaCostReduction.Value * worthiness);
    }

    internal bool PreventHeldStagger => this.config.HeldStaggerImmunity.Value;
    internal bool PreventHeldKnockback => this.config.HeldKnockbackImmunity.Value;
    internal bool PreventHeldScreenShake => this.config.HeldScreenShakeImmunity.Value;

    internal void ApplyDamageBonus(Player player, HitData hit, bool mjolnirDamage)
    {
        // An already scaled hit returns at once, so a second pass can never multiply the damage
        // twice.
        if (player == null || !player || hit == null || this.scaledHits.TryGetValue(hit, out _))
            return;
        var registry = MjolnirActiveRegistry.Current;
        // The hammer checked is the registry's owned token, not the item in hand, so the bonus can
        // apply to damage that does not come from swinging the hammer.
        if (registry == null || !registry.TryGetLegitimatelyOwnedToken(player, out var hammer))
            return;
        float? providedLevel = null;
        // With custom providers and no bypass, the providers both decide permission and supply the
        // level, so CanUse and its own provider pass are skipped.
        if (this.config.Worthiness.Value == WorthinessMode.CustomProviders
            && !this.config.BypassWorthinessProgression.Value)
        {
            if (!TryEvaluateCustomWorthiness(player, hammer, out float customLevel))
                return;
            providedLevel = customLevel;
        }
        else if (!CanUse(player, hammer, bindIfAllowed: false, showMessage: false))
        {
            return;
        }

        // The hit is marked before the bonus is computed, so a hit that earns a zero bonus is
        // still never looked at again; denied hits stay unmarked.
        this.scaledHits.Add(hit, ScaledMarker);
        float bonus = CalculateDamageBonus(player, hammer, providedLevel);
        if (bonus <= 0f) return;
        // Mjolnir damage and unarmed damage each scale every damage type through Modify and
        // return, so the per-group scaling below never stacks on them. For example, a bonus of 0.2
        // with a scale of 0.5 multiplies the damage by 1.1.
        if (mjolnirDamage)
        {
            if (this.config.ScaleMjolnirDamage.Value)
                hit.m_damage.Modify(1f + bonus * this.config.MjolnirDamageScale.Value);
            return;
        }
        if (hit.m_skill == Skills.SkillType.Unarmed)
        {
            if (this.config.ScaleUnarmedDamage.Value)
                hit.m_damage.Modify(1f + bonus * this.config.UnarmedDamageScale.Value);
            return;
        }
        // Physical, elemental and lightning groups scale on their own switches; damage types
        // outside these lists, such as chop and pickaxe, are left as they are.
        if (this.config.ScalePhysicalDamage.Value)
        {
            float scale = 1f + bonus * this.config.PhysicalDamageScale.Value;
            hit.m_damage.m_damage *= scale;
            hit.m_damage.m_blunt *= scale;
            hit.m_damage.m_slash *= scale;
            hit.m_damage.m_pierce *= scale;
        }
        if (this.config.ScaleElementalDamage.Value)
        {
            float scale = 1f + bonus * this.config.ElementalDamageScale.Value;
            hit.m_damage.m_fire *= scale;
            hit.m_damage.m_frost *= scale;
            hit.m_damage.m_poison *= scale;
            hit.m_damage.m_spirit *= scale;
        }
        if (this.config.ScaleLightningDamage.Value)
            hit.m_damage.m_lightning *= 1f + bonus * this.config.LightningDamageScale.Value;
    }

    /// <summary>
    /// With structure scaling off, the hit passes through unchanged and is not marked as scaled.
    /// </summary>
    internal void ApplyMjolnirStructureDamageBonus(Player player, HitData hit)
    {
        if (this.config.ScaleMjolnirStructureDamage.Value)
            ApplyDamageBonus(player, hit, mjolnirDamage: true);
    }

    /// <summary>
    /// Current is cleared only if it still points here, so disposing a replaced instance leaves the
    /// newer one in place.
    /// </summary>
    public void Dispose()
    {
        this.lossEscalator.Reset();
        this.gatingTierPlayerId = -1;
        this.gatingTier = WorthinessTier.Unworthy;
        if (ReferenceEquals(Current, this)) Current = null;
    }

    private bool Evaluate(Player player, ItemDrop.ItemData hammer, bool bindIfAllowed)
    {
        // Disabled permits before any level check; every other mode first denies a level at or
        // below the unworthy threshold, EveryoneWorthy included.
        if (this.config.Worthiness.Value == WorthinessMode.Disabled) return true;
        if (GetWorthinessLevel(player) <= this.config.UnworthyThreshold.Value) return false;
        switch (this.config.Worthiness.Value)
        {
            case WorthinessMode.EveryoneWorthy:
                return true;
            case WorthinessMode.Living:
                return true;
            case WorthinessMode.ProgressionBased:
                // A saved override decides by the threshold; without one, the world needs either
                // of the two listed global keys, and it fails closed when no ZoneSystem exists.
                return TryGetSavedWorthiness(player, out var savedProgression)
                    ? savedProgression > this.config.UnworthyThreshold.Value
                    : ZoneSystem.instance != null && (ZoneSystem.instance.GetGlobalKey("defeated_dragon")
                    || ZoneSystem.instance.GetGlobalKey("defeated_moder"));
            case WorthinessMode.CustomProviders:
                return EvaluateProviders(player, hammer);
            default:
                // Fallback mode, by binding: allowed if bound to this player, denied if bound to
                // someone else, allowed if unbound. An unbound hammer is bound only when the
                // caller asks for it and bind-on-first-equip is on.
                if (MjolnirItemIdentity.IsBoundTo(hammer, player)) return true;
                if (!MjolnirItemIdentity.IsUnbound(hammer)) return false;
                if (bindIfAllowed && this.config.BindOnFirstEquip.Value)
                {
                    MjolnirItemIdentity.Bind(hammer, player);
                    this.logger.LogInfo($"Mjolnir {hammer.m_customData["com.jalledex.valheimmjolnir.id"]} bound to local character {player.GetPlayerID()}.");
                }
                return true;
        }
    }

    /// <summary>
    /// A Deny or a thrown exception denies at once; Allow is needed from at least one provider, and
    /// other decisions are neutral. With no providers registered, the result is false.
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

    /// <summary>
    /// Every percentage from the config is divided by 100, so the curve works on fractions;
    /// providedLevel, when given, replaces the mode's own level.
    /// </summary>
    private float CalculateDamageBonus(Player player, ItemDrop.ItemData hammer, float? providedLevel)
    {
        float worthiness = providedLevel ?? GetWorthinessLevel(player);
        return WorthinessCurve.CalculateBonus(worthiness / 100f,
            this.config.UnworthyThreshold.Value / 100f, this.config.BarelyWorthyThreshold.Value / 100f,
            this.config.WorthyThreshold.Value / 100f, this.config.HighlyWorthyThreshold.Value / 100f,
            this.config.ExceptionalWorthinessThreshold.Value / 100f,
            this.config.MinimumWorthinessDamageBonus.Value / 100f,
            this.config.BarelyWorthyDamageBonus.Value / 100f, this.config.WorthyDamageBonus.Value / 100f,
            this.config.HighlyWorthyDamageBonus.Value / 100f, this.config.MaximumWorthinessDamageBonus.Value / 100f,
            this.config.WorthinessCurveExponent.Value);
    }

    /// <summary>
    /// Living mode always reads the ledger, seeding it if missing, and ignores the override. In
    /// other modes the override wins, so even Disabled returns a saved value instead of 0.
    /// </summary>
    internal float GetWorthinessLevel(Player player)
    {
        if (this.config.Worthiness.Value == WorthinessMode.Living)
            return LivingWorthiness(player);
        if (TryGetSavedWorthiness(player, out float saved)) return saved;
        switch (this.config.Worthiness.Value)
        {
            case WorthinessMode.Disabled:
                return 0f;
            case WorthinessMode.ProgressionBased:
                return ProgressionWorthiness();
            case WorthinessMode.CustomProviders:
                return BuiltInWorthiness(player);
            default:
                return BuiltInWorthiness(player);
        }
    }

    internal bool IsBypassed => this.config.BypassWorthinessProgression.Value;
    internal bool IsLiving => this.config.Worthiness.Value == WorthinessMode.Living;

    /// <summary>
    /// With tiers off, the tier comes straight from the level and the cached state is not touched.
    /// </summary>
    internal WorthinessTier GatingTier(Player player)
    {
        if (player == null || !player) return WorthinessTier.Unworthy;
        float level = GetWorthinessLevel(player);
        if (!this.config.EnableWorthinessTiers.Value)
            return WorthinessTierPolicy.FromLevel(level);
        var instance = player.GetInstanceID();
        // A new player instance takes the plain tier for its level without hysteresis. Later calls
        // go through WorthinessTierGate with the drop margin, so a level hovering at a boundary
        // does not flicker.
        if (instance != this.gatingTierPlayerId)
        {
            this.gatingTierPlayerId = instance;
            this.gatingTier = WorthinessTierPolicy.FromLevel(level);
            return this.gatingTier;
        }
        this.gatingTier = WorthinessTierGate.Resolve(this.gatingTier, level,
            this.config.TierDropMargin.Value);
        return this.gatingTier;
    }

    /// <summary>
    /// Called only for the side effect of moving the cached tier forward.
    /// </summary>
    internal void RefreshGatingTier(Player player) => GatingTier(player);

    internal event Action<Player, WorthinessDeed, float>? DeedRecorded;

    /// <summary>
    /// Deeds are ignored for a destroyed player, the None deed, or when the policy rules out
    /// recording in the current mode and bypass. The base value comes from LivingWorthiness, which
    /// may seed and write the ledger first.
    /// </summary>
    internal bool RecordDeed(Player player, WorthinessDeed deed)
    {
        if (player == null || !player || deed == WorthinessDeed.None
            || !WorthinessProgressionPolicy.ShouldRecordDeeds(IsLiving, IsBypassed)) return false;
        try
        {
            var settings = Escalated(this.config.LedgerSettings(), deed);
            float next = WorthinessLedger.Apply(LivingWorthiness(player), deed, ref settings,
                out float delta);
            // A zero delta means the ledger did not move, so nothing is written and no event
            // fires.
            if (delta == 0f) return false;
            WriteLedger(player, next);
            DeedRecorded?.Invoke(player, deed, delta);
            return true;
        }
        catch (Exception exception)
        {
            this.logger.LogWarning($"Worthiness deed {deed} could not be recorded: {exception.Message}");
            return false;
        }
    }

    private WorthinessLedgerSettings Escalated(WorthinessLedgerSettings settings, WorthinessDeed deed)
    {
        // Only the two death deeds escalate; every other deed keeps the configured weights.
        if (deed != WorthinessDeed.DiedInHubris && deed != WorthinessDeed.DiedFighting)
            return settings;
        var policy = this.lossEscalator;
        var losses = this.config.LossEscalation();
        // Retuned on each death, so config changes apply without rebuilding the escalator.
        policy.Retune(in losses);
        float multiplier = this.lossEscalator.Record(deed, Time.time);
        // Only the weight of the deed just recorded is scaled. With a multiplier of 0.5, a
        // DiedFighting weight of 4 becomes 2 and DiedInHubris is left as it is.
        if (multiplier >= 1f) return settings;
        float hubris = deed == WorthinessDeed.DiedInHubris
            ? settings.DiedInHubris * multiplier : settings.DiedInHubris;
        float fighting = deed == WorthinessDeed.DiedFighting
            ? settings.DiedFighting * multiplier : settings.DiedFighting;
        return new WorthinessLedgerSettings(settings.SparedFleeingFoe, settings.StruckFleeingFoe,
            settings.DefeatedStrongerFoe, settings.StruckHelplessCreature, settings.PunchedDown,
            settings.HeldTheLine, settings.ShieldedAnother, hubris, fighting, settings.FelledAGuardian,
            settings.HighWorthinessResistance, settings.Floor);
    }

    internal LightningPotency LightningPotencyFor(Player player)
    {
        // A destroyed player, the bypass, or a failure while resolving all give full potency.
        if (player == null || !player || IsBypassed) return LightningPotency.Full;
        try
        {
            float worthiness = GetWorthinessLevel(player);
            var ramp = this.config.LightningPotencyRamp();
            return LightningPotencyPolicy.For(worthiness, in ramp);
        }
        catch (Exception exception)
        {
            this.logger.LogWarning("Lightning potency could not be resolved: " + exception.Message);
            return LightningPotency.Full;
        }
    }

    /// <summary>
    /// On the first read for a character, the seed is written at once, so later reads and deeds
    /// build on a stored value.
    /// </summary>
    private float LivingWorthiness(Player player)
    {
        if (this.savedLedger.TryRead(player, LedgerKey, out float saved)) return saved;
        float seed = SeedFor(player);
        WriteLedger(player, seed);
        return seed;
    }

    /// <summary>
    /// Takes the highest of the configured start, any override and, if enabled, the clamped clubs
    /// skill. For example, start 20, override 35 and clubs 50 give 50, which Seed then fits to the
    /// ledger settings.
    /// </summary>
    private float SeedFor(Player player)
    {
        float seed = this.config.LivingWorthinessStart.Value;
        if (TryGetSavedWorthiness(player, out float overrideValue))
            seed = Math.Max(seed, overrideValue);
        if (this.config.UseClubsSkillForWorthiness.Value)
            seed = Math.Max(seed, ClampWorthiness(player.GetSkillLevel(Skills.SkillType.Clubs)));
        float reading = seed;
        var settings = this.config.LedgerSettings();
        return WorthinessLedger.Seed(reading, in settings);
    }

    /// <summary>
    /// Every write passes through Seed, so a value from a deed or a manual set always ends up
    /// inside the ledger's limits before it is stored.
    /// </summary>
    private void WriteLedger(Player player, float value)
    {
        float reading = value;
        var settings = this.config.LedgerSettings();
        float clamped = WorthinessLedger.Seed(reading, in settings);
        player.m_customData ??= new Dictionary<string, string>();
        player.m_customData[LedgerKey] = clamped.ToString("0.###", CultureInfo.InvariantCulture);
        this.savedLedger.Invalidate();
    }

    /// <summary>
    /// The clubs skill is clamped to 0–100, but the configured default level is returned as
    /// configured.
    /// </summary>
    private float BuiltInWorthiness(Player player)
    {
        if (!this.config.UseClubsSkillForWorthiness.Value)
            return this.config.DefaultWorthinessLevel.Value;
        return Math.Max(0f, Math.Min(100f, player.GetSkillLevel(Skills.SkillType.Clubs)));
    }

    private bool TryGetSavedWorthiness(Player player, out float value)
    {
        return this.savedOverride.TryRead(player, OverrideKey, out value);
    }

    internal bool TrySetWorthiness(Player player, float value, out float appliedValue)
    {
        // appliedValue is filled before validation, so callers get a clamped number even when the
        // call fails; NaN gives 0.
        appliedValue = ClampWorthiness(value);
        if (player == null || !player || float.IsNaN(value) || float.IsInfinity(value))
            return false;
        player.m_customData ??= new Dictionary<string, string>();
        // Living mode drops the override so it cannot raise a later reseed, and writes the value
        // straight into the ledger.
        if (IsLiving)
        {
            player.m_customData.Remove(OverrideKey);
            this.savedOverride.Invalidate();
            WriteLedger(player, appliedValue);
            return true;
        }
        player.m_customData[OverrideKey] = appliedValue.ToString("0.##", CultureInfo.InvariantCulture);
        this.savedOverride.Invalidate();
        return true;
    }

    internal bool ResetWorthiness(Player player, out float appliedValue)
    {
        // Resets to the living start in Living mode and to the default level in the others.
        return TrySetWorthiness(player,
            IsLiving ? this.config.LivingWorthinessStart.Value : this.config.DefaultWorthinessLevel.Value,
            out appliedValue);
    }

    private static float ClampWorthiness(float value)
    {
        // NaN and infinities become 0 instead of being clamped, so bad input never turns into full
        // worthiness.
        return float.IsNaN(value) || float.IsInfinity(value)
            ? 0f : Math.Max(0f, Math.Min(100f, value));
    }

    /// <summary>
    /// Like EvaluateProviders, a Deny or an exception stops with level 0. The level is the highest
    /// clamped value from providers that allowed and also supply levels.
    /// </summary>
    private bool TryEvaluateCustomWorthiness(Player player, ItemDrop.ItemData hammer, out float level)
    {
        bool explicitlyAllowed = false;
        bool levelProviderPresent = false;
        float highestLevel = 0f;
        foreach (IMjolnirWorthinessProvider provider in MjolnirApi.RegisteredProviders)
        {
            WorthinessDecision decision;
            try { decision = provider.Evaluate(player, hammer); }
            catch (Exception exception) { WarnDecisionProvider(provider, exception); level = 0f; return false; }
            if (decision == WorthinessDecision.Deny) { level = 0f; return false; }
            if (decision != WorthinessDecision.Allow) continue;
            explicitlyAllowed = true;
            if (provider is IMjolnirWorthinessLevelProvider levelProvider)
            {
                try
                {
                    float providedLevel = levelProvider.GetWorthinessLevel(player, hammer);
                    providedLevel = float.IsNaN(providedLevel) || float.IsInfinity(providedLevel)
                        ? 0f : Math.Max(0f, Math.Min(100f, providedLevel));
                    highestLevel = Math.Max(highestLevel, providedLevel);
                    levelProviderPresent = true;
                }
                catch (Exception exception)
                {
                    Type providerType = provider.GetType();
                    if (this.warnedLevelProviders.Add(providerType))
                        this.logger.LogWarning($"Worthiness level provider {providerType.FullName} failed: {exception.Message}");
                }
            }
        }
        // Without any working level provider, the built-in level is used.
        level = levelProviderPresent ? highestLevel : BuiltInWorthiness(player);
        return explicitlyAllowed;
    }

    private static float ProgressionWorthiness()
    {
        if (ZoneSystem.instance == null) return 0f;
        // The two keys counted together score as one boss, so seven counts are possible.
        int bosses = (HasGlobalKey("defeated_eikthyr") ? 1 : 0) + (HasGlobalKey("defeated_gdking") ? 1 : 0)
            + (HasGlobalKey("defeated_bonemass") ? 1 : 0) + (HasGlobalKey("defeated_dragon") || HasGlobalKey("defeated_moder") ? 1 : 0)
            + (HasGlobalKey("defeated_goblinking") ? 1 : 0) + (HasGlobalKey("defeated_queen") ? 1 : 0) + (HasGlobalKey("defeated_fader") ? 1 : 0);
        // Each boss is worth 100/7, about 14.29; three bosses give about 42.86 and all seven about
        // 100.
        return bosses * (100f / 7f);
    }

    private static bool HasGlobalKey(string key)
    { return ZoneSystem.instance.GetGlobalKey(key); }

    private void WarnDecisionProvider(IMjolnirWorthinessProvider provider, Exception exception)
    {
        Type type = provider.GetType();
        // Logs once per provider type; failures by providers already warned about stay silent.
        if (this.warnedDecisionProviders.Add(type))
            this.logger.LogWarning($"Worthiness provider {type.FullName} failed closed: {exception.Message}");
    }
}

/// <summary>
/// Each prefix returns false to skip the original method; where __result is set, that is the value
/// the caller sees.
/// </summary>
[HarmonyPatch]
internal static class WorthinessPatches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
        new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Normal)]
    private static bool RequireWorthyEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Non-players and other items go through untouched. A null service gives null, not false,
        // so equipping goes ahead.
        if (__instance is not Player player || !MjolnirItemIdentity.IsMjolnir(item)) return true;
        // Equipping is the one check that may bind an unbound hammer and that shows the unworthy
        // message.
        if (MjolnirWorthinessService.Current?.CanUse(player, item, true, true) == false)
        {
            __result = false;
            return false;
        }
        var claim = MjolnirItemIdentity.ClaimFor(item, player);
        // Only a hammer claimed as ours records possession here; other claims that the policy
        // allows equip without recording.
        if (claim == HammerClaim.Ours)
        {
            MjolnirItemIdentity.RecordPossession(item, player);
            return true;
        }
        if (!HammerClaimPolicy.PermitsUse(claim))
        {
            // Only the local player sees the not-yours alert, but the equip is refused for any
            // player.
            if (player == Player.m_localPlayer)
                MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_not_yours");
            __result = false;
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack),
        new[] { typeof(Character), typeof(bool) })]
    [HarmonyPrefix]
    private static bool RequireWorthyAttack(Humanoid __instance, ref bool __result)
    {
        // Attacks go through two checks, worthiness without binding and then the item's own use
        // rule, and either one cancels the attack.
        if (__instance is not Player player || player.RightItem == null
            || !MjolnirItemIdentity.IsMjolnir(player.RightItem)) return true;
        if (MjolnirWorthinessService.Current?.CanUse(player, player.RightItem,
            bindIfAllowed: false, showMessage: true) == false)
        { __result = false; return false; }
        if (!MjolnirItemIdentity.PermitsUse(player.RightItem, player))
        { __result = false; return false; }
        return true;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact),
        new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    [HarmonyPrefix]
    private static bool RequireWorthyPickup(ItemDrop __instance, Humanoid character, ref bool __result)
    {
        if (character is not Player player || !MjolnirItemIdentity.IsMjolnir(__instance.m_itemData)) return true;
        // A null service permits the pickup; permitted pickups record possession, and a hammer
        // already kept by someone else is still picked up, with only a borrowed alert.
        if (MjolnirWorthinessService.Current?.CanUse(player, __instance.m_itemData,
            bindIfAllowed: false, showMessage: false) ?? true)
        {
            var keptClaim = MjolnirItemIdentity.RecordPossession(__instance.m_itemData, player);
            if (keptClaim == HammerClaim.AlreadyKept && player == Player.m_localPlayer)
                MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_borrowed");
            if (player == Player.m_localPlayer)
                MjolnirRestingSite.Current?.NotifyLifted();
            return true;
        }
        // For the local player, a resting site that handles the refusal suppresses the generic
        // unworthy message; other players always go to ShowUnworthyMessage.
        if (player != Player.m_localPlayer
            || !(MjolnirRestingSite.Current?.NotifyRefused() ?? false))
            MjolnirWorthinessService.Current?.ShowUnworthyMessage(player);
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Pickup), new[] { typeof(Humanoid) })]
    [HarmonyPrefix]
    private static bool RequireWorthyAutoPickup(ItemDrop __instance, Humanoid character)
    {
        // Auto-pickup is refused silently, with no message and no resting-site notice; a null
        // service lets it go ahead and records possession.
        if (character is not Player player || !MjolnirItemIdentity.IsMjolnir(__instance.m_itemData)) return true;
        if (MjolnirWorthinessService.Current?.CanUse(player, __instance.m_itemData,
            bindIfAllowed: false, showMessage: false) == false)
            return false;
        MjolnirItemIdentity.RecordPossession(__instance.m_itemData, player);
        return true;
    }
}
