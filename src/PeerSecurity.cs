using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// Who sent an RPC: the player id read from the sender's character ZDO, and the
    /// platform user id, empty when unknown.
    /// </summary>
    internal sealed class PeerIdentity
    {
        public long PlayerId;
        public string UserId = "";
    }

    /// <summary>
    /// Checks on the sender of an RPC and on the ground a station stands on.
    /// </summary>
    internal static class PeerChecks
    {
        /// <summary>
        /// Who is on the other end of an RPC. The sender's character comes from the connected
        /// player list; on a server it comes from the sender's own peer, which must be ready.
        /// The player id is then read from that character's ZDO. Null when any of it is missing.
        /// </summary>
        public static PeerIdentity Identify(long sender)
        {
            ZNet net = ZNet.instance;
            // Sender 0 is refused at once.
            if (net == null || ZDOMan.instance == null || sender == 0L)
            {
                return null;
            }

            ZDOID character = ZDOID.None;
            string userId = "";

            // On a client, the player list is the only place the sender's character can come from.
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (!info.m_characterID.IsNone() && info.m_characterID.UserID == sender)
                {
                    character = info.m_characterID;
                    userId = UserIdText(info.m_userInfo.m_id);
                    break;
                }
            }

            // On a server, the peer's own character replaces whatever the list gave. userId from
            // the list is kept. A peer that is not ready gives null even when the list matched.
            if (net.IsServer())
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                {
                    return null;
                }
                character = peer.m_characterID;
            }

            if (character.IsNone())
            {
                return null;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(character);
            if (zdo == null)
            {
                return null;
            }

            long playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
            // 0 means no player id is set. ClaimMatches refuses 0 as well.
            if (playerId == 0L)
            {
                return null;
            }

            return new PeerIdentity { PlayerId = playerId, UserId = userId };
        }

        private static string UserIdText(Splatform.PlatformUserID id)
        {
            // An id that throws while being read gives "" instead of an exception.
            try { return id.IsValid ? id.ToString() : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// True when the sender is a real connected player and not this process talking to
        /// itself. uid 0 is the local session and is never valid here.
        /// </summary>
        public static bool IsConnectedPeer(long uid)
        {
            ZNet net = ZNet.instance;
            // This process's own UID never counts as a connected peer.
            if (net == null || uid == 0L || uid == ZNet.GetUID())
            {
                return false;
            }

            if (net.IsServer())
            {
                ZNetPeer peer = net.GetPeer(uid);
                return peer != null && peer.IsReady();
            }

            // On a client, the server's peer counts even when it is not in the player list.
            ZNetPeer server = net.GetServerPeer();
            if (server != null && server.m_uid == uid)
            {
                return true;
            }
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (!info.m_characterID.IsNone() && info.m_characterID.UserID == uid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the player may use a station at this point. A ward counts only while it is
        /// enabled and covers the point; it permits its creator and its permitted players.
        /// </summary>
        public static bool WardAllows(Vector3 point, long playerId)
        {
            List<WardView> view = new List<WardView>();
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area == null || area.m_nview == null || !area.m_nview.IsValid())
                {
                    continue;
                }

                bool enabled = area.IsEnabled();
                // A disabled ward never covers, so it neither permits nor denies.
                bool covers = enabled && area.IsInside(point, 0f);
                bool permits = covers && ((area.m_piece != null && area.m_piece.GetCreator() == playerId)
                                          || area.IsPermitted(playerId));
                view.Add(new WardView { Enabled = enabled, Covers = covers, Permits = permits });
            }
            return PeerRules.WardAllows(view);
        }
    }

    internal sealed class WardView
    {
        public bool Enabled;
        public bool Covers;
        public bool Permits;
    }

    /// <summary>
    /// The pure decisions behind the peer checks.
    /// </summary>
    internal static class PeerRules
    {
        /// <summary>
        /// One enabled ward that covers the point and permits is enough; otherwise any enabled
        /// ward that covers the point denies. Open when no enabled ward covers the point.
        /// </summary>
        public static bool WardAllows(IEnumerable<WardView> wards)
        {
            // Example: two enabled wards cover the point, one permits and one does not, so the
            // result is true whatever the order. No covering ward at all also gives true.
            bool covered = false;
            foreach (WardView ward in wards)
            {
                if (ward == null || !ward.Enabled || !ward.Covers)
                {
                    continue;
                }
                if (ward.Permits)
                {
                    return true;
                }
                covered = true;
            }
            return !covered;
        }

        /// <summary>
        /// True when the claimed player id is the one derived from the sender and is not zero.
        /// </summary>
        public static bool ClaimMatches(long derivedPlayerId, long claimedPlayerId)
        {
            // Two ids of 0 do not match.
            return derivedPlayerId != 0L && derivedPlayerId == claimedPlayerId;
        }
    }
}
