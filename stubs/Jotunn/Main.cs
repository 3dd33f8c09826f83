// Stand-in for Jotunn's Main: the library's GUID (plugins name it in [BepInDependency]) and its log source.
using BepInEx.Logging;

namespace Jotunn
{
    /// <summary>
    /// Holds what dependants name; the real Main is the Jotunn plugin itself.
    /// </summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");
    }
}
