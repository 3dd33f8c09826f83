/*
 * Drives the Line Tool end to end through HostRun, which takes console commands and ':'-prefixed
 * input lines and returns the log text they produce. It then checks the path math, edge-chain
 * solver and trace chaining beneath the tool by calling them directly with hand-built paths. Each
 * host test opens its own HostRun in a using block, which is disposed when the test ends.
 * Placement lines such as '[Player] Placed X at (x, y, z)' are parsed back into points by Placed.
 * Those points are compared within a millimetre by Near.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    public class LineToolTests
    {
        /// <summary>The "[Player] Placed X at (x, y, z)" lines of a run, as points.</summary>
        private static List<Vector3> Placed(string output, string prefab)
        {
            // Captures the three numbers of every placement line for the given prefab, in log
            // order, so index 0 is the first piece placed. The prefab text is joined into the
            // pattern as it stands, so any regex metacharacters in it would be read as pattern
            // syntax. The [-\d.]+ groups accept only plain decimal numbers, with no exponent.
            return Regex.Matches(output, @"\[Player\] Placed " + prefab + @" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")
                .Select(m => new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value)))
                .ToList();
        }

        /// <summary>
        /// Parses with the invariant culture so the '.' separator in the log reads the same under
        /// any machine locale; '2.10' gives 2.1f.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Points equal to a millimetre, as the stand-in's Vector3.Equals is exact.</summary>
        private sealed class Near : IEqualityComparer<Vector3>
        {
            /// <summary>
            /// One shared instance; the comparer holds no state.
            /// </summary>
            internal static readonly Near Mm = new Near();

            /// <summary>
            /// A squared distance under 1e-6 means the points lie within 1e-3 m, one millimetre, of
            /// each other.
            /// </summary>
            public bool Equals(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-6f;

            /// <summary>
            /// A constant hash sends every pair to Equals, so two points within tolerance are never
            /// split by differing hashes.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }

        /// <summary>
        /// Arms the tool, aims at the wall standing at (7, 0, 6) and middle-clicks it, which
        /// selects wood_wall as the piece to repeat.
        /// </summary>
        private static readonly string[] SampleWall = { "tool Line Tool", ":aim 7 1 6", ":key Mouse2" };

        [Fact]
        public void ToolActivatesFromBothCommandsAndEndsOnEscapeOrAnotherTool()
        {
            using HostRun run = new HostRun();

            // The console command arms the same tool as 'tool Line Tool' and shows the MMB hint.
            string first = run.Run("sonic_piece_repeater");
            Assert.Contains("[Message Center] Line Tool: MMB samples a placed build piece.", first);
            Assert.Contains("[Line Tool] Activated", first);
            // Escape and a switch to another tool each end the session with their own reason text.
            Assert.Contains("Deactivated: escape.", run.Run(":key Escape"));
            Assert.Contains("Deactivated: other-ih-tool-command.", run.Run("tool Precision Select"));
            Assert.Contains("[Line Tool] Activated", run.Run("tool Line Tool"));
        }

        [Fact]
        public void MiddleClickSamplesWallWithoutRemovingIt()
        {
            using HostRun run = new HostRun();
            run.Run("tool Line Tool");

            // Nothing stands at (0, 0, 10), so MMB there only repeats the prompt and selects
            // nothing.
            Assert.Contains("Aim at a placed building piece and press MMB", run.Run(":aim 0 0 10", ":key Mouse2"));
            string sampled = run.Run(":aim 7 1 6", ":key Mouse2");
            Assert.Contains("[Message Center] Line Tool selected wood_wall.", sampled);
            // Sampling must not remove the wall, and it is still listed by :world afterwards.
            Assert.DoesNotContain("[Player] Removed", sampled);
            Assert.Contains("wood_wall (7.00, 0.00, 6.00)", run.Run(":world"));
        }

        [Fact]
        public void PathPlacesWallsEndToEndInOneUndoStepWithWheelYawAndSavedGap()
        {
            using HostRun run = new HostRun();
            run.Run("tool Line Tool");
            // Placing before any sample is refused with a hint.
            Assert.Contains("MMB samples a placed building piece first", run.Run(":aim 0 0 10", ":key Mouse0"));
            run.Run(SampleWall);

            // LMB at (0, 0, 10) starts the path. A plain wheel step turns the yaw, and the wheel
            // with LeftAlt held changes the gap to 0.1 m. Shift+LMB at (6, 0, 12) finishes the
            // path.
            string output = run.Run(":aim 0 0 10", ":key Mouse0", ":wheel 1", ":hold LeftAlt", ":wheel 1",
                ":release LeftAlt", ":aim 6 0 12", ":key LeftShift+Mouse0", ":world");

            // The interval is the 2 m wall length plus the 0.1 m gap.
            Assert.Contains("Spacing offset: 0.1 m; repeat interval: 2.1 m.", output);
            // All four walls form a single undo step, and none are removed.
            Assert.Contains("Undo step 1: removed 0, spawned 4", output);
            Assert.Contains("Line Tool: placed 4 wood_wall (undo reverses it)", output);
            List<Vector3> walls = Placed(output, "wood_wall");
            // The path from (0, 0, 10) to (6, 0, 12) is √40 ≈ 6.32 m long. Steps of 2.1 m place
            // centres at 0, 2.1, 4.2 and 6.3 m along it, which is four walls.
            Assert.Equal(4, walls.Count);
            // The first wall is centred on the first clicked point.
            Assert.Equal(new Vector3(0f, 0f, 10f), walls[0], Near.Mm);
            for (int i = 1; i < walls.Count; i++)
            {
                // The 2 m wall plus the 0.1 m gap, along the path's heading.
                Assert.InRange(Vector3.Distance(walls[i - 1], walls[i]), 2.09f, 2.11f);
            }
            // The path heads at 341.6°; the wheel step after the first point turns every piece 22.5° more.
            Assert.Equal(4, Regex.Matches(output, @"wood_wall \([^)]*\) yaw 4\.1 ").Count);
            // The gap set with the wheel is written to the config file as GapMeters, so it
            // outlasts the run.
            Assert.Contains("GapMeters = 0.1", File.ReadAllText(Path.Combine(run.ConfigDir, "com.jalvevel.valheim.cyrivex.cfg")));
        }

        [Fact]
        public void TraceLaysOffsetRowsBesideWallAndRefusesAnotherKind()
        {
            using HostRun run = new HostRun();
            // The tool is armed with wood_wall before tracing.
            run.Run(SampleWall);

            // RightAlt+MMB on the wall at x = 5 and then on the one at x = 9 marks the trace ends.
            // The walls at 5, 7 and 9 between them make up the trace.
            string traced = run.Run(":aim 5 1 6", ":key RightAlt+Mouse2", ":aim 9 1 6", ":key RightAlt+Mouse2");
            Assert.Contains("Trace start: wood_wall. Aim at the end and press again", traced);
            Assert.Contains("Traced 3 wood_wall piece(s), offset 0.2 m", traced);
            // Shift+LMB lays a row at the current offset, Shift+MMB steps to the next row, and
            // Shift+LMB lays that row.
            string rows = run.Run(":key LeftShift+Mouse0", ":key LeftShift+Mouse2", ":key LeftShift+Mouse0");
            Assert.Contains("Next row, offset 0.4 m", rows);
            // The walls stand at z = 6. The first row, 0.2 m off, lands at 5.8, and the second
            // row, 0.4 m off, lands at 5.6, so each row steps one more offset toward −z.
            Assert.Equal(
                new[] { 5.8f, 5.8f, 5.8f, 5.6f, 5.6f, 5.6f },
                Placed(rows, "wood_wall").Select(p => (float)Math.Round(p.z, 2)).ToArray());
            // Rows keep the traced walls' x positions, in trace order.
            Assert.Equal(new[] { 5f, 7f, 9f, 5f, 7f, 9f }, Placed(rows, "wood_wall").Select(p => p.x).ToArray());

            // The piece at (−3, 1, 6) is of another kind, so a trace from it to the wall at x = 5
            // is refused.
            string other = run.Run(":aim -3 1 6", ":key RightAlt+Mouse2", ":aim 5 1 6", ":key RightAlt+Mouse2");
            Assert.Contains("Trace end must be the same kind of piece as the start", other);
        }

        [Fact]
        public void AnarchySpawnsSampledRocksThroughTheScene()
        {
            using HostRun run = new HostRun();

            // Any argument other than on or off prints the usage line.
            Assert.Contains("Usage: sonic_line_anarchy [on|off]", run.Run("sonic_line_anarchy maybe"));
            Assert.Contains("Line Tool Anarchy Mode ON. Fallback spacing is 2 m.", run.Run("sonic_line_anarchy on"));
            // In anarchy mode MMB can sample the Rock at (10, 0.5, −5). The 6 m path from (0, 0,
            // 10) to (6, 0, 10) at the 2 m fallback spacing gives rocks at x = 0, 2, 4 and 6.
            string output = run.Run("tool Line Tool", ":aim 10 0.5 -5", ":key Mouse2", ":aim 0 0 10", ":key Mouse0",
                ":aim 6 0 10", ":key LeftShift+Mouse0", ":world");

            Assert.Contains("Line Tool anarchy selected Rock.", output);
            Assert.Contains("Line Tool: placed 4 Rock (check they appear)", output);
            // Anarchy pieces are spawned into the scene directly, so no '[Player] Placed' line
            // appears; :world lists them instead.
            Assert.DoesNotContain("[Player] Placed", output);
            foreach (string x in new[] { "0.00", "2.00", "4.00", "6.00" })
            {
                Assert.Contains("Rock (" + x + ", 0.00, 10.00)", output);
            }
        }

        [Fact]
        public void AnarchyOffWithSampledRockRefusesItWithoutThrowing()
        {
            using HostRun run = new HostRun();
            // Samples the Rock while anarchy is on, so the tool keeps it after anarchy is turned
            // off.
            run.Run("sonic_line_anarchy on", "tool Line Tool", ":frames 30", ":aim 10 0.5 -5", ":key Mouse2");

            // With anarchy off, a placement with the kept Rock is refused. Switching to the Shape
            // Tool afterwards must still work.
            string output = run.Run("sonic_line_anarchy off", ":frames 2", ":aim 0 0 10", ":key Mouse0", "tool Shape Tool", ":frames 2");

            Assert.Contains("Line Tool Anarchy Mode OFF. Fallback spacing is 2 m.", output);
            Assert.Contains("enable this piece and give it a Ready profile in VanillaPieces.yml", output);
            Assert.Contains("Shape Tool ready", output);
            // The refusal arrives as a message and no exception reaches the log.
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void ActiveToolKeepsTheGamesPlacementAndInteractFromClicks()
        {
            using HostRun run = new HostRun();
            run.Run("tool Line Tool");
            // The game's own wall is armed under the tool's ghost, so a click that got through would build it.
            Player.m_localPlayer.m_buildPieces.SetSelectedPiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());

            // LMB on empty ground and E on the wall at (7, 1, 6) are both taken by the tool, so
            // the game builds nothing and interacts with nothing.
            string output = run.Run(":aim 0 0 10", ":key Mouse0", ":aim 7 1 6", ":key E");

            Assert.DoesNotContain("[Player] Placed", output);
            Assert.DoesNotContain("[Player] Interact", output);
            Assert.Contains("MMB samples a placed building piece first", output);
        }

        [Theory]
        [InlineData(1.5f, 0f, 0.5f)]
        [InlineData(2.1f, 0.1f, 0f)]
        [InlineData(0f, 0.3f, 2.3f)]
        public void OverlapSlackIsLengthPlusGapMinusCentreDistance(float distance, float gap, float slack)
        {
            // Slack is the piece length plus the gap minus the centre distance along the axis. For
            // example 2 + 0 − 1.5 = 0.5, 2 + 0.1 − 2.1 = 0 and 2 + 0.3 − 0 = 2.3.
            float value = PieceRepeaterPathMath.ProjectionOverlapSlack(Vector3.zero, new Vector3(distance, 0f, 0f),
                Vector3.right, Vector3.right, 2f, 0.2f, gap);

            // Compared to 4 decimal places.
            Assert.Equal(slack, value, 4);
        }

        [Theory]
        [InlineData(0f, 2f)]
        [InlineData(0.5f, 2.5f)]
        [InlineData(-0.5f, 1.5f)]
        public void NextCenterOnStraightPathSitsOneLengthPlusGapAhead(float gap, float expected)
        {
            // A straight 10 m path along +z, with cumulative distances 0 and 10.
            var path = new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 10f) };
            var distances = new List<float> { 0f, 10f };

            // From distance 0, with the previous centre at the origin, a 2 m piece fits next at 2
            // + gap. A gap of 0.5 gives 2.5, and a gap of −0.5 gives 1.5, with the pieces
            // overlapping.
            bool found = PieceRepeaterPathMath.TryFindNextCenter(path, distances, 0f, 10f, Vector3.zero, Vector3.forward,
                Vector3.forward, 2f, 0.2f, gap, 0.1f, 0f, out float accepted, out Vector3 center, out Quaternion rotation);

            Assert.True(found);
            Assert.Equal(expected, accepted, 3);
            Assert.Equal(expected, center.z, 3);
            // The heading is +z, so the rotation stays at identity.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, rotation), 2);
        }

        /// <summary>
        /// A zigzag whose 2.25 m search window advances only 1.6 m: every sample still overlaps the
        /// previous 2 m piece, so no fit is invented short of the path end.
        /// </summary>
        [Fact]
        public void NextCenterIsRefusedWhileTheWholeWindowOverlaps()
        {
            var path = new List<Vector3>();
            var distances = new List<float>();
            for (int i = 0; i <= 12; i++)
            {
                // x steps 0.3 while z alternates between 0 and 0.3, so each leg is 0.3√2 ≈ 0.42 m
                // long but advances only 0.3 m along the heading.
                path.Add(new Vector3(0.3f * i, 0f, i % 2 * 0.3f));
                distances.Add(i * 0.3f * Mathf.Sqrt(2f));
            }

            // The search may run to distances[12] ≈ 5.09 m, the whole zigzag, and still finds no
            // fit.
            Assert.False(PieceRepeaterPathMath.TryFindNextCenter(path, distances, 0f, distances[12], Vector3.zero, Vector3.right,
                Vector3.right, 2f, 0.2f, 0f, 0.1f, 0f, out _, out _, out _));
        }

        [Fact]
        public void PathSamplingInterpolatesByDistanceAndTangentIsFlat()
        {
            // The distances list sets arc length independently of geometry: the second leg counts
            // as 3, not its real 3√2.
            var path = new List<Vector3> { Vector3.zero, new Vector3(2f, 0f, 0f), new Vector3(2f, 3f, 3f) };
            var distances = new List<float> { 0f, 2f, 5f };

            // 3.5 lies halfway between 2 and 5, so the sample is the midpoint of (2, 0, 0) and (2,
            // 3, 3).
            Assert.Equal(new Vector3(2f, 1.5f, 1.5f), PieceRepeaterPathMath.SamplePathDistance(path, distances, 3.5f), Near.Mm);
            // At 4 the path climbs along (0, 1, 1). With the vertical dropped, the tangent is +z.
            Assert.Equal(Vector3.forward, PieceRepeaterPathMath.TangentAtDistance(path, distances, 4f, 0.25f), Near.Mm);
            // The vertical 5 is dropped, and the horizontal 3 along z comes back as 1, the bound
            // passed in.
            Assert.Equal(new Vector3(0f, 0f, 1f), PieceRepeaterPathMath.BoundedJoinCorrection(new Vector3(0f, 5f, 3f), Vector3.zero, 1f), Near.Mm);
        }

        /// <summary>
        /// A 2 m piece repeating along its X axis, with joins 1 m either side of its centre, so
        /// each join span equals its length.
        /// </summary>
        private static ResolvedPrefabPlacement Wall() => new ResolvedPrefabPlacement(PrefabRepeatAxis.X, 2f, Vector3.zero, 0f, 0f, false, true, false)
        {
            JoinStart = new Vector3(-1f, 0f, 0f),
            JoinEnd = new Vector3(1f, 0f, 0f),
            Enabled = true
        };

        [Theory]
        [InlineData(0f, 0f, new[] { 1f, 3f, 5f, 7f, 9f })]
        [InlineData(0.5f, 0f, new[] { 1.5f, 4f, 6.5f, 9f })]
        [InlineData(0f, 22.5f, new[] { 1f, 3f, 5f, 7f, 9f })]
        public void EdgeChainLaysJoinSpansEndToEndAlongPath(float gap, float wheelYaw, float[] centers)
        {
            var path = new List<Vector3> { Vector3.zero, new Vector3(10f, 0f, 0f) };
            var output = new List<Placement>();
            var run = new EdgeChainRun { Gap = gap, WheelYaw = wheelYaw, MinimumSpacing = 0.1f, MaxPlacements = 2048 };

            // The identity delegate leaves each placement as the solver made it.
            EdgeChainSolver.Solve(path, 2f, null, Wall(), run, output, p => p);

            // With no gap the first join starts at 0, so centres fall at 1, 3, 5, 7 and 9. A gap
            // of 0.5 spaces centres 2.5 apart, from 1.5 to 9, and the last span ends at 10. The
            // wheel yaw rotates pieces without moving them.
            Assert.Equal(centers, output.Select(p => (float)Math.Round(p.Position.x, 3)).ToArray());
            Assert.All(output, p => Assert.Equal(wheelYaw, p.Rotation.eulerAngles.y, 2));
        }

        [Fact]
        public void EdgeChainStopsAtTheControllersPlacementLimit()
        {
            // Reads the controller's private constant by reflection, so the test follows its real
            // value.
            int limit = (int)typeof(PieceRepeaterController)
                .GetField("MaximumPlacements", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            // A 5000 m path would hold about 2500 two-metre walls, so the 2048 cap is what stops
            // the solver.
            var path = new List<Vector3> { Vector3.zero, new Vector3(5000f, 0f, 0f) };
            var output = new List<Placement>();
            var run = new EdgeChainRun { MinimumSpacing = 0.1f, MaxPlacements = limit };

            EdgeChainSolver.Solve(path, 2f, null, Wall(), run, output, p => p);

            Assert.Equal(2048, limit);
            Assert.Equal(2048, output.Count);
        }

        /// <summary>
        /// A flat segment at y = 0.
        /// </summary>
        private static TraceSegment Seg(float ax, float az, float bx, float bz) => new TraceSegment(new Vector3(ax, 0f, az), new Vector3(bx, 0f, bz));

        [Fact]
        public void ChainJoinsShuffledAndReversedSegmentsIntoOneStroke()
        {
            // An L of three walls, listed out of order and with the middle one reversed.
            var segments = new[] { Seg(2f, 0f, 4f, 0f), Seg(4f, 0f, 4f, 2f), Seg(2f, 0f, 0f, 0f) };

            // Starts from segment 0 (x 2→4). The reversed segment (2→0) joins at x = 2, and
            // (4,0)→(4,2) joins at x = 4, giving four points from three segments.
            List<Vector3> chain = LineTrace.Chain(segments, 0, 0.1f, 0.5f, 256, out int used);

            Assert.Equal(3, used);
            Assert.Equal(new[] { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 2f) }, chain, Near.Mm);
            // A cap of 2 stops after two segments, leaving three points and two spans.
            Assert.Equal(2, LineTrace.Chain(segments, 0, 0.1f, 0.5f, 2, out _).Count - 1);
        }

        [Fact]
        public void ChainBetweenTakesTheShorterWayRoundALoop()
        {
            // A closed square of four 2 m sides; from side 0 to side 3 the short way is one joint.
            var square = new[] { Seg(0f, 0f, 2f, 0f), Seg(2f, 0f, 2f, 2f), Seg(2f, 2f, 0f, 2f), Seg(0f, 2f, 0f, 0f) };

            // The forward way from side 0 to side 3 runs through sides 1 and 2. The backward way
            // meets side 3 at the shared corner (0, 0), so it takes two segments: (2,0) to (0,0)
            // to (0,2).
            List<Vector3> between = LineTrace.ChainBetween(square, 0, 3, 0.1f, 0.5f, 256, out int used);

            Assert.Equal(2, used);
            Assert.Equal(new[] { new Vector3(2f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 2f) }, between, Near.Mm);
            // Index 7 lies outside the four sides, and the call returns an empty list without
            // throwing.
            Assert.Empty(LineTrace.ChainBetween(square, 0, 7, 0.1f, 0.5f, 256, out _));
        }

        [Theory]
        [InlineData(0.2f, 1f)]
        [InlineData(-0.4f, -1f)]
        public void OffsetMovesRowsSidewaysAndMitersCorners(float distance, int side)
        {
            // Four metres along +x, then from (4, 0, 0) climbing to (4, 1, 4) while heading +z.
            var line = new List<Vector3> { Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(4f, 1f, 4f) };

            List<Vector3> offset = LineTrace.Offset(line, distance);

            // Left of +x is +z; the corner vertex moves diagonally by distance * sqrt(2).
            Assert.Equal(new Vector3(0f, 0f, distance), offset[0], Near.Mm);
            // At the corner, a distance of 0.2 moves the point to x = 3.8 and z = 0.2. A distance
            // of −0.4 moves it to x = 4.4 and z = −0.4.
            Assert.Equal(4f - distance, offset[1].x, 4);
            Assert.Equal(distance, offset[1].z, 4);
            Assert.Equal(new Vector3(4f - distance, 1f, 4f), offset[2], Near.Mm);
            // SideOf gives +1 for a point on the +z side of the +x leg and −1 for the other side.
            // A positive distance offsets onto the +1 side.
            Assert.Equal(side, LineTrace.SideOf(line, offset[0] + new Vector3(1f, 0f, 0f)));
        }
    }
}
