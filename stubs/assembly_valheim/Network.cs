// Stand-in door for the host program (the real game has no such class): joins two host processes over a
// TCP connection, one as server and one as client. Written from the add-ons' calls; not the game's code.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace ValheimStandIn
{
    /// <summary>
    /// The link between a server and its clients. Frames are a little-endian length followed by a message
    /// kind and ZPackage bytes; they are read on a background thread and handled on the main thread in
    /// ZNet's Update. The address and port always come from the caller.
    /// </summary>
    public static class Network
    {
        public const byte Hello = 1, RoutedRpc = 2, ZdoData = 3, ZdoDestroyed = 4;

        static TcpListener s_listener;
        static readonly ConcurrentQueue<Action> s_mainThread = new ConcurrentQueue<Action>();

        /// <summary>Accepts clients on the loopback interface at this port; this process stays the server.</summary>
        public static void Listen(int port)
        {
            s_listener = new TcpListener(IPAddress.Loopback, port);
            s_listener.Start();
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "ValheimStandIn.Network.accept" };
            thread.Start(s_listener);
            Debug.Log("Listening for clients on port " + ((IPEndPoint)s_listener.LocalEndpoint).Port);
        }

        /// <summary>
        /// Joins the server at host:port as the named player (its profile's name: the player spawns after joining)
        /// and waits for its answer (given in one of the server's frames, within a minute): afterwards this process
        /// is a client in the server's world (its own lasting objects and global keys give way to the server's).
        /// </summary>
        public static void Connect(string host, int port, string playerName)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) throw new InvalidOperationException("Start the world before connecting.");
            var client = new TcpClient();
            client.Connect(host, port);
            var link = new Link(client);
            var hello = new ZPackage();
            hello.Write(ZDOMan.GetSessionID());
            hello.Write(playerName);
            link.Write(Hello, hello);
            if (!link.TryRead(out byte kind, out ZPackage answer, 60000) || kind != Hello)
            {
                link.Close();
                throw new IOException("The server at " + host + ":" + port + " did not answer.");
            }
            var server = new ZNetPeer(answer.ReadLong(), answer.ReadString(), link);
            string worldName = answer.ReadString();
            long worldUid = answer.ReadLong();
            ZNet.instance.JoinServer(server, new World(worldName, worldUid));
            link.StartReading();
            Debug.Log("Connected to " + host + ":" + port + " (world " + worldName + ")");
        }

        /// <summary>Closes the listener and every connection.</summary>
        public static void Close()
        {
            s_listener?.Stop();
            s_listener = null;
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) peer.m_link.Close();
            Poll();
        }

        /// <summary>Runs what the connection threads handed over; called from ZNet.Update on the main thread.</summary>
        public static void Poll()
        {
            while (s_mainThread.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogError("Network message failed: " + e); }
            }
        }

        static void AcceptLoop(object state)
        {
            var listener = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    var link = new Link(client);
                    new Thread(() => ServeClient(link)) { IsBackground = true, Name = "ValheimStandIn.Network.client" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Reads a client's hello, then reads its frames. The server takes the client in and answers it on its
        /// main thread, in a frame, as the game's network does, so the client's first calls find the server's
        /// frame-registered handlers in place.
        /// </summary>
        static void ServeClient(Link link)
        {
            if (!link.TryRead(out byte kind, out ZPackage hello, 10000) || kind != Hello) { link.Close(); return; }
            var peer = new ZNetPeer(hello.ReadLong(), hello.ReadString(), link);
            s_mainThread.Enqueue(() =>
            {
                ZNet net = ZNet.instance;
                if (net == null) { link.Close(); return; }
                var answer = new ZPackage();
                answer.Write(ZDOMan.GetSessionID());
                answer.Write(net.m_serverName);
                answer.Write(net.GetWorldName());
                answer.Write(net.GetWorldUID());
                link.Write(Hello, answer);
                net.AddPeer(peer);
            });
            link.ReadLoop();
        }

        internal static void Received(ZNetPeer peer, byte kind, ZPackage pkg)
        {
            s_mainThread.Enqueue(() =>
            {
                switch (kind)
                {
                    case RoutedRpc: ZRoutedRpc.instance?.HandleFrame(peer, pkg); break;
                    case ZdoData: ZDOMan.instance?.HandleZdoData(peer, pkg); break;
                    case ZdoDestroyed: ZDOMan.instance?.HandleDestroyed(peer, pkg); break;
                }
            });
        }

        internal static void Lost(ZNetPeer peer) => s_mainThread.Enqueue(() => ZNet.instance?.RemovePeer(peer));

        /// <summary>One TCP connection.</summary>
        public sealed class Link
        {
            readonly TcpClient m_client;
            readonly NetworkStream m_stream;
            readonly object m_writeLock = new object();
            internal ZNetPeer m_peer;
            bool m_closed;

            internal Link(TcpClient client) { m_client = client; client.NoDelay = true; m_stream = client.GetStream(); }

            internal void Write(byte kind, ZPackage pkg)
            {
                byte[] data = pkg.GetArray();
                var frame = new byte[data.Length + 5];
                BitConverter.GetBytes(data.Length + 1).CopyTo(frame, 0);
                if (!BitConverter.IsLittleEndian) Array.Reverse(frame, 0, 4);
                frame[4] = kind;
                data.CopyTo(frame, 5);
                lock (m_writeLock)
                {
                    if (m_closed) return;
                    try { m_stream.Write(frame, 0, frame.Length); }
                    catch (IOException) { Close(); }
                    catch (ObjectDisposedException) { Close(); }
                }
            }

            internal bool TryRead(out byte kind, out ZPackage pkg, int timeoutMs)
            {
                kind = 0; pkg = null;
                m_stream.ReadTimeout = timeoutMs;
                try
                {
                    byte[] head = ReadExactly(4);
                    if (head == null) return false;
                    if (!BitConverter.IsLittleEndian) Array.Reverse(head);
                    int length = BitConverter.ToInt32(head, 0);
                    if (length < 1) return false;
                    byte[] body = ReadExactly(length);
                    if (body == null) return false;
                    kind = body[0];
                    var data = new byte[length - 1];
                    Array.Copy(body, 1, data, 0, data.Length);
                    pkg = new ZPackage(data);
                    return true;
                }
                catch (IOException) { return false; }
                catch (ObjectDisposedException) { return false; }
            }

            byte[] ReadExactly(int count)
            {
                var buffer = new byte[count];
                for (int read = 0; read < count;)
                {
                    int n = m_stream.Read(buffer, read, count - read);
                    if (n <= 0) return null;
                    read += n;
                }
                return buffer;
            }

            internal void StartReading() => new Thread(ReadLoop) { IsBackground = true, Name = "ValheimStandIn.Network.read" }.Start();

            internal void ReadLoop()
            {
                while (TryRead(out byte kind, out ZPackage pkg, Timeout.Infinite)) Received(m_peer, kind, pkg);
                Close();
                Lost(m_peer);
            }

            internal void Close()
            {
                lock (m_writeLock)
                {
                    if (m_closed) return;
                    m_closed = true;
                }
                try { m_client.Close(); } catch (Exception) { }
            }
        }
    }
}
