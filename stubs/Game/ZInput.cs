// Stand-in for the game's ZInput: named buttons (the game's and those mods add) mapped to keys, read from
// UnityEngine.Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Game input by button name, so bindings live in one place.
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["BuildMenu"] = KeyCode.Mouse1,
        ["Remove"] = KeyCode.Mouse2,
        ["Use"] = KeyCode.E,
        ["TabLeft"] = KeyCode.Q,
        ["TabRight"] = KeyCode.E,
    };

    /// <summary>
    /// Binds (or rebinds) a button name to a key; mods register their buttons this way.
    /// </summary>
    public static void AddButton(string name, KeyCode key)
    {
        s_buttons[name] = key;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    public static bool GetButton(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetMouseButtonDown(button);
    }

    public static bool GetMouseButton(int button)
    {
        return Input.GetMouseButton(button);
    }
}
