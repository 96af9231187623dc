/*
 * Drives auto feed end to end through the Host base. Each test calls Boot, sometimes with a config
 * section and rule line, and builds stations and chests with World. It switches feed with AltUse,
 * then advances time with Ticks or Engine.Run. Results are read back as item counts in chests and
 * on the ground, through StationAutomation on the Station wrapper, and through the hover text of
 * each station's add-ore switch.
 */
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    /// <summary>Auto feed at smelters, fires and the oven, as the game's updates drive it.</summary>
    public sealed class StationTests : Host
    {
        /// <summary>
        /// StationAutomation.IsAuto takes the Station that Station.Of builds from the piece, so a
        /// smelter, fire or oven is checked the same way.
        /// </summary>
        private static bool Auto(Component piece) => StationAutomation.IsAuto(Station.Of(piece));

        [Fact]
        public void AltUseSwitchesSmelterFireAndOvenAndSaysSo()
        {
            Boot();
            Component[] stations = { World.Smelter(Vector3.zero), World.Fire(Vector3.zero), World.Oven(Vector3.zero) };

            foreach (Component station in stations)
            {
                Assert.True(AltUse(station));
                Assert.True(Auto(station));
            }
            // Each switch adds one message in station order, so the list holds exactly these three
            // lines before the smelter is used again.
            Assert.Equal(new[] { "Auto feed: on", "Auto feed: on", "Auto feed: on" }, Player.m_messages);
            // A second alt use on the same smelter turns it off again and adds the fourth message,
            // at index 3.
            AltUse(stations[0]);
            Assert.False(Auto(stations[0]));
            Assert.Equal("Auto feed: off", Player.m_messages[3]);
        }

        [Fact]
        public void AltUseInAWardThePlayerMayNotUseIsRefused()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            // The ward stands on the smelter's spot, and the assertions show that the switch is
            // refused, the state stays off and the private-area message is shown.
            World.Ward(Vector3.zero, 2002);

            Assert.False(AltUse(smelter));
            Assert.False(Auto(smelter));
            Assert.Contains("This area is private", Player.m_messages);
        }

        [Fact]
        public void AltUseIsTheGamesWhereTheGameUsesItOrAutomationIsOff()
        {
            Boot();
            // With canTurnOff the fire has an alt use of its own in the game, and alt use then
            // clears the fire's enabled flag instead of switching auto feed.
            Fireplace lamp = World.Fire(Vector3.zero, canTurnOff: true);
            Smelter smelter = World.Smelter(Vector3.zero);
            // The ore in the player's inventory lets the game's own alt use at the smelter queue
            // exactly one ore once automation is disabled.
            Player.GetInventory().AddItem("CopperOre", 1, 1, 0, 0L, "");

            Assert.True(AltUse(lamp));
            Assert.False(lamp.m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true));
            Assert.False(Auto(lamp));

            // Once Automation Enabled is false, alt use still returns true, but it runs the game's
            // action and leaves auto feed off.
            Set("Automation", "Enabled", false);
            Assert.True(AltUse(smelter));
            Assert.Equal(1, smelter.GetQueueSize());
            Assert.False(Auto(smelter));
        }

        /// <summary>
        /// The busy chest at 1 m is nearest but in use, so the chest at 3 m gives one ore and one
        /// coal, taking both from 5 to 4, while busy and next keep all 5.
        /// </summary>
        [Fact]
        public void SmelterTakesOneOreAndOneCoalPerTickFromTheNearestUsableChest()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            Container busy = World.Chest("busy", new Vector3(1f, 0f, 0f), ("CopperOre", 5), ("Coal", 5));
            busy.m_inUse = true;
            Container near = World.Chest("near", new Vector3(3f, 0f, 0f), ("CopperOre", 5), ("Coal", 5));
            Container next = World.Chest("next", new Vector3(6f, 0f, 0f), ("CopperOre", 5), ("Coal", 5));
            AltUse(smelter);

            Ticks(1);

            Assert.Equal(1, smelter.GetQueueSize());
            Assert.Equal(1f, smelter.GetFuel());
            Assert.Equal((4, 4), (Count(near, "CopperOre"), Count(near, "Coal")));
            Assert.Equal((5, 5), (Count(busy, "CopperOre"), Count(next, "Coal")));

            // Switched off and on again, it waits a whole tick before it takes more.
            AltUse(smelter);
            Engine.Run(20f);
            AltUse(smelter);
            // Four seconds after switching back on, the queue still holds only the ore from the
            // first tick.
            Engine.Run(4f);
            Assert.Equal(1, smelter.GetQueueSize());
        }

        /// <summary>
        /// Each chest holds ore but is ruled out on one ground: private, on a cart, under a ship,
        /// unplaced, or at 10.5 m, just past the 10 m reach shown in the hover text. After two
        /// ticks nothing is queued, and the state text carries no idle reason.
        /// </summary>
        [Fact]
        public void PrivateCartShipUnplacedAndFarChestsAreNotRead()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            World.Chest("private", Vector3.zero, ("CopperOre", 5)).m_privacy = Container.PrivacySetting.Private;
            World.Chest("cart", Vector3.zero, ("CopperOre", 5)).m_wagon = World.Piece<Vagon>("cart", Vector3.zero);
            World.Chest("ship", Vector3.zero, ("CopperOre", 5)).transform.parent = World.Piece<Ship>("ship", Vector3.zero).transform;
            World.Piece<Container>("unplaced", Vector3.zero, 0L).GetInventory().AddItem("CopperOre", 5, 1, 0, 0L, "");
            World.Chest("far", new Vector3(10.5f, 0f, 0f), ("CopperOre", 5));
            AltUse(smelter);

            Ticks(2);

            Assert.Equal(0, smelter.GetQueueSize());
            Assert.Equal("Auto feed: on", StationAutomation.StateText(Station.Of(smelter)));
        }

        /// <summary>
        /// The chest holds 20 ore and 2 Copper, and one ore is already queued, so a StopAt limit of
        /// 3 holds ore back but 4 lets one be taken. Keep and KeepInChest at 20 leave nothing
        /// spare.
        /// </summary>
        [Theory]
        [InlineData("NeverFeed = CopperOre", false)]
        [InlineData("Keep = CopperOre:20", false)]
        [InlineData("KeepInChest = 20", false)]
        [InlineData("StopAt = Copper:3", false)]
        [InlineData("StopAt = Copper:4", true)]
        public void WorldRulesHoldInputBack(string rule, bool takes)
        {
            Boot("[Automation]", rule);
            Smelter smelter = World.Smelter(Vector3.zero);
            Container chest = World.Chest("chest", Vector3.zero, ("CopperOre", 20), ("Copper", 2), ("Coal", 50));
            smelter.QueueOre("CopperOre", false);
            AltUse(smelter);

            Ticks(1);

            Assert.Equal(takes ? 19 : 20, Count(chest, "CopperOre"));
            // Coal is drawn in every case, because these rules name only ore and bars.
            Assert.Equal(49, Count(chest, "Coal"));
        }

        [Fact]
        public void FuelGoesUpToEachStationsMaximum()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            smelter.m_maxFuel = 2;
            Fireplace fire = World.Fire(Vector3.zero);
            fire.m_maxFuel = 3f;
            CookingStation oven = World.Oven(Vector3.zero);
            oven.m_maxFuel = 2;
            Container chest = World.Chest("chest", Vector3.zero, ("Coal", 10), ("Wood", 10));
            foreach (Component station in new Component[] { smelter, fire, oven })
            {
                AltUse(station);
            }

            // Over four ticks the smelter stops at its maximum of 2 coal, leaving 8 of 10, and the
            // fire and oven draw 4 wood between them. Their fuel is rounded up because it can be
            // fractional after the run.
            Ticks(4);

            Assert.Equal(2f, smelter.GetFuel());
            Assert.Equal(8, Count(chest, "Coal"));
            Assert.Equal(3, Mathf.CeilToInt(fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)));
            Assert.Equal(2, Mathf.CeilToInt(oven.GetFuel()));
            Assert.Equal(6, Count(chest, "Wood"));
        }

        /// <summary>
        /// With collection on, the roomy chest takes 50 of the 60 bars, the full chest none, and 10
        /// drop. With it off, all 60 drop.
        /// </summary>
        [Theory]
        [InlineData(true, 50, 10)]
        [InlineData(false, 0, 60)]
        public void FinishedOutputLandsInAChestAndTheRestDrops(bool collect, int stored, int dropped)
        {
            Boot("[Automation]", "CollectOutput = " + collect);
            Smelter smelter = World.Smelter(Vector3.zero);
            Container full = World.Chest("full", Vector3.zero, ("Wood", 500));
            Container roomy = World.Chest("roomy", new Vector3(2f, 0f, 0f), ("Wood", 450));
            AltUse(smelter);

            smelter.Spawn("CopperOre", 60);

            Assert.Equal(stored, Count(roomy, "Copper"));
            Assert.Equal(0, Count(full, "Copper"));
            Assert.Equal(dropped, Dropped("Copper"));
        }

        /// <summary>
        /// The bars chest at 5 m lies farther away than the near chest at 1 m, yet it gets the bar
        /// because it already holds Copper. One second per product and 2 fuel make one bar in 2 s,
        /// taking it from 1 to 2.
        /// </summary>
        [Fact]
        public void ASmeltedBarGoesIntoTheChestThatAlreadyHoldsIt()
        {
            Boot();
            Smelter smelter = World.Smelter(Vector3.zero);
            smelter.m_secPerProduct = 1f;
            World.Chest("near", new Vector3(1f, 0f, 0f), ("Wood", 1));
            Container bars = World.Chest("bars", new Vector3(5f, 0f, 0f), ("Copper", 1));
            smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(2f);
            AltUse(smelter);

            Engine.Run(2f);

            Assert.Equal(2, Count(bars, "Copper"));
            Assert.Equal(0, Dropped("Copper"));
        }

        /// <summary>
        /// A StopAt limit of 0 is met at once, so after one tick the state reads on, with the
        /// reason in brackets. Before switching, the hover ends with the Shift + E and rules key
        /// hints.
        /// </summary>
        [Fact]
        public void HoverShowsTheStateTheIdleReasonTheHintAndTheRulesKey()
        {
            Boot("[Automation]", "StopAt = Copper:0");
            Smelter smelter = World.Smelter(Vector3.zero);
            World.Chest("chest", Vector3.zero, ("CopperOre", 5));

            Assert.EndsWith("\n[<color=yellow><b>Shift + E</b></color>] Auto feed: off\n[<color=yellow><b>`</b></color>] Rules (chests within 10 m)",
                smelter.m_addOreSwitch.GetHoverText());
            AltUse(smelter);
            Ticks(1);
            Assert.Contains("Auto feed: on (Copper at 0)", smelter.m_addOreSwitch.GetHoverText());
        }
    }
}
