// Stand-in for the game's network layer (global namespace): ZNet and its peers, per-peer ZRpc and
// routed ZRoutedRpc calls, ZDO objects with their ids, values and owners, ZDOMan, ZNetScene prefabs
// and instances, ZNetView, ZDOVars and the stable string hash. Every call between games goes through
// ZRpc.m_send: in-process pairs deliver at once, GameTransport.cs carries it to another game process.
// ZDOMan sends each peer the objects that changed since it last got them, and the ones destroyed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value in every run and process.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public readonly partial struct ZDOID : IEquatable<ZDOID>
{
    private static List<long> m_userIDs = new();
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
        if (userID != 0 && !m_userIDs.Contains(userID)) m_userIDs.Add(userID);
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() =>
        UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// A byte buffer read and written in order, as the game packs its calls and saved data.
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage data) => Write(data.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException();
        return m_reader.ReadBytes(length);
    }
    public ZPackage ReadPackage() => new(ReadByteArray());
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
}

public static partial class ZDOVars
{
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_playerName = "playerName".GetStableHashCode();
    public static int s_follow = "follow".GetStableHashCode();
    public static int s_health = "health".GetStableHashCode();
    public static int s_tamed = "tamed".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    internal Vector3 m_position;
    private long m_owner;
    private readonly int m_prefab;
    private readonly Dictionary<int, object> m_values = new();

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; m_prefab = prefab; m_owner = owner; }

    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is long x ? x : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is float x ? x : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string x ? x : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v) && v is bool x ? x : defaultValue;

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner != uid) SetOwnerInternal(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetOwnerInternal(long uid) => m_owner = uid;

    // Id, prefab, owner, position and the values in key order: the same bytes in every game that has it.
    internal byte[] Serialize()
    {
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_uid) : null;
        if (view) m_position = view.transform.position;
        ZPackage package = new();
        package.Write(m_uid);
        package.Write(m_prefab);
        package.Write(m_owner);
        package.Write(m_position);
        package.Write(m_values.Count);
        foreach (KeyValuePair<int, object> pair in m_values.OrderBy(pair => pair.Key))
        {
            package.Write(pair.Key);
            ZRpc.WriteValue(package, pair.Value);
        }
        return package.GetArray();
    }

    // Takes another game's copy: an owner change goes through SetOwnerInternal.
    internal void Deserialize(ZPackage package, long owner)
    {
        if (m_owner != owner) SetOwnerInternal(owner);
        m_position = package.ReadVector3();
        m_values.Clear();
        for (int count = package.ReadInt(); count > 0; count--) m_values[package.ReadInt()] = ZRpc.ReadValue(package);
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1;

    // user 0 makes an object of this game; another user id stands for an object another game made.
    public ZDO CreateNewZDO(int prefab, long user = 0)
    {
        if (user == 0) user = ZNet.GetUID();
        ZDO zdo = new(new ZDOID(user, m_nextUid++), prefab, user);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        HandleDestroyedZDO(zdo.m_uid);
        SendDestroyed(zdo.m_uid, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        if (ZNetScene.instance) ZNetScene.instance.OnDestroyed(zdo);
        m_objectsByID.Remove(uid);
        m_deadZDOs.Add(uid);
        foreach (Dictionary<ZDOID, byte[]> sent in m_sent.Values) sent.Remove(uid);
    }

    // What each peer last got of each object: a change since goes out on the next frame.
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, byte[]>> m_sent = new();
    private readonly HashSet<ZDOID> m_deadZDOs = new();

    internal void AddPeer(ZNetPeer peer)
    {
        m_sent[peer] = new();
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, package) => RPC_ZDOData(peer, package));
        peer.m_rpc.Register<ZPackage>("DestroyZDO", (rpc, package) => RPC_DestroyZDO(peer, package));
        SendZDOs(peer, m_objectsByID.Values, false);
    }

    // Objects a departed game made and owned go with it; the host takes over the others it owned.
    internal void RemovePeer(ZNetPeer peer)
    {
        if (!m_sent.Remove(peer)) return;
        foreach (ZDO zdo in m_objectsByID.Values.Where(zdo => zdo.GetOwner() == peer.m_uid).ToList())
            if (zdo.m_uid.UserID == peer.m_uid) DestroyZDO(zdo);
            else if (ZNet.instance && ZNet.instance.IsServer()) zdo.SetOwner(ZNet.GetUID());
    }

    internal void Update()
    {
        foreach (ZNetPeer peer in m_sent.Keys.ToList()) SendZDOs(peer, m_objectsByID.Values, false);
    }

    // Sends the object's data and owner to every peer now.
    public void ForceSendZDO(ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo != null) foreach (ZNetPeer peer in m_sent.Keys.ToList()) SendZDOs(peer, new[] { zdo }, true);
    }

    private void SendZDOs(ZNetPeer peer, IEnumerable<ZDO> zdos, bool force)
    {
        Dictionary<ZDOID, byte[]> sent = m_sent[peer];
        List<byte[]> changed = new();
        foreach (ZDO zdo in zdos)
        {
            byte[] data = zdo.Serialize();
            if (!force && sent.TryGetValue(zdo.m_uid, out byte[] last) && last.AsSpan().SequenceEqual(data)) continue;
            sent[zdo.m_uid] = data;
            changed.Add(data);
        }
        if (changed.Count == 0) return;
        ZPackage package = new();
        package.Write(changed.Count);
        foreach (byte[] data in changed) package.Write(data);
        peer.m_rpc.Invoke("ZDOData", package);
    }

    // A new object gets its live instance here; the peer that sent it already has it as it is now.
    private void RPC_ZDOData(ZNetPeer from, ZPackage package)
    {
        for (int count = package.ReadInt(); count > 0; count--)
        {
            ZPackage data = package.ReadPackage();
            ZDOID id = data.ReadZDOID();
            int prefab = data.ReadInt();
            long owner = data.ReadLong();
            if (m_deadZDOs.Contains(id)) continue;
            ZDO zdo = GetZDO(id);
            bool created = zdo == null;
            if (created) m_objectsByID[id] = zdo = new ZDO(id, prefab, owner);
            zdo.Deserialize(data, owner);
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            if (created && ZNetScene.instance) ZNetScene.instance.CreateObject(zdo, zdo.m_position);
            else if (view && !zdo.IsOwner()) view.transform.position = zdo.m_position;
            if (m_sent.TryGetValue(from, out Dictionary<ZDOID, byte[]> sent)) sent[id] = zdo.Serialize();
        }
    }

    private void RPC_DestroyZDO(ZNetPeer from, ZPackage package)
    {
        for (int count = package.ReadInt(); count > 0; count--)
        {
            ZDOID id = package.ReadZDOID();
            HandleDestroyedZDO(id);
            SendDestroyed(id, from);
        }
    }

    // The host passes a destruction on to the other games.
    private void SendDestroyed(ZDOID id, ZNetPeer from)
    {
        if (from != null && (!ZNet.instance || !ZNet.instance.IsServer())) return;
        foreach (ZNetPeer peer in m_sent.Keys.Where(peer => peer != from).ToList())
        {
            ZPackage package = new();
            package.Write(1);
            package.Write(id);
            peer.m_rpc.Invoke("DestroyZDO", package);
        }
    }
}

