/*
 * What the thrown hammer actor reports to its owner.
 */
namespace ValheimMjolnir.Gameplay
{
    internal enum MjolnirActorEventType
    {
        SummonStarted,
        RecallStarted,
        LongDistanceRecall,
        Incoming,
        TargetHit,
        StructureHit,
        Embedded,
        EmergencyRecovered
    }
}
