/*
 * Harmony prefixes that keep the game's own player actions from running while the mod's tools
 * claim the input. Most of them ask ToolActionGate.ShouldSuppress about one ToolPlayerAction and
 * skip the original method when it answers yes. The ZInput patch instead makes a "Remove"
 * button-down query return false when the selected tool is bound to the middle mouse button.
 * PlacePiece ignores the gate while ToolActionGate.IsTrustedPlacement is set.
 */
using HarmonyLib;
using CyriVex.Config;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;

namespace CyriVex.Core
{
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    internal static class OwnedToolRemoveButtonInputPatch
    {
        // Only a "Remove" query, matched case-insensitively, can be intercepted. It also needs
        // build mode with the hammer equipped, no text input, a selected tool that owns the middle
        // button, and a middle-button press this frame. Every other case returns true so ZInput
        // runs unchanged.
        private static bool Prefix(string name, ref bool __result)
        {
            if (!string.Equals(name, "Remove", System.StringComparison.OrdinalIgnoreCase))
                return true;

            var player = Player.m_localPlayer;
            if (!player || !ToolRuntime.InBuildMode || !ToolRuntime.InfinityHammerEquipped
                || ToolRuntime.TextInputBlocked
                || !ToolRuntime.TryGetSelectedToolName(out var selected)
                || !OwnsMiddleMouse(selected)
                || !ToolInput.WasMouseButtonDown(2))
            {
                return true;
            }

            // Returning false makes Harmony skip GetButtonDown, so the caller sees this false, not
            // the real button state.
            __result = false;
            if (PluginConfig.IsVerboseLogging())
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[ToolInput] Consumed vanilla Remove edge for active MMB tool; frame={Time.frameCount} IHtool='{selected}'.");
            }
            return false;
        }

        // Managed placement tools own the middle button when the repeater sample key is Mouse2,
        // and "Scatter Props" owns it when the scatter sample key is Mouse2. "Precision Select"
        // owns it only with the area pipette enabled and either the exclude or the pick-up key on
        // Mouse2. Any other tool name gets false.
        internal static bool OwnsMiddleMouse(string selectedTool)
        {
            if (ToolInstaller.IsManagedPlacementToolName(selectedTool))
                return PluginConfig.PieceRepeaterSampleKey.Value == KeyCode.Mouse2;

            if (string.Equals(selectedTool, "Scatter Props", System.StringComparison.OrdinalIgnoreCase))
                return PluginConfig.ScatterSampleKey.Value == KeyCode.Mouse2;

            return string.Equals(selectedTool, "Precision Select", System.StringComparison.OrdinalIgnoreCase)
                && PluginConfig.IsPrecisionAreaPipetteEnabled()
                && (PluginConfig.ExcludePieceKey.Value == KeyCode.Mouse2
                    || PluginConfig.PickUpKey.Value == KeyCode.Mouse2);
        }

        // selectedTool stays null when a check fails before the tool lookup. The middle button
        // counts if it went down this frame, is held, or was pressed within the recent window of
        // 30.
        internal static bool ShouldBlockHoveredPieceDestruction(WearNTear wear, out string selectedTool)
        {
            selectedTool = null;
            var player = Player.m_localPlayer;
            if (!wear || !player || !ToolRuntime.InBuildMode || !ToolRuntime.InfinityHammerEquipped
                || ToolRuntime.TextInputBlocked
                || !ToolRuntime.TryGetSelectedToolName(out selectedTool)
                || !ToolInstaller.IsManagedPlacementToolName(selectedTool)
                || PluginConfig.PieceRepeaterSampleKey.Value != KeyCode.Mouse2
                || (!ToolInput.WasMouseButtonDown(2)
                    && !ToolInput.WasMouseButtonHeld(2)
                    && !ToolInput.WasMouseButtonPressedRecently(2, 30)))
            {
                return false;
            }

            // Only the piece the local player is hovering is protected, so other pieces can still
            // be destroyed.
            var piece = wear.GetComponent<Piece>();
            return piece && player.GetHoveringPiece() == piece;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class TryPlacePiecePatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!ToolActionGate.ShouldSuppress(ToolPlayerAction.BuildPlacement, __instance))
                return true;

            // Setting __result to false makes TryPlacePiece report that nothing was placed when
            // the original is skipped.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlacePiecePatch
    {
        private static bool Prefix(Player __instance)
        {
            // Placements flagged as trusted bypass the gate, so the mod's own PlacePiece calls are
            // not suppressed by the gate.
            if (ToolActionGate.IsTrustedPlacement)
                return true;

            return !ToolActionGate.ShouldSuppress(ToolPlayerAction.BuildPlacement, __instance);
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    internal static class PlayerAttackInputPatch
    {
        private static bool Prefix(Player __instance)
        {
            return !ToolActionGate.ShouldSuppress(ToolPlayerAction.Attack, __instance);
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    [HarmonyPriority(Priority.First)]
    internal static class PlayerRemovePiecePatch
    {
        /// <summary>
        /// Holds the last frame that logged a trace, which limits the trace to one line per frame.
        /// </summary>
        private static int _lastTraceFrame = -1;

        private static bool Prefix(Player __instance)
        {
            // The decision is taken before any logging, so verbose logging never changes whether
            // removal is blocked.
            bool suppressed = ToolActionGate.ShouldSuppress(ToolPlayerAction.Remove, __instance);
            if (__instance == Player.m_localPlayer
                && PluginConfig.IsVerboseLogging()
                && _lastTraceFrame != Time.frameCount)
            {
                bool mmbActivity = ToolInput.WasMouseButtonDown(2)
                    || ToolActionGate.ShouldSuppress(ToolPlayerAction.Remove, __instance);
                if (mmbActivity)
                {
                    _lastTraceFrame = Time.frameCount;
                    CyriVexPlugin.ModLogger?.LogInfo(
                        "[InputTrace] RemovePiece hook frame=" + Time.frameCount
                        + " suppressed=" + suppressed
                        + " MMBdown=" + ToolInput.WasMouseButtonDown(2)
                        + " MMBheld=" + ToolInput.WasMouseButtonHeld(2)
                        + " lineActive=" + PieceRepeaterController.IsActive
                        + " ihTool='" + (ToolRuntime.TryGetSelectedToolName(out var selected) ? selected : "<none>") + "'.");
                }
            }
            return !suppressed;
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class PlayerInteractPatch
    {
        private static bool Prefix(Player __instance)
        {
            return !ToolActionGate.ShouldSuppress(ToolPlayerAction.Interact, __instance);
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class MenuShowEscapePatch
    {
        private static bool Prefix()
        {
            // Menu.Show has no Player argument, so the local player is passed to the gate.
            return !ToolActionGate.ShouldSuppress(ToolPlayerAction.PauseMenu, Player.m_localPlayer);
        }
    }
}
