/*
 * A plain stand-in for the game's own types, so that the plugin builds and runs here. Every
 * `instance` is a static that the host sets, so that one process can hold a dedicated server and
 * its players' clients and switch between them. Replication is left out: the host gives every
 * instance the same ZDO objects, so a change made on one is seen on all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same name hashes the same on every machine and run.
    public static int GetStableHashCode(this string text)
    {
        // These hashes do not match the game's own GetStableHashCode, which uses another
        // algorithm, so a key or prefab hash made here never equals one made by the game.
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + (int)ID;
    public int CompareTo(ZDOID other) =>
        UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
}

public class ZDO
{
    public readonly ZDOID m_uid;
    public bool Persistent;
    public uint DataRevision { get; private set; }
    readonly int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.Euler(0f, 0f, 0f);
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();
    public ZDO(ZDOID id, int prefab, Vector3 position) { m_uid = id; m_prefab = prefab; m_position = position; }
    public bool IsValid() => !m_uid.Equals(default(ZDOID));
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    /// <summary>
    /// Here an owner change also raises DataRevision, whereas the game keeps a separate owner
    /// revision for it.
    /// </summary>
    public void SetOwner(long owner) { m_owner = owner; ++DataRevision; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; ++DataRevision; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { m_rotation = rotation; ++DataRevision; }
    public long GetLong(int key, long fallback) => m_longs.TryGetValue(key, out long v) ? v : fallback;
    public int GetInt(int key, int fallback) => m_ints.TryGetValue(key, out int v) ? v : fallback;
    public Vector3 GetVec3(int key, Vector3 fallback) =>
        m_vectors.TryGetValue(key, out Vector3 v) ? v : fallback;
    public void Set(int key, long value) { m_longs[key] = value; ++DataRevision; }
    public void Set(int key, int value) { m_ints[key] = value; ++DataRevision; }
    public void Set(int key, Vector3 value) { m_vectors[key] = value; ++DataRevision; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    const int PageSize = 4;
    readonly long m_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; }
    public static long GetSessionID() => instance.m_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    // Hands out page `index` of the ZDOs of one prefab and moves the index on; true once the last
    // page has been handed out.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode(), seen = 0, first = index * PageSize;
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash && seen++ >= first && seen <= first + PageSize) zdos.Add(zdo);
        ++index;
        return seen <= first + PageSize;
    }
    // The host shares the ZDO objects, so there is nothing to send.
    public void SetDirtySector(ZDO zdo) { }
    /// <summary>
    /// Empty here, while in the game this queues the ZDO to be sent to peers at once.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() =>
        new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public interface ISocket
{
    string GetHostName();
}

// One end of a loopback connection: Invoke queues a package for the other end, and nothing runs
// until the host pumps that end.
public class ZRpc : ISocket
{
    readonly string m_hostName;
    ZRpc m_other;
    readonly Queue<KeyValuePair<string, byte[]>> m_inbox = new Queue<KeyValuePair<string, byte[]>>();
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_handlers =
        new Dictionary<string, Action<ZRpc, ZPackage>>();
    // hostName is the other end's address as this end sees it.
    public ZRpc(ZRpc other, string hostName)
    {
        m_hostName = hostName;
        if (other != null) { m_other = other; other.m_other = this; }
    }
    public ISocket GetSocket() => this;
    public string GetHostName() => m_hostName;
    public void Register(string method, Action<ZRpc, ZPackage> handler) { m_handlers[method] = handler; }
    public void Invoke(string method, ZPackage package)
    {
        m_other?.m_inbox.Enqueue(new KeyValuePair<string, byte[]>(method, package.GetArray()));
    }
    public void Pump()
    {
        while (m_inbox.Count > 0)
        {
            KeyValuePair<string, byte[]> message = m_inbox.Dequeue();
            if (m_handlers.TryGetValue(message.Key, out Action<ZRpc, ZPackage> handler))
                handler(this, new ZPackage(message.Value));
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
}

public class ZNet
{
    public static ZNet instance;
    readonly bool m_isServer;
    readonly long m_worldUID;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    public ZRpc m_serverRPC;
    public ZNet(bool isServer, long worldUID) { m_isServer = isServer; m_worldUID = worldUID; }
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Reads the machine's stopwatch, unlike the game, where this is the network time that the
    /// server sets and clients follow.
    /// </summary>
    public double GetTimeSeconds() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZRpc GetServerRPC() => m_serverRPC;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject p) ? p : null;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    // Flat ground at the height the host sets.
    public float m_groundHeight;
    /// <summary>
    /// Gives the fixed height and true for any position, unlike the game, which looks for actual
    /// terrain and can find no floor.
    /// </summary>
    public bool FindFloor(Vector3 position, out float height) { height = m_groundHeight; return true; }
}

public class Game
{
    public static Game instance;
    public GameObject m_playerPrefab;
}

public class Player : MonoBehaviour
{
    public GameObject m_tombstone;
}

public class TombStone : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public bool IsInUse() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;
}

// The in-game console: commands are registered once for all consoles, and each console keeps
// the lines printed to it.
public class Terminal
{
    static readonly Dictionary<string, ConsoleEvent> s_commands = new Dictionary<string, ConsoleEvent>();
    public readonly List<string> m_lines = new List<string>();
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            s_commands[command] = action;
        }
    }
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
    public void AddString(string text) { m_lines.Add(text); }
    public bool TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !s_commands.TryGetValue(words[0], out ConsoleEvent action))
        {
            AddString("Unknown command: " + text);
            return false;
        }
        action(new ConsoleEventArgs { Args = words, Context = this });
        return true;
    }
}
