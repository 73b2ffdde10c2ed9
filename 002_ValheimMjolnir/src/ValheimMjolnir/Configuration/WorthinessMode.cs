/*
 * The local worthiness policy. Living is earned and lost by deeds; the other modes are the fixed
 * rules an existing world may keep. Saved by member name, so members keep their names.
 */
namespace ValheimMjolnir.Configuration
{
    public enum WorthinessMode
    {
        Living,
        Classic,
        Never,
        ProgressionBased,
        EveryoneWorthy,
        CustomProviders,
        Disabled
    }
}
