/*
 * Describes a selection box in one of two forms, chosen by IsOriented. One form is an axis-aligned
 * min/max box; the other is an origin corner, a yaw about vertical, and three local extents. The
 * factory methods and Expanded fill the Min/Max fields in both forms, and for oriented boxes they
 * hold the world AABB of the rotated corners. Broad-phase code can therefore read bounds without
 * branching. Contains, the Size properties and corner output do branch on IsOriented. The math
 * lives in SelectionVolumeMath, and the Vector3 overloads only unpack components.
 */
using System;
using UnityEngine;

namespace CyriVex.Core
{
    /// <summary>
    /// Selection box: axis-aligned between two world points, or oriented from three points.
    /// </summary>
    public struct SelectionVolume
    {
        /// <summary>
        /// The fields are public and mutable; writing them directly skips the min/max sorting that
        /// FromCorners applies.
        /// </summary>
        public float MinX;
        public float MinY;
        public float MinZ;
        public float MaxX;
        public float MaxY;
        public float MaxZ;

        /// <summary>
        /// When true, the volume is a rotated box: local axes are world X/Z rotated by Yaw,
        /// local Y is world vertical. Containment uses this transform.
        /// </summary>
        public bool IsOriented;

        /// <summary>World-space corner of the oriented box (min local X/Y/Z).</summary>
        public float OriginX;
        public float OriginY;
        public float OriginZ;

        /// <summary>Rotation around +Y (vertical) in radians, from +X toward +Z.</summary>
        public float Yaw;

        /// <summary>Local extents along rotated local X and Z (horizontal) and world Y.</summary>
        public float ExtX;
        public float ExtY;
        public float ExtZ;

        /// <summary>
        /// Oriented sizes are local extents, not AABB spans. For example, a 10 by 10 footprint at
        /// yaw 45 degrees has SizeX 10, while MaxX minus MinX is about 14.14.
        /// </summary>
        public float SizeX => IsOriented ? ExtX : MaxX - MinX;
        public float SizeY => IsOriented ? ExtY : MaxY - MinY;
        public float SizeZ => IsOriented ? ExtZ : MaxZ - MinZ;

        public static SelectionVolume FromCorners(float ax, float ay, float az, float bx, float by, float bz)
        {
            // Sorting each axis means either corner order gives the same box.
            SelectionVolumeMath.Normalize(ax, ay, az, bx, by, bz,
                out float minX, out float minY, out float minZ,
                out float maxX, out float maxY, out float maxZ);

            return new SelectionVolume
            {
                MinX = minX,
                MinY = minY,
                MinZ = minZ,
                MaxX = maxX,
                MaxY = maxY,
                MaxZ = maxZ,
                IsOriented = false
            };
        }

        public static SelectionVolume FromThreePoints(float ax, float ay, float az,
            float bx, float by, float bz, float cx, float cy, float cz)
        {
            SelectionVolumeMath.OrientedFromThreePoints(ax, ay, az, bx, by, bz, cx, cy, cz,
                out float originX, out float originY, out float originZ, out float yaw,
                out float extX, out float extY, out float extZ,
                out float minX, out float minY, out float minZ,
                out float maxX, out float maxY, out float maxZ);

            return new SelectionVolume
            {
                MinX = minX,
                MinY = minY,
                MinZ = minZ,
                MaxX = maxX,
                MaxY = maxY,
                MaxZ = maxZ,
                IsOriented = true,
                OriginX = originX,
                OriginY = originY,
                OriginZ = originZ,
                Yaw = yaw,
                ExtX = extX,
                ExtY = extY,
                ExtZ = extZ
            };
        }

        /// <summary>Uniform world padding (metres) around a volume.</summary>
        public SelectionVolume Expanded(float padding)
        {
            // Zero or negative padding returns the volume unchanged, so this never shrinks a box.
            if (padding <= 0f)
                return this;

            if (!IsOriented)
                return FromCorners(MinX - padding, MinY - padding, MinZ - padding, MaxX + padding, MaxY + padding, MaxZ + padding);

            // The origin moves by -padding along local X, whose world direction is (cos, sin), and
            // by -padding along local Z, whose direction is (-sin, cos). At yaw 0 the origin moves
            // by (-p, -p, -p), and each extent grows by 2p.
            float cos = (float)Math.Cos(Yaw);
            float sin = (float)Math.Sin(Yaw);
            float ox = OriginX - padding * cos + padding * sin;
            float oy = OriginY - padding;
            float oz = OriginZ - padding * sin - padding * cos;
            float extX = ExtX + padding * 2f;
            float extY = ExtY + padding * 2f;
            float extZ = ExtZ + padding * 2f;

            // The AABB is rebuilt from the padded oriented box, not padded directly, so it stays
            // the tight bound of the rotated corners.
            SelectionVolumeMath.WorldAabbFromOriented(ox, oy, oz, Yaw, extX, extY, extZ,
                out float minX, out float minY, out float minZ,
                out float maxX, out float maxY, out float maxZ);

            return new SelectionVolume
            {
                MinX = minX,
                MinY = minY,
                MinZ = minZ,
                MaxX = maxX,
                MaxY = maxY,
                MaxZ = maxZ,
                IsOriented = true,
                OriginX = ox,
                OriginY = oy,
                OriginZ = oz,
                Yaw = Yaw,
                ExtX = extX,
                ExtY = extY,
                ExtZ = extZ
            };
        }

