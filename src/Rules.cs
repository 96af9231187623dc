using System;
using System.Collections.Generic;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// The world's rules, which apply to every station.
    /// </summary>
    internal sealed class WorldRules
    {
        /// <summary>A kind the world never lets any station take by itself.</summary>
        public HashSet<string> Never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Per kind reserves the world keeps in a station's containers.</summary>
        public Dictionary<string, int> Keep = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The keep for a kind the world lists nowhere.</summary>
        public int KeepInChest;
        /// <summary>Per output limits the world sets.</summary>
        public Dictionary<string, int> Stop = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where a number in the panel came from.
    /// </summary>
    internal enum RuleSource
    {
        World,
        Station
    }

    /// <summary>
    /// How one station's own rules treat one kind.
    /// </summary>
    internal enum TakeMode
    {
        /// <summary>The world decides.</summary>
        World,
        /// <summary>The station takes the kind.</summary>
        Allow,
        /// <summary>The station never takes the kind.</summary>
        Never
    }

    /// <summary>
    /// Merges the station's own rules over the world's.
    /// </summary>
    internal static class RuleResolver
    {
        /// <summary>The stop value that means no limit.</summary>
        public const int NoStop = -1;

        /// <summary>
        /// True when neither the station's own rules nor the world refuse the kind.
        /// </summary>
        public static bool MayTake(string kind, WorldRules world, StationRules station,
            bool stationRulesOn)
        {
            RuleSource ignored;
            return MayTake(kind, world, station, stationRulesOn, out ignored);
        }

        public static bool MayTake(string kind, WorldRules world, StationRules station,
            bool stationRulesOn, out RuleSource source)
        {
            source = RuleSource.World;
            if (string.IsNullOrEmpty(kind))
            {
                return false;
            }

            // Station rules are used only when they are switched on and present. Never is checked
            // before Allow, so a kind listed in both is refused.
            bool hasStation = stationRulesOn && station != null;
            if (hasStation)
            {
                if (station.Never.Contains(kind))
                {
                    source = RuleSource.Station;
                    return false;
                }
                if (station.Allow.Contains(kind))
                {
                    source = RuleSource.Station;
                    return true;
                }
            }

            // Taking is the world's default.
            if (world != null && world.Never.Contains(kind))
            {
                return false;
            }
            return true;
        }

        public static int KeepFor(string kind, WorldRules world, StationRules station,
            bool stationRulesOn)
        {
            RuleSource ignored;
            return KeepFor(kind, world, station, stationRulesOn, out ignored);
        }

        /// <summary>
        /// The reserve for one kind, never below zero. Source comes back Station when a per
        /// station keep won.
        /// </summary>
        public static int KeepFor(string kind, WorldRules world, StationRules station,
            bool stationRulesOn, out RuleSource source)
        {
            source = RuleSource.World;

            int keep;
            // The null check on kind is needed because Dictionary.TryGetValue throws on a null
            // key.
            if (stationRulesOn && station != null && kind != null && station.Keep.TryGetValue(kind, out keep))
            {
                source = RuleSource.Station;
                // A negative stored amount counts as 0.
                return Math.Max(0, keep);
            }

            if (world == null)
            {
                return 0;
            }

            int worldKeep;
            if (kind != null && world.Keep.TryGetValue(kind, out worldKeep))
            {
                return Math.Max(0, worldKeep);
            }
            // Example: with Keep holding Wood:50 and KeepInChest 10, Wood keeps 50 and Coal keeps
            // 10.
            return Math.Max(0, world.KeepInChest);
        }

        public static int StopFor(string output, WorldRules world, StationRules station,
            bool stationRulesOn)
        {
            RuleSource ignored;
            return StopFor(output, world, station, stationRulesOn, out ignored);
        }

        /// <summary>
        /// The limit for one output item, NoStop when neither rule set one. Source comes
        /// back Station when a per station stop won.
        /// </summary>
        public static int StopFor(string output, WorldRules world, StationRules station,
            bool stationRulesOn, out RuleSource source)
        {
            source = RuleSource.World;
            if (string.IsNullOrEmpty(output))
            {
                return NoStop;
            }

            int stop;
            if (stationRulesOn && station != null && station.Stop.TryGetValue(output, out stop))
            {
                source = RuleSource.Station;
                // Clamped to 0 or more, so only NoStop is ever negative.
                return Math.Max(0, stop);
            }
            int worldStop;
            if (world != null && world.Stop.TryGetValue(output, out worldStop))
            {
                return Math.Max(0, worldStop);
            }
            return NoStop;
        }

        /// <summary>
        /// True when a stop should hold back a feed: a limit is set and the stock has already
        /// reached it.
        /// </summary>
        public static bool StopReached(int stock, int stop)
        {
            // With stop 200: stock 199 gives false and stock 200 gives true. A stop of 0 always
            // holds back, while NoStop never does.
            return stop >= 0 && stock >= stop;
        }
    }
}
