/*
 * Ten deed kinds plus None as the zero default; several names also appear in MjolnirRavenCue.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum WorthinessDeed
    {
        None,
        SparedFleeingFoe,
        StruckFleeingFoe,
        DefeatedStrongerFoe,
        StruckHelplessCreature,
        PunchedDown,
        HeldTheLine,
        ShieldedAnother,
        DiedInHubris,
        DiedFighting,
        FelledAGuardian
    }
}
