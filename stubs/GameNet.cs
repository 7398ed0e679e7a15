// Stand-in for the game's network layer (global namespace): ZNet and its peers, per-peer ZRpc and
// routed ZRoutedRpc calls, ZDO objects with their ids, values and owners, ZDOMan, ZNetScene prefabs
// and instances, ZNetView, ZDOVars and the stable string hash. One game runs in-process; every call
// between games goes through ZRpc.m_send, the seam a transport to another game process replaces.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        if (zdo != null) HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        if (ZNetScene.instance) ZNetScene.instance.OnDestroyed(zdo);
        m_objectsByID.Remove(uid);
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

    public void Register<T>(string name, Action<long, T> function) =>
        m_functions[name] = (sender, args) => function(sender, (T)args[0]);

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
        else if (m_functions.TryGetValue(data.m_methodName, out Action<long, object[]> function))
            function(data.m_senderPeerID, data.m_parameters);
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

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) => ZRoutedRpc.instance?.AddPeer(peer);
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
    public GameObject Spawn(string prefab, Vector3 position, long owner = 0) =>
        CreateObject(ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode(), owner), position);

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
