/*
 * Runs the plugin's lifetime on BepInEx's Unity hooks. Awake builds the ModInfo, then the
 * SyncedConfig, then ModConfig, which binds through the SyncedConfig, and then starts logging.
 * Start turns the mod on in stages: the handshake patch must apply, the network group gates the
 * station and fire groups, and the panel group needs a graphics device. Active is set only at the
 * end of Start, and Update, OnGUI and OnDestroy do nothing until then.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Stoker.Patches;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// PeldeBex Stoker. Stations and fires that feed themselves from nearby containers.
    /// Without Zone Storage it reads the containers placed within a fixed range; with it,
    /// Zone Storage's zones decide.
    /// </summary>
    [BepInPlugin("com.garletor.peldebex.stoker", "PeldeBex Stoker", "1.0.0")]
    [BepInDependency("com.garletor.peldebex.zonestorage", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;

        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Stations;
        internal static PatchGroup Fires;
        internal static PatchGroup Panel;

        internal static bool Active { get; private set; }

        private void Awake()
        {
            Mod = new ModInfo("com.garletor.peldebex.stoker", "PeldeBex Stoker", "1.0.0");
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);

            // Passes a lambda instead of the current value, so Log can read DebugLogging later
            // rather than once here.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.Init(Mod, Synced);

            // The handshake cannot be optional: without it the mod stays off.
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Handshake.Applied)
            {
                Log.Error("The version handshake could not be patched. Stoker stays off, "
                    + "because it is not safe without it.");
                return;
            }

            // Stations and Fires are attempted only after Network applies; otherwise they stay
            // null, which On treats as off.
            Network = PatchGroup.Apply(Mod, "auto feed", NetworkPatches.All);
            if (Network.Applied)
            {
                Stations = PatchGroup.Apply(Mod, "auto feed for smelters and kilns", StationPatches.All);
                Fires = PatchGroup.Apply(Mod, "auto feed for fires and the oven", FirePatches.All);
            }
            else
            {
                Log.Error("The RPC and container patches could not be applied. "
                    + "No station feeds itself.");
            }

            // A headless process gets no panel.
            bool headless = Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!headless)
            {
                Panel = PatchGroup.Apply(Mod, Names.PanelGroup, PanelPatches.All);
                if (!Panel.Applied)
                {
                    Log.Error("The panel's input patches could not be applied, so the rules panel "
                        + "stays shut. Auto feed still works.");
                }
            }

            ZoneStorageLink.Init();

            Synced.Changed += StationAutomation.OnSettingsChanged;

            // Set last, so Update and OnGUI never run against a half started mod.
            Active = true;
            Log.Info(Mod.Name + " " + Mod.Version + " loaded. Sources: " + ZoneStorageLink.Describe() + ".");
        }

        private void Update()
        {
            if (!Active)
            {
                return;
            }

            // Unscaled time keeps the tick going even when Time.timeScale is changed.
            Synced.Tick(Time.unscaledTime);
            RulesPanel.Update();
        }

        private void OnGUI()
        {
            if (!Active)
            {
                return;
            }

            RulesPanel.OnGui();
        }

        private void OnDestroy()
        {
            if (!Active)
            {
                return;
            }

            RulesPanel.Shutdown();
        }

        /// <param name="group">null when a group was not applied.</param>
        internal static bool On(PatchGroup group, SyncedEntry<bool> toggle)
        {
            // The null test comes first so an unapplied group never throws. For example, Fires
            // being null gives false whatever the toggle or session.
            return group != null && group.Applied && toggle.Value && VersionHandshake.SessionActive;
        }
    }
}
