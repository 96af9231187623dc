using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// One synced setting. A client in a session reads the server's value; everyone else, and a
    /// client that has left, reads the local file.
    /// </summary>
    internal sealed class SyncedEntry<T> : SyncedConfig.IEntry
    {
        private readonly SyncedConfig _config;
        private readonly ConfigEntry<T> _local;
        private T _remote;
        private bool _hasRemote;

        public string Id { get; }

        internal SyncedEntry(SyncedConfig config, string id, ConfigEntry<T> local)
        {
            _config = config;
            Id = id;
            _local = local;
        }

        public T Value => _hasRemote && _config.Following ? _remote : _local.Value;

        public string LocalText => TomlTypeConverter.ConvertToString(_local.Value, typeof(T));
        public string Text => TomlTypeConverter.ConvertToString(Value, typeof(T));

        public void Take(string text)
        {
            _remote = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            _hasRemote = true;
        }

        public void Drop() => _hasRemote = false;
    }

    /// <summary>
    /// Settings the server decides for everyone in its world. The server sends its values to each
    /// client when it joins and to all of them when one changes; the values travel on the peer's
    /// own RPC channel, which VersionHandshake registers on each connection.
    /// </summary>
    internal sealed class SyncedConfig
    {
        internal interface IEntry
        {
            string Id { get; }
            string LocalText { get; }
            string Text { get; }
            void Take(string text);
            void Drop();
        }

        private readonly ModInfo _mod;
        private readonly ConfigFile _file;
        private readonly List<IEntry> _entries = new List<IEntry>();
        private readonly HashSet<ZNetPeer> _sent = new HashSet<ZNetPeer>();
        private ZNet _server;
        private ZNet _sentFor;
        private string _localSent;
        private string _seen;

        /// <summary>Raised from Tick whenever the values in use change.</summary>
        public event Action Changed;

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            _mod = mod;
            _file = file;
        }

        public string RpcName => _mod.RpcName("Config");

        /// <summary>True while this process is a client that holds its server's values.</summary>
        internal bool Following => _server != null && _server == ZNet.instance && !_server.IsServer();

        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueBase acceptable = null)
        {
            ConfigEntry<T> local = _file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptable));
            SyncedEntry<T> entry = new SyncedEntry<T>(this, section + "." + key, local);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Called every frame. A server sends its values to peers that have not had them, or to
        /// all when one changed; anyone raises Changed when the values in use changed.
        /// </summary>
        public void Tick(float time)
        {
            ZNet net = ZNet.instance;
            if (_server != null && !Following)
            {
                // The session this client followed is over: back to its own file.
                _server = null;
                _entries.ForEach(e => e.Drop());
            }

            // One snapshot a frame: on a server the values in use are its own file's.
            string seen = Snapshot(e => e.Text);
            if (net != null && net.IsServer())
            {
                if (_sentFor != net || seen != _localSent)
                {
                    _sent.Clear();
                    _sentFor = net;
                    _localSent = seen;
                }
                // Peers that left are forgotten.
                _sent.IntersectWith(net.GetPeers());
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (peer.IsReady() && _sent.Add(peer))
                    {
                        peer.m_rpc.Invoke(RpcName, Package());
                    }
                }
            }

            if (_seen != null && seen != _seen)
            {
                Changed?.Invoke();
            }
            _seen = seen;
        }

        private ZPackage Package()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (IEntry entry in _entries)
            {
                pkg.Write(entry.Id);
                pkg.Write(entry.LocalText);
            }
            return pkg;
        }

        /// <summary>A client takes the values its server sent. Only the server's peer is heard.</summary>
        internal void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            ZNetPeer peer = net != null ? net.GetPeer(rpc) : null;
            if (peer == null || !peer.m_server || net.IsServer())
            {
                Log.Warning("Ignored synced settings from a peer that is not the server.");
                return;
            }
            Dictionary<string, IEntry> byId = new Dictionary<string, IEntry>();
            _entries.ForEach(e => byId[e.Id] = e);
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string id = pkg.ReadString();
                string text = pkg.ReadString();
                try
                {
                    if (byId.TryGetValue(id, out IEntry entry)) entry.Take(text);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
                {
                    Log.Warning("The server's value '" + text + "' for " + id + " could not be read; the local one is used.");
                }
            }
            _server = net;
            Log.Info("Using the server's settings.");
        }

        private string Snapshot(Func<IEntry, string> text)
        {
            StringBuilder all = new StringBuilder();
            _entries.ForEach(e => all.Append(e.Id).Append('=').Append(text(e)).Append('\n'));
            return all.ToString();
        }
    }
}
