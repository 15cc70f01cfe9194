/*
 * Jobs 5 and 8 through the example: a carried or held totem saves the player from a lethal hit,
 * Death or PlayerDeath once, leaving 1 health, 5 seconds of safety, the sound and the effect;
 * without a totem, or after the plug-in is unloaded, the player dies.
 */
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    /// <summary>
    /// Each test drives a fresh example process, so no totem or safety window carries over from
    /// another test.
    /// </summary>
    public class SaveTests
    {
        /// <summary>
        /// The catalog fills during the wait, and the shop visit stocks a totem that a test can
        /// then take or hold.
        /// </summary>
        private const string Setup = "wait 2\nlevel\nshop\n";

        [Fact]
        public void ACarriedTotemSavesFromALethalHitAndIsUsedUp()
        {
            string output = ExampleHost.Run(Setup + "take Totem\nhurt 100\nfind Item Totem of Immortality(Clone)\nfind Totem_Activation_Sound\nfind Totem_Immortality_Activation_FX\n");

            Assert.Contains("health 1 of 100, alive", output);
            Assert.Contains("TOTEM ACTIVATED from PlayerHealth.Hurt", output);
            Assert.Contains("nothing named Item Totem of Immortality(Clone)", output);
            Assert.Contains("Totem_Activation_Sound: position (10.00, 0.00, 4.00)", output);
            // Each effect plane prints one indented line, so four matches mean exactly one effect
            // with its four planes.
            Assert.Equal(4, ExampleHost.Count(output, "  AnimatedPlane_"));
        }

        [Fact]
        public void AHitThatIsNotLethalPassesAndKeepsTheTotem()
        {
            string output = ExampleHost.Run(Setup + "take Totem\nhurt 30\n");

            Assert.Contains("health 70 of 100, alive", output);
            Assert.DoesNotContain("TOTEM ACTIVATED", output);
        }

        [Fact]
        public void HitsAreCancelledForFiveSecondsThenKill()
        {
            // The game's own timer guards Hurt alone; Death is cancelled by the plug-in's window.
            string output = ExampleHost.Run(Setup + "take Totem\nhurt 100\nwait 4.5\nhurt 100\ndeath\nwait 1\nhurt 100\n");

            // The hit at 0 s saves the player; the hit and the death at 4.5 s fall inside the
            // five-second window and leave health 1; the hit at 5.5 s kills.
            Assert.Equal(3, ExampleHost.Count(output, "health 1 of 100, alive"));
            Assert.Contains("health 0 of 100, dead", output);
        }

        [Fact]
        public void WithoutATotemTheLethalHitKills()
        {
            string output = ExampleHost.Run(Setup + "hurt 100\n");

            Assert.Contains("health 0 of 100, dead", output);
            Assert.DoesNotContain("TOTEM ACTIVATED", output);
        }

        [Fact]
        public void AHeldTotemCountsAsCarried()
        {
            string output = ExampleHost.Run(Setup + "hold Totem\nhurt 100\n");

            Assert.Contains("health 1 of 100, alive", output);
            Assert.Contains("TOTEM ACTIVATED from PlayerHealth.Hurt", output);
        }

        [Fact]
        public void TheDeathPathsSaveTheSameWay()
        {
            // The six-second waits outlast the safety window; the second shop visit provides a
            // fresh totem, and the final PlayerDeath, with no totem left, kills while health stays
            // at 1.
            string output = ExampleHost.Run(Setup + "take Totem\ndeath\nwait 6\nshop\ntake Totem\nplayerdeath\nwait 6\nplayerdeath\n");

            Assert.Contains("TOTEM ACTIVATED from PlayerHealth.Death", output);
            Assert.Contains("TOTEM ACTIVATED from PlayerAvatar.PlayerDeath", output);
            Assert.Equal(2, ExampleHost.Count(output, "health 1 of 100, alive"));
            Assert.Contains("health 1 of 100, dead", output);
        }

        [Fact]
        public void AfterUnloadALethalHitKillsThoughATotemIsCarried()
        {
            // Unloading removes the plug-in's hooks, so a carried totem no longer intercepts the
            // hit.
            string output = ExampleHost.Run(Setup + "take Totem\nunload\nhurt 100\n");

            Assert.Contains("health 0 of 100, dead", output);
            Assert.DoesNotContain("TOTEM ACTIVATED", output);
        }
    }
}
