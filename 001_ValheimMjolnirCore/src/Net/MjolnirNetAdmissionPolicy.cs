namespace ValheimMjolnir.Core.Net
{
    /// <summary>
    /// Transport-neutral, mutation-independent admission decision. A runtime may
    /// subscribe to multiple transports and translate each packet into a
    /// <see cref="MjolnirNetMessage"/>; no Unity or Valheim type crosses this boundary.
    /// The decision uses only immutable wire fields plus the host-resolved local
    /// capability flags supplied in <see cref="NetPeerContext"/>.
    /// </summary>
    public static class MjolnirNetAdmissionPolicy
    {
        /// <summary>
        /// Checks run in order and the first failing one decides the reason, so moving a check
        /// changes which rejection a peer sees.
        /// </summary>
        public static NetAdmissionResult Evaluate(
            in MjolnirNetMessage message,
            in NetPeerContext context,
            bool ownsLocally)
        {
            if (!context.IsNetworked)
                return NetAdmissionResult.Reject(NetRejectionReason.NotNetworked);
            if (message.Kind == MjolnirNetMessageKind.None)
                return NetAdmissionResult.Reject(NetRejectionReason.UnknownKind);

            bool sessionScoped = MjolnirNetProtocol.IsSessionScoped(message.Kind);
            bool everyoneHammerId = message.Hammer.HammerId == MjolnirNetProtocol.SessionHammerId;
            // Session-scoped kinds must carry the session hammer id, and every other kind must
            // not.
            if (sessionScoped != everyoneHammerId)
                return NetAdmissionResult.Reject(NetRejectionReason.ScopeMismatch);

            if (message.Hammer.LedgerWorldUid != context.WorldUid)
                return NetAdmissionResult.Reject(NetRejectionReason.WrongWorld);
            // Drops this peer's own messages when a transport reflects them back.
            if (message.SenderPeerId == context.LocalPeerId)
                return NetAdmissionResult.Reject(NetRejectionReason.SelfEcho);

            // Discrete kinds need a nonzero activation id. Zero is treated as absent.
            if (MjolnirNetProtocol.IsDiscrete(message.Kind) && message.ActivationId == 0)
                return NetAdmissionResult.Reject(NetRejectionReason.MissingActivationId);
            if (message.Kind == MjolnirNetMessageKind.AbilityTriggered && !MjolnirAbilityCodes.IsKnown(message.Ability))
                return NetAdmissionResult.Reject(NetRejectionReason.UnknownAbility);

            // Decided before the owner checks, because the server issuing a transfer is not the
            // current owner.
            if (message.Kind == MjolnirNetMessageKind.OwnershipTransferred)
            {
                return message.SenderPeerId == context.ServerPeerId
                    ? NetAdmissionResult.Accept()
                    : NetAdmissionResult.Reject(NetRejectionReason.ServerOnly);
            }

            // A client asks for the authoritative owner before it can know
            // whether that owner is local. This deliberately precedes the local
            // ownership guard.
            if (message.Kind == MjolnirNetMessageKind.SnapshotRequest)
                return NetAdmissionResult.Accept();
            // From here on, only the claimed owner may speak for the hammer.
            if (message.SenderPeerId != message.OwnerPeerId)
                return NetAdmissionResult.Reject(NetRejectionReason.NotOwner);

            // Refuses a remote peer's claim about a hammer this peer owns.
            if (ownsLocally)
                return NetAdmissionResult.Reject(NetRejectionReason.ForeignClaimOnLocalHammer);
            if (!context.HasLocalPlayer)
                return NetAdmissionResult.Reject(NetRejectionReason.NoLocalPlayer);

            return NetAdmissionResult.Accept();
        }
    }
}
