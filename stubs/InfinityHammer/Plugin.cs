// Stand-in for the Infinity Hammer plugin: its BepInEx identity, its config entries (Configuration) and the
// per-frame upkeep of the hammer selection.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace InfinityHammer
{
    /// <summary>
    /// Registers the `tool` command; each frame drops a selection the player has moved away from and lets the
    /// shape key cycle the selected tool's shape.
    /// </summary>
    [BepInPlugin("infinity_hammer", "Infinity Hammer", "1.80.0")]
    public class InfinityHammerPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Configuration.Init(Config);
            new Terminal.ConsoleCommand("tool", "[name] - Selects a tool from the tool files.", args => Tools.Select(args.Context, args.FullLine));
        }

        private void Update()
        {
            Selection.Validate();
            KeyboardShortcut shape = Configuration.shapeKey.Value;
            if (Configuration.configEnabled.Value && Selection.Get() is ToolSelection selected && shape.MainKey != KeyCode.None &&
                Input.GetKeyDown(shape.MainKey) && shape.Modifiers.All(Input.GetKey))
            {
                selected.Tool.CycleShape();
            }
        }
    }

    /// <summary>
    /// The plugin's settings that other mods switch off for a while.
    /// </summary>
    public static class Configuration
    {
        public static ConfigEntry<bool> configEnabled;
        public static ConfigEntry<KeyboardShortcut> shapeKey;

        internal static void Init(ConfigFile config)
        {
            configEnabled = config.Bind("1. General", "Enabled", true, "Whether the hammer's own placement behaviour is active.");
            shapeKey = config.Bind("3. Binds", "Shape", new KeyboardShortcut(KeyCode.Q), "Cycles the selected tool's shape.");
        }
    }
}