        /// <summary>Containment test for a world point.</summary>
        public bool Contains(float x, float y, float z)
        {
            // Oriented boxes are tested in their local frame; axis-aligned boxes are tested
            // against Min/Max; both tests include the faces.
            if (IsOriented)
                return SelectionVolumeMath.ContainsOriented(OriginX, OriginY, OriginZ, Yaw, ExtX, ExtY, ExtZ, x, y, z);

            return SelectionVolumeMath.Contains(MinX, MinY, MinZ, MaxX, MaxY, MaxZ, x, y, z);
        }

        /// <summary>Axis-aligned world bounds for broad-phase culling.</summary>
        public void GetWorldAabb(out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ)
        {
            // For oriented volumes these are the bounds stored at construction, not a
            // recomputation from the current origin, yaw and extents.
            minX = MinX;
            minY = MinY;
            minZ = MinZ;
            maxX = MaxX;
            maxY = MaxY;
            maxZ = MaxZ;
        }

        public static SelectionVolume FromCorners(Vector3 a, Vector3 b)
        {
            return FromCorners(a.x, a.y, a.z, b.x, b.y, b.z);
        }

        public static SelectionVolume FromThreePoints(Vector3 a, Vector3 b, Vector3 c)
        {
            return FromThreePoints(a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z);
        }

        public bool Contains(Vector3 point) => Contains(point.x, point.y, point.z);

        public Vector3 Min => new Vector3(MinX, MinY, MinZ);
        public Vector3 Max => new Vector3(MaxX, MaxY, MaxZ);
        public Vector3 Size => new Vector3(SizeX, SizeY, SizeZ);
        public Vector3 Origin => new Vector3(OriginX, OriginY, OriginZ);

        /// <summary>
        /// 8 world corners (indices: bottom 0–3, top 4–7).
        /// Oriented: local corners include the rotated XZ footprint and vertical extents.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners8)
        {
            // A null array or one shorter than 8 is left untouched, with no error.
            if (corners8 == null || corners8.Length < 8)
                return;

            if (IsOriented)
            {
                // Bottom ring 0 to 3 runs origin, +ExtX, +ExtX+ExtZ, +ExtZ, and the top ring 4 to
                // 7 repeats it raised by ExtY.
                float cos = Mathf.Cos(Yaw);
                float sin = Mathf.Sin(Yaw);
                corners8[0] = ToWorldCorner(0f, 0f, 0f, cos, sin);
                corners8[1] = ToWorldCorner(ExtX, 0f, 0f, cos, sin);
                corners8[2] = ToWorldCorner(ExtX, 0f, ExtZ, cos, sin);
                corners8[3] = ToWorldCorner(0f, 0f, ExtZ, cos, sin);
                corners8[4] = ToWorldCorner(0f, ExtY, 0f, cos, sin);
                corners8[5] = ToWorldCorner(ExtX, ExtY, 0f, cos, sin);
                corners8[6] = ToWorldCorner(ExtX, ExtY, ExtZ, cos, sin);
                corners8[7] = ToWorldCorner(0f, ExtY, ExtZ, cos, sin);
                return;
            }

            // The axis-aligned case uses the same ring order, with Min standing in for the origin.
            corners8[0] = new Vector3(MinX, MinY, MinZ);
            corners8[1] = new Vector3(MaxX, MinY, MinZ);
            corners8[2] = new Vector3(MaxX, MinY, MaxZ);
            corners8[3] = new Vector3(MinX, MinY, MaxZ);
            corners8[4] = new Vector3(MinX, MaxY, MinZ);
            corners8[5] = new Vector3(MaxX, MaxY, MinZ);
            corners8[6] = new Vector3(MaxX, MaxY, MaxZ);
            corners8[7] = new Vector3(MinX, MaxY, MaxZ);
        }

        private Vector3 ToWorldCorner(float localX, float localY, float localZ, float cos, float sin)
        {
            // Local X maps to world (cos, sin) and local Z to (-sin, cos). For example, at yaw 90
            // degrees, local (1, 0, 0) lands at origin plus (0, 0, 1).
            return new Vector3(
                OriginX + localX * cos - localZ * sin,
                OriginY + localY,
                OriginZ + localX * sin + localZ * cos);
        }
    }
}
