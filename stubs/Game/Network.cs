// Stand-in for the game's networking (global namespace, as in the game): ZNet, ZNetPeer, ZRpc,
// ZRoutedRpc and the socket. The game's server is not rebuilt: this is a plain TCP link on
// loopback. Messages are read on a thread per socket and handled on the main loop, as the game
// does. Single player is a server with no network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

/// <summary>One TCP connection; frames are a length and the bytes of one message.</summary>
public sealed class ZSocket : ISocket
{
    private readonly TcpClient client;
    private readonly BinaryWriter writer;
    private readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();

    internal string hostName = "";
    internal volatile bool connected = true;

    internal ZSocket(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        writer = new BinaryWriter(stream);
        BinaryReader reader = new BinaryReader(stream);
        new Thread(() =>
        {
            try
            {
                while (true) received.Enqueue(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception)
            {
                connected = false;
            }
        }) { IsBackground = true }.Start();
    }

    public string GetHostName() => hostName;

    internal void Send(byte[] data)
    {
        try
        {
            lock (writer)
            {
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
        }
        catch (Exception)
        {
            connected = false;
        }
    }

    internal bool TryReceive(out byte[] data) => received.TryDequeue(out data);

    internal void Close() => client.Close();
}

public class ZRpc
{
    private readonly ZSocket socket;
    private readonly Dictionary<string, Action<ZRpc, object[]>> functions = new Dictionary<string, Action<ZRpc, object[]>>();

    internal ZRpc(ZSocket socket) { this.socket = socket; }

    public ISocket GetSocket() => socket;

    internal ZSocket Socket => socket;

    /// <summary>A later registration of a name replaces the earlier one.</summary>
    internal void RegisterRaw(string name, Action<ZRpc, object[]> f) => functions[name] = f;

    public void Register<T>(string name, Action<ZRpc, T> f) => RegisterRaw(name, (rpc, a) => f(rpc, (T)a[0]));

    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) =>
        RegisterRaw(name, (rpc, a) => f(rpc, (T1)a[0], (T2)a[1]));

    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) =>
        RegisterRaw(name, (rpc, a) => f(rpc, (T1)a[0], (T2)a[1], (T3)a[2]));

    public void Invoke(string method, params object[] parameters) =>
        socket.Send(Package.Pack(new object[] { method }.Concat(parameters).ToArray()));

    internal void Dispatch(byte[] data)
    {
        object[] message = Package.Unpack(data);
        if (functions.TryGetValue((string)message[0], out Action<ZRpc, object[]> f)) f(this, message.Skip(1).ToArray());
    }
}

