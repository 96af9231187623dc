using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.Stoker
{
    /// <summary>A chest a station may take from. Id is its place in the station's chest list.</summary>
    internal sealed class AutoSource
    {
        public int Id;
        public float Distance;
        /// <summary>False while the chest is owned by another peer, in use or out of step.</summary>
        public bool Usable;
        /// <summary>What it holds that the station wants: kind to count, counts above zero only.</summary>
        public readonly Dictionary<string, int> Holds = new Dictionary<string, int>();
    }

    /// <summary>A chest a station may put its output into.</summary>
    internal sealed class AutoTarget
    {
        public int Id;
        public float Distance;
        public bool HoldsKind;
        public int FreeInStacks;
        public int EmptySlots;
        public bool Accepts;
    }

    internal sealed class FeedChoice
    {
        public string Kind;
        public int SourceId;
    }

    internal sealed class OutputMove
    {
        public int TargetId;
        public int Amount;
    }

    /// <summary>
    /// The pure decisions of auto feed: which kinds, which chest, and where output goes.
    /// </summary>
    internal static class AutomationPlanner
    {
        public static bool InRange(float distance, float range)
        {
            return distance <= range;
        }

        /// <summary>The kinds the rules let the station take, in the station's order.</summary>
        public static List<string> FeedableKinds(IEnumerable<string> kinds, Func<string, bool> mayTake)
        {
            return kinds.Where(mayTake).ToList();
        }

        /// <summary>How many of a kind the station's chests hold together.</summary>
        public static int Total(IEnumerable<AutoSource> sources, string kind)
        {
            int total = 0;
            foreach (AutoSource source in sources)
            {
                if (kind != null && source.Holds.TryGetValue(kind, out int count))
                {
                    total += count;
                }
            }
            return total;
        }

        /// <summary>
        /// One kind and one usable chest to take it from, nearest chest first. A kind is taken only
        /// when at least its keep stays behind in the station's chests. Null when nothing fits.
        /// </summary>
        public static FeedChoice Choose(IList<string> kinds, IList<AutoSource> sources, Func<string, int> keepFor)
        {
            List<string> spare = kinds.Where(kind => Total(sources, kind) - 1 >= keepFor(kind)).ToList();
            foreach (AutoSource source in sources.Where(s => s.Usable).OrderBy(s => s.Distance))
            {
                foreach (string kind in spare)
                {
                    if (source.Holds.TryGetValue(kind, out int count) && count > 0)
                    {
                        return new FeedChoice { Kind = kind, SourceId = source.Id };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Splits a finished stack over the chests that accept it: chests that already hold the
        /// kind first, then the nearest. Never more than the stack; what fits nowhere is left to
        /// drop at the station.
        /// </summary>
        public static List<OutputMove> PlanOutput(int stack, int maxStack, IList<AutoTarget> targets)
        {
            List<OutputMove> moves = new List<OutputMove>();
            int left = stack;
            foreach (AutoTarget target in targets.Where(t => t.Accepts).OrderByDescending(t => t.HoldsKind).ThenBy(t => t.Distance))
            {
                int amount = Math.Min(left, target.FreeInStacks + target.EmptySlots * maxStack);
                if (amount <= 0)
                {
                    continue;
                }
                moves.Add(new OutputMove { TargetId = target.Id, Amount = amount });
                left -= amount;
                if (left == 0)
                {
                    break;
                }
            }
            return moves;
        }
    }
}
