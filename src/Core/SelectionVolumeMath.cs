/*
 * Provides stateless float math for selection boxes. It sorts two corners into min/max, tests
 * points inclusively, and handles the oriented model where an origin corner, a yaw and three
 * extents define a box. OrientedFromThreePoints builds that model from three picked points, then
 * derives its world AABB through WorldAabbFromOriented. ContainsOriented maps a point back into
 * local space with the inverse rotation. All these methods share one convention: local X points
 * along (cos yaw, sin yaw) in world XZ, and local Z along (-sin yaw, cos yaw).
 */
using System;

namespace CyriVex.Core
{
    /// <summary>Pure math for <see cref="SelectionVolume"/> (axis-aligned and oriented).</summary>
    public static class SelectionVolumeMath
    {
        /// <summary>Minimum extent for a degenerate volume axis.</summary>
        public const float MinExtent = 0.0001f;

        public static void Normalize(
            float ax, float ay, float az,
            float bx, float by, float bz,
            out float minX, out float minY, out float minZ,
            out float maxX, out float maxY, out float maxZ)
        {
            minX = ax < bx ? ax : bx;
            minY = ay < by ? ay : by;
            minZ = az < bz ? az : bz;
            maxX = ax > bx ? ax : bx;
            maxY = ay > by ? ay : by;
            maxZ = az > bz ? az : bz;
        }

        /// <summary>
        /// Bounds are inclusive, so a zero-size box still contains the point it sits on.
        /// </summary>
        public static bool Contains(
            float minX, float minY, float minZ,
            float maxX, float maxY, float maxZ,
            float x, float y, float z)
        {
            return x >= minX && x <= maxX
                && y >= minY && y <= maxY
                && z >= minZ && z <= maxZ;
        }

        /// <summary>
        /// The results are signed and come out negative on any axis where max is below min.
        /// </summary>
        public static void Size(
            float minX, float minY, float minZ,
            float maxX, float maxY, float maxZ,
            out float sizeX, out float sizeY, out float sizeZ)
        {
            sizeX = maxX - minX;
            sizeY = maxY - minY;
            sizeZ = maxZ - minZ;
        }

        /// <summary>Build oriented volume: A and B define local +X (length XZ); C sets depth and height.</summary>
        public static void OrientedFromThreePoints(
            float ax, float ay, float az,
            float bx, float by, float bz,
            float cx, float cy, float cz,
            out float originX, out float originY, out float originZ,
            out float yaw,
            out float extX, out float extY, out float extZ,
            out float minX, out float minY, out float minZ,
            out float maxX, out float maxY, out float maxZ)
        {
            // Only the XZ offset from A to B sets length and yaw; any height difference is
            // ignored. For example, A (0,0,0) and B (3,5,4) give extX 5 and a yaw of atan2(4,3),
            // about 0.927 rad.
            float dx = bx - ax;
            float dz = bz - az;
            extX = (float)Math.Sqrt(dx * dx + dz * dz);
            // When A and B coincide horizontally, yaw falls back to 0, so local X is world +X, and
            // the length is clamped.
            if (extX < MinExtent)
            {
                extX = MinExtent;
                yaw = 0f;
            }
            else
            {
                yaw = (float)Math.Atan2(dz, dx);
            }

            float cos = (float)Math.Cos(yaw);
            float sin = (float)Math.Sin(yaw);

            // Local right = perpendicular to forward in XZ; project A→C onto it.
            float rightX = -sin;
            float rightZ = cos;
            float toCx = cx - ax;
            float toCz = cz - az;
            // Lateral is the signed distance of C from the A to B line, measured along local +Z.
            // At yaw 0, right is (0, 1), so lateral is simply C.z minus A.z.
            float lateral = toCx * rightX + toCz * rightZ;

            // Height spans the lowest to the highest of the three picked Y values, and the origin
            // sits at the lowest.
            float minY2 = ay;
            if (by < minY2) minY2 = by;
            if (cy < minY2) minY2 = cy;
            float maxY2 = ay;
            if (by > maxY2) maxY2 = by;
            if (cy > maxY2) maxY2 = cy;
            extY = maxY2 - minY2;
            // Clamping keeps every extent positive, so flat or collinear picks still give a thin,
            // testable box.
            if (extY < MinExtent)
                extY = MinExtent;

            if (lateral >= 0f)
            {
                // For example, A (0,0,0), B (10,0,0) and C (4,2,3) give lateral 3, so extZ is 3
                // and the origin stays at A.
                originX = ax;
                originZ = az;
                extZ = lateral;
                if (extZ < MinExtent)
                    extZ = MinExtent;
            }
            else
            {
                // For example, with C at z = -3 and yaw 0, extZ is 3 and the origin moves to z =
                // -3, so the box covers z from -3 to 0 and still has B on its edge.
                extZ = -lateral;
                if (extZ < MinExtent)
                    extZ = MinExtent;
                // C lies on the opposite side; shift origin along -right to include both.
                originX = ax + lateral * rightX;
                originZ = az + lateral * rightZ;
            }

            originY = minY2;
            // The world AABB is derived from the finished oriented box, so Min/Max always enclose
            // it.
            WorldAabbFromOriented(originX, originY, originZ, yaw, extX, extY, extZ,
                out minX, out minY, out minZ, out maxX, out maxY, out maxZ);
        }

