/*
 * Turns loose line segments into ordered polylines and derives geometry from them. ChainOrdered
 * grows a chain both ways from a seed segment by joining the nearest unused segment within
 * tolerance, and records which segment produced each edge. ChainBetween cuts that chain down to
 * the stretch between two segments, going the shorter way round a closed loop. Tile, SideOf and
 * Offset then work on a finished polyline, with distances measured in the XZ plane and height
 * checked separately.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal readonly struct TraceSegment
    {
        internal readonly Vector3 A;
        internal readonly Vector3 B;
        internal TraceSegment(Vector3 a, Vector3 b) { A = a; B = b; }
    }

    internal readonly struct TraceTile
    {
        internal readonly Vector3 Center;
        internal readonly Vector3 Direction;
        internal TraceTile(Vector3 center, Vector3 direction) { Center = center; Direction = direction; }
    }

    internal static class LineTrace
    {
        /// <summary>
        /// Grows a single-stroke polyline outward in both directions from the start segment.
        /// At shared endpoints it follows the unused segment whose endpoint is
        /// closest to the current end of the line.
        /// </summary>
        internal static List<Vector3> Chain(IReadOnlyList<TraceSegment> segments, int startIndex,
            float tolerance, float heightTolerance, int maxSegments, out int usedSegments)
        {
            return ChainOrdered(segments, startIndex, tolerance, heightTolerance,
                maxSegments, out usedSegments, out _);
        }

        /// <summary>
        /// order[k] is the segment that produced the edge from point k to point k+1; for example,
        /// if the backward walk grows A→P→Q and the forward walk B→R, the points are Q,P,A,B,R and
        /// order is PQ, AP, seed, BR. usedSegments counts the seed plus every joined segment across
        /// both walks, so maxSegments caps the total. An invalid start gives empty lists and zero.
        /// </summary>
        internal static List<Vector3> ChainOrdered(IReadOnlyList<TraceSegment> segments, int startIndex,
            float tolerance, float heightTolerance, int maxSegments, out int usedSegments, out List<int> order)
        {
            var result = new List<Vector3>();
            order = new List<int>();
            usedSegments = 0;
            if (segments == null || startIndex < 0 || startIndex >= segments.Count) return result;

            // The used flags are shared, so the backward walk can't take a segment the forward
            // walk already joined.
            var used = new bool[segments.Count];
            used[startIndex]=true;
            usedSegments = 1;
            var forward = new List<Vector3> { segments[startIndex].A, segments[startIndex].B };
            var backward = new List<Vector3>();
            var forwardOrder=new List<int>();
            var backwardOrder=new List<int>();
            Extend(segments,used,forward,forwardOrder,tolerance,heightTolerance,maxSegments,ref usedSegments);
            backward.Add(segments[startIndex].B);
            backward.Add(segments[startIndex].A);
            Extend(segments,used,backward,backwardOrder,tolerance,heightTolerance,maxSegments,ref usedSegments);
            for (int i = backward.Count - 1; i >= 2; i--) result.Add(backward[i]);
            // A comes from backward[1], not forward[0], because Extend may have moved it to a
            // midpoint with the joined neighbour, whereas forward[0] is never moved.
            result.Add(backward[1]);
            for (int i = 1; i < forward.Count; i++) result.Add(forward[i]);
            for(int i=backwardOrder.Count-1;i>=0;i--)order.Add(backwardOrder[i]);
            order.Add(startIndex);
            order.AddRange(forwardOrder);
            return result;
        }

        /// <summary>
        /// Returns the part of the chain between two segments, ordered from the start
        /// segment to the end segment. On a closed loop the shorter way round is used.
        /// </summary>
        internal static List<Vector3> ChainBetween(IReadOnlyList<TraceSegment> segments,int startIndex,int endIndex,float tolerance,float heightTolerance,int maxSegments,out int usedSegments)
        {
            var full=ChainOrdered(segments,startIndex,tolerance,heightTolerance,maxSegments,out _,out var order);
            usedSegments=0;
            // Each segment appears at most once in order; an invalid start, or an end the chain
            // never reached, gives an empty path.
            int start=order.IndexOf(startIndex),end=order.IndexOf(endIndex);
            if(start<0||end<0)return new List<Vector3>();
            int a=Math.Min(start,end),b=Math.Max(start,end);
            // Segments a through b span points a through b+1, which is b-a+2 points; the reversal
            // makes the path begin on the start segment's side.
            var bestPath=full.GetRange(a,b-a+2);
            if(end<start)bestPath.Reverse();
            usedSegments=b-a+1;
            int last=full.Count-1;
            if(IsClosedLoop(full,tolerance,heightTolerance))
            {
                var wrapped=new List<Vector3>();
                // Walks from point a+1 back to point 0, which matches the last point, then from
                // last-1 down to b; with 7 points, a=1 and b=4, the direct path is points 1 to 5
                // and the wrapped one is 2,1,0,5,4.
                for(int i=a+1;i>=0;i--)wrapped.Add(full[i]);
                for(int i=last-1;i>=b;i--)wrapped.Add(full[i]);
                if(end<start)wrapped.Reverse();
                // PathLength includes height, unlike the XZ tests used while chaining.
                if(PathLength(wrapped)<PathLength(bestPath)){bestPath=wrapped;usedSegments=wrapped.Count-1;}
            }
            return bestPath;
        }

        private static bool IsClosedLoop(List<Vector3> full,float tolerance,float heightTolerance)
        {
            if(full.Count<4)return false;
            var first=full[0];var last=full[full.Count-1];
            return DistanceSqXZ(first,last)<=tolerance*tolerance&&Math.Abs(first.y-last.y)<=heightTolerance;
        }

        private static float PathLength(List<Vector3> path)
        {
            float length=0f;for(int i=1;i<path.Count;i++)length+=Vector3.Distance(path[i-1],path[i]);return length;
        }

        /// <summary>
        /// Appends the best-scoring unused segment to the chain's last point until no candidate
        /// qualifies or maxSegments is reached. An endpoint qualifies within tolerance in XZ and
        /// heightTolerance in height, and both orientations are tried. Only a strictly lower score
        /// replaces the best, so on a tie the earlier segment and the A-first orientation win.
        /// Every pick is marked used, so the loop runs at most once per segment.
        /// </summary>
        private static void Extend(IReadOnlyList<TraceSegment> segments, bool[] used, List<Vector3> chain,List<int>order,
            float tolerance, float heightTolerance, int maxSegments, ref int usedSegments)
        {
            float tolSq=tolerance*tolerance;
            while(usedSegments<maxSegments)
            {
                Vector3 end=chain[chain.Count-1];
                int bestIndex=-1;bool bestReversed=false;float bestScore=float.MaxValue;
                for(int i=0;i<segments.Count;i++)if(!used[i])
                {
                    // Score by XZ distance with a smaller weight on the height difference.
                    float directXZ=DistanceSqXZ(end,segments[i].A),reversedXZ=DistanceSqXZ(end,segments[i].B);
                    float directY=Math.Abs(end.y-segments[i].A.y),reversedY=Math.Abs(end.y-segments[i].B.y);
                    // Example: an end at (0,0,0) and A at (0.1,0.2,0) score 0.1 + 0.5 × 0.2 = 0.2.
                    float direct=(float)Math.Sqrt(directXZ)+0.5f*directY,reversed=(float)Math.Sqrt(reversedXZ)+0.5f*reversedY;
                    if(directY<=heightTolerance&&directXZ<=tolSq&&direct<bestScore){bestIndex=i;bestReversed=false;bestScore=direct;}
                    if(reversedY<=heightTolerance&&reversedXZ<=tolSq&&reversed<bestScore){bestIndex=i;bestReversed=true;bestScore=reversed;}
                }
                if(bestIndex<0)break;
                used[bestIndex]=true;
                Vector3 from=bestReversed?segments[bestIndex].B:segments[bestIndex].A;
                Vector3 to=bestReversed?segments[bestIndex].A:segments[bestIndex].B;
                if(IsOnChain(chain,to,tolSq,heightTolerance))
                {
                    // The next endpoint is already in the chain. Only a segment that
                    // closes the loop at the chain's start is added, and then the walk stops.
                    bool closesAtStart = chain.Count >= 3 &&
                        DistanceSqXZ(to,chain[0]) <= tolSq &&
                        Math.Abs(to.y-chain[0].y) <= heightTolerance;
                    // Requiring at least three points keeps a reversed duplicate of the seed
                    // segment from counting as a closed loop.
                    if(closesAtStart)
                    {
                        usedSegments++;
                        order.Add(bestIndex);
                        chain[chain.Count-1]=(end+from)*0.5f;
                        chain.Add(to);
                        break;
                    }
                    continue;
                }
                // The shared point becomes the midpoint of the old end and the new near endpoint,
                // so a gap within tolerance is averaged away rather than kept.
                usedSegments++; order.Add(bestIndex); chain[chain.Count-1]=(end+from)*0.5f; chain.Add(to);
            }
        }

        /// <summary>
        /// Splits a polyline into evenly spaced tiles per segment and adds one
        /// diagonal tile at each corner of at least cornerDegrees.
        /// </summary>
        internal static List<TraceTile> Tile(IReadOnlyList<Vector3> polyline, float step, float cornerDegrees)
        {
            var tiles = new List<TraceTile>();
            if (polyline == null || polyline.Count < 2 || step <= 0.0001f) return tiles;

            int segmentCount = polyline.Count - 1;
            var directions = new Vector3[segmentCount];
            var lengths = new float[segmentCount];
            for (int i = 0; i < segmentCount; i++)
            {
                var delta = polyline[i + 1] - polyline[i]; delta.y = 0f;
                lengths[i] = delta.magnitude;
                directions[i] = lengths[i] > 0.0001f ? delta / lengths[i] : Vector3.zero;
            }

            for (int s = 0; s < segmentCount; s++)
            {
                if (directions[s] == Vector3.zero) continue;
                // The 0.001 absorbs rounding just above a whole count. Example: length 2.5 with
                // step 1 gives 3 tiles at 1/6, 1/2 and 5/6 of the segment, and length 3.0005 still
                // gives 3.
                int count = Math.Max(1, (int)Math.Ceiling(lengths[s] / step - 0.001));
                for (int i = 0; i < count; i++)
                    tiles.Add(new TraceTile(Vector3.Lerp(polyline[s], polyline[s + 1], (i + 0.5f) / count), directions[s]));

                if (s < segmentCount - 1 && directions[s + 1] != Vector3.zero)
                {
                    float angle = Vector3.Angle(directions[s],directions[s+1]);
                    if (angle < cornerDegrees) continue;
                    // The diagonal bisects the two headings; a full reversal sums to zero and gets
                    // no tile.
                    var diagonal = directions[s] + directions[s + 1];
                    if (diagonal.sqrMagnitude > 0.0001f)
                        tiles.Add(new TraceTile(polyline[s + 1], diagonal.normalized));
                }
            }
            return tiles;
        }

        private static bool IsOnChain(List<Vector3> chain, Vector3 point, float toleranceSq, float heightTolerance)
        {
            for (int i = 0; i < chain.Count; i++)
                if (DistanceSqXZ(chain[i], point) <= toleranceSq && Math.Abs(chain[i].y - point.y) <= heightTolerance) return true;
            return false;
        }

        /// <summary>
        /// Returns 1 on the left and -1 on the right, judged against the closest segment in XZ. A
        /// point on the line, fewer than two points, or only zero-length segments give 1. Example:
        /// segment (0,0,0)→(0,0,1) and point (1,0,0.5) give -1.
        /// </summary>
        internal static int SideOf(IReadOnlyList<Vector3> polyline,Vector3 point)
        {
            if(polyline==null||polyline.Count<2)return 1;
            // Side is taken from the cross product against the nearest segment.
            float bestD=float.MaxValue;float best=1f;
            for(int i=0;i<polyline.Count-1;i++)
            {
                var a=polyline[i];var b=polyline[i+1];float ex=b.x-a.x,ez=b.z-a.z,l2=ex*ex+ez*ez;
                if(l2<1e-8f)continue;
                float t=Mathf.Clamp01(((point.x-a.x)*ex+(point.z-a.z)*ez)/l2);float cx=a.x+ex*t,cz=a.z+ez*t;
                float d=(point.x-cx)*(point.x-cx)+(point.z-cz)*(point.z-cz);
                if(d<bestD){bestD=d;best=(point.x-cx)*(-ez)+(point.z-cz)*ex;}
            }
            // cross<0 is the right side.
            if(!(best>=0f))return -1;
            return 1;
        }

        /// <summary>
        /// Shifts each vertex along the left normal, so a positive distance moves the line left;
        /// heights are kept and the output has one point per input point. End vertices use their
        /// one segment's normal, while interior vertices use the normalized sum lengthened by 1/cos
        /// of the half-angle, about 1.414 for normals 90° apart. A zero-length neighbour counts as
        /// absent, and opposite normals fall back to the previous one.
        /// </summary>
        internal static List<Vector3> Offset(IReadOnlyList<Vector3> polyline,float distance)
        {
            var result=new List<Vector3>();
            if(polyline==null)return result;
            int n=polyline.Count;
            for(int i=0;i<n;i++)
            {
                Vector2 previous=i>0?LeftNormal(polyline[i-1],polyline[i]):Vector2.zero;
                Vector2 next=i<n-1?LeftNormal(polyline[i],polyline[i+1]):Vector2.zero;
                Vector2 normal;
                if(previous==Vector2.zero)normal=next*distance;
                else if(next==Vector2.zero)normal=previous*distance;
                else
                {
                    var join=previous+next;float length=join.magnitude;
                    if(length<0.0001f){normal=previous*distance;}
                    else
                    {
                        var miter=join/length;float dot=Vector2.Dot(miter,previous);
                        float scale=dot>1f/3f?1f/dot:3f; // Cap at a sharp reflex corner.
                        normal=miter*(distance*scale);
                    }
                }
                var p=polyline[i];result.Add(new Vector3(p.x+normal.x,p.y,p.z+normal.y));
            }
            return result;
        }

        /// <summary>
        /// Stored as (x, z); a segment too short to have a direction gives zero.
        /// </summary>
        private static Vector2 LeftNormal(Vector3 a,Vector3 b)
        {
            float dx=b.x-a.x,dz=b.z-a.z,length=(float)Math.Sqrt(dx*dx+dz*dz);
            if(length<0.000001f)return Vector2.zero;
            return new Vector2(-dz/length,dx/length);
        }

        private static float DistanceSqXZ(Vector3 a, Vector3 b)
        {
            float dx=a.x-b.x,dz=a.z-b.z; return dx*dx+dz*dz;
        }
    }
}
