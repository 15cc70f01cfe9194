/*
 * Jobs 3 and 4 through the example: one totem in every shop visit at $10,000 though the shop's
 * multiplier is above 1, other items at their own prices, and the spawned totem's dollar value
 * held at $10,000 after the game picks it.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    public class ShopTests
    {
        private const string Totem = "Item Totem of Immortality(Clone): ";

        [Fact]
        public void AVisitSellsOneTotemAtTheFixedPriceAndHoldsItsValue()
        {
            string output = ExampleHost.Run("wait 2\nshop\nwait 2\nprices\n");

            Assert.Equal(2, ExampleHost.LinesStartingWith(output, Totem).Length);
            Assert.Equal(1, ExampleHost.Count(output, "Forced Totem of Immortality into the shop stock for this visit."));
            Assert.Contains("intercepted after game multipliers; final returned price is $10,000.", output);
            Assert.Equal(Totem + "price 10000, dollar value 10000", ExampleHost.LinesStartingWith(output, Totem).Last());
            string duck = ExampleHost.LinesStartingWith(output, "Item Rubber Duck(Clone): ").Last();
            float duckValue = float.Parse(duck.Substring(duck.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture);
            Assert.InRange(duckValue, 1000f, 3000f);
        }

        [Fact]
        public void OtherItemsKeepTheirOwnValueTimesTheMultiplier()
        {
            string output = ExampleHost.Run("wait 2\nshop\n");

            // Health packs are worth 500 to 800 and batteries 1500 to 2500; the shop's multiplier is 4.
            foreach (string line in ExampleHost.LinesStartingWith(output, "Item Health Pack Small(Clone): price "))
            {
                Assert.InRange(int.Parse(line.Substring(line.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture), 2000, 3200);
            }
            string battery = ExampleHost.LinesStartingWith(output, "Item Drone Battery(Clone): price ").Single();
            Assert.InRange(int.Parse(battery.Substring(battery.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture), 6000, 10000);
        }

        [Fact]
        public void EveryVisitInjectsOneTotemAnew()
        {
            string output = ExampleHost.Run("wait 2\nshop\nshop\nshop\n");

            Assert.Equal(3, ExampleHost.Count(output, "Forced Totem of Immortality into the shop stock for this visit."));
            Assert.Equal(3, ExampleHost.LinesStartingWith(output, Totem + "price 10000").Length);
        }
    }
}
