// Stand-in for Zone Storage, the maker's other plug-in, which is served nowhere. Zones cover an
// area; in each, chests belong to piles named after the item kind they hold. Its lookup gives
// the chests of the zone around a point, each with its pile name. Only the start and the tests
// load it.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

[BepInPlugin("com.garletor.peldebex.zonestorage", "Zone Storage", "0.4.0")]
public sealed class ZoneStoragePlugin : BaseUnityPlugin
{
    public sealed class Zone
    {
        public Vector3 Center;
        public float Radius;
        public readonly List<Container> Chests = new List<Container>();
        public readonly List<string> Piles = new List<string>();

        public Zone Pile(string pile, Container chest)
        {
            Chests.Add(chest);
            Piles.Add(pile);
            return this;
        }
    }

    public static readonly List<Zone> Zones = new List<Zone>();

    public static Zone AddZone(Vector3 center, float radius)
    {
        Zone zone = new Zone { Center = center, Radius = radius };
        Zones.Add(zone);
        return zone;
    }

    /// <summary>The chests and pile names of the first zone that covers the point; none outside.</summary>
    public static void StorageAt(Vector3 point, List<Container> chests, List<string> piles)
    {
        Zone zone = Zones.Find(z => Vector3.Distance(z.Center, point) <= z.Radius);
        if (zone == null) return;
        for (int i = 0; i < zone.Chests.Count; i++)
        {
            if (!zone.Chests[i]) continue;
            chests.Add(zone.Chests[i]);
            piles.Add(zone.Piles[i]);
        }
    }
}
