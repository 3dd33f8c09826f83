using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    /// <summary>
    /// The Shape Tool (issue 8, J15): circles, squares and rectangles of a sampled wall, placed
    /// through the host, and the ring cover that fills circles.
    /// </summary>
    public class ShapeToolTests
    {
        /// <summary>Walls the host's world already holds; everything else is what the tool placed.</summary>
        private static readonly Vector2[] WorldWalls = { new Vector2(5, 6), new Vector2(7, 6), new Vector2(9, 6), new Vector2(20, 16) };

        private static List<Vector2> PlacedWalls(HostRun run)
        {
            return Regex.Matches(run.Run(":world"), @"^wood_wall \(([-\d.]+), [-\d.]+, ([-\d.]+)\)", RegexOptions.Multiline)
                .Select(m => new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
                .Where(p => !WorldWalls.Contains(p))
                .ToList();
        }

        private static HostRun SampleWall(params string[] keys)
        {
            HostRun run = new HostRun();
            run.Run("sonic_shape_tool", ":aim 7 1 6", ":key Mouse2");
            run.Run(keys);
            run.Run(":aim 0 0 12", ":key Mouse0");
            return run;
        }

        [Fact]
        public void CircleOutlineOfTheSampledWallIsPlacedAroundTheCentre()
        {
            using HostRun run = SampleWall();

            string card = run.Run(":aim 4 0 12", ":frames 6", ":hud");
            Assert.Contains("Current shape: Circle / outline only", card);
            Assert.Contains("Size: diameter 8 m · Preview: 13", card);
            Assert.Contains("Piece spacing: 2 m · Gap: 0 m", card);
            Assert.Contains("Rotation: 0°", card);
            Assert.Contains("Shape Tool: placed 13 wood_wall", run.Run(":key LeftShift+Mouse0"));

            List<Vector2> placed = PlacedWalls(run);
            Assert.Equal(13, placed.Count);
            Assert.All(placed, p => Assert.InRange(Vector2.Distance(p, new Vector2(0, 12)), 3.9f, 4.1f));
        }

        /// <summary>
        /// Q cycles circle, square and rectangle, I outline, grid and concentric fill, Shift+wheel
        /// widens the concentric rings from 0.2 m (the wall's thickness) to 0.3 m. The cursor at
        /// (3, 16) from the centre (0, 12) makes a rectangle of half-extents 3 x 4 and an 8 m square
        /// (the 7.07 m drag diagonal rounded to whole 2 m pieces); outlines keep to the edge, fills
        /// stay inside and place more pieces.
        /// </summary>
        [Theory]
        [InlineData("Q", 16, "outline")]
        [InlineData("Q I", 16, "inside")]
        [InlineData("Q I I", 149, "inside")]
        [InlineData("Q I I :hold.LeftShift :wheel.1 :release.LeftShift", 101, "inside")]
        [InlineData("Q Q", 14, "outline")]
        [InlineData("Q Q I", 12, "inside")]
        [InlineData("Q Q I I", 92, "inside")]
        public void SquaresAndRectanglesFollowShapeAndFill(string keys, int count, string where)
        {
            using HostRun run = SampleWall(keys.Split(' ').Select(k => k.StartsWith(":") ? k.Replace('.', ' ') : ":key " + k).ToArray());

            Assert.Contains("placed " + count + " wood_wall", run.Run(":aim 3 0 16", ":key LeftShift+Mouse0"));

            List<Vector2> placed = PlacedWalls(run);
            Assert.Equal(count, placed.Count);
            bool square = !keys.StartsWith("Q Q", StringComparison.Ordinal);
            foreach (Vector2 p in placed)
            {
                Vector2 d = p - new Vector2(0, 12);
                // The square's edges run along the diagonals of the cursor direction (0.6, 0.8); its half side is 4.
                Vector2 u = new Vector2(-0.2f, 1.4f) * (1f / Mathf.Sqrt(2f)), v = new Vector2(1.4f, 0.2f) * (1f / Mathf.Sqrt(2f));
                float edge = square ? Mathf.Max(Mathf.Abs(Vector2.Dot(d, u)), Mathf.Abs(Vector2.Dot(d, v))) / 4f
                    : Mathf.Max(Mathf.Abs(d.x) / 3f, Mathf.Abs(d.y) / 4f);
                Assert.InRange(edge, where == "outline" ? 0.95f : 0f, 1.01f);
            }
        }

        /// <summary>
        /// A refused shape leaves the Line Tool free: switching to it, a path is placed.
        /// </summary>
        [Theory]
        [InlineData("", "0.02 0 12", "Shape Tool: add more points or increase the size.")]
        [InlineData("I", "0 0 40", "Shape Tool: concentric infill exceeds the safe limit of 2048 placements.")]
        public void TooSmallOrTooLargeShapesPlaceNothing(string keys, string aim, string message)
        {
            using HostRun run = SampleWall(keys.Length == 0 ? Array.Empty<string>() : new[] { ":key " + keys });

            Assert.Contains(message, run.Run(":aim " + aim, ":key LeftShift+Mouse0"));
            Assert.Empty(PlacedWalls(run));
            run.Run("tool Line Tool", ":aim 0 0 10", ":key Mouse0");
            Assert.Contains("Line Tool: placed 4 wood_wall", run.Run(":aim 6 0 12", ":key LeftShift+Mouse0"));
        }

        /// <summary>
        /// A cover leaves no point of the disc bare: every sample point lies inside some piece
        /// (length along the piece's z, width along its x). The rim ring closes the circle and the
        /// cover ratio stays near one.
        /// </summary>
        [Theory]
        [InlineData(10f, 2f, 1f)]
        [InlineData(4f, 2f, 0.2f)]
        [InlineData(6f, 2f, 2f)]
        [InlineData(3f, 2f, 1f)]
        public void RingCoverCoversTheWholeDisc(float radius, float length, float width)
        {
            var pieces = new List<RingPiece>();
            Assert.True(CircleRingCover.Build(radius, length, width, 2048, pieces, out RingCoverStats stats));

            Assert.Equal(pieces.Count, stats.PiecesPerRing.Sum() + stats.CorePieces);
            if (radius >= CircleRingCover.CoreMinRings * length)
            {
                Assert.Equal(CircleRingCover.RingCount(radius, length), stats.PiecesPerRing[0]);
                Assert.All(pieces.Where(p => p.Ring == 0), p => Assert.Equal(radius - width / 2f, p.Offset.magnitude, 3));
            }
            Assert.InRange(stats.CoverRatio, 1f, 2f);
            for (float x = -radius; x <= radius; x += radius / 20f)
            {
                for (float z = -radius; z <= radius; z += radius / 20f)
                {
                    var point = new Vector2(x, z);
                    if (point.magnitude < radius * 0.98f)
                    {
                        Assert.Contains(pieces, p => Covers(p, point, length, width));
                    }
                }
            }
        }

        [Theory]
        [InlineData(100f, 2f, 0.2f, 2048, false)]
        [InlineData(0f, 2f, 1f, 2048, true)]
        [InlineData(5f, 0f, 1f, 2048, true)]
        public void RingCoverPastTheLimitOrDegenerateGivesNoPieces(float radius, float length, float width, int max, bool ok)
        {
            var pieces = new List<RingPiece>();

            Assert.Equal(ok, CircleRingCover.Build(radius, length, width, max, pieces, out _));
            Assert.Empty(pieces);
        }

        private static bool Covers(RingPiece piece, Vector2 point, float length, float width)
        {
            float yaw = piece.YawDeg * Mathf.Deg2Rad;
            Vector2 along = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
            Vector2 across = new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
            Vector2 d = point - piece.Offset;
            return Mathf.Abs(Vector2.Dot(d, along)) <= length / 2f + 1e-3f && Mathf.Abs(Vector2.Dot(d, across)) <= width / 2f + 1e-3f;
        }
    }
}
