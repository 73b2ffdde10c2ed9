/*
 * Carries the services an ability works with, fixed at construction, along with a changeable
 * snapshot of the current player, held token, world actor, animation driver, aggregate state and
 * input flag. Refresh overwrites the whole snapshot in one call, and Clear resets it to nulls, the
 * initial state and false. IsTierUnlocked and ShowTierRefusal work as a pair: the first decides
 * whether worthiness gating lets an ability run, and the second tells the player which tier the
 * ability needs and which tier they hold.
 */
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Input;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class MjolnirAbilityContext
    {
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
            Host = host;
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
        }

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

        /// <summary>
        /// This and the snapshot properties below change only through Refresh or Clear, so they
        /// stay null until the first Refresh.
        /// </summary>
        internal Player Player { get; private set; }

        internal ItemDrop.ItemData Token { get; private set; }

        internal MjolnirWorldActor Actor { get; private set; }

        internal MjolnirAnimationDriver Animation { get; private set; }

        internal MjolnirAggregateState State { get; private set; } = MjolnirAggregateState.Initial;

        internal bool AcceptsGameplayInput { get; private set; }

        internal bool HasHeldToken
        {
            // The second check uses Unity's bool conversion, so a destroyed player counts as
            // absent even when the reference is not null. A token must also be present.
            get { return Player != null && Player && Token != null; }
        }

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

        internal bool IsTierUnlocked(string abilityId)
        {
            // If tier gating is off in config or worthiness is bypassed, every ability is
            // unlocked, even when there is no player.
            if (!Config.EnableWorthinessTiers.Value || Worthiness.IsBypassed)
                return true;
            Player player = Player;
            // With gating on, a missing or destroyed player unlocks nothing.
            if (player == null || !player)
                return false;
            return Core.Gameplay.WorthinessTierPolicy.IsUnlocked(abilityId, Worthiness.GatingTier(player));
        }

        internal void ShowTierRefusal(Player player, string abilityId)
        {
            Core.Gameplay.WorthinessTier required = Core.Gameplay.WorthinessTierPolicy.RequiredTier(abilityId);
            // If an ability's required tier is Unworthy, the player gets a generic refusal instead
            // of a tier comparison.
            if (required == Core.Gameplay.WorthinessTier.Unworthy)
            {
                Messages.Show(player, "$msg_mjolnir_unworthy_power");
                return;
            }

            // The tier shown to the player comes from GetWorthinessLevel, not from the GatingTier
            // value that IsTierUnlocked checks.
            Core.Gameplay.WorthinessTier anchored = Core.Gameplay.WorthinessTierPolicy.FromLevel(Worthiness.GetWorthinessLevel(player));
            // The localized template takes the required tier's name as argument 0 and the player's
            // current tier name as argument 1.
            Messages.Show(player, string.Format(
                MjolnirPowerNames.Localize("$msg_mjolnir_tier_required"),
                MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(required)),
                MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(anchored))));
        }

        internal void Clear()
        {
            // Clear goes through Refresh so that every snapshot field is replaced together.
            // Afterwards HasHeldToken reads false.
            Refresh(null, null, null, null, MjolnirAggregateState.Initial, false);
        }
    }
}
