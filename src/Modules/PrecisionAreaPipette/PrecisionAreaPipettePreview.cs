/*
 * Draws the area pipette preview for the current phase, with corner markers and the box through
 * BoxRenderer and object highlights through ObjectHighlightRenderer. Early phases clear both
 * renderers and redraw the markers. While sizing depth and once locked, the selection's base,
 * added and excluded keys are mapped to root objects through keyToRoot and sent to the
 * highlighter. Three static lists are reused for this mapping; Clear empties them, and Dispose
 * also releases the box renderer.
 */
using System.Collections.Generic;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Rendering;
using UnityEngine;

namespace CyriVex.Modules.PrecisionAreaPipette;

/// <summary>
/// Coordinates measurement-box drawing and world object highlights for the
/// Area Pipette.
/// </summary>
internal static class PrecisionAreaPipettePreview
{
    /// <summary>
    /// A live aimPoint takes priority over a stored corner, so the marker and box follow the
    /// crosshair until the corner is placed.
    /// </summary>
    internal static void Draw(
        PrecisionAreaPipettePhase phase,
        Vector3? cornerA,
        Vector3? cornerB,
        Vector3? cornerC,
        SelectionState state,
        IReadOnlyDictionary<string, GameObject> keyToRoot,
        GameObject hoverRoot,
        Vector3? aimPoint = null)
    {
        switch (phase)
        {
            case PrecisionAreaPipettePhase.Idle:
                BoxRenderer.Clear();
                ObjectHighlightRenderer.Clear();
                break;

            // Only a marker at the aim point is drawn; there is no box yet.
            case PrecisionAreaPipettePhase.AwaitingCornerA:
                BoxRenderer.Clear();
                ObjectHighlightRenderer.Clear();
                if (aimPoint.HasValue)
                {
                    BoxRenderer.DrawCornerA(aimPoint);
                }

                break;

            case PrecisionAreaPipettePhase.AwaitingCornerB:
            {
                BoxRenderer.Clear();
                ObjectHighlightRenderer.Clear();
                if (cornerA.HasValue)
                {
                    BoxRenderer.DrawCornerA(cornerA);
                    // Opposite box corner: the live aim, else stored corner B, else A itself,
                    // which gives a box collapsed onto A.
                    var corner = aimPoint ?? cornerB ?? cornerA.Value;
                    BoxRenderer.DrawCornerB(aimPoint ?? cornerB);
                    BoxRenderer.DrawBox(cornerA.Value, corner);
                }

                break;
            }

            case PrecisionAreaPipettePhase.AwaitingCornerC:
            {
                /*
                 * Depth-sizing phase: draw the padded volume spanned by the
                 * three corners and highlight the current selection.
                 */
                ObjectHighlightRenderer.Clear();
                if (cornerA.HasValue && cornerB.HasValue)
                {
                    BoxRenderer.DrawCornerA(cornerA);
                    BoxRenderer.DrawCornerB(cornerB);
                    // Third point chosen the same way: the live aim, else stored C, else B.
                    var corner = aimPoint ?? cornerC ?? cornerB.Value;
                    BoxRenderer.DrawCornerC(aimPoint ?? cornerC);
                    // The volume is expanded by the configured padding, so the drawn box includes
                    // that padding.
                    var volume = SelectionVolume.FromThreePoints(
                            cornerA.Value,
                            cornerB.Value,
                            corner)
                        .Expanded(PluginConfig.GetSelectionPadding());
                    BoxRenderer.DrawBox(volume);
                    if (state != null && state.HasCorners)
                    {
                        ApplyVisualStates(state, keyToRoot, hoverRoot);
                    }
                }

                break;
            }

            // Locked draws the volume stored in state instead of rebuilding it from the corners.
            // If state is null or has no corners, this branch neither draws nor clears anything.
            case PrecisionAreaPipettePhase.Locked:
                if (state != null && state.HasCorners)
                {
                    BoxRenderer.DrawCornerA(cornerA);
                    BoxRenderer.DrawCornerB(cornerB);
                    BoxRenderer.DrawCornerC(cornerC);
                    BoxRenderer.DrawBox(state.Volume);
                    ApplyVisualStates(state, keyToRoot, hoverRoot);
                }

                break;
        }
    }

    /// <summary>
    /// Forwards the per-frame update to the highlight renderer.
    /// </summary>
    internal static void TickHighlights()
    {
        ObjectHighlightRenderer.Tick();
    }

    /// <summary>
    /// Also empties the cached root lists so they stop holding GameObject references.
    /// </summary>
    internal static void Clear()
    {
        BoxRenderer.Clear();
        ObjectHighlightRenderer.Clear();
        _baseRoots.Clear();
        _addedRoots.Clear();
        _excludedRoots.Clear();
    }

    internal static void Dispose()
    {
        Clear();
        BoxRenderer.Dispose();
    }

    /// <summary>
    /// Reused buffers for each call's root lists, with capacity reserved up front to limit
    /// regrowth.
    /// </summary>
    private static readonly List<GameObject> _baseRoots = new(128);
    private static readonly List<GameObject> _addedRoots = new(64);
    private static readonly List<GameObject> _excludedRoots = new(64);

    private static void ApplyVisualStates(
        SelectionState state,
        IReadOnlyDictionary<string, GameObject> keyToRoot,
        GameObject hoverRoot)
    {
        // A null config entry counts as enabled.
        var showHighlights = PluginConfig.ShowHighlights == null || PluginConfig.ShowHighlights.Value;
        if (!showHighlights)
        {
            ObjectHighlightRenderer.Clear();

            return;
        }

        _baseRoots.Clear();
        _addedRoots.Clear();
        _excludedRoots.Clear();
        // A missing state or map sends three empty lists and no hover root.
        if (state == null || keyToRoot == null)
        {
            ObjectHighlightRenderer.SetVisualStates(_baseRoots, _addedRoots, _excludedRoots, null);

            return;
        }

        CollectRoots(state.BaseSelection, keyToRoot, _baseRoots);
        CollectRoots(state.AddedSelection, keyToRoot, _addedRoots);
        CollectRoots(state.ExcludedSelection, keyToRoot, _excludedRoots);
        ObjectHighlightRenderer.SetVisualStates(_baseRoots, _addedRoots, _excludedRoots, hoverRoot);
    }

    /// <summary>
    /// Keys missing from the map, or whose root object has been destroyed, are skipped silently.
    /// </summary>
    private static void CollectRoots(
        IReadOnlyCollection<string> keys,
        IReadOnlyDictionary<string, GameObject> keyToRoot,
        List<GameObject> into)
    {
        if (keys == null)
        {
            return;
        }

        foreach (var key in keys)
        {
            if (keyToRoot.TryGetValue(key, out var go) && go != null)
            {
                into.Add(go);
            }
        }
    }
}
