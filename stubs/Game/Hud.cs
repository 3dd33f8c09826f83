// Stand-in for the game's screen: Hud (build menu and piece card), Menu (pause menu), KeyHints, MessageHud,
// Localization, GameCamera and the build menu's BuildUi / BuildUiPieceButton. What they show goes to standard output.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The in-game HUD: while building, the build menu (BuildMenu button) and the selected piece's card.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>
    /// The piece card as shown ("name: description"), empty when none.
    /// </summary>
    public string m_pieceInfo = "";
    private bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool building = player && player.InPlaceMode();
        if (building && ZInput.GetButtonDown("BuildMenu"))
        {
            SetPieceSelection(!m_pieceSelectionVisible);
        }
        else if (!building)
        {
            SetPieceSelection(false);
        }
        SetupPieceInfo(building ? player.GetSelectedPiece() : null);
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance && instance.m_pieceSelectionVisible;
    }

    public static void HidePieceSelection()
    {
        if (instance)
        {
            instance.SetPieceSelection(false);
        }
    }

    private void SetPieceSelection(bool visible)
    {
        if (m_pieceSelectionVisible != visible)
        {
            m_pieceSelectionVisible = visible;
            System.Console.Out.WriteLine(visible ? "[Hud] Build menu opened" : "[Hud] Build menu closed");
        }
    }

    /// <summary>
    /// Redraws the piece card; it is printed whenever its text changes.
    /// </summary>
    private void SetupPieceInfo(Piece piece)
    {
        string info = piece ? Localization.instance.Localize(piece.m_name) + ": " + Localization.instance.Localize(piece.m_description) : "";
        if (info != m_pieceInfo)
        {
            m_pieceInfo = info;
            if (info.Length > 0)
            {
                System.Console.Out.WriteLine("[Hud] Piece: " + info);
            }
        }
    }
}

/// <summary>
/// The pause menu: Escape opens it (after the frame's other scripts ran) and closes it again.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private int m_shownFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape))
        {
            return;
        }

        if (!m_visible)
        {
            Show();
        }
        else if (m_shownFrame != Time.frameCount)
        {
            Hide();
        }
    }

    public static bool IsVisible()
    {
        return instance && instance.m_visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_shownFrame = Time.frameCount;
        if (!m_visible)
        {
            m_visible = true;
            System.Console.Out.WriteLine("[Menu] Pause menu opened");
        }
    }

    public void Hide()
    {
        if (m_visible)
        {
            m_visible = false;
            System.Console.Out.WriteLine("[Menu] Pause menu closed");
        }
    }
}

/// <summary>
/// The key hint panel that Jotunn fills with mod hints.
/// </summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>
/// On-screen messages: each is printed as "[Message Type] text" and the latest few are kept.
/// </summary>
public class MessageHud : MonoBehaviour
{
    private const int Kept = 5;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>
    /// Shown message lines, oldest first.
    /// </summary>
    public static readonly List<string> s_shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    internal static void Show(MessageType type, string text)
    {
        string line = "[Message " + type + "] " + Localization.instance.Localize(text);
        System.Console.Out.WriteLine(line);
        s_shown.Add(line);
        if (s_shown.Count > Kept)
        {
            s_shown.RemoveAt(0);
        }
    }
}

/// <summary>
/// Turns "$token" words into text; no translation table is loaded here, so tokens stay as written.
/// </summary>
public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string Localize(string text)
    {
        return text ?? "";
    }
}

/// <summary>
/// The game's camera; its transform is the player's eye for aiming.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>
/// The build menu: picking a piece selects it for the local player.
/// </summary>
public class BuildUi : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectPiece(Piece piece)
    {
        if (Player.m_localPlayer)
        {
            Player.m_localPlayer.SetSelectedPiece(piece);
        }
    }
}

/// <summary>
/// One piece's button in the build menu; clicking it picks the piece in the menu it belongs to.
/// </summary>
public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClickButton()
    {
        BuildUi menu = GetComponentInParent<BuildUi>();
        if (menu)
        {
            menu.OnSelectPiece(Piece);
        }
    }
}
