// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A world: its name and the uid that identifies its save.</summary>
public partial class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

/// <summary>Another process in the session (on a client, the server; on the server, each client).</summary>
public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ValheimStandIn.Network.Link m_link;

    public ZNetPeer(long uid, string playerName, ValheimStandIn.Network.Link link)
    {
        m_uid = uid; m_playerName = playerName; m_link = link;
        if (link != null) link.m_peer = this;
    }

    public void Send(byte kind, ZPackage pkg) => m_link?.Write(kind, pkg);
}

/// <summary>
/// The session: whether this process is the server, its peers and the current world, whose lasting
/// objects and global keys it saves and loads. Each frame it runs the network messages and the object sync.
/// </summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    World m_world;
    bool m_isServer = true;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public string m_serverName = "Server";
    /// <summary>The file the world is saved to (set by the world's start; a client saves no world).</summary>
    public string m_worldFile;

    void Awake() { instance = this; }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        ValheimStandIn.Network.Poll();
        ZDOMan.instance?.Update();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Count > 0 ? m_peers[0] : null;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";

    /// <summary>Opens the named world from its save file, or makes a new one with a fresh uid.</summary>
    public void LoadWorld(string name, string file)
    {
        m_worldFile = file;
        if (file != null && File.Exists(file))
        {
            var pkg = new ZPackage(File.ReadAllBytes(file));
            m_world = new World(pkg.ReadString(), pkg.ReadLong());
            int keys = pkg.ReadInt();
            var globalKeys = new List<string>();
            for (int i = 0; i < keys; i++) globalKeys.Add(pkg.ReadString());
            ZoneSystem.instance?.SetGlobalKeys(globalKeys);
            ZDOMan.instance.Load(pkg);
            return;
        }
        var random = new System.Random();
        long uid = 0L;
        while (uid == 0L) uid = ((long)random.Next() << 31) ^ random.Next();
        m_world = new World(name, uid);
    }

    /// <summary>Writes the world (uid, global keys, lasting objects); only the server saves it.</summary>
    public void SaveWorld()
    {
        if (!m_isServer || m_world == null || string.IsNullOrEmpty(m_worldFile)) return;
        var pkg = new ZPackage();
        pkg.Write(m_world.m_name);
        pkg.Write(m_world.m_uid);
        List<string> keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        pkg.Write(keys.Count);
        foreach (string key in keys) pkg.Write(key);
        ZDOMan.instance.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_worldFile)));
        File.WriteAllBytes(m_worldFile, pkg.GetArray());
    }

    /// <summary>Becomes a client of the server in its world: this process's own lasting objects give way.</summary>
    public void JoinServer(ZNetPeer server, World world)
    {
        m_isServer = false;
        m_world = world;
        ZDOMan.instance.Clear(z => z.Persistent && !ZNetScene.IsPlayer(z));
        AddPeer(server);
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        Debug.Log("Peer joined: " + peer.m_playerName + " (" + peer.m_uid + ")");
        if (m_isServer) ZoneSystem.instance?.SendGlobalKeys(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Debug.Log("Peer left: " + peer.m_playerName + " (" + peer.m_uid + ")");
        ZDOMan.instance?.RemovePeer(peer);
    }
}
