// Stand-in for BepInEx 5's PluginInfo: one loaded plugin's metadata and live instance.
namespace BepInEx
{
    /// <summary>
    /// Settable so the host (which plays the chainloader) can build and register it.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public override string ToString()
        {
            return Metadata?.Name + " " + Metadata?.Version;
        }
    }
}
