using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CyriVex.Modules.ScatterProps
{
    /// <summary>Inputs of one scatter layout; equal options always give the same slots.</summary>
    internal struct ScatterLayoutOptions
    {
        /// <summary>Upper bound shared by all palette entries, not a count per type.</summary>
        internal int Count;
        internal int Seed;
        /// <summary>Relative chance per palette entry, in palette order; 0 is never picked.</summary>
        internal float[] Weights;
        /// <summary>Metres; closer positions are rejected, so a crowded disc gets fewer props.</summary>
        internal float MinSpacing;
        internal float Radius;
        internal float ScaleMin;
        internal float ScaleMax;

        /// <summary>
        /// Equal keys mean Generate would give equal slots, so the preview regenerates only on a
        /// key change. Round-trip invariant formatting makes any change, however small, visible.
        /// </summary>
        internal string Key()
        {
            var key = new StringBuilder();
            key.Append(Count).Append('|').Append(Seed);
            foreach (float value in new[] { MinSpacing, Radius, ScaleMin, ScaleMax })
            {
                key.Append('|').Append(value.ToString("R", CultureInfo.InvariantCulture));
            }

            key.Append("|w");
            foreach (float weight in Weights ?? Array.Empty<float>())
            {
                key.Append(':').Append(weight.ToString("R", CultureInfo.InvariantCulture));
            }

            return key.ToString();
        }
    }

    /// <summary>One generated prop slot: a unit-disc offset, so ToWorld can scale it by the radius.</summary>
    internal struct ScatterSlot
    {
        internal Vector2 Offset;
        internal int SampleIndex;
        internal float YawDegrees;
        internal float ScaleFactor;
    }

    /// <summary>A slot resolved against the ground; preview and spawn use the same plan.</summary>
    internal readonly struct PlannedScatterObject
    {
        internal readonly int SampleIndex;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        /// <summary>Multiplies the sample's captured scale.</summary>
        internal readonly float ScaleFactor;

        internal PlannedScatterObject(int sampleIndex, Vector3 position, Quaternion rotation, float scaleFactor)
        {
            SampleIndex = sampleIndex;
            Position = position;
            Rotation = rotation;
            ScaleFactor = scaleFactor;
        }
    }

    /// <summary>
    /// Seeded scatter layout. The layout depends only on its options, so the click spawns exactly
    /// what the preview showed until the seed is rerolled.
    /// </summary>
    internal static class ScatterLayout
    {
        /// <summary>Position tries per requested prop before a crowded disc gives up.</summary>
        private const int AttemptsPerSlot = 30;

        /// <summary>
        /// Uniform positions in the disc, each at least MinSpacing from the others, with a
        /// weighted sample pick, a random heading and a scale in [ScaleMin, ScaleMax]. No
        /// positive weight gives no slots.
        /// </summary>
        internal static ScatterSlot[] Generate(ScatterLayoutOptions options)
        {
            float[] weights = options.Weights ?? Array.Empty<float>();
            double total = 0d;
            foreach (float weight in weights)
            {
                total += weight > 0f ? weight : 0f;
            }

            if (options.Count <= 0 || total <= 0d)
            {
                return Array.Empty<ScatterSlot>();
            }

            var random = new System.Random(options.Seed);
            var slots = new System.Collections.Generic.List<ScatterSlot>(options.Count);
            float radius = Math.Max(0f, options.Radius);
            float scaleLow = Math.Min(options.ScaleMin, options.ScaleMax);
            float scaleHigh = Math.Max(options.ScaleMin, options.ScaleMax);
            for (int attempt = 0; attempt < options.Count * AttemptsPerSlot && slots.Count < options.Count; attempt++)
            {
                // The square root keeps the density uniform over the disc's area.
                double distance = Math.Sqrt(random.NextDouble());
                double angle = random.NextDouble() * 2d * Math.PI;
                var offset = new Vector2((float)(Math.Sin(angle) * distance), (float)(Math.Cos(angle) * distance));
                if (!HasRoom(slots, offset, radius, options.MinSpacing))
                {
                    continue;
                }

                slots.Add(new ScatterSlot
                {
                    Offset = offset,
                    SampleIndex = PickWeighted(weights, random.NextDouble() * total),
                    YawDegrees = (float)(random.NextDouble() * 360d),
                    ScaleFactor = scaleLow + (float)random.NextDouble() * (scaleHigh - scaleLow)
                });
            }

            return slots.ToArray();
        }

        /// <summary>The ground height is left at the centre's; the caller probes the floor.</summary>
        internal static Vector3 ToWorld(ScatterSlot slot, Vector3 center, float radius)
        {
            return new Vector3(center.x + (slot.Offset.x * radius), center.y, center.z + (slot.Offset.y * radius));
        }

        /// <summary>
        /// Tilts up toward groundNormal by at most maxTiltDegrees, then applies the heading about
        /// the tilted up. A tilt of 0 (or a level normal) gives pure yaw.
        /// </summary>
        internal static Quaternion Orientation(float yawDegrees, Vector3 groundNormal, float maxTiltDegrees)
        {
            Quaternion yaw = Quaternion.Euler(0f, yawDegrees, 0f);
            float horizontal = new Vector2(groundNormal.x, groundNormal.z).magnitude;
            if (maxTiltDegrees <= 0f || horizontal < 1e-5f)
            {
                return yaw;
            }

            float tilt = Mathf.Min(Mathf.Atan2(horizontal, groundNormal.y), maxTiltDegrees * Mathf.Deg2Rad);
            // Axis up × (normal.x, 0, normal.z) turns up toward the normal; built by hand as a
            // half-angle quaternion, like the yaw in PieceRepeaterPathMath.
            float s = Mathf.Sin(tilt * 0.5f) / horizontal;
            Quaternion lean = new Quaternion(groundNormal.z * s, 0f, -groundNormal.x * s, Mathf.Cos(tilt * 0.5f));
            return lean * yaw;
        }

        private static bool HasRoom(System.Collections.Generic.List<ScatterSlot> slots, Vector2 offset, float radius, float minSpacing)
        {
            if (minSpacing <= 0f)
            {
                return true;
            }

            foreach (ScatterSlot slot in slots)
            {
                float dx = (slot.Offset.x - offset.x) * radius;
                float dz = (slot.Offset.y - offset.y) * radius;
                if ((dx * dx) + (dz * dz) < minSpacing * minSpacing)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Walks the positive weights in palette order; roll is in [0, total).</summary>
        private static int PickWeighted(float[] weights, double roll)
        {
            int last = -1;
            for (int i = 0; i < weights.Length; i++)
            {
                if (!(weights[i] > 0f))
                {
                    continue;
                }

                last = i;
                roll -= weights[i];
                if (roll < 0d)
                {
                    return i;
                }
            }

            return last;
        }
    }
}
