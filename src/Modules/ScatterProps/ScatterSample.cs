using UnityEngine;

namespace CyriVex.Modules.ScatterProps
{
    /// <summary>
    /// One resolved palette entry: the prefab name, the scale captured with it and its
    /// selection weight.
    /// </summary>
    internal readonly struct ScatterSample
    {
        internal readonly string Prefab;
        internal readonly Vector3 Scale;
        /// <summary>
        /// Relative selection chance. EnsurePlan passes these to the layout in palette order.
        /// </summary>
        internal readonly float Weight;

        /// <summary>
        /// With the default weight of 1, all entries are equally likely.
        /// </summary>
        internal ScatterSample(string prefab, Vector3 scale, float weight = 1f)
        {
            Prefab = prefab;
            Scale = scale;
            Weight = weight;
        }
    }
}
