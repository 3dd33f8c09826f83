// Stand-in for UnityEngine's physics queries: ray casts and closest points against box, sphere, capsule and mesh (bounds box) colliders on live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines Collide, which this stub lacks. Every value but Ignore lets the queries
    /// below hit triggers.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
    }

    /// <summary>One ray hit.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    /// <summary>Only its presence matters (attachedRigidbody).</summary>
    public class Rigidbody : Component
    {
    }

    /// <summary>
    /// Where a collider's local shape sits: either its Transform (full chain, non-uniform scale) or a
    /// given pose with the transform's scale (Physics.ClosestPoint).
    /// </summary>
    internal readonly struct ColliderFrame
    {
        private readonly Transform _transform;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        private readonly Vector3 _scale;

        internal ColliderFrame(Transform transform)
        {
            _transform = transform;
            _position = default;
            _rotation = default;
            _scale = default;
        }

        internal ColliderFrame(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            _transform = null;
            _position = position;
            _rotation = rotation;
            _scale = scale;
        }

        internal Vector3 Scale => _transform is null ? _scale : _transform.lossyScale;

        internal Vector3 ToWorld(Vector3 local) =>
            _transform is null ? _position + _rotation * Vector3.Scale(_scale, local) : _transform.TransformPoint(local);

        internal Vector3 ToLocal(Vector3 world) =>
            _transform is null ? Transform.Unscale(Quaternion.Inverse(_rotation) * (world - _position), _scale) : _transform.InverseTransformPoint(world);

        internal Vector3 VectorToWorld(Vector3 local) => ToWorld(local) - ToWorld(Vector3.zero);
    }

    /// <summary>Base of all colliders: enabled, isTrigger, and the per-shape ray and closest-point tests.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Tests this collider only, ignoring layers.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return enabled && _gameObject.activeInHierarchy && Cast(ray, maxDistance, out hitInfo);
        }

        internal bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (ray.direction.sqrMagnitude == 0f || !Intersect(new ColliderFrame(transform), ray.origin, ray.direction, out float t, out Vector3 n) || t > maxDistance)
            {
                return false;
            }
            hit = new RaycastHit { m_Collider = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }

        /// <summary>Entry distance along a unit direction; a ray starting inside does not hit.</summary>
        internal virtual bool Intersect(ColliderFrame frame, Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            return false;
        }

        /// <summary>The point itself when inside, else the nearest surface point.</summary>
        internal virtual Vector3 Closest(ColliderFrame frame, Vector3 point) => point;

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        internal static bool BoxIntersect(ColliderFrame frame, Vector3 center, Vector3 size, Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            Vector3 o = frame.ToLocal(origin);
            Vector3 d = frame.ToLocal(origin + direction) - o;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), half = Math.Abs(Axis(size, i)) * 0.5f;
                float lo = Axis(center, i) - half, hi = Axis(center, i) + half;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                    side = s;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit)
                {
                    return false;
                }
            }
            if (axis < 0 || enter < 0f)
            {
                return false;
            }
            t = enter;
            // Face normal through the inverse transpose: cross of the two face tangents in world space.
            Vector3 local = Unit(axis) * side;
            Vector3 n = Vector3.Cross(frame.VectorToWorld(Unit((axis + 1) % 3)), frame.VectorToWorld(Unit((axis + 2) % 3))).normalized;
            normal = Vector3.Dot(n, frame.VectorToWorld(local)) < 0f ? -n : n;
            return true;
        }

        internal static Vector3 BoxClosest(ColliderFrame frame, Vector3 center, Vector3 size, Vector3 point)
        {
            Vector3 p = frame.ToLocal(point);
            Vector3 half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            Vector3 c = new Vector3(
                Mathf.Clamp(p.x, center.x - half.x, center.x + half.x),
                Mathf.Clamp(p.y, center.y - half.y, center.y + half.y),
                Mathf.Clamp(p.z, center.z - half.z, center.z + half.z));
            return c.x == p.x && c.y == p.y && c.z == p.z ? point : frame.ToWorld(c);
        }

        internal static bool SphereIntersect(Vector3 center, float radius, Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction);
            float c = m.sqrMagnitude - radius * radius;
            float disc = b * b - c;
            if (c <= 0f || b > 0f || disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            normal = (origin + direction * t - center).normalized;
            return true;
        }

        internal static Vector3 SphereClosest(Vector3 center, float radius, Vector3 point)
        {
            Vector3 v = point - center;
            return v.sqrMagnitude <= radius * radius ? point : center + v.normalized * radius;
        }

        private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        internal static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(ColliderFrame frame, Vector3 origin, Vector3 direction, out float t, out Vector3 normal) =>
            BoxIntersect(frame, center, size, origin, direction, out t, out normal);

        internal override Vector3 Closest(ColliderFrame frame, Vector3 point) => BoxClosest(frame, center, size, point);
    }

    /// <summary>Radius scales with the largest axis of the scale, as in Unity.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius(ColliderFrame frame)
        {
            Vector3 s = frame.Scale;
            return radius * MaxAbs(MaxAbs(s.x, s.y), s.z);
        }

        internal override bool Intersect(ColliderFrame frame, Vector3 origin, Vector3 direction, out float t, out Vector3 normal) =>
            SphereIntersect(frame.ToWorld(center), WorldRadius(frame), origin, direction, out t, out normal);

        internal override Vector3 Closest(ColliderFrame frame, Vector3 point) => SphereClosest(frame.ToWorld(center), WorldRadius(frame), point);
    }

    /// <summary>A segment swept by a radius along direction (0 = X, 1 = Y, 2 = Z).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Segment(ColliderFrame frame, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = frame.Scale;
            float axisScale = direction == 0 ? Math.Abs(s.x) : direction == 1 ? Math.Abs(s.y) : Math.Abs(s.z);
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = frame.ToWorld(center);
            Vector3 axis = frame.VectorToWorld(Unit(direction)).normalized;
            a = c + axis * half;
            b = c - axis * half;
        }

        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : a;
        }

        internal override bool Intersect(ColliderFrame frame, Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Segment(frame, out Vector3 a, out Vector3 b, out float r);
            t = 0f;
            normal = default;
            if ((origin - OnSegment(origin, a, b)).sqrMagnitude <= r * r)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            if (SphereIntersect(a, r, origin, dir, out float ta, out _))
            {
                best = ta;
            }
            if (SphereIntersect(b, r, origin, dir, out float tb, out _))
            {
                best = Math.Min(best, tb);
            }
            float length = (b - a).magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = (b - a) / length, w = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), wp = w - u * Vector3.Dot(w, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(wp, dp), qc = wp.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + dir * tc, u);
                    if (tc >= 0f && along >= 0f && along <= length)
                    {
                        best = Math.Min(best, tc);
                    }
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            t = best;
            Vector3 p = origin + dir * t;
            normal = (p - OnSegment(p, a, b)).normalized;
            return true;
        }

        internal override Vector3 Closest(ColliderFrame frame, Vector3 point)
        {
            Segment(frame, out Vector3 a, out Vector3 b, out float r);
            return SphereClosest(OnSegment(point, a, b), r, point);
        }
    }

    /// <summary>Approximated by its mesh's bounds box.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The convex flag is stored but changes nothing in this stub, unlike Unity, where it makes
        /// the collider use the mesh's convex hull.
        /// </summary>
        public bool convex { get; set; }

        /// <summary>
        /// The hit point, distance and normal come from the mesh's bounds box, unlike Unity, which
        /// tests the mesh's own triangles, so a ray through an empty corner of the box still hits
        /// here.
        /// </summary>
        internal override bool Intersect(ColliderFrame frame, Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            return sharedMesh is not null && BoxIntersect(frame, sharedMesh.bounds.center, sharedMesh.bounds.size, origin, direction, out t, out normal);
        }

        internal override Vector3 Closest(ColliderFrame frame, Vector3 point) =>
            sharedMesh is null ? point : BoxClosest(frame, sharedMesh.bounds.center, sharedMesh.bounds.size, point);
    }

    /// <summary>Queries over enabled colliders of live, active objects; results come back unordered.</summary>
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) =>
            RaycastNonAlloc(ray, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The collider's shape placed at position/rotation (with its own scale); the point itself when inside.</summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) =>
            collider.Closest(new ColliderFrame(position, rotation, collider.transform.lossyScale), point);

        /// <summary>Triggers are hit unless Ignore (UseGlobal means Unity's default, queriesHitTriggers = true).</summary>
        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (GameObject go in EngineLoop.s_gameObjects)
            {
                if (go._destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go._components)
                {
                    if (c is Collider collider && collider.enabled && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore) &&
                        collider.Cast(ray, maxDistance, out RaycastHit hit))
                    {
                        hits.Add(hit);
                    }
                }
            }
            return hits;
        }
    }

    /// <summary>Layer names from the game's project settings (Unity's built-in ones plus the game's own).</summary>
    public struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "",
        };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
