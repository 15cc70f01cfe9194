/*
 * Jobs 6 and 7 through the example: key G in a level shows four planes around the player, hidden
 * until the first keyed frame, moved along the CSV's poses and removed when the video ends; the
 * preview's error paths.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    public class EffectTests
    {
        private const string Preview = "Totem_G_3D_Effect_Test";

        /// <summary>
        /// The y position and x scale of the first plane in the n-th printed tree.
        /// </summary>
        private static float[] FirstPlane(string output, int tree)
        {
            string line = ExampleHost.LinesStartingWith(output, "  AnimatedPlane_0: ")[tree];
            float[] numbers = Regex.Matches(line, @"-?\d+\.\d+").Select(number => float.Parse(number.Value, CultureInfo.InvariantCulture)).ToArray();
            return new[] { numbers[1], numbers[3] };
        }

        [Fact]
        public void KeyGShowsFourPlanesAlongTheClipUntilTheVideoEnds()
        {
            string output = ExampleHost.Run("wait 2\nlevel\nkey G\nfind " + Preview + "\nwait 0.1\nfind " + Preview + "\nwait 1\nfind " + Preview +
                "\nkey G\nkey G\nwait 0.1\nfind " + Preview + "\nwait 2.2\nfind " + Preview + "\n");

            Assert.Contains("G TEST started on the local PlayerAvatar", output);
            string[] roots = ExampleHost.LinesStartingWith(output, Preview + ": ");
            Assert.Equal(4, roots.Length);
            Assert.All(roots, root => Assert.StartsWith(Preview + ": position (10.00, 0.75, 4.00)", root));
            string[] planes = ExampleHost.LinesStartingWith(output, "  AnimatedPlane_");
            Assert.Equal(16, planes.Length);
            Assert.All(planes.Take(4), plane => Assert.EndsWith("renderer off", plane));
            Assert.All(planes.Skip(4), plane => Assert.EndsWith("renderer on", plane));
            Assert.StartsWith("  AnimatedPlane_0: position (10.50, ", planes[4]);

            // The clip raises the planes 0.3 and widens them 0.3 (six times 0.05) a second.
            float[] early = FirstPlane(output, 1);
            float[] later = FirstPlane(output, 2);
            Assert.InRange(later[0] - early[0], 0.27f, 0.33f);
            Assert.Equal(later[0] - 0.95f, later[1] - 0.6f, 2);
            Assert.EndsWith("nothing named " + Preview, output.TrimEnd());
        }

        [Fact]
        public void ThePreviewReportsAMissingPlayerOrVideoAndEndsOnAPlayerError()
        {
            string output = ExampleHost.Run("key G\n");
            Assert.Contains("G TEST failed: could not find the local PlayerAvatar transform.", output);

            string copy = ExampleHost.CopyOutput();
            try
            {
                File.WriteAllText(Path.Combine(copy, "effect_video.mp4"), "not a movie");
                output = ExampleHost.Run("level\nkey G\nwait 0.1\nfind " + Preview + "\n", copy);
                Assert.Contains("[TotemEffect] Unity VideoPlayer error", output);
                Assert.Contains("nothing named " + Preview, output);

                File.Delete(Path.Combine(copy, "effect_video.mp4"));
                output = ExampleHost.Run("level\nkey G\n", copy);
                Assert.Contains("G TEST failed: effect_video.mp4 is missing next to the plugin DLL.", output);
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }
    }
}
