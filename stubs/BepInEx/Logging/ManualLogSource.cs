// Stand-in for BepInEx 5's ManualLogSource: writes "[Level  :Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes straight to standard output because the host's console is the only log listener.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Pads the level to 7 characters as BepInEx's console does.
        /// </summary>
        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
