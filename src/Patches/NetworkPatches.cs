using System;
using HarmonyLib;

namespace PeldeBex.Stoker.Patches
{
    /// <summary>
    /// The RPCs, registered at each world session start, and the container registry, kept in
    /// step as containers appear and are destroyed.
    /// </summary>
    internal static class NetworkPatches
    {
        public static Type[] All => new[] { typeof(SessionStart), typeof(ContainerAppears), typeof(ContainerDestroyed) };

        // ZNet's Awake makes the routed RPC instance of the new session.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class SessionStart
        {
            private static void Postfix() => StationAutomation.Register();
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAppears
        {
            private static void Postfix(Container __instance) => ContainerRegistry.Add(__instance);
        }

        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        private static class ContainerDestroyed
        {
            private static void Postfix(Container __instance) => ContainerRegistry.Remove(__instance);
        }
    }
}
