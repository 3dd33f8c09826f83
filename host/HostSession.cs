using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriVex.Host
{
    /// <summary>
    /// Plays the game's and BepInEx's part for the plugin: builds the world, loads the plugins as the
    /// chainloader does, then turns each input line into console commands, input and frames.
    /// </summary>
    internal sealed class HostSession
    {
        /// <summary>Load order: the two plugins CyriVex depends on, then CyriVex itself.</summary>
        private static readonly Type[] PluginTypes =
        {
            typeof(WorldEditCommands.WorldEditCommandsPlugin),
            typeof(InfinityHammer.InfinityHammerPlugin),
            typeof(CyriVexPlugin),
        };

        private readonly List<GameObject> _pluginObjects = new List<GameObject>();
        private string _lastHud = "";

        private HostSession()
        {
        }

        /// <summary>The loaded CyriVex plugin.</summary>
        internal CyriVexPlugin Plugin { get; private set; }

        /// <summary>
        /// Starts from an empty engine with the BepInEx root at bepInExRoot (config files land in its
        /// config folder) and runs the first frame.
        /// </summary>
        internal static HostSession Start(string bepInExRoot)
        {
            EngineLoop.Reset();
            // A new world starts with an empty hammer: a tool left selected by an earlier session in
            // this process would otherwise start its CyriVex tool on the first frame.
            InfinityHammer.Selection.Clear();
            Paths.SetRoot(Path.GetFullPath(bepInExRoot));
            HostWorld.Build();
            HostSession session = new HostSession();
            Chainloader.PluginInfos.Clear();
            foreach (Type type in PluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                GameObject holder = new GameObject(metadata.Name);
                session._pluginObjects.Add(holder);
                holder.AddComponent(type);
            }

            session.Plugin = session._pluginObjects[session._pluginObjects.Count - 1].GetComponent<CyriVexPlugin>();
            GUIManager.RaiseCustomGUIAvailable();
            session.Frames(1);
            return session;
        }

        /// <summary>
        /// Runs one input line; false once the line asks to quit. A mistyped line (an unknown entry or
        /// key, a value or number that doesn't parse) is reported and the session goes on.
        /// </summary>
        internal bool Execute(string line)
        {
            try
            {
                return Run(line);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            {
                System.Console.WriteLine($"Bad host line: {line.Trim()} ({e.Message})");
                return true;
            }
        }

        private bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                return true;
            }

            if (!line.StartsWith(":", StringComparison.Ordinal))
            {
                Console.instance.TryRunCommand(line, false, false);
                Frames(1);
                return true;
            }

            string[] parts = line.Substring(1).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "frames":
                    Frames(int.Parse(argument, CultureInfo.InvariantCulture));
                    return true;
                case "aim":
                    float[] xyz = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    HostWorld.Aim(new Vector3(xyz[0], xyz[1], xyz[2]));
                    break;
                case "key":
                    KeyCode[] keys = argument.Split('+').Select(ParseKey).ToArray();
                    Array.ForEach(keys, k => Input.SetKey(k, true));
                    Frames(1);
                    Array.ForEach(keys, k => Input.SetKey(k, false));
                    break;
                case "hold":
                    Input.SetKey(ParseKey(argument), true);
                    break;
                case "release":
                    Input.SetKey(ParseKey(argument), false);
                    break;
                case "wheel":
                    Input.SetScrollDelta(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "click":
                    Click(argument);
                    break;
                case "set":
                    Set(argument);
                    break;
                case "world":
                    PrintWorld();
                    return true;
                case "hud":
                    PrintHud();
                    return true;
                default:
                    System.Console.WriteLine("Unknown host line: " + line);
                    return true;
            }

            Frames(1);
            return true;
        }

        /// <summary>Runs frames, printing the HUD labels whenever they change.</summary>
        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
                string hud = string.Join("\n", GUI.FrameTexts);
                if (hud != _lastHud)
                {
                    _lastHud = hud;
                    foreach (string text in GUI.FrameTexts)
                    {
                        System.Console.WriteLine("[HUD] " + text);
                    }
                }
            }
        }

        /// <summary>Destroys the plugins (their OnDestroy runs at the end of the frame).</summary>
        internal void Shutdown()
        {
            foreach (GameObject holder in _pluginObjects)
            {
                Object.Destroy(holder);
            }

            EngineLoop.RunFrame();
        }

        private static KeyCode ParseKey(string name)
        {
            return (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
        }

        private static void Click(string label)
        {
            // "TEXT#N" clicks the Nth such button, for panels whose rows share a label such as "+".
            int skip = 0;
            int hash = label.LastIndexOf('#');
            if (hash > 0 && int.TryParse(label.Substring(hash + 1), out int nth))
            {
                label = label.Substring(0, hash);
                skip = nth - 1;
            }

            foreach (Button button in Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
            {
                Text text = button.GetComponentInChildren<Text>();
                if (text && text.text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 && skip-- == 0)
                {
                    System.Console.WriteLine("[Click] " + text.text);
                    button.onClick.Invoke();
                    return;
                }
            }

            System.Console.WriteLine("No open button labelled " + label);
        }

        /// <summary>Sets a CyriVex config entry as a configuration manager would.</summary>
        private void Set(string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            int dot = parts[0].LastIndexOf('.');
            Plugin.Config[parts[0].Substring(0, dot), parts[0].Substring(dot + 1)].SetSerializedValue(parts.Length > 1 ? parts[1] : "");
        }

        private static void PrintWorld()
        {
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view.IsValid())
                {
                    Transform t = view.transform;
                    System.Console.WriteLine($"{Utils.GetPrefabName(view.gameObject)} {t.position.ToString("F2")} yaw {t.rotation.eulerAngles.y:F1} scale {t.localScale.ToString("F2")}");
                }
            }
        }

        /// <summary>What is on screen: HUD labels, the piece card, messages and open panels.</summary>
        private static void PrintHud()
        {
            foreach (string text in GUI.FrameTexts)
            {
                System.Console.WriteLine("[HUD] " + text);
            }

            if (Hud.instance && Hud.instance.m_pieceInfo.Length > 0)
            {
                System.Console.WriteLine("[Piece] " + Hud.instance.m_pieceInfo);
            }

            foreach (string message in MessageHud.s_shown)
            {
                System.Console.WriteLine(message);
            }

            // Drawn world lines (box edges, corner crosses, highlights), counted per name and colour.
            foreach (IGrouping<string, LineRenderer> group in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
                .Where(l => l.enabled)
                .GroupBy(l => $"{l.name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd('_')} ({l.startColor.r:F2}, {l.startColor.g:F2}, {l.startColor.b:F2})"))
            {
                System.Console.WriteLine($"[Line] {group.Key} x{group.Count()}");
            }

            if (GUIManager.CustomGUIFront && GUIManager.CustomGUIFront.activeInHierarchy)
            {
                foreach (Text text in GUIManager.CustomGUIFront.GetComponentsInChildren<Text>())
                {
                    System.Console.WriteLine((text.GetComponentInParent<Button>() ? "[Button] " : "[Panel] ") + text.text);
                }
            }
        }
    }
}
