/*
 * Stand-in for the game's networking: a dedicated server and its clients are separate processes,
 * so RPCs travel between them over TCP on loopback. A ZPackage carries the values, a ZSocket one
 * connection (the client sends its id first, as a platform id would), a ZRpc the named calls on
 * it, and ZNet the server or client side with the game's own handshake, peer info, error and
 * shutdown. FejdStartup is the start screen's connect-error label. It is not the game's server.
 */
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
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    internal void WriteValue(object value)
    {
        switch (value)
        {
            case bool b: Write(b); break;
            case int i: Write(i); break;
            case string s: Write(s); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("ZPackage cannot carry " + value?.GetType());
        }
    }

    internal object ReadValue(Type type)
    {
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(string)) return ReadString();
        return ReadPackage();
    }
}

/// <summary>
/// One TCP connection. Each frame is a length and a package; a reader thread queues the frames
/// that arrive, and the game takes them when it polls.
/// </summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_hostName;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;

    private ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_stream = client.GetStream();
        m_hostName = hostName;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    // The client's first frame is its id, which the server then knows it by.
    public static ZSocket Connect(string host, int port, string id)
    {
        var client = new TcpClient(host, port) { NoDelay = true };
        var pkg = new ZPackage();
        pkg.Write(id);
        WriteFrame(client.GetStream(), pkg);
        return new ZSocket(client, host);
    }

    public static ZSocket Accept(TcpListener listener)
    {
        TcpClient client = listener.AcceptTcpClient();
        client.NoDelay = true;
        string id = ReadFrame(client.GetStream()).ReadString();
        return new ZSocket(client, id);
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage pkg) ? pkg : null;

    public void Send(ZPackage pkg)
    {
        lock (m_stream) WriteFrame(m_stream, pkg);
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }

    private void ReadLoop()
    {
        try
        {
            while (true) m_received.Enqueue(ReadFrame(m_stream));
        }
        catch (Exception) { m_connected = false; }
    }

    private static void WriteFrame(Stream stream, ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        stream.Write(BitConverter.GetBytes(data.Length));
        stream.Write(data);
    }

    private static ZPackage ReadFrame(Stream stream)
    {
        byte[] length = new byte[4];
        stream.ReadExactly(length);
        byte[] data = new byte[BitConverter.ToInt32(length)];
        stream.ReadExactly(data);
        return new ZPackage(data);
    }
}

/// <summary>
/// Named calls over one socket. A call is its name and its values in one package, sent in order;
/// received calls go to their handler when the game polls, and a name with no handler is dropped.
/// </summary>
public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, pkg) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name] = (rpc, pkg) => f(rpc, (T)pkg.ReadValue(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object p in parameters) pkg.WriteValue(p);
        m_socket.Send(pkg);
    }

    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
            if (m_functions.TryGetValue(pkg.ReadString(), out Action<ZRpc, ZPackage> f))
                f(this, pkg);
    }
}

public class ZNetPeer
{
    public readonly ZSocket m_socket;
    public readonly ZRpc m_rpc;
    public bool m_connected;

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None = 0, Connecting = 1, Connected = 2, ErrorVersion = 3, ErrorConnectFailed = 4 }

    public static ZNet instance;

    // Kept through Shutdown, so that the connect-error screen can read it.
    private static ConnectionStatus m_connectionStatus;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private bool m_isServer;
    private TcpListener m_listener;

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    // A dedicated server: admins are read from adminlist.txt, one id a line.
    public void StartServer(int port)
    {
        m_isServer = true;
        if (File.Exists("adminlist.txt"))
            foreach (string line in File.ReadAllLines("adminlist.txt"))
                if (line.Trim().Length > 0) m_adminList.Add(line.Trim());
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public int GetPort() => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    // The client asks for the server's handshake after OnNewConnection, so that what its
    // postfixes send goes first.
    public void Connect(string host, int port, string id)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        ZNetPeer peer;
        try { peer = new ZNetPeer(ZSocket.Connect(host, port, id)); }
        catch (SocketException) { m_connectionStatus = ConnectionStatus.ErrorConnectFailed; return; }
        OnNewConnection(peer);
        peer.m_rpc.Invoke("ServerHandshake");
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
            OnNewConnection(new ZNetPeer(ZSocket.Accept(m_listener)));
        foreach (ZNetPeer peer in m_peers.ToArray())
            peer.m_rpc.Update();
        m_peers.RemoveAll(p => !p.m_socket.IsConnected());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
            peer.m_rpc.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake"));
        else
        {
            // Peer info goes out only once the server has answered the handshake.
            peer.m_rpc.Register("ClientHandshake", rpc => rpc.Invoke("PeerInfo", new ZPackage()));
            peer.m_rpc.Register<int>("Error", (rpc, error) => m_connectionStatus = (ConnectionStatus)error);
        }
    }

    // The server marks the peer connected and answers with its own peer info; the client is
    // then connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (!m_isServer)
        {
            m_connectionStatus = ConnectionStatus.Connected;
            return;
        }
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_connected = true;
        Console.WriteLine($"[ZNet] {peer.m_socket.GetHostName()} connected");
        rpc.Invoke("PeerInfo", new ZPackage());
    }

    private bool ListContainsId(List<string> list, string id) => list.Contains(id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        instance = null;
    }
}

public class FejdStartup
{
    public readonly UnityEngine.UI.Text m_connectionFailedError = new UnityEngine.UI.Text();

    // The game's own line for the status.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.GetConnectionStatus();
        m_connectionFailedError.text = status switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            _ => status.ToString(),
        };
    }
}
