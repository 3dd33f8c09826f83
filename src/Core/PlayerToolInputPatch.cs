/*
 * Hooks the start of Player.Update to open a tool frame, then capture and route tool input for the
 * current player only.
 */
using HarmonyLib;

namespace CyriVex.Core
{
    [HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PlayerToolInputPatch
    {
        private static void Prefix(Player __instance)
        {
            // BeginFrame runs before the player check, so it is called for every Player whose
            // Update runs, not only the local one.
            ToolRuntime.BeginFrame();
            if (!ToolRuntime.IsCurrentPlayer(__instance))
                return;

            ToolInput.CaptureFrame();
            ToolInputRouter.DispatchEarlyPlayerUpdate(__instance);
        }
    }
}
