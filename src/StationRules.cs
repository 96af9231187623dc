using System;
using System.Collections.Generic;

namespace PeldeBex.Stoker;

/// <summary>
/// One set of station rules: the kinds a station may take, the kinds it must never take, how many
/// of each kind to keep in chests, and the output count at which it stops.
/// </summary>
internal sealed class StationRules
{
    /// <summary>
    /// Names compare without regard to case, so "Wood" and "wood" are the same kind.
    /// </summary>
    public readonly HashSet<string> Allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, int> Keep = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, int> Stop = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Format turns empty rules into "", the text that means the station follows the world.
    /// </summary>
    public bool IsEmpty => Allow.Count == 0 && Never.Count == 0 && Keep.Count == 0 && Stop.Count == 0;

    public StationRules Clone()
    {
        // A new set of rules: adding or removing names or amounts in the copy leaves the original
        // as it was.
        var copy = new StationRules();
        copy.Allow.UnionWith(Allow);
        copy.Never.UnionWith(Never);
        foreach (var pair in Keep)
        {
            copy.Keep[pair.Key] = pair.Value;
        }
        foreach (var pair in Stop)
        {
            copy.Stop[pair.Key] = pair.Value;
        }
        return copy;
    }
}
