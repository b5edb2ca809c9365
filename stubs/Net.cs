// Stand-in for the game's networking (global namespace): packages that really serialise what is
// written, routed calls that are kept and recorded so a test or the example can carry them to the
// other side, and the session that knows its peers. There is no transport; it is not the game's
// code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(bool v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v); }
    public bool ReadBool() => reader.ReadBoolean();
    public long ReadLong() => reader.ReadInt64();

    /// <summary>The bytes written, for carrying to the other side.</summary>
    public byte[] GetArray() => stream.ToArray();

    /// <summary>Reading starts again from the first byte.</summary>
    public void SetPos(int pos) { stream.Position = pos; }
}

public class ZRpc
{
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public class Call
    {
        public long Target;
        public string Method;
        public object[] Parameters;
    }

    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    /// <summary>Every routed call made on this side, in order.</summary>
    public readonly List<Call> Sent = new List<Call>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        handlers[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Sent.Add(new Call { Target = targetPeerID, Method = methodName, Parameters = parameters });
    }

    /// <summary>Hands a call carried from the other side to this side's handler.</summary>
    public bool Receive(long sender, string methodName, ZPackage pkg)
    {
        if (!handlers.TryGetValue(methodName, out Action<long, ZPackage> h)) return false;
        h(sender, pkg);
        return true;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZNetPeer m_serverPeer;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_serverPeer;

    /// <summary>A peer introduces itself with its uid: the server adds it to its peers; a client
    /// takes it as its server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = new ZNetPeer { m_uid = pkg.ReadLong(), m_rpc = rpc };
        m_peers.Add(peer);
        if (!m_isServer) m_serverPeer = peer;
    }

    /// <summary>What the host does when a peer's introduction arrives.</summary>
    public void PeerJoined(ZRpc rpc, long uid)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(uid);
        pkg.SetPos(0);
        RPC_PeerInfo(rpc, pkg);
    }
}
