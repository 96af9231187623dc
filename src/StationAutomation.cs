/*
 * Decides whether automatic feeding may run at a station, ticks each owned and switched-on station
 * on a timer, and on each tick moves at most one input item and one fuel item out of chests, as
 * AutomationPlanner picks them under the world and station rules from RuleResolver. Chests come
 * from ZoneStorageLink zone lookups when those succeed, or else from a range search over
 * ContainerRegistry. Each station's chest set is cached for a few seconds, and LiveGate checks
 * each chest again before use. The on/off switch and the rule text live in the station's ZDO:
 * non-owners send a routed RPC to the owner, which repeats every check before writing. StoreOutput
 * runs the reverse path and divides a smelter's finished output among the chests. Static
 * dictionaries shared by all stations hold tick times, idle reasons, cached chests and parsed
 * rules.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Stoker
{
    // Feeds input and fuel into player stations from nearby or zone chests,
    // and stores finished output back into them.
    internal static class StationAutomation
    {
        // Status text shown in the hover UI. Never translated.
        public const string OnText = "Auto feed: on";
        public const string OffText = "Auto feed: off";
        /// <summary>
        /// StateText shows this in place of the on/off text whenever Allowed reports StandDown.
        /// </summary>
        public const string StandDownText = "Auto feed: run by Zone Storage 0.3";

        /// <summary>
        /// The first byte of every RPC payload built here. Receivers drop any request whose first
        /// byte differs, so changing it makes peers on different values ignore each other's
        /// requests.
        /// </summary>
        private const byte Protocol = 1;
        /// <summary>
        /// How long CandidatesFor reuses a station's chest set. A set built at 10.0 s is reused at
        /// 13.9 s, and a new search runs at 14.0 s.
        /// </summary>
        private const float CandidateSeconds = 4f;

        private static string _autoKey;
        private static string _rulesKey;
        /// <summary>
        /// Starts at -1, and the compared texts start null while World never compares a null text,
        /// so the first World call always sees a change and parses.
        /// </summary>
        private static int _keepInChest = -1;
        /// <summary>
        /// The last parsed world rules. World replaces the whole object on a change and never edits
        /// it in place.
        /// </summary>
        private static WorldRules _world = new WorldRules();
        /// <summary>
        /// Keys of problems already warned about, so a bad setting or station text is logged once.
        /// Register does not clear it, so it grows by one entry per distinct problem.
        /// </summary>
        private static readonly HashSet<string> LoggedProblems = new HashSet<string>();
        /// <summary>
        /// Keyed by the raw stored text, so stations holding identical rules share one parse.
        /// RulesOf empties it once it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<string, StationRules> ParsedStation = new Dictionary<string, StationRules>();
        /// <summary>
        /// The config texts World last parsed, kept to detect a change.
        /// </summary>
        private static string _neverText, _keepText, _stopText;
        /// <summary>
        /// Time.time of the last Purge run. Starting at 0, the first purge waits until 60 s of game
        /// time have passed.
        /// </summary>
        private static float _lastPurge;

        // When each station last ticked, in game seconds.
        private static readonly Dictionary<Component, float> LastTick = new Dictionary<Component, float>();
        // Why the last tick moved nothing, for the status line. Absent means
        // the last tick moved something.
        private static readonly Dictionary<Component, string> LastWhy = new Dictionary<Component, string>();
        // Readable chest piles per station, with when each was looked up.
        private static readonly Dictionary<Component, Candidates> Cache = new Dictionary<Component, Candidates>();
        /// <summary>
        /// Scratch lists that ZoneStorageLink.TryStorageAt fills with matching indexes: chest i
        /// belongs to pile i. CandidatesFor clears both lists after every search, so each search
        /// starts empty.
        /// </summary>
        private static readonly List<Container> LookupList = new List<Container>();
        private static readonly List<string> LookupPiles = new List<string>();

        /// <summary>
        /// Both ZDO keys are built once through Plugin.Mod.ZdoKey and then reused.
        /// </summary>
        private static string AutoKey => _autoKey ?? (_autoKey = Plugin.Mod.ZdoKey("Auto"));
        private static string RulesKey => _rulesKey ?? (_rulesKey = Plugin.Mod.ZdoKey("Rules"));

        // Items moved, for the placard.
        public static int Fed { get; private set; }
        /// <summary>
        /// Counts output items that StoreOutput placed in chests, summed over calls until
        /// ResetCounters.
        /// </summary>
        public static int Collected { get; private set; }

        /// <summary>
        /// Zeroes both placard counters together.
        /// </summary>
        public static void ResetCounters()
        {
            Fed = 0;
            Collected = 0;
        }

        // Off while a version conflict is active or the toggle is off.
        public static bool FeatureOn =>
            Plugin.Network != null && Plugin.Network.Applied && Plugin.On(Plugin.Network, Plugin.Cfg.AutoEnabled);

        // Whether automation may run at this station.
        public static AutoResult Allowed(Station station)
        {
            // Checked in this order, so a disabled feature reports Disabled even for a missing
            // station.
            if (!FeatureOn)
            {
                return AutoResult.Disabled;
            }
            if (station == null || station.Zdo == null)
            {
                return AutoResult.Gone;
            }
            // Fires and ovens depend only on the Fires setting and patch. The StandDown branch is
            // reached only by other stations, so fires and ovens keep running while
            // ZoneStorageLink.StandDown is set.
            if (station.IsFireOrOven)
            {
                if (!Plugin.Cfg.Fires.Value)
                {
                    return AutoResult.Disabled;
                }
                if (Plugin.Fires == null || !Plugin.Fires.Applied)
                {
                    return AutoResult.Disabled;
                }
            }
            else
            {
                if (Plugin.Stations == null || !Plugin.Stations.Applied)
                {
                    return AutoResult.Disabled;
                }
                // A smelter that passes the patch check still yields here when
                // ZoneStorageLink.StandDown is true.
                if (ZoneStorageLink.StandDown)
                {
                    return AutoResult.StandDown;
                }
            }
            return AutoResult.Ok;
        }

        /// <summary>
        /// Cached chest sets keep the range read when they were built, so dropping them makes a
        /// changed range take effect on the next lookup.
        /// </summary>
        public static void OnSettingsChanged()
        {
            Cache.Clear();
        }

        public static bool IsAuto(Station station)
        {
            ZDO zdo = station?.Zdo;
            if (zdo == null)
            {
                return false;
            }
            // -1 means this mod's key was never written. A stored 1 means on, and any other stored
            // value means off.
            int value = zdo.GetInt(AutoKey, -1);
            if (value != -1)
            {
                return value == 1;
            }
            // Never switched here; a smelter may still carry Zone Storage's switch.
            return station.Kind == StationKind.Smelter
                && zdo.GetInt("com.garletor.peldebex.zonestorage.Auto", 0) == 1;
        }

        // Copies Zone Storage's own auto switch over to this mod's key once.
        private static void CarryOver(Station station)
        {
            // Only the owner writes, and only smelters carry the other switch.
            if (station.Kind != StationKind.Smelter || !station.Owned)
            {
                return;
            }
            ZDO zdo = station.Zdo;
            // Once this mod's key holds any value, the carry-over never runs again, even if the
            // other key changes later.
            if (zdo.GetInt(AutoKey, -1) != -1)
            {
                return;
            }
            int old = zdo.GetInt("com.garletor.peldebex.zonestorage.Auto", -1);
            if (old == -1)
            {
                return;
            }
            // Any stored value other than 1 becomes 0. For example, 1 becomes on, and 0 or 7
            // becomes off.
            zdo.Set(AutoKey, old == 1 ? 1 : 0);
            Log.Info("Carried auto feed " + (old == 1 ? "on" : "off") + " over from Zone Storage 0.3 at " + station.Name + ".");
        }

        /// <summary>
        /// Prefers the profile's player ID, then the live local player's ID, and returns 0 when
        /// neither exists. The owner compares this claim against the sender's character in
        /// Identify.
        /// </summary>
        private static long LocalPlayerId()
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null)
            {
                return profile.GetPlayerID();
            }
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        }

        public static bool Toggle(Player player, Station station)
        {
            // Requests the opposite of the current state. A Sent result counts as success even
            // though the owner may still refuse.
            AutoResult result = SetAuto(player, station, !IsAuto(station), true);
            return result == AutoResult.Ok || result == AutoResult.Sent;
        }

        // Switch automation on a station, directly when owned, otherwise by
        // asking the owner.
        public static AutoResult SetAuto(Player player, Station station, bool on, bool tell)
        {
            // The gate runs before the ward check, so a disabled or standing-down station never
            // shows an access message.
            AutoResult gate = Allowed(station);
            if (gate != AutoResult.Ok)
            {
                return gate;
            }
            ZDO zdo = station.Zdo;
            // tell is passed through, so the ward check can report to the player in the same cases
            // as the on/off message.
            if (!PrivateArea.CheckAccess(station.Position, 0f, tell, false))
            {
                return AutoResult.NoAccess;
            }
            ZNetView nview = station.View;
            // The owner writes directly. Anyone else must ask the owner, because only the owner's
            // write should change the ZDO.
            if (nview.IsOwner())
            {
                zdo.Set(AutoKey, on ? 1 : 0);
                if (tell) Tell(player, on);
                return AutoResult.Ok;
            }
            // With no owner there is no peer to route the request to.
            if (!nview.HasOwner())
            {
                return AutoResult.NoOwner;
            }
            // Field order is Protocol, station id, on flag, player ID. RPC_SetAuto reads the
            // fields in exactly this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(zdo.m_uid);
            pkg.Write(on);
            pkg.Write(LocalPlayerId());
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Plugin.Mod.RpcName("SetAuto"), pkg);
            Log.Debug("Asked owner " + zdo.GetOwner() + " to set auto feed " + (on ? "on" : "off") + " on " + zdo.m_uid + ".");
            // The player is told the requested state before the owner has applied it.
            if (tell) Tell(player, on);
            return AutoResult.Sent;
        }

        private static void Tell(Player player, bool on)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, on ? OnText : OffText, 0, null);
        }

        public static void Register()
        {
            // Handlers are registered only when the routed RPC instance exists. The per-station
            // tables are cleared either way, while LoggedProblems is kept.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null)
            {
                rpc.Register<ZPackage>(Plugin.Mod.RpcName("SetAuto"), RPC_SetAuto);
                rpc.Register<ZPackage>(Plugin.Mod.RpcName("SetRules"), RPC_SetRules);
            }
            LastTick.Clear();
            LastWhy.Clear();
            Cache.Clear();
            ParsedStation.Clear();
        }

        private static void RPC_SetAuto(long sender, ZPackage pkg)
        {
            try
            {
                // Checking the protocol byte first stops a payload in another layout from being
                // read as this one.
                if (pkg.ReadByte() != Protocol)
                {
                    Log.Warning("Ignored an auto feed request with an unknown protocol version.");
                    return;
                }
                ZDOID id = pkg.ReadZDOID();
                bool on = pkg.ReadBool();
                long player = pkg.ReadLong();
                // The sender is checked before the station is looked up, so a refused peer causes
                // no scene search.
                PeerIdentity peer = Identify(sender, player, "an auto feed request for " + id);
                if (peer == null)
                {
                    return;
                }
                // Find returns null when the station is not loaded here. ApplyFromPeer then
                // returns Disabled or Gone through Allowed, and the result is only logged.
                AutoResult result = ApplyFromPeer(Find(id), on, peer.PlayerId);
                Log.Debug("Auto feed for " + id + " from " + sender + " (player " + peer.PlayerId + "): " + result + ".");
            }
            catch (Exception exception)
            {
                // Any read past the end of the payload, or any other failure, ends the request
                // here with one warning.
                Log.Warning("Ignored a malformed auto feed request: " + exception.Message);
            }
        }

        // The shared sender check: the peer must be connected and its own
        // character's id must be the one it names. Returns null, with a log
        // line, when either fails.
        private static PeerIdentity Identify(long sender, long claimed, string what)
        {
            // Two separate refusals: a sender that is not connected is logged at debug level,
            // while a claimed player ID that does not match is logged as a warning.
            if (!PeerChecks.IsConnectedPeer(sender))
            {
                Log.Debug(what + ": sender " + sender + " is not a connected peer.");
                return null;
            }
            PeerIdentity peer = PeerChecks.Identify(sender);
            if (peer == null || !PeerRules.ClaimMatches(peer.PlayerId, claimed))
            {
                Log.Warning("Refused " + what + " from " + sender + ": the player ID " + claimed + " is not the sender's own ("
                    + (peer != null ? peer.PlayerId.ToString() : "character not found") + ").");
                return null;
            }
            return peer;
        }

        /// <summary>
        /// Components are tried in order: smelter, fireplace, cooking station. The first one found
        /// decides which Station is built.
        /// </summary>
        private static Station Find(ZDOID id)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go == null)
            {
                return null;
            }
            Component component = go.GetComponentInChildren<Smelter>();
            if (component == null) component = go.GetComponentInChildren<Fireplace>();
            if (component == null) component = go.GetComponentInChildren<CookingStation>();
            return Station.Of(component);
        }

        /// <summary>
        /// The owner's side of SetAuto. It checks the ward against the player ID the sender
        /// claimed, which Identify has already matched to the sender's character.
        /// </summary>
        public static AutoResult ApplyFromPeer(Station station, bool on, long playerId)
        {
            AutoResult gate = Allowed(station);
            if (gate != AutoResult.Ok)
            {
                return gate;
            }
            // Only the owner writes. A request that reaches a peer that has since lost ownership
            // returns NoOwner and changes nothing.
            if (!station.View.IsOwner())
            {
                return AutoResult.NoOwner;
            }
            if (!PeerChecks.WardAllows(station.Position, playerId))
            {
                return AutoResult.NoAccess;
            }
            station.Zdo.Set(AutoKey, on ? 1 : 0);
            return AutoResult.Ok;
        }

        /// <summary>
        /// Returns an empty string for a missing station or for no stored rules, so callers never
        /// receive null.
        /// </summary>
        public static string GetRulesText(Station station)
        {
            ZDO zdo = station?.Zdo;
            return zdo != null ? zdo.GetString(RulesKey, "") : "";
        }

        // The rules panel's Save: validated here, then stored directly when
        // owned, otherwise sent to the owner.
        public static AutoResult SetRules(Player player, Station station, string baseText, string text, bool tell, out string reason)
        {
            // reason stays null except when validation fails, which is why the RPC handler prints
            // it only when set.
            reason = null;
            if (!FeatureOn)
            {
                return AutoResult.Disabled;
            }
            if (station == null || station.Zdo == null)
            {
                return AutoResult.Gone;
            }
            // Validation runs before the ward check, so bad text is refused with a reason and no
            // access prompt. clean is the form that is stored or sent.
            if (!RuleText.Validate(text, station.Takes(), station.Makes(), out string clean, out reason))
            {
                return AutoResult.Invalid;
            }
            if (!PrivateArea.CheckAccess(station.Position, 0f, tell, false))
            {
                return AutoResult.NoAccess;
            }
            ZDO zdo = station.Zdo;
            ZNetView nview = station.View;
            if (nview.IsOwner())
            {
                // Optimistic concurrency: baseText is the text the panel started from. For
                // example, if a panel opened on "" while another player saved "iron", the stored
                // "iron" differs, so the result is Stale and nothing is written.
                if (zdo.GetString(RulesKey, "") != (baseText ?? ""))
                {
                    return AutoResult.Stale;
                }
                zdo.Set(RulesKey, clean);
                return AutoResult.Ok;
            }
            if (!nview.HasOwner())
            {
                return AutoResult.NoOwner;
            }
            // Field order is Protocol, station id, player ID, base text, clean text. This differs
            // from the SetAuto payload, and RPC_SetRules reads in this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(zdo.m_uid);
            pkg.Write(LocalPlayerId());
            pkg.Write(baseText ?? "");
            pkg.Write(clean);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Plugin.Mod.RpcName("SetRules"), pkg);
            Log.Debug("Asked owner " + zdo.GetOwner() + " to set the rules of " + zdo.m_uid + " to '" + clean + "'.");
            // Sent says nothing about staleness, because that is checked only at the owner.
            return AutoResult.Sent;
        }

        private static void RPC_SetRules(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg.ReadByte() != Protocol)
                {
                    Log.Warning("Ignored a station rules request with an unknown protocol version.");
                    return;
                }
                ZDOID id = pkg.ReadZDOID();
                long player = pkg.ReadLong();
                string baseText = pkg.ReadString();
                // The text arrives as sent and is validated again in RulesFromPeer before anything
                // is stored.
                string text = pkg.ReadString();
                PeerIdentity peer = Identify(sender, player, "a station rules request for " + id);
                if (peer == null)
                {
                    return;
                }
                AutoResult result = RulesFromPeer(Find(id), baseText, text, peer.PlayerId, out string reason);
                if (result == AutoResult.Ok)
                {
                    Log.Debug("Station rules for " + id + " from player " + peer.PlayerId + ": '" + text + "'.");
                }
                else
                {
                    // Refusals are only logged at the owner. No reply goes back to the requester.
                    Log.Warning("Refused station rules for " + id + " from player " + peer.PlayerId + ": " + result
                        + (reason != null ? " (" + reason + ")" : "") + ".");
                }
            }
            catch (Exception exception)
            {
                Log.Warning("Ignored a malformed station rules request: " + exception.Message);
            }
        }

        // The owner's half: every precondition is checked again here.
        public static AutoResult RulesFromPeer(Station station, string baseText, string text, long playerId, out string reason)
        {
            reason = null;
            // Only FeatureOn is checked here, not Allowed, so rules can be saved while Allowed
            // would refuse ticks for a missing patch or a stand-down.
            if (!FeatureOn)
            {
                return AutoResult.Disabled;
            }
            if (station == null || station.Zdo == null)
            {
                return AutoResult.Gone;
            }
            if (!station.View.IsOwner())
            {
                return AutoResult.NoOwner;
            }
            if (!PeerChecks.WardAllows(station.Position, playerId))
            {
                return AutoResult.NoAccess;
            }
            // Validation is repeated here because the payload's text has not been checked on this
            // peer.
            if (!RuleText.Validate(text, station.Takes(), station.Makes(), out string clean, out reason))
            {
                return AutoResult.Invalid;
            }
            // The stale check comes last, after the ward check and validation, and compares
            // against the value stored at the owner.
            if (station.Zdo.GetString(RulesKey, "") != (baseText ?? ""))
            {
                return AutoResult.Stale;
            }
            station.Zdo.Set(RulesKey, clean);
            return AutoResult.Ok;
        }

        public static WorldRules World()
        {
            // Null settings count as empty text, so a null setting never triggers a reparse on its
            // own.
            string never = Plugin.Cfg.NeverFeed.Value ?? "";
            string keep = Plugin.Cfg.Keep.Value ?? "";
            string stop = Plugin.Cfg.StopAt.Value ?? "";
            int keepInChest = Plugin.Cfg.KeepInChest.Value;
            // Reparses only when one of the four values differs from the last parse. Otherwise
            // every call returns the same object.
            if (never != _neverText || keep != _keepText || stop != _stopText || keepInChest != _keepInChest)
            {
                // KeepInChest is clamped at 0, but the raw value is remembered for comparison.
                // With -3, the rules hold 0, _keepInChest holds -3, and the next call does not
                // reparse.
                WorldRules world = new WorldRules { KeepInChest = Math.Max(0, keepInChest) };
                // Each setting gets its own problem list, so Report names the setting each problem
                // came from.
                List<string> problems = new List<string>();
                world.Never = RuleText.ParseList(never, problems);
                Report("Automation.NeverFeed", never, problems);
                problems = new List<string>();
                world.Keep = RuleText.ParsePairs(keep, problems);
                Report("Automation.Keep", keep, problems);
                problems = new List<string>();
                world.Stop = RuleText.ParsePairs(stop, problems);
                Report("Automation.StopAt", stop, problems);
                // The new object is assigned only after all three parses succeed. A parse that
                // throws leaves the old rules and old texts in place.
                _world = world;
                _neverText = never;
                _keepText = keep;
                _stopText = stop;
                _keepInChest = keepInChest;
            }
            return _world;
        }

        private static void Report(string setting, string text, List<string> problems)
        {
            foreach (string problem in problems)
            {
                // The key joins setting, text and problem, so a problem is warned about once per
                // distinct text. Switching a setting back to text seen before logs nothing new.
                if (LoggedProblems.Add(setting + "\n" + text + "\n" + problem))
                {
                    Log.Warning(setting + ": skipped " + problem + ".");
                }
            }
        }

        // The station's own rules, parsed; null when station rules are off or
        // the station stores none. The bad part is logged once per distinct text.
        public static StationRules RulesOf(Station station)
        {
            // With station rules switched off, the stored text is ignored entirely and
            // RuleResolver receives null.
            if (!Plugin.Cfg.StationRules.Value)
            {
                return null;
            }
            string text = GetRulesText(station);
            if (text.Length == 0)
            {
                return null;
            }
            if (!ParsedStation.TryGetValue(text, out StationRules rules))
            {
                List<string> problems = new List<string>();
                rules = RuleText.ParseStation(text, problems);
                // Only the first problem is logged, and only once per text, even though
                // ParseStation may report several.
                if (problems.Count > 0 && LoggedProblems.Add("station\n" + text))
                {
                    Log.Warning("A station's stored rules '" + text + "' have a bad part, skipped: " + problems[0] + ".");
                }
                // The size is checked before adding, so the table peaks at 257 entries. At that
                // size the next new text clears the table and leaves it at 1.
                if (ParsedStation.Count > 256)
                {
                    ParsedStation.Clear();
                }
                ParsedStation[text] = rules;
            }
            return rules;
        }

        // Called every update of a station; runs a tick once per configured
        // interval. The first call only starts the clock.
        public static void OnUpdate(Component piece)
        {
            if (!FeatureOn || piece == null)
            {
                return;
            }
            // Only the owner ticks a station, so one peer moves items for it.
            Station station = Station.Of(piece);
            if (station == null || !station.Owned)
            {
                return;
            }
            if (Allowed(station) != AutoResult.Ok)
            {
                return;
            }
            // The carry-over runs before IsAuto, so a switch copied from the other key counts on
            // this same update.
            CarryOver(station);
            if (!IsAuto(station))
            {
                // Forgotten while off, so a switch-on starts the clock again.
                LastTick.Remove(piece);
                return;
            }
            float now = Time.time;
            // Intervals below 1 s are raised to 1 s.
            float tickSeconds = Mathf.Max(1, Plugin.Cfg.TickSeconds.Value);
            if (!LastTick.TryGetValue(piece, out float last))
            {
                LastTick[piece] = now;
                return;
            }
            // Half a second of slack lets frame timing fire a tick on time. With 5 s, a tick runs
            // once 4.5 s have passed.
            if (now - last < tickSeconds - 0.5f)
            {
                return;
            }
            LastTick[piece] = now;
            // Purge runs on the tick path, so with no station ticking, stale entries stay until
            // some station ticks.
            Purge(now);
            RunTick(station);
        }

        // Drop data that outlived its station, at most once a minute.
        private static void Purge(float now)
        {
            // Runs at most once per 60 s of game time.
            if (now - _lastPurge < 60f)
            {
                return;
            }
            _lastPurge = now;
            List<Component> gone = new List<Component>();
            foreach (Component piece in LastTick.Keys)
            {
                // Destroyed Unity components compare equal to null, so this finds entries whose
                // station object is gone. Keys are collected first because a dictionary cannot be
                // changed while it is enumerated.
                if (piece == null)
                {
                    gone.Add(piece);
                }
            }
            foreach (Component piece in gone)
            {
                LastTick.Remove(piece);
                // LastWhy entries are dropped only through LastTick keys. An idle reason for a
                // station without a tick entry stays.
                LastWhy.Remove(piece);
            }
            gone.Clear();
            foreach (Component piece in Cache.Keys)
            {
                if (piece == null)
                {
                    gone.Add(piece);
                }
            }
            foreach (Component piece in gone)
            {
                Cache.Remove(piece);
            }
        }

        // Full gate check, then one input and one fuel move. A failure in
        // one track is logged and does not stop the other.
        public static AutoTickResult RunTick(Station station)
        {
            AutoTickResult result = new AutoTickResult();
            // Allowed is repeated because RunTick is public and can be called without OnUpdate.
            // Each refusal becomes a short token in Why.
            AutoResult status = Allowed(station);
            if (status == AutoResult.Disabled)
            {
                result.Why = "disabled";
                return result;
            }
            if (status == AutoResult.Gone)
            {
                result.Why = "gone";
                return result;
            }
            if (status == AutoResult.StandDown)
            {
                result.Why = "standdown";
                return result;
            }
            // A station that lost ownership since OnUpdate stops here, before any chest is
            // touched.
            if (!station.View.IsOwner())
            {
                result.Why = "notowner";
                return result;
            }
            CarryOver(station);
            if (!IsAuto(station))
            {
                result.Why = "stationoff";
                return result;
            }
            // why is shared by both tracks. FeedInput writes it only while it is still null, so
            // the first stop reason found is the one kept.
            string why = null;
            try
            {
                // The input and fuel moves each have their own try, so an exception in one still
                // lets the other run. The failing track's field stays null.
                result.Input = FeedInput(station, ref why);
            }
            catch (Exception ex)
            {
                Log.Error("Auto feed (input) at " + station.Name + " failed before anything moved: " + ex);
            }
            try
            {
                result.Fuel = FeedFuel(station, ref why);
            }
            catch (Exception ex)
            {
                Log.Error("Auto feed (fuel) at " + station.Name + " failed before anything moved: " + ex);
            }
            // An idle reason is stored only when nothing moved and a reason was found. Otherwise
            // the entry is removed, and StateText shows plain "on".
            if (result.Input == null && result.Fuel == null && why != null)
            {
                LastWhy[station.Piece] = why;
            }
            else
            {
                LastWhy.Remove(station.Piece);
            }
            return result;
        }

        // Why this station's last tick moved nothing, for the status line, or
        // null when the last tick moved something. Read-only on purpose.
        public static string WhyIdle(Station station)
        {
            // Only reads LastWhy and never starts a tick, so hover text cannot move items.
            return station != null && station.Piece != null && LastWhy.TryGetValue(station.Piece, out string why) ? why : null;
        }

        /// <summary>
        /// One station's chest search result, stamped with Time.time so CandidatesFor can expire
        /// it.
        /// </summary>
        private sealed class Candidates
        {
            public float Time;
            public bool Zones;
            /// <summary>
            /// True when zone lookup succeeded but returned no chests, which SourceText reports as
            /// no zone covering the station.
            /// </summary>
            public bool OutsideZone;
            /// <summary>
            /// The configured range at build time. LiveGate checks it again only in range mode.
            /// </summary>
            public float Range;
            public List<Container> List = new List<Container>();
            /// <summary>
            /// The zone pile name per chest. Values are null for chests found by the range search.
            /// </summary>
            public Dictionary<Container, string> Piles = new Dictionary<Container, string>();
        }

        // "zones" when chests come from zone storage, "range" when they come
        // from the range fallback, "none" when there is no station to ask.
        public static string SourceMode(Station station)
        {
            // This may run a chest search when the cached set has expired.
            return station == null || station.Piece == null ? "none" : CandidatesFor(station).Zones ? "zones" : "range";
        }

        // The readable chest set for this station, remembered per station for
        // CandidateSeconds.
        private static Candidates CandidatesFor(Station station)
        {
            float now = Time.time;
            // A cached set is reused only while younger than CandidateSeconds. Anything older is
            // rebuilt in full.
            if (Cache.TryGetValue(station.Piece, out Candidates reuse) && now - reuse.Time < CandidateSeconds)
            {
                return reuse;
            }
            Candidates fresh = new Candidates { Time = now, Range = Plugin.Cfg.RangeMeters.Value };
            Vector3 position = station.Position;
            // Zone mode is chosen whenever the zone lookup is available and reports success.
            // Otherwise the range search below runs.
            if (ZoneStorageLink.LookupAvailable && ZoneStorageLink.TryStorageAt(position, LookupList, LookupPiles))
            {
                fresh.Zones = true;
                fresh.OutsideZone = LookupList.Count == 0;
                for (int i = 0; i < LookupList.Count; i++)
                {
                    Container container = LookupList[i];
                    // Chests that fail FixedOk are skipped. A chest listed twice keeps its first
                    // pile.
                    if (!FixedOk(container, true) || fresh.Piles.ContainsKey(container))
                    {
                        continue;
                    }
                    fresh.List.Add(container);
                    fresh.Piles[container] = LookupPiles[i];
                }
            }
            else
            {
                // The range search tests every live container. FixedOk is passed false here, so
                // cart chests never qualify in this mode.
                foreach (Container container in ContainerRegistry.Alive())
                {
                    if (FixedOk(container, false) && AutomationPlanner.InRange(Vector3.Distance(position, container.transform.position), fresh.Range))
                    {
                        fresh.List.Add(container);
                        fresh.Piles[container] = null;
                    }
                }
            }
            // Both scratch lists are cleared after either branch, so the next zone lookup starts
            // empty.
            LookupList.Clear();
            LookupPiles.Clear();
            Cache[station.Piece] = fresh;
            return fresh;
        }

        /// <summary>
        /// Drops every station's cached set, so the next use searches again.
        /// </summary>
        public static void ForgetCandidates()
        {
            Cache.Clear();
        }

        // A public, player-placed chest that is not a ship's or a tombstone;
        // a cart's chest only counts in zone mode.
        private static bool FixedOk(Container container, bool zones)
        {
            // A chest must have a valid view and an inventory, be public, and not be an
            // auto-destroying container.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || container.GetInventory() == null)
            {
                return false;
            }
            if (container.m_privacy != Container.PrivacySetting.Public || container.m_autoDestroyEmpty)
            {
                return false;
            }
            Piece piece;
            // For a cart, the Piece comes from the cart object, because the placed-by-player check
            // belongs to it.
            if (container.m_wagon != null)
            {
                if (!zones)
                {
                    return false;
                }
                piece = container.m_wagon.GetComponent<Piece>();
            }
            else
            {
                // Non-cart chests with a root object override, or with a Ship among their parents,
                // are refused before the Piece check.
                if (container.m_rootObjectOverride != null)
                {
                    return false;
                }
                if (container.GetComponentInParent<Ship>() != null)
                {
                    return false;
                }
                piece = container.m_piece;
            }
            // A chest with no Piece, or one not placed by a player, is refused.
            return piece != null && piece.IsPlacedByPlayer();
        }

        // False when an enabled ward covers the chest but not the station.
        public static bool WardAllows(Vector3 chest, Vector3 station)
        {
            // Refuses if any single enabled ward covers the chest without also covering the
            // station. A chest and station inside the same ward pass that ward, while a chest
            // inside ward A with the station outside fails even if ward B covers both.
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                // Destroyed wards and wards without a valid view are skipped, so they never block.
                if (area == null || area.m_nview == null || !area.m_nview.IsValid())
                {
                    continue;
                }
                if (area.IsEnabled() && area.IsInside(chest, 0f) && !area.IsInside(station, 0f))
                {
                    return false;
                }
            }
            return true;
        }

        // The first failed check as one short token, for the diagnostic listing.
        public static string ChestState(Station station, Container container)
        {
            if (station == null || station.Piece == null)
            {
                return "nostation";
            }
            // Checks follow the order the feeding path uses, so the first token names the first
            // reason a chest would be passed over.
            Candidates candidates = CandidatesFor(station);
            if (!FixedOk(container, candidates.Zones))
            {
                // "private" only when the chest's privacy is not public. A null chest or any other
                // FixedOk failure reports "fixed".
                return container == null || container.m_privacy == Container.PrivacySetting.Public ? "fixed" : "private";
            }
            if (!candidates.Piles.ContainsKey(container))
            {
                // The chest is fine but not in this station's set: outside every zone mapped to
                // it, or beyond range.
                return candidates.Zones ? "zone" : "range";
            }
            string gate = LiveGate(station, candidates, container);
            if (gate != null)
            {
                return gate;
            }
            if (!UsableNow(container))
            {
                return "readable:" + UnusableWhy(container);
            }
            return "usable";
        }

        // What can change about a remembered candidate is checked again on
        // every use: existence, a cart in use, range and wards.
        private static string LiveGate(Station station, Candidates candidates, Container container)
        {
            // Returns the first failing check as a token, or null when all pass. Readable and
            // ChestState share this order.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || container.m_nview.GetZDO() == null)
            {
                return "gone";
            }
            if (container.GetInventory() == null)
            {
                return "gone";
            }
            // A cart chest is skipped while the cart is in use.
            if (container.m_wagon != null && container.m_wagon.InUse())
            {
                return "cart";
            }
            // Range is checked again only in range mode. Zone chests are not limited by distance.
            if (!candidates.Zones && !AutomationPlanner.InRange(Vector3.Distance(station.Position, container.transform.position), candidates.Range))
            {
                return "range";
            }
            if (!WardAllows(container.transform.position, station.Position))
            {
                return "ward";
            }
            return null;
        }

        private static bool UsableNow(Container container)
        {
            return UnusableWhy(container) == null;
        }

        // Why a chest's inventory could not be used, one short token.
        private static string UnusableWhy(Container container)
        {
            // Only the chest's owner may change its inventory here, so non-owned chests are never
            // written.
            ZNetView view = container.m_nview;
            if (!view.IsOwner())
            {
                return "notowner";
            }
            if (container.IsInUse())
            {
                return "inuse";
            }
            // CheckForChanges may reload the inventory from the ZDO. The checks below run after it
            // so they see the reloaded state.
            container.CheckForChanges();
            if (container == null || !view.IsValid())
            {
                return "gone";
            }
            // A mismatch means the local inventory does not match the latest ZDO data, so it is
            // not used this time.
            if (container.m_lastRevision != view.GetZDO().DataRevision)
            {
                return "stale";
            }
            return null;
        }

        /// <summary>
        /// One chest entry of Readable, with its distance from the station.
        /// </summary>
        internal sealed class Chest
        {
            public Container Container;
            public float Distance;
            // The zone pile's name, null outside zone mode.
            public string Pile;
        }

        // The live readable chest set, nearest first.
        internal static List<Chest> Readable(Station station)
        {
            // Filters with LiveGate only, not with UsableNow, so chests that are busy or not owned
            // stay listed. Sources and StoreOutput decide about those. The ascending sort by
            // distance makes each AutoSource id equal to the chest's place in this list.
            Candidates candidates = CandidatesFor(station);
            List<Chest> list = new List<Chest>();
            Vector3 position = station.Position;
            foreach (Container container in candidates.List)
            {
                if (LiveGate(station, candidates, container) != null)
                {
                    continue;
                }
                candidates.Piles.TryGetValue(container, out string pile);
                list.Add(new Chest { Container = container, Distance = Vector3.Distance(position, container.transform.position), Pile = pile });
            }
            list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return list;
        }

        // Matches the prefab exactly, no quality levels, and not below the
        // current world level.
        private static bool IsTakeable(ItemDrop.ItemData item, string prefab)
        {
            // The drop prefab's name must match exactly, items whose type has quality levels above
            // 1 are excluded, and items from a lower world level than the current one are
            // excluded.
            return item != null
                && item.m_dropPrefab != null
                && item.m_dropPrefab.name == prefab
                && item.m_shared.m_maxQuality <= 1
                && item.m_worldLevel >= Game.m_worldLevel;
        }

        /// <summary>
        /// Counts only stacks IsTakeable accepts, which makes it the amount the planner may take.
        /// </summary>
        private static int CountTakeable(Inventory inventory, string prefab)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsTakeable(item, prefab))
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        // Any stack of this prefab, no level gate.
        private static int CountPrefab(Inventory inventory, string prefab)
        {
            // TakeOne counts with this instead of CountTakeable, so a change to any stack of the
            // prefab shows up in the before and after counts.
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        private static List<AutoSource> Sources(List<Chest> chests, IEnumerable<string> kinds)
        {
            List<AutoSource> list = new List<AutoSource>();
            // id is the index into chests, which is how FeedInput and FeedFuel map a choice back
            // to a container.
            for (int id = 0; id < chests.Count; id++)
            {
                Container container = chests[id].Container;
                AutoSource source = new AutoSource
                {
                    Id = id,
                    Distance = chests[id].Distance,
                    Usable = UsableNow(container)
                };
                Inventory inventory = container.GetInventory();
                foreach (string kind in kinds)
                {
                    // Duplicate kinds are counted once. Kinds with no takeable items are left out
                    // of Holds.
                    if (!source.Holds.ContainsKey(kind))
                    {
                        int count = CountTakeable(inventory, kind);
                        if (count > 0)
                        {
                            source.Holds[kind] = count;
                        }
                    }
                }
                list.Add(source);
            }
            return list;
        }

        // One input item per tick, chosen by the planner under the rules.
        private static string FeedInput(Station station, ref string why)
        {
            // Nothing is considered while the station's input has no room.
            if (!station.InputRoom)
            {
                return null;
            }
            WorldRules world = World();
            StationRules own = RulesOf(station);
            bool stationRules = Plugin.Cfg.StationRules.Value;
            // wanted is the station's input kinds that RuleResolver lets be taken under world,
            // station and toggle settings.
            List<string> wanted = AutomationPlanner.FeedableKinds(
                station.InputKinds(),
                kind => RuleResolver.MayTake(kind, world, own, stationRules));
            if (wanted.Count == 0)
            {
                return null;
            }
            // Inputs and their outputs are both counted, so a stop on the
            // output can be checked.
            List<string> ready = new List<string>(wanted);
            foreach (string kind in wanted)
            {
                string output = station.OutputOf(kind);
                if (output != null && !ready.Contains(output))
                {
                    ready.Add(output);
                }
            }
            List<Chest> chests = Readable(station);
            List<AutoSource> sources = Sources(chests, ready);
            List<string> allowed = new List<string>();
            foreach (string kind in wanted)
            {
                string output = station.OutputOf(kind);
                int stop = RuleResolver.StopFor(output, world, own, stationRules);
                if (stop != RuleResolver.NoStop)
                {
                    // The output held is the chest total plus what the station has already queued
                    // toward it. For example, 40 in chests and 12 queued gives 52, which
                    // StopReached compares with the stop value.
                    int held = AutomationPlanner.Total(sources, output) + station.QueuedOutput(output);
                    if (RuleResolver.StopReached(held, stop))
                    {
                        // Only the first stop found is kept as the idle reason, in the form
                        // "output at count".
                        if (why == null)
                        {
                            why = output + " at " + held;
                        }
                        continue;
                    }
                }
                allowed.Add(kind);
            }
            // The planner picks one kind and one source, and KeepFor gives the amount each kind
            // must leave behind.
            FeedChoice choice = AutomationPlanner.Choose(allowed, sources, kind => RuleResolver.KeepFor(kind, world, own, stationRules));
            if (choice == null)
            {
                return null;
            }
            // SourceId indexes chests because Sources was built from this same list in the same
            // order.
            if (!MoveInput(station, chests[choice.SourceId].Container, choice.Kind))
            {
                return null;
            }
            return choice.Kind;
        }

        // One fuel item per tick through the same planner.
        private static string FeedFuel(Station station, ref string why)
        {
            // A station without a fuel kind, or with no fuel room, skips this track.
            string fuel = station.FuelKind;
            if (fuel == null || !station.FuelRoom)
            {
                return null;
            }
            WorldRules world = World();
            StationRules own = RulesOf(station);
            bool stationRules = Plugin.Cfg.StationRules.Value;
            // When the fuel kind may not be taken, the track ends without setting why.
            if (!RuleResolver.MayTake(fuel, world, own, stationRules))
            {
                return null;
            }
            // Fuel runs through the same planner as input, with a single kind and no stop checks.
            List<string> wanted = new List<string> { fuel };
            List<Chest> chests = Readable(station);
            FeedChoice choice = AutomationPlanner.Choose(
                wanted,
                Sources(chests, wanted),
                kind => RuleResolver.KeepFor(kind, world, own, stationRules));
            if (choice == null)
            {
                return null;
            }
            if (!MoveFuel(station, chests[choice.SourceId].Container, fuel))
            {
                return null;
            }
            return fuel;
        }

        private static bool MoveInput(Station station, Container container, string prefab)
        {
            Smelter smelter = station.Smelter;
            // The station is checked again right before moving: still a smelter, still owned,
            // still has room, and the item is still allowed.
            if (smelter == null || !station.Owned || !station.InputRoom || !smelter.IsItemAllowed(prefab))
            {
                return false;
            }
            // Chest usability is checked again, because the planner counted chests that were not
            // usable.
            if (container == null || UnusableWhy(container) != null)
            {
                return false;
            }
            ItemDrop.ItemData item = FindTakeable(container.GetInventory(), prefab);
            if (item == null)
            {
                return false;
            }
            // The cheated flag is read before the take, because the item may be removed from the
            // inventory.
            bool cheated = item.m_cheated;
            // The queue size from before the take tells whether a throwing QueueOre still queued
            // the item.
            int before = smelter.GetQueueSize();
            if (!TakeOne(container, item, prefab))
            {
                return false;
            }
            try
            {
                smelter.QueueOre(prefab, cheated);
            }
            catch (Exception ex)
            {
                Log.Error("Queueing " + prefab + " at " + smelter.name + " threw: " + ex);
                // The item goes back only if the queue did not grow by exactly one. If it did
                // grow, the item counts as delivered even though the call threw.
                if (smelter.GetQueueSize() != before + 1)
                {
                    PutBack(container, prefab, cheated);
                }
                return false;
            }
            // Fed counts only after queueing succeeds. A failed effect afterwards does not undo
            // the move.
            Fed++;
            try
            {
                smelter.m_oreAddedEffects.Create(smelter.transform.position, smelter.transform.rotation);
            }
            catch (Exception ex)
            {
                Log.Debug("Added-ore effect failed: " + ex.Message);
            }
            Log.Debug("Auto feed: one " + prefab + " from " + container.name + " into " + smelter.name + " (queue " + smelter.GetQueueSize() + "/" + smelter.m_maxOre + ").");
            return true;
        }

        private static ItemDrop.ItemData FindTakeable(Inventory inventory, string prefab)
        {
            // Returns the first takeable stack in inventory order, or null when there is none.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsTakeable(item, prefab))
                {
                    return item;
                }
            }
            return null;
        }

        // Removes exactly one item and confirms it by count. False means
        // nothing left this container.
        private static bool TakeOne(Container container, ItemDrop.ItemData item, string prefab)
        {
            Inventory inventory = container.GetInventory();
            // The count before and after removal decides success, not the call's result alone.
            int before = CountPrefab(inventory, prefab);
            bool threw = false;
            try
            {
                if (!inventory.RemoveOneItem(item))
                {
                    // A false result from RemoveOneItem ends here without a recount.
                    return false;
                }
            }
            catch (Exception ex)
            {
                threw = true;
                Log.Warning("Removing one " + prefab + " from " + container.name + " threw; checking the count. " + ex.Message);
            }
            int after = CountPrefab(inventory, prefab);
            // Exactly one fewer means the take happened, even when the call threw.
            if (after == before - 1)
            {
                if (threw)
                {
                    try
                    {
                        // After a throw the chest is saved explicitly. If the save fails, that is
                        // logged and the take still counts.
                        container.Save();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not save " + container.name + " after taking one " + prefab + ": " + ex.Message);
                    }
                }
                return true;
            }
            // Any other change in count is logged as an error, and no item counts as taken.
            if (after != before)
            {
                Log.Error("Taking one " + prefab + " from " + container.name + " changed its count from " + before + " to " + after + "; nothing was fed.");
            }
            return false;
        }

        // Puts a confirmed take back, keeping its cheated flag.
        private static void PutBack(Container container, string prefab, bool cheated)
        {
            try
            {
                // A null result is treated as no room, and the item is logged as lost.
                if (container.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", cheated) == null)
                {
                    Log.Error("Could not put one " + prefab + " back into " + container.name + "; it is lost.");
                }
                else
                {
                    Log.Warning("Put one " + prefab + " back into " + container.name + ".");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not put one " + prefab + " back into " + container.name + ": " + ex);
            }
        }

        private static bool MoveFuel(Station station, Container container, string prefab)
        {
            // FuelKind must still equal the prefab chosen, so a station whose fuel kind changed
            // since planning is skipped.
            if (!station.Owned || station.FuelKind != prefab || !station.FuelRoom)
            {
                return false;
            }
            if (container == null || UnusableWhy(container) != null)
            {
                return false;
            }
            ItemDrop.ItemData item = FindTakeable(container.GetInventory(), prefab);
            if (item == null)
            {
                return false;
            }
            bool cheated = item.m_cheated;
            // The fuel from before the take is the base that AddOneFuel adds to, and the value the
            // rollback compares against.
            float before = station.Fuel;
            if (!TakeOne(container, item, prefab))
            {
                return false;
            }
            float expect;
            try
            {
                expect = AddOneFuel(station, before);
            }
            catch (Exception ex)
            {
                Log.Error("Adding fuel at " + station.Name + " threw: " + ex);
                // The item goes back only when the fuel value is unchanged. Any change means the
                // fuel was added.
                if (Mathf.Approximately(station.Fuel, before))
                {
                    PutBack(container, prefab, cheated);
                }
                return false;
            }
            Fed++;
            Log.Debug("Auto feed: one " + prefab + " from " + container.name + " into " + station.Name + " (fuel " + station.Fuel + "/" + station.MaxFuel + ", expected " + expect + ").");
            return true;
        }

        // One fuel item per station type, with its added-fuel effect. Returns
        // the expected fuel value.
        private static float AddOneFuel(Station station, float fuel)
        {
            // Smelters and ovens set the fuel to the earlier value plus 1 through their own
            // SetFuel. Every kind other than Smelter and Fire goes through the oven branch.
            switch (station.Kind)
            {
                case StationKind.Smelter:
                    Smelter smelter = station.Smelter;
                    smelter.SetFuel(fuel + 1f);
                    try
                    {
                        smelter.m_fuelAddedEffects.Create(smelter.transform.position, smelter.transform.rotation, smelter.transform);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Added-fuel effect failed: " + ex.Message);
                    }
                    return fuel + 1f;
                case StationKind.Fire:
                    Fireplace fire = station.Fire;
                    // The fire clamps both the base and the result to its maximum. With a maximum
                    // of 10, a base of 9.6 gives 10, and a base of 12 gives 10 as well.
                    float value = Mathf.Clamp(fuel, 0f, fire.m_maxFuel);
                    float expect = Mathf.Clamp(value + 1f, 0f, fire.m_maxFuel);
                    // Fuel is written straight to the ZDO, and UpdateState then lets the fire pick
                    // it up.
                    station.Zdo.Set(ZDOVars.s_fuel, expect);
                    try
                    {
                        fire.m_fuelAddedEffects.Create(fire.transform.position, fire.transform.rotation);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Added-fuel effect failed: " + ex.Message);
                    }
                    try
                    {
                        fire.UpdateState();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Fire state update failed: " + ex.Message);
                    }
                    return expect;
                default:
                    CookingStation oven = station.Oven;
                    oven.SetFuel(fuel + 1f);
                    try
                    {
                        oven.m_fuelAddedEffects.Create(oven.transform.position, oven.transform.rotation, oven.transform);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Added-fuel effect failed: " + ex.Message);
                    }
                    return fuel + 1f;
            }
        }

        // Whether a smelter's finished output goes into chests.
        public static bool Collects(Smelter smelter)
        {
            // Output is collected only when the setting is on and the station would also be
            // allowed, owned and switched on to feed.
            if (!Plugin.Cfg.CollectOutput.Value)
            {
                return false;
            }
            Station station = Station.Of(smelter);
            return station != null && Allowed(station) == AutoResult.Ok && station.Owned && IsAuto(station);
        }

        // Stores finished output in the readable chests as the planner
        // divides it; landed counts what went in.
        public static void StoreOutput(Smelter smelter, string ore, int stack, ref int landed)
        {
            Smelter.ItemConversion conversion = smelter.GetItemConversion(ore);
            // An unknown ore, a conversion with no result, or a stack of zero or less stores
            // nothing, and landed is left unchanged.
            if (conversion == null || conversion.m_to == null || stack <= 0)
            {
                return;
            }
            Station station = Station.Of(smelter);
            ItemDrop drop = conversion.m_to;
            string prefab = drop.gameObject.name;
            string shared = drop.m_itemData.m_shared.m_name;
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            ZDO zdo = smelter.m_nview.GetZDO();
            // The output is marked cheated if the queue or the smelter's ZDO says so, unless cheat
            // checks are bypassed.
            bool cheated = (zdo.GetBool(ZDOVars.s_cheatedQueued) || CheatUtils.IsCheated(zdo))
                && !PlayerProfile.s_bypassCheatChecks;
            List<Chest> chests = Readable(station);
            List<AutoTarget> targets = new List<AutoTarget>();
            for (int id = 0; id < chests.Count; id++)
            {
                Container container = chests[id].Container;
                // Unusable chests are skipped, but id stays the chest's index, so a planner target
                // id still indexes chests.
                if (!UsableNow(container))
                {
                    continue;
                }
                Inventory inventory = container.GetInventory();
                // In zone mode, a chest accepts only when its pile name equals the output prefab's
                // name. Chests from the range search have no pile and always pass this test.
                bool reachable = chests[id].Pile == null || string.Equals(chests[id].Pile, prefab, StringComparison.Ordinal);
                targets.Add(new AutoTarget
                {
                    Id = id,
                    Distance = chests[id].Distance,
                    HoldsKind = inventory.CountItems(shared) > 0,
                    FreeInStacks = inventory.FindFreeStackSpace(shared, Game.m_worldLevel),
                    EmptySlots = inventory.GetEmptySlots(),
                    Accepts = reachable && inventory.CanAddItem(OutputItem(drop, 1, cheated))
                });
            }
            foreach (OutputMove move in AutomationPlanner.PlanOutput(stack, maxStack, targets))
            {
                // Each move is capped at what is still unstored. If landed reaches stack, the loop
                // stops.
                int amount = Mathf.Min(move.Amount, stack - landed);
                if (amount <= 0)
                {
                    break;
                }
                AddInto(chests[move.TargetId].Container, drop, amount, cheated, shared, maxStack, ref landed);
            }
            if (landed > 0)
            {
                // Collected gets the whole value of landed, including any amount the caller passed
                // in.
                Collected += landed;
                Log.Debug("Auto collect: " + landed + " of " + stack + " " + shared + " from " + smelter.name + " went into containers.");
            }
        }

        private static ItemDrop.ItemData OutputItem(ItemDrop drop, int amount, bool cheated)
        {
            // Each added item is a fresh clone, so the prefab's template item is never changed.
            // The clone is stamped with the current world level.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = amount;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated;
            return item;
        }

        // Adds up to amount in whole stacks, counting what actually landed.
        private static void AddInto(Container container, ItemDrop drop, int amount, bool cheated, string shared, int maxStack, ref int landed)
        {
            if (container == null || UnusableWhy(container) != null)
            {
                return;
            }
            Inventory inventory = container.GetInventory();
            int left = amount;
            // Adds in stacks of at most maxStack. For example, 130 with a maxStack of 50 is added
            // as 50, 50 and 30.
            while (left > 0)
            {
                int piece = Mathf.Min(left, maxStack);
                ItemDrop.ItemData item = OutputItem(drop, piece, cheated);
                // Stops at the first stack the inventory cannot take and leaves the rest for the
                // next target.
                if (!inventory.CanAddItem(item, piece))
                {
                    return;
                }
                int before = inventory.CountItems(shared);
                bool threw = false;
                try
                {
                    inventory.AddItem(item);
                }
                catch (Exception ex)
                {
                    threw = true;
                    Log.Warning("Adding " + piece + " " + shared + " to " + container.name + " threw; counting what landed. " + ex.Message);
                }
                // What landed is measured by count, not assumed from AddItem.
                int got = Landed(inventory, shared, before, piece);
                if (threw && got > 0)
                {
                    // After a throw, whatever landed is either saved or taken back out, and only
                    // what remains counts.
                    got = Persist(container, inventory, shared, before, got);
                }
                landed += got;
                left -= got;
                // A throw or a short landing ends this chest, so a partly failing inventory is not
                // tried again.
                if (threw || got < piece)
                {
                    return;
                }
            }
        }

        private static int Landed(Inventory inventory, string shared, int before, int piece)
        {
            // The count difference is clamped to between 0 and piece. For example, before 10,
            // after 62 and piece 50 gives 50.
            int got = inventory.CountItems(shared) - before;
            if (got < 0)
            {
                got = 0;
            }
            return got <= piece ? got : piece;
        }

        // After a throwing add: save the chest, or take the items back out.
        private static int Persist(Container container, Inventory inventory, string shared, int before, int got)
        {
            try
            {
                // If the save works, everything that landed counts as stored.
                container.Save();
                return got;
            }
            catch (Exception ex)
            {
                Log.Warning("Saving " + container.name + " after a failed add threw; taking the " + got + " " + shared + " back out. " + ex.Message);
            }
            try
            {
                inventory.RemoveItem(shared, got);
            }
            catch (Exception ex)
            {
                Log.Warning("Taking " + got + " " + shared + " back out of " + container.name + " threw; counting what is left. " + ex.Message);
            }
            // What remains after the removal attempt is reported back, so it still counts as
            // stored.
            int left = Landed(inventory, shared, before, got);
            if (left > 0)
            {
                Log.Error(left + " " + shared + " are in " + container.name + " but its save failed; they count as stored and are written by its next save.");
            }
            return left;
        }

        public static string StateText(Station station)
        {
            // StandDown is shown first, ahead of the switch state.
            if (Allowed(station) == AutoResult.StandDown)
            {
                return StandDownText;
            }
            if (!IsAuto(station))
            {
                return OffText;
            }
            string why = WhyIdle(station);
            // An idle reason is appended in brackets, for example "Auto feed: on (disabled)".
            return why == null ? OnText : "Auto feed: on (" + why + ")";
        }

        // The station's hover text with the auto feed state and hints added.
        public static string Hover(Station station, string gameText)
        {
            if (station == null || station.Zdo == null)
            {
                return gameText;
            }
            AutoResult result = Allowed(station);
            // Only Ok and StandDown add anything. Every other result returns the game's text
            // unchanged.
            if (result != AutoResult.Ok && result != AutoResult.StandDown)
            {
                return gameText;
            }
            string text = gameText + "\n";
            // The toggle key hint is shown only when the station can be switched and the game does
            // not already use the alternate use key on it.
            if (result == AutoResult.Ok && !station.GameUsesAltUse)
            {
                text = text + AltHint() + " ";
            }
            text += StateText(station);
            if (result == AutoResult.Ok && RulesPanel.Available)
            {
                KeyCode key = Plugin.Cfg.RulesKey.Value;
                // The rules line needs both the panel and a bound key. KeyCode.None hides it.
                if (key != KeyCode.None)
                {
                    text = text + "\n[<color=yellow><b>" + KeyName(key) + "</b></color>] Rules (" + SourceText(station) + ")";
                }
            }
            return text;
        }

        public static string AltHint()
        {
            // Picks the alternate place key unless the non-classic gamepad layout is active, in
            // which case the alternate keys binding is used. The result then goes through
            // localization.
            string keys = !ZInput.IsNonClassicFunctionality() || !ZInput.IsGamepadActive() ? "$KEY_AltPlace + $KEY_Use" : "$KEY_AltKeys + $KEY_Use";
            return Localization.instance.Localize("[<color=yellow><b>" + keys + "</b></color>]");
        }

        public static string SourceText(Station station)
        {
            // Without a station, the range wording is returned and no search runs.
            if (station == null || station.Piece == null)
            {
                return "chests within " + Plugin.Cfg.RangeMeters.Value.ToString("0.#") + " m";
            }
            Candidates candidates = CandidatesFor(station);
            if (candidates.Zones)
            {
                // The zone branch tells apart a lookup that returned no chests from one that
                // returned chests.
                return candidates.OutsideZone ? "zone storage, but no zone covers this station" : "zone storage";
            }
            return "chests within " + Plugin.Cfg.RangeMeters.Value.ToString("0.#") + " m";
        }

        public static string KeyName(KeyCode key)
        {
            if (key == KeyCode.BackQuote)
            {
                return "`";
            }
            string name = key.ToString();
            // BackQuote maps to the backtick, and top-row digits lose their "Alpha" prefix, so
            // Alpha1 shows as "1". Other keys keep their enum name.
            return name.StartsWith("Alpha", StringComparison.Ordinal) ? name.Substring(5) : name;
        }
    }
}
