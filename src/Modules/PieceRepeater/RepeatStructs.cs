using System.Collections.Generic;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>One piece of the concentric circle cover, relative to the disc centre.</summary>
    internal struct RingPiece
    {
        /// <summary>x maps to world x and y to world z.</summary>
        internal Vector2 Offset;
        internal float YawDeg;
        /// <summary>Small height bias in metres so overlapping rings do not z-fight.</summary>
        internal float LayerBias;
        /// <summary>Ring index from the rim inward; -1 is the core grid.</summary>
        internal int Ring;
    }

    /// <summary>Summary of one circle cover, filled in as CircleRingCover.Build goes and logged.</summary>
    internal struct RingCoverStats
    {
        internal List<int> PiecesPerRing;
        internal int CorePieces;
        internal int RingCount;
        /// <summary>Radius left for the core grid.</summary>
        internal float CoreRadius;
        /// <summary>Total piece area over disc area; above 1 means overlap.</summary>
        internal float CoverRatio;
    }

    /// <summary>
    /// The line tool's session state that EdgeChainSolver needs, bundled so the solver stays a
    /// pure function of its arguments.
    /// </summary>
    internal struct EdgeChainRun
    {
        internal bool HasLockedStart;
        internal Placement LockedStart;
        /// <summary>Where the locked start met its anchor, in the piece's own frame.</summary>
        internal Vector3 LockedStartAnchorLocal;
        internal bool LockedStartAnchorIsSnap;
        /// <summary>Wheel rotation in degrees, applied to every piece.</summary>
        internal float WheelYaw;
        internal float Gap;
        internal float MinimumSpacing;
        internal int MaxPlacements;
    }
}
