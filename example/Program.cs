/*
 * Runs the plug-in in one process. It loads Plugin through Chainloader, and loads
 * ZoneStoragePlugin first when --zone-storage is given. It then builds three stations and three
 * chests and drives frames through Engine. The player turns auto feed on at each station, a minute
 * of game time passes, and stations, chests and ground items are printed before and after. Last, a
 * Coal rule is typed into the rules panel on the smelter, the panel's lines are printed, and Esc
 * closes it.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace PeldeBex.Stoker.Example
{
    /// <summary>
    /// The start: does BepInEx's part (config file, Chainloader, Awake and Start) and the game's
    /// (a small world, a player, frames), then prints what the plug-in did.
    /// --zone-storage also loads the Zone Storage stand-in, with one zone around the stations.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool zones = args.Contains("--zone-storage");
            ManualLogSource.Print = true;
            World.Reset();

            // BepInEx: the plug-ins are listed and woken at launch; Start runs on the first frame.
            if (zones)
            {
                // This is loaded before Plugin. Chainloader.Load lists a plug-in in PluginInfos
                // before its GameObject wakes it, so ZoneStoragePlugin is already listed when
                // Plugin's Awake runs.
                Chainloader.Load<ZoneStoragePlugin>();
            }
            Chainloader.Load<Plugin>();
            Engine.Step();

            // The game: a world with a smelter, a fire and an oven, chests around them.
            Player player = World.Start();
            Smelter smelter = World.Smelter(Vector3.zero);
            // This sets ten seconds per bar instead of the 30-second default, so the 60-second run
            // below has time for several bars.
            smelter.m_secPerProduct = 10f;
            Fireplace fire = World.Fire(new Vector3(3f, 0f, 0f));
            CookingStation oven = World.Oven(new Vector3(-3f, 0f, 0f));
            // Measured from the smelter at the origin, the three chests lie about 4.5 (the square
            // root of 4² + 2²), 6 and 30 units away.
            Container ores = World.Chest("chest near", new Vector3(4f, 0f, 2f), ("CopperOre", 20), ("Coal", 30));
            Container wood = World.Chest("chest by the fire", new Vector3(6f, 0f, 0f), ("Wood", 20), ("Coal", 10));
            Container far = World.Chest("chest far away", new Vector3(30f, 0f, 0f), ("CopperOre", 50));
            if (zones)
            {
                // A 40-unit radius around the origin reaches all three chests, including the far
                // one at 30 units.
                ZoneStoragePlugin.AddZone(Vector3.zero, 40f).Pile("CopperOre", ores).Pile("Wood", wood).Pile("Copper", far);
            }
            Engine.Step();

            System.Console.WriteLine("\n== Before");
            Print(smelter, fire, oven, ores, wood, far);

            System.Console.WriteLine("\n== The player turns auto feed on with the alternate Use (Shift + E)");
            // The smelter is not itself Interactable. Player.Interact looks for an Interactable
            // among the given object's parents, so the ore switch is what gets passed. hold false
            // with alt true makes this the alternate Use.
            player.Interact(smelter.m_addOreSwitch.gameObject, false, true);
            player.Interact(fire.gameObject, false, true);
            player.Interact(oven.gameObject, false, true);
            player.m_messages.ForEach(m => System.Console.WriteLine("  message: " + m));

            System.Console.WriteLine("\n== 60 seconds of game time");
            Engine.Run(60f);
            Print(smelter, fire, oven, ores, wood, far);

            System.Console.WriteLine("\n== Hover texts");
            System.Console.WriteLine("  " + smelter.m_addOreSwitch.GetHoverText().Replace("\n", "\n  "));
            System.Console.WriteLine("  " + fire.GetHoverText().Replace("\n", "\n  "));
            System.Console.WriteLine("  " + oven.GetHoverText().Replace("\n", "\n  "));

            System.Console.WriteLine("\n== The player looks at the smelter and presses the rules key (`)");
            // m_hovering is set directly, not through Interact, so the smelter is hovered without
            // running any Use.
            player.m_hovering = smelter.m_addOreSwitch.gameObject;
            ZInput.Press(KeyCode.BackQuote);
            // ZInput.Press marks the key as down only on the next frame, so this Step is the frame
            // that sees it.
            Engine.Step();
            Engine.Type("keep:Coal", "5");
            Engine.Step();
            Engine.Key(KeyCode.Return);
            Engine.Step();
            Engine.Step();
            foreach (string line in Engine.Shown)
            {
                System.Console.WriteLine("  | " + line);
            }
            Engine.Key(KeyCode.Escape);
            Engine.Step();
            Engine.Step();
            System.Console.WriteLine("  after Esc the panel is " + (Engine.Shown.Count == 0 ? "closed" : "still open"));
        }

        private static void Print(Smelter smelter, Fireplace fire, CookingStation oven, params Container[] chests)
        {
            System.Console.WriteLine("  smelter: ore queued " + smelter.GetQueueSize() + "/" + smelter.m_maxOre + ", coal " + smelter.GetFuel() + "/" + smelter.m_maxFuel);
            System.Console.WriteLine("  fire: wood " + fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel).ToString("0.##") + "/" + fire.m_maxFuel);
            System.Console.WriteLine("  oven: wood " + oven.GetFuel().ToString("0.##") + "/" + oven.m_maxFuel);
            foreach (Container chest in chests)
            {
                System.Console.WriteLine("  " + chest.name + ": " + chest.GetInventory());
            }
            // ItemDrop.s_instances never drops a destroyed item. Where(d => d) relies on Unity's
            // bool conversion, which is false for a destroyed object, to skip those items.
            System.Console.WriteLine("  on the ground: " + string.Join(", ", ItemDrop.s_instances.Where(d => d).Select(d => d.name + " x" + d.m_itemData.m_stack)));
        }
    }
}
