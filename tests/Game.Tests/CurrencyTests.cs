/*
 * Checks the coin formatter on the screen format and on the pickup text.
 */
using quaviNix;
using Xunit;

namespace Game.Tests
{
    public class CurrencyTests
    {
        [Fact]
        public void FormatShowsLowerDenominationsOnceAHigherOneIsPresent()
        {
            // Here 1020304 splits into 1 platinum, 2 gold, 3 silver and 4 bronze, so each
            // denomination is worth 100 of the one below.
            Assert.Equal("1p 2g 3s 4b", CurrencyFormatter.Format(1020304));
            Assert.Equal("1g 0s 0b", CurrencyFormatter.Format(CurrencyFormatter.BronzePerGold));
            // A negative amount prints as zero bronze.
            Assert.Equal("0b", CurrencyFormatter.Format(-5));
        }

        [Fact]
        public void PickupTextSkipsZeroDenominations()
        {
            Assert.Equal("1 gold 5 bronze coins", CurrencyFormatter.FormatPickup(10005));
            Assert.Equal("", CurrencyFormatter.FormatPickup(0));
        }
    }
}
