// Stand-in for the game's network and scene (ZNet, ZNetPeer, ZNetScene, ZPackage): only the members
// the mod calls, written from its calls. There is no network: the peers are the players the driver
// (GameHost) adds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A connected player.</summary>
public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = string.Empty;
    /// <summary>Where the player is.</summary>
    public Vector3 m_refPos;
}

/// <summary>The server: its players, its network figures and the world-save event.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; internal set; }

    /// <summary>Raised when the world starts saving.</summary>
    public static event Action WorldSaveStarted;

    readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    internal List<ZNetPeer> GetPeers() => _peers;

    public int GetNrOfPlayers() => _peers.Count;

    /// <summary>
    /// There is no network here: the link is perfect (quality 1), with no ping and no traffic.
    /// </summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 1f; remoteQuality = 1f; ping = 0; outByteSec = 0f; inByteSec = 0f;
    }

    /// <summary>Saves the world: raises WorldSaveStarted.</summary>
    internal void Save() => WorldSaveStarted?.Invoke();
}

/// <summary>The prefabs by name and by name hash.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; internal set; }

    readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddPrefab(GameObject prefab) => _prefabs[prefab.name.GetStableHashCode()] = prefab;
}

/// <summary>A byte package: values written in order and read back in the same order.</summary>
public partial class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;

    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream, Encoding.UTF8, leaveOpen: true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? string.Empty);

    public int ReadInt() => _reader.ReadInt32();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();

    /// <summary>Everything written so far.</summary>
    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }
}
