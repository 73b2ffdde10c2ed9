/*
 * Twenty cue ids with None as the zero default. HeldTheLine, ShieldedAnother, DiedInHubris and
 * DiedFighting share names with WorthinessDeed members, but nothing here maps one to the other.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// A point-in-time Raven message, distinct from repeating worthiness states.
    /// </summary>
    public enum MjolnirRavenCue
    {
        None,
        SightedHammer,
        RefusedByHammer,
        LiftedHammer,
        FirstFlight,
        FirstStorm,
        FullyWorthy,
        FirstThrow,
        FirstLeap,
        GodOfThunder,
        GuardianFelled,
        StruckHelpless,
        DiedInHubris,
        WorthinessLost,
        FirstSummon,
        SparedFoe,
        ShieldedAnother,
        HeldTheLine,
        FelledStrongerFoe,
        DiedFighting
    }
}
