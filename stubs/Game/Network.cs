// Stand-in for the game's network layer: ZNet (network time, peers, new connections), ZNetPeer,
// ZRpc (named remote calls carrying packages), ZPackage (the binary package), ZDO/ZDOID/ZDOMan
// (shared object data), ZNetView and ZNetScene (prefabs and live instances), and World.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class World
{
    public long m_uid;
    public string m_name;
    public string m_seedName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World world;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    internal bool m_isServer = true;
    internal double m_netTime;

    public static World World { get { return world; } internal set { world = value; } }

    /// <summary>This peer's session id; 0 is never a peer's id.</summary>
    public long m_sessionID = 1L;

    private void Awake() { instance = this; }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in peers.ToArray()) peer.m_rpc.Update();
    }

    private void OnDestroy()
    {
        if (instance == this) { instance = null; world = null; }
        foreach (ZNetPeer peer in peers.ToArray()) peer.m_rpc.Close();
    }

    public double GetTimeSeconds() { return m_netTime; }
    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return peers; }
    public ZNetPeer GetPeer(long uid) { return peers.Find(peer => peer.m_uid == uid); }
    public int GetPeerConnections() { return peers.FindAll(peer => peer.m_rpc.IsConnected()).Count; }

    /// <summary>A connection has been made: the peer joins the list of peers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peers.Add(peer);
        peer.m_rpc.Closed += () => peers.Remove(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        peer.m_rpc.Close();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;

    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }
}

/// <summary>Named calls to the other end of a connection. What arrives is run in the frame loop.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly Queue<(string method, ZPackage package)> received = new Queue<(string, ZPackage)>();
    private readonly object gate = new object();
    private readonly Action<string, ZPackage> send;
    private bool closed;

    /// <summary>An end whose calls are handed to send, as name and package.</summary>
    public ZRpc(Action<string, ZPackage> send) { this.send = send; }

    public event Action Closed;

    /// <summary>Two ends joined in this process.</summary>
    public static (ZRpc, ZRpc) Pair()
    {
        ZRpc first = null, second = null;
        first = new ZRpc((method, package) => second.Receive(method, package));
        second = new ZRpc((method, package) => first.Receive(method, package));
        first.Closed += () => second.Close();
        second.Closed += () => first.Close();
        return (first, second);
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) where T : ZPackage
    {
        handlers[name] = (rpc, package) => handler(rpc, (T)package);
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (closed) return;
        // In this stub only a ZPackage passed as the first argument gets sent; any further
        // arguments are dropped, and a first argument that is not a package sends an empty one,
        // whereas the game's ZRpc serializes each argument of the types it supports.
        ZPackage package = parameters.Length > 0 && parameters[0] is ZPackage given ? given : new ZPackage();
        send(method, new ZPackage(package.GetArray()));
    }

    public void Receive(string method, ZPackage package)
    {
        lock (gate) received.Enqueue((method, package));
    }

    /// <summary>Runs the calls that have arrived; the frame loop calls it.</summary>
    public void Update()
    {
        while (true)
        {
            (string method, ZPackage package) call;
            lock (gate)
            {
                if (closed || received.Count == 0) return;
                call = received.Dequeue();
            }
            // A call without a name means the other end has gone.
            if (call.method == null) { Close(); return; }
            if (handlers.TryGetValue(call.method, out Action<ZRpc, ZPackage> handler)) handler(this, call.package);
        }
    }

    public bool IsConnected() { return !closed; }

    public void Close()
    {
        if (closed) return;
        closed = true;
        Closed?.Invoke();
    }
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public byte[] GetArray() { return stream.ToArray(); }

    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public void Write(double value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }

    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public double ReadDouble() { return reader.ReadDouble(); }
    public string ReadString() { return reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID first, ZDOID second) { return first.Equals(second); }
    public static bool operator !=(ZDOID first, ZDOID second) { return !first.Equals(second); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>A shared object's data: its id, owner, position and named values.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public ZDOID m_uid;
    internal long m_owner;
    internal Vector3 m_position;

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position) { m_position = position; }

    public void Set(string name, Vector3 value) { values[name] = value; }
    public void Set(string name, int value) { values[name] = value; }
    public void Set(string name, bool value) { values[name] = value; }
    public void Set(string name, float value) { values[name] = value; }

    public Vector3 GetVec3(string name, Vector3 defaultValue) { return values.TryGetValue(name, out object value) ? (Vector3)value : defaultValue; }
    public int GetInt(string name, int defaultValue = 0) { return values.TryGetValue(name, out object value) ? (int)value : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return values.TryGetValue(name, out object value) ? (bool)value : defaultValue; }
    public float GetFloat(string name, float defaultValue = 0f) { return values.TryGetValue(name, out object value) ? (float)value : defaultValue; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long sessionId;
    private uint nextId;

    public ZDOMan(long sessionId) { this.sessionId = sessionId; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(sessionId, ++nextId), m_owner = sessionId, m_position = position };
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public void DestroyZDO(ZDO zdo) { objects.Remove(zdo.m_uid); }
}

/// <summary>Joins a GameObject to its shared object data.</summary>
public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo.m_uid, gameObject);
    }

    private void LateUpdate() { m_zdo?.SetPosition(transform.position); }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo.m_uid);
        ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && ZNet.instance && m_zdo.m_owner == ZNet.instance.m_sessionID; }
}

/// <summary>The prefabs by name, and the live objects by their shared id.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, GameObject> instances = new Dictionary<ZDOID, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return m_prefabs.Find(prefab => prefab && prefab.name == name); }

    public GameObject FindInstance(ZDOID id) { return instances.TryGetValue(id, out GameObject found) && found ? found : null; }

    internal void AddInstance(ZDOID id, GameObject item) { instances[id] = item; }
    internal void RemoveInstance(ZDOID id) { instances.Remove(id); }
}
