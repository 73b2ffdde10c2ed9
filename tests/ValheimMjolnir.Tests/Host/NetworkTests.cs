using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Core.State;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Two hosts on loopback: what one host's add-ons send, the other host receives.</summary>
public class NetworkTests
{
    /// <summary>A data folder whose .cfg raises the add-on's network log to Debug, so received frames are logged.</summary>
    static string DebugNetworkFolder()
    {
        string folder = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Multiplayer]\nLogLevel = Debug\n");
        return folder;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void AForgedOrRepeatedFrameIsRefused()
    {
        int port = FreePort();
        using var server = new HostProcess(DebugNetworkFolder(), "--listen", port.ToString());
        Assert.True(server.WaitFor("Listening for clients"));
        using var rogue = new RoguePeer(port);
        server.Send("wait 0.5");
        Assert.True(server.WaitFor("Joined as ListenServer"));

        var context = new NetPeerContext(NetPeerRole.Client, rogue.Id, rogue.ServerId, rogue.WorldUid);
        var session = new MjolnirNetSession(context);
        var hammer = new HammerIdentity(Guid.NewGuid(), 1, rogue.WorldUid);
        MjolnirNetMessage strike = session.BuildDiscreteMessage(MjolnirNetMessageKind.AbilityTriggered, hammer, MjolnirState.Held,
            MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero, FlightVector.Zero, 1.0, MjolnirAbilityCode.Lightning, 1f);
        // The server's own hammer, claimed by the rogue: the sender is not the owner it names.
        var forged = new MjolnirNetMessage(MjolnirNetProtocol.Version, MjolnirNetMessageKind.ThrowCommitted, hammer, rogue.Id, rogue.ServerId,
            1, 1.0, MjolnirState.ThrownOutbound, MjolnirNetFlags.None, FlightVector.Zero, NetRotation.Identity, FlightVector.Zero,
            FlightVector.Zero, session.NextActivationId(), MjolnirAbilityCode.Throw, 1f);
        rogue.Send(strike);
        rogue.Send(strike);
        rogue.Send(forged);
        server.Send("wait 0.5");
        Assert.True(server.WaitFor("reason=NotOwner"));
        string output = server.Finish();

        Assert.Contains($"sender={rogue.Id} owner={rogue.Id} hammer={hammer.HammerId:N}:1 action=AbilityTriggered state=Held seq=1 activation={strike.ActivationId} accepted action=PlayAbility", output);
        Assert.Contains($"action=AbilityTriggered state=Held seq=1 activation={strike.ActivationId} rejected reason=Duplicate", output);
        Assert.Contains($"refused local={rogue.ServerId} sender={rogue.Id} owner={rogue.ServerId} action=ThrowCommitted", output);
        Assert.DoesNotContain("[exception]", output);
    }

    /// <summary>
    /// A peer that joins a host the way the game stand-in's network does (a length-prefixed hello, then routed
    /// RPC frames) and sends the add-on's RPC with whatever it likes in it.
    /// </summary>
    sealed class RoguePeer : IDisposable
    {
        const byte Hello = 1, RoutedRpc = 2;
        readonly TcpClient client = new TcpClient();
        readonly NetworkStream stream;

        public RoguePeer(int port)
        {
            client.Connect(IPAddress.Loopback, port);
            stream = client.GetStream();
            var hello = new ZPackage();
            hello.Write(Id);
            hello.Write("Rogue");
            Write(Hello, hello);
            var answer = new ZPackage(Read());
            ServerId = answer.ReadLong();
            answer.ReadString();
            answer.ReadString();
            WorldUid = answer.ReadLong();
            // Whatever else the server sends is read and dropped, so its writes never block.
            new Thread(() => { try { while (Read().Length > 0) { } } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        public long Id { get; } = 4242L;
        public long ServerId { get; }
        public long WorldUid { get; }

        public void Send(in MjolnirNetMessage message)
        {
            var bytes = new byte[139];
            MjolnirNetCodec.Encode(in message, bytes);
            var args = new ZPackage();
            args.Write(new ZPackage(bytes));
            var frame = new ZPackage();
            frame.Write(Id);
            frame.Write(0L);
            frame.Write(ZDOID.None);
            frame.Write(MjolnirNetProtocol.RpcName.GetStableHashCode());
            frame.Write(args.GetArray());
            Write(RoutedRpc, frame);
        }

        void Write(byte kind, ZPackage pkg)
        {
            byte[] data = pkg.GetArray();
            stream.Write(BitConverter.GetBytes(data.Length + 1));
            stream.WriteByte(kind);
            stream.Write(data);
        }

        byte[] Read()
        {
            var head = new byte[4];
            stream.ReadExactly(head);
            var body = new byte[BitConverter.ToInt32(head)];
            stream.ReadExactly(body);
            return body[1..];
        }

        public void Dispose() => client.Dispose();
    }
}
