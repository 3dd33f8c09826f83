// Stand-in for the World Edit Commands plugin: its BepInEx identity, which other mods detect it by.
using BepInEx;

namespace WorldEditCommands
{
    /// <summary>
    /// Loaded by the host like any plugin; the undo bookkeeping lives in UndoHelper.
    /// </summary>
    [BepInPlugin("world_edit_commands", "World Edit Commands", "1.72.0")]
    public class WorldEditCommandsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Undo history belongs to one game session, so a new load starts it empty.
        /// </summary>
        private void Awake()
        {
            UndoHelper.Reset();
        }
    }
}
