/*
 * Lays copies of a prefab end to end along a polyline and adds one Placement per piece to the
 * caller's list. Solve measures the path in ground-plane distance and takes a step length and an
 * extent from the prefab's join points and renderer bounds. It then repeatedly asks
 * PieceRepeaterPathMath.TryFindNextCenter for the next center and rotation, and feeds each result
 * back in as the new cursor and direction. At bends, GetCornerPivotSides picks the outside edge,
 * and GetEdgeJoinPoint moves the joins to that bounding-box edge so a bounded nudge can close the
 * gap.
 */
using System;
using System.Collections.Generic;
using CyriVex.Config;
using UnityEngine;
namespace CyriVex.Modules.PieceRepeater
{
    internal static class EdgeChainSolver
    {
        internal static void Solve(IList<Vector3> path,float spacing,GameObject prefab,ResolvedPrefabPlacement metadata,EdgeChainRun run,List<Placement>output,Func<Vector3,Vector3>placeHeight)
        {
            if(path==null||path.Count<2)return;
            var dist=new List<float>(path.Count){0f};
            // dist[i] is the ground-plane distance from path[0] to path[i], so slopes don't
            // lengthen the run; for example, points (0,0,0), (3,5,0) and (3,0,4) give 0, 3 and 7.
            for(int i=1;i<path.Count;i++){Vector3 d=path[i]-path[i-1];d.y=0f;dist.Add(dist[i-1]+d.magnitude);}
            float length=dist[dist.Count-1];
            if(length<run.MinimumSpacing)return;
            var bounds=PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            Vector3 join=metadata.JoinEnd-metadata.JoinStart;join.y=0f;
            // Example: joins 2 m apart with MinimumSpacing 0.5 give a step of 2, while joins 0.2 m
            // apart give 0.5.
            float step=Mathf.Max(run.MinimumSpacing,join.magnitude);
            // Extent of the renderer bounds on z for the X axis and on x otherwise, floored at
            // 0.01 so the nudge limit below never starts from zero.
            float repeatSize=Mathf.Max(0.01f,metadata.Axis==PrefabRepeatAxis.X?bounds.size.z:bounds.size.x);
            Vector3 localDir=metadata.JoinEnd-metadata.JoinStart;localDir.y=0f;
            if(localDir.sqrMagnitude<0.0001f)return;
            // Preserve the locked start's opening direction.
            if(run.HasLockedStart)
                localDir*=PieceRepeaterPathMath.ResolveOutgoingAxisSign(run.LockedStartAnchorLocal,metadata.JoinStart,metadata.JoinEnd,run.LockedStartAnchorIsSnap);
            // Without a locked start, the first piece is unrotated and placed so that its JoinEnd
            // lands on path[0].
            Placement start=run.HasLockedStart?run.LockedStart:new Placement(path[0]-Quaternion.identity*metadata.JoinEnd,Quaternion.identity);
            Vector3 cursor=start.Position+start.Rotation*metadata.CenterOffset;
            // WheelYaw is taken out of the locked rotation here because every output rotation gets
            // WheelYaw added back on top of the path-derived rotation.
            Quaternion yaw=run.HasLockedStart?Quaternion.Euler(0f,-run.WheelYaw,0f)*start.Rotation:start.Rotation;
            Vector3 dir=yaw*localDir.normalized;dir.y=0f;dir.Normalize();
            Vector3 firstLeg=path[1]-path[0];firstLeg.y=0f;
            // If the walking direction points against the first leg, it is flipped so that pieces
            // advance along the path.
            if(firstLeg.sqrMagnitude>0.0001f){firstLeg.Normalize();if(Vector3.Dot(dir,firstLeg)<0f)dir=-dir;}
            float travel=0f; int guard=0;
            // The count includes entries already in output, and an earlier entry there also serves
            // as the previous piece for the first corner check.
            while(output.Count<run.MaxPlacements&&guard++<run.MaxPlacements)
            {
                if(!PieceRepeaterPathMath.TryFindNextCenter(path,dist,travel,length,cursor,dir,localDir,step,repeatSize,run.Gap,run.MinimumSpacing,0f,out float nextTravel,out Vector3 desiredCenter,out Quaternion pieceRotation))break;
                Quaternion finalRotation=Quaternion.Euler(0f,run.WheelYaw,0f)*pieceRotation;
                Vector3 positionOffset=finalRotation*metadata.PositionOffset;
                // The stored position is the pivot, so the rotated CenterOffset is subtracted from
                // the desired center before the prefab's own offset is added.
                Vector3 finalPosition=desiredCenter-finalRotation*metadata.CenterOffset+positionOffset;
                if(output.Count>0)
                {
                    var previous=output[output.Count-1];
                    // forward is false when the locked-start factor reversed localDir against the
                    // join vector; JoinStart and JoinEnd then swap roles, so the previous piece's
                    // trailing join still meets this piece's leading one.
                    bool forward=Vector3.Dot(localDir,join)>=0f;
                    Vector3 firstJoinLocal=forward?metadata.JoinStart:metadata.JoinEnd,secondJoinLocal=forward?metadata.JoinEnd:metadata.JoinStart;
                    GetCornerPivotSides(previous.Rotation,finalRotation,firstJoinLocal,secondJoinLocal,out _,out _,out Vector3 previousCornerSide,out Vector3 nextCornerSide,out float turn);
                    if(Mathf.Abs(turn)>=1f)
                    {
                        // At a bend, pull the actual connector joints of both pieces together.
                        Vector3 previousOutside=GetEdgeJoinPoint(previous,prefab,metadata,secondJoinLocal,previousCornerSide);
                        Vector3 nextInside=GetEdgeJoinPoint(new Placement(finalPosition,finalRotation),prefab,metadata,firstJoinLocal,nextCornerSide);
                        // The nudge limit is twice the extent, clamped to 0.1 to 0.6: an extent of
                        // 0.2 gives 0.4, 1 gives 0.6 and 0.01 gives 0.1.
                        Vector3 boundedCorrection=PieceRepeaterPathMath.BoundedJoinCorrection(previousOutside,nextInside,Mathf.Min(0.6f,Mathf.Max(0.1f,repeatSize*2f)));
                        finalPosition+=boundedCorrection;
                    }
                }
                // placeHeight receives the position after the corner nudge, and the offset's
                // height is added on top of whatever it returns.
                finalPosition=placeHeight(finalPosition);finalPosition.y+=positionOffset.y;
                output.Add(new Placement(finalPosition,finalRotation));
                // The next search starts from the un-nudged center and from pieceRotation without
                // WheelYaw, so neither the corner corrections nor the wheel turn feed into the
                // next step.
                cursor=desiredCenter;dir=pieceRotation*localDir.normalized;dir.y=0f;dir.Normalize();travel=nextTravel;
            }
        }
        /// <summary>
        /// Moves a join out to the bounding-box face on the requested world side: the join's z (X
        /// axis) or x (otherwise) becomes the bounds max when that side points along local +z or
        /// +x, and the bounds min when it doesn't. A zero side, or a box with no thickness on that
        /// axis, returns the unmoved join in world space.
        /// </summary>
        internal static Vector3 GetEdgeJoinPoint(Placement placement,GameObject prefab,ResolvedPrefabPlacement metadata,Vector3 centerJoin,Vector3 preferredWorldSide)
        {
            if(preferredWorldSide.sqrMagnitude<0.0001f)return placement.Position+placement.Rotation*centerJoin;
            Bounds bounds=PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            Vector3 normal=metadata.Axis==PrefabRepeatAxis.X?Vector3.forward:Vector3.right;
            float low=metadata.Axis==PrefabRepeatAxis.X?bounds.min.z:bounds.min.x,high=metadata.Axis==PrefabRepeatAxis.X?bounds.max.z:bounds.max.x;
            if(high-low<=0.001f)return placement.Position+placement.Rotation*centerJoin;
            Vector3 preferredLocal=Quaternion.Inverse(placement.Rotation)*preferredWorldSide; float side=Vector3.Dot(preferredLocal,normal)>=0f?high:low;
            Vector3 joinLocal=centerJoin;
            if(metadata.Axis==PrefabRepeatAxis.X)joinLocal.z=side;else joinLocal.x=side;
            return placement.Position+placement.Rotation*joinLocal;
        }
        /// <summary>
        /// turn is the signed yaw in degrees from the previous piece's chain direction to the next
        /// piece's, and turns under 1° yield zero sides. Otherwise each side is the left
        /// perpendicular (-z,0,x) of its direction, negated for left turns. Example: going from
        /// forward (0,0,1) to right (1,0,0) gives a turn of +90, a previous side of (-1,0,0) and a
        /// next side of (0,0,1).
        /// </summary>
        internal static void GetCornerPivotSides(Quaternion previousRotation,Quaternion nextRotation,Vector3 chainStart,Vector3 chainEnd,out Vector3 previousDirection,out Vector3 nextDirection,out Vector3 previousCornerSide,out Vector3 nextCornerSide,out float turn)
        {
            previousDirection=previousRotation*(chainEnd-chainStart);
            nextDirection=nextRotation*(chainEnd-chainStart);
            previousDirection.y=nextDirection.y=0f;
            if(previousDirection.sqrMagnitude>0.0001f)previousDirection.Normalize();
            if(nextDirection.sqrMagnitude>0.0001f)nextDirection.Normalize();
            turn=Vector3.SignedAngle(previousDirection,nextDirection,Vector3.up);
            if(Mathf.Abs(turn)<1f){previousCornerSide=nextCornerSide=Vector3.zero;return;}
            var previousSide=new Vector3(-previousDirection.z,0f,previousDirection.x);
            var nextSide=new Vector3(-nextDirection.z,0f,nextDirection.x);
            // Positive turn is a right turn; use the outside edge for that side.
            float sign=turn<0f?-1f:1f;
            previousCornerSide=previousSide*sign;nextCornerSide=nextSide*sign;
        }
        /// <summary>
        /// Example: a turn of 45 with breaks of 0.01 and 0.03 returns true, because the larger
        /// break exceeds 0.02.
        /// </summary>
        internal static bool ShouldPivotAtOutsideCorner(float turn,float outsideBreak,float insideBreak)
        {
            return Mathf.Abs(turn)>=90f||Mathf.Max(outsideBreak,insideBreak)>0.02f;
        }
        /// <summary>
        /// Returns the ground-plane distance between the next piece's leading edge join and the
        /// previous piece's trailing edge join, after expectedDelta has been subtracted.
        /// </summary>
        internal static float GetCenterPivotAnchorError(Placement previous,Placement next,GameObject prefab,ResolvedPrefabPlacement metadata,Vector3 chainStart,Vector3 chainEnd,Vector3 previousSide,Vector3 nextSide,Vector3 expectedDelta)
        {
            Vector3 previousOutside=GetEdgeJoinPoint(previous,prefab,metadata,chainEnd,previousSide);
            Vector3 nextInside=next.Position+GetEdgeJoinPoint(new Placement(Vector3.zero,next.Rotation),prefab,metadata,chainStart,nextSide);
            Vector3 error=nextInside-previousOutside-expectedDelta;error.y=0f;return error.magnitude;
        }
    }
}
