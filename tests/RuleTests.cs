/*
 * Tests the rule logic without a world. RuleText checks and normalizes a station's rule text, and
 * RuleResolver combines station rules with world rules. PanelModel turns panel rows into text and
 * cycles a row's mode, PeerRules decides ward access and player-ID claims, and AutomationPlanner
 * picks what to feed and where output goes. Takes and Makes are the item names the tested station
 * accepts and produces. Only the fuel test boots a world.
 */
using System.Collections.Generic;
using System.Linq;
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    public sealed class RuleTests : Host
    {
        static readonly string[] Takes = { "a", "b", "C", "coal", "wood" };
        static readonly string[] Makes = { "Copper" };

        [Fact]
        public void ValidateGivesTheCanonicalSortedText()
        {
            // Keys and names match regardless of case, spaces and empty list entries are dropped,
            // and A folds into a within allow without an error. Amounts lose leading zeros (007
            // becomes 7). Sections are sorted allow, never, keep, stop, and names inside each are
            // sorted regardless of case.
            Assert.True(RuleText.Validate(" Never=b ; allow= C,a,,A ;STOP=Copper:007;keep=wood:10, coal:100000",
                Takes, Makes, out string text, out string reason));
            Assert.Null(reason);
            Assert.Equal("allow=a,C;never=b;keep=coal:100000,wood:10;stop=Copper:7", text);

            // Null is valid and gives empty text.
            Assert.True(RuleText.Validate(null, Takes, Makes, out text, out _));
            Assert.Equal("", text);

            // The length counts the text as given, even when it would parse to nothing.
            Assert.True(RuleText.Validate("allow=" + new string(',', 506), Takes, Makes, out text, out _));
            Assert.Equal("", text);
            Assert.False(RuleText.Validate("allow=" + new string(',', 507), Takes, Makes, out text, out reason));
            Assert.Equal("the text is 513 characters, more than 512", reason);
        }

        /// <summary>
        /// Amounts must be whole numbers from 0 to 100000. A name repeated in keep, or a repeated
        /// key, is an error. Never and keep must name something the station takes, and stop
        /// something it makes.
        /// </summary>
        [Theory]
        [InlineData("allow=a b", "'a b' is not an item name")]
        [InlineData("allow", "'allow' is not key=value")]
        [InlineData("=a", "'=a' is not key=value")]
        [InlineData("keep=wood", "'wood' is not name:amount")]
        [InlineData("keep=wood:1:2", "'wood:1:2' is not name:amount")]
        [InlineData("keep=a b:1", "'a b:1' does not start with an item name")]
        [InlineData("keep=wood:-1", "'wood:-1' needs a whole number from 0 to 100000")]
        [InlineData("keep=wood:100001", "'wood:100001' needs a whole number from 0 to 100000")]
        [InlineData("keep=wood:1,Wood:2", "'Wood' is listed twice; the first one counts")]
        [InlineData("allow=wood;ALLOW=coal", "'allow' appears twice; the first one counts")]
        [InlineData("color=red", "'color' is not one of allow, never, keep, stop")]
        [InlineData("never=Copper", "this station does not take Copper")]
        [InlineData("keep=Copper:1", "this station does not take Copper")]
        [InlineData("stop=wood:1", "this station does not make wood")]
        public void ValidateRefusesWithTheFirstProblem(string text, string reason)
        {
            // On refusal the formatted text is empty and only the first problem is reported.
            Assert.False(RuleText.Validate(text, Takes, Makes, out string formatted, out string got));
            Assert.Equal(reason, got);
            Assert.Equal("", formatted);
        }

        static StationRules Own(string text) => RuleText.ParseStation(text, null);

        /// <summary>
        /// World rules for the resolver tests: never Coal, keep Wood 50, stop Copper 200, and
        /// KeepInChest 10, which the Ore row with station rules off returns as its keep.
        /// </summary>
        static WorldRules World_()
        {
            var world = new WorldRules { KeepInChest = 10 };
            world.Never.Add("Coal");
            world.Keep["Wood"] = 50;
            world.Stop["Copper"] = 200;
            return world;
        }

        [Theory]
        [InlineData("Wood", true, false, true)]   // never before allow
        [InlineData("coal", true, true, true)]    // station allow over world never
        [InlineData("Coal", false, false, false)]    // station rules off
        [InlineData("Ore", true, true, false)]
        public void MayTakePutsTheStationOverTheWorld(string kind, bool on, bool takes, bool byStation)
        {
            // With station rules on, the station's lists decide first and never beats allow for
            // Wood; the station's allow of Coal overrides the world's never. With station rules
            // off (Coal) or for an item the station leaves out (Ore), the world decides and the
            // source is not Station.
            Assert.Equal(takes, RuleResolver.MayTake(kind, World_(), Own("allow=Coal,Wood;never=Wood"), on, out RuleSource got));
            Assert.Equal(byStation, got == RuleSource.Station);
        }

        [Theory]
        [InlineData("Coal", true, 0, true)]
        [InlineData("Ore", true, 3, true)]
        [InlineData("Ore", false, 10, false)]
        [InlineData("wood", true, 50, false)]
        public void KeepForClampsAndFallsBackToTheWorld(string kind, bool on, int keep, bool byStation)
        {
            // The station's -5 for Coal clamps to 0, and Ore gives 3 from the station. With
            // station rules off, Ore falls back to 10, and lowercase wood finds the world's Wood
            // 50.
            var own = Own("keep=Ore:3");
            own.Keep["Coal"] = -5;
            Assert.Equal(keep, RuleResolver.KeepFor(kind, World_(), own, on, out RuleSource got));
            Assert.Equal(byStation, got == RuleSource.Station);
        }

        [Theory]
        [InlineData("Copper", true, 200, false)]
        [InlineData("Iron", true, 0, true)]
        [InlineData("Iron", false, RuleResolver.NoStop, false)]
        [InlineData("Tin", true, RuleResolver.NoStop, false)]
        public void StopForClampsAndIsNoStopWhenUnset(string output, bool on, int stop, bool byStation)
        {
            // Stop works the same way: Iron's -3 clamps to 0 from the station, Copper takes the
            // world's 200, and an output set nowhere gets NoStop.
            var own = new StationRules();
            own.Stop["Iron"] = -3;
            Assert.Equal(stop, RuleResolver.StopFor(output, World_(), own, on, out RuleSource got));
            Assert.Equal(byStation, got == RuleSource.Station);
        }

        /// <summary>
        /// Stock at or above the stop counts as reached, so 0 against 0 is reached at once. NoStop
        /// is not reached even at 100000.
        /// </summary>
        [Theory]
        [InlineData(199, 200, false)]
        [InlineData(200, 200, true)]
        [InlineData(0, 0, true)]
        [InlineData(100000, RuleResolver.NoStop, false)]
        public void StopReachedAtTheLimit(int stock, int stop, bool reached) =>
            Assert.Equal(reached, RuleResolver.StopReached(stock, stop));

        [Fact]
        public void PanelEmptyAmountWritesNoKeyButZeroDoes()
        {
            // An empty amount writes no key, but 0 is written even with surrounding spaces. Coal,
            // with no mode set, writes no allow or never.
            var state = new PanelState();
            state.Takes.Add(new TakeRow { Kind = "Wood", Mode = TakeMode.Allow, Keep = "" });
            state.Takes.Add(new TakeRow { Kind = "Coal", Keep = " 0 " });
            state.Makes.Add(new MakeRow { Kind = "Copper", Stop = "0" });
            state.Makes.Add(new MakeRow { Kind = "Tin", Stop = "" });

            Assert.True(PanelModel.ToText(state, out string text, out string error));
            Assert.Null(error);
            Assert.Equal("allow=Wood;keep=Coal:0;stop=Copper:0", text);
        }

        [Theory]
        [InlineData("Wood", "Takes (world)|Never|Takes|Takes (world)")]
        [InlineData("Coal", "Never (world)|Takes|Never|Never (world)")]
        public void PanelModeCycleStartsWithWhatTheWorldDoesNot(string kind, string texts)
        {
            // The first click goes against the world's rule. Wood, which the world takes, goes to
            // Never first. Coal, which the world never takes, goes to Takes first. The third click
            // returns to the world setting.
            TakeRow row = PanelModel.Build(new[] { "Wood", "Coal" }, null, null, World_(), null).Takes.Single(r => r.Kind == kind);
            var seen = new List<string> { PanelModel.ModeText(row) };
            for (int i = 0; i < 3; i++)
            {
                row.Mode = PanelModel.Next(row);
                seen.Add(PanelModel.ModeText(row));
            }
            Assert.Equal(texts, string.Join("|", seen));
        }

        [Theory]
        [InlineData("-1", "", "Keep for Wood must be a whole number from 0 to 100000.")]
        [InlineData("1,000", "", "Keep for Wood must be a whole number from 0 to 100000.")]
        [InlineData("5", "100001", "Stop at for Copper must be a whole number from 0 to 100000.")]
        public void PanelRefusesABadAmount(string keep, string stop, string message)
        {
            // Messages name the field and the item, and "1,000" is refused, so group separators
            // are not accepted.
            var state = new PanelState();
            state.Takes.Add(new TakeRow { Kind = "Wood", Keep = keep });
            state.Makes.Add(new MakeRow { Kind = "Copper", Stop = stop });

            Assert.False(PanelModel.ToText(state, out string text, out string error));
            Assert.Equal(message, error);
            Assert.Equal("", text);
        }

        // Each ward is Enabled, Covers, Permits as 1 or 0.
        [Theory]
        [InlineData("", true)]
        [InlineData("110", false)]
        [InlineData("110 111", true)]
        [InlineData("111 110", true)]
        [InlineData("100 010", true)]
        [InlineData("011 110", false)]
        [InlineData("101 110", false)]
        public void WardAllowsWhenOneCoveringWardPermits(string wards, bool allows)
        {
            // Each code becomes one WardView. Wards that are not both enabled and covering are
            // ignored. The result allows when no ward is left or one of the remaining wards
            // permits, so "011 110" is refused even though the first ward permits.
            var view = wards.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new WardView { Enabled = w[0] == '1', Covers = w[1] == '1', Permits = w[2] == '1' });
            Assert.Equal(allows, PeerRules.WardAllows(view));
        }

        [Theory]
        [InlineData(5L, 5L, true)]
        [InlineData(5L, 6L, false)]
        [InlineData(0L, 0L, false)]
        public void ClaimMatchesOnlyANonZeroSameId(long derived, long claimed, bool matches) =>
            Assert.Equal(matches, PeerRules.ClaimMatches(derived, claimed));

        [Theory]
        [InlineData("fire", 9f, true)]
        [InlineData("fire", 9.2f, false)]
        [InlineData("smelter", 19f, true)]
        [InlineData("smelter", 19.5f, false)]
        [InlineData("oven", 9f, true)]
        [InlineData("oven", 9.5f, false)]
        public void FuelRoomForOneMorePiece(string kind, float fuel, bool room)
        {
            Boot();
            Component piece = kind == "fire" ? World.Fire(Vector3.zero)
                : kind == "oven" ? World.Oven(Vector3.zero) : World.Smelter(Vector3.zero);
            Station station = Station.Of(piece);
            station.Zdo.Set(ZDOVars.s_fuel, fuel);

            // Room holds at 9 but not 9.2 for a fire, at 19 but not 19.5 for a smelter, and at 9
            // but not 9.5 for an oven.
            Assert.Equal(room, station.FuelRoom);
        }

        /// <summary>
        /// A candidate chest for Choose with its item counts.
        /// </summary>
        static AutoSource Chest(int id, float distance, bool usable, params (string, int)[] holds)
        {
            var source = new AutoSource { Id = id, Distance = distance, Usable = usable };
            foreach (var (kind, count) in holds) source.Holds[kind] = count;
            return source;
        }

        [Theory]
        [InlineData(5, 0, "Coal@3")] // the nearest usable chest wins over the kinds' order
        [InlineData(5, 6, "Ore@1")]  // 6 ore in all chests, 5 stay behind
        [InlineData(6, 6, null)]
        public void ChooseKeepsTheReserveAndTakesFromTheNearestUsableChest(int oreKeep, int coalKeep, string choice)
        {
            var sources = new[]
            {
                Chest(1, 10f, true, ("Ore", 3)),
                Chest(2, 2f, false, ("Ore", 3), ("Coal", 5)),
                Chest(3, 5f, true, ("Coal", 1)),
            };
            // The reserve counts every chest, usable or not. In the first row, ore has 6 across
            // all chests minus a keep of 5, leaving 1, and coal has 6 minus 0. The nearest usable
            // chest holding a feedable kind, chest 3 at 5 m, wins over chest 1 even though Ore
            // comes first. In the second row coal's 6 are all kept, so ore comes from chest 1. In
            // the third row nothing is spare.
            FeedChoice got = AutomationPlanner.Choose(new[] { "Ore", "Coal" }, sources, k => k == "Ore" ? oreKeep : coalKeep);
            Assert.Equal(choice, got == null ? null : got.Kind + "@" + got.SourceId);
        }

        [Theory]
        [InlineData(5, "2:5")]
        [InlineData(30, "2:10 1:20")]
        [InlineData(70, "2:10 1:50")]
        public void PlanOutputFillsHoldingChestsFirstAndNeverMoreThanTheStack(int stack, string moves)
        {
            var targets = new[]
            {
                new AutoTarget { Id = 1, Distance = 1f, Accepts = true, EmptySlots = 1 },
                new AutoTarget { Id = 2, Distance = 9f, Accepts = true, HoldsKind = true, FreeInStacks = 10 },
                new AutoTarget { Id = 3, Distance = 0f, Accepts = false, HoldsKind = true, EmptySlots = 5 },
                new AutoTarget { Id = 4, Distance = 2f, Accepts = true, HoldsKind = true },
            };
            // Chests already holding the kind come first even when farther (chest 2 at 9 m takes
            // up to its 10 free), then empty slots of up to 50 each. Chest 3 does not accept, and
            // chest 4 has no room. With 70, 10 go to chest 2 and 50 to chest 1, and the rest is
            // not placed.
            Assert.Equal(moves, string.Join(" ", AutomationPlanner.PlanOutput(stack, 50, targets).Select(m => m.TargetId + ":" + m.Amount)));
        }

        [Fact]
        public void FeedableKindsKeepsTheStationsOrder() =>
            Assert.Equal(new[] { "c", "b" }, AutomationPlanner.FeedableKinds(new[] { "c", "a", "b" }, k => k != "a"));
    }
}
