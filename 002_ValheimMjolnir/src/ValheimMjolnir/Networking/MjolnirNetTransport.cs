/*
 * Sends and receives the mod's network messages over one routed RPC of the game. A transport is
 * built with a logger and a receive callback and becomes the single static `active` instance.
 * EnsureRegistered must succeed once routing exists before anything can arrive. Outgoing messages
 * are encoded into a fixed 139-byte buffer and routed to one peer or to everyone. The static
 * handler decodes each incoming payload and passes only messages that decoded successfully to the
 * active transport's callback, and Dispose detaches the instance so later messages are ignored.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Networking
{
    /// <summary>
    /// The entire transport layer: one Valheim routed RPC carrying one 139-byte mod-owned payload.
    ///
    /// Routed RPC is the same primitive the vanilla game uses — no new socket protocol, no external network library.
    /// Messages are compact binary payloads.
    ///
    /// Every inbound message is treated as remote data and decoded without exceptions before anything reads it.
    /// A message that fails to decode is dropped.
    /// </summary>
    internal sealed class MjolnirNetTransport : IDisposable
    {
        /// <summary>
        /// Static because the RPC handler is static; each newly constructed transport replaces any
        /// earlier one here.
        /// </summary>
        private static MjolnirNetTransport active;
        /// <summary>
        /// Process-wide: once set for the current routing instance, later transports skip
        /// registering, and the existing handler serves whichever instance is in `active`.
        /// </summary>
        private static bool registered;
        private static ZRoutedRpc registeredRpc;

        private readonly MjolnirNetLog log;
        private Action<MjolnirNetMessage> received;
        private bool disposed;

        internal static bool IsAvailable => ZRoutedRpc.instance != null;

        internal MjolnirNetTransport(MjolnirNetLog log, Action<MjolnirNetMessage> received)
        {
            this.log = log;
            this.received = received;
            active = this;
        }

        /// <summary>Registers the routed RPC once routing is live. Safe to call repeatedly.</summary>
        internal bool EnsureRegistered()
        {
            // Returns false while routing is absent so the caller can retry later; true means the
            // handler is in place.
            if (disposed)
            {
                return false;
            }

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return false;
            }

            if (registered && ReferenceEquals(registeredRpc, rpc))
            {
                return true;
            }

            rpc.Register<ZPackage>("ValheimMjolnir.Net.v1", OnRoutedMessage);
            registered = true;
            registeredRpc = rpc;
            log.Lifecycle("Registered routed RPC ValheimMjolnir.Net.v1.");
            return true;
        }

        internal void Broadcast(in MjolnirNetMessage message)
        {
            Send(ZRoutedRpc.Everybody, in message);
        }

        internal void Send(long targetPeerId, in MjolnirNetMessage message)
        {
            if (disposed)
            {
                return;
            }

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            try
            {
                // A fresh buffer for each send, sized to the fixed payload length the codec
                // writes.
                byte[] bytes = new byte[MjolnirNetCodec.MessageBytes];
                MjolnirNetCodec.Encode(in message, bytes);
                rpc.InvokeRoutedRPC(targetPeerId, "ValheimMjolnir.Net.v1", new ZPackage(bytes));
            }
            catch (Exception exception)
            {
                // Encoding or routing failures are logged with the message kind and never reach
                // the caller.
                log.Error($"Failed to send {message.Kind}: {exception.Message}");
            }
        }

        public void Dispose()
        {
            disposed = true;
            received = null;
            if (active == this)
            {
                active = null;
            }
        }

        private static void OnRoutedMessage(long sender, ZPackage package)
        {
            // Read into a local so the checks and the call below act on one instance.
            MjolnirNetTransport transport = active;
            if (transport == null || transport.disposed || transport.received == null)
            {
                return;
            }

            try
            {
                // A null package yields null data and length 0, which the decoder handles like any
                // other malformed input.
                byte[] data = package?.GetArray();
                NetDecodeResult decoded = MjolnirNetCodec.Decode(data, data?.Length ?? 0);
                if (!decoded.Success)
                {
                    // Dropped; the pilot never sees a network layout error.
                    transport.log.Debug($"recv sender={sender} discarded: {decoded.Failure}.");
                    return;
                }

                transport.received(decoded.Message);
            }
            catch (Exception exception)
            {
                // Also catches exceptions thrown by the receive callback, so they are logged here
                // instead of propagating into the RPC dispatch.
                transport.log.Error($"Failed to handle a routed message from {sender}: {exception}");
            }
        }
    }
}
