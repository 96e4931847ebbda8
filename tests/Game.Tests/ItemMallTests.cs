/*
 * Plays the web shop's part by writing unprocessed rows straight into character_orders, lets the
 * game run past its order-check interval, then checks the local character's coins and screen
 * message.
 */
using quaviNix;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ItemMallTests
    {
        // Coins come only from the web shop's orders table; each order is credited once.
        [Fact]
        public void AWebShopOrderIsCreditedOnceAsCoins()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(0, hero.itemMall.coins);
                // what the web shop writes
                Database.singleton.connection.Execute("INSERT INTO character_orders (orderid, character, coins, processed) VALUES (?, ?, ?, 0)", 1, "Hero", 250);
                // The 900-coin row names another character, so a balance of exactly 250 shows
                // orders are matched by character.
                Database.singleton.connection.Execute("INSERT INTO character_orders (orderid, character, coins, processed) VALUES (?, ?, ?, 0)", 2, "Someone Else", 900);

                // The extra 0.2 seconds puts at least one order check inside the wait.
                frontend.Do("wait " + (hero.itemMall.orderCheckInterval + 0.2f));
                Assert.Equal(250, hero.itemMall.coins);
                Assert.Contains("Received 250 coins from the web shop.", frontend.Show());

                // A further full interval lets the check pass again; the unchanged 250 shows order
                // 1 is not credited twice.
                frontend.Do("wait " + hero.itemMall.orderCheckInterval);
                Assert.Equal(250, hero.itemMall.coins);
            }
        }
    }
}
