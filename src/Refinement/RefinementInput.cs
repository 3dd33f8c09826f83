using CyriVex.Core;
using CyriVex.Modules.PrecisionAreaPipette;

namespace CyriVex.Refinement
{
    /// <summary>
    /// Samples the Locked-phase add/exclude chords and the hovered piece. It is built on the
    /// pipette's own binding helpers, so a None refine modifier disables refinement as they say.
    /// </summary>
    internal static class RefinementInput
    {
        /// <summary>
        /// One frame's refinement input. A struct, because the controller reads default (no add,
        /// no exclude, no hover piece) outside the Locked phase.
        /// </summary>
        internal readonly struct FrameInput
        {
            internal readonly bool AddDown;
            internal readonly bool ExcludeDown;
            internal readonly bool HasHoverPiece;
            internal readonly Piece HoverPiece;

            internal FrameInput(bool addDown, bool excludeDown, Piece hoverPiece)
            {
                AddDown = addDown;
                ExcludeDown = excludeDown;
                HasHoverPiece = hoverPiece != null;
                HoverPiece = hoverPiece;
            }
        }

        /// <summary>
        /// Presses do not depend on a hover piece: the controller still consumes a press with
        /// nothing under the cursor. Typing in a text field yields the empty snapshot.
        /// </summary>
        internal static FrameInput Sample()
        {
            if (ToolRuntime.TextInputBlocked)
            {
                return default;
            }

            bool modifier = PrecisionAreaPipetteInput.WasRefineModifierHeld();
            bool add = modifier && PrecisionAreaPipetteInput.WasAddPieceDown();
            bool exclude = modifier && PrecisionAreaPipetteInput.WasExcludePieceDown();
            Player player = Player.m_localPlayer;
            Piece hover = player != null ? player.GetHoveringPiece() : null;
            return new FrameInput(add, exclude, hover);
        }
    }
}
