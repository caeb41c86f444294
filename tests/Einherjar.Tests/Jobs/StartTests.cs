using System.IO;
using Xunit;

namespace Einherjar.Tests
{
    [Collection("World")]
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchApplied()
        {
            Assert.Contains("Einherjar 0.7.1 loaded", World.Boot);
            Assert.DoesNotContain("skipped", World.Boot);
            Assert.True(File.Exists(Path.Combine(World.Root, "config", "einherjar.cfg")));
        }
    }
}
