// Stand-in for the game's network: a server listens on 127.0.0.1 and clients connect to it. Each
// connection is a peer whose ZRpc sends named packages to the other side, where ZNet's Update runs
// their handlers on the main thread. A client's PeerInfo ends the connection handshake.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string value) => m_writer.Write(value);

    public void Write(int value) => m_writer.Write(value);

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public string ReadString() => m_reader.ReadString();

    public int ReadInt() => m_reader.ReadInt32();

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
}

public class ZRpc : IDisposable
{
    private readonly TcpClient m_socket;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private volatile bool m_remoteOpen = true;
    private bool m_disposed;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket;
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public bool IsConnected() => m_remoteOpen && !m_disposed;

    public void Register(string name, Action<ZRpc, ZPackage> function) => m_functions[name] = function;

    public void Invoke(string method, ZPackage package)
    {
        ZPackage message = new ZPackage();
        message.Write(method);
        message.Write(package.GetArray());
        // On the wire a message is its length, then its bytes.
        ZPackage frame = new ZPackage();
        frame.Write(message.GetArray());
        try
        {
            m_socket.GetStream().Write(frame.GetArray());
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            m_remoteOpen = false;
        }
    }

    // Runs the handlers of the packages received so far.
    public void Update()
    {
        while (!m_disposed && m_received.TryDequeue(out ZPackage? frame))
        {
            if (m_functions.TryGetValue(frame.ReadString(), out Action<ZRpc, ZPackage>? function))
            {
                function(this, new ZPackage(frame.ReadByteArray()));
            }
        }
    }

    public void Dispose()
    {
        m_disposed = true;
        m_socket.Close();
    }

    private void Receive()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_socket.GetStream());
            while (true)
            {
                m_received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            m_remoteOpen = false;
        }
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance = null!;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener? m_listener;
    private bool m_isServer;

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer? GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    public void StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine($"ZNet: listening on 127.0.0.1:{port}");
    }

    public void Connect(int port) => OnNewConnection(new ZNetPeer(new ZRpc(new TcpClient("127.0.0.1", port))));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        if (!m_isServer)
        {
            peer.m_rpc.Invoke("PeerInfo", new ZPackage());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (m_peers.Remove(peer))
        {
            peer.m_rpc.Dispose();
            Console.WriteLine("ZNet: disconnected");
        }
    }

    private void Awake() => instance = this;

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        }

        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            // Read before the handlers run, so what arrived before a close is still handled.
            bool connected = peer.m_rpc.IsConnected();
            peer.m_rpc.Update();
            if (!connected)
            {
                Disconnect(peer);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        Console.WriteLine(m_isServer ? "ZNet: client connected" : "ZNet: connected to the server");
        if (m_isServer)
        {
            rpc.Invoke("PeerInfo", new ZPackage());
        }
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }

        m_listener?.Stop();
    }
}
