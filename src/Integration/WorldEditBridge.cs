/*
 * Looks for the World Edit Commands plugin among loaded BepInEx plugins and provides position
 * hooks that return their input unchanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CyriVex.Integration
{
    internal static class WorldEditBridge
    {
        internal const string WorldEditCommandsGuid = "world_edit_commands";

        /// <summary>
        /// Scans Chainloader.PluginInfos and returns the first plugin whose GUID or display name
        /// matches, ignoring case. On no match or an exception, both outs stay null and the result
        /// is false.
        /// </summary>
        internal static bool TryDetect(out string? guid, out string? version)
        {
            guid = null;
            version = null;
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kvp in Chainloader.PluginInfos)
                {
                    BepInEx.PluginInfo info = kvp.Value;
                    if (info?.Metadata == null)
                        continue;

                    string pluginGuid = info.Metadata.GUID ?? string.Empty;
                    string name = info.Metadata.Name ?? string.Empty;
                    if (!IsWorldEditCommands(pluginGuid, name))
                        continue;

                    guid = pluginGuid;
                    // Once a match is found, a missing version gives an empty string rather than
                    // null.
                    version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : string.Empty;
                    return true;
                }
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("World Edit Commands detect failed: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Pass-through: returns the given position unchanged.
        /// </summary>
        internal static Vector3 GetCanonicalWorldPosition(Vector3 zdoOrWorldPosition)
        {
            return zdoOrWorldPosition;
        }

        /// <summary>
        /// Same identity mapping as the Vector3 overload, applied one component at a time.
        /// </summary>
        internal static void GetCanonicalWorldPosition(float worldX, float worldY, float worldZ,
            out float x, out float y, out float z)
        {
            x = worldX;
            y = worldY;
            z = worldZ;
        }

        private static bool IsWorldEditCommands(string pluginGuid, string name)
        {
            return string.Equals(pluginGuid, WorldEditCommandsGuid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "World Edit Commands", StringComparison.OrdinalIgnoreCase);
        }
    }
}
