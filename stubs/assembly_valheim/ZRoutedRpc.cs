// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Named calls routed by peer id: to one peer, to the server, or to everybody (every peer and this
/// process). A call for a network object goes to that object's instance in the target peer. Between
/// processes the arguments travel as ZPackage bytes (and the server passes calls between clients on); in
/// this process the handlers get the arguments as they were given.
/// </summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => Add(name, new RoutedMethod(new[] { typeof(T) }, a => f((long)a[0], (T)a[1])));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RoutedMethod(new[] { typeof(T), typeof(U) }, a => f((long)a[0], (T)a[1], (U)a[2])));

    void Add(string name, RoutedMethod method) => m_functions[name.GetStableHashCode()] = method;

    /// <summary>Calls the method on the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ServerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        int hash = methodName.GetStableHashCode();
        parameters = parameters ?? new object[0];
        // A call to this process or to everybody reaches the local handler with the caller's own
        // argument objects, never turned into bytes. The game's ZRoutedRpc packs the arguments
        // into a package first, and its local handlers read them back from that package, so a type
        // that cannot be written fails even on a local call there.
        if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, targetZDO, hash, parameters, null);
        if (targetPeerID == self || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;
        var args = new ZPackage();
        foreach (object parameter in parameters) Write(args, parameter);
        ZPackage frame = Frame(self, targetPeerID, targetZDO, hash, args.GetArray());
        if (ZNet.instance.IsServer())
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (targetPeerID == Everybody || peer.m_uid == targetPeerID) peer.Send(ValheimStandIn.Network.RoutedRpc, frame);
        }
        else ZNet.instance.GetServerPeer()?.Send(ValheimStandIn.Network.RoutedRpc, frame);
    }

    static long ServerID()
    {
        ZNet net = ZNet.instance;
        return net == null || net.IsServer() ? ZDOMan.GetSessionID() : net.GetServerPeer()?.m_uid ?? 0L;
    }

    static ZPackage Frame(long sender, long target, ZDOID zdo, int hash, byte[] args)
    {
        var frame = new ZPackage();
        frame.Write(sender); frame.Write(target); frame.Write(zdo); frame.Write(hash); frame.Write(args);
        return frame;
    }

    /// <summary>A call that came over the network: handled here if it is for this process, passed on by the server.</summary>
    public void HandleFrame(ZNetPeer from, ZPackage frame)
    {
        long sender = frame.ReadLong(), target = frame.ReadLong();
        ZDOID zdo = frame.ReadZDOID();
        int hash = frame.ReadInt();
        byte[] args = frame.ReadByteArray();
        long self = ZDOMan.GetSessionID();
        if (ZNet.instance != null && ZNet.instance.IsServer() && target != self)
        {
            ZPackage relay = Frame(sender, target, zdo, hash, args);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != from && (target == Everybody || peer.m_uid == target)) peer.Send(ValheimStandIn.Network.RoutedRpc, relay);
        }
        if (target == self || target == Everybody) Deliver(sender, zdo, hash, null, new ZPackage(args));
    }

    void Deliver(long sender, ZDOID zdo, int hash, object[] parameters, ZPackage serialized)
    {
        try
        {
            if (zdo.IsNone())
            {
                if (m_functions.TryGetValue(hash, out RoutedMethod method)) method.Invoke(sender, parameters, serialized);
                return;
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null) view.HandleRoutedRPC(sender, hash, parameters, serialized);
        }
        catch (Exception e) { Debug.LogError("Routed RPC failed: " + e); }
    }

    /// <summary>Writes one argument: the plain types, ZPackage, ZDOID, or a class with Serialize(ZPackage).</summary>
    public static void Write(ZPackage pkg, object value)
    {
        switch (value)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            default:
                MethodInfo serialize = value?.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
                if (serialize == null) throw new ArgumentException("An RPC argument of type " + (value?.GetType().Name ?? "null") + " cannot be sent.");
                var inner = new ZPackage();
                serialize.Invoke(value, new object[] { inner });
                pkg.Write(inner);
                break;
        }
    }

    /// <summary>Reads one argument of the handler's parameter type (the reverse of Write).</summary>
    public static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        object value = Activator.CreateInstance(type);
        MethodInfo deserialize = type.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (deserialize == null) throw new ArgumentException("An RPC argument of type " + type.Name + " cannot be read.");
        deserialize.Invoke(value, new object[] { pkg.ReadPackage() });
        return value;
    }

    /// <summary>A registered handler with its parameter types.</summary>
    public sealed class RoutedMethod
    {
        readonly Type[] m_types;
        readonly Action<object[]> m_invoke;
        public RoutedMethod(Type[] types, Action<object[]> invoke) { m_types = types; m_invoke = invoke; }

        public void Invoke(long sender, object[] parameters, ZPackage serialized)
        {
            var args = new object[m_types.Length + 1];
            args[0] = sender;
            for (int i = 0; i < m_types.Length; i++)
            {
                object value = parameters != null
                    ? (i < parameters.Length ? parameters[i] : null)
                    : Read(serialized, m_types[i]);
                if (value is ZPackage pkg && parameters != null) value = new ZPackage(pkg.GetArray());
                args[i + 1] = value;
            }
            m_invoke(args);
        }
    }
}
