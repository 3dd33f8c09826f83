// Stand-in for the game's characters: Character (screen messages, taming, level), Humanoid (held items,
// inventory) and Player (build mode, placement ghost, camera ray tests and the per-frame build input).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Any creature. Hatched or spawned creatures keep their tame state and level here.
/// </summary>
public class Character : MonoBehaviour
{
    public int m_level = 1;
    private bool m_tamed;

    /// <summary>
    /// Only players have a screen, so the base version shows nothing.
    /// </summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }
}

/// <summary>
/// A character that holds items: the right-hand item decides whether the player builds.
/// </summary>
public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>
    /// Puts the item in the right hand (tools and weapons all go there in this world).
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }

        m_rightItem = item;
        SetupEquipment();
        return true;
    }

    /// <summary>
    /// Lets subclasses react when the held items change.
    /// </summary>
    protected virtual void SetupEquipment()
    {
    }
}

/// <summary>
/// The local player: builds while a tool with a piece table is held, aiming with the game camera.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    public float m_maxPlaceDistance = 50f;
    public GameObject m_placementGhost;
    public int m_manualSnapPoint = -1;
    public PieceTable m_buildPieces;

    /// <summary>
    /// Makes this the player whose input and screen the game uses.
    /// </summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    /// <summary>
    /// A single local session, so the player's id is the session's user id (the creator id of what it builds).
    /// </summary>
    public long GetPlayerID()
    {
        return ZDOMan.GetSessionID();
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        MessageHud.Show(type, msg);
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return InPlaceMode() ? m_buildPieces.GetSelectedPiece() : null;
    }

    /// <summary>
    /// Selects a piece of the held tool's table and rebuilds the placement ghost for it.
    /// </summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (!InPlaceMode())
        {
            return;
        }

        m_buildPieces.SetSelectedPiece(piece);
        SetupPlacementGhost();
    }

    /// <summary>
    /// The piece under the crosshair while building.
    /// </summary>
    public Piece GetHoveringPiece()
    {
        return InPlaceMode() && PieceRayTest(out _, out _, out Piece piece, out _, out _, false) ? piece : null;
    }

    protected override void SetupEquipment()
    {
        m_buildPieces = m_rightItem?.m_shared?.m_buildPieces;
        SetupPlacementGhost();
    }

    /// <summary>
    /// Reads the frame's input: placing and removing in build mode, attacking otherwise, using hovered objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer || !TakeInput())
        {
            return;
        }

        if (InPlaceMode())
        {
            UpdatePlacementGhost();
            if (ZInput.GetButtonDown("Attack"))
            {
                TryPlacePiece(GetSelectedPiece());
            }
            if (ZInput.GetButtonDown("Remove"))
            {
                RemovePiece();
            }
        }
        else
        {
            PlayerAttackInput(Time.deltaTime);
        }

        if (ZInput.GetButtonDown("Use") && RayTest(m_placeRayMask, out RaycastHit hit))
        {
            Interact(hit.collider.gameObject, false, false);
        }
    }

    /// <summary>
    /// The body turns to face where the camera looks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (this != m_localPlayer || !GameCamera.instance)
        {
            return;
        }

        Vector3 look = GameCamera.instance.transform.forward;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// Menus and text fields take the keyboard away from the player.
    /// </summary>
    private static bool TakeInput()
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (ZInput.GetButtonDown("Attack"))
        {
            string weapon = m_rightItem?.m_shared?.m_name ?? "fists";
            System.Console.Out.WriteLine("[Player] Attack with " + weapon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt)
    {
        ZNetView view = go.GetComponentInParent<ZNetView>();
        System.Console.Out.WriteLine("[Player] Interact with " + Utils.GetPrefabName(view ? view.gameObject : go));
    }

    /// <summary>
    /// Places the selected piece where the ghost stands, if it is a networked prefab and no ward forbids it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (!piece || !piece.GetComponent<ZNetView>() || !m_placementGhost || !m_placementGhost.activeSelf)
        {
            return false;
        }

        Transform ghost = m_placementGhost.transform;
        if (!PrivateArea.CheckAccess(ghost.position, 0f, true, false))
        {
            return false;
        }

        PlacePiece(piece, ghost.position, ghost.rotation, true, false);
        return true;
    }

    /// <summary>
    /// Builds a copy of the piece's prefab, owned by this player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
        System.Console.Out.WriteLine("[Player] Placed " + Utils.GetPrefabName(placed) + " at " + pos);
    }

    /// <summary>
    /// Dismantles the hovered piece (its resources drop) when it may be removed and no ward forbids it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (!piece || !piece.m_canBeRemoved || !piece.CanBeRemoved() || !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
        {
            return false;
        }

        System.Console.Out.WriteLine("[Player] Removed " + Utils.GetPrefabName(piece.gameObject));
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear)
        {
            wear.Remove(false);
        }
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>
    /// The ghost is a copy of the selected piece that never joins the network and sits on the ghost layer,
    /// so rays and piece searches pass through it.
    /// </summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost)
        {
            Object.Destroy(m_placementGhost);
        }
        m_placementGhost = null;

        Piece piece = GetSelectedPiece();
        if (!piece)
        {
            return;
        }

        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(piece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = Piece.s_ghostLayer;
        }
        UpdatePlacementGhost();
    }

    /// <summary>
    /// Moves the ghost (the game's or another mod's) to the build point, hiding it when nothing is aimed at.
    /// </summary>
    private void UpdatePlacementGhost()
    {
        if (!m_placementGhost)
        {
            return;
        }

        bool hit = PieceRayTest(out Vector3 point, out _, out _, out _, out _, false);
        m_placementGhost.SetActive(hit);
        if (hit)
        {
            m_placementGhost.transform.position = point;
        }
    }

    /// <summary>
    /// The camera ray's nearest hit on buildable surfaces, with the piece and terrain it belongs to.
    /// </summary>
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (!RayTest(m_placeRayMask, out RaycastHit hit))
        {
            return false;
        }

        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponentInParent<Heightmap>();
        return true;
    }

    /// <summary>
    /// Nearest hit of the camera ray within reach, skipping the player's own colliders.
    /// </summary>
    private bool RayTest(int mask, out RaycastHit nearest)
    {
        nearest = default;
        if (!GameCamera.instance)
        {
            return false;
        }

        Transform eye = GameCamera.instance.transform;
        return Utils.NearestHit(new Ray(eye.position, eye.forward), m_maxPlaceDistance, mask, c => !c.transform.IsChildOf(transform), out nearest);
    }

    /// <summary>
    /// The closest pair of snap points between the ghost (only its manual snap point when one is chosen) and
    /// the pieces around it, no further apart than maxSnapDistance.
    /// </summary>
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        Piece ghostPiece = ghost.GetComponent<Piece>();
        if (!ghostPiece)
        {
            return false;
        }

        var own = new List<Transform>();
        ghostPiece.GetSnapPoints(own);
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < own.Count)
        {
            own = new List<Transform> { own[m_manualSnapPoint] };
        }

        pieces.Clear();
        Piece.GetAllPiecesInRadius(ghost.position, 10f, pieces);
        var others = new List<Transform>();
        foreach (Piece other in pieces)
        {
            if (!other.transform.IsChildOf(ghost))
            {
                other.GetSnapPoints(others);
            }
        }

        float best = maxSnapDistance;
        foreach (Transform mine in own)
        {
            foreach (Transform theirs in others)
            {
                float distance = Vector3.Distance(mine.position, theirs.position);
                if (distance <= best)
                {
                    best = distance;
                    a = mine;
                    b = theirs;
                }
            }
        }
        return a != null;
    }
}
