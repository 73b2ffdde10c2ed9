/*
 * Gates networking log output by the configured network log level and tags every line with
 * "[Mjolnir/net]". It also formats one-line summaries of sent and received messages. Steady
 * traffic is logged at a chattier level than discrete actions or rejections.
 */
using ValheimMjolnir.Configuration;
using BepInEx.Logging;
using ValheimMjolnir.Core.Net;

namespace ValheimMjolnir.Networking
{
    internal sealed class MjolnirNetLog
    {
        private readonly ManualLogSource logger;
        private readonly MjolnirConfig config;
        /// <summary>
        /// Read from configuration on every check, so a changed level takes effect without a
        /// restart.
        /// </summary>
        private MjolnirNetLogLevel Level => this.config.NetworkLogLevel.Value;

        internal MjolnirNetLog(ManualLogSource logger, MjolnirConfig config)
        {
            this.logger = logger;
            this.config = config;
        }

        /// <summary>
        /// A message passes when its level's value is not greater than the configured one, so
        /// levels with larger values are the more verbose ones.
        /// </summary>
        internal bool Enabled(MjolnirNetLogLevel level) => level <= Level;

        /// <summary>
        /// Errors bypass the level check and are always written.
        /// </summary>
        internal void Error(string message) => this.logger.LogError($"[Mjolnir/net] {message}");
        internal void Warning(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Warning)) this.logger.LogWarning($"[Mjolnir/net] {message}");
        }
        internal void Lifecycle(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Lifecycle)) this.logger.LogInfo($"[Mjolnir/net] {message}");
        }
        internal void Debug(string message)
        {
            // Debug and Verbose both write at Info severity; only the level gate tells them apart.
            if (Enabled(MjolnirNetLogLevel.Debug)) this.logger.LogInfo($"[Mjolnir/net] {message}");
        }
        internal void Verbose(string message)
        {
            if (Enabled(MjolnirNetLogLevel.Verbose)) this.logger.LogInfo($"[Mjolnir/net] {message}");
        }

        internal void Received(in NetPeerContext context, in MjolnirNetMessage message, in NetReceiveOutcome outcome)
        {
            // Accepted non-discrete messages log at Verbose; discrete kinds and any rejection log
            // at Debug, so rejections show up without enabling full traffic logging.
            var level = outcome.Accepted && !MjolnirNetProtocol.IsDiscrete(message.Kind)
                ? MjolnirNetLogLevel.Verbose
                : MjolnirNetLogLevel.Debug;
            // Returning here skips building the message string when its level is off.
            if (!Enabled(level)) return;
            var result = outcome.Accepted
                ? $"accepted action={outcome.Action}"
                : $"rejected reason={outcome.Reason}";
            this.logger.LogInfo($"[Mjolnir/net] recv local={context.LocalPeerId} sender={message.SenderPeerId} " +
                $"owner={message.OwnerPeerId} hammer={Describe(message.Hammer)} action={message.Kind} " +
                $"state={message.State} seq={message.Sequence} activation={message.ActivationId} {result}");
        }

        internal void Sent(in NetPeerContext context, in MjolnirNetMessage message)
        {
            // Uses the same split as received messages, without the rejection case.
            var level = MjolnirNetProtocol.IsDiscrete(message.Kind)
                ? MjolnirNetLogLevel.Debug
                : MjolnirNetLogLevel.Verbose;
            if (!Enabled(level)) return;
            this.logger.LogInfo($"[Mjolnir/net] send local={context.LocalPeerId} owner={message.OwnerPeerId} " +
                $"hammer={Describe(message.Hammer)} action={message.Kind} state={message.State} " +
                $"seq={message.Sequence} activation={message.ActivationId}");
        }

        /// <summary>
        /// HammerId is formatted with the "N" specifier, followed by a colon and the epoch.
        /// </summary>
        private static string Describe(Core.Identity.HammerIdentity hammer) =>
            $"{hammer.HammerId:N}:{hammer.Epoch}";
    }
}