/// <summary>How the arguments of a call are written: a type tag, then the value.</summary>
internal static class Package
{
    internal static byte[] Pack(params object[] values)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(values.Length);
        foreach (object value in values)
        {
            switch (value)
            {
                case string s: w.Write('s'); w.Write(s); break;
                case int i: w.Write('i'); w.Write(i); break;
                case long l: w.Write('l'); w.Write(l); break;
                case float f: w.Write('f'); w.Write(f); break;
                case bool b: w.Write('b'); w.Write(b); break;
                case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case byte[] bytes: w.Write('y'); w.Write(bytes.Length); w.Write(bytes); break;
                // Only these seven types can be sent; the game's packages also carry more, such as
                // object ids, rotations and nested packages.
                default: throw new NotSupportedException("Cannot send a " + value?.GetType().Name);
            }
        }
        return ms.ToArray();
    }

    internal static object[] Unpack(byte[] data)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(data));
        object[] values = new object[r.ReadInt32()];
        for (int i = 0; i < values.Length; i++)
        {
            char tag = r.ReadChar();
            values[i] = tag switch
            {
                's' => r.ReadString(),
                'i' => r.ReadInt32(),
                'l' => r.ReadInt64(),
                'f' => r.ReadSingle(),
                'b' => r.ReadBoolean(),
                'v' => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                _ => r.ReadBytes(r.ReadInt32()),
            };
        }
        return values;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZRpc m_rpc;

    internal bool ready;

    public bool IsReady() => ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static readonly long uid = new System.Random().NextInt64(1, long.MaxValue);

    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private bool server;
    private bool dedicated;
    private TcpListener listener;
    private string playerName = "";
    private string platformId = "";

    public static long GetUID() => uid;

    public bool IsServer() => server;

    public bool IsDedicated() => dedicated;

    public List<ZNetPeer> GetPeers() => peers.ToList();

    public ZNetPeer GetPeer(ZRpc rpc) => peers.FirstOrDefault(p => p.m_rpc == rpc);

    public ZNetPeer GetPeer(long peerUid) => peers.FirstOrDefault(p => p.m_uid == peerUid);

    /// <summary>The connection to the server, on a client.</summary>
    public ZRpc GetServerRPC() => server ? null : peers.FirstOrDefault()?.m_rpc;

    /// <summary>Whether a platform id is in the server folder's adminlist.txt.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(Paths.GameRootPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(l => l.Trim() == hostName);
    }

    /// <summary>A server; with a port it takes connections on loopback, without one it is single player.</summary>
    internal static ZNet StartServer(string playerName, bool dedicated, int port)
    {
        ZNet net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        net.server = true;
        net.dedicated = dedicated;
        net.playerName = playerName;
        if (port > 0)
        {
            // Only connections from the same machine are taken, where the game's server also
            // accepts players on other machines.
            net.listener = new TcpListener(IPAddress.Loopback, port);
            net.listener.Start();
        }
        instance = net;
        return net;
    }

    internal static ZNet Connect(string host, int port, string playerName, string platformId)
    {
        ZNet net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        net.playerName = playerName;
        net.platformId = platformId;
        instance = net;
        TcpClient client = new TcpClient();
        client.Connect(host, port);
        net.AddPeer(new ZSocket(client));
        net.peers[0].m_rpc.Invoke("PeerInfo", uid, playerName, platformId);
        return net;
    }

    private ZNetPeer AddPeer(ZSocket socket)
    {
        ZNetPeer peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    /// <summary>Both sides register the game's own calls here when a connection opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (server) peer.m_rpc.Register<long, string, string>("PeerInfo", RPC_ClientInfo);
        else peer.m_rpc.RegisterRaw("ServerInfo", RPC_ServerInfo);
        peer.m_rpc.RegisterRaw("RoutedRPC", (rpc, a) => ZRoutedRpc.instance?.Receive(a));
        Jotunn.Managers.SynchronizationManager.RegisterRpcs(peer);
    }

    private void RPC_ClientInfo(ZRpc rpc, long peerUid, string name, string id)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_uid = peerUid;
        peer.m_playerName = name;
        rpc.Socket.hostName = id;
        peer.ready = true;
        List<object> info = new List<object> { uid, playerName };
        info.AddRange(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
        rpc.Invoke("ServerInfo", info.ToArray());
        GameSession.Print($"{name} joined.");
        Jotunn.Managers.SynchronizationManager.SendAll(peer);
    }

    private void RPC_ServerInfo(ZRpc rpc, object[] info)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_uid = (long)info[0];
        peer.m_playerName = (string)info[1];
        peer.ready = true;
        Jotunn.Utils.ModCompatibility.ServerModules.Clear();
        foreach (object guid in info.Skip(2)) Jotunn.Utils.ModCompatibility.ServerModules.Add((string)guid);
        GameSession.Print("Connected to the server.");
    }

    /// <summary>Takes new connections and handles what arrived, on the main loop.</summary>
    internal void Poll()
    {
        while (listener != null && listener.Pending()) AddPeer(new ZSocket(listener.AcceptTcpClient()));

        foreach (ZNetPeer peer in peers.ToList())
        {
            while (peer.m_rpc.Socket.TryReceive(out byte[] data)) peer.m_rpc.Dispatch(data);
            if (!peer.m_rpc.Socket.connected)
            {
                peers.Remove(peer);
                GameSession.Print(server ? $"{peer.m_playerName} left." : "Disconnected from the server.");
            }
        }
    }

    internal void Shutdown()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_rpc.Socket.Close();
        peers.Clear();
    }
}

/// <summary>Calls addressed to a peer, or to everybody, that travel through the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> functions = new Dictionary<string, Action<long, object[]>>();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        functions[name] = (sender, a) => f(sender, (T1)a[0], (T2)a[1]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        object[] call = { ZNet.GetUID(), targetPeerID, methodName, Package.Pack(parameters) };
        if (ZNet.instance.IsServer()) Receive(call);
        else ZNet.instance.GetServerRPC()?.Invoke("RoutedRPC", call);
    }

    /// <summary>On the server, hands the call on to its targets; everywhere, runs it when it is for this peer.</summary>
    internal void Receive(object[] call)
    {
        long sender = (long)call[0], target = (long)call[1];
        if (ZNet.instance.IsServer())
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && (target == Everybody || target == peer.m_uid)) peer.m_rpc.Invoke("RoutedRPC", call);
            }
        }
        if ((target == Everybody || target == ZNet.GetUID()) && functions.TryGetValue((string)call[2], out Action<long, object[]> f))
        {
            f(sender, Package.Unpack((byte[])call[3]));
        }
    }
}
