/*
 * Jobs 1 and 2 through the example: the plug-in loads its hooks and files, registers the totem
 * cloned from the duck with the OBJ model, and goes on when its files are missing or unreadable.
 */
using System.IO;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    /// <summary>
    /// Each test starts a fresh example process through ExampleHost and checks only that lines
    /// appear in its output, not their order.
    /// </summary>
    public class LoadingTests
    {
        [Fact]
        public void LoadsItsFilesAndRegistersTheTotemOnceTheCatalogFills()
        {
            // The two-second wait gives the catalog time to fill before registration; then a level
            // is entered and the player's position is printed.
            string output = ExampleHost.Run("wait 2\nlevel\nfind Player\n");

            Assert.Contains("Lethal-hit hook installed on PlayerHealth.Hurt(Int32, Boolean, Int32).", output);
            Assert.Contains("Fixed-price PriceGet hook installed: ItemAttributes.PriceGet", output);
            Assert.Contains("Totem price lock hook installed on ValuableObject.DollarValueSet.", output);
            Assert.Contains("Totem activation sound loaded: 1.00s.", output);
            Assert.Contains("Loaded Blender effect animation frames 1-13 at 6 FPS.", output);
            Assert.Contains("Original particle MP4 found.", output);
            Assert.Contains("Prepared original vanilla donor 'Item Totem of Immortality': PhysGrabObject=True, ItemEquippable=True, PhotonView=True, Rigidbody=True", output);
            // The OBJ bounds and the world collider are reported separately, and the collider is
            // slightly larger on every axis.
            Assert.Contains("OBJ bounds=(0.20, 0.48, 0.05); world collider=(0.21, 0.50, 0.08)", output);
            Assert.Contains("Registered Totem of Immortality with REPOLib.", output);
            Assert.Contains("Player: position (10.00, 0.00, 4.00)", output);
        }

        [Fact]
        public void RegistersWithAnotherModelOrNoneAndWithUnreadableFiles()
        {
            // Changes go to a temporary copy of the build output, which is always deleted in the
            // finally block.
            string copy = ExampleHost.CopyOutput();
            try
            {
                // The model's extents are 1, 2 and 4; scaling the largest to 0.48 gives a factor
                // of 0.12, hence the bounds 0.12, 0.24 and 0.48.
                File.WriteAllText(Path.Combine(copy, "totem.obj"), "v 0 0 0\nv 1 0 0\nv 0 2 0\nv 0 0 4\nf 1 2 3\nf 1 3 4\n");
                File.WriteAllText(Path.Combine(copy, "totem_of_undying.png"), "not a picture");
                File.WriteAllText(Path.Combine(copy, "totem_activation.wav"), "not a sound");
                // An unreadable PNG and WAV are each reported, but registration still goes ahead.
                string output = ExampleHost.Run("wait 2\n", copy);

                Assert.Contains("OBJ bounds=(0.12, 0.24, 0.48)", output);
                Assert.Contains("Could not load totem PNG: Unity rejected the totem PNG texture.", output);
                Assert.Contains("Could not load totem activation WAV: Not a RIFF/WAVE file.", output);
                Assert.Contains("Registered Totem of Immortality with REPOLib.", output);

                File.Delete(Path.Combine(copy, "totem.obj"));
                output = ExampleHost.Run("wait 2\n", copy);

                // With no OBJ, the cloned item keeps its own look and no bounds line is printed.
                Assert.Contains("totem.obj was not found. The cloned vanilla item's appearance will be used as a fallback.", output);
                Assert.DoesNotContain("OBJ bounds=", output);
                Assert.Contains("Registered Totem of Immortality with REPOLib.", output);
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }
    }
}
