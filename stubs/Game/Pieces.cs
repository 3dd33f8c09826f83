// Stand-in for the game's building pieces: Piece (snap points, resources, live piece list), PieceTable,
// WearNTear (removal with or without drops, support), PrivateArea (wards), TeleportWorld and IRemoved.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Called on a piece's components just before the player dismantles it.
/// </summary>
public interface IRemoved
{
    void OnRemoved();
}

/// <summary>
/// A buildable object. Live pieces (not ghosts) are kept in a list for area searches.
/// </summary>
public class Piece : MonoBehaviour
{
    /// <summary>
    /// Placement ghosts sit on this layer so searches and rays skip them.
    /// </summary>
    public static readonly int s_ghostLayer = LayerMask.NameToLayer("ghost");
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public bool m_clipEverything;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    /// <summary>
    /// One build cost: the item and how many; recovered ones drop when the piece is dismantled.
    /// </summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    public long GetCreator()
    {
        return m_creator;
    }

    /// <summary>
    /// The game holds a piece back only while it is a non-empty container or ship; this world has neither.
    /// </summary>
    public bool CanBeRemoved()
    {
        return true;
    }

    /// <summary>
    /// Adds the piece's snap points: its direct children named "_snappoint".
    /// </summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.name.StartsWith("_snappoint"))
            {
                points.Add(child);
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece && piece.gameObject.layer != s_ghostLayer && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    /// <summary>
    /// Spawns the recoverable resources as item drops beside the piece.
    /// </summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement == null || !requirement.m_resItem || !requirement.m_recover || requirement.m_amount <= 0)
            {
                continue;
            }

            GameObject drop = Object.Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = requirement.m_amount;
            System.Console.Out.WriteLine("Dropped " + requirement.m_amount + " " + Utils.GetPrefabName(drop) + " from " + Utils.GetPrefabName(gameObject));
        }
    }
}

/// <summary>
/// The pieces a build tool offers and the one currently chosen (the first until something is chosen).
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private Piece m_selected;
    private bool m_chosen;

    public Piece GetSelectedPiece()
    {
        if (!m_chosen)
        {
            return m_pieces.Count > 0 && m_pieces[0] ? m_pieces[0].GetComponent<Piece>() : null;
        }
        return m_selected ? m_selected : null;
    }

    public void SetSelectedPiece(Piece piece)
    {
        m_selected = piece;
        m_chosen = true;
    }
}

/// <summary>
/// A piece's health and structure: removal goes through here so resources drop (or not).
/// </summary>
public class WearNTear : MonoBehaviour
{
    private const float MaxSupport = 100f;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static readonly int s_supportMask = LayerMask.GetMask("Default", "static_solid", "piece");

    public float m_health = 100f;
    private float m_healthNow;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_healthNow = m_health;
        if (!ZNetView.m_forceDisableInit)
        {
            s_allInstances.Add(this);
        }
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(m_healthNow / m_health) : 1f;
    }

    /// <summary>
    /// Full support on the ground; otherwise what the piece right below passes on, a fifth less per step.
    /// </summary>
    public float GetSupport()
    {
        Vector3 p = transform.position;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y - ground < 0.5f)
        {
            return MaxSupport;
        }

        bool below = Utils.NearestHit(new Ray(p + Vector3.up * 0.05f, Vector3.down), 0.5f, s_supportMask, c => !c.transform.IsChildOf(transform), out RaycastHit hit);
        WearNTear support = below ? hit.collider.GetComponentInParent<WearNTear>() : null;
        return support && support != this ? support.GetSupport() * 0.8f : 0f;
    }

    /// <summary>
    /// Destroys the piece for everyone; unless blockDrop, its resources drop first.
    /// </summary>
    public void Remove(bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        if (!blockDrop && m_piece)
        {
            m_piece.DropResources();
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// A ward: inside its radius only its builder may build or remove.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>
    /// False inside another player's active ward (a networked ward, not a ghost), flashing it when asked.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            ZNetView view = area ? area.GetComponent<ZNetView>() : null;
            Piece piece = area ? area.GetComponent<Piece>() : null;
            if (!view || !view.IsValid() || !area.m_enabled || (piece && piece.GetCreator() == me) ||
                Vector3.Distance(point, area.transform.position) > area.m_radius + radius)
            {
                continue;
            }

            if (flash)
            {
                System.Console.Out.WriteLine("[Ward] " + Utils.GetPrefabName(area.gameObject) + " denies access at " + point);
            }
            return false;
        }
        return true;
    }
}

/// <summary>
/// A portal; only its presence matters here.
/// </summary>
public class TeleportWorld : MonoBehaviour
{
}
