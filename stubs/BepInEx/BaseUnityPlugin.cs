// Stand-in for BepInEx 5's BaseUnityPlugin: the plugin base that gives each plugin its Config, Logger and Info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Fills Config, Logger and Info from the subclass's [BepInPlugin] when Unity creates the
    /// component, so they are ready before Awake as in BepInEx.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Reuses the PluginInfo the host registered under the GUID (claiming its empty Instance), or
        /// builds one when the plugin is created outside the host's loader.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata };
            }

            if (info.Instance == null)
            {
                info.Instance = this;
            }

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
