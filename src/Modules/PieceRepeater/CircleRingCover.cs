using System.Collections.Generic;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>
    /// Concentric-ring cover solver.
    /// Rings hug the circle from just inside the disc edge in with minimum-count
    /// offset rings; the disc centre is then filled with a centred/origin-phase
    /// grid tile, whichever phase needs fewer pieces, and the final ring/core
    /// switch uses the current core band directly.
    /// </summary>
    internal static class CircleRingCover
    {
        // A band gets its own ring only when its cover efficiency meets the core.
        // Lower values let more large-sparse rings survive; higher values push
        // more area into the grid cover fallback.
        internal const float CoreSwitchEfficiency = 0.80f;
        /// <summary>
        /// The ring loop stops once the outer radius drops below 2.5 piece lengths, and the rest
        /// goes to the grid core.
        /// </summary>
        internal const float CoreMinRings = 2.5f;
        internal const float RingLayerStep = 0.004f;
        internal const float NeighbourLayerStep = 0.002f;
        internal const float OddClosureLayerStep = 0.001f;

        internal static bool Build(
            float radius, float length, float width, int maxPieces,
            List<RingPiece> output, out RingCoverStats stats)
        {
            output.Clear();
            stats = new RingCoverStats { PiecesPerRing = new List<int>() };

            // Degenerate sizes succeed with no pieces and empty stats.
            if (radius <= 0f || length <= 0.001f || width <= 0.001f)
            {
                return true;
            }

            // Rings from the disc edge in.
            var rings = new List<float>();
            var counts = new List<int>();
            float outer = radius;
            while (outer >= CoreMinRings * length)
            {
                int n = RingCount(outer, length);
                float nextOuter = NextOuterRadius(outer, width, n);
                // The first ring is always kept whatever its efficiency. For radius 10, length 2
                // and width 1: n = 32, next outer ≈ 9.044 and efficiency ≈ 0.894, so the ring
                // stays.
                if (rings.Count > 0 && RingEfficiency(outer, nextOuter, n, length, width) < CoreSwitchEfficiency)
                {
                    break;
                }

                rings.Add(outer);
                counts.Add(n);
                outer = nextOuter;
                if (outer <= 0f)
                {
                    break;
                }
            }

            int ringTotal = rings.Count;
            // The rim gets the highest base bias. With 3 rings, the biases are 0.012, 0.008 and
            // 0.004.
            float RingBase(int ring) => (ringTotal - ring) * RingLayerStep;

            // Rings. Odd-indexed bands are staggered by half a ring pitch so
            // neighbouring rings pack without straight radial lanes; the outer
            // rim stays unstaggered. Alternating pieces get a small layer bias
            // so overlapping neighbours do not flicker.
            float extraLayerBias = 0.0f;
            for (int ring = 0; ring < ringTotal; ring++)
            {
                float ringRadius = rings[ring];
                int n = counts[ring];
                float offsetRadius = ringRadius - width * 0.5f;
                // Odd-indexed bands stagger by half a ring pitch; the rim (index 0)
                // stays unstaggered. The inner core still uses the grid
                // centred/origin phase choice, so staggering here is rings-only.
                float halfPitch = (ring & 1) == 1 ? Mathf.PI / n : 0.0f;
                for (int k = 0; k < n; k++)
                {
                    float angle = halfPitch + Mathf.PI * 2f * k / n;
                    // Even pieces get 0.002 and odd pieces 0. With an odd count the last piece is
                    // even and would match piece 0 beside it, so it takes 0.001 to differ from
                    // both neighbours.
                    float neighbourStep = (n & 1) == 1 && k == n - 1 ? OddClosureLayerStep :
                        (k & 1) == 0 ? NeighbourLayerStep : 0f;
                    // Angle 0 lies on +Z. The extra 90 degrees turns the piece's length, which
                    // runs along z at yaw 0, to follow the ring.
                    output.Add(new RingPiece
                    {
                        Offset = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * offsetRadius,
                        YawDeg = angle * (180.0f / Mathf.PI) + 90f,
                        LayerBias = RingBase(ring) + neighbourStep,
                        Ring = ring
                    });
                    // Exceeding maxPieces clears the output and fails. Exactly maxPieces is
                    // allowed.
                    if (output.Count > maxPieces)
                    {
                        output.Clear();
                        return false;
                    }
                }
                stats.PiecesPerRing.Add(n);
            }

            // Core: fill the remaining disc with a grid in centred or origin phase.
            float coreRadius = ringTotal > 0 ? Mathf.Max(0f, outer) : radius;
            // With rings, the core is what lies inside the last kept ring, clamped at 0. With no
            // rings, it is the whole disc.
            if (coreRadius > 0f)
            {
                var centred = BuildGrid(coreRadius, length, width, centred: true);
                var origin = BuildGrid(coreRadius, length, width, centred: false);
                // Keep whichever phase needs fewer pieces.
                var best = origin.Count < centred.Count ? origin : centred;
                foreach (var point in best)
                {
                    output.Add(new RingPiece
                    {
                        Offset = point,
                        YawDeg = 0f,
                        LayerBias = extraLayerBias,
                        Ring = -1
                    });
                    if (output.Count > maxPieces)
                    {
                        output.Clear();
                        return false;
                    }
                }
                stats.CorePieces = best.Count;
            }

            stats.RingCount = ringTotal;
            stats.CoreRadius = coreRadius;
            // Total piece area over disc area, where above 1 means overlap. For example, 100
            // pieces of 2×1 over radius 5 give 200 / 78.54 ≈ 2.55.
            stats.CoverRatio = output.Count * length * width
                / (Mathf.PI * radius * radius);
            return true;
        }

        /// <summary>
        /// Smallest n with n·2·atan(L/2R) ≥ 2π, so n pieces of length L at radius R close the
        /// circle, with a minimum of 3. The 0.0001 keeps float error from pushing an exact integer
        /// up to the next one.
        /// </summary>
        internal static int RingCount(float outerRadius, float length)
        {
            return Mathf.Max(3,
                Mathf.CeilToInt(Mathf.PI / Mathf.Atan(length / (2f * outerRadius)) - 0.0001f));
        }

        /// <summary>
        /// The inner edges of n pieces form a polygon with apothem R − w. Its corner radius, (R −
        /// w)/cos(π/n), becomes the next outer radius so no gap opens between rings.
        /// </summary>
        internal static float NextOuterRadius(float outerRadius, float width, int count)
        {
            return (outerRadius - width) / Mathf.Cos(Mathf.PI / count);
        }

        /// <summary>
        /// Disc area of the band per unit of piece area, where 1 means no overlap. A negative next
        /// radius is clamped to 0.
        /// </summary>
        internal static float RingEfficiency(
            float outerRadius, float nextOuter, int count, float length, float width)
        {
            float inner = Mathf.Max(0f, nextOuter);
            return Mathf.PI * (outerRadius * outerRadius - inner * inner)
                / (count * length * width);
        }

        private static List<Vector2> BuildGrid(float radius, float length, float width, bool centred)
        {
            var pts = new List<Vector2>();
            // Phase 0 centres a tile on the origin, and 0.5 puts a tile corner there. Tiles run
            // width along x and length along z.
            float phase = centred ? 0.0f : 0.5f;
            // One extra tile each way so partial tiles at the edge are tried.
            int nx = Mathf.CeilToInt(radius / width) + 1;
            int nz = Mathf.CeilToInt(radius / length) + 1;
            for (int i = -nz; i <= nz; i++)
            {
                float z = (i + phase) * length;
                for (int j = -nx; j <= nx; j++)
                {
                    float x = (j + phase) * width;
                    // The tile's point nearest the disc centre must lie inside
                    // the disc radius.
                    float cornerX = Mathf.Max(0f, Mathf.Abs(x) - width * 0.5f);
                    float cornerZ = Mathf.Max(0f, Mathf.Abs(z) - length * 0.5f);
                    // Strict test with 1e-6 slack, so tiles whose nearest point sits exactly on
                    // the radius are dropped.
                    if (cornerX * cornerX + cornerZ * cornerZ < radius * radius - 1e-6f)
                    {
                        pts.Add(new Vector2(x, z));
                    }
                }
            }
            return pts;
        }
    }
}