public partial class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new();
    // Carries a call to the other end: in-process pairs deliver at once; a transport sets its own.
    public Action<string, object[]> m_send;

    public static (ZRpc, ZRpc) Pair()
    {
        ZRpc a = new(), b = new();
        a.m_send = b.Receive;
        b.m_send = a.Receive;
        return (a, b);
    }

    public void Register<T>(string name, Action<ZRpc, T> function) =>
        m_functions[name] = (rpc, args) => function(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters) => m_send?.Invoke(method, parameters);

    public void Receive(string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<ZRpc, object[]> function)) function(this, parameters);
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID;
    internal bool m_ready;

    public ZNetPeer(ZRpc rpc, long uid, bool server) { m_rpc = rpc; m_uid = uid; m_server = server; }

    public bool IsReady() => m_ready;
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    public sealed class RoutedRPCData
    {
        public long m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public string m_methodName;
        public object[] m_parameters;
    }

    // A name registered twice throws, as the game does.
    public void Register<T>(string name, Action<long, T> function) =>
        m_functions.Add(name, (sender, args) => function(sender, (T)args[0]));

    public void InvokeRoutedRPC(long target, string method, params object[] parameters) =>
        InvokeRoutedRPC(target, ZDOID.None, method, parameters);

    // A call for an object (targetZDO) reaches the handler its ZNetView registered.
    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        RoutedRPCData data = new()
        {
            m_senderPeerID = ZNet.GetUID(), m_targetPeerID = target, m_targetZDO = targetZDO,
            m_methodName = method, m_parameters = parameters
        };
        if (target == ZNet.GetUID() || target == Everybody) Handle(data);
        if (target != ZNet.GetUID()) Route(data, null);
    }

    internal void AddPeer(ZNetPeer peer) =>
        peer.m_rpc.Register<RoutedRPCData>("RoutedRPC", (rpc, data) => Receive(peer, data));

    private long GetServerPeerID()
    {
        ZNet net = ZNet.instance;
        return !net ? 0 : net.IsServer() ? ZNet.GetUID() : net.GetServerPeer()?.m_uid ?? 0;
    }

    // The host passes calls on to their target; a game that is not the host sends all to the host.
    private void Route(RoutedRPCData data, ZNetPeer from)
    {
        ZNet net = ZNet.instance;
        if (!net) return;
        if (!net.IsServer()) { if (from == null) net.GetServerPeer()?.m_rpc.Invoke("RoutedRPC", data); return; }
        foreach (ZNetPeer peer in net.GetPeers().ToArray())
            if (peer != from && peer.m_uid != data.m_senderPeerID &&
                (data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID))
                peer.m_rpc.Invoke("RoutedRPC", data);
    }

    private void Receive(ZNetPeer from, RoutedRPCData data)
    {
        if (data.m_targetPeerID == ZNet.GetUID() || data.m_targetPeerID == Everybody) Handle(data);
        if (data.m_targetPeerID != ZNet.GetUID()) Route(data, from);
    }

    private void Handle(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
            if (view) view.HandleRoutedRPC(data);
        }
        // Each handler reads its own copy of a package from the start, as if it had crossed the wire.
        else if (m_functions.TryGetValue(data.m_methodName, out Action<long, object[]> function))
            function(data.m_senderPeerID, data.m_parameters.Select(x => x is ZPackage package ? new ZPackage(package.GetArray()) : x).ToArray());
    }
}

