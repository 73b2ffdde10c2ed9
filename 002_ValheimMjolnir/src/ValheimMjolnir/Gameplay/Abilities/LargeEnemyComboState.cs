/*
 * The beat of the large-target combo; NormalCombat while no combo runs.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum LargeEnemyComboState
    {
        NormalCombat,
        LargeTargetReposition,
        LargeTargetWindUp,
        LargeTargetCombo,
        LargeTargetFollowThrough,
        ComboRecovery,
        FinisherCapture,
        FinisherUppercut,
        FinisherLift,
        FinisherAirCombo,
        FinisherApex,
        FinisherDownstrike,
        FinisherImpact,
        Recovery
    }
}
