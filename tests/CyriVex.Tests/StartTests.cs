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
            Assert.Contains("Scatter Props: click to scatter", run.Run("sonic_scatter"));
            Assert.Contains("Unknown command: foo", run.Run("foo"));
        }
    }
}
