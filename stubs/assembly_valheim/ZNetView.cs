// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ties a GameObject to its network data (ZDO): made when the object wakes (or handed over when the
/// object is built from data that already exists), owned by one peer, and the object's RPCs, which are
/// routed to the instance of the same object in the peer they are sent to.
/// </summary>
public partial class ZNetView : MonoBehaviour
{
    /// <summary>While set, waking views take no data (local copies that are not network objects).</summary>
    public static bool m_forceDisableInit;
    /// <summary>Data for the next view that wakes (set while ZNetScene builds an instance for it).</summary>
    public static ZDO m_initZDO;

    public bool m_persistent;

    ZDO m_zdo;
    readonly Dictionary<int, ZRoutedRpc.RoutedMethod> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethod>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register<T>(string name, Action<long, T> f) => Add(name, new ZRoutedRpc.RoutedMethod(new[] { typeof(T) }, a => f((long)a[0], (T)a[1])));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new ZRoutedRpc.RoutedMethod(new[] { typeof(T), typeof(U) }, a => f((long)a[0], (T)a[1], (U)a[2])));

    void Add(string name, ZRoutedRpc.RoutedMethod method) => m_functions[name.GetStableHashCode()] = method;

    /// <summary>Sends the object's RPC to its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);

    /// <summary>Sends the object's RPC to one peer (ZRoutedRpc.Everybody: to every peer and here).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(long sender, int methodHash, object[] parameters, ZPackage serialized)
    {
        if (m_functions.TryGetValue(methodHash, out ZRoutedRpc.RoutedMethod method)) method.Invoke(sender, parameters, serialized);
    }
}
