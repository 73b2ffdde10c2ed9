/*
 * Decides whether a Mjolnir ability may start by checking, in order, that the item is Mjolnir and
 * usable by the player, that the ability does not conflict with the current ability and hammer
 * state, that its tier is unlocked, and optionally that its cooldown is ready.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay.Abilities;

internal static class AbilityGate
{
    /// <summary>
    /// Returns null when the ability may start, otherwise the refusal reason from the first failing
    /// check; this method shows a message itself only for tier and cooldown refusals.
    /// </summary>
    internal static AbilityStartResult? Refuse(MjolnirAbilityContext context,Player player,string abilityId,ItemDrop.ItemData? token,bool bindIfAllowed,bool checkCooldown=true)
    {
        if(token is null||!MjolnirItemIdentity.IsMjolnir(token)||!context.Worthiness.CanUse(player,token,bindIfAllowed,true))
            return AbilityStartResult.NotUnlocked;
        
        if(!AbilityConflictRules.CanStart(abilityId,context.State.Ability,context.State.Hammer))
            return AbilityStartResult.Blocked;
        
        if(!context.IsTierUnlocked(abilityId))
        {
            context.ShowTierRefusal(player,abilityId);
            return AbilityStartResult.NotUnlocked;
        }
        
        if(checkCooldown&&!context.Cooldowns.IsReady(abilityId))
        {
            context.Messages.Show(player,"$msg_mjolnir_cooldown");
            return AbilityStartResult.Blocked;
        }
        return null;
    }
    
    /// <summary>
    /// Runs the same checks as Refuse as a plain yes or no, with no messages, and passes false for
    /// both usability flags.
    /// </summary>
    internal static bool CanStart(MjolnirAbilityContext context,Player player,string abilityId,ItemDrop.ItemData? token,bool checkCooldown=true)
    {
        return token is not null&&MjolnirItemIdentity.IsMjolnir(token)
               &&context.Worthiness.CanUse(player, token, false, false)
               &&AbilityConflictRules.CanStart(abilityId,context.State.Ability,context.State.Hammer)
               &&context.IsTierUnlocked(abilityId)
               &&(!checkCooldown||context.Cooldowns.IsReady(abilityId));
    }
}
