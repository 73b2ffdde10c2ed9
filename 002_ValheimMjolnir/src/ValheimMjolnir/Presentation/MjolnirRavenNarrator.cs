/*
 * Decides whether a raven cue may be shown now and, once it is shown, marks it spent for the
 * current world. Cue checks the config switch and voice availability, then loads the world's spent
 * cues from its global keys. It then asks RavenCuePolicy for permission and shows the cue through
 * MjolnirRavenVoice. Only after that does it commit the cue to the policy and the world.
 */
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirRavenNarrator
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly RavenCuePolicy policy = new RavenCuePolicy();
        private long loadedWorldUid;
        private bool loaded;

        internal MjolnirRavenNarrator(MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
        }

        /// <summary>
        /// Returns true only when the cue was actually shown. Commit runs only after Speak
        /// succeeds, so a cue that fails to display stays available for a later call.
        /// </summary>
        internal bool Cue(MjolnirRavenCue cue)
        {
            if (!config.RavenCommentaryEnabled.Value || !MjolnirRavenVoice.IsAvailable)
            {
                return false;
            }

            if (!EnsureLoaded())
            {
                return false;
            }

            // The same timestamp is used for both the permission check and the commit.
            double now = UnityEngine.Time.timeAsDouble;
            if (!policy.CanSpeak(cue, now))
            {
                return false;
            }

            if (!MjolnirRavenVoice.Speak(cue))
            {
                logger.LogDebug(string.Format(
                    "Mjolnir raven could not show {0}; the cue is left unspent. ",
                    cue) + "See MjolnirRavenVoice.LogAvailability if this repeats.");
                return false;
            }

            policy.Commit(cue, now);
            // The spent cue is recorded as a global key on the world.
            ZoneSystem.instance?.SetGlobalKey(MjolnirRavenVoice.WorldKeyFor(cue));
            logger.LogDebug(string.Format("Mjolnir raven spoke: {0}.", cue));
            return true;
        }

        /// <summary>
        /// Makes the next Cue reload spent cues from the world, and makes the voice register its
        /// tutorial entries again.
        /// </summary>
        internal void Reset()
        {
            policy.Reset();
            loaded = false;
            loadedWorldUid = 0L;
            MjolnirRavenVoice.Reset();
        }

        /// <summary>
        /// Returns false until the zone system and network both exist and a nonzero world uid is
        /// known, so no cue is spent before the world is identified. Loading happens once per world
        /// uid. Entering a different world clears the policy and rebuilds it from that world's
        /// global keys.
        /// </summary>
        private bool EnsureLoaded()
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZNet network = ZNet.instance;
            if (zones == null || network == null)
            {
                return false;
            }

            long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
            if (worldUid == 0L)
            {
                return false;
            }

            if (loaded && loadedWorldUid == worldUid)
            {
                return true;
            }

            policy.Reset();
            MjolnirRavenVoice.Reset();
            foreach (MjolnirRavenCue cue in RavenCuePolicy.All)
            {
                if (zones.GetGlobalKey(MjolnirRavenVoice.WorldKeyFor(cue)))
                {
                    policy.MarkSpent(cue);
                }
            }

            loaded = true;
            loadedWorldUid = worldUid;
            return true;
        }
    }
}
