// Stand-in for Valheim: the connect-error panel of the main menu (FejdStartup), Localization,
// and the network (ZNet, ZNetPeer, ZRpc, ZPackage, ZSocket) carried over loopback TCP. It keeps
// the game's order of a join: the server sends ClientHandshake, the client answers with
// PeerInfo, the server checks the game version and lets the peer in or sends Error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Localization
{
    public static Localization instance { get; } = new Localization();
    static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "$error_incompatibleversion", "Incompatible version" },
        { "$error_disconnected", "Disconnected" },
        { "$error_connectfailed", "Failed to connect" },
    };
    public string Localize(string text) => Words.TryGetValue(text, out string s) ? s : text;
}

/// <summary>The main menu: only its connect-error panel (a dialog with one text line).</summary>
public class FejdStartup
{
    public static FejdStartup instance { get; private set; }
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    public FejdStartup()
    {
        instance = this;
        m_connectionFailedPanel = new GameObject("ConnectionFailed", typeof(RectTransform));
        m_connectionFailedPanel.SetActive(false);
        var dialog = new GameObject("Dialog", typeof(RectTransform), typeof(Image));
        dialog.transform.SetParent(m_connectionFailedPanel.transform, false);
        ((RectTransform)dialog.transform).sizeDelta = new Vector2(500, 200);
        var text = new GameObject("Error", typeof(RectTransform));
        text.transform.SetParent(dialog.transform, false);
        m_connectionFailedError = text.AddComponent<TextMeshProUGUI>();
        ((RectTransform)text.transform).sizeDelta = new Vector2(400, 60);
    }

    public void ShowConnectError()
    {
        m_connectionFailedPanel.SetActive(true);
        // Only three messages are set here, and every other status falls back to the disconnected
        // text. Valheim's ShowConnectError sets its own message for more statuses, such as a wrong
        // password, a ban or a full server.
        switch (ZNet.GetConnectionStatus())
        {
            case ZNet.ConnectionStatus.ErrorVersion: m_connectionFailedError.text = Localization.instance.Localize("$error_incompatibleversion"); break;
            case ZNet.ConnectionStatus.ErrorConnectFailed: m_connectionFailedError.text = Localization.instance.Localize("$error_connectfailed"); break;
            default: m_connectionFailedError.text = Localization.instance.Localize("$error_disconnected"); break;
        }
    }
}

public class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(int v) => _writer.Write(v);
    public void Write(ZPackage v) { byte[] a = v.GetArray(); _writer.Write(a.Length); _writer.Write(a); }
    public string ReadString() => _reader.ReadString();
    public int ReadInt() => _reader.ReadInt32();
    public ZPackage ReadPackage() => new ZPackage(_reader.ReadBytes(_reader.ReadInt32()));
    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>One TCP connection; a reader thread queues whole packages until the main loop takes them.</summary>
public class ZSocket
{
    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly ConcurrentQueue<ZPackage> _received = new ConcurrentQueue<ZPackage>();
    volatile bool _open = true;
    string _hostName;

    /// <summary>A client passes its platform ID (such as Steam_7656...), the server reads it as the host name.</summary>
    public ZSocket(TcpClient client, string hostName = null)
    {
        _client = client;
        _stream = client.GetStream();
        if (hostName != null) { _hostName = "127.0.0.1"; var p = new ZPackage(); p.Write(hostName); Send(p); }
        new Thread(Read) { IsBackground = true }.Start();
    }

    void Read()
    {
        try
        {
            var r = new BinaryReader(_stream);
            while (true)
            {
                var p = new ZPackage(r.ReadBytes(r.ReadInt32()));
                if (_hostName == null) _hostName = p.ReadString();
                else _received.Enqueue(p);
            }
        }
        catch { }
        _open = false;
    }

    public string GetHostName() => _hostName;
    public bool IsConnected() => _open || !_received.IsEmpty;
    public ZPackage Recv() => _received.TryDequeue(out ZPackage p) ? p : null;

