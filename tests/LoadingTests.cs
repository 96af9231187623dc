/*
 * Checks start-up: values read from the config file, every patch group applied, and the Enabled
 * and batch-mode switches leaving the matching parts unset.
 */
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Stoker.Tests
{
    public sealed class LoadingTests : Host
    {
        [Fact]
        public void LoadsWithTheSettingsOfItsFile()
        {
            Boot("[Range]", "Meters = 99", "[Automation]", "TickSeconds = 7");

            // Meters 99 in the file comes back as 50 and appears as 50 m in the load line, while
            // TickSeconds 7 is taken as written.
            Assert.Equal(50f, Plugin.Cfg.RangeMeters.Value);
            Assert.Equal(7, Plugin.Cfg.TickSeconds.Value);
            Assert.All(new[] { Plugin.Handshake, Plugin.Network, Plugin.Stations, Plugin.Fires, Plugin.Panel }, g => Assert.True(g.Applied));
            Assert.True(Logged("PeldeBex Stoker 1.0.0 loaded. Sources: chests within 50 m."));
        }

        [Fact]
        public void DisabledLeavesEverythingOff()
        {
            // With Enabled false the plugin is inactive, Network and Handshake stay null, and
            // alt-use on a smelter is not handled.
            Boot("[General]", "Enabled = false");
            Smelter smelter = World.Smelter(Vector3.zero);

            Assert.True(Logged("Disabled in config. No patches, no RPCs."));
            Assert.False(Plugin.Active);
            Assert.Null(Plugin.Network);
            Assert.Null(Plugin.Handshake);
            Assert.False(AltUse(smelter));
        }

        [Fact]
        public void BatchModeGetsNoPanel()
        {
            // Batch mode removes only the panel; the station patches are still applied.
            Application.isBatchMode = true;
            Boot();

            Assert.Null(Plugin.Panel);
            Assert.True(Plugin.Stations.Applied);
            Assert.False(RulesPanel.Available);
        }
    }
}
