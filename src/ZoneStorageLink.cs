using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// Zone Storage, when it is installed. It is a soft dependency, found through the Chainloader
    /// and reached by reflection, so Stoker loads without it. Zone Storage 0.3 runs smelters
    /// itself, so smelters stand down; a newer one answers the zone lookup.
    /// </summary>
    internal static class ZoneStorageLink
    {
        private static string _found;
        private static Action<Vector3, List<Container>, List<string>> _lookup;
        private static bool _lookupFailed;

        public static bool StandDown { get; private set; }
        public static bool LookupAvailable => _lookup != null;

        public static void Init()
        {
            _found = null;
            _lookup = null;
            _lookupFailed = false;
            StandDown = false;
            if (!Chainloader.PluginInfos.TryGetValue(Names.ZoneStorageGuid, out PluginInfo info) || info.Instance == null)
            {
                return;
            }
            Version version = info.Metadata.Version;
            _found = "Zone Storage " + version;
            if (version.Major == 0 && version.Minor == 3)
            {
                StandDown = true;
                return;
            }
            // The lookup fills the chests of the zone around a point, with each chest's pile name
            // at the same index, and leaves both empty outside every zone.
            MethodInfo method = info.Instance.GetType().GetMethod("StorageAt", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(Vector3), typeof(List<Container>), typeof(List<string>) }, null);
            if (method == null)
            {
                Log.Warning(_found + " has no zone lookup; stations read the chests in range instead.");
                return;
            }
            _lookup = (Action<Vector3, List<Container>, List<string>>)Delegate.CreateDelegate(
                typeof(Action<Vector3, List<Container>, List<string>>), method);
        }

        /// <summary>Where stations take from, for the log line at start.</summary>
        public static string Describe()
        {
            string range = "chests within " + Plugin.Cfg.RangeMeters.Value.ToString("0.#") + " m";
            if (StandDown)
            {
                return _found + " runs smelters; fires and the oven use " + range;
            }
            return LookupAvailable ? _found + " zones" : range;
        }

        /// <summary>
        /// The chests of the zone around a point and their pile names, in parallel lists. True
        /// when the lookup answered, even with no zone; false when it failed.
        /// </summary>
        public static bool TryStorageAt(Vector3 point, List<Container> chests, List<string> piles)
        {
            chests.Clear();
            piles.Clear();
            try
            {
                _lookup(point, chests, piles);
                return true;
            }
            catch (Exception e)
            {
                if (!_lookupFailed)
                {
                    _lookupFailed = true;
                    Log.Warning("Zone Storage's lookup failed; stations read the chests in range instead. " + e.Message);
                }
                chests.Clear();
                piles.Clear();
                return false;
            }
        }
    }
}
