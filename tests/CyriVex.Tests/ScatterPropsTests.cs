/*
 * Drives the Scatter Props tool through a HostRun, which takes host control lines (those starting
 * with a colon, such as :aim, :key, :set and :frames) and console commands, and returns what they
 * printed. Each test starts from Start, then samples, weights and places props, and checks both
 * the printed messages and the networked objects that appeared. PlaceAndCollect compares the live
 * ZNetView set before and after one line, so only that line's spawns are judged. Ghosts reads the
 * preview's ghost positions so they can be matched against what a place commits. Every test
 * disposes its run with using.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriVex.Tests
{
    /// <summary>
    /// Scatter Props (jobs J22, J23) as the host drives it: the sample palette, the placed scatter and the
    /// rules they rest on. The palette is static, as in the game, so every run starts by clearing it.
    /// </summary>
    public class ScatterPropsTests
    {
        /// <summary>
        /// Every test begins here, and the caller owns the returned run. The clear runs first so
        /// samples left by an earlier test cannot leak in, and choosing the tool routes mouse, key
        /// and wheel input to Scatter Props.
        /// </summary>
        private static HostRun Start()
        {
            HostRun run = new HostRun();
            run.Run("sonic_scatter clear", "tool Scatter Props");
            return run;
        }

        /// <summary>Live networked objects by prefab and pose, to tell what a command spawned.</summary>
        private static List<Transform> Live() =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid()).Select(v => v.transform).ToList();

        /// <summary>
        /// Except compares Transform references, so objects that existed before the line are
        /// dropped and only new ones are returned. Objects the line destroys do not show up at all.
        /// </summary>
        private static List<Transform> PlaceAndCollect(HostRun run, string line, out string printed)
        {
            List<Transform> before = Live();
            printed = run.Run(line);
            return Live().Except(before).ToList();
        }

        [Fact]
        public void MiddleClickBuildsPaletteShiftClearsAndAltWheelSavesCount()
        {
            using HostRun run = Start();

            // Middle click toggles the aimed prop in the palette. Rock goes in as 1/8 and Bush as
            // 2/8 against the default limit of 8, and a second click on Rock takes it out again.
            Assert.Contains("[Message Center] Sampled Rock (1/8)", run.Run(":aim 10 0.5 -5", ":key Mouse2"));
            Assert.Contains("[Message Center] Sampled Bush (2/8)", run.Run(":aim 12 0.5 -5", ":key Mouse2"));
            Assert.Contains("[Message Center] Removed Rock (1/8)", run.Run(":aim 10 0.5 -5", ":key Mouse2"));
            // Sampling leaves the world untouched, so the Rock is still standing where it was
            // aimed at.
            Assert.Contains("Rock (10.00, 0.00, -5.00)", run.Run(":world"));
            // With Rock removed, only Bush remains, at the default weight of 1.
            Assert.Contains("Scatter weights: Bush=1.", run.Run("sonic_scatter weight"));
            // Shift with middle click empties the whole palette in one step.
            Assert.Contains("Scatter sample list cleared.", run.Run(":key LeftShift+Mouse2"));
            Assert.Contains("has no samples", run.Run("sonic_scatter weight"));

            // Holding Alt turns the wheel into the amount control. Two notches end at 21 per
            // click, and both the chat line and the status line report it.
            string wheel = run.Run(":hold LeftAlt", ":wheel 2", ":release LeftAlt");
            Assert.Contains("Scatter amount: 21 per click.", wheel);
            Assert.Contains("Amount per click: 21", wheel);
            // The new amount is written to the plugin's config file, so it outlasts the run.
            string cfg = File.ReadAllText(Path.Combine(run.ConfigDir, "com.jalvevel.valheim.cyrivex.cfg"));
            Assert.Contains("ObjectsPerClick = 21", cfg);
        }

        [Fact]
        public void PlaceCommitsThePreviewedGhostsAsOneUndoStepThenRerolls()
        {
            using HostRun run = Start();
            // Rock spawns take a random scale only when its prefab syncs initial scale, while Bush
            // keeps unit scale. The scale checks below depend on this.
            ZNetScene.instance.GetPrefab("Rock").GetComponent<ZNetView>().m_syncInitialScale = true;
            // Two frames give the preview time to lay out ghosts for the sampled props at the 1.2
            // m spacing.
            run.Run(":set ScatterProps.MinSpacing 1.2", "sonic_scatter sample Rock", "sonic_scatter sample Bush", ":aim 0 0 10", ":frames 2");
            // The ghost positions are captured before placing so they can be matched to the
            // spawned props afterwards.
            Vector3[] ghosts = Ghosts();
            Assert.NotEmpty(ghosts);

            // Places around x=0, z=10 with a radius of 3.
            List<Transform> spawned = PlaceAndCollect(run, "sonic_scatter place 0,10 radius=3", out string printed);

            // The whole click is recorded as a single undo step that removed nothing and spawned
            // every prop.
            Assert.Contains("Scattered " + spawned.Count + " prop(s); one undo reverts this click.", printed);
            Assert.Contains("Undo step 1: removed 0, spawned " + spawned.Count, printed);
            // There is one prop per ghost, none added and none dropped.
            Assert.Equal(ghosts.Length, spawned.Count);
            foreach (Transform prop in spawned)
            {
                // Each prop sits within 0.001 of a ghost, which shows place commits the previewed
                // positions rather than rolling new ones.
                Assert.Contains(ghosts, g => Vector3.Distance(g, prop.position) < 0.001f);
                // The check is horizontal only: the xz distance from (0, 10) must be within the
                // radius, plus a small tolerance.
                Assert.True(Vector2.Distance(new Vector2(prop.position.x, prop.position.z), new Vector2(0f, 10f)) <= 3.001f);
                // Every pair of props keeps at least MinSpacing between them.
                Assert.All(spawned.Where(o => o != prop), o => Assert.True(Vector3.Distance(o.position, prop.position) >= 1.2f));
                // Only a prefab that syncs its initial scale takes the configured 0.9-1.1 range.
                if (Utils.GetPrefabName(prop.gameObject) == "Rock")
                {
                    Assert.InRange(prop.localScale.x, 0.9f, 1.1f);
                }
                else
                {
                    Assert.Equal(Vector3.one, prop.localScale);
                }
            }
            // At least one Rock must actually be scaled, so the range check cannot pass merely
            // because every scale stayed at 1.
            Assert.Contains(spawned, p => Utils.GetPrefabName(p.gameObject) == "Rock" && p.localScale.x != 1f);

            // After one more frame the preview has re-rolled. Sorting by x keeps the order
            // returned by FindObjectsByType from affecting the comparison.
            run.Run(":frames 1");
            Assert.NotEqual(ghosts.OrderBy(g => g.x), Ghosts().OrderBy(g => g.x));
        }

        /// <summary>Where the preview shows its ghosts this frame.</summary>
        private static Vector3[] Ghosts() =>
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.name == "ScatterPropsGhost").Select(g => g.transform.position).ToArray();

        /// <summary>
        /// The cases cover a missing position, non-numbers, three components where only x,z are
        /// taken, NaN, an empty palette, and an unknown action. Each one prints its message and
        /// spawns nothing.
        /// </summary>
        [Theory]
        [InlineData("sonic_scatter place", "Scatter Props needs a target position.")]
        [InlineData("sonic_scatter place a,b", "Scatter Props received an invalid target position.")]
        [InlineData("sonic_scatter place 1,2,3", "Scatter Props received an invalid target position.")]
        [InlineData("sonic_scatter place NaN,2", "Scatter Props received an invalid target position.")]
        [InlineData("sonic_scatter place 5,5", "Sample props with MMB, or aim at a prop before clicking to scatter it.")]
        [InlineData("sonic_scatter frob", "Scatter Props: unknown action 'frob'.")]
        public void BadPlaceArgumentsAreReportedAndSpawnNothing(string line, string message)
        {
            using HostRun run = Start();
            // The aim is set first so the empty-palette case has an aim point, which gives the
            // sampling hint rather than a missing-target message.
            run.Run(":aim 0 5 10");

            List<Transform> spawned = PlaceAndCollect(run, line, out string printed);

            Assert.Contains(message, printed);
            Assert.Empty(spawned);
        }

        /// <summary>
        /// The first positive number among the radius tokens wins: in the second case -1 and abc
        /// are skipped, giving 2. With no radius token the radius is 3. Sixty props make it very
        /// likely that one lands near the edge, so for a radius of 2 the farthest prop must fall
        /// between 1.5 and 2.001.
        /// </summary>
        [Theory]
        [InlineData("radius=1.5", 1.5f)]
        [InlineData("radius=-1 radius=abc radius=2", 2f)]
        [InlineData("area", 3f)]
        public void RadiusIsTheFirstValidPositiveValueElseThree(string radius, float limit)
        {
            using HostRun run = Start();
            run.Run(":set ScatterProps.ObjectsPerClick 60", "sonic_scatter sample Rock");

            List<Transform> spawned = PlaceAndCollect(run, "sonic_scatter place 30,30 " + radius, out _);

            float farthest = spawned.Max(p => Vector2.Distance(new Vector2(p.position.x, p.position.z), new Vector2(30f, 30f)));
            Assert.InRange(farthest, limit * 0.75f, limit + 0.001f);
        }

        /// <summary>
        /// With an empty palette, place copies the prop under the aim (the Rock at 10, 0.5, -5) to
        /// the target at 30,30. It does not add that prop to the palette.
        /// </summary>
        [Fact]
        public void EmptyPaletteScattersTheAimedPropOnceWithoutSamplingIt()
        {
            using HostRun run = Start();
            run.Run(":aim 10 0.5 -5");

            List<Transform> spawned = PlaceAndCollect(run, "sonic_scatter place 30,30", out _);

            Assert.NotEmpty(spawned);
            Assert.All(spawned, p => Assert.Equal("Rock", Utils.GetPrefabName(p.gameObject)));
            Assert.Contains("has no samples", run.Run("sonic_scatter weight"));
        }

        /// <summary>
        /// A weight of 0 leaves only the other prop, and the lower-case name bush resolves to Bush.
        /// Refused lines (out of range, not a number, or not sampled) keep both defaults, so both
        /// prop types still appear.
        /// </summary>
        [Theory]
        [InlineData("sonic_scatter weight Rock 0", "Scatter weight for Rock set to 0.", "Bush")]
        [InlineData("sonic_scatter weight bush 0", "Scatter weight for Bush set to 0.", "Rock")]
        [InlineData("sonic_scatter weight Rock 101", "Weight must be a number from 0 to 100", null)]
        [InlineData("sonic_scatter weight Rock -1", "Weight must be a number from 0 to 100", null)]
        [InlineData("sonic_scatter weight Rock x", "Weight must be a number from 0 to 100", null)]
        [InlineData("sonic_scatter weight Troll 1", "'Troll' is not in the Scatter Props samples.", null)]
        public void WeightCommandSetsOrRefusesWeightsThatPlaceHonours(string line, string message, string? only)
        {
            using HostRun run = Start();
            run.Run("sonic_scatter sample Rock", "sonic_scatter sample Bush");

            Assert.Contains(message, run.Run(line));
            List<Transform> spawned = PlaceAndCollect(run, "sonic_scatter place 30,30", out _);

            string[] names = spawned.Select(p => Utils.GetPrefabName(p.gameObject)).Distinct().OrderBy(n => n).ToArray();
            Assert.Equal(only != null ? new[] { only } : new[] { "Bush", "Rock" }, names);
        }

        /// <summary>
        /// The limit defaults to 8 and is clamped into 1..32, so 0 becomes 1 and 40 becomes 32.
        /// Sampling limit+1 names fills the palette and has the last one refused. For limit 3, P2
        /// shows 3/3, P3 is refused, and p0 still removes P0 to leave 2/3.
        /// </summary>
        [Theory]
        [InlineData(null, 8)]
        [InlineData("0", 1)]
        [InlineData("3", 3)]
        [InlineData("40", 32)]
        public void PaletteHoldsUpToTheClampedLimitAndToggleStillRemoves(string? setting, int limit)
        {
            using HostRun run = Start();
            if (setting != null)
            {
                run.Run(":set ScatterProps.MaximumSampleTypes " + setting);
            }

            string printed = run.Run(Enumerable.Range(0, limit + 1).Select(i => "sonic_scatter sample P" + i).ToArray());

            Assert.Contains("Sampled P" + (limit - 1) + " (" + limit + "/" + limit + ")", printed);
            Assert.Contains("Scatter Props holds up to " + limit + " prop types.", printed);
            Assert.Contains("Removed p0 (" + (limit - 1) + "/" + limit + ")", run.Run("sonic_scatter sample p0"));
        }
    }
}
