/*
 * Adds a console command that writes one tab-separated row per loaded build piece, combining its
 * resolved repeat-placement metadata, local renderer bounds and prefab-local snap points. When
 * run, it asks PrefabPlacementMetadata for the build-table candidates and skips entries with no
 * prefab or no Piece component. Each remaining piece is resolved and measured in its own try
 * block, so one failing prefab is counted and logged while the scan goes on. The finished text
 * goes to a new timestamped file under the BepInEx config folder. The console and the mod log both
 * report the path and counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>
    /// Exposes the build-table scan as a diagnostics artifact.
    /// This command changes no placement state; it only snapshots geometry in its own TSV.
    /// </summary>
    internal static class PrefabGeometryDumpCommand
    {
        private const string CommandName = "sonic_piece_geometry_dump";
        private static bool _registered;

        internal static void Register()
        {
            // Repeated calls return here, so the command object is built at most once per session.
            if (_registered)
            {
                return;
            }

            new Terminal.ConsoleCommand(CommandName,
                "Export geometry and snap data for all loaded building pieces to a TSV diagnostics file.",
                args =>
                {
                    // Any token after the command name prints usage and exports nothing.
                    if (args.Length > 1)
                    {
                        args.Context.AddString("Usage: " + CommandName);
                        return;
                    }

                    Export(args.Context);
                });
            _registered = true;
        }

        private static void Export(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            // The Unity bool check also rejects a destroyed scene, not just a null reference, and
            // the prefab list must exist before any candidate can resolve.
            if (!scene || scene.m_prefabs == null)
            {
                context.AddString("Piece geometry dump: enter a world first so prefabs are loaded.");
                return;
            }

            // Capacity is only a starting size for the builder, and it grows past 128K characters
            // if needed.
            StringBuilder rows = new(128 * 1024);
            // The header has 23 columns, and the row appends below must keep exactly this order or
            // every later cell shifts under the wrong heading.
            rows.AppendLine("PrefabId\tPieceName\tEnabled\tProfileType\tStatus\tMeasurementSource\tConfidence\tRepeatAxis\tResolvedSpacing\tJoinStart\tJoinEnd\tCenterOffset\tShapePositionOffset\tYawOffset\tBottomOffset\tHasRenderers\tRenderCenter\tRenderSize\tRenderMin\tRenderMax\tSnapMin\tSnapMax\tSnapPoints");

            int count = 0;
            int skipped = 0;
            foreach (KeyValuePair<string, GameObject> candidate in PrefabPlacementMetadata.GetBuildTableCandidates())
            {
                GameObject prefab = candidate.Value;
                // Missing prefabs and non-piece prefabs are dropped silently and do not add to the
                // skipped count.
                if (!prefab)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (!piece)
                {
                    continue;
                }

                try
                {
                    // Auto is passed so the dump shows the axis the resolver picks by default
                    // rather than one forced by the user.
                    ResolvedPrefabPlacement metadata = PrefabPlacementMetadata.Resolve(
                        prefab.name,
                        prefab,
                        PrefabRepeatAxis.Auto);
                    Bounds render = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
                    // Passing true includes inactive child renderers, so HasRenderers can be true
                    // even when nothing is currently visible.
                    Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                    List<Transform> snaps = new();
                    piece.GetSnapPoints(snaps);
                    bool hasSnap = false;
                    // This zero-size box is only a placeholder, and the first valid snap replaces
                    // it below.
                    Bounds snapBounds = new(Vector3.zero, Vector3.zero);
                    StringBuilder snapPoints = new();
                    for (int i = 0; i < snaps.Count; i++)
                    {
                        Transform snap = snaps[i];
                        if (!snap)
                        {
                            continue;
                        }

                        // Snap transforms report world positions, so each is mapped into
                        // prefab-local space to match the render bounds columns.
                        Vector3 local = prefab.transform.InverseTransformPoint(snap.position);
                        // Seeding from the first snap keeps the origin out of the box, so snaps at
                        // (1,0,0) and (3,0,0) give min 1,0,0 rather than 0,0,0.
                        if (hasSnap)
                        {
                            snapBounds.Encapsulate(local);
                        }
                        else
                        {
                            snapBounds = new Bounds(local, Vector3.zero);
                            hasSnap = true;
                        }

                        if (snapPoints.Length > 0)
                        {
                            snapPoints.Append('|');
                        }
                        // Entries take the form name@x,y,z joined by '|', and Clean strips tabs
                        // and line breaks so the list stays in one cell.
                        snapPoints.Append(Clean(snap.name)).Append('@').Append(Vector(local));
                    }

                    rows.Append(Clean(prefab.name)).Append('\t')
                        .Append(Clean(piece.m_name)).Append('\t')
                        .Append(metadata.Enabled ? "true" : "false").Append('\t')
                        .Append(metadata.ProfileType).Append('\t')
                        .Append(metadata.Status).Append('\t')
                        .Append(Clean(metadata.MeasurementSource)).Append('\t')
                        .Append(Clean(metadata.Confidence)).Append('\t')
                        .Append(metadata.Axis).Append('\t')
                        .Append(Number(metadata.Spacing)).Append('\t')
                        .Append(Vector(metadata.JoinStart)).Append('\t')
                        .Append(Vector(metadata.JoinEnd)).Append('\t')
                        .Append(Vector(metadata.CenterOffset)).Append('\t')
                        .Append(Vector(metadata.PositionOffset)).Append('\t')
                        .Append(Number(metadata.YawOffset)).Append('\t')
                        .Append(Number(metadata.BottomOffset)).Append('\t')
                        .Append(renderers.Length > 0 ? "true" : "false").Append('\t')
                        .Append(Vector(render.center)).Append('\t')
                        .Append(Vector(render.size)).Append('\t')
                        .Append(Vector(render.min)).Append('\t')
                        .Append(Vector(render.max)).Append('\t')
                        .Append(hasSnap ? Vector(snapBounds.min) : string.Empty).Append('\t')
                        .Append(hasSnap ? Vector(snapBounds.max) : string.Empty).Append('\t')
                        .AppendLine(snapPoints.ToString());
                    count++;
                }
                catch (Exception error)
                {
                    // Counted separately so the final message shows how many rows are absent from
                    // the file.
                    skipped++;
                    CyriVexPlugin.ModLogger?.LogWarning(
                        $"[Line Tool] Geometry dump skipped {prefab.name}: {error.Message}");
                }
            }

            string diagnostics = Path.Combine(Paths.ConfigPath, "CyriVex", "PrefabPlacement", "diagnostics");
            Directory.CreateDirectory(diagnostics);
            string path = Path.Combine(
                diagnostics,
                "piece-geometry-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".tsv");
            // The file is written as UTF-8 with a byte-order mark.
            File.WriteAllText(path, rows.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            string message = "Piece geometry dump wrote " + count +
                " build-table pieces" + (skipped > 0 ? " (" + skipped + " skipped)" : string.Empty) +
                ": " + path;
            context.AddString(message);
            CyriVexPlugin.ModLogger?.LogInfo($"[Line Tool] {message}");
        }

        private static string Number(float value)
        {
            // Invariant culture keeps '.' as the decimal separator, and the format keeps at most
            // three decimals, so 1.23456 gives "1.235" and 2 gives "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Vector(Vector3 value)
        {
            // Commas can sit inside a cell because the file only splits on tabs.
            return Number(value.x) + "," + Number(value.y) + "," + Number(value.z);
        }

        private static string Clean(string value)
        {
            // A null value becomes an empty cell, and control characters that would break a row or
            // column become spaces.
            return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
