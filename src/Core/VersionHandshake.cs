using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Client and server tell each other the mod's version when they connect. A server refuses a
    /// client whose version differs or that sends none; a client turns the mod on only once its
    /// server has sent the same version. A server, or a single-player world, is on at once.
    /// </summary>
    internal static class VersionHandshake
    {
        private static ModInfo _mod;
        private static SyncedConfig _synced;
        // Peers that sent the same version, on a server.
        private static readonly HashSet<ZNetPeer> Matched = new HashSet<ZNetPeer>();
        // The session whose server sent the same version, on a client.
        private static ZNet _matchedServer;

        public static Type[] PatchClasses => new[] { typeof(Connection), typeof(PeerInfo) };

        private static string RpcName => _mod.RpcName("Version");

        public static void Init(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
            Matched.Clear();
            _matchedServer = null;
        }

        public static bool SessionActive
        {
            get
            {
                ZNet net = ZNet.instance;
                return net != null && (net.IsServer() || _matchedServer == net);
            }
        }

        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            ZNetPeer peer = net != null ? net.GetPeer(rpc) : null;
            if (peer == null)
            {
                return;
            }
            string version = pkg.ReadString();
            bool same = version == _mod.Version;
            if (net.IsServer())
            {
                if (same)
                {
                    Matched.Add(peer);
                    return;
                }
                Log.Warning("Refused " + Who(peer) + ": it has " + _mod.Name + " " + version + ", this server " + _mod.Version + ".");
                net.Disconnect(peer);
            }
            else if (peer.m_server)
            {
                if (same)
                {
                    _matchedServer = net;
                    Log.Info("The server has " + _mod.Name + " " + version + " too; it is on.");
                }
                else
                {
                    Log.Error("The server has " + _mod.Name + " " + version + ", this client " + _mod.Version + "; it stays off.");
                }
            }
        }

        private static string Who(ZNetPeer peer) => "peer " + peer.m_uid + (peer.m_playerName.Length > 0 ? " (" + peer.m_playerName + ")" : "");

        /// <summary>Each side hears the other's version and sends its own.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class Connection
        {
            private static void Postfix(ZNetPeer peer)
            {
                peer.m_rpc.Register(RpcName, RPC_Version);
                peer.m_rpc.Register(_synced.RpcName, _synced.RPC_Config);
                ZPackage pkg = new ZPackage();
                pkg.Write(_mod.Version);
                peer.m_rpc.Invoke(RpcName, pkg);
            }
        }

        /// <summary>A server lets no client in that has not sent the same version first.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static class PeerInfo
        {
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                ZNetPeer peer = __instance.GetPeer(rpc);
                // A matched peer is let in once; the set keeps only peers still in the handshake.
                if (!__instance.IsServer() || peer == null || Matched.Remove(peer))
                {
                    return true;
                }
                Log.Warning("Refused " + Who(peer) + ": it did not send its " + _mod.Name + " version.");
                __instance.Disconnect(peer);
                return false;
            }
        }
    }
}
