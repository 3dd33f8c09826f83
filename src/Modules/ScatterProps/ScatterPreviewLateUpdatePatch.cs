using System;
using HarmonyLib;

namespace CyriVex.Modules.ScatterProps
{
    /// <summary>
    /// Refreshes the preview in LateUpdate, after the IH ghost has been moved for this frame.
    /// </summary>
    [HarmonyPatch(typeof(Player), "LateUpdate")]
    internal static class ScatterPreviewLateUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            // LateUpdate runs for every Player, but only the local player drives the preview.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // A failure hides the preview instead of propagating out of the game's LateUpdate
            // every frame.
            try
            {
                ScatterPropsCommand.UpdatePreview(__instance);
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning($"[Scatter] Preview update failed: {ex.Message}");
                ScatterPreview.Hide("update error");
            }
        }
    }
}
