using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using PeldeBex.Stoker.Example;
using UnityEngine;
using Xunit;

// The plug-in, the host and the game keep their state in statics, as in one game process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.Stoker.Tests
{
    /// <summary>
    /// Starts the plug-in as BepInEx and the game start it, one test at a time, and ends it after.
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected Player Player;

        protected Host()
        {
            End();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "stoker-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        public void Dispose() => End();

        private static void End()
        {
            RulesPanel.Close();
            World.Reset();
            Plugin.Mod = null;
            Plugin.Cfg = null;
            Plugin.Synced = null;
            Plugin.Handshake = Plugin.Network = Plugin.Stations = Plugin.Fires = Plugin.Panel = null;
            typeof(Plugin).GetProperty(nameof(Plugin.Active), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        }

        /// <summary>Writes the settings file, loads the plug-in, runs its Start and starts a world.</summary>
        protected void Boot(params string[] settings) => Boot(true, settings);

        protected void Boot(bool server, params string[] settings)
        {
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "com.garletor.peldebex.stoker.cfg"), settings);
            BepInEx.Bootstrap.Chainloader.Load<Plugin>();
            Engine.Step();
            Player = World.Start(server);
            Engine.Step();
        }

        /// <summary>Changes a setting in this machine's file while the game runs.</summary>
        protected static void Set<T>(string section, string key, T value)
        {
            ((Plugin)BepInEx.Bootstrap.Chainloader.PluginInfos["com.garletor.peldebex.stoker"].Instance).Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry);
            entry.Value = value;
        }

        protected static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

        protected static bool Shows(string text) => Engine.Shown.Any(l => l.Contains(text));

        /// <summary>Alternate Use on a station, the way the player does it.</summary>
        protected bool AltUse(Component piece) =>
            Player.Interact(piece is Smelter smelter ? smelter.m_addOreSwitch.gameObject : piece.gameObject, false, true);

        /// <summary>Game time for this many auto feed ticks of the default 5 s, after the first update starts the clock.</summary>
        protected static void Ticks(int ticks) => Engine.Run(0.5f + ticks * 5f);

        protected static int Count(Container chest, string kind) =>
            chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == kind).Sum(i => i.m_stack);

        protected static int Dropped(string kind) =>
            ItemDrop.s_instances.Where(d => d && d.name == kind).Sum(d => d.m_itemData.m_stack);
    }
}
