/*
 * What a recall does when smart steering finds no route back.
 */
namespace ValheimMjolnir.Configuration
{
    public enum RecallSteeringFallback
    {
        PhaseToPlayer,
        CancelRecall,
        TeleportToPlayer
    }
}
