/*
 * Declares every setting of the plugin and binds it in the constructor. The three local entries
 * are bound directly on the BepInEx ConfigFile. The rest go through the SyncedConfig passed in,
 * which hands back SyncedEntry values. Callers read each field through .Value after construction.
 * The SyncedConfig therefore has to exist before this object is built, as Plugin.Awake arranges.
 */
using BepInEx.Configuration;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Stoker
{
    internal sealed class ModConfig
    {
        /// <summary>
        /// Only read once in Plugin.Start, so changing it while the game runs has no effect until
        /// the next start.
        /// </summary>
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Bound on the plain ConfigFile rather than the SyncedConfig, unlike the fields below it.
        /// </summary>
        public ConfigEntry<KeyCode> RulesKey;

        public SyncedEntry<float> RangeMeters;
        public SyncedEntry<bool> AutoEnabled;
        public SyncedEntry<int> TickSeconds;
        public SyncedEntry<bool> CollectOutput;
        public SyncedEntry<string> NeverFeed;
        /// <summary>
        /// Zero, the default, means no reserve for kinds that Keep does not list.
        /// </summary>
        public SyncedEntry<int> KeepInChest;
        public SyncedEntry<string> Keep;
        public SyncedEntry<string> StopAt;
        public SyncedEntry<bool> Fires;
        public SyncedEntry<bool> StationRules;

        /// <summary>
        /// Each section and key pair is what identifies an entry in the .cfg file, so renaming one
        /// makes BepInEx treat it as a new entry with its default value.
        /// </summary>
        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. " +
                "Needs a restart. A server with the mod on refuses clients that have it off.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            RulesKey = file.Bind("Keys", "RulesKey", KeyCode.BackQuote,
                "While you look at a station, fire, or oven that can feed itself, " +
                "opens its rules panel. The default is the key left of 1 (` on a US keyboard). " +
                "KeyCode.None turns the key off.");

            // The float range 1 to 50 travels with the entry, so zero or negative distances fall
            // outside what the setting accepts.
            RangeMeters = synced.Bind("Range", "Meters", 10f,
                "Without Zone Storage, a station feeds from fixed containers within this many " +
                "meters, measured in three dimensions. Carts and ships never count. " +
                "With Zone Storage installed, its zones decide instead and this is not used.",
                new AcceptableValueRange<float>(1f, 50f));

            // A synced bool like Fires and StationRules; Plugin.On takes such an entry together
            // with a patch group to decide whether a feature is on.
            AutoEnabled = synced.Bind("Automation", "Enabled", true,
                "Master switch for stations that feed themselves. Each station is still off until " +
                "a player turns it on with the alternate Use (Shift + Use) or from its rules panel. " +
                "When false nothing feeds itself and the alternate Use does what the game does; " +
                "the state of each station is kept.");

            // Whole seconds only; the lower bound of 1 keeps the period above zero.
            TickSeconds = synced.Bind("Automation", "TickSeconds", 5,
                "How often a station on auto feed takes one input and one fuel, in seconds.",
                new AcceptableValueRange<int>(1, 3600));

            CollectOutput = synced.Bind("Automation", "CollectOutput", true,
                "While a station is on auto feed, its finished output goes into one of its " +
                "containers when one has room. When false the output drops at the station as in the game.");

            // The default is one comma separated string with no spaces, while the other list
            // settings below default to empty.
            NeverFeed = synced.Bind("Automation", "NeverFeed",
                "FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood",
                "Item prefab names, separated by commas, that a station never takes by itself. " +
                "A station's own Allow rule can let it take one anyway. Feeding by hand is never affected.");

            // The upper bound is the largest amount the rules panel accepts in PanelModel.Amount.
            KeepInChest = synced.Bind("Automation", "KeepInChest", 0,
                "A station never takes a kind by itself when that would leave fewer than this many " +
                "of it in its containers. Used for every kind that Keep does not list.",
                new AcceptableValueRange<int>(0, RuleText.MaxAmount));

            // Starts empty, so by default KeepInChest is the reserve for every kind.
            Keep = synced.Bind("Automation", "Keep", "",
                "Per kind reserves as prefab:amount pairs separated by commas, for example " +
                "Wood:50,Coal:20. A station never takes a kind by itself when that would leave " +
                "fewer than its amount in its containers.");

            // Empty by default, so no output has a limit until one is listed.
            StopAt = synced.Bind("Automation", "StopAt", "",
                "Per output limits as prefab:amount pairs separated by commas, for example " +
                "Coal:200. A station does not take an input by itself while its containers, plus " +
                "what it already has queued, hold that many or more of what the input turns into.");

            Fires = synced.Bind("Automation", "Fires", true,
                "Fires, hearths, braziers, sconces, torches, and the oven's fuel can be put on auto " +
                "feed. When false none of them feeds itself; the state of each is kept.");

            StationRules = synced.Bind("Automation", "StationRules", true,
                "Rules set on a single station through its panel are used. When false every " +
                "station follows the world rules; the stored station rules are kept and ignored.");
        }
    }
}
