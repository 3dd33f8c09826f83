/*
 * Geometry helpers for laying repeated pieces along a path on the horizontal plane. One of two
 * Catmull-Rom samplers turns control points into a polyline, and callers pair it with a cumulative
 * distance list of equal length. SamplePathDistance and TangentAtDistance read positions and
 * flattened directions from that pair. TryFindNextCenter walks forward from a cursor distance,
 * testing candidate centres with ProjectionOverlapSlack through IsOverlapAccepted. It returns the
 * centre, rotation and distance where the next piece just meets the previous one. Offsets,
 * tangents and rotations zero their y before use, so heights play no part in spacing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal static class PieceRepeaterPathMath
    {
        /// <summary>
        /// Horizontal offset that moves nextJoin onto previousJoin, capped in length; a negative
        /// cap counts as zero and yields a zero vector. Example: previous (3,1,4), next (0,0,0) and
        /// cap 2 give (3,0,4) scaled down to (1.2,0,1.6).
        /// </summary>
        internal static Vector3 BoundedJoinCorrection(Vector3 previousJoin, Vector3 nextJoin, float maximumRouteDeviation)
        {
            var correction = previousJoin - nextJoin;
            correction.y = 0f;
            return Vector3.ClampMagnitude(correction, Mathf.Max(0f, maximumRouteDeviation));
        }

        /// <summary>
        /// A locked start wins outright; otherwise the root sits centerOffsetY below the first
        /// point's centre, e.g. centre 5 and offset 0.5 give 4.5.
        /// </summary>
        internal static float ResolveFixedRootHeight(float firstPointCenterY, float centerOffsetY, bool hasLockedStart, float lockedStartRootY)
        {
            return hasLockedStart ? lockedStartRootY : firstPointCenterY - centerOffsetY;
        }

        /// <summary>
        /// Only snapped anchors can flip the axis. The anchor is projected on the flattened join
        /// direction from the join midpoint; more than 2 cm towards joinEnd returns -1. Anything
        /// else, including a join shorter than 1 cm, returns 1.
        /// </summary>
        internal static float ResolveOutgoingAxisSign(Vector3 localAnchor, Vector3 joinStart, Vector3 joinEnd, bool anchorIsSnap)
        {
            if (!anchorIsSnap) return 1f;
            var joinDirection = joinEnd - joinStart;
            joinDirection.y = 0f;
            if (joinDirection.sqrMagnitude < 0.0001f) return 1f;
            joinDirection.Normalize();
            var joinMidpoint = (joinStart + joinEnd) * 0.5f;
            return Vector3.Dot(localAnchor - joinMidpoint, joinDirection) > 0.02f ? -1f : 1f;
        }

        /// <summary>
        /// Searches from cursor up to one length, width and gap ahead plus 5 cm for where the next
        /// piece meets the previous footprint. Returns false if that window is empty, no sample
        /// clears minimumStep, every sample in a window short of the path end overlaps, the
        /// tangent vanishes, or a piece at the path end still overlaps by more than 5 cm.
        /// </summary>
        internal static bool TryFindNextCenter(
            IList<Vector3> path,
            IList<float> distances,
            float cursor,
            float total,
            Vector3 previousCenter,
            Vector3 previousForward,
            Vector3 localAxis,
            float length,
            float width,
            float extraGap,
            float minimumStep,
            float extraYaw,
            out float acceptedDistance,
            out Vector3 center,
            out Quaternion rotation)
        {
            acceptedDistance = 0f;
            center = Vector3.zero;
            rotation = Quaternion.identity;

            // Candidate window: at least minimumStep past the cursor, at most a length, width, gap
            // and 5 cm past it, clipped to the path. Example: cursor 10, step 0.5, length 2, width
            // 1, gap 0, total 50 give 10.5 to 13.05.
            float lower = Mathf.Max(0f, cursor + minimumStep);
            float upper = Mathf.Min(total, cursor + length + width + Mathf.Max(0f, extraGap) + 0.05f);
            if (lower >= upper) return false;

            float accepted = lower;
            float firstOverlap = lower;
            // Set when every scanned sample still overlapped, leaving the piece at the window's
            // far end.
            bool overlapToWindowEnd = false;
            var sampledCenter = SamplePathDistance(path, distances, lower);
            var centerOffset = sampledCenter - previousCenter;
            centerOffset.y = 0f;
            // A start sample horizontally too close to the previous centre, as on a tight bend, is
            // skipped by stepping through 32 even parts of the window to the first sample at least
            // minimumStep away.
            if (centerOffset.magnitude < minimumStep)
            {
                bool foundSeparatedStart = false;
                const int startScanCount = 32;
                for (int index = 1; index <= startScanCount; index++)
                {
                    float candidate = Mathf.Lerp(lower, upper, index / (float)startScanCount);
                    var candidateOffset = SamplePathDistance(path, distances, candidate) - previousCenter;
                    candidateOffset.y = 0f;
                    if (candidateOffset.magnitude < minimumStep) continue;
                    lower = candidate;
                    firstOverlap = candidate;
                    foundSeparatedStart = true;
                    break;
                }
                if (!foundSeparatedStart) return false;
                accepted = lower;
            }
            // IsOverlapAccepted is true while the candidate still touches or overlaps the previous
            // footprint (slack at or above zero). If the window start already clears it, the piece
            // goes there.
            if (!IsOverlapAccepted(path, distances, lower, previousCenter, previousForward, localAxis, length, width,
                    extraGap, extraYaw, minimumStep))
            {
                accepted = lower;
            }
            else
            {
                const int scanCount = 32;

                // Each still-overlapping sample becomes the accepted distance and the overlapping
                // bound for the bisection that starts at the first clear sample.
                for (int index = 1; index <= scanCount; index++)
                {
                    float candidate = Mathf.Lerp(lower, upper, index / (float)scanCount);
                    if (IsOverlapAccepted(path, distances, candidate, previousCenter, previousForward, localAxis, length, width,
                            extraGap, extraYaw, minimumStep))
                    {
                        accepted = candidate;
                        firstOverlap = candidate;
                        continue;
                    }

                    // The first sample that preserves the model footprint may be
                    // several metres ahead. Refine the boundary-safe window instead
                    // of returning that coarse sample and leaving visible gaps.
                    float safe = candidate;
                    float @unsafe = firstOverlap;
                    // 24 halvings shrink a bracket of one thirty-second of the window to 2^-24 of
                    // that, keeping the overlapping side so neighbouring footprints meet rather
                    // than leave a gap.
                    for (int iteration = 0; iteration < 24; iteration++)
                    {
                        float middle = (@unsafe + safe) * 0.5f;
                        if (IsOverlapAccepted(path, distances, middle, previousCenter, previousForward, localAxis, length, width,
                                extraGap, extraYaw, minimumStep)) @unsafe = middle;
                        else safe = middle;
                    }
                    accepted = @unsafe;
                    break;
                }
                // The last scan sample equals upper exactly, so reaching it means no sample
                // cleared the footprint.
                overlapToWindowEnd = accepted >= upper;
            }

            // If every sampled distance overlaps, do not invent a fit. Accepting
            // barely more than the footprint would make the repeat overlap again. At the path
            // end the final check below decides instead.
            if (accepted < cursor + minimumStep * 0.99f || (overlapToWindowEnd && upper < total)) return false;

            acceptedDistance = accepted;
            center = SamplePathDistance(path, distances, accepted);
            // Half-window is a quarter of the piece length held between 0.1 and 0.5 m, e.g. length
            // 1 gives 0.25 and length 4 gives 0.5. IsOverlapAccepted uses the same window, so the
            // final rotation matches the tested one.
            var tangent = TangentAtDistance(path, distances, accepted, Mathf.Clamp(length * 0.25f, 0.1f, 0.5f));
            if (tangent.sqrMagnitude < 0.0001f) return false;
            rotation = RotationFromTangent(tangent, localAxis, extraYaw);
            // Only a piece at the path end is exempt from the overlap rule; it is kept if it
            // reaches at most 5 cm into the previous footprint.
            if (accepted >= total - 0.0001f)
            {
                var finalAxis = rotation * localAxis.normalized;
                float finalSlack = ProjectionOverlapSlack(previousCenter, center, previousForward, finalAxis,
                    length, width, extraGap);
                if (finalSlack > 0.05f) return false;
            }
            return true;
        }

        /// <summary>
        /// False for a centre nearer than the minimum distance (compared squared, avoiding a root)
        /// or a flat tangent. Otherwise true when the piece, oriented along the path at that
        /// distance, still touches or overlaps the previous one.
        /// </summary>
        private static bool IsOverlapAccepted(IList<Vector3> path, IList<float> distances, float distance, Vector3 previousCenter,
            Vector3 previousForward, Vector3 localAxis, float length, float width, float extraGap, float extraYaw,
            float minimumCenterDistance)
        {
            var center = SamplePathDistance(path, distances, distance);
            var offset = center - previousCenter;
            offset.y = 0f;
            if (offset.sqrMagnitude < minimumCenterDistance * minimumCenterDistance) return false;

            var tangent = TangentAtDistance(path, distances, distance, Mathf.Clamp(length * 0.25f, 0.1f, 0.5f));
            if (tangent.sqrMagnitude < 0.0001f) return false;
            var rotation = RotationFromTangent(tangent, localAxis, extraYaw);
            var axis = rotation * localAxis.normalized;
            return ProjectionOverlapSlack(previousCenter, center, previousForward, axis, length, width, extraGap) >= 0f;
        }

        /// <summary>
        /// Yaw-only rotation taking the flattened local axis onto the flattened tangent, plus
        /// extraYaw degrees. Angles use atan2(x, z), so +Z is yaw 0. Example: tangent +X, axis +Z
        /// and no extra yaw give 90 degrees about Y, mapping +Z to +X. The y assignments change
        /// only the local copies.
        /// </summary>
        private static Quaternion RotationFromTangent(Vector3 tangent, Vector3 localAxis, float extraYaw)
        {
            tangent.y = localAxis.y = 0;
            if (tangent.sqrMagnitude < 0.0001f || localAxis.sqrMagnitude < 0.0001f)
                return Quaternion.identity;
            float targetYaw = Mathf.Atan2(tangent.x, tangent.z);
            float localYaw = Mathf.Atan2(localAxis.x, localAxis.z);
            // Halved because a rotation about Y by a is the quaternion (0, sin(a/2), 0, cos(a/2)).
            float angle = (targetYaw - localYaw + extraYaw * Mathf.Deg2Rad) * 0.5f;
            return new Quaternion(0, Mathf.Sin(angle), 0, Mathf.Cos(angle));
        }

        /// <summary>
        /// Hermite sampler. Consecutive points within 1 mm are merged first; a null or empty input
        /// gives an empty list and a single distinct point gives just that point.
        /// </summary>
        internal static List<Vector3> SampleCatmullRom(IList<Vector3> points, float smoothingDistance, int samplesPerSegment = 30)
        {
            var path = new List<Vector3>();
            if (points == null || points.Count == 0) return path;
            var source = new List<Vector3>(points.Count);
            for (int index = 0; index < points.Count; index++)
            {
                if (source.Count == 0 || (points[index] - source[source.Count - 1]).sqrMagnitude > 0.000001f)
                    source.Add(points[index]);
            }
            if (source.Count == 1)
            {
                path.Add(source[0]);
                return path;
            }
            samplesPerSegment = Mathf.Max(1, samplesPerSegment);

            for (int index = 0; index < source.Count - 1; index++)
            {
                // End segments repeat their own endpoint as the missing neighbour, so the end
                // tangent is half of one chord.
                var p0 = source[Mathf.Max(0, index - 1)];
                var p1 = source[index];
                var p2 = source[index + 1];
                var p3 = source[Mathf.Min(source.Count - 1, index + 2)];
                // Tangents are half the neighbour-to-neighbour chord, capped at smoothingDistance;
                // e.g. p0 (0,0,0) and p2 (4,0,0) give (2,0,0), cut to (1,0,0) by a distance of 1.
                // A distance of zero gives straight chords with samples bunched near the points.
                var tangent1 = Vector3.ClampMagnitude((p2 - p0) * 0.5f, smoothingDistance);
                var tangent2 = Vector3.ClampMagnitude((p3 - p1) * 0.5f, smoothingDistance);
                // Segments after the first skip t = 0, which equals the previous segment's last
                // sample.
                int start = index == 0 ? 0 : 1;
                for (int sample = start; sample <= samplesPerSegment; sample++)
                {
                    float t = sample / (float)samplesPerSegment;
                    float t2 = t * t, t3 = t2 * t;
                    float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t;
                    float h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                    var point = h00 * p1 + h10 * tangent1 + h01 * p2 + h11 * tangent2;
                    // Samples within 1 mm of the last kept one are dropped, so no zero-length
                    // spans reach the distance lookup.
                    if (path.Count == 0 || (point - path[path.Count - 1]).sqrMagnitude > 0.000001f) path.Add(point);
                }
            }
            return path;
        }

        // Centripetal parameterisation: knot spacing proportional to the square
        // root of chord length. Distinct from SampleCatmullRom's uniform
        // tangent-scaling form.
        internal static List<Vector3> SampleCentripetalCatmullRom(IList<Vector3> points, int samplesPerSegment = 30)
        {
            var path = new List<Vector3>();
            if (points == null || points.Count == 0) return path;
            var source = new List<Vector3>(points.Count);
            for (int index = 0; index < points.Count; index++)
            {
                if (source.Count == 0 || (points[index] - source[source.Count - 1]).sqrMagnitude > 0.000001f)
                    source.Add(points[index]);
            }
            if (source.Count == 1)
            {
                path.Add(source[0]);
                return path;
            }
            samplesPerSegment = Mathf.Max(1, samplesPerSegment);

            for (int index = 0; index < source.Count - 1; index++)
            {
                var p1 = source[index];
                var p2 = source[index + 1];
                // Missing end neighbours are mirrored through the endpoint, e.g. p1 (0,0,0) and p2
                // (2,0,0) give p0 (-2,0,0).
                var p0 = index > 0 ? source[index - 1] : 2 * p1 - p2;
                var p3 = index < source.Count - 2 ? source[index + 2] : 2 * p2 - p1;
                int start = index == 0 ? 0 : 1;
                for (int sample = start; sample <= samplesPerSegment; sample++)
                {
                    var point = CentripetalCatmullRom(p0, p1, p2, p3, sample / (float)samplesPerSegment);
                    if (path.Count == 0 || (point - path[path.Count - 1]).sqrMagnitude > 0.000001f) path.Add(point);
                }
            }
            return path;
        }

        private static float CentripetalKnot(Vector3 a, Vector3 b)
        {
            // Knot step is the square root of the chord, e.g. points 4 m apart give 2. It is
            // floored at 0.01 so the interpolation divisors never reach zero.
            return Mathf.Max(Mathf.Sqrt(Vector3.Distance(a, b)), 0.01f);
        }

        private static Vector3 CentripetalInterpolate(Vector3 a, Vector3 b, float ta, float tb, float t)
        {
            // Unclamped because the outer levels of the blend evaluate outside [ta, tb].
            return Vector3.LerpUnclamped(a, b, (t - ta) / (tb - ta));
        }

        private static Vector3 CentripetalCatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t0 = 0f;
            float t1 = t0 + CentripetalKnot(p0, p1);
            float t2 = t1 + CentripetalKnot(p1, p2);
            float t3 = t2 + CentripetalKnot(p2, p3);
            // Maps t in [0,1] onto the middle knot span, so t = 0 returns p1 and t = 1 returns p2.
            // The three levels below blend pairs by knot parameter.
            float tt = Mathf.Lerp(t1, t2, t);

            var a1 = CentripetalInterpolate(p0, p1, t0, t1, tt);
            var a2 = CentripetalInterpolate(p1, p2, t1, t2, tt);
            var a3 = CentripetalInterpolate(p2, p3, t2, t3, tt);
            var b1 = CentripetalInterpolate(a1, a2, t0, t2, tt);
            var b2 = CentripetalInterpolate(a2, a3, t1, t3, tt);
            return CentripetalInterpolate(b1, b2, t1, t2, tt);
        }

        internal static Vector3 SamplePathDistance(IList<Vector3> path, IList<float> distances, float distance)
        {
            // Expects a non-empty path and a cumulative distance list of the same length;
            // distances past either end clamp to the end points.
            if (distance <= 0) return path[0];
            int last = distances.Count - 1;
            if (distance >= distances[last]) return path[path.Count - 1];
            // Binary search for the first index from 1 whose distance is not below the target.
            // Example: distances 0, 2, 5 and target 3 give index 2, a blend one third of the way
            // from path[1] to path[2].
            int min = 1, max = last;
            while (min < max)
            {
                int med = min + ((max - min) / 2);
                if (distance > distances[med]) min = med + 1;
                else max = med;
            }
            float span = distances[min] - distances[min - 1];
            // Near-zero spans return the later point rather than divide by almost zero.
            if (span <= 0.0001f) return path[min];
            return Vector3.Lerp(path[min - 1], path[min], (distance - distances[min - 1]) / span);
        }

        internal static Vector3 TangentAtDistance(IList<Vector3> path, IList<float> distances, float distance, float halfWindow)
        {
            // Zero for missing, single-point or mismatched lists.
            if (path == null || distances == null || path.Count < 2 || distances.Count != path.Count) return Vector3.zero;
            float total = distances[distances.Count - 1];
            // Central difference over distance ± halfWindow (at least 1 mm), clipped to the path
            // so the ends use a one-sided window.
            float from = Mathf.Max(0f, distance - Mathf.Max(0.001f, halfWindow));
            float to = Mathf.Min(total, distance + Mathf.Max(0.001f, halfWindow));
            var tangent = SamplePathDistance(path, distances, to) - SamplePathDistance(path, distances, from);
            tangent.y = 0;
            if (tangent.sqrMagnitude <= 0.0001f) return Vector3.zero;
            return tangent.normalized;
        }

        /// <summary>
        /// Positive when the next piece, at nextCenter facing nextForward, sits closer than the
        /// spacing both footprints need along the line between centres. Zero means they just meet,
        /// negative means a gap of that size.
        /// </summary>
        internal static float ProjectionOverlapSlack(Vector3 previousCenter, Vector3 nextCenter,
            Vector3 previousForward, Vector3 nextForward, float length, float width, float extraGap)
        {
            var direction = nextCenter - previousCenter;
            direction.y = 0f;
            float distance = direction.magnitude;
            // Coinciding centres have no direction and report full overlap.
            if (distance < 0.0001f) return length + extraGap;
            var unit = direction / distance;
            previousForward.y = nextForward.y = 0f;
            if (previousForward.sqrMagnitude > 0.0001f) previousForward.Normalize();
            if (nextForward.sqrMagnitude > 0.0001f) nextForward.Normalize();
            // Cross(up, forward) is the piece's sideways axis; for forward +Z it is +X.
            var previousLocalX = Vector3.Cross(Vector3.up, previousForward);
            var nextLocalX = Vector3.Cross(Vector3.up, nextForward);
            // Example: both facing +Z, next centre 2 m ahead, length 2, width 1, no gap. The
            // length term is 1 × (1 + 1) = 2 and both side projections are 0, so slack is 2 - 2 =
            // 0; at 2.5 m it is -0.5.
            float requiredHalfDistance = length * 0.5f *
                (Vector3.Dot(previousForward, unit) + Vector3.Dot(nextForward, unit)) -
                width * 0.5f * Mathf.Abs(Vector3.Dot(previousLocalX, unit) - Vector3.Dot(nextLocalX, unit)) +
                extraGap;
            return requiredHalfDistance - distance;
        }
    }
}
