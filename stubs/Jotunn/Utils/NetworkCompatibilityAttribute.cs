// Stand-in for Jotunn's NetworkCompatibility attribute and its enums (only the values plugins here use).
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced
    }

    public enum VersionStrictness
    {
        None
    }

    /// <summary>
    /// Declares how strictly a plugin must match between client and server; there is no server here,
    /// so it is only declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}
