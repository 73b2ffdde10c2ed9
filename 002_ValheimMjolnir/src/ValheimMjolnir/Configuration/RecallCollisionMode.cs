/*
 * How the returning hammer meets structures on its way back.
 */
namespace ValheimMjolnir.Configuration
{
    public enum RecallCollisionMode
    {
        DamageAndPhase,
        PhaseOnly,
        StopAtReinforced
    }
}
