using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Core.State;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Two hosts on loopback: what one host's add-ons send, the other host receives.</summary>
public class NetworkTests
{
    /// <summary>A worthy player calls the hammer from the sky, walks to it, lifts it and takes it in hand.</summary>
    static readonly string[] Lift = { "devcommands", "vll_worthiness 100", "spawn FIT_Mjolnir", "wait 8", "key W 1", "key E", "wait 1", "vll_mjolnir recover" };

    /// <summary>Upgrades the hammer in hand at a blackforge to quality 3 (flight, guard), then takes it in hand again.</summary>
    static readonly string[] Upgrade = [.. Enumerable.Range(0, 11).Select(i => i == 0 ? "spawn blackforge" : "spawn blackforge_ext" + i),
        "key E", "click Mjölnir 2", "click Upgrade", "click Mjölnir 3", "click Upgrade", "key Escape", "vll_mjolnir recover"];

    /// <summary>A data folder whose .cfg raises the add-on's network log (Verbose: every received frame is logged).</summary>
    static string NetworkFolder(string level = "Debug")
    {
        string folder = HostProcess.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "odin.obdator.raja.mods.mjolnir.cfg"), "[Multiplayer]\nLogLevel = " + level + "\n");
        return folder;
    }

    /// <summary>Runs the hosts' frames until the condition holds (a host only runs frames on typed lines).</summary>
    static bool StepUntil(Func<bool> done, params HostProcess[] hosts)
    {
        for (int i = 0; i < 300 && !done(); i++)
        {
            foreach (var host in hosts) host.Send("wait 0.1");
            Thread.Sleep(100);
        }
        return done();
    }

    static void Type(HostProcess host, params string[] lines)
    {
        foreach (var line in lines) host.Send(line);
    }

    /// <summary>A second host joins the server's world; the server takes it in during its frames.</summary>
    static HostProcess Join(HostProcess server, int port, string player, string? data = null)
    {
        var client = new HostProcess(data ?? NetworkFolder("Verbose"), "--connect", "127.0.0.1:" + port, "--player", player);
        Assert.True(StepUntil(() => client.Output.Contains("Joined as Client"), server));
        return client;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Alice serves; she lifts the hammer, upgrades it and throws it before Bob joins. Then she recalls, throws,
    /// recalls, steps and guards; Bob, without a hammer, calls for his and blocks with a Root Staff beside her; she stows
    /// the hammer, takes it again and flies.
    /// </summary>
    static readonly Lazy<(string Alice, string Bob)> Session = new Lazy<(string, string)>(() =>
    {
        int port = FreePort();
        using var alice = new HostProcess(NetworkFolder("Verbose"), "--listen", port.ToString(), "--player", "Alice");
        Assert.True(alice.WaitFor("Listening for clients"));
        Type(alice, [.. Lift, .. Upgrade, "key H 1.2", "wait 2"]);
        using var bob = Join(alice, port, "Bob");
        bool Hears(HostProcess host, string text) => StepUntil(() => host.Output.Contains(text), alice, bob);

        Hears(bob, "action=Snapshot ");
        Type(alice, "wait 1", "pos", "key H 0.1", "wait 2", "key H 1.2", "wait 1", "key H 0.1", "wait 3", "key LeftAlt+Alpha5", "wait 1",
            "key LeftAlt+Alpha6 1", "wait 1");
        StepUntil(() => Regex.Matches(bob.Output, "action=AbilityTriggered .* accepted").Count >= 3, alice, bob);
        Type(bob, "key H", "devcommands", "spawn FIT_Root_Staff 1 5", "wait 1.2", "key W 0.6", "spawn Greyling 4", "key Mouse1 6");
        Hears(alice, "[ROOT GUARDIAN] refreshed");
        Type(alice, "key Alpha1");
        Hears(bob, "stowMode=1");
        Type(alice, "key Alpha1", "key Y+Space 3", "wait 6");
        Hears(bob, "entered flight");
        return (alice.Finish(), bob.Finish());
    });

    [Fact]
    public void TheOtherHostHearsTheHammerAndMirrorsIt()
    {
        var (alice, bob) = Session.Value;

        // Bob joins under his name, and Alice still stands in the crater her hammer made before he joined.
        Assert.Contains("Peer joined: Bob", alice);
        Assert.Contains("Player position (X,Y,Z): (0.0, 39.3, 4.0)", alice);
        // Bob asks on joining; Alice answers with her hammer where it lies.
        Assert.Contains("action=Snapshot state=Embedded", bob);
        Assert.Contains("Mirrored hammer", bob);
        foreach (var action in new[] { "PlayRecall", "PlayCatch", "PlayThrow", "PlayImpact", "PlayAbility", "BeginRemoteFlight" })
            Assert.Contains("accepted action=" + action, bob);
        Assert.Matches(@"Remote player \d+ entered flight", bob);
        // The step, and the guard entered and left.
        Assert.Equal(3, Regex.Matches(bob, "action=AbilityTriggered .* accepted action=PlayAbility").Count);
        Assert.Contains("caught by its owner", bob);
        Assert.Contains("action=HammerPresence state=Stored", bob);
        // Bob's call for his hammer reaches every peer.
        Assert.Contains("action=ReclaimRequested state=Unavailable", alice);
        Assert.Contains("accepted action=ReleaseReclaimedHammer", alice);
        Assert.DoesNotContain("[exception]", alice + bob);
    }

    [Fact]
    public void TheOtherHostSeesTheHammersPoseSpinSparksAndSounds()
    {
        var (alice, bob) = Session.Value;

        // Kind 64 is the spinning hammer's loop, 72 the throw's sound, 71 the lightning step's sparks.
        foreach (var kind in new[] { 64, 72, 71 })
            Assert.Contains($"[FIT][VISUAL 4.2M] received cosmetic kind={kind} ", bob);
        // Alice's pose in flight, holding the hammer, is put on her figure on Bob's host.
        string aliceId = Regex.Match(alice, @"\[FIT\]\[HAMMER SYNC\] player=(\d+) publish").Groups[1].Value;
        Assert.Contains("[FIT][FLIGHT VISUAL] received held-weapon pose player=" + aliceId, bob);
        Assert.DoesNotContain("[FIT][VISUAL] receive:", bob);
    }

    [Fact]
    public void AReclaimTakesTheHammerBackFromTheOtherHost()
    {
        // Alice lifts her hammer; Bob's character carries it too (his profile is a copy of hers under his own id).
        string aliceData = NetworkFolder(), bobData = NetworkFolder();
        HostProcess.Run(aliceData, Lift);
        byte[] profile = File.ReadAllBytes(Path.Combine(aliceData, "characters", "Player.fch"));
        // The player id is the long after the profile's version (an int).
        BitConverter.GetBytes(4242L * 4096).CopyTo(profile, 4);
        Directory.CreateDirectory(Path.Combine(bobData, "characters"));
        File.WriteAllBytes(Path.Combine(bobData, "characters", "Bob.fch"), profile);

        int port = FreePort();
        using var alice = new HostProcess(aliceData, "--listen", port.ToString());
        Assert.True(alice.WaitFor("Listening for clients"));
        using var bob = Join(alice, port, "Bob", bobData);
        // Alice drops hers and, with no hammer, calls for it: Bob's host gives its copy up.
        Type(alice, "key Tab", "drop Mjölnir", "key Tab", "wait 2", "key H");
        Assert.True(StepUntil(() => bob.Output.Contains("Released a borrowed hammer back to character"), alice, bob));
        Assert.Contains("[center] Mjölnir tears itself from your grip and answers its owner.", bob.Finish());
    }

    /// <summary>
    /// Bob runs the reforge trial in Alice's world: he casts at his blackforge and cools the Cast in Alice's Frost
    /// Foundry (placed where he stands), forges the Stormcaller and its crown, then opens a Bifrost ring beside
    /// her and departs.
    /// </summary>
    static readonly Lazy<(string Alice, string Bob)> ReforgeSession = new Lazy<(string, string)>(() =>
    {
        int port = FreePort();
        using var alice = new HostProcess(HostProcess.NewDataFolder(), "--listen", port.ToString(), "--player", "Alice");
        Assert.True(alice.WaitFor("Listening for clients"));
        using var bob = Join(alice, port, "Bob");
        bool Hears(HostProcess host, string text) => StepUntil(() => host.Output.Contains(text), alice, bob);
        // Types the lines, then waits (running the other host's frames) until the host has run them all.
        void Runs(HostProcess host, HostProcess other, params string[] lines)
        {
            int before = Regex.Matches(host.Output, "Player position").Count;
            Type(host, [.. lines, "pos"]);
            StepUntil(() => Regex.Matches(host.Output, "Player position").Count > before, other);
        }

        Runs(bob, alice, [.. Lift, "spawn FIT_Stormcaller_Mould", "wait 0.5", "key E", "spawn Gold 15", "spawn CrownJewel", "wait 0.5",
            "key W 2", "wait 1", .. Upgrade[..^2], .. Enumerable.Range(4, 3).SelectMany(q => new[] { "click Mjölnir " + q, "click Upgrade" }),
            "click Stormcaller Cast", "click Craft", "key Escape", "key S 2", "spawn FrozenFuel 10", "wait 0.5", "key W 2", "key S 3"]);
        Runs(alice, bob, "devcommands", "key W 1", "key W 2", "key S 2", "key W 2", "key S 3", "spawn piece_FrostFoundry");
        bob.Send("key E");
        Hears(alice, "[REFORGE][AUTHORITY] granted");
        Type(bob, ["key E", .. Enumerable.Repeat("key Alpha2", 10), "wait 105", "key E"]);
        Hears(bob, "Axe Head recovered");
        Runs(bob, alice, [ "key S 3", "spawn FIT_Root_Staff 1 5", "wait 0.5", "key E", "key S 3", "spawn piece_magetable", "wait 0.5",
            .. Enumerable.Range(1, 4).Select(i => "spawn piece_magetable_ext" + i), "key E", "click Stormcaller", "click Craft",
            "click Stormcaller 8", "click Upgrade", "key Escape", "key S 2", "vll_mjolnir recover", "wait 1"]);
        Runs(alice, bob, "key S 3", "key S 3", "key S 2");
        Type(bob, "key M", "key F8", "key M", "key LeftControl+F8", "wait 3");
        Hears(alice, "Bifrost ring open");
        Type(bob, "key LeftShift+F8", "wait 10");
        Hears(alice, "[BIFROST] arrival verified");
        return (alice.Finish(), bob.Finish());
    });

    [Fact]
    public void TheStaffFoundryAndBifrostRpcsAndTheSyncedDataReachTheOtherHost()
    {
        var (alice, bob) = Session.Value;
        // Bob's block shields Alice too: the staff's RPC runs on her host.
        Assert.Contains("[ROOT GUARDIAN] refreshed capacity=50", alice);
        // Alice's stowed hammer, written in her player's network data, is read on Bob's host.
        string aliceId = Regex.Match(alice, @"\[FIT\]\[HAMMER SYNC\] player=(\d+) publish").Groups[1].Value;
        Assert.Contains($"[FIT][HAMMER SYNC] player={aliceId} receive quality=3 stowMode=1", bob);

        (alice, bob) = ReforgeSession.Value;
        // Alice's foundry grants Bob its use over its RPC, and he cools his Cast in it.
        Assert.Contains("[REFORGE][AUTHORITY] granted peer=", alice);
        Assert.Contains("[center] Stormcaller Axe Head recovered from Frost Foundry.", bob);
        // Bob's Bifrost ring invites Alice, and his departure takes her along.
        Assert.Contains("[center] Bifrost ring open. Step inside to join; step out to leave.", alice);
        Assert.Contains("[BIFROST][PARTY] passenger native teleport accepted", alice);
        Assert.DoesNotContain("[exception]", alice + bob);
    }

    [Fact]
    public void AForgedOrRepeatedFrameIsRefused()
    {
        int port = FreePort();
        using var server = new HostProcess(NetworkFolder(), "--listen", port.ToString());
        Assert.True(server.WaitFor("Listening for clients"));
        var joining = Task.Run(() => new RoguePeer(port));
        Assert.True(StepUntil(() => joining.IsCompleted && server.Output.Contains("Joined as ListenServer"), server));
        using var rogue = joining.Result;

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
