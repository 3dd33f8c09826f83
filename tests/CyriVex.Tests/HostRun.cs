using System;
using System.IO;
using System.Reflection;
using CyriVex.Modules.PieceRepeater;
using CyriVex.Host;
using Xunit;

// The engine, the game and the plugin keep static state, as the real ones do: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriVex.Tests
{
    /// <summary>
    /// Starts the host's world and plugins in a fresh BepInEx root, as the README's command does, and
    /// captures what they print, so a test reads the same output a user would.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _previous = System.Console.Out;

        /// <param name="prepare">Writes files under the new root before the plugins load.</param>
        internal HostRun(Action<string> prepare = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "cyrivex-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            prepare?.Invoke(Root);
            // The game loads the plugin once per process, so its "catalog built" flag and its diagnostics log
            // path would stay set from an earlier run in this test process; each run starts as a new process does.
            typeof(PrefabPlacementMetadata).GetField("_catalogInitialized", Private).SetValue(null, false);
            typeof(PrefabPlacementMetadata).GetField("_nextCatalogAttempt", Private).SetValue(null, 0f);
            typeof(PieceRepeaterDiagnostics).GetField("_path", Private).SetValue(null, null);
            System.Console.SetOut(_out);
            Session = HostSession.Start(Root);
        }

        internal string Root { get; }

        internal string ConfigDir => Path.Combine(Root, "config");

        internal HostSession Session { get; }

        /// <summary>Everything printed since the start.</summary>
        internal string Output => _out.ToString();

        /// <summary>Runs host lines and returns what they printed.</summary>
        internal string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Session.Execute(line);
            }

            return _out.ToString().Substring(start);
        }

        public void Dispose()
        {
            Session.Shutdown();
            System.Console.SetOut(_previous);
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
