/*
 * Why a running ability is being cancelled; abilities log it and some release differently for it.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum AbilityCancelReason
    {
        Manual,
        Conflict,
        HammerLost,
        Unequipped,
        OutOfStamina,
        IncomingDamage,
        Teleport,
        PlayerDeath,
        WorldUnload,
        ModDisabled,
        ExceptionRecovery
    }
}
