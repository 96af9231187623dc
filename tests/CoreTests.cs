/*
 * Tests the version handshake, the server-to-client settings sync and the all-or-nothing patch
 * groups by driving fake peers through the game's networking types. Peer registers a peer with
 * ZNet, and Send packs strings and ZDOIDs into a package and delivers it on that peer's RPC as if
 * it had arrived. Version and PeerInfo build the two messages a joining peer sends. The sync tests
 * count what the server sent back by filtering the peer's recorded Sent calls, and they step the
 * engine between actions so sending and applying can happen. ServerValuesThenClient captures a
 * server's package, then starts a client world so that package can be replayed against a different
 * local value.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    public sealed class CoreTests : Host
    {
        /// <summary>
        /// Connects the peer to ZNet.instance before returning it, so the handshake code finds it
        /// among the connected peers; server marks it as the client's server connection, which is
        /// how the client tests tell the server from other peers.
        /// </summary>
        private static ZNetPeer Peer(long uid, bool server = false)
        {
            ZNetPeer peer = new ZNetPeer { m_uid = uid, m_server = server };
            ZNet.instance.Connect(peer);
            return peer;
        }

        /// <summary>
        /// Values are written in argument order, which must match the order the receiving handler
        /// reads them. Any value that is not a string is cast to ZDOID.
        /// </summary>
        internal static void Send(ZNetPeer peer, string name, params object[] values)
        {
            ZPackage pkg = new ZPackage();
            foreach (object v in values)
            {
                if (v is string s) pkg.Write(s); else pkg.Write((ZDOID)v);
            }
            peer.m_rpc.Deliver(name, pkg);
        }

        /// <summary>
        /// The version goes out under the mod-prefixed RPC name, and the server answers under the
        /// same name.
        /// </summary>
        internal static void Version(ZNetPeer peer, string version) => Send(peer, Plugin.Mod.RpcName("Version"), version);

        /// <summary>
        /// Carries the character's ZDOID and then a name. The refusal tests show the server decides
        /// when PeerInfo arrives, so a version must come before it.
        /// </summary>
        internal static void PeerInfo(ZNetPeer peer, ZDOID character) => Send(peer, "PeerInfo", character, "Bob");

        /// <summary>
        /// Finds the loaded plugin through the chainloader and returns its Automation/TickSeconds
        /// entry. Setting Value on it is how the tests change the local config at run time, and the
        /// assert fails the test if the entry is missing.
        /// </summary>
        private static ConfigEntry<int> LocalTickSeconds()
        {
            BaseUnityPlugin plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["com.garletor.peldebex.stoker"].Instance;
            Assert.True(plugin.Config.TryGetEntry("Automation", "TickSeconds", out ConfigEntry<int> entry));
            return entry;
        }

        /// <summary>
        /// Every package sent to this peer on the synced-settings RPC, in send order; the array
        /// length is the number of times values went out.
        /// </summary>
        private static ZPackage[] Configs(ZNetPeer peer) =>
            peer.m_rpc.Sent.Where(c => c.Method == Plugin.Synced.RpcName).Select(c => c.Package).ToArray();

        [Fact]
        public void ServerLetsInAPeerWithTheSameVersion()
        {
            Boot();
            ZNetPeer peer = Peer(200);

            Version(peer, "1.0.0");
            PeerInfo(peer, new ZDOID(200, 1));

            Assert.True(peer.IsReady());
            // The server replies with its own version exactly once. A new ZPackage is built over
            // the sent bytes so the string is read from the start.
            SentCall mine = Assert.Single(peer.m_rpc.Sent, c => c.Method == Plugin.Mod.RpcName("Version"));
            Assert.Equal("1.0.0", new ZPackage(mine.Package.GetArray()).ReadString());
        }

        [Theory]
        [InlineData("0.9.0", "Refused peer 200: it has PeldeBex Stoker 0.9.0, this server 1.0.0.")]
        [InlineData(null, "Refused peer 200: it did not send its PeldeBex Stoker version.")]
        public void ServerRefusesAnotherVersionOrNone(string version, string line)
        {
            Boot();
            ZNetPeer peer = Peer(200);

            // In the null case PeerInfo arrives with no version before it. The peer is removed
            // from GetPeers, not just left unready.
            if (version != null) Version(peer, version);
            PeerInfo(peer, new ZDOID(200, 1));

            Assert.False(peer.IsReady());
            Assert.DoesNotContain(peer, ZNet.instance.GetPeers());
            Assert.True(Logged(line));
        }

        [Theory]
        [InlineData(true, "1.0.0", true)]
        [InlineData(true, "2.0.0", false)]
        [InlineData(false, "1.0.0", false)]
        public void ClientTurnsOnOnlyWhenItsServerHasTheSameVersion(bool fromServer, string version, bool on)
        {
            // Boot(false) starts this process as a client, and SessionActive must be off
            // beforehand so the test sees the handshake turn it on.
            Boot(false);
            ZNetPeer peer = Peer(1, fromServer);
            Assert.False(VersionHandshake.SessionActive);

            // Only a matching 1.0.0 from the server peer turns on both the session and automation.
            // A version from a non-server peer is ignored without the mismatch log, which only the
            // 2.0.0 row expects.
            Version(peer, version);

            Assert.Equal(on, VersionHandshake.SessionActive);
            Assert.Equal(on, StationAutomation.FeatureOn);
            Assert.Equal(version == "2.0.0", Logged("The server has PeldeBex Stoker 2.0.0, this client 1.0.0; it stays off."));
        }

        [Fact]
        public void ServerSendsItsValuesToAReadyPeerOnceAndAgainOnAChange()
        {
            Boot("[Automation]", "TickSeconds = 7");
            ZNetPeer peer = Peer(200);
            Version(peer, "1.0.0");
            // A version alone does not make the peer ready, so no values are sent before PeerInfo.
            Engine.Step();
            Assert.Empty(Configs(peer));
            PeerInfo(peer, new ZDOID(200, 1));
            int changed = 0;
            // Changed counts local applications of values; sending them out must not raise it.
            Plugin.Synced.Changed += () => changed++;

            // Two steps without a change still give one package, so values go to a ready peer
            // once, not once per frame.
            Engine.Step();
            Engine.Step();
            Assert.Single(Configs(peer));
            Assert.Equal(0, changed);

            // A run-time change to the local entry causes a second send on the next step, raises
            // Changed once and shows through Plugin.Cfg as 9.
            LocalTickSeconds().Value = 9;
            Engine.Step();

            Assert.Equal(2, Configs(peer).Length);
            Assert.Equal(1, changed);
            Assert.Equal(9, Plugin.Cfg.TickSeconds.Value);
        }

        /// <summary>What a server with TickSeconds 7 sends; then this process leaves it and joins
        /// another world as a client whose own file says 3.</summary>
        private ZPackage ServerValuesThenClient()
        {
            Boot("[Automation]", "TickSeconds = 7");
            ZNetPeer peer = Peer(200);
            Version(peer, "1.0.0");
            PeerInfo(peer, new ZDOID(200, 1));
            Engine.Step();
            ZPackage sent = Assert.Single(Configs(peer));
            // The local value is set to 3 after the package holding 7 is captured. Destroying ZNet
            // ends the server, and the client world started next reads 3.
            LocalTickSeconds().Value = 3;
            Object.Destroy(ZNet.instance.gameObject);
            Engine.Step();
            Player = World.Start(false);
            Engine.Step();
            return sent;
        }

        [Fact]
        public void ClientFollowsItsServerUntilItLeaves()
        {
            ZPackage values = ServerValuesThenClient();
            int changed = 0;
            Plugin.Synced.Changed += () => changed++;
            ZNetPeer server = Peer(1, true);

            Assert.True(server.m_rpc.Deliver(Plugin.Synced.RpcName, values));
            // Applying the server's package switches TickSeconds to 7 and raises Changed once.
            Engine.Step();
            Assert.Equal(7, Plugin.Cfg.TickSeconds.Value);
            Assert.Equal(1, changed);

            // Leaving the server restores the local 3 and raises Changed a second time.
            Object.Destroy(ZNet.instance.gameObject);
            Engine.Step();
            Assert.Equal(3, Plugin.Cfg.TickSeconds.Value);
            Assert.Equal(2, changed);
        }

        [Fact]
        public void ClientIgnoresValuesFromAPeerThatIsNotTheServer()
        {
            ZPackage values = ServerValuesThenClient();
            // A server peer is connected, but the package comes from peer 2, so the local 3 must
            // stay and the refusal is logged.
            Peer(1, true);
            ZNetPeer other = Peer(2);

            other.m_rpc.Deliver(Plugin.Synced.RpcName, values);
            Engine.Step();

            Assert.Equal(3, Plugin.Cfg.TickSeconds.Value);
            Assert.True(Logged("Ignored synced settings from a peer that is not the server."));
        }

        public static class Probe
        {
            /// <summary>
            /// NoInlining keeps Value a real call, so a Harmony postfix on it takes effect when the
            /// test calls it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Value() => 1;
        }

        [HarmonyPatch(typeof(Probe), nameof(Probe.Value))]
        private static class GoodPatch
        {
            /// <summary>
            /// On its own, this postfix would make Probe.Value return 2.
            /// </summary>
            private static void Postfix(ref int __result) => __result = 2;
        }

        /// <summary>
        /// Targets a method Probe does not have, so patching this class fails.
        /// </summary>
        [HarmonyPatch(typeof(Probe), "Missing")]
        private static class BadPatch
        {
            private static void Postfix() { }
        }

        [Fact]
        public void PatchGroupWithAFailingClassUndoesItsPatches()
        {
            Boot();

            // Both classes form one group. Because BadPatch fails, the group reports not applied
            // and Value returns 1 again, which shows GoodPatch's postfix is not left in place.
            PatchGroup group = PatchGroup.Apply(Plugin.Mod, "probe", typeof(GoodPatch), typeof(BadPatch));

            Assert.False(group.Applied);
            Assert.Equal(1, Probe.Value());
            Assert.True(Logged("Could not patch BadPatch for probe, so none of it is on: "));
        }
    }
}
