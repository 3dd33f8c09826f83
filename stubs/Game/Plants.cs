// Stand-in for the game's growing things: Plant (health check, growing into its grown prefab) and EggGrow
// (what an egg hatches into).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A sapling or crop that grows into one of its grown prefabs when healthy.
/// </summary>
public class Plant : MonoBehaviour
{
    private static readonly int s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");

    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace
    }

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 1f;
    private Status m_status;

    public Status GetStatus()
    {
        return m_status;
    }

    /// <summary>
    /// Healthy needs open sky above and no other plant within the grow radius.
    /// </summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        m_status = HaveRoof() ? Status.NoSun : HaveGrowSpace() ? Status.Healthy : Status.NotEnoughSpace;
    }

    /// <summary>
    /// Replaces a healthy plant by one of its grown prefabs (chosen by its ZDO id) in the same pose.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Grow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (m_status != Status.Healthy || m_grownPrefabs == null || m_grownPrefabs.Length == 0 || !view || !view.IsValid())
        {
            return false;
        }

        GameObject grown = m_grownPrefabs[view.GetZDO().m_uid.ID % (uint)m_grownPrefabs.Length];
        if (!grown)
        {
            return false;
        }

        Object.Instantiate(grown, transform.position, transform.rotation);
        view.Destroy();
        return true;
    }

    private bool HaveRoof()
    {
        return Utils.NearestHit(new Ray(transform.position + Vector3.up * 0.1f, Vector3.up), 100f, s_roofMask, c => !c.transform.IsChildOf(transform), out _);
    }

    private bool HaveGrowSpace()
    {
        foreach (Plant other in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
        {
            if (other != this && other.gameObject.layer != Piece.s_ghostLayer &&
                Vector3.Distance(other.transform.position, transform.position) < m_growRadius)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// An egg: what hatches from it, with which effect, and whether the hatchling is tame.
/// </summary>
public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public EffectList m_hatchEffect = new EffectList();
}
