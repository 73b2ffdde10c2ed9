// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The id of one network object: the session that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// The data of one network object: its prefab, place, owner and key-value data under string or hashed
/// keys. Every change raises the revision, which is what ZDOMan sends to the other peers.
/// </summary>
public partial class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    bool m_persistent;
    internal bool m_valid = true;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid) { m_uid = uid; }

    public bool Persistent { get => m_persistent; set { m_persistent = value; Changed(); } }
    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; Changed(); }
    internal void SetOwnerInternal(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// This stub stores only the position; the game also moves the object to the zone (sector) that
    /// holds the new position.
    /// </summary>
    public void SetPosition(Vector3 position) { if (m_position == position) return; m_position = position; Changed(); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { if (m_rotation == rotation) return; m_rotation = rotation; Changed(); }

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value ?? "");
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    void Put(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object old) && Equals(old, value)) return;
        m_values[hash] = value;
        Changed();
    }

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    void Changed() { DataRevision++; if (ZDOMan.instance != null) ZDOMan.instance.MarkChanged(this); }

    /// <summary>Writes everything but the id (which the caller writes first).</summary>
    public void Serialize(ZPackage pkg)
    {
        // This layout, with one type tag before each value, is the stub's own; the game writes the
        // values grouped by type, so data written by one cannot be read by the other.
        pkg.Write(DataRevision); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_persistent);
        pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_values.Count);
        foreach (var pair in m_values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case float f: pkg.Write((byte)1); pkg.Write(f); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case bool b: pkg.Write((byte)4); pkg.Write(b); break;
                case Vector3 v: pkg.Write((byte)5); pkg.Write(v); break;
                case Quaternion q: pkg.Write((byte)6); pkg.Write(q); break;
                case byte[] a: pkg.Write((byte)7); pkg.Write(a); break;
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        DataRevision = pkg.ReadUInt(); m_owner = pkg.ReadLong(); m_prefab = pkg.ReadInt(); m_persistent = pkg.ReadBool();
        m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        m_values.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: m_values[key] = pkg.ReadInt(); break;
                case 1: m_values[key] = pkg.ReadSingle(); break;
                case 2: m_values[key] = pkg.ReadLong(); break;
                case 3: m_values[key] = pkg.ReadString(); break;
                case 4: m_values[key] = pkg.ReadBool(); break;
                case 5: m_values[key] = pkg.ReadVector3(); break;
                case 6: m_values[key] = pkg.ReadQuaternion(); break;
                case 7: m_values[key] = pkg.ReadByteArray(); break;
                default: throw new InvalidOperationException("ZDO data of an unknown type");
            }
        }
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner;
}
