// Stand-in for Jotunn's ButtonConfig: a named input button (key or axis) with a key-hint text.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Plain data; InputManager.AddButton rewrites Name to its owner-qualified form.
    /// </summary>
    public class ButtonConfig
    {
        public string Name { get; set; }

        public KeyCode Key { get; set; }

        public string Axis { get; set; }

        public bool BlockOtherInputs { get; set; }

        public string Hint { get; set; }
    }
}
