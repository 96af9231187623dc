/*
 * Drives the rules panel the way a player does: hover a station, press the back-quote key, click
 * buttons by caption, type into fields, press keys, then check the stored rule text, the panel's
 * status and the chest contents. Open places a smelter and, 2 m away, a chest with 10 copper ore
 * and 10 coal, then opens the panel on whichever of the two is hovered. Frame runs two engine
 * steps after input so the panel's response can be checked.
 */
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    /// <summary>The rules panel as the station's owner uses it: keys, clicks and typing.</summary>
    public sealed class PanelTests : Host
    {
        private Smelter _smelter;
        private Container _chest;

        private void Open(bool hovering = true)
        {
            Boot();
            _smelter = World.Smelter(Vector3.zero);
            _chest = World.Chest("chest", new Vector3(2f, 0f, 0f), ("CopperOre", 10), ("Coal", 10));
            Player.m_hovering = hovering ? _smelter.m_addOreSwitch.gameObject : _chest.gameObject;
            ZInput.Press(KeyCode.BackQuote);
            Engine.Step();
        }

        private static void Frame()
        {
            Engine.Step();
            Engine.Step();
        }

        private string Rules => StationAutomation.GetRulesText(Station.Of(_smelter));

        [Fact]
        public void TheKeyOpensThePanelOnlyOnAHoveredStation()
        {
            // Hovering the chest opens nothing. On the smelter, the panel shows its 10 m range, an
            // empty keep field for each input and the world's rule as a hint.
            Open(hovering: false);
            Assert.False(RulesPanel.IsOpen);

            Player.m_hovering = _smelter.m_addOreSwitch.gameObject;
            ZInput.Press(KeyCode.BackQuote);
            Engine.Step();
            Assert.True(Shows("Smelter, feeding from chests within 10 m"));
            Assert.True(Shows("field keep:Coal = \"\""));
            Assert.True(Shows("hint: world: no limit"));
        }

        [Fact]
        public void ModeKeepAndStopAreSavedAsRuleTextAndUsed()
        {
            Open();
            // The first "Takes (world)" button belongs to CopperOre, and one click moves it to
            // Never, shown before saving.
            Engine.Click("Takes (world)");
            Engine.Type("keep:Coal", "5");
            Engine.Type("stop:Copper", "100");
            Frame();
            Assert.True(Shows("[Never]"));
            Engine.Key(KeyCode.Return);
            Frame();

            // The text is written as allow, never, keep, stop. After one tick with auto-feed on,
            // no ore leaves the chest and coal drops from 10 to 9, which stays above the keep of
            // 5.
            Assert.Equal("never=CopperOre;keep=Coal:5;stop=Copper:100", Rules);
            Assert.Equal("Saved.", RulesPanel.Status);
            AltUse(_smelter);
            Ticks(1);
            Assert.Equal((10, 9), (Count(_chest, "CopperOre"), Count(_chest, "Coal")));
        }

        [Fact]
        public void ABadAmountIsRefusedWithItsMessage()
        {
            Open();
            // 200000 is above the 100000 limit, so saving is refused, the rules stay empty and the
            // reason is shown.
            Engine.Type("keep:Coal", "200000");
            Frame();
            Engine.Click("Save  (Enter)");
            Frame();

            Assert.Equal("", Rules);
            Assert.True(Shows("Keep for Coal must be a whole number from 0 to 100000."));
        }

        [Fact]
        public void UseWorldRulesAndTheAutoToggle()
        {
            Open();
            // Rules set directly while the panel is open are cleared to empty by "Use world
            // rules", and the auto button turns feeding on.
            StationAutomation.SetRules(Player, Station.Of(_smelter), "", "never=Coal", false, out _);
            Frame();
            Engine.Click("Use world rules");
            Engine.Click("Auto feed: off");
            Frame();

            Assert.Equal("", Rules);
            Assert.True(StationAutomation.IsAuto(Station.Of(_smelter)));
            Assert.True(Shows("[Auto feed: on]"));
        }

        [Fact]
        public void OutsideItsWardThePanelOnlyReads()
        {
            Boot();
            // The ward belongs to player 2002, not to the local player, so the panel opens
            // read-only, shows its save button as off, and Save returns NoAccess.
            World.Ward(Vector3.zero, 2002);
            _smelter = World.Smelter(Vector3.zero);
            Player.m_hovering = _smelter.gameObject;
            ZInput.Press(KeyCode.BackQuote);
            Engine.Step();

            Assert.True(Shows("You have no access to this station's ward, so you can read these rules but not change them."));
            Assert.True(Shows("[(off) Save  (Enter)]"));
            Assert.Equal("NoAccess", RulesPanel.Save());
        }

        [Fact]
        public void EscAndWalkingAwayClose()
        {
            Open();
            Engine.Key(KeyCode.Escape);
            Frame();
            Assert.False(RulesPanel.IsOpen);

            ZInput.Press(KeyCode.BackQuote);
            Engine.Step();
            Assert.True(RulesPanel.IsOpen);
            // Moving the player 13 m from the smelter closes the panel on the next step.
            Player.transform.position = new Vector3(13f, 0f, 0f);
            Engine.Step();
            Assert.False(RulesPanel.IsOpen);
        }

        [Fact]
        public void WhileOpenTheGamesKeyReadsAreSwallowed()
        {
            Open();
            ZInput.Press(KeyCode.E);
            Engine.Step();
            // While the panel is open, the game's own reads of E return false. Raising
            // PanelInput.Bypass lets them through, and it is lowered again before the panel must
            // still see Escape.
            Assert.False(ZInput.GetKeyDown(KeyCode.E));

            PanelInput.Bypass++;
            Assert.True(ZInput.GetKeyDown(KeyCode.E));
            PanelInput.Bypass--;
            ZInput.Press(KeyCode.Escape);
            Engine.Step();
            Assert.False(RulesPanel.IsOpen);
        }
    }
}
