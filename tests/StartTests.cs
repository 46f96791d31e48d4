/*
 * Checks that starting the plug-in through the chainloader writes every setting, with its
 * description, into the config file, and that valuables get the PocketedValuable component.
 */
using System.IO;
using Pockets.Net;
using Xunit;

namespace Pockets.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartsThePlugin()
        {
            World.Level();
            string config = File.ReadAllText(World.ConfigPath);
            // The file was seeded with EnableIconBake alone, so the other keys were written by the
            // plug-in.
            foreach (string key in new[] { "Enabled", "MaxValuableSize", "DropOnDeath", "ShowSlotValue", "EnableIconBake" })
            {
                Assert.Contains(key + " = ", config);
            }

            Assert.Contains("## Drop the valuables stored in your pockets where you die.", config);
            // ValuableObject.Start is postfixed to add the pocket component.
            Assert.NotNull(World.Pocketed("Ring"));
            Assert.NotNull(World.Pocketed("Harp"));
        }
    }
}
