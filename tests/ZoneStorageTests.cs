/*
 * Runs Stoker with Zone Storage loaded through Chainloader and checks the log line that reports
 * which source of chests is in use. Under version 0.4.0, zones and their piles pick both the input
 * chests and the output chest. Under 0.3.1, smelters are left to Zone Storage while fires still
 * feed. Zone Storage's old auto key on a smelter is copied into Stoker's own key a single time.
 */
using BepInEx;
using BepInEx.Bootstrap;
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    /// <summary>Stoker beside Zone Storage: zones, the stand-down for 0.3, and its old switch.</summary>
    public sealed class ZoneStorageTests : Host
    {
        /// <summary>
        /// The ore pile at 15 m is used although it lies past 10 m. The loose chest at 1 m is
        /// ignored because no pile names it. Bars go to the Copper pile. The outside smelter has
        /// ore beside it but no zone around it, so it takes nothing.
        /// </summary>
        [Fact]
        public void ZonesDecideTheChestsAndTheOutputPile()
        {
            Chainloader.Load<ZoneStoragePlugin>();
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            Container ore = World.Chest("ore pile", new Vector3(15f, 0f, 0f), ("CopperOre", 5), ("Coal", 5));
            Container bars = World.Chest("bar pile", new Vector3(18f, 0f, 0f));
            Container loose = World.Chest("no pile", new Vector3(1f, 0f, 0f), ("CopperOre", 5));
            ZoneStoragePlugin.AddZone(Vector3.zero, 20f).Pile("CopperOre", ore).Pile("Copper", bars);
            Smelter outside = World.Smelter(new Vector3(100f, 0f, 0f));
            World.Chest("beside the outside one", new Vector3(101f, 0f, 0f), ("CopperOre", 5), ("Coal", 5));
            AltUse(smelter);
            AltUse(outside);

            Ticks(1);
            smelter.Spawn("CopperOre", 3);

            Assert.True(Logged("Sources: Zone Storage 0.4.0 zones."));
            Assert.Equal((4, 5), (Count(ore, "CopperOre"), Count(loose, "CopperOre")));
            Assert.Equal((3, 0), (Count(bars, "Copper"), Count(ore, "Copper")));
            Assert.Equal(0, outside.GetQueueSize());
            Assert.Contains("Rules (zone storage, but no zone covers this station)", outside.m_addOreSwitch.GetHoverText());
        }

        [Fact]
        public void UnderZoneStorage03SmeltersStandDownAndFiresFeed()
        {
            // Loaded as 0.3.1, Zone Storage keeps the smelter's switch refused and its hover
            // marked, while the fire still switches on.
            Chainloader.Load<ZoneStoragePlugin>(new BepInPlugin(Names.ZoneStorageGuid, "Zone Storage", "0.3.1"));
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            Fireplace fire = World.Fire(Vector3.zero);

            Assert.True(Logged("Sources: Zone Storage 0.3.1 runs smelters; fires and the oven use chests within 10 m."));
            Assert.False(AltUse(smelter));
            Assert.EndsWith("\nAuto feed: run by Zone Storage 0.3", smelter.m_addOreSwitch.GetHoverText());
            Assert.True(AltUse(fire));
        }

        /// <summary>
        /// The key set to 1 is carried over on the first tick, and resetting it to 0 does not turn
        /// feed off. Stoker's key stays 1, and the chest gives one ore on each of the two ticks, 5
        /// to 3.
        /// </summary>
        [Fact]
        public void ItsOldAutoSwitchIsCarriedOverOnce()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            Container chest = World.Chest("chest", Vector3.zero, ("CopperOre", 5));
            ZDO zdo = smelter.m_nview.GetZDO();
            zdo.Set(Names.ZoneStorageAutoKey, 1);

            Ticks(1);
            zdo.Set(Names.ZoneStorageAutoKey, 0);
            Ticks(1);

            Assert.True(Logged("Carried auto feed on over from Zone Storage 0.3 at smelter."));
            Assert.Equal(1, zdo.GetInt(Plugin.Mod.ZdoKey(Names.AutoKey)));
            Assert.Equal(3, Count(chest, "CopperOre"));
        }
    }
}
