using System;
using HarmonyLib;

namespace PeldeBex.Stoker.Patches
{
    /// <summary>
    /// While the rules panel is blocking, the game's key and button reads answer "not pressed",
    /// so typing in the panel does not move or command the player. The panel's own reads go
    /// through PanelInput.Bypass.
    /// </summary>
    internal static class PanelPatches
    {
        public static Type[] All => new[] { typeof(Keys), typeof(Buttons) };

        private static bool Swallowed(ref bool result)
        {
            if (!RulesPanel.Blocking || PanelInput.Bypass > 0)
            {
                return false;
            }
            result = false;
            return true;
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))]
        private static class Keys
        {
            private static bool Prefix(ref bool __result) => !Swallowed(ref __result);
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class Buttons
        {
            private static bool Prefix(ref bool __result) => !Swallowed(ref __result);
        }
    }
}
