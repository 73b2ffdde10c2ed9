/*
 * Bundles the services an ability needs with a per-frame snapshot of the player, held token,
 * actor, animation driver, aggregate state and input acceptance. Services are fixed at
 * construction. `Refresh` replaces the whole snapshot each time it is called and `Clear` empties
 * it. It also answers quality-based unlock checks and shows the worthiness tier refusal message.
 */
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Input;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Worthiness;
using BepInEx.Logging;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class MjolnirAbilityContext
{
    internal MjolnirConfig Config { get; }
    internal InputBindingService Input { get; }
    internal ManualLogSource Logger { get; }
    internal MjolnirWorthinessService Worthiness { get; }
    internal MjolnirActiveRegistry Registry { get; }
    internal MjolnirAuthorityGateway Authority { get; }
    internal MjolnirStaminaService Stamina { get; }
    internal MjolnirCooldownService Cooldowns { get; }
    internal MjolnirImpactService Impact { get; }
    internal MjolnirConductorRegistry Conductors { get; }
    internal MjolnirMessageService Messages { get; }
    internal IMjolnirAbilityHost Host { get; }

    internal Player Player { get; private set; }
    internal ItemDrop.ItemData Token { get; private set; }
    internal MjolnirWorldActor Actor { get; private set; }
    internal MjolnirAnimationDriver Animation { get; private set; }
    internal MjolnirAggregateState State { get; private set; } = MjolnirAggregateState.Initial;
    internal bool AcceptsGameplayInput { get; private set; }
    /// <summary>
    /// True only when a live player exists and a token is held.
    /// </summary>
    internal bool HasHeldToken => Player != null && Player && Token is not null;

    internal MjolnirAbilityContext(
        MjolnirConfig config,
        InputBindingService input,
        ManualLogSource logger,
        MjolnirWorthinessService worthiness,
        MjolnirActiveRegistry registry,
        MjolnirAuthorityGateway authority,
        MjolnirStaminaService stamina,
        MjolnirCooldownService cooldowns,
        MjolnirImpactService impact,
        MjolnirConductorRegistry conductors,
        MjolnirMessageService messages,
        IMjolnirAbilityHost host)
    {
        Config = config;
        Input = input;
        Logger = logger;
        Worthiness = worthiness;
        Registry = registry;
        Authority = authority;
        Stamina = stamina;
        Cooldowns = cooldowns;
        Impact = impact;
        Conductors = conductors;
        Messages = messages;
        Host = host;
    }

    /// <summary>
    /// Replaces every snapshot value at once, so callers must pass the full current state each
    /// time.
    /// </summary>
    internal void Refresh(
        Player player,
        ItemDrop.ItemData token,
        MjolnirWorldActor actor,
        MjolnirAnimationDriver animation,
        MjolnirAggregateState state,
        bool acceptsGameplayInput)
    {
        Player = player;
        Token = token;
        Actor = actor;
        Animation = animation;
        State = state;
        AcceptsGameplayInput = acceptsGameplayInput;
    }

    /// <summary>
    /// Throw and summon are always unlocked; the others need minimum token quality: flight 2, guard
    /// 3, overhead slam 4, lightning 5, god blast 7. A quality-4 token unlocks flight, guard and
    /// overhead slam but not lightning. A missing token returns false. Every other power follows
    /// the worthiness tiers, which disabled tiers or a bypass unlock.
    /// </summary>
    internal bool IsTierUnlocked(string abilityId)
    {
        if (abilityId == "mjolnir.throw" ||
            abilityId == "mjolnir.summon")
            return true;
        if (abilityId == "mjolnir.flight")
            return Token is not null && Token.m_quality >= 2;
        if (abilityId == "mjolnir.guard")
            return Token is not null && Token.m_quality >= 3;
        if (abilityId == "mjolnir.lightning")
            return Token is not null && Token.m_quality >= 5;
        if (abilityId == "mjolnir.godblast")
            return Token is not null && Token.m_quality >= 7;
        if (abilityId == "mjolnir.overheadslam")
            return Token is not null && Token.m_quality >= 4;
        if (!Config.EnableWorthinessTiers.Value || Worthiness.IsBypassed)
            return true;
        return Player is not null && Player && WorthinessTierPolicy.IsUnlocked(abilityId, Worthiness.GatingTier(Player));
    }

    internal void ShowTierRefusal(Player player, string abilityId)
    {
        WorthinessTier required =
            WorthinessTierPolicy.RequiredTier(abilityId);
        // An ability whose required tier is Dormant gets the generic unworthy message instead of a
        // tier comparison.
        if (required == WorthinessTier.Dormant)
        {
            Messages.Show(player, "$msg_mjolnir_unworthy_power");
            return;
        }
        WorthinessTier current =
            WorthinessTierPolicy.FromLevel(
                Worthiness.GetWorthinessLevel(player));
        // The tier-required text is formatted with the localized required tier first and the
        // player's current tier second.
        Messages.Show(
            player,
            string.Format(
                MjolnirPowerNames.Localize(
                    "$msg_mjolnir_tier_required"),
                MjolnirPowerNames.Localize(
                    MjolnirPowerNames.TierToken(required)),
                MjolnirPowerNames.Localize(
                    MjolnirPowerNames.TierToken(current))));
    }

    /// <summary>
    /// Resets the snapshot to empty with the initial aggregate state and gameplay input refused.
    /// </summary>
    internal void Clear()
    {
        Refresh(null, null, null, null, MjolnirAggregateState.Initial, false);
    }
}
