/*
 * Runs sonic_force_grow through a HostRun on the host's starting scene. The tests check the
 * TopLeft summary message and the object listing printed by :world, along with the state of the
 * character that hatches. The tests cover plants within the radius maturing, argument parsing and
 * clamping, and the skip and failure counts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    /// <summary>
    /// Job J24: `sonic_force_grow x,z [radius=m]` matures healthy plants and hatches single eggs in a radius.
    /// </summary>
    public class ForceGrowTests
    {
        [Fact]
        public void PlantsInRadiusGrowAndEggHatchesTameAtItsQuality()
        {
            using var run = new HostRun();

            // The centre -4,-10 with radius 3 reaches plants at x -5 and -3 on z -10, each 1 m
            // away. The sapling at z -25 is 15 m off and stays a sapling.
            string output = run.Run("sonic_force_grow -4,-10 radius=3", ":world");

            Assert.Contains("[Message TopLeft] Force Grow: matured 2 plant(s), hatched 1 egg(s).", output);
            Assert.Contains("Birch (-5.00, 0.00, -10.00)", output);
            Assert.Contains("Birch (-3.00, 0.00, -10.00)", output);
            Assert.Contains("Sapling (-5.00, 0.00, -25.00)", output);
            Assert.DoesNotContain("Sapling (-5.00, 0.00, -10.00)", output);
            Assert.DoesNotContain("ChickenEgg", output);
            // The only non-player character in the scene is the hatched chicken.
            Character chicken = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => !(c is Player));
            // The chicken stands where the egg lay, at -4, 0, -11, the position the egg is listed
            // at in the stacked-egg test.
            Assert.Equal(new Vector3(-4f, 0f, -11f), chicken.transform.position);
            Assert.True(chicken.IsTamed());
            Assert.Equal(2, chicken.m_level);
        }

        /// <summary>
        /// The centre must be "x,z"; the first radius= that parses wins, else ForceGrow.InitialRadius; the
        /// radius is clamped to 0.25-50.
        /// </summary>
        [Theory]
        [InlineData(null, "sonic_force_grow", " could not read the Hoe area")]
        [InlineData(null, "sonic_force_grow x", " could not read the Hoe area")]
        [InlineData(null, "sonic_force_grow -4,-10,0 radius=3", " could not read the Hoe area")]
        [InlineData(":set ForceGrow.InitialRadius 20", "sonic_force_grow -4,-10", ": matured 3 plant(s), hatched 1 egg(s).")]
        [InlineData(null, "sonic_force_grow -4,-10 radius=abc radius=20 radius=1", ": matured 3 plant(s), hatched 1 egg(s).")]
        [InlineData(null, "sonic_force_grow -5.2,-10 radius=0.1", ": matured 1 plant(s), hatched 0 egg(s).")]
        [InlineData(null, "sonic_force_grow 0,-60 radius=80", ": matured 1 plant(s), hatched 1 egg(s).")]
        public void CentreAndRadiusAreReadFromArguments(string? setup, string command, string expected)
        {
            using var run = new HostRun();
            if (setup != null)
            {
                run.Run(setup);
            }

            // Examples: radius=abc is skipped and radius=20 beats the later radius=1, giving 3
            // plants. radius=0.1 is raised to 0.25, which still reaches the plant 0.2 m from -5.2.
            // radius=80 is cut to 50.
            Assert.Contains("[Message TopLeft] Force Grow" + expected, run.Run(command));
        }

        [Fact]
        public void StackedEggIsSkippedAndRoofedPlantFailsGrowth()
        {
            using var run = new HostRun();
            // The single egg's stack is set to 2, so it counts as stacked and does not hatch.
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(i => i.GetComponent<EggGrow>()).m_itemData.m_stack = 2;
            // A floor 3 m above the sapling at -5,-10 roofs it, so its growth check fails and it
            // stays a sapling.
            Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(-5f, 3f, -10f), Quaternion.identity);

            string output = run.Run("sonic_force_grow -4,-10 radius=3", ":world");

            Assert.Contains("Force Grow: matured 1 plant(s), hatched 0 egg(s); 1 failed growth conditions; 1 stacked egg(s) skipped.", output);
            Assert.Contains("Sapling (-5.00, 0.00, -10.00)", output);
            Assert.Contains("Birch (-3.00, 0.00, -10.00)", output);
            Assert.Contains("ChickenEgg (-4.00, 0.00, -11.00)", output);
        }
    }
}
