/*
 * Hooks Fireplace and CookingStation the same way. StationAutomation.OnUpdate follows each update,
 * StationPatches.Switched may take over the Use, and StationPatches.Hover rewrites the hover text.
 */
using System;
using HarmonyLib;

namespace PeldeBex.Stoker.Patches
{
    /// <summary>
    /// Fires, hearths, torches and the oven's fuel: update, alternate Use and hover text, as for
    /// smelters. A fire the game can turn off keeps the game's alternate Use.
    /// </summary>
    internal static class FirePatches
    {
        /// <summary>
        /// Builds a new array on each read. The nested patch classes are private, so this array is
        /// how code outside this class reaches them.
        /// </summary>
        public static Type[] All => new[]
        {
            typeof(FireUpdate), typeof(FireUse), typeof(FireHover), typeof(OvenUpdate), typeof(OvenUse), typeof(OvenHover),
        };

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
        private static class FireUpdate
        {
            /// <summary>
            /// Harmony runs a postfix even when the original returns early, so OnUpdate is reached
            /// on every update call.
            /// </summary>
            private static void Postfix(Fireplace __instance) => StationAutomation.OnUpdate(__instance);
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static class FireUse
        {
            /// <summary>
            /// When Switched returns true, this prefix returns false. Harmony then skips the game's
            /// Interact, and the caller gets the __result that Switched set.
            /// </summary>
            private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result) =>
                !StationPatches.Switched(__instance, user, hold, alt, ref __result);
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        private static class FireHover
        {
            /// <summary>
            /// Runs after the game's GetHoverText and replaces its result with the text Hover
            /// builds from it.
            /// </summary>
            private static void Postfix(Fireplace __instance, ref string __result) => __result = StationPatches.Hover(__instance, __result);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        private static class OvenUpdate
        {
            private static void Postfix(CookingStation __instance) => StationAutomation.OnUpdate(__instance);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
        private static class OvenUse
        {
            private static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result) =>
                !StationPatches.Switched(__instance, user, hold, alt, ref __result);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static class OvenHover
        {
            private static void Postfix(CookingStation __instance, ref string __result) => __result = StationPatches.Hover(__instance, __result);
        }
    }
}
