/*
 * Harmony patches that route build-menu selections and console tool commands to the pipette and
 * piece-repeater controllers. Both build-menu patches ask for first priority, pass the chosen
 * piece to ToolIdentityTracker and PieceRepeaterController, and call
 * ToolRuntime.InvalidateToolSelection after the original runs. The console patch reads each
 * command before it runs and, in a fixed order, arms or disarms the repeater and then the pipette.
 */
using System;
using HarmonyLib;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Modules.PieceRepeater;
using CyriVex.Modules.PrecisionAreaPipette;

namespace CyriVex.Integration
{
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnSelectPiece))]
    [HarmonyPriority(Priority.First)]
    internal static class BuildUiOnSelectPiecePatch
    {
        /// <summary>
        /// __0 binds the original method's first argument by position.
        /// </summary>
        static void Prefix(Piece __0)
        {
            ToolIdentityTracker.HandleBuildUiPiece(__0, "buildui-on-select-piece");
            PieceRepeaterController.OnOtherBuildPieceSelected(__0);
        }

        static void Postfix()
        {
            ToolRuntime.InvalidateToolSelection();
        }
    }

    // Also hook button clicks: covers hover/click flows that may skip OnSelectPiece.
    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.OnClickButton))]
    [HarmonyPriority(Priority.First)]
    internal static class BuildUiPieceButtonClickPatch
    {
        static void Prefix(BuildUiPieceButton __instance)
        {
            // A null button gives a null piece, which HandleBuildUiPiece treats as no match.
            Piece? piece = __instance != null ? __instance.Piece : null;
            ToolIdentityTracker.HandleBuildUiPiece(piece, "buildui-piece-click");
            PieceRepeaterController.OnOtherBuildPieceSelected(piece);
        }

        static void Postfix()
        {
            ToolRuntime.InvalidateToolSelection();
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand),
        new[] { typeof(string), typeof(bool), typeof(bool) })]
    internal static class TerminalIhToolCommandPatch
    {
        static void Prefix(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // "tool " plus a managed placement tool name activates the repeater and returns early,
            // so the pipette section below never sees that command.
            if (text.StartsWith("tool ", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) strips "tool " and Trim removes padding, so "tool  X " gives "X".
                string requested = text.Substring(5).Trim();
                if (ToolInstaller.IsManagedPlacementToolName(requested))
                {
                    PieceRepeaterController.CaptureAndActivate();
                    return;
                }
            }
            // These are prefix matches, so any command text that starts with either name also
            // activates the repeater.
            if (text.StartsWith("sonic_piece_repeater", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("sonic_shape_tool", StringComparison.OrdinalIgnoreCase))
            {
                PieceRepeaterController.CaptureAndActivate();
                return;
            }
            if (text.StartsWith("tool ", StringComparison.OrdinalIgnoreCase))
            {
                string requested = text.Substring(5).Trim();
                // Any other tool command switches off an active repeater.
                if (PieceRepeaterController.IsActive && !ToolInstaller.IsManagedPlacementToolName(requested))
                {
                    PieceRepeaterController.Instance?.Deactivate("other-ih-tool-command");
                }
            }
            else if (PieceRepeaterController.IsActive && text.StartsWith("sonic_precision_pipette", StringComparison.OrdinalIgnoreCase))
            {
                PieceRepeaterController.Instance?.Deactivate("precision-tool-command");
            }

            // The repeater handling above runs even when the pipette is disabled in config.
            if (!PluginConfig.IsPrecisionAreaPipetteEnabled())
                return;

            PrecisionAreaPipetteController? controller = PrecisionAreaPipetteController.Instance;
            if (text.StartsWith("tool ", StringComparison.OrdinalIgnoreCase))
            {
                string requested = text.Substring(5).Trim();
                bool ours = ToolIdentityTracker.IsOurToolLabel(requested);
                ToolIdentityTracker.Log("Terminal '" + text + "' ours=" + ours + " pipetteActive=" + (controller != null && controller.IsActive));
                // Activate and Deactivate are called only when they change the pipette's state.
                if (ours && controller != null && !controller.IsActive)
                    controller.Activate("ih-tool-command");
                else if (!ours && controller != null && controller.IsActive)
                    controller.Deactivate("other-ih-tool-command");
            }
            else if (text.StartsWith("sonic_precision_pipette", StringComparison.OrdinalIgnoreCase))
            {
                ToolIdentityTracker.Log("Terminal Instant '" + text + "' pipetteActive=" + (controller != null && controller.IsActive));
                if (controller != null && !controller.IsActive)
                    controller.Activate("ih-instant-command");
            }
        }

        static void Postfix()
        {
            // Runs after every command, whether or not the prefix acted on it.
            ToolRuntime.InvalidateToolSelection();
        }
    }
}