// The network of this game. m_isServer and m_worldUID are set by the host; peers come in through AddPeer.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    public bool m_isServer = true;
    public long m_worldUID;
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake()
    {
        instance = this;
        if (s_uid == 0) s_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
        if (m_worldUID == 0) m_worldUID = System.Random.Shared.NextInt64(1, long.MaxValue);
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        CloseSockets();
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    // The host's hook for a connection: the peer is set up, then ready once its handshake is done.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
        peer.m_ready = true;
    }

    public void RemovePeer(ZNetPeer peer)
    {
        if (m_peers.Remove(peer)) ZDOMan.instance?.RemovePeer(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        ZRoutedRpc.instance?.AddPeer(peer);
        ZDOMan.instance?.AddPeer(peer);
    }
}

// Prefabs by name hash, and the live instance of each ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A prefab is an asset object (FrameLoop.Asset) with a ZNetView, a Character and maybe a BaseAI.
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    // owner 0: an object of this game; another uid stands for an object another game made.
    public GameObject Spawn(string prefab, Vector3 position, long owner = 0)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode(), owner);
        zdo.m_position = position;
        return CreateObject(zdo, position);
    }

    // The live instance of a ZDO: a copy of its prefab whose ZNetView binds that ZDO.
    public GameObject CreateObject(ZDO zdo, Vector3 position)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try { return Object.Instantiate(prefab, position, Quaternion.identity); }
        finally { ZNetView.m_initZDO = null; }
    }

    public ZNetView FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (FindInstance(zdo.m_uid) == view) m_instances.Remove(zdo.m_uid);
    }

    internal void OnDestroyed(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo.m_uid);
        m_instances.Remove(zdo.m_uid);
        if (view) Object.Destroy(view.gameObject);
    }
}

public partial class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions;

    // Binds the ZDO CreateObject prepared, or makes a new one owned here for an object made otherwise.
    private void Awake()
    {
        m_functions = new();
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(name.Replace("(Clone)", "").GetStableHashCode());
        if (m_initZDO == null && m_zdo != null) m_zdo.m_position = transform.position;
        m_initZDO = null;
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long, object[]> function) => m_functions[name] = function;

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodName, out Action<long, object[]> function))
            function(data.m_senderPeerID, data.m_parameters);
    }
}
