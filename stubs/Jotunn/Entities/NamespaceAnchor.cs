// Stand-in for Jotunn's Entities namespace: nothing from it is used, but `using Jotunn.Entities;` needs it to exist.
namespace Jotunn.Entities
{
    /// <summary>
    /// The namespace must exist for `using Jotunn.Entities;`; this placeholder is its only type.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}
