/*
 * Tests how a change to a station's rules or auto-feed reaches the owner of the station's ZDO, and
 * how that owner checks it. A non-owner only sends SetAuto and SetRules as routed RPCs and writes
 * nothing locally. Owner makes this process a server owning a smelter with peer 200 joined, so
 * SetRules and SetAuto can build requests by hand and deliver them as if from any sender. The
 * panel tests send from a non-owner and then watch for the stored value or for a timeout.
 */
using System.Linq;
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    public sealed class OwnerTests : Host
    {
        /// <summary>
        /// Peer is the joined peer's uid, and PeerPlayer is the player ID on that peer's character
        /// ZDO, which the owner compares with the player ID a request claims.
        /// </summary>
        private const long Peer = 200, PeerPlayer = 2002;
        private Smelter _smelter;
        private ZDO _zdo;

        private static string Rules => Plugin.Mod.ZdoKey("Rules");

        /// <summary>This process is the server and owns a smelter; peer 200, player 2002, is in.</summary>
        private void Owner(params string[] settings)
        {
            Boot(settings);
            _smelter = World.Smelter(Vector3.zero);
            _zdo = Station.Of(_smelter).Zdo;
            // PeerInfo points at this character ZDO, so the server can learn the peer's own player
            // ID (2002), as the wrong-player row's message shows.
            ZDO character = ZDOMan.instance.CreateNewZDO();
            character.Set(ZDOVars.s_playerID, PeerPlayer);
            ZNetPeer peer = new ZNetPeer { m_uid = Peer };
            ZNet.instance.Connect(peer);
            CoreTests.Version(peer, "1.0.0");
            CoreTests.PeerInfo(peer, character.m_uid);
        }

        /// <summary>
        /// Request layout is a leading byte 1, the station ZDOID, the claimed player ID, the text
        /// the sender started from and the new text. The reader depends on this order.
        /// </summary>
        private void SetRules(long sender, long player, string baseText, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)1);
            pkg.Write(_zdo.m_uid);
            pkg.Write(player);
            pkg.Write(baseText);
            pkg.Write(text);
            ZRoutedRpc.instance.Deliver(sender, Plugin.Mod.RpcName("SetRules"), pkg);
        }

        /// <summary>
        /// SetAuto puts the flag before the player ID, unlike SetRules.
        /// </summary>
        private void SetAuto(long sender, long player, bool on)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)1);
            pkg.Write(_zdo.m_uid);
            pkg.Write(on);
            pkg.Write(player);
            ZRoutedRpc.instance.Deliver(sender, Plugin.Mod.RpcName("SetAuto"), pkg);
        }

        [Fact]
        public void NotTheOwnerSendsTheChangesToTheOwner()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            ZDO zdo = Station.Of(smelter).Zdo;
            // Giving the ZDO to peer 200 makes this process a non-owner.
            zdo.SetOwner(Peer);

            // Alt-use has already sent SetAuto, and SetRules returns Sent instead of applying, so
            // two calls go to peer 200 in that order.
            Assert.True(AltUse(smelter));
            Assert.Equal(AutoResult.Sent, StationAutomation.SetRules(Player, Station.Of(smelter), "", "keep=Coal:5", false, out _));

            // Method names are compared with the mod guid and its one-character separator
            // stripped.
            Assert.Equal(new[] { ("SetAuto", Peer), ("SetRules", Peer) },
                ZRoutedRpc.instance.Sent.Select(c => (c.Method.Substring(Plugin.Mod.Guid.Length + 1), c.Target)));
            ZPackage auto = new ZPackage(ZRoutedRpc.instance.Sent[0].Package.GetArray());
            ZPackage rules = new ZPackage(ZRoutedRpc.instance.Sent[1].Package.GetArray());
            Assert.Equal((1, zdo.m_uid, true, World.LocalPlayerId), (auto.ReadByte(), auto.ReadZDOID(), auto.ReadBool(), auto.ReadLong()));
            Assert.Equal((1, zdo.m_uid, World.LocalPlayerId, "", "keep=Coal:5"),
                (rules.ReadByte(), rules.ReadZDOID(), rules.ReadLong(), rules.ReadString(), rules.ReadString()));
            // Nothing is written locally: Auto reads as the -1 default and the rules as empty.
            Assert.Equal(-1, zdo.GetInt(Plugin.Mod.ZdoKey("Auto"), -1));
            Assert.Equal("", zdo.GetString(Rules));
        }

        [Fact]
        public void OwnerAppliesAGoodRequest()
        {
            Owner();

            // The empty base text matches the empty stored text, and the sender and player are the
            // joined peer's own, so both requests are applied.
            SetRules(Peer, PeerPlayer, "", "keep=Coal:5");
            SetAuto(Peer, PeerPlayer, true);

            Assert.Equal("keep=Coal:5", _zdo.GetString(Rules));
            Assert.True(StationAutomation.IsAuto(Station.Of(_smelter)));
        }

        [Theory]
        [InlineData(300, PeerPlayer, "", "keep=Coal:5", false, "sender 300 is not a connected peer")]
        [InlineData(Peer, World.LocalPlayerId, "", "keep=Coal:5", false, "the player ID 1001 is not the sender's own (2002)")]
        [InlineData(Peer, PeerPlayer, "", "keep=Coal:5", true, ": NoAccess.")]
        [InlineData(Peer, PeerPlayer, "never=Coal", "keep=Coal:5", false, ": Stale.")]
        [InlineData(Peer, PeerPlayer, "", "keep=Gold:5", false, ": Invalid (this station does not take Gold).")]
        public void OwnerRefusesABadRulesRequest(long sender, long player, string baseText, string text, bool ward, string line)
        {
            // Each row breaks one check: an unknown sender, a player ID that is not the sender's,
            // a ward of player 3003 that the sender cannot use, a base text that no longer matches
            // what is stored, or an item the smelter does not take. DebugLogging makes the refusal
            // reason appear in the log.
            Owner("[General]", "DebugLogging = true");
            if (ward) World.Ward(Vector3.zero, 3003);

            SetRules(sender, player, baseText, text);

            Assert.Equal("", _zdo.GetString(Rules));
            Assert.True(Logged(line));
        }

        [Fact]
        public void OwnerRefusesAutoFeedFromOutsideTheWard()
        {
            Owner("[General]", "DebugLogging = true");
            // The ward check applies to auto-feed as well as to rules.
            World.Ward(Vector3.zero, 3003);

            SetAuto(Peer, PeerPlayer, true);

            Assert.False(StationAutomation.IsAuto(Station.Of(_smelter)));
            Assert.True(Logged("(player 2002): NoAccess."));
        }

        /// <summary>Opens the panel on a smelter owned by peer 200 and saves keep Coal 5 from it.</summary>
        private ZDO SendFromPanel()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            ZDO zdo = Station.Of(smelter).Zdo;
            zdo.SetOwner(Peer);
            // Hovers the ore switch, opens the panel, types 5 into keep:Coal and presses Return.
            // The extra steps let the panel save and send to peer 200.
            Player.m_hovering = smelter.m_addOreSwitch.gameObject;
            ZInput.Press(KeyCode.BackQuote);
            Engine.Step();
            Engine.Type("keep:Coal", "5");
            Engine.Key(KeyCode.Return);
            Engine.Step();
            Engine.Step();
            return zdo;
        }

        [Fact]
        public void PanelReportsAChangeTheOwnerDidNotTake()
        {
            SendFromPanel();
            Assert.True(Shows("Sent to the station's owner."));

            // Still waiting at 4.5 s but given up by 5.5 s, so the panel stops waiting for the
            // owner somewhere between the two.
            Engine.Run(4.5f);
            Assert.True(Shows("Sent to the station's owner."));

            Engine.Run(1f);
            Assert.True(Shows("The station's owner did not take the change. Nothing was saved."));
        }

        [Theory]
        [InlineData("keep=Coal:5", "Saved.")]
        [InlineData("never=Coal", "These rules were changed by someone else while the panel was open. Reloaded; nothing of yours was saved.")]
        public void PanelReportsWhatTheOwnerStored(string stored, string status)
        {
            ZDO zdo = SendFromPanel();

            // Stands for the owner's write. If the stored text equals what was sent the panel
            // reports Saved, otherwise it reports a change by someone else; in both cases it
            // reloads the stored text.
            zdo.Set(Rules, stored);
            Engine.Step();

            Assert.Equal(status, RulesPanel.Status);
            Assert.Equal(stored, RulesPanel.OpenedText);
        }
    }
}
