/*
 * Drives the Line Tool's UI through HostRun with keys, clicks and console commands, as a user
 * would. It then checks the results in the files they change: the config file read with a regex,
 * wood_wall's section of VanillaPieces.yml, the Line Tool log, and the hint status printout. Most
 * tests first run SampleWall so that a piece is sampled before a panel opens.
 */
using System.IO;
using System.Text.RegularExpressions;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    /// <summary>
    /// The Line Tool's settings panel, offset editor, diagnostics log and key hints (issue 7: J16,
    /// J17, J20, J21), driven through the host as a user would.
    /// </summary>
    public class LineToolPanelTests
    {
        /// <summary>
        /// Picks the Line Tool and samples the piece at 7 1 6 with Mouse2, the key the hints label
        /// Sample.
        /// </summary>
        private static readonly string[] SampleWall = { "tool Line Tool", ":aim 7 1 6", ":key Mouse2" };
        private static string Cfg(HostRun run, string key)
        {
            string text = File.ReadAllText(Path.Combine(run.ConfigDir, "com.jalvevel.valheim.cyrivex.cfg"));
            // With Multiline, ^ and $ match on each line. A missing key gives an empty string,
            // because a failed Match has empty groups. The key is used as a regex pattern without
            // escaping.
            return Regex.Match(text, "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        }

        private static string WallSection(HostRun run)
        {
            string yaml = File.ReadAllText(Path.Combine(run.ConfigDir, "CyriVex", "PrefabPlacement", "VanillaPieces.yml"));
            // Returns the file from wood_wall's header to its end. IndexOf gives -1 when the
            // header is missing, and Substring then throws.
            return yaml.Substring(yaml.IndexOf("\"wood_wall\":"));
        }

        [Fact]
        public void F7PanelButtonsWriteSolverSmoothingAndGapAndCloseHidesIt()
        {
            using HostRun run = new HostRun();
            run.Run(SampleWall);

            string hud = run.Run(":key F7", ":hud");
            Assert.Contains("[Panel] Line Tool settings", hud);
            Assert.Contains("[Button] Switch", hud);
            // "+#2" clicks the second button labelled +, which steps the gap; the first + steps
            // smoothing. One click each gives 4.25 and 0.1.
            run.Run(":click Switch", ":click +", ":click +#2", ":click Close");

            Assert.Equal("CurrentHermite", Cfg(run, "CurveSampler"));
            Assert.Equal("4.25", Cfg(run, "CornerRadius"));
            Assert.Equal("0.1", Cfg(run, "GapMeters"));
            Assert.DoesNotContain("Line Tool settings", run.Run(":hud"));
        }

        /// <summary>Smoothing stays within 0.25-6 m in quarter metres; the gap within ±5 m in 0.1 m steps.</summary>
        [Theory]
        [InlineData("LineTool.CornerRadius", "5.9", "+", "CornerRadius", "6")]
        [InlineData("LineTool.CornerRadius", "0.3", "-", "CornerRadius", "0.25")]
        [InlineData("LineTool.CornerRadius", "1.1", "-", "CornerRadius", "0.75")]
        [InlineData("LineTool.GapMeters", "4.95", "+#2", "GapMeters", "5")]
        [InlineData("LineTool.GapMeters", "-5", "-#2", "GapMeters", "-5")]
        [InlineData("LineTool.GapMeters", "0.26", "-#2", "GapMeters", "0.2")]
        public void PanelStepsAreClampedAndRounded(string entry, string start, string button, string key, string expected)
        {
            using HostRun run = new HostRun();
            // Examples: 5.9 + 0.25 = 6.15 is clamped to 6, and 0.3 - 0.25 is raised to 0.25. 1.1 -
            // 0.25 = 0.85 rounds to the quarter 0.75. For the gap, 4.95 + 0.1 is clamped to 5, and
            // 0.26 - 0.1 = 0.16 rounds to 0.2.
            run.Run(":set " + entry + " " + start, "tool Line Tool", ":key F7", ":click " + button);

            Assert.Equal(expected, Cfg(run, key));
        }

        /// <summary>Each Step click moves Fine (1 mm) to Medium (1 cm) to Coarse (10 cm).</summary>
        [Theory]
        [InlineData(0, "0.001,0,0")]
        [InlineData(1, "0.01,0,0")]
        [InlineData(2, "0.1,0,0")]
        public void ShiftF7SaveWritesTheSampledPiecesOffsets(int stepClicks, string joinStart)
        {
            using HostRun run = new HostRun();
            // Without a sampled piece the offset editor shows only an error, and Cancel closes it.
            Assert.Contains("No sampled piece", run.Run("tool Line Tool", ":key LeftShift+F7", ":hud"));
            run.Run(":click Cancel");

            run.Run(SampleWall);
            Assert.Contains("[Panel] Prefab: wood_wall", run.Run(":key LeftShift+F7", ":hud"));
            for (int i = 0; i < stepClicks; i++)
            {
                run.Run(":click Step");
            }

            // One + click moves the join start's x by the current step, so the saved x equals that
            // step.
            string saved = run.Run(":click +", ":click Save");

            Assert.Contains("Saved per-piece offsets for wood_wall", saved);
            Assert.Contains("ShapeJoinStartOffset: " + joinStart, WallSection(run));
            // The second out value is the join-start offset as it is now loaded, compared to four
            // decimal places.
            Assert.True(PrefabPlacementMetadata.TryGetEditableOffsets("wood_wall", out _, out Vector3 loaded, out _, out _, out _, out _));
            Assert.Equal(float.Parse(joinStart.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture), loaded.x, 4);
        }

        [Theory]
        [InlineData("", "No prefab is selected")]
        [InlineData("no_such_piece", "not in the placement catalog")]
        public void SavingOffsetsNeedsACatalogSection(string prefab, string error)
        {
            using HostRun run = new HostRun();
            string before = File.ReadAllText(Path.Combine(run.ConfigDir, "CyriVex", "PrefabPlacement", "VanillaPieces.yml"));

            // Save fails and reports why, and the catalog file stays byte for byte the same.
            Assert.False(PrefabPlacementMetadata.SaveEditableOffsets(prefab, Vector3.one, Vector3.one, Vector3.one, 1f, 1f, 1f, out string message));
            Assert.Contains(error, message);
            Assert.Equal(before, File.ReadAllText(Path.Combine(run.ConfigDir, "CyriVex", "PrefabPlacement", "VanillaPieces.yml")));
        }

        [Fact]
        public void WriteDiagnosticsAppendsPlacementRecordsToTheLineToolLog()
        {
            using HostRun run = new HostRun();
            string log = Path.Combine(run.Root, "logs", "CyriVex-LineTool.log");
            run.Run(SampleWall);
            run.Run(":aim 0 0 10", ":key Mouse0", ":aim 6 0 12", ":key LeftShift+Mouse0");
            // Nothing is logged while WriteDiagnostics is off.
            Assert.False(File.Exists(log));

            // The 150 extra frames give the delayed two-second check time to run and log.
            run.Run(":set LineTool.WriteDiagnostics true", ":aim 0 0 -10", ":key Mouse0", ":aim 6 0 -12", ":key LeftShift+Mouse0", ":frames 150");

            string text = File.ReadAllText(log);
            Assert.Contains("[BatchBegin] prefab=wood_wall mode=Path waypoints=2 placements=4", text);
            // Two waypoints give four placements; \d matches one-digit indexes only.
            Assert.Equal(4, Regex.Matches(text, @"\[PlaceRequest\] index=\d prefab=wood_wall").Count);
            Assert.Contains("[BatchEnd] prefab=wood_wall requests=4", text);
            Assert.Contains("[DelayedCheck] prefab=wood_wall aliveAfter2s=true", text);
        }

        [Fact]
        public void KeyHintsFollowTheActiveToolAndSonicHintStatusPrintsThem()
        {
            using HostRun run = new HostRun();

            string line = run.Run("tool Line Tool", "sonic_hint_status");
            Assert.Contains("Registered key hints for Hammer:_IH_Tool_Line Tool", line);
            Assert.Contains("label=Mouse0 Waypoint / Shift: Place", line);
            Assert.Contains("label=Mouse2 Sample", line);

            string shape = run.Run("tool Shape Tool", "sonic_hint_status");
            Assert.Contains("label=Mouse0 Set center / Shift: Place outline", shape);
            Assert.DoesNotContain("Waypoint", shape);

            // Precision Select registers no labelled hints.
            Assert.DoesNotContain("label=", run.Run("tool Precision Select", "sonic_hint_status"));
        }
    }
}
