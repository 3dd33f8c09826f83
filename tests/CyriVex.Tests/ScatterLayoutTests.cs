/*
 * Checks ScatterLayout with one fixed option set. Equal options must give equal keys and identical
 * slots, and the generated slots must respect the count, radius, spacing, weight and scale limits.
 * Orientation is then checked for pure yaw with no tilt limit, and for tilt toward a surface
 * normal capped at the limit.
 */
using CyriVex.Modules.ScatterProps;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    public class ScatterLayoutTests
    {
        /// <summary>
        /// The scale bounds are given reversed and the middle weight is zero, so both cases are
        /// exercised.
        /// </summary>
        private static ScatterLayoutOptions Options() => new ScatterLayoutOptions
        {
            Count = 60,
            Seed = 1234,
            Weights = new[] { 1f, 0f, 2f },
            MinSpacing = 1.5f,
            Radius = 5f,
            ScaleMin = 1.2f,
            ScaleMax = 0.8f
        };

        [Fact]
        public void EqualOptionsGiveEqualSlots()
        {
            ScatterSlot[] first = ScatterLayout.Generate(Options());
            ScatterSlot[] second = ScatterLayout.Generate(Options());

            Assert.Equal(Options().Key(), Options().Key());
            Assert.Equal(first.Length, second.Length);
            for (int i = 0; i < first.Length; i++)
            {
                Assert.Equal(first[i].SampleIndex, second[i].SampleIndex);
                Assert.Equal(first[i].YawDegrees, second[i].YawDegrees);
                Assert.Equal(first[i].ScaleFactor, second[i].ScaleFactor);
                Assert.Equal(ScatterLayout.ToWorld(first[i], Vector3.zero, 5f), ScatterLayout.ToWorld(second[i], Vector3.zero, 5f));
            }
        }

        [Fact]
        public void SlotsKeepCountSpacingWeightsAndScale()
        {
            ScatterSlot[] slots = ScatterLayout.Generate(Options());

            // Sixty slots 1.5 m apart do not fit in a 5 m disc, so fewer than requested come back.
            Assert.InRange(slots.Length, 1, 59);
            for (int i = 0; i < slots.Length; i++)
            {
                Vector3 a = ScatterLayout.ToWorld(slots[i], Vector3.zero, 5f);
                Assert.True(a.magnitude <= 5.0001f);
                // Index 1 has weight 0 and is never chosen.
                Assert.NotEqual(1, slots[i].SampleIndex);
                // Even with the bounds reversed, scales stay between 0.8 and 1.2.
                Assert.InRange(slots[i].ScaleFactor, 0.8f, 1.2f);
                for (int j = i + 1; j < slots.Length; j++)
                {
                    Assert.True(Vector3.Distance(a, ScatterLayout.ToWorld(slots[j], Vector3.zero, 5f)) >= 1.5f);
                }
            }
        }

        [Fact]
        public void OrientationIsPureYawWithoutTilt()
        {
            Quaternion rotation = ScatterLayout.Orientation(30f, new Vector3(0.5f, 1f, 0f), 0f);

            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), rotation) < 0.01f);
        }

        [Fact]
        public void OrientationTiltsTowardTheNormalByAtMostTheLimit()
        {
            // The normal (1, 1, 0) is 45° off vertical, so a 20° limit stops the tilt at 20°,
            // leaning toward +x with no z part.
            Vector3 up = ScatterLayout.Orientation(30f, new Vector3(1f, 1f, 0f), 20f) * Vector3.up;

            Assert.InRange(Vector3.Angle(Vector3.up, up), 19.9f, 20.1f);
            Assert.True(up.x > 0f && Mathf.Abs(up.z) < 1e-4f);
        }
    }
}
