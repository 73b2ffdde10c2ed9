/*
 * The part of a hammer power that the controller drives without knowing which power it is: its
 * id for log lines, a cancel for a stated reason, and a forced cleanup that releases whatever the
 * power holds when the controller tears everything down.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal interface IMjolnirAbility
    {
        string Id { get; }

        void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason);

        void ForceCleanup(MjolnirAbilityContext context);
    }
}
