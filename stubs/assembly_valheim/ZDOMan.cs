// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds every network object's data (ZDO) of this session, creates and destroys them, and sends the
/// ones whose revision a peer has not seen yet to that peer (the server passes them on to the others).
/// </summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<long, Dictionary<ZDOID, uint>> m_sentRevisions = new Dictionary<long, Dictionary<ZDOID, uint>>();
    readonly HashSet<ZDO> m_changed = new HashSet<ZDO>();
    uint m_nextUid = 1;

    public ZDOMan()
    {
        var random = new System.Random();
        while (s_sessionID == 0L) s_sessionID = ((long)random.Next() << 31) ^ random.Next();
        instance = this;
    }

    /// <summary>This process's peer id; 0 before a ZDOMan exists.</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        MarkChanged(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    /// <summary>Removes the object's data here and on every peer; its instance, if any, goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        Forget(zdo);
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        foreach (ZNetPeer peer in ZNet.instance != null ? ZNet.instance.GetPeers() : new List<ZNetPeer>())
            peer.Send(ValheimStandIn.Network.ZdoDestroyed, pkg);
    }

    void Forget(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        m_changed.Remove(zdo);
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    public void MarkChanged(ZDO zdo) { if (zdo.m_valid) m_changed.Add(zdo); }

    /// <summary>Sends each peer the objects whose revision it has not had yet.</summary>
    public void Update()
    {
        List<ZNetPeer> peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
        if (peers == null || peers.Count == 0) { m_changed.Clear(); return; }
        foreach (ZNetPeer peer in peers)
        {
            Dictionary<ZDOID, uint> sent = SentTo(peer.m_uid);
            var pkg = new ZPackage();
            var batch = new List<ZDO>();
            foreach (ZDO zdo in sent.Count == 0 ? m_objectsByID.Values : (IEnumerable<ZDO>)m_changed)
                if (!sent.TryGetValue(zdo.m_uid, out uint revision) || revision != zdo.DataRevision) batch.Add(zdo);
            if (batch.Count == 0) continue;
            pkg.Write(batch.Count);
            foreach (ZDO zdo in batch)
            {
                pkg.Write(zdo.m_uid);
                zdo.Serialize(pkg);
                sent[zdo.m_uid] = zdo.DataRevision;
            }
            peer.Send(ValheimStandIn.Network.ZdoData, pkg);
        }
        m_changed.Clear();
    }

    Dictionary<ZDOID, uint> SentTo(long peer)
    {
        if (!m_sentRevisions.TryGetValue(peer, out var sent)) m_sentRevisions[peer] = sent = new Dictionary<ZDOID, uint>();
        return sent;
    }

    /// <summary>Takes in objects a peer sent; a newer revision replaces the local data.</summary>
    public void HandleZdoData(ZNetPeer peer, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        Dictionary<ZDOID, uint> sent = SentTo(peer.m_uid);
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            var incoming = new ZDO(id);
            incoming.Deserialize(pkg);
            if (m_objectsByID.TryGetValue(id, out ZDO local))
            {
                if (incoming.DataRevision <= local.DataRevision) continue;
                var copy = new ZPackage();
                incoming.Serialize(copy);
                copy.SetPos(0);
                local.Deserialize(copy);
                incoming = local;
            }
            else m_objectsByID[id] = incoming;
            sent[id] = incoming.DataRevision;
            m_changed.Add(incoming);
        }
    }

    public void HandleDestroyed(ZNetPeer peer, ZPackage pkg)
    {
        ZDO zdo = GetZDO(pkg.ReadZDOID());
        if (zdo == null) return;
        Forget(zdo);
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            var relay = new ZPackage();
            relay.Write(zdo.m_uid);
            foreach (ZNetPeer other in ZNet.instance.GetPeers())
                if (other != peer) other.Send(ValheimStandIn.Network.ZdoDestroyed, relay);
        }
    }

    /// <summary>A peer left: its passing objects (its player) go, its lasting ones pass to this session.</summary>
    public void RemovePeer(ZNetPeer peer)
    {
        m_sentRevisions.Remove(peer.m_uid);
        foreach (ZDO zdo in m_objectsByID.Values.ToList())
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            if (!zdo.Persistent) DestroyZDO(zdo);
            else if (ZNet.instance != null && ZNet.instance.IsServer()) zdo.SetOwner(s_sessionID);
        }
    }

    /// <summary>Drops every object without telling anyone (leaving a world to join another).</summary>
    public void Clear(Func<ZDO, bool> which)
    {
        foreach (ZDO zdo in m_objectsByID.Values.Where(which).ToList()) Forget(zdo);
    }

    /// <summary>The lasting objects, for the world save.</summary>
    public void Save(ZPackage pkg)
    {
        var persistent = m_objectsByID.Values.Where(z => z.Persistent && !ZNetScene.IsPlayer(z)).ToList();
        pkg.Write(m_nextUid);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent) { pkg.Write(zdo.m_uid); zdo.Serialize(pkg); }
    }

    /// <summary>Loads a world save; the loaded objects belong to this session (the server).</summary>
    public void Load(ZPackage pkg)
    {
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var zdo = new ZDO(pkg.ReadZDOID());
            zdo.Deserialize(pkg);
            zdo.SetOwnerInternal(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}
