/*
 * Turns the rule text stored for a station into a StationRules object and writes it back in one
 * canonical form. ParseStation splits the text into sections and hands each value to ParseList or
 * ParsePairs. Problems are collected as messages in an optional list instead of being thrown, and
 * a null list simply discards them. Validate parses, rejects on the first problem, checks every
 * named kind against what the station takes or makes, and then rebuilds the text with Format.
 * Format sorts names case-insensitively, so equal rule sets always produce identical text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PeldeBex.Stoker;

/// <summary>
/// Reads and writes the text form of <see cref="StationRules"/>. Sections are separated by ';' and
/// each section is key=value. allow and never hold comma-separated names. keep and stop hold
/// comma-separated name:amount pairs.
/// </summary>
internal static class RuleText
{
    /// <summary>
    /// Validate applies this limit twice: to the raw input before parsing and to the canonical text
    /// it returns.
    /// </summary>
    public const int MaxLength = 512;
    public const int MaxAmount = 100000;
    public const string AllowKey = "allow";
    public const string NeverKey = "never";
    public const string KeepKey = "keep";
    public const string StopKey = "stop";

    /// <summary>
    /// Empty parts are skipped, so "Wood,,Coal" yields two names. Because the set ignores case,
    /// "wood,Wood" collapses to one name and no problem is reported.
    /// </summary>
    public static HashSet<string> ParseList(string text, List<string> problems)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text))
        {
            return names;
        }

        foreach (var part in text.Split(','))
        {
            var name = part.Trim();
            if (name.Length == 0)
            {
                continue;
            }
            if (!IsName(name))
            {
                problems?.Add("'" + name + "' is not an item name");
            }
            else
            {
                names.Add(name);
            }
        }
        return names;
    }

    public static Dictionary<string, int> ParsePairs(string text, List<string> problems)
    {
        var pairs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text))
        {
            return pairs;
        }

        foreach (var part in text.Split(','))
        {
            var entry = part.Trim();
            if (entry.Length == 0)
            {
                continue;
            }

            var colon = entry.IndexOf(':');
            // This rejects a missing or leading colon and any entry with more than one colon. For
            // example, ":5" and "Coal:10:2" both fail here.
            if (colon <= 0 || colon != entry.LastIndexOf(':'))
            {
                problems?.Add("'" + entry + "' is not name:amount");
                continue;
            }

            var name = entry.Substring(0, colon).Trim();
            var amountText = entry.Substring(colon + 1).Trim();
            if (!IsName(name))
            {
                problems?.Add("'" + entry + "' does not start with an item name");
                continue;
            }

            // NumberStyles.None accepts digits only, so "-1", "+5" and "1,000" fail, and TryParse
            // also fails on values beyond int. With MaxAmount, "100001" is refused while "0" and
            // "100000" pass.
            if (!int.TryParse(amountText, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
                || amount < 0 || amount > MaxAmount)
            {
                problems?.Add("'" + entry + "' needs a whole number from 0 to " + MaxAmount);
            }
            else if (pairs.ContainsKey(name))
            {
                // The first amount stays in the map, but the message is still recorded, so
                // Validate refuses the whole text.
                problems?.Add("'" + name + "' is listed twice; the first one counts");
            }
            else
            {
                pairs[name] = amount;
            }
        }
        return pairs;
    }

    public static StationRules ParseStation(string text, List<string> problems)
    {
        var rules = new StationRules();
        if (string.IsNullOrEmpty(text))
        {
            return rules;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split(';'))
        {
            var section = part.Trim();
            if (section.Length == 0)
            {
                continue;
            }

            var eq = section.IndexOf('=');
            if (eq <= 0)
            {
                problems?.Add("'" + section + "' is not key=value");
                continue;
            }

            // Keys are matched case-insensitively, so "Keep=" works. The value is not trimmed here
            // because each comma part is trimmed later.
            var key = section.Substring(0, eq).Trim().ToLowerInvariant();
            var value = section.Substring(eq + 1);
            // The key is recorded before it is checked against the known keys, so a repeated
            // unknown key is reported as appearing twice.
            if (!seen.Add(key))
            {
                problems?.Add("'" + key + "' appears twice; the first one counts");
                continue;
            }

            switch (key)
            {
                case AllowKey:
                    rules.Allow.UnionWith(ParseList(value, problems));
                    break;
                case NeverKey:
                    rules.Never.UnionWith(ParseList(value, problems));
                    break;
                case KeepKey:
                    foreach (var pair in ParsePairs(value, problems))
                    {
                        rules.Keep[pair.Key] = pair.Value;
                    }
                    break;
                case StopKey:
                    foreach (var pair in ParsePairs(value, problems))
                    {
                        rules.Stop[pair.Key] = pair.Value;
                    }
                    break;
                default:
                    problems?.Add("'" + key + "' is not one of allow, never, keep, stop");
                    break;
            }
        }
        return rules;
    }

    public static string Format(StationRules rules)
    {
        // Both null and empty rules format to "", which ParseStation reads back as empty rules.
        if (rules == null || rules.IsEmpty)
        {
            return "";
        }

        var sections = new List<string>();
        if (rules.Allow.Count > 0)
        {
            sections.Add("allow=" + string.Join(",", Sorted(rules.Allow)));
        }
        if (rules.Never.Count > 0)
        {
            sections.Add("never=" + string.Join(",", Sorted(rules.Never)));
        }
        if (rules.Keep.Count > 0)
        {
            sections.Add("keep=" + Pairs(rules.Keep));
        }
        if (rules.Stop.Count > 0)
        {
            sections.Add("stop=" + Pairs(rules.Stop));
        }
        // Sections always come in the order allow, never, keep, stop. For example, Keep {coal:10}
        // and Allow {Wood} give "allow=Wood;keep=coal:10".
        return string.Join(";", sections.ToArray());
    }

    /// <summary>
    /// Checks <paramref name="text"/> against what the station takes and makes. If the text is valid,
    /// it is returned in the canonical form.
    /// </summary>
    public static bool Validate(string text, ICollection<string> takes, ICollection<string> makes, out string formatted, out string reason)
    {
        formatted = "";
        reason = null;
        if (text == null)
        {
            text = "";
        }

        // An over-long text is refused before any splitting or parsing is done.
        if (text.Length > MaxLength)
        {
            reason = "the text is " + text.Length + " characters, more than " + MaxLength;
            return false;
        }

        var problems = new List<string>();
        var rules = ParseStation(text, problems);
        // Only the first message is reported, even when parsing found several.
        if (problems.Count > 0)
        {
            reason = problems[0];
            return false;
        }

        // Allow, never and keep all have to name kinds the station takes. Stop names outputs, so
        // it is checked against makes below.
        foreach (var kind in rules.Allow.Concat(rules.Never).Concat(rules.Keep.Keys))
        {
            if (!Contains(takes, kind))
            {
                reason = "this station does not take " + kind;
                return false;
            }
        }
        foreach (var kind in rules.Stop.Keys)
        {
            if (!Contains(makes, kind))
            {
                reason = "this station does not make " + kind;
                return false;
            }
        }

        // The returned text is the re-formatted one, not the input. For example, " keep = Coal:
        // 007 " becomes "keep=Coal:7".
        formatted = Format(rules);
        if (formatted.Length > MaxLength)
        {
            reason = "the text is longer than " + MaxLength + " characters";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A null collection matches nothing, so any named kind makes Validate fail.
    /// </summary>
    static bool Contains(ICollection<string> kinds, string kind)
    {
        if (kinds == null)
        {
            return false;
        }
        foreach (var k in kinds)
        {
            if (string.Equals(k, kind, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Names are limited to 64 characters and may not contain whitespace or any separator (':',
    /// '=', ';', ','). This means a name written by Format cannot split a section or pair when the
    /// text is parsed again.
    /// </summary>
    static bool IsName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 64)
        {
            return false;
        }
        foreach (var ch in name)
        {
            if (char.IsWhiteSpace(ch) || ch == ':' || ch == '=' || ch == ';' || ch == ',')
            {
                return false;
            }
        }
        return true;
    }

    static IEnumerable<string> Sorted(IEnumerable<string> names) =>
        names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

    static string Pairs(Dictionary<string, int> map)
    {
        var sb = new StringBuilder();
        foreach (var name in Sorted(map.Keys))
        {
            if (sb.Length > 0)
            {
                sb.Append(',');
            }
            // Amounts are written with the invariant culture, so they come out as plain digits
            // that ParsePairs accepts under NumberStyles.None.
            sb.Append(name).Append(':').Append(map[name].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
