// Stand-in for Infinity Hammer's selection API: the current selection (a tool or copied objects), its ghost
// in the player's hands, Hammer.SelectEmpty, HammerHelper.Init and the tool scaling (Scaling.Get(bool).X).
using System.Collections.Generic;
using UnityEngine;

namespace InfinityHammer
{
    /// <summary>
    /// What the hammer holds; its card piece is what the build HUD shows.
    /// </summary>
    public abstract class BaseSelection
    {
        protected Piece m_piece;

        public Piece GetSelectedPiece()
        {
            return m_piece;
        }

        /// <summary>
        /// Puts this selection's ghost in the player's hands and returns it.
        /// </summary>
        internal abstract GameObject Activate(Player player);
    }

    /// <summary>
    /// A tool from the tool files, shown through its menu piece.
    /// </summary>
    public class ToolSelection : BaseSelection
    {
        public Tool Tool;

        public ToolSelection(Tool tool, Piece piece)
        {
            Tool = tool;
            m_piece = piece;
        }

        /// <summary>
        /// The menu piece becomes the player's selected piece, so the game makes its ghost.
        /// </summary>
        internal override GameObject Activate(Player player)
        {
            player.SetSelectedPiece(m_piece);
            return player.m_placementGhost;
        }
    }

    /// <summary>
    /// Copies of world objects, kept as prefab, pose and scale, to be placed again as one ghost.
    /// </summary>
    public class ObjectSelection : BaseSelection
    {
        private readonly List<(GameObject Prefab, Vector3 Position, Quaternion Rotation, Vector3 Scale)> m_objects =
            new List<(GameObject, Vector3, Quaternion, Vector3)>();

        public ObjectSelection(IEnumerable<ZNetView> views, bool singleUse, Vector3? scale = null, object data = null)
        {
            foreach (ZNetView view in views)
            {
                GameObject prefab = view && view.IsValid() && ZNetScene.instance ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
                if (prefab)
                {
                    Transform t = view.transform;
                    m_objects.Add((prefab, t.position, t.rotation, scale ?? t.localScale));
                }
            }
            InfinityHammerPlugin.Log?.LogInfo("Handed " + m_objects.Count + " object(s) to the hammer" + (singleUse ? " (single use)." : "."));
        }

        /// <summary>
        /// Builds the ghost: the copies (never networked) under a root at their centre, all on the ghost layer.
        /// </summary>
        internal override GameObject Activate(Player player)
        {
            var ghost = new GameObject("IH_Selection");
            if (m_objects.Count > 0)
            {
                Vector3 sum = Vector3.zero;
                float bottom = float.MaxValue;
                foreach (var entry in m_objects)
                {
                    sum += entry.Position;
                    bottom = Mathf.Min(bottom, entry.Position.y);
                }
                Vector3 centre = sum / m_objects.Count;
                ghost.transform.position = new Vector3(centre.x, bottom, centre.z);
            }

            ZNetView.m_forceDisableInit = true;
            try
            {
                foreach (var entry in m_objects)
                {
                    GameObject copy = Object.Instantiate(entry.Prefab, entry.Position, entry.Rotation);
                    copy.transform.localScale = entry.Scale;
                    copy.transform.SetParent(ghost.transform, true);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            foreach (Transform part in ghost.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = Piece.s_ghostLayer;
            }
            m_piece = ghost.AddComponent<Piece>();
            m_piece.m_name = m_objects.Count == 1 ? m_objects[0].Prefab.name : m_objects.Count + " objects";
            m_piece.m_description = "Copied selection; place it like a piece.";

            if (player.m_placementGhost)
            {
                Object.Destroy(player.m_placementGhost);
            }
            player.m_placementGhost = ghost;
            return ghost;
        }
    }

    /// <summary>
    /// The hammer's current selection and the ghost it put in the player's hands.
    /// </summary>
    public static class Selection
    {
        private static BaseSelection s_current;
        private static GameObject s_ghost;

        public static BaseSelection Get()
        {
            return s_current;
        }

        /// <summary>
        /// Makes the selection current and gives the building player its ghost (null when not building).
        /// </summary>
        public static GameObject CreateGhost(BaseSelection selection)
        {
            Player player = Player.m_localPlayer;
            if (selection == null || !player || !player.InPlaceMode())
            {
                return null;
            }

            Clear();
            s_current = selection;
            s_ghost = selection.Activate(player);
            return s_ghost;
        }

        /// <summary>
        /// Drops the selection and its ghost, leaving nothing chosen in the build table.
        /// </summary>
        public static void Clear()
        {
            Player player = Player.m_localPlayer;
            if (HeldBy(player))
            {
                Object.Destroy(s_ghost);
                player.m_placementGhost = null;
                Hammer.SelectEmpty();
            }
            s_current = null;
            s_ghost = null;
        }

        /// <summary>
        /// Forgets the selection once the player holds another ghost (picked another piece, put the hammer away).
        /// </summary>
        internal static void Validate()
        {
            if (s_current != null && !HeldBy(Player.m_localPlayer))
            {
                s_current = null;
                s_ghost = null;
            }
        }

        private static bool HeldBy(Player player)
        {
            return s_ghost && player && player.InPlaceMode() && player.m_placementGhost == s_ghost;
        }
    }

    /// <summary>
    /// Hammer state changes.
    /// </summary>
    public static class Hammer
    {
        /// <summary>
        /// Leaves the build table with no piece chosen, so the game does not replace the hammer's ghost.
        /// </summary>
        public static void SelectEmpty()
        {
            Player player = Player.m_localPlayer;
            if (player && player.InPlaceMode())
            {
                player.m_buildPieces.SetSelectedPiece(null);
            }
        }
    }

    /// <summary>
    /// Gets the player ready for a new hammer selection.
    /// </summary>
    public static class HammerHelper
    {
        private const string EquipmentKey = "infinity_hammer";

        /// <summary>
        /// Equips the Infinity Hammer (entering build mode) and clears the current selection.
        /// </summary>
        public static void Init()
        {
            Player player = Player.m_localPlayer;
            if (player)
            {
                EquipHammer(player);
            }
            Selection.Clear();
        }

        /// <summary>
        /// The inventory item marked as the Infinity Hammer, put in the right hand; null when there is none.
        /// </summary>
        internal static ItemDrop.ItemData EquipHammer(Player player)
        {
            ItemDrop.ItemData hammer = player.GetInventory().GetAllItems().Find(item => item.m_customData != null && item.m_customData.ContainsKey(EquipmentKey));
            if (hammer != null && player.m_rightItem != hammer)
            {
                player.EquipItem(hammer);
            }
            return hammer;
        }
    }

    /// <summary>
    /// A size the player adjusts; X is the tool radius.
    /// </summary>
    public class ScalingData
    {
        public ScalingData(float x)
        {
            X = x;
        }

        public float X { get; set; }
    }

    /// <summary>
    /// The tool size and the build piece scale.
    /// </summary>
    public static class Scaling
    {
        private static readonly ScalingData s_tool = new ScalingData(10f);
        private static readonly ScalingData s_build = new ScalingData(1f);

        public static ScalingData Get(bool tool)
        {
            return tool ? s_tool : s_build;
        }
    }
}
