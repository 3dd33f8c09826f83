/*
 * Checks at startup whether the two integrations are present and writes one info log line for
 * each. A found integration is logged with its version and description; a missing one is logged
 * with the features that will be lost. Both checks run before any logging, and only the log
 * records the result.
 */
using Jotunn.Utils;
using CyriVex.Integration;

namespace CyriVex.Core
{
    internal static class DependencyDetector
    {
        internal static void Run()
        {
            bool ifOk = InfinityHammerBridge.TryDetect(out string ifVer, out string ifDesc);
            bool weOk = WorldEditBridge.TryDetect(out string weVer, out string weDesc);

            if (ifOk)
                CyriVexPlugin.ModLogger.LogInfo($"Infinity Hammer detected ({ifVer} {ifDesc}).");
            else
                CyriVexPlugin.ModLogger.LogInfo("Infinity Hammer not detected. It is a required dependency; CyriVex tools will not appear.");

            if (weOk)
                CyriVexPlugin.ModLogger.LogInfo($"World Edit Commands detected ({weVer} {weDesc}).");
            else
                CyriVexPlugin.ModLogger.LogInfo($"World Edit Commands not detected. It is a package dependency; undo for Line Tool placements and Precision Select removals will be unavailable.");
        }
    }
}
