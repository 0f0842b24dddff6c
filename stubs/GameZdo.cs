// Stand-in for the game's world objects (ZDO, ZDOID, ZDOMan, ZDOVars, ZoneSystem, the stable string
// hash): only the members the mod calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit FNV-1a hash of the string's UTF-16 code units.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? string.Empty)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>A zone's grid coordinates.</summary>
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>
/// How far around a zone a sector search reaches, in zones: <c>area</c> zones, or
/// <c>distantArea</c> zones when <c>includeDistant</c> is set and that is farther.
/// </summary>
public readonly partial struct SimulationDistance
{
    public readonly int Area, DistantArea;
    public readonly bool IncludeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        Area = area; DistantArea = distantArea; IncludeDistant = includeDistant;
    }

    internal int Reach => IncludeDistant ? Math.Max(Area, DistantArea) : Area;
}

public static partial class ZoneSystem
{
    /// <summary>Edge of a square zone, in metres.</summary>
    internal const float ZoneSize = 64f;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)MathF.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)MathF.Floor((point.z + ZoneSize / 2f) / ZoneSize));
}

/// <summary>An object's id: the creating peer's id and a running number.</summary>
public readonly partial struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Keys of the values the game keeps in objects.</summary>
public static partial class ZDOVars
{
    /// <summary>A sign's text (string).</summary>
    public static readonly int s_text = "text".GetStableHashCode();
    /// <summary>A container's items (byte[]: Inventory.Save into a ZPackage).</summary>
    public static readonly int s_items = "items".GetStableHashCode();
    /// <summary>A container is open by a player (int 1/0, read as bool).</summary>
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

/// <summary>
/// A world object's saved data: position, rotation, prefab, owner and typed values keyed by int
/// (string-named overloads use the name's GetStableHashCode()). Every write bumps DataRevision.
/// </summary>
public sealed partial class ZDO
{
    public ZDOID m_uid;

    Vector3 _position;
    Quaternion _rotation = Quaternion.identity;
    int _prefab;
    long _owner;
    internal bool _valid = true;

    readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> _vectors = new Dictionary<int, Vector3>();
    readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid; _position = position; _prefab = prefab; _owner = owner;
    }

    /// <summary>Counts every change of this object's data.</summary>
    public uint DataRevision { get; private set; }

    void Changed() => DataRevision++;

    public bool IsValid() => _valid;

    public int GetPrefab() => _prefab;

    public Vector3 GetPosition() => _position;

    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) { _rotation = rotation; Changed(); }

    public long GetOwner() => _owner;
    public void SetOwner(long owner) { _owner = owner; Changed(); }

    /// <summary>True when nobody owns the object or this server does.</summary>
    public bool IsOwnerOrUnassigned() => _owner == 0 || (ZDOMan.instance != null && _owner == ZDOMan.instance.SessionID);

    /// <summary>This server takes ownership.</summary>
    public void ClaimOwnership() => SetOwner(ZDOMan.instance.SessionID);

    static T Get<T>(Dictionary<int, T> values, int key, T defaultValue) => values.TryGetValue(key, out T v) ? v : defaultValue;

    void Put<T>(Dictionary<int, T> values, int key, T value) { values[key] = value; Changed(); }

    public string GetString(int hash, string defaultValue = "") => Get(_strings, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(_floats, hash, defaultValue);
    /// <summary>Bools are kept as ints (1/0).</summary>
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(_vectors, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(_bytes, hash, defaultValue);

    // okForNotOwner: accepted for the callers' sake; this stand-in writes whoever owns the object.
    public void Set(int hash, string value, bool okForNotOwner = false) => Put(_strings, hash, value ?? string.Empty);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(_ints, hash, value);
    public void Set(int hash, long value, bool okForNotOwner = false) => Put(_longs, hash, value);
    public void Set(int hash, float value, bool okForNotOwner = false) => Put(_floats, hash, value);
    public void Set(int hash, bool value, bool okForNotOwner = false) => Put(_ints, hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value, bool okForNotOwner = false) => Put(_vectors, hash, value);
    public void Set(int hash, byte[] value, bool okForNotOwner = false) => Put(_bytes, hash, value);

    public override string ToString() => "ZDO " + m_uid + " prefab " + _prefab + " at " + _position;
}

/// <summary>
/// Holds every world object by id (non-public m_objectsByID) and creates them through the
/// non-public CreateNewZDO(ZDOID, Vector3, int).
/// </summary>
public sealed partial class ZDOMan
{
    public static ZDOMan instance { get; internal set; }

    /// <summary>Called with each object as it is destroyed.</summary>
    public Action<ZDO> m_onZDODestroyed;

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid;

    internal ZDOMan(long sessionID) { SessionID = sessionID; }

    /// <summary>This server's peer id: the owner of the objects it creates.</summary>
    internal long SessionID { get; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position, prefabHash, SessionID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    /// <summary>A new object with the next id, created through CreateNewZDO(ZDOID, Vector3, int).</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) =>
        CreateNewZDO(new ZDOID(SessionID, ++m_nextUid), position, prefabHash);

    /// <summary>Removes the object from the world, marks it invalid and tells m_onZDODestroyed.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.TryGetValue(zdo.m_uid, out ZDO live) || !ReferenceEquals(live, zdo)) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo._valid = false;
        m_onZDODestroyed?.Invoke(zdo);
    }

    /// <summary>Adds to <paramref name="objects"/> every object in the zones within the distance's reach of <paramref name="sector"/>.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> objects)
    {
        int reach = Math.Max(0, distance.Reach);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= reach && Math.Abs(zone.y - sector.y) <= reach) objects.Add(zdo);
        }
    }

    /// <summary>Every live object (for the stand-ins and the driver).</summary>
    internal IEnumerable<ZDO> Objects => m_objectsByID.Values;
}
