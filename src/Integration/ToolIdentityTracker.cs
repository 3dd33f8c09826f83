/*
 * Decides whether the selected build tool is one of this mod's Precision Select tools and arms or
 * disarms the pipette controller to match. Tick polls the hammer's current tool selection, while
 * HandleBuildUiPiece reacts to build-menu events passed in by Harmony patches. Both rely on
 * IsOurToolLabel, which matches a text fragment rather than a reference. Selection changes are
 * logged once per change through _lastLoggedToolSelection.
 */
using System;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Modules.PrecisionAreaPipette;

namespace CyriVex.Integration
{
    /// <summary>
    /// Detects when our tool pieces are selected and deselected in the build menu.
    /// </summary>
    internal static class ToolIdentityTracker
    {
        private static string _lastLoggedToolSelection = string.Empty;

        internal static bool IsOurToolLabel(string? label)
        {
            if (string.IsNullOrEmpty(label))
                return false;

            // Substring match ignoring case, so any label containing the phrase in any casing
            // counts.
            return label.IndexOf("Precision Select", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsOurPiece(Piece? piece)
        {
            if (piece == null)
                return false;

            // Both the display name and the GameObject name are checked; a missing GameObject or
            // name counts as empty.
            string name = piece.m_name ?? string.Empty;
            string go = piece.gameObject != null ? piece.gameObject.name ?? string.Empty : string.Empty;
            return IsOurToolLabel(name) || IsOurToolLabel(go);
        }

        internal static bool IsManagedPlacementToolPiece(Piece? piece)
        {
            if (piece == null) return false;
            string name = piece.m_name ?? string.Empty;
            string go = piece.gameObject != null ? piece.gameObject.name ?? string.Empty : string.Empty;
            return ToolInstaller.IsManagedPlacementToolName(name) || ToolInstaller.IsManagedPlacementToolName(go);
        }

        internal static string DescribePiece(Piece? piece)
        {
            if (piece == null) return "<null>";
            string name = piece.m_name ?? string.Empty;
            string go = piece.gameObject != null ? piece.gameObject.name ?? string.Empty : string.Empty;
            return "name='" + name + "' go='" + go + "'";
        }

        internal static void Tick(PrecisionAreaPipetteController controller)
        {
            // Nothing happens unless the pipette is enabled in config and the local player is in
            // placement mode.
            if (controller == null || !PluginConfig.IsPrecisionAreaPipetteEnabled())
                return;

            Player? player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode())
                return;

            bool haveSelection = ToolRuntime.TryGetSelectedToolName(out string selected);
            string toolLabel = haveSelection ? selected : "<none>";
            if (!string.Equals(toolLabel, _lastLoggedToolSelection, StringComparison.Ordinal))
            {
                _lastLoggedToolSelection = toolLabel;
                Log("ToolSelection poll: " + (haveSelection ? "'" + selected + "' pipette=" + IsOurToolLabel(selected) + " placementTool=" + ToolInstaller.IsManagedPlacementToolName(selected) : "none") + " pipetteActive=" + controller.IsActive + " place=" + player.InPlaceMode());
            }

            if (controller.IsActive)
            {
                // While armed, any one of three conditions disarms: hammer not equipped, no
                // selection, or a selection that isn't ours.
                if (!ToolRuntime.InfinityHammerEquipped || !haveSelection || !IsOurToolLabel(selected))
                {
                    // The reason names the first failing condition. For example, with the hammer
                    // equipped and "Dirt Path" selected, the reason is "other-ih-tool-selection".
                    string reason = !ToolRuntime.InfinityHammerEquipped
                        ? "infinity-hammer-not-equipped"
                        : haveSelection ? "other-ih-tool-selection" : "ih-tool-selection-cleared";
                    controller.Deactivate(reason);
                }
                return;
            }

            // Arming needs all three conditions from the active branch to pass.
            if (!ToolRuntime.InfinityHammerEquipped || !haveSelection || !IsOurToolLabel(selected))
                return;

            Log("Arming from ToolSelection '" + selected + "'.");
            controller.Activate("ih-tool-selection");
        }

        internal static void HandleBuildUiPiece(Piece? piece, string via)
        {
            bool match = IsOurPiece(piece);
            // Only these two event names act; any other via value is logged and ignored.
            bool commit = string.Equals(via, "buildui-on-select-piece", StringComparison.Ordinal)
                || string.Equals(via, "buildui-piece-click", StringComparison.Ordinal);

            Log("BuildUi " + via + " commit=" + commit + " match=" + match + " " + DescribePiece(piece));

            if (!commit)
                return;

            PrecisionAreaPipetteController? controller = PrecisionAreaPipetteController.Instance;
            if (controller == null || !PluginConfig.IsPrecisionAreaPipetteEnabled())
            {
                Log("BuildUi commit ignored — controllerNull=" + (controller == null) + " pipetteEnabled=" + PluginConfig.IsPrecisionAreaPipetteEnabled());
                return;
            }

            if (match)
            {
                Log("BuildUi commit matched our tool — Activate(" + via + ").");
                controller.Activate(via);
                return;
            }

            // A piece with an empty name does not disarm the pipette; only a named other piece
            // switches it off.
            if (controller.IsActive && piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                Log("BuildUi other tool while active — Deactivate. " + DescribePiece(piece));
                controller.Deactivate("other-tool-selected");
            }
        }

        internal static void Log(string message)
        {
            CyriVexPlugin.ModLogger?.LogInfo("[ToolId] " + message);
        }
    }
}
