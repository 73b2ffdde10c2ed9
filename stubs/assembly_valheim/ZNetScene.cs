// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The prefab registry (by name and by the name's stable hash) and the live instances of network
/// objects. Each frame it creates an instance for every object whose data has none (objects loaded from
/// the save or made by a peer; not this session's own objects whose instance was destroyed without their
/// data) and keeps instance and data in the same place: the owner writes it, the others follow.
/// </summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    readonly HashSet<ZDO> m_lostInstances = new HashSet<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static int GetPrefabHash(GameObject prefab) => Utils.GetPrefabName(prefab.name).GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public bool IsPrefabZDOValid(ZDO zdo) => zdo != null && GetPrefab(zdo.GetPrefab()) != null;

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;

    /// <summary>True when every object with a known prefab has its instance (the area is fully built).</summary>
    public bool IsAreaReady(Vector3 point) => m_tempCurrentObjects.All(z => !IsPrefabZDOValid(z) || FindInstance(z) != null);

    /// <summary>Destroys a network object: its data on every peer and its instance.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>True when the object's instance is a player (players are not saved with the world).</summary>
    public static bool IsPlayer(ZDO zdo)
    {
        GameObject go = instance != null ? instance.FindInstance(zdo) : null;
        return go != null && go.GetComponent<Player>() != null;
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView current) || current != view) return;
        m_instances.Remove(zdo);
        if (zdo.IsValid() && zdo.IsOwner()) m_lostInstances.Add(zdo);
    }

    public void OnZDODestroyed(ZDO zdo)
    {
        m_lostInstances.Remove(zdo);
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null) { view.ResetZDO(); Object.Destroy(view.gameObject); }
    }

    void Update()
    {
        if (ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentObjects.AddRange(ZDOMan.instance.GetAllZDOs());
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (zdo.IsValid() && FindInstance(zdo) == null && IsPrefabZDOValid(zdo) && !(zdo.IsOwner() && m_lostInstances.Contains(zdo))) CreateObject(zdo);
        foreach (var pair in m_instances.ToList())
        {
            ZNetView view = pair.Value;
            if (view == null || view.transform.parent != null) continue;
            if (pair.Key.IsOwner()) { pair.Key.SetPosition(view.transform.position); pair.Key.SetRotation(view.transform.rotation); }
            else
            {
                // A follower is placed, not simulated: its body keeps no speed of its own.
                view.transform.SetPositionAndRotation(pair.Key.GetPosition(), pair.Key.GetRotation());
                Rigidbody body = view.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic) body.linearVelocity = Vector3.zero;
            }
        }
    }

    /// <summary>Makes the instance of an object that has data but no instance yet.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        finally { ZNetView.m_initZDO = null; }
    }
}