        public static bool ContainsOriented(
            float originX, float originY, float originZ,
            float yaw,
            float extX, float extY, float extZ,
            float x, float y, float z)
        {
            // The offset is projected onto local X (cos, sin) and local Z (-sin, cos), which is
            // the inverse of the rotation used to place corners.
            float dx = x - originX;
            float dy = y - originY;
            float dz = z - originZ;

            float cos = (float)Math.Cos(yaw);
            float sin = (float)Math.Sin(yaw);
            float localX = dx * cos + dz * sin;
            float localZ = dx * -sin + dz * cos;

            return localX >= 0f && localX <= extX
                && dy >= 0f && dy <= extY
                && localZ >= 0f && localZ <= extZ;
        }

        public static void WorldAabbFromOriented(
            float originX, float originY, float originZ,
            float yaw,
            float extX, float extY, float extZ,
            out float minX, out float minY, out float minZ,
            out float maxX, out float maxY, out float maxZ)
        {
            float cos = (float)Math.Cos(yaw);
            float sin = (float)Math.Sin(yaw);

            // Starting at the infinities lets the first corner set both bounds on every axis.
            minX = float.PositiveInfinity;
            minY = float.PositiveInfinity;
            minZ = float.PositiveInfinity;
            maxX = float.NegativeInfinity;
            maxY = float.NegativeInfinity;
            maxZ = float.NegativeInfinity;

            // Eight corners in local space, rotated into world.
            for (int ix = 0; ix < 2; ix++)
            {
                float lx = ix == 0 ? 0f : extX;
                for (int iy = 0; iy < 2; iy++)
                {
                    float ly = iy == 0 ? 0f : extY;
                    for (int iz = 0; iz < 2; iz++)
                    {
                        float lz = iz == 0 ? 0f : extZ;
                        // This is the same world transform as SelectionVolume.ToWorldCorner,
                        // applied to all eight combinations of zero or full extent.
                        float wx = originX + lx * cos + lz * -sin;
                        float wy = originY + ly;
                        float wz = originZ + lx * sin + lz * cos;
                        if (wx < minX) minX = wx;
                        if (wy < minY) minY = wy;
                        if (wz < minZ) minZ = wz;
                        if (wx > maxX) maxX = wx;
                        if (wy > maxY) maxY = wy;
                        if (wz > maxZ) maxZ = wz;
                    }
                }
            }
        }

        /// <summary>8 world corners (same indexing as <see cref="SelectionVolume.GetWorldCorners"/>).</summary>
        public static void OrientedWorldCorners(
            float originX, float originY, float originZ,
            float yaw,
            float extX, float extY, float extZ,
            float[] xyz24)
        {
            float cos = (float)Math.Cos(yaw);
            float sin = (float)Math.Sin(yaw);

            int o = 0;
            // The outer loop on height gives corners 0 to 3 on the bottom and 4 to 7 on top.
            for (int iy = 0; iy < 2; iy++)
            {
                float ly = iy == 0 ? 0f : extY;
                AppendCorner(xyz24, ref o, originX, originY, originZ, cos, sin, 0f, ly, 0f);
                AppendCorner(xyz24, ref o, originX, originY, originZ, cos, sin, extX, ly, 0f);
                AppendCorner(xyz24, ref o, originX, originY, originZ, cos, sin, extX, ly, extZ);
                AppendCorner(xyz24, ref o, originX, originY, originZ, cos, sin, 0f, ly, extZ);
            }
        }

        /// <summary>
        /// Writes one corner and advances the shared index by 3, so successive calls fill the array
        /// contiguously.
        /// </summary>
        private static void AppendCorner(float[] xyz24, ref int i,
            float originX, float originY, float originZ,
            float cos, float sin,
            float lx, float ly, float lz)
        {
            xyz24[i++] = originX + lx * cos + lz * -sin;
            xyz24[i++] = originY + ly;
            xyz24[i++] = originZ + lx * sin + lz * cos;
        }
    }
}
