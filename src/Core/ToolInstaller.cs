/*
 * Generates a YAML document of tool entries under the hammer, hoe and cultivator keys. It stamps
 * the document with the mod version, the template version and a SHA-256 checksum, and keeps it on
 * disk as a single owned file. WriteOwnedFile drives the flow: it migrates a stray folder-local
 * .new file, picks the existing text through ResolveExistingOwnedContent, asks WriteOwnedDocument
 * for the next text, writes it with AtomicWrite, then manages the root .new copy and removes a
 * duplicate in the other folder. Comparisons use NormalizeNewlines plus end trimming, so
 * line-ending style and trailing blank lines never count as a change. The checksum and
 * stock-document helpers tell an unedited generated file, including the older v1 form, from one a
 * user has changed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Globalization;

namespace CyriVex.Core
{
    /// Writes config/infinity_tools_cyrivex.yaml.
    public static class ToolInstaller
    {
        /// <summary>
        /// Primary hammer entry name; PrimaryToolHasCustomIcon and CountNamedToolsInDocument locate
        /// the primary entry by matching this text case-insensitively.
        /// </summary>
        public const string ToolName = "Precision Select";
        /// Format tag. v1 wrote stock names/commands into this same family.
        public const string Marker = "cyrivex-tool-v1";
        /// <summary>
        /// Command id written into the primary entry and searched for by
        /// OwnedEntryHasActivateCommand.
        /// </summary>
        public const string ActivateCommand = "sonic_precision_pipette";
        /// User-facing name for the v3+ piece repeater. The old "Piece Repeater" entry
        /// and the v2 "Shape Builder" entry are recognized as managed template entries.
        public const string PieceRepeaterToolName = "Line Tool";
        public const string ShapeToolName = "Shape Tool";
        /// <summary>
        /// This name and the legacy one are only recognized by IsPieceRepeaterToolName;
        /// BuildOwnedDocument writes the literal 'Line Tool' text instead.
        /// </summary>
        public const string PreviousPieceRepeaterToolName = "Piece Repeater";
        public const string LegacyPieceRepeaterToolName = "Shape Builder";
        public const string PieceRepeaterCommand = "sonic_piece_repeater";
        public const string ShapeToolCommand = "sonic_shape_tool";
        /// <summary>
        /// ToolRuntime looks this key up in the right-hand item's custom data; the same text is
        /// also the first top-level key the template writes.
        /// </summary>
        public const string EquipmentKey = "infinity_hammer";
        /// <summary>
        /// The same file name is used in the config root and in config/tools; WriteOwnedFile keeps
        /// only one of the two.
        /// </summary>
        public const string OwnedFileName = "infinity_tools_cyrivex.yaml";
        /// <summary>
        /// Appended to the preferred path to find a folder-local conflict copy; when the preferred
        /// path is in the config root, this equals the root .new path.
        /// </summary>
        public const string ConflictNewSuffix = ".new";
        /// Current generated-document contract. A mismatch switches the whole managed
        /// document variant instead of surgically patching only the old command's text.
        private const string CurrentTemplateVersion = "8";

        public static bool IsPieceRepeaterToolName(string name)
        {
            // Case-insensitive match against the current and both older names, so 'line tool' and
            // 'SHAPE BUILDER' both count; a null name returns false.
            return string.Equals(name, PieceRepeaterToolName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, PreviousPieceRepeaterToolName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, LegacyPieceRepeaterToolName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsShapeToolName(string name)
        {
            return string.Equals(name, ShapeToolName, StringComparison.OrdinalIgnoreCase);
        }

        /// Names owned by this package (Line or Shape), including legacy template names.
        public static bool IsManagedPlacementToolName(string name)
        {
            return IsPieceRepeaterToolName(name) || IsShapeToolName(name);
        }

        /// <summary>
        /// Values substituted into the template. Descriptions are appended unquoted after
        /// 'description: '. The key fields are written raw into commands and into 'finish:', while
        /// the label fields appear only in description text. The floats pass through Number.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// Written into the Mod-Version header through SafeHeaderValue and compared against
            /// that header by IsOwnedTemplateOutdated, so a different value here makes every
            /// earlier generated file outdated.
            /// </summary>
            public string ModVersion = "unknown";
            public string PrecisionDescription = "A→B→C selection. Alt+LMB/MMB refines; Shift+MMB copies; Ctrl+Del dismantles; Shift+Del deletes.";
            public string LineDescription = "MMB samples; click adds waypoints; Shift+click places. Q/E cycles build snap points. Wheel rotates; Alt+wheel changes gap; hold Alt for level height. F7 opens settings, including world direction snap; Shift+F7 edits offsets; Esc exits.";
            public string PathFinishKey = "LeftShift";
            public string PathSmoothKey = "LeftAlt";
            public string PathFinishLabel = "Left Shift";
            public string PathSmoothLabel = "Left Alt";
            public string ShapeDescription = "MMB samples a piece. Click a center and move to size; cursor direction also sets square angle. I cycles outline, grid and concentric infill; Shift+wheel changes concentric spacing; Shift+click places. Q cycles circle, square and rectangle. Current size and spacing appear below.";
            public string ScatterDescription = "MMB samples/removes props; Shift+MMB clears. Click scatters the mix; Alt+wheel changes count by 1. Current count is shown below. Radius wheel follows your Infinity Hammer bind.";
            public string ForceGrowDescription = "Click to mature healthy plants or hatch a single egg in the circle. Scroll to change the radius.";
            /// <summary>
            /// Rendered with Number: 2.0 becomes '2', 0.5 becomes '0.5' and 0.2 becomes '0.2'.
            /// </summary>
            public float PathHalfWidth = 2.0f;
            public float PathSmoothness = 0.5f;
            public float LowerHeight = 0.2f;
            public float LowerSmoothness = 0.5f;
            public float ScatterRadius = 3.0f;
            public float ForceGrowRadius = 3.0f;
        }

        /// <summary>
        /// Builds the whole template in a fixed order: header lines, three hammer entries, the
        /// lower-terrain entry, one path entry per paint row, Force Grow under both hoe and
        /// cultivator, then Scatter Props. A null options argument uses the defaults. The checksum
        /// line is first written as 'pending', so the hash is taken over the same canonical text
        /// that Checksum later rebuilds from the finished file.
        /// </summary>
        public static string BuildOwnedDocument(Options options = null)
        {
            options = options ?? new Options();
            var sb = new StringBuilder();
            sb.AppendLine("# Generated by CyriVex");
            sb.AppendLine("# Mod-Version: " + SafeHeaderValue(options.ModVersion));
            sb.AppendLine("# Template-Version: " + CurrentTemplateVersion);
            sb.AppendLine("# Template-Checksum: pending");
            // The marker text on this line, or the 'Generated by CyriVex' line, is how
            // IsOwnedTemplateOutdated and IsUpgradeableStockDocument recognize a generated file.
            sb.AppendLine("# cyrivex-tool-v1 — owned by CyriVex; safe to delete on uninstall");
            sb.AppendLine("infinity_hammer:");
            sb.AppendLine("- name: Precision Select");
            sb.AppendLine("  description: " + options.PrecisionDescription);
            sb.AppendLine("  icon: Hammer");
            sb.AppendLine("  instant: false");
            sb.AppendLine("  command: " + ActivateCommand);
            sb.AppendLine("  tabIndex: 0");
            sb.AppendLine("- name: Line Tool");
            sb.AppendLine("  description: " + options.LineDescription);
            sb.AppendLine("  icon: Hammer");
            sb.AppendLine("  instant: false");
            sb.AppendLine("  command: " + PieceRepeaterCommand);
            sb.AppendLine("  tabIndex: 0");
            sb.AppendLine("- name: Shape Tool");
            sb.AppendLine("  description: " + options.ShapeDescription);
            sb.AppendLine("  icon: Hammer");
            sb.AppendLine("  instant: false");
            sb.AppendLine("  command: " + ShapeToolCommand);
            sb.AppendLine("  tabIndex: 0");
            sb.AppendLine("hoe:");
            sb.AppendLine("- name: Lower Terrain");
            sb.AppendLine("  description: Lower by the selected amount. Hold <mod1> to smooth or <mod2> for free placement.");
            sb.AppendLine("  icon: raise");
            // With defaults this yields 'terrain lower=<h> smooth=<mod1>?0.5:0 <area>'; the
            // angle-bracket tokens are emitted literally.
            sb.AppendLine("  command: terrain lower=<h> smooth=<mod1>?" + Number(options.LowerSmoothness) + ":0 <area>");
            sb.AppendLine("  initialHeight: " + Number(options.LowerHeight));
            sb.AppendLine("  terrainGrid: -<mod2>");
            sb.AppendLine("  snapGround: true");
            sb.AppendLine("  tabIndex: 0");
            // Each row holds a paint id, a display-name prefix and an icon; the loop below turns
            // each of the 8 rows into one '<name> Path' entry.
            var paint = new[,] {
                { "grass", "Grass", "replant" },
                { "patches", "Grass Patches", "iron_wall_2x2" },
                { "grass_dark", "Dark Grass", "trophyabomination" },
                { "dirt", "Dirt", "Hoe" },
                { "cultivated", "Cultivated", "cultivate" },
                { "paved", "Paved", "paved_road" },
                { "paved_moss", "Mossy Paved", "trophygreydwarfshaman" },
                { "paved_dark", "Dark Paved", "tar" }
            };
            // For the 'dirt' row with default options, this writes '- name: Dirt Path', 'icon:
            // Hoe' and 'command: terrain curve paint=dirt level smooth=LeftAlt?0.5:0 circle=<r>
            // p=<p*>'.
            for (int i = 0; i < paint.GetLength(0); i++) {
                sb.AppendLine("- name: " + paint[i, 1] + " Path");
                sb.AppendLine("  description: Click route points; hold " + options.PathFinishLabel + " on the last click to finish. Hold " + options.PathSmoothLabel + " there to smooth edges. Scroll changes half-width.");
                sb.AppendLine("  icon: " + paint[i, 2]);
                sb.AppendLine("  command: terrain curve paint=" + paint[i, 0] + " level smooth=" + options.PathSmoothKey + "?" + Number(options.PathSmoothness) + ":0 circle=<r> p=<p*>");
                sb.AppendLine("  initialSize: " + Number(options.PathHalfWidth));
                sb.AppendLine("  finish: " + options.PathFinishKey);
                sb.AppendLine("  terrainGrid: true");
                sb.AppendLine("  snapGround: true");
                sb.AppendLine("  tabIndex: 0");
            }
            sb.AppendLine("- name: Force Grow");
            sb.AppendLine("  description: " + options.ForceGrowDescription);
            sb.AppendLine("  icon: carrot");
            sb.AppendLine("  command: sonic_force_grow <x>,<z> radius=<r> <area>");
            sb.AppendLine("  initialSize: " + Number(options.ForceGrowRadius));
            sb.AppendLine("  initialShape: circle");
            sb.AppendLine("  snapGround: true");
            sb.AppendLine("  tabIndex: 0");
            // Force Grow is written twice: once under hoe with a single 'command:' line, and once
            // under cultivator with a 'commands:' list. Both entries read ForceGrowRadius and
            // ForceGrowDescription.
            sb.AppendLine("cultivator:");
            sb.AppendLine("- name: Force Grow");
            sb.AppendLine("  description: " + options.ForceGrowDescription);
            sb.AppendLine("  icon: carrot");
            sb.AppendLine("  commands:");
            sb.AppendLine("  - command: sonic_force_grow <x>,<z> radius=<r> <area>");
            sb.AppendLine("  initialSize: " + Number(options.ForceGrowRadius));
            sb.AppendLine("  initialShape: circle");
            sb.AppendLine("  snapGround: true");
            sb.AppendLine("  tabIndex: 0");
            sb.AppendLine("- name: Scatter Props");
            sb.AppendLine("  description: " + options.ScatterDescription);
            sb.AppendLine("  icon: Cultivator");
            sb.AppendLine("  commands:");
            sb.AppendLine("  - command: sonic_scatter place <x>,<z> radius=<r> <area>");
            sb.AppendLine("  initialSize: " + Number(options.ScatterRadius));
            sb.AppendLine("  initialShape: circle");
            sb.AppendLine("  snapGround: true");
            sb.AppendLine("  tabIndex: 0");
            var raw = sb.ToString();
            // The checksum covers the exact document bytes with the checksum line replaced
            // by the sentinel. Restoring this file byte-for-byte makes it recognized again.
            return raw.Replace("# Template-Checksum: pending", "# Template-Checksum: " + Checksum(raw));
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in every locale. At most three
        /// decimals are kept and trailing zeros are dropped, so 0.12345 becomes '0.123' and 3.0
        /// becomes '3'.
        /// </summary>
        private static string Number(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string SafeHeaderValue(string value)
        {
            // Blank or null becomes 'unknown'. CR and LF are stripped so the value stays on its
            // header line; for example, '1.4\r\n' becomes '1.4'.
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Replace("\r", "").Replace("\n", "");
        }
        private static string Checksum(string document)
        {
            // Hashes canonical text: newlines normalized to LF, trailing whitespace trimmed, and
            // any checksum line replaced by the 'pending' sentinel. A file that differs only in
            // line endings or trailing blank lines therefore hashes the same. The hash is SHA-256
            // over UTF-8, rendered as 64 uppercase hex digits.
            var canon = Regex.Replace(NormalizeNewlines(document).TrimEnd(), @"(?m)^# Template-Checksum: .*$", "# Template-Checksum: pending");
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canon))).Replace("-", "");
        }
        private static bool HasValidChecksum(string document)
        {
            // Requires a checksum line of exactly 64 hex digits (either case) that equals the
            // checksum recomputed from the same document. A 'pending' line, or any edited byte
            // outside that line, fails.
            var m = Regex.Match(NormalizeNewlines(document), @"(?m)^# Template-Checksum: ([A-Fa-f0-9]{64})$");
            return m.Success && string.Equals(m.Groups[1].Value, Checksum(document), StringComparison.OrdinalIgnoreCase);
        }

        /// Computes the next owned document.
        /// - Outdated or non-preserved documents → replaced by the current template.
        /// - Preserved documents keep their text; writeConflictNew is set when the
        ///   current template differs, so the caller can write it to a .new file.
        public static bool WriteOwnedDocument(string existingOwnedYaml, out string nextYaml, out bool writeConflictNew, Options options = null)
        {
            // Null input is treated as empty. Every branch compares LF-normalized, end-trimmed
            // text ending in one LF, and returns true only when that comparison differs. A file
            // that differs from the template only in CRLF endings or trailing blank lines
            // therefore returns false. nextYaml converts the LF line breaks to
            // Environment.NewLine, except in the preserved branch, where trimmed text gets a
            // single Environment.NewLine at the end.
            writeConflictNew = false;
            string existing = existingOwnedYaml ?? string.Empty;
            // A generated file with missing or mismatched version headers is replaced by the
            // template.
            if (IsOwnedTemplateOutdated(existing, options)) {
                var target = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd() + "\n";
                var current = NormalizeNewlines(existing).TrimEnd() + "\n";
                nextYaml = target.Replace("\n", Environment.NewLine);
                return !string.Equals(current, target, StringComparison.Ordinal);
            }
            if (ShouldPreserveOwnedDocument(existing, options)) {
                nextYaml = NormalizeNewlines(existing).TrimEnd() + Environment.NewLine;
                var candidate = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd() + "\n";
                var current = NormalizeNewlines(existing).TrimEnd() + "\n";
                writeConflictNew = !string.Equals(current, candidate, StringComparison.Ordinal);
                return false;
            }
            // Remaining inputs, including empty text and files without the generated markers,
            // receive the current template.
            var template = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd() + "\n";
            var currentOwned = NormalizeNewlines(existing).TrimEnd() + "\n";
            nextYaml = template.Replace("\n", Environment.NewLine);
            return !string.Equals(currentOwned, template, StringComparison.Ordinal);
        }

        private static bool IsOwnedTemplateOutdated(string yaml, Options options)
        {
            // Blank text, and text carrying neither the marker nor the 'Generated by CyriVex'
            // line, is never called outdated. Otherwise the file is outdated when either header is
            // missing or differs ordinally from the current value, for example 'Template-Version:
            // 7', or a Mod-Version other than SafeHeaderValue of options.ModVersion.
            if (string.IsNullOrWhiteSpace(yaml) || (yaml.IndexOf(Marker, StringComparison.OrdinalIgnoreCase) < 0 && yaml.IndexOf("Generated by CyriVex", StringComparison.OrdinalIgnoreCase) < 0)) return false;
            options = options ?? new Options();
            var tv = Regex.Match(yaml, @"(?m)^# Template-Version:\s*(\S+)\s*$", RegexOptions.IgnoreCase);
            var mv = Regex.Match(yaml, @"(?m)^# Mod-Version:\s*(\S+)\s*$", RegexOptions.IgnoreCase);
            return !tv.Success || !string.Equals(tv.Groups[1].Value, CurrentTemplateVersion, StringComparison.Ordinal)
                || !mv.Success || !string.Equals(mv.Groups[1].Value, SafeHeaderValue(options.ModVersion), StringComparison.Ordinal);
        }

        public static bool ShouldPreserveOwnedDocument(string yaml, Options options = null)
        {
            return false;
        }

        private static bool LegacyPreserveCheck(string yaml, Options options)
        {
            if (string.IsNullOrWhiteSpace(yaml)) {
                return false;
            }

            var templateCanonical = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd();
            var existingCanonical = NormalizeNewlines(yaml).TrimEnd();

            if (string.Equals(templateCanonical, existingCanonical, StringComparison.Ordinal)) {
                return false;
            }

            if (IsUpgradeableStockDocument(existingCanonical)) {
                return false;
            }

            return true;
        }

        /// True when the document is a stock (unedited) document of the owned family
        /// that may be replaced by the current template.
        public static bool IsUpgradeableStockDocument(string yaml)
        {
            if (string.IsNullOrWhiteSpace(yaml)) {
                return false;
            }

            // A document with a checksum line is judged by that checksum alone, so any edit to a
            // checksummed file makes it non-stock even if the rest still looks generated.
            if (yaml.IndexOf("# Template-Checksum:", StringComparison.OrdinalIgnoreCase) >= 0)
                return HasValidChecksum(yaml);

            // v1 stock document — names, descriptions and commands
            if (yaml.IndexOf("# Template-Version: 1", StringComparison.OrdinalIgnoreCase) >= 0
                && yaml.IndexOf(Marker, StringComparison.OrdinalIgnoreCase) >= 0) {
                // A v1 file counts as stock only when it matches BuildLegacyV1Stock exactly after
                // newline normalization and end trimming.
                return string.Equals(
                    NormalizeNewlines(yaml).TrimEnd(),
                    BuildLegacyV1Stock().TrimEnd(),
                    StringComparison.Ordinal);
            }

            // Only documents of the owned family are considered.
            bool isOwnedFamily =
                yaml.IndexOf("cyrivex-tool", StringComparison.OrdinalIgnoreCase) >= 0 ||
                yaml.IndexOf("Template-Version", StringComparison.OrdinalIgnoreCase) >= 0 ||
                yaml.IndexOf("Generated by CyriVex", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!isOwnedFamily)
                return false;

            // Only a custom primary tool icon counts as a deliberate user edit.
            // The stock "Hammer" icon (or no icon at all) is never user intent.
            if (PrimaryToolHasCustomIcon(yaml)) {
                return false;
            }

            // Owned family without the expected primary entry is not a stock document.
            var namedCount = CountNamedToolsInDocument(yaml, ToolName);
            // 'Precision Area Pipette' is accepted as a substring anywhere in the text, so the
            // older primary entry name also satisfies this check.
            var hasPrimaryEntry = namedCount > 0 || yaml.IndexOf("Precision Area Pipette", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!hasPrimaryEntry)
                return false;

            // Without the v1 marker the document is always upgradeable.
            if (yaml.IndexOf(Marker, StringComparison.OrdinalIgnoreCase) < 0)
                return true;

            // Otherwise upgradeable whenever it differs from the current template.
            var canonical = NormalizeNewlines(BuildOwnedDocument()).TrimEnd();
            var current = NormalizeNewlines(yaml).TrimEnd();
            return !string.Equals(canonical, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Derives the v1 text from the current default template by string replacement. The three
        /// current header lines collapse into '# Template-Version: 1', and changed descriptions,
        /// the finish key and the smoothing tokens are swapped back to their v1 forms. Each Replace
        /// takes effect only if its source text is present exactly. The '?0.5:0' to '?.5:0' step
        /// depends on the earlier swap of the smooth key to '&lt;mod1&gt;', so their order matters.
        /// </summary>
        private static string BuildLegacyV1Stock()
        {
            // Current template rewritten with the v1 header and texts.
            var currentTemplate = NormalizeNewlines(BuildOwnedDocument());
            // Checksum(currentTemplate) equals the value BuildOwnedDocument wrote, since the checksum ignores
            // newline style and its own line. That lets the three header lines be matched and
            // swapped for the single v1 line.
            return currentTemplate.Replace(
                "# Mod-Version: " + SafeHeaderValue(new Options().ModVersion) + "\n# Template-Version: " + CurrentTemplateVersion + "\n# Template-Checksum: " + Checksum(currentTemplate),
                "# Template-Version: 1"
            ).Replace(new Options().PrecisionDescription, "A→B→C box. Alt+LMB/MMB refine, Shift+MMB copy, Ctrl+Del dismantle, Shift+Del delete. Keys are configurable in CyriVex.cfg.")
             .Replace(new Options().LineDescription, "MMB samples; click waypoints; Ctrl+click places. Q/E cycle build snap points; Right Alt+click snaps a waypoint to a piece joint. Wheel rotates repeated pieces in place; Alt+wheel adjusts the gap. F7 opens path settings; Shift+F7 edits offsets. Esc exits. Keys and modifiers can be changed in CyriVex.cfg.")
             .Replace("Lower by the selected amount. Hold <mod1> to smooth or <mod2> for free placement.", "Lowers terrain by the selected amount. Hold <mod1> to smooth; hold <mod2> for free placement.")
             .Replace("Click route points; hold " + new Options().PathFinishLabel + " on the last click to finish. Hold " + new Options().PathSmoothLabel + " there to smooth edges. Scroll changes half-width.", "Click route points. Hold <mod2> to finish; also hold <mod1> on the final point for softer edges. Scroll to change half-width.")
             .Replace("  finish: " + new Options().PathFinishKey, "  finish: <mod2>")
             .Replace("smooth=" + new Options().PathSmoothKey + "?", "smooth=<mod1>?")
             .Replace("smooth=<mod1>?0.5:0", "smooth=<mod1>?.5:0")
             .Replace(new Options().ScatterDescription, "MMB samples/removes props; Shift+MMB clears. Click scatters the mix; Alt+wheel changes count by 1. Current count is shown below. Radius wheel follows your Infinity Hammer bind.");
        }

        /// <summary>
        /// Walks the lines in order. Each '- name:' line sets whether the current entry is primary:
        /// ToolName exactly after trimming quotes, or any name containing 'Precision Area Pipette'.
        /// The first icon line inside a primary entry decides, returning true for any value other
        /// than 'Hammer' (case-insensitive). No primary entry, or one without an icon line, gives
        /// false.
        /// </summary>
        private static bool PrimaryToolHasCustomIcon(string yaml)
        {
            // The stock primary icon is Hammer. Only a deliberate different icon counts
            // as a user edit (never false-freeze a stock document).
            var lines = NormalizeNewlines(yaml).Split('\n');
            var entryRe = new Regex(@"^\s*-\s*name:\s*(.*)$", RegexOptions.IgnoreCase);
            var iconRe = new Regex(@"^\s*icon:\s*(.*?)\s*$", RegexOptions.IgnoreCase);
            bool inPrimary = false;
            foreach (var raw in lines) {
                var line = raw.TrimEnd('\r');
                var e = entryRe.Match(line);
                if (e.Success) {
                    // Both double and single quotes are trimmed, so a quoted primary name still
                    // matches.
                    var name = e.Groups[1].Value.Trim().Trim('"', '\'');
                    inPrimary = string.Equals(name, ToolName, StringComparison.OrdinalIgnoreCase)
                        || name.IndexOf("Precision Area Pipette", StringComparison.OrdinalIgnoreCase) >= 0;
                    continue;
                }
                if (!inPrimary) {
                    continue;
                }
                var ic = iconRe.Match(line);
                if (ic.Success) {
                    return !string.Equals(ic.Groups[1].Value, "Hammer", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// Writes the owned document into config/tools (when preferred) or the config root,
        /// keeps a .new copy of the template when needed and removes the duplicate copy.
        public static bool WriteOwnedFile(string configRoot, bool preferToolsSubfolder, Options options = null)
        {
            // An empty root is rejected before any disk access.
            if (string.IsNullOrEmpty(configRoot)) {
                throw new ArgumentException("configRoot required", nameof(configRoot));
            }
            var toolsDir = Path.Combine(configRoot, "tools");
            if (preferToolsSubfolder && !Directory.Exists(toolsDir)) {
                Directory.CreateDirectory(toolsDir);
            }
            // targetDir is the tools folder when preferred (created above if missing), otherwise
            // the root; alternatePath is the same file name in the other location.
            var targetDir = preferToolsSubfolder && Directory.Exists(toolsDir) ? toolsDir : configRoot;
            var preferredPath = Path.Combine(targetDir, OwnedFileName);
            var alternatePath = Path.Combine(targetDir == toolsDir ? configRoot : toolsDir, OwnedFileName);
            // The .new copy always lives in the config root, whichever folder holds the active
            // file.
            var backupPath = Path.Combine(configRoot, "infinity_tools_cyrivex.yaml.new");
            var conflictPath = preferredPath + ConflictNewSuffix;
            bool changed = false;

            // Normalize an older folder-local migration marker (*.yaml.new next to a
            // config/tools owned file) into the sibling .new path before refreshing.
            if (!string.Equals(Path.GetFullPath(conflictPath), Path.GetFullPath(backupPath), StringComparison.OrdinalIgnoreCase) &&
                File.Exists(conflictPath)) {
                // This only runs when the active file is in tools/, because in the root
                // conflictPath and backupPath are the same path. The folder-local copy is moved to
                // the root .new if none exists there. It is deleted when identical ignoring line
                // endings, and otherwise renamed to the root .new name plus a UTC timestamp suffix
                // in yyyyMMddHHmmssfff form, so neither copy is lost.
                var conflictText = File.ReadAllText(conflictPath, Encoding.UTF8);
                if (!File.Exists(backupPath)) {
                    File.Move(conflictPath, backupPath);
                } else {
                    var siblingText = File.ReadAllText(backupPath, Encoding.UTF8);
                    if (string.Equals(
                            NormalizeNewlines(siblingText),
                            NormalizeNewlines(conflictText),
                            StringComparison.Ordinal)) {
                        File.Delete(conflictPath);
                    } else {
                        var archived = backupPath + "." +
                            DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                        File.Move(conflictPath, archived);
                    }
                }
                changed = true;
            }

            // Determine existing user content (prefer active path, ignore template-only duplicates)
            ResolveExistingOwnedContent(preferredPath, alternatePath, out var existing, out var _);

            // Whether to write is decided by the comparison with the file on disk below, not by
            // this call's return value; that comparison ignores only line-ending style.
            WriteOwnedDocument(existing, out var nextOwned, out var backupConflict, options);

            var current = File.Exists(preferredPath) ? File.ReadAllText(preferredPath, Encoding.UTF8) : string.Empty;
            if (!File.Exists(preferredPath) || !string.Equals(
                    NormalizeNewlines(current),
                    NormalizeNewlines(nextOwned),
                    StringComparison.Ordinal)) {
                // Before an outdated generated file is overwritten, its text is copied to a
                // pre-version-update backup in the root. An existing backup is never overwritten,
                // so it keeps the first text captured.
                if (File.Exists(preferredPath)
                    && IsOwnedTemplateOutdated(current, options)) {
                    var preUpdateBackupPath = Path.Combine(
                        configRoot,
                        "infinity_tools_cyrivex.yaml.pre-version-update.bak");
                    if (!File.Exists(preUpdateBackupPath)) {
                        AtomicWrite(preUpdateBackupPath, current);
                    }
                }
                AtomicWrite(preferredPath, nextOwned);
                changed = true;
            }

            // Preserved document differs from the template: keep the template in .new
            if (backupConflict) {
                // The .new template has LF line breaks and one platform newline at the end.
                // Comparison ignores line-ending style, so a .new file differing only in CRLF is
                // left untouched.
                var template = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd() + Environment.NewLine;
                var currentBackup = File.Exists(backupPath) ? File.ReadAllText(backupPath, Encoding.UTF8) : string.Empty;
                if (!string.Equals(NormalizeNewlines(currentBackup), NormalizeNewlines(template), StringComparison.Ordinal)) {
                    AtomicWrite(backupPath, template);
                    changed = true;
                }
            }
            else if (File.Exists(backupPath)) {
                // Remove an unnecessary .new file that only repeats the current template
                var template = NormalizeNewlines(BuildOwnedDocument(options)).TrimEnd() + Environment.NewLine;
                var currentBackup = File.ReadAllText(backupPath, Encoding.UTF8);
                if (string.Equals(NormalizeNewlines(currentBackup), NormalizeNewlines(template), StringComparison.Ordinal)) {
                    File.Delete(backupPath);
                    changed = true;
                }
            }

            // Single owned file: never leave a duplicate tools/ + root copy after migration
            if (File.Exists(alternatePath) &&
                !string.Equals(Path.GetFullPath(alternatePath), Path.GetFullPath(preferredPath), StringComparison.OrdinalIgnoreCase)) {
                // preferredPath exists here because the step above writes it whenever it is
                // missing. A differing copy in the other location is saved to the root .new before
                // deletion so its content survives; an identical copy is simply deleted.
                var altText = File.ReadAllText(alternatePath, Encoding.UTF8);
                var activeText = File.ReadAllText(preferredPath, Encoding.UTF8);
                if (!string.Equals(NormalizeNewlines(altText), NormalizeNewlines(activeText), StringComparison.Ordinal)) {
                    AtomicWrite(backupPath, altText);
                }
                File.Delete(alternatePath);
                changed = true;
            }

            // True when any file was created, moved, rewritten or deleted.
            return changed;
        }

        /// Resolves which owned file holds authoritative content when duplicates exist.
        /// Prefers `preferredPath` but surfaces a `.new` conflict path when both exist.
        public static void ResolveExistingOwnedContent(
            string preferredPath,
            string alternatePath,
            out string existing,
            out string conflictBackupPath)
        {
            existing = string.Empty;
            conflictBackupPath = null;
            // An alternate path that resolves to the same full path as the preferred one (compared
            // case-insensitively) counts as absent, so a file is never compared with itself.
            bool prefExists = File.Exists(preferredPath);
            bool altExists = File.Exists(alternatePath) &&
                !string.Equals(Path.GetFullPath(preferredPath), Path.GetFullPath(alternatePath), StringComparison.OrdinalIgnoreCase);
            if (!prefExists && !altExists) {
                return;
            }
            if (prefExists && !altExists) {
                existing = File.ReadAllText(preferredPath, Encoding.UTF8);
                return;
            }
            if (!prefExists && altExists) {
                existing = File.ReadAllText(alternatePath, Encoding.UTF8);
                return;
            }

            // When both exist and their text is identical after newline normalization, the
            // preferred copy is used and conflictBackupPath stays null.
            var pref = File.ReadAllText(preferredPath, Encoding.UTF8);
            var alt = File.ReadAllText(alternatePath, Encoding.UTF8);
            if (string.Equals(NormalizeNewlines(pref), NormalizeNewlines(alt), StringComparison.Ordinal)) {
                existing = pref;
                return;
            }

            // Disagreeing mirrors: use a real preserve candidate; otherwise prefer the
            // preferred copy.
            bool prefPreserve = ShouldPreserveOwnedDocument(pref, null);
            bool altPreserve = ShouldPreserveOwnedDocument(alt, null);
            if (altPreserve && !prefPreserve) {
                existing = alt;
            } else {
                existing = pref;
            }
            // Conflict backup lives in the config root (parent of a tools/ folder)
            var root = Path.GetDirectoryName(preferredPath);
            // conflictBackupPath is set only when the two copies disagree. For a preferred path in
            // a 'tools' folder it points at the parent folder: root/tools/x.yaml gives
            // root/infinity_tools_cyrivex.yaml.new.
            if (string.Equals(Path.GetFileName(root), "tools", StringComparison.OrdinalIgnoreCase)) {
                root = Directory.GetParent(root)?.FullName ?? root;
            }
            conflictBackupPath = Path.Combine(root, "infinity_tools_cyrivex.yaml.new");
        }

        /// Count top-level tool entries whose name matches (exact, case-insensitive).
        public static int CountNamedToolsInDocument(string yaml, string toolName)
        {
            // Counts lines of the form '- name: X', with X matched whole, case-insensitively and
            // optionally quoted, so 'Precision Select Extra' is not counted. The tool name is
            // regex-escaped. Null or empty text yields 0.
            if (string.IsNullOrEmpty(yaml)) {
                return 0;
            }
            int count = 0;
            var pattern = new Regex(
                @"^\s*-\s*name:\s*(?:""|')?" + Regex.Escape(toolName) + @"(?:""|')?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (Match m in pattern.Matches(yaml)) {
                count++;
            }
            return count;
        }

        /// True when the owned YAML has a tool entry whose command references our activate command.
        public static bool OwnedEntryHasActivateCommand(string yaml)
        {
            return OwnedEntryHasCommand(yaml, ToolName, ActivateCommand);
        }

        /// True when a specific named owned tool has a command referencing the given command id.
        public static bool OwnedEntryHasCommand(string yaml, string toolName, string command)
        {
            if (string.IsNullOrEmpty(yaml)) {
                return false;
            }
            // A matching '- name:' line opens the target entry, and the next '- name:' line of any
            // entry closes it. Inside the entry, any line containing both 'command:' and the id
            // (case-insensitive substring) returns true. This covers a '  - command:' item under
            // 'commands:', since that line has no 'name:'.
            var lines = NormalizeNewlines(yaml).Split('\n');
            bool inTargetEntry = false;
            var namePattern = new Regex(
                @"^\s*-\s*name:\s*(?:""|')?" + Regex.Escape(toolName) + @"(?:""|')?\s*$",
                RegexOptions.IgnoreCase);
            var anyEntryName = new Regex(@"^\s*-\s*name:\s*\S");
            foreach (var raw in lines) {
                var line = raw.TrimEnd('\r');
                if (namePattern.IsMatch(line)) {
                    inTargetEntry = true;
                    continue;
                }
                if (inTargetEntry && anyEntryName.IsMatch(line)) {
                    inTargetEntry = false;
                }
                if (inTargetEntry) {
                    if (line.IndexOf("command:", StringComparison.OrdinalIgnoreCase) >= 0
                        && line.IndexOf(command, StringComparison.OrdinalIgnoreCase) >= 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// True if the YAML has a top-level key line (such as infinity_hammer:).
        public static bool LooksLikeEquipmentDictionary(string yaml)
        {
            if (string.IsNullOrEmpty(yaml)) {
                return false;
            }
            // Matches an unindented key with nothing after the colon, such as 'hoe:'. Indented
            // lines like '  icon: Hammer', and keys that carry a value, do not match.
            return Regex.IsMatch(NormalizeNewlines(yaml), @"(?m)^[A-Za-z][A-Za-z0-9_]*:\s*$");
        }

        private static void AtomicWrite(string path, string contents)
        {
            // A missing parent directory is created first. The content is written to a sibling
            // .tmp file without a BOM, then swapped in with File.Replace over an existing file, or
            // with File.Move when there is none.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(path)) {
                File.Replace(tmp, path, null);
            } else {
                File.Move(tmp, path);
            }
        }

        private static string NormalizeNewlines(string s)
        {
            // Null becomes empty. CRLF is collapsed first so it yields one LF, then any lone CR
            // becomes LF: 'a\r\nb\rc' becomes 'a\nb\nc'.
            return (s ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}
