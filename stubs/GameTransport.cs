// Stand-in for the game's sockets (global namespace): two games talk over TCP on 127.0.0.1 only.
// ZSocket carries length-prefixed ZPackages, read by a background thread into a queue; a ZRpc on a
// socket packs each call (method and typed parameters) and ZNet.Update delivers the calls that came
// in on the main thread each frame. ZNet hosts (Listen) or joins (Connect), and both ends swap
// PeerInfo (uid, world, character) before each adds the other as a peer. A game that loses its host leaves the world.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public sealed class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new();
    private volatile bool m_closed;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(Read) { IsBackground = true, Name = "ZSocket" }.Start();
    }

    // Still connected, or calls that came in before it closed are still waiting.
    public bool IsConnected() => !m_closed || !m_received.IsEmpty;

    public bool GotPackage(out ZPackage package)
    {
        package = m_received.TryDequeue(out byte[] data) ? new ZPackage(data) : null;
        return package != null;
    }

    public void Send(ZPackage package)
    {
        if (m_closed) return;
        byte[] data = package.GetArray(), frame = new byte[data.Length + 4];
        BitConverter.TryWriteBytes(frame, data.Length);
        data.CopyTo(frame, 4);
        try { m_stream.Write(frame); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { m_closed = true; }
    }

    public void Close()
    {
        m_closed = true;
        m_client.Close();
    }

    private void Read()
    {
        byte[] size = new byte[4];
        try
        {
            while (true)
            {
                m_stream.ReadExactly(size);
                int length = BitConverter.ToInt32(size);
                if (length < 0) break;
                byte[] data = new byte[length];
                m_stream.ReadExactly(data);
                m_received.Enqueue(data);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException) { }
        m_closed = true;
    }
}

public partial class ZRpc
{
    private readonly ZSocket m_socket;

    public ZRpc() { }

    public ZRpc(ZSocket socket)
    {
        m_socket = socket;
        m_send = (method, parameters) =>
        {
            ZPackage package = new();
            package.Write(method);
            package.Write(parameters.Length);
            foreach (object parameter in parameters) WriteValue(package, parameter);
            socket.Send(package);
        };
    }

    public ZSocket GetSocket() => m_socket;

    // Delivers the calls that came in; false once the other end is gone.
    public bool Update()
    {
        while (m_socket.GotPackage(out ZPackage package))
        {
            string method = package.ReadString();
            object[] parameters = new object[package.ReadInt()];
            for (int i = 0; i < parameters.Length; i++) parameters[i] = ReadValue(package);
            Receive(method, parameters);
        }
        return m_socket.IsConnected();
    }

    // A value that crosses the wire: a type tag, then the value.
    internal static void WriteValue(ZPackage package, object value)
    {
        switch (value)
        {
            case int v: package.Write((byte)1); package.Write(v); break;
            case long v: package.Write((byte)2); package.Write(v); break;
            case float v: package.Write((byte)3); package.Write(v); break;
            case bool v: package.Write((byte)4); package.Write(v); break;
            case string v: package.Write((byte)5); package.Write(v); break;
            case ZDOID v: package.Write((byte)6); package.Write(v); break;
            case ZPackage v: package.Write((byte)7); package.Write(v); break;
            case byte[] v: package.Write((byte)8); package.Write(v); break;
            case Vector3 v: package.Write((byte)9); package.Write(v); break;
            case HitData v: package.Write((byte)10); v.Serialize(package); break;
            case ZRoutedRpc.RoutedRPCData v:
                package.Write((byte)11);
                package.Write(v.m_senderPeerID);
                package.Write(v.m_targetPeerID);
                package.Write(v.m_targetZDO);
                package.Write(v.m_methodName);
                package.Write(v.m_parameters.Length);
                foreach (object parameter in v.m_parameters) WriteValue(package, parameter);
                break;
            default: throw new ArgumentException("Cannot send a " + (value?.GetType().Name ?? "null") + " to another game.");
        }
    }

    internal static object ReadValue(ZPackage package)
    {
        byte tag = package.ReadByte();
        switch (tag)
        {
            case 1: return package.ReadInt();
            case 2: return package.ReadLong();
            case 3: return package.ReadSingle();
            case 4: return package.ReadBool();
            case 5: return package.ReadString();
            case 6: return package.ReadZDOID();
            case 7: return package.ReadPackage();
            case 8: return package.ReadByteArray();
            case 9: return package.ReadVector3();
            case 10: return HitData.Deserialize(package);
            case 11:
                ZRoutedRpc.RoutedRPCData data = new()
                {
                    m_senderPeerID = package.ReadLong(), m_targetPeerID = package.ReadLong(),
                    m_targetZDO = package.ReadZDOID(), m_methodName = package.ReadString()
                };
                data.m_parameters = new object[package.ReadInt()];
                for (int i = 0; i < data.m_parameters.Length; i++) data.m_parameters[i] = ReadValue(package);
                return data;
            default: throw new InvalidDataException("Unknown value type " + tag + " from another game.");
        }
    }
}

public partial class HitData
{
    internal void Serialize(ZPackage package)
    {
        DamageTypes d = m_damage;
        foreach (float amount in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire,
            d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, d.m_nonPlayer }) package.Write(amount);
        package.Write((int)m_skill);
        package.Write(m_attacker);
    }

    internal static HitData Deserialize(ZPackage package)
    {
        HitData hit = new();
        ref DamageTypes d = ref hit.m_damage;
        (d.m_damage, d.m_blunt, d.m_slash, d.m_pierce) = (package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
        (d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost) = (package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
        (d.m_lightning, d.m_poison, d.m_spirit, d.m_nonPlayer) = (package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
        hit.m_skill = (Skills.SkillType)package.ReadInt();
        hit.m_attacker = package.ReadZDOID();
        return hit;
    }
}

public partial class ZNet
{
    public const int DefaultPort = 2456;
    private TcpListener m_listener;
    private readonly List<ZRpc> m_connecting = new();

    // Hosts the world: other games join on 127.0.0.1 and this port.
    public void Listen(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    // Joins the host on 127.0.0.1 and this port; it becomes the server peer once it answers.
    public void Connect(int port)
    {
        m_isServer = false;
        TcpClient client = new(AddressFamily.InterNetwork);
        client.Connect(IPAddress.Loopback, port);
        Greet(new ZRpc(new ZSocket(client)));
    }

    private void Greet(ZRpc rpc)
    {
        m_connecting.Add(rpc);
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!m_isServer) rpc.Invoke("PeerInfo", PeerInfo());
    }

    private ZPackage PeerInfo()
    {
        ZPackage info = new();
        info.Write(GetUID());
        info.Write(m_worldUID);
        info.Write(Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        return info;
    }

    // The host answers a joining game's info with its own; then each adds the other as a peer.
    private void RPC_PeerInfo(ZRpc rpc, ZPackage info)
    {
        if (!m_connecting.Remove(rpc)) return;
        long uid = info.ReadLong(), world = info.ReadLong();
        ZDOID character = info.ReadZDOID();
        if (m_isServer) rpc.Invoke("PeerInfo", PeerInfo());
        else m_worldUID = world;
        AddPeer(new ZNetPeer(rpc, uid, !m_isServer) { m_characterID = character });
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Greet(new ZRpc(new ZSocket(m_listener.AcceptTcpClient())));
        foreach (ZRpc rpc in m_connecting.ToArray())
            if (!rpc.Update()) { m_connecting.Remove(rpc); rpc.GetSocket().Close(); }
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.m_rpc.GetSocket() != null && m_peers.Contains(peer) && !peer.m_rpc.Update())
            {
                peer.m_rpc.GetSocket().Close();
                RemovePeer(peer);
                // A game that loses its host is logged out to the main menu: the world, with its network, goes.
                if (peer.m_server) { Destroy(gameObject); return; }
            }
        ZDOMan.instance?.Update();
    }

    private void CloseSockets()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (ZRpc rpc in m_connecting) rpc.GetSocket().Close();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.GetSocket()?.Close();
    }
}