    public void Send(ZPackage pkg)
    {
        byte[] a = pkg.GetArray();
        try { lock (_stream) { _stream.Write(BitConverter.GetBytes(a.Length)); _stream.Write(a); } }
        catch { _open = false; }
    }

    public void Close() { _open = false; _client.Close(); }
}

public class ZRpc
{
    readonly ZSocket _socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> _methods = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public ZRpc(ZSocket socket) { _socket = socket; }
    public ZSocket GetSocket() => _socket;

    public void Register(string name, Action<ZRpc> f) => _methods[name] = (rpc, p) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => _methods[name] = (rpc, p) => f(rpc, (T)Read(p, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var p = new ZPackage();
        // The method name is written as a plain string, and handlers are looked up by that string.
        // Valheim's ZRpc writes a stable hash of the name instead and keys its handlers by that
        // hash.
        p.Write(method);
        foreach (object o in parameters)
            switch (o)
            {
                case ZPackage z: p.Write(z); break;
                case int i: p.Write(i); break;
                default: p.Write(o.ToString()); break;
            }
        _socket.Send(p);
    }

    static object Read(ZPackage p, Type t)
        => t == typeof(ZPackage) ? p.ReadPackage() : t == typeof(int) ? (object)p.ReadInt() : p.ReadString();

    /// <summary>Runs the handlers of every package received so far.</summary>
    public void Update()
    {
        for (ZPackage p = _socket.Recv(); p != null; p = _socket.Recv())
        {
            string name = p.ReadString();
            if (_methods.TryGetValue(name, out var f)) f(this, p);
            else Console.WriteLine("[ZRpc] no handler for " + name);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public ZNetPeer(ZSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
}

public class ZNet
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }
    public const string GameVersion = "0.221.4";

    public static ZNet instance { get; private set; }
    static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The IDs of adminlist.txt in the server's save folder.</summary>
    public readonly List<string> m_adminList = new List<string>();
    readonly bool m_isServer;
    TcpListener m_listener;

    public ZNet(bool server, string saveFolder)
    {
        instance = this;
        m_isServer = server;
        string admins = Path.Combine(saveFolder, "adminlist.txt");
        if (File.Exists(admins))
            m_adminList.AddRange(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")));
    }

    public bool IsServer() => m_isServer;

    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public void Connect(string host, int port, string hostName)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        TcpClient c;
        try { c = new TcpClient(host, port); }
        catch { m_connectionStatus = ConnectionStatus.ErrorConnectFailed; return; }
        OnNewConnection(new ZNetPeer(new ZSocket(c, hostName)));
    }

    void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Invoke("ClientHandshake");
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        }
    }

    void RPC_ClientHandshake(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GameVersion);
        rpc.Invoke("PeerInfo", pkg);
    }

    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (!m_isServer) { m_connectionStatus = ConnectionStatus.Connected; return; }
        ZNetPeer peer = GetPeer(rpc);
        string version = pkg.ReadString();
        if (version != GameVersion)
        {
            rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
            Disconnect(peer);
            return;
        }
        Console.WriteLine("[ZNet] " + peer.m_socket.GetHostName() + " joined");
        var answer = new ZPackage();
        answer.Write(GameVersion);
        rpc.Invoke("PeerInfo", answer);
    }

    void RPC_Error(ZRpc rpc, int error) => m_connectionStatus = (ConnectionStatus)error;
    void RPC_Disconnect(ZRpc rpc) => Disconnect(GetPeer(rpc));

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (!m_isServer && m_connectionStatus == ConnectionStatus.Connecting) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    /// <summary>One frame: takes new connections, runs received RPCs, drops closed peers.</summary>
    public void Update()
    {
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient())));
        foreach (ZNetPeer p in m_peers.ToList())
        {
            p.m_rpc.Update();
            if (!p.m_socket.IsConnected()) Disconnect(p);
        }
    }
}
