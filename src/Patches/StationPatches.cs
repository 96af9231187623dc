using System;
using HarmonyLib;
using UnityEngine;

namespace PeldeBex.Stoker.Patches
{
    /// <summary>
    /// Smelters and kilns: their update drives auto feed, the alternate Use on their switches
    /// switches it, their hover text shows it, and their finished output goes into chests.
    /// </summary>
    internal static class StationPatches
    {
        public static Type[] All => new[] { typeof(Update), typeof(AltUse), typeof(HoverText), typeof(Output) };

        /// <summary>
        /// The alternate Use switches auto feed while the station allows it; otherwise, and where
        /// the game has its own alternate Use, the game's Use runs. False lets the game's run.
        /// </summary>
        internal static bool Switched(Component piece, Humanoid user, bool hold, bool alt, ref bool result)
        {
            Station station = alt && !hold ? Station.Of(piece) : null;
            if (station == null || station.GameUsesAltUse || StationAutomation.Allowed(station) != AutoResult.Ok)
            {
                return false;
            }
            result = StationAutomation.Toggle(user as Player, station);
            return true;
        }

        internal static string Hover(Component piece, string gameText)
        {
            Station station = Station.Of(piece);
            return station != null ? StationAutomation.Hover(station, gameText) : gameText;
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
        private static class Update
        {
            private static void Postfix(Smelter __instance) => StationAutomation.OnUpdate(__instance);
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        private static class AltUse
        {
            private static bool Prefix(Switch __instance, Humanoid user, bool hold, bool alt, ref bool __result) =>
                !Switched(__instance, user, hold, alt, ref __result);
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        private static class HoverText
        {
            private static void Postfix(Switch __instance, ref string __result) => __result = Hover(__instance, __result);
        }

        /// <summary>What lands in a chest is taken off the stack; only the rest drops.</summary>
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
        private static class Output
        {
            private static bool Prefix(Smelter __instance, string ore, ref int stack)
            {
                if (!StationAutomation.Collects(__instance))
                {
                    return true;
                }
                int landed = 0;
                StationAutomation.StoreOutput(__instance, ore, stack, ref landed);
                stack -= landed;
                return stack > 0;
            }
        }
    }
}
