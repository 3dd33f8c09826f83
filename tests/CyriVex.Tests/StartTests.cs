/*
 * Smoke tests that the host loads the plugin, which writes its config and tool files and registers
 * its commands, and that mistyped host lines are reported without stopping the lines that follow.
 */
using System.IO;
using Xunit;

namespace CyriVex.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsPluginWhichRegistersCommandsAndWritesToolFile()
        {
            using HostRun run = new HostRun();

            Assert.Contains("CyriVex 0.1.3 loaded.", run.Output);
            Assert.True(File.Exists(Path.Combine(run.ConfigDir, "com.jalvevel.valheim.cyrivex.cfg")));
            Assert.True(File.Exists(Path.Combine(run.ConfigDir, "tools", "infinity_tools_cyrivex.yaml")));
            // A bare tool command prints its usage, and an unknown command is reported rather than
            // ignored.
            Assert.Contains("Scatter Props: click to scatter", run.Run("sonic_scatter"));
            Assert.Contains("Unknown command: foo", run.Run("foo"));
        }

        [Fact]
        public void MistypedHostLinesAreReportedAndTheNextLineRuns()
        {
            using HostRun run = new HostRun();

            string output = run.Run(":set Foo.Bar 1", ":set LineTool.GapMeters abc", ":key Banana", ":aim x y", ":wheel",
                "sonic_force_grow -4,-10 radius=3");

            Assert.Contains("Bad host line: :set Foo.Bar 1", output);
            Assert.Contains("Bad host line: :key Banana", output);
            // This result proves the final line still ran after the bad ones had been reported.
            Assert.Contains("Force Grow: matured 2 plant(s), hatched 1 egg(s).", output);
        }
    }
}
