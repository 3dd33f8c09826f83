/*
 * Plain value pair holding the position and rotation for one piece placement.
 */
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal struct Placement
    {
        internal Placement(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }

        internal Vector3 Position;
        internal Quaternion Rotation;
    }
}
