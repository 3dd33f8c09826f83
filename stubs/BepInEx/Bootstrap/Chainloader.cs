// Stand-in for BepInEx 5's Chainloader: the registry of loaded plugins.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The host plays the loader: it adds a PluginInfo per plugin, keyed by GUID, as it loads them.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
