// Stand-in for the game's text input surfaces: Terminal (the shared console command table and runner),
// Console (output goes to standard output), Chat and TextInput.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Base of the console and the chat: runs typed lines against the commands registered by anyone.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True while the player is typing here, which takes the keyboard from the game.
    /// </summary>
    public bool m_focused;

    /// <summary>
    /// A typed line split at spaces; Args[0] is the command word.
    /// </summary>
    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ');
            Context = context;
        }

        public string[] Args { get; }

        public string FullLine { get; }

        public Terminal Context { get; }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    /// <summary>
    /// Creating a command registers it under its name (a later one with the same name replaces it).
    /// </summary>
    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    /// <summary>
    /// Runs the line's command; an unknown one is reported unless silentFail, and log echoes the line.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool log = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (log)
        {
            AddString(text);
        }

        string name = text.Split(' ')[0];
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + name);
            }
            return;
        }

        try
        {
            command.RunAction(new ConsoleEventArgs(text, this));
        }
        catch (Exception e)
        {
            AddString("Command '" + name + "' failed: " + e);
        }
    }

    public void AddString(string text)
    {
        System.Console.Out.WriteLine(text);
    }
}

/// <summary>
/// The game's console (F5); the host types its lines into it.
/// </summary>
public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance && instance.m_focused;
    }
}

/// <summary>
/// The chat window; it runs commands too.
/// </summary>
public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_focused;
    }
}

/// <summary>
/// The game's text entry dialog (signs, names).
/// </summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance && instance.m_visible;
    }
}
