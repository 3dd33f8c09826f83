// Stand-in for the game's world queries and helpers: ZoneSystem (ground and solid heights from the terrain
// and colliders), Heightmap (marks terrain), Utils and the string hash extension.
using System;
using UnityEngine;

/// <summary>
/// Heights of the world under a point.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    private static readonly int s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    /// <summary>
    /// The terrain's height (the highest Heightmap collider straight below the sky), ignoring anything built.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(new Ray(new Vector3(p.x, 10000f, p.z), Vector3.down), 20000f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Heightmap>() && (!found || hit.point.y > height))
            {
                height = hit.point.y;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// The first solid surface (terrain or building) below p raised by heightMargin; the ground height when none.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        Ray down = new Ray(p + Vector3.up * heightMargin, Vector3.down);
        if (Utils.NearestHit(down, 2000f, s_solidRayMask, c => !c.attachedRigidbody, out RaycastHit hit))
        {
            height = hit.point.y;
            return true;
        }

        height = GetGroundHeight(p);
        return false;
    }
}

/// <summary>
/// Marks a collider as terrain.
/// </summary>
public class Heightmap : MonoBehaviour
{
}

/// <summary>
/// The game's helpers.
/// </summary>
public static class Utils
{
    private static readonly char[] s_nameEnd = { '(', ' ' };

    /// <summary>
    /// The prefab name behind an instance: the name up to its "(Clone)" suffix or first space.
    /// </summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int end = name.IndexOfAny(s_nameEnd);
        return end >= 0 ? name.Substring(0, end) : name;
    }

    /// <summary>
    /// Nearest accepted hit along the ray, triggers ignored (shared by the stand-in's ray queries).
    /// </summary>
    internal static bool NearestHit(Ray ray, float maxDistance, int mask, Func<Collider, bool> accept, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, mask, QueryTriggerInteraction.Ignore))
        {
            if (accept(hit.collider) && (!found || hit.distance < nearest.distance))
            {
                nearest = hit;
                found = true;
            }
        }
        return found;
    }
}

/// <summary>
/// The game's string extensions.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same on every run and machine (unlike string.GetHashCode), used for prefab ids.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}
