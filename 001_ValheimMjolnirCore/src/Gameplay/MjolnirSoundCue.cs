/*
 * Fourteen sound cues; RecallAcceleration is the zero default, so an unset cue field reads as that
 * cue.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum MjolnirSoundCue
    {
        RecallAcceleration,
        CycloneRotation,
        BarrageImpact,
        ThunderClap,
        StormLine,
        ChainJump,
        FlightCharge,
        HeavenfallDescent,
        HeavenfallImpact,
        GodOfThunderActivation,
        GodOfThunderAmbience,
        StormSummon,
        StormAmbience,
        GroundSlamImpact
    }
}
