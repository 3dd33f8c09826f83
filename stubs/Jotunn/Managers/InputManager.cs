// Stand-in for Jotunn's InputManager: registers plugin buttons with the game's ZInput.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>
    /// Buttons are qualified by the owning mod's GUID so two mods can use the same name.
    /// </summary>
    public class InputManager
    {
        private static InputManager _instance;
        private readonly HashSet<string> _buttons = new HashSet<string>();

        public static InputManager Instance
        {
            get { return _instance ?? (_instance = new InputManager()); }
        }

        /// <summary>
        /// Renames the button to "Name!modGuid" and registers it with ZInput; a name already
        /// registered (say, by an earlier instance of the plugin) only logs a warning and keeps Name.
        /// </summary>
        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            string name = buttonConfig.Name + "!" + modGuid;
            if (!_buttons.Add(name))
            {
                Main.Logger.LogWarning("Button " + name + " already added");
                return;
            }

            buttonConfig.Name = name;
            ZInput.AddButton(name, buttonConfig.Key);
        }
    }
}
