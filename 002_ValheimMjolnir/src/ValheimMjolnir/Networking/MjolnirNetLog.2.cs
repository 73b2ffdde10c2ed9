/*
 * Writes multiplayer-layer log lines through a BepInEx logger, each starting with a fixed tag, and
 * filters them against the network log level read from configuration on every call. Error always
 * logs. Every other method logs only when Enabled admits its level. Received and Sent choose that
 * level from the message kind and the receive outcome: accepted continuous traffic is gated at
 * Verbose, while discrete actions and rejections are gated at Debug.
 */
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;

namespace ValheimMjolnir.Networking
{
    /// <summary>
    /// Severity-routed logging for the multiplayer layer.
    /// </summary>
    internal sealed class MjolnirNetLog
    {
        /// <summary>
        /// Prepended to every line so multiplayer messages can be picked out of the shared plugin
        /// log.
        /// </summary>
        private const string Prefix = "[Mjolnir/net] ";

        private readonly ManualLogSource logger;
        private readonly MjolnirConfig config;

        internal MjolnirNetLog(ManualLogSource logger, MjolnirConfig config)
        {
            this.logger = logger;
            this.config = config;
        }

        /// <summary>
        /// Read from the config entry on each access rather than cached, so a changed setting
        /// applies to the next log call without rebuilding this object.
        /// </summary>
        private MjolnirNetLogLevel Level { get { return config.NetworkLogLevel.Value; } }

        internal bool Enabled(MjolnirNetLogLevel level)
        {
            // A level is admitted when its value is at or below the configured one, so lower enum
            // values rank as more important and stay visible at stricter settings.
            return level <= Level;
        }

        internal void Error(string message)
        {
            // Not gated by Enabled, so errors appear whatever the configured level is.
            logger.LogError(Prefix + message);
        }

        internal void Warning(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Warning)) { logger.LogWarning(Prefix + message); }
        }

        internal void Lifecycle(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Lifecycle)) { logger.LogInfo(Prefix + message); }
        }

        internal void Debug(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Debug)) { logger.LogInfo(Prefix + message); }
        }

        internal void Verbose(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Verbose)) { logger.LogInfo(Prefix + message); }
        }

        internal void Received(
            in NetPeerContext context,
            in MjolnirNetMessage message,
            in NetReceiveOutcome outcome)
        {
            // Example: an accepted message of a non-discrete kind needs Verbose, while a rejected
            // message of any kind, or an accepted discrete one, only needs Debug.
            MjolnirNetLogLevel required = outcome.Accepted && !MjolnirNetProtocol.IsDiscrete(message.Kind)
                ? MjolnirNetLogLevel.Verbose
                : MjolnirNetLogLevel.Debug;
            // Returns before any string is built, so filtered-out traffic costs no formatting.
            if (!Enabled(required)) { return; }

            string result = outcome.Accepted
                ? $"accepted action={outcome.Action}"
                : $"rejected reason={outcome.Reason}";
            logger.LogInfo(
                $"{Prefix}recv local={context.LocalPeerId} sender={message.SenderPeerId} " +
                $"owner={message.OwnerPeerId} hammer={Describe(message.Hammer)} action={message.Kind} " +
                $"state={message.State} seq={message.Sequence} activation={message.ActivationId} {result}");
        }

        internal void Sent(in NetPeerContext context, in MjolnirNetMessage message)
        {
            MjolnirNetLogLevel required = MjolnirNetProtocol.IsDiscrete(message.Kind)
                ? MjolnirNetLogLevel.Debug
                : MjolnirNetLogLevel.Verbose;
            if (!Enabled(required)) { return; }

            logger.LogInfo(
                $"{Prefix}send local={context.LocalPeerId} owner={message.OwnerPeerId} " +
                $"hammer={Describe(message.Hammer)} action={message.Kind} state={message.State} " +
                $"seq={message.Sequence} activation={message.ActivationId}");
        }

        /// <summary>
        /// Renders the hammer identity as the id formatted with the "N" specifier, then a colon,
        /// then the epoch.
        /// </summary>
        private static string Describe(HammerIdentity hammer)
        {
            return $"{hammer.HammerId:N}:{hammer.Epoch}";
        }
    }
}
