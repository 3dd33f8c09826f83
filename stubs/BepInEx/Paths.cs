// Stand-in for BepInEx 5's Paths: the BepInEx folder and its config folder, rooted where the host says.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// The root is chosen by the host (Paths.SetRoot) because there is no game folder here.
    /// </summary>
    public static class Paths
    {
        private static string _root;

        /// <summary>
        /// Throws until the host has called SetRoot, so files never land in an unintended folder.
        /// </summary>
        public static string BepInExRootPath
        {
            get { return _root ?? throw new InvalidOperationException("Paths.SetRoot has not been called by the host."); }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(BepInExRootPath, "config"); }
        }

        /// <summary>
        /// Host API: sets the BepInEx root folder (config files go to ROOT/config, created here).
        /// </summary>
        public static void SetRoot(string bepInExRoot)
        {
            _root = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
