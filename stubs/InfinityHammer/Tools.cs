// Stand-in for Infinity Hammer's tools: Tool, the tool files under the config folder (the YAML shape CyriVex
// writes), the tools' menu pieces (ToolMenuPieces.Get) and the `tool <name>` console command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InfinityHammer
{
    /// <summary>
    /// One tool entry of a tool file: its name and the raw values of its other fields.
    /// </summary>
    public class Tool
    {
        private static readonly string[] s_shapes = { "circle", "square", "rectangle" };

        public string Name;
        public string Shape = "circle";
        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Description => Fields.TryGetValue("description", out string text) ? text : "";

        public string Icon => Fields.TryGetValue("icon", out string icon) ? icon : "";

        internal void CycleShape()
        {
            Shape = s_shapes[(Array.IndexOf(s_shapes, Shape) + 1) % s_shapes.Length];
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Name + " shape: " + Shape);
            }
        }
    }

    /// <summary>
    /// Reads the tool files: every *.yaml in the config folder and in its tools/ subfolder. Top-level keys name
    /// the equipment; each "- name:" entry under one starts a tool whose "  key: value" lines follow.
    /// </summary>
    internal static class Tools
    {
        internal static List<Tool> Load()
        {
            var tools = new List<Tool>();
            foreach (string folder in new[] { Paths.ConfigPath, Path.Combine(Paths.ConfigPath, "tools") })
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                string[] files = Directory.GetFiles(folder, "*.yaml");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    Parse(File.ReadAllLines(file), tools);
                }
            }

            foreach (Tool tool in tools)
            {
                tool.Fields.TryGetValue("name", out tool.Name);
                if (tool.Fields.TryGetValue("initialShape", out string shape) && shape.Length > 0)
                {
                    tool.Shape = shape;
                }
            }
            return tools;
        }

        /// <summary>
        /// Nested lists (such as "commands:") are skipped: only a tool's own scalar fields are kept.
        /// </summary>
        private static void Parse(string[] lines, List<Tool> tools)
        {
            Tool tool = null;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                if (line[0] != ' ' && line[0] != '-')
                {
                    tool = null;
                    continue;
                }
                if (line.StartsWith("- "))
                {
                    tool = new Tool();
                    tools.Add(tool);
                    line = "  " + line.Substring(2);
                }

                int colon = line.IndexOf(':');
                if (tool == null || colon < 0 || line.StartsWith("   ") || line.StartsWith("  -"))
                {
                    continue;
                }

                string value = line.Substring(colon + 1).Trim();
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                {
                    value = value.Substring(1, value.Length - 2);
                }
                tool.Fields[line.Substring(0, colon).Trim()] = value;
            }
        }

        /// <summary>
        /// `tool <name>`: equips the Infinity Hammer, selects the tool through its menu piece and takes its
        /// initial size as the tool radius.
        /// </summary>
        internal static void Select(Terminal context, string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? "" : line.Substring(space + 1).Trim();
            Tool tool = name.Length == 0 ? null : Load().Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            Player player = Player.m_localPlayer;
            string problem = name.Length == 0 ? "Usage: tool <name>"
                : tool == null ? "Infinity Hammer: no tool named '" + name + "' in the tool files."
                : !player ? "Infinity Hammer: no player."
                : HammerHelper.EquipHammer(player) == null || !player.InPlaceMode() ? "Infinity Hammer: no Infinity Hammer to equip."
                : null;
            if (problem != null)
            {
                context?.AddString(problem);
                return;
            }

            Selection.CreateGhost(new ToolSelection(tool, ToolMenuPieces.Get(player.m_buildPieces, tool)));
            if (tool.Fields.TryGetValue("initialSize", out string size) && float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            {
                Scaling.Get(true).X = radius;
            }
            player.Message(MessageHud.MessageType.TopLeft, "Selected tool " + tool.Name);
        }
    }

    /// <summary>
    /// The pieces that stand for tools in the build menu: one per build table and tool, kept under an inactive
    /// root so they never join the world.
    /// </summary>
    public static class ToolMenuPieces
    {
        private static readonly Dictionary<string, Piece> s_pieces = new Dictionary<string, Piece>();
        private static GameObject s_root;

        /// <summary>
        /// The tool's menu piece "_IH_Tool_<name>", refreshed from the tool's name, description and icon.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Piece Get(PieceTable table, Tool tool)
        {
            string key = table.GetInstanceID() + "/" + tool.Name;
            if (!s_pieces.TryGetValue(key, out Piece piece) || !piece)
            {
                if (!s_root)
                {
                    s_root = new GameObject("InfinityHammer_ToolPieces");
                    s_root.SetActive(false);
                }
                var go = new GameObject("_IH_Tool_" + tool.Name);
                go.transform.SetParent(s_root.transform, false);
                piece = go.AddComponent<Piece>();
                s_pieces[key] = piece;
            }

            piece.m_name = tool.Name;
            piece.m_description = tool.Description;
            piece.m_icon = FindIcon(tool.Icon);
            return piece;
        }

        /// <summary>
        /// The icon of the prefab (build piece or item) the tool names, if the game has it.
        /// </summary>
        private static Sprite FindIcon(string prefabName)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!prefab && ObjectDB.instance)
            {
                prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            }
            if (!prefab)
            {
                return null;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece && piece.m_icon)
            {
                return piece.m_icon;
            }
            Sprite[] icons = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }
}
