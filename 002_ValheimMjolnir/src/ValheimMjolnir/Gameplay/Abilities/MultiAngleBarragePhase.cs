/*
 * The step of the multi-angle barrage; Idle while no barrage runs.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum MultiAngleBarragePhase
    {
        Idle,
        Approach,
        Striking,
        ImpactPause,
        Detour,
        FinisherApproach,
        FinisherWindUp,
        FinisherStrike,
        FinisherCrash
    }
}
