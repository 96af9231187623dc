// Stand-in for the game's network layer, which can't be had here: synced objects (ZDO) with
// their values and owner, a package that really serialises, and RPCs delivered in memory. A call
// to another peer is kept in Sent for the host to hand on; Deliver brings in a call from a given
// sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        private readonly string _id;
        public PlatformUserID(string id) { _id = id; }
        public bool IsValid => !string.IsNullOrEmpty(_id);
        public override string ToString() => _id ?? "";
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The keys of the values the game keeps in a ZDO.</summary>
public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
    public static readonly string s_queued = "queued";
    public static readonly string s_spawnOre = "spawnOre";
    public static readonly string s_spawnAmount = "spawnAmount";
    public static readonly string s_fuel = "fuel";
    public static readonly string s_cheatedQueued = "cheatedQueued";
    public static readonly string s_cheated = "cheated";
    public static readonly string s_enabled = "enabled";
    public static readonly string s_items = "items";
    public static readonly string s_bakeTimer = "bakeTimer";
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private long _owner;

    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, long owner)
    {
        m_uid = id;
        _owner = owner;
    }

    private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) && v is T t ? t : fallback;

    public int GetInt(string key, int fallback = 0) => Get(key, fallback);
    public long GetLong(string key, long fallback = 0L) => Get(key, fallback);
    public float GetFloat(string key, float fallback = 0f) => Get(key, fallback);
    public string GetString(string key, string fallback = "") => Get(key, fallback);
    public bool GetBool(string key, bool fallback = false) => Get(key, fallback);
    public byte[] GetByteArray(string key) => Get<byte[]>(key, null);

    private void SetValue(string key, object value)
    {
        _values[key] = value;
        DataRevision++;
    }

    public void Set(string key, int value) => SetValue(key, value);
    public void Set(string key, long value) => SetValue(key, value);
    public void Set(string key, float value) => SetValue(key, value);
    public void Set(string key, string value) => SetValue(key, value);
    public void Set(string key, bool value) => SetValue(key, value);
    public void Set(string key, byte[] value) => SetValue(key, value);

    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool HasOwner() => _owner != 0L;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _next;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, ++_next), s_sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public sealed class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public byte[] GetArray() => _stream.ToArray();
    public void SetPos(int pos) => _stream.Position = pos;

    public void Write(byte value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? "");
    public void Write(ZDOID value)
    {
        _writer.Write(value.UserID);
        _writer.Write(value.ID);
    }

    public byte ReadByte() => _reader.ReadByte();
    public bool ReadBool() => _reader.ReadBoolean();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
}

/// <summary>A call kept for the host to hand on.</summary>
public sealed class SentCall
{
    public long Target;
    public string Method;
    public ZPackage Package;
}

/// <summary>Calls routed to any peer by its uid.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    public readonly List<SentCall> Sent = new List<SentCall>();

    public ZRoutedRpc(bool server) { }

    /// <summary>
    /// The package itself is cast to T, so only a T of ZPackage works, and any other T throws
    /// InvalidCastException when the call is delivered. The game's routed RPC reads a T from the
    /// package instead.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) => _handlers[name] = (sender, pkg) => handler(sender, (T)(object)pkg);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        // Only the first parameter is used, and it must be a ZPackage. The rest are dropped,
        // whereas the game serialises every parameter.
        ZPackage pkg = (ZPackage)parameters[0];
        if (target == ZDOMan.GetSessionID()) Deliver(target, method, pkg);
        else Sent.Add(new SentCall { Target = target, Method = method, Package = pkg });
    }

    /// <summary>Host: runs a call as if the peer with this uid had sent it.</summary>
    public void Deliver(long sender, string method, ZPackage pkg)
    {
        if (_handlers.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(pkg.GetArray()));
    }
}

/// <summary>The RPC channel to one connected peer.</summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public readonly List<SentCall> Sent = new List<SentCall>();

    public void Register(string name, Action<ZRpc, ZPackage> handler) => _handlers[name] = handler;

    public void Invoke(string method, ZPackage pkg) => Sent.Add(new SentCall { Method = method, Package = pkg });

    /// <summary>Host: runs a call as if the peer on the other end had sent it.</summary>
    public bool Deliver(string method, ZPackage pkg)
    {
        if (!_handlers.TryGetValue(method, out Action<ZRpc, ZPackage> handler)) return false;
        handler(this, new ZPackage(pkg.GetArray()));
        return true;
    }
}

public sealed class ZNetPeer
{
    public readonly ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public struct UserInfo
    {
        public Splatform.PlatformUserID m_id;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
    }

    public static ZNet instance;
    /// <summary>Host: whether the next world this process starts is a server.</summary>
    public static bool s_startAsServer = true;

    private bool _server;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake()
    {
        instance = this;
        _server = s_startAsServer;
        ZRoutedRpc.instance = new ZRoutedRpc(_server);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => _server;
    public static long GetUID() => ZDOMan.GetSessionID();
    public List<PlayerInfo> GetPlayerList() => m_players;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => _server ? null : m_peers.FirstOrDefault(p => p.m_server);
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>Host: a peer has connected.</summary>
    public void Connect(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>The peer's character and name; after it the peer is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_playerName = pkg.ReadString();
        peer.m_ready = true;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_ready = false;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance?.m_instances.Add(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.m_instances.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
}
