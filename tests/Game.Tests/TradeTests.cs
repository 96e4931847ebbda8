/*
 * Runs player trading and crafting end to end in the live engine. StartTrade brings the ally
 * online, sends a trade request from the target frame, has the ally accept, and returns the ally
 * once both players are in TRADING, which both trade tests build on. The first trade test goes
 * through the trade window with frontend commands, while the second calls the trading commands on
 * the components directly. The crafting test registers a recipe at run time and watches the
 * player's state across the crafting time.
 */
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Sharing the "Engine" collection keeps xUnit from running these tests in parallel with the
    /// other engine tests in that collection.
    /// </summary>
    [Collection("Engine")]
    public class TradeTests
    {
        /// <summary>
        /// This name serves both as the inventory lookup for InWorld.SlotOf and as the asset name
        /// under Items/Consumables.
        /// </summary>
        const string Potion = "Minor Health Potion";

        // The hero asks from the target frame, the ally accepts: both are trading.
        static Player StartTrade(Frontend frontend)
        {
            Player hero = Player.localPlayer;
            frontend.Do("join Ally");
            Player ally = Player.onlinePlayers["Ally"];
            frontend.Do("click Ally");
            frontend.Do("click Social/Trade");
            // The request is stored on the receiving side, tagged with the sender's name, before
            // anyone accepts.
            Assert.Equal("Hero", ally.trading.requestFrom);
            frontend.Do("as Ally CmdAcceptRequest");
            // The wait gives the accept time to put both players into TRADING before the state
            // checks.
            frontend.Do("wait 0.2");
            Assert.Equal("TRADING", hero.state);
            Assert.Equal("TRADING", ally.state);
            return ally;
        }

        // Through the trade window: the hero drops a potion on an offer slot, the ally offers
        // gold, both lock and accept. Then the ally asks again, the hero accepts the request's
        // prompt, offers gold and cancels: nothing moves.
        [Fact]
        public void TwoPlayersOfferLockAcceptAndExchangePotionsForGold()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                Player ally = StartTrade(frontend);
                // With 700 gold and 500 offered, the ally keeps the 200 checked after the
                // exchange.
                ally.gold = 700;
                int potion = InWorld.SlotOf(hero, Potion);
                // The whole stack in this slot is offered, and the hero is later expected to carry
                // none of the item.
                int potions = hero.inventory.slots[potion].amount;
                Item item = hero.inventory.slots[potion].item;
                // The ally's count before the trade lets the received potions be checked as a sum.
                int allyPotions = ally.inventory.Count(item);

                frontend.Do("key I");
                // the bag's potion dragged onto the first offer slot
                frontend.Do("drag InventorySlot(Clone)/" + potion + " Own/Content/TradingSlot(Clone)/0");
                // Commands prefixed "as Ally" run as the ally, and the 500 gold appears in the
                // ally's offer as "5s 0b".
                frontend.Do("as Ally CmdOfferGold 500");
                frontend.Do("click Lock");
                // Accepting before the other side has locked does nothing.
                Assert.Contains("button Accept: [Accept] (not interactable)", frontend.Show());
                frontend.Do("as Ally CmdLockOffer");
                // One capture after both locks, so both screen checks read the same state.
                string screen = frontend.Show();
                Assert.Contains("\"Player's Offer:\"\n        \"Ally\"\n        \"5s 0b\"\n        \"Locked\"", screen);
                Assert.Contains("TradingSlot(Clone)\n          \"" + item.displayName + "\"\n          \"" + potions + "\"", screen);
                frontend.Do("click PlayerTrading/Panel/Accept");
                frontend.Do("as Ally CmdAcceptOffer");
                frontend.Do("wait 0.2");

                Assert.Equal(500, hero.gold);
                Assert.Equal(200, ally.gold);
                Assert.Equal(0, hero.inventory.Count(item));
                Assert.Equal(allyPotions + potions, ally.inventory.Count(item));
                Assert.Equal("IDLE", hero.state);
                Assert.Equal("IDLE", ally.state);
                // The ally's trading state returns to Free as well as its player state to IDLE.
                Assert.Equal(TradingState.Free, ally.trading.state);
                Assert.DoesNotContain("Player Trading", frontend.Show());

                // In the second round the ally asks, and the hero answers through the request
                // prompt instead of a command.
                frontend.Do("as Ally CmdSendRequest");
                Assert.Contains("\"Ally\"\n      \"Wants to trade with you!\"", frontend.Show());
                frontend.Do("click Request/Accept");
                frontend.Do("wait 0.2");
                frontend.Do("type OfferGold 300");
                Assert.Equal(300, hero.trading.offerGold);
                // Cancelling discards the typed 300, so both gold totals stay as the first
                // exchange left them.
                frontend.Do("click PlayerTrading/Panel/Cancel");
                frontend.Do("wait 0.2");
                Assert.Equal("IDLE", hero.state);
                Assert.Equal("IDLE", ally.state);
                Assert.Equal(500, hero.gold);
                Assert.Equal(200, ally.gold);
            }
        }

        [Fact]
        public void ALockedOfferIsFixedAndAnOfferNoLongerCoveredEndsTheTradeWithoutAnExchange()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                Player ally = StartTrade(frontend);
                ally.gold = 700;
                int potion = InWorld.SlotOf(hero, Potion);
                Item item = hero.inventory.slots[potion].item;
                int potions = hero.inventory.Count(item);

                // More gold than one has cannot be offered; a locked offer takes no changes.
                ally.trading.CmdOfferGold(701);
                // 701 is one more than the ally's 700, so the offer is refused and stays at 0.
                Assert.Equal(0, ally.trading.offerGold);
                ally.trading.CmdOfferGold(600);
                ally.trading.CmdLockOffer();
                ally.trading.CmdOfferGold(10);
                // The offer of 10 comes after the lock, so the locked 600 stands.
                Assert.Equal(600, ally.trading.offerGold);

                // The ally's gold drops below the offer before the exchange: nothing moves.
                hero.trading.CmdOfferItem(potion, 0);
                hero.trading.CmdLockOffer();
                hero.trading.CmdAcceptOffer();
                // Gold is lowered after the lock and the hero's accept, so by the ally's accept
                // its 600 offer is no longer covered.
                ally.gold = 100;
                ally.trading.CmdAcceptOffer();
                frontend.Do("wait 0.2");
                Assert.Equal(0, hero.gold);
                Assert.Equal(100, ally.gold);
                // The hero's potions are unchanged because the trade ended without an exchange.
                Assert.Equal(potions, hero.inventory.Count(item));
                Assert.Equal("IDLE", hero.state);
            }
        }

        [Fact]
        public void CraftingTakesItsTimeThenTurnsTheIngredientsIntoTheResult()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                // two bought potions (the starter kit's are gifts, which recipes do not take)
                Item item = new Item(Resources.Load<ScriptableItem>("Items/Consumables/" + Potion));
                // The two bought potions match the recipe's amount of 2.
                hero.inventory.Add(item, 2);
                int potions = hero.inventory.Count(item);
                ScriptableItem mana = Resources.Load<ScriptableItem>("Items/Consumables/Minor Mana Potion");
                ScriptableRecipe recipe = ScriptableObject.CreateInstance<ScriptableRecipe>();
                recipe.name = "Mana Draught";
                recipe.ingredients = new[] { new ScriptableItemAndAmount { item = item.data, amount = 2 } };
                recipe.result = mana;
                recipe.craftingTime = 2;
                // CmdCraft looks recipes up by name in this table, so the recipe must be
                // registered first.
                ScriptableRecipe.All[recipe.name] = recipe;
                int manaPotions = hero.inventory.Count(new Item(mana));

                hero.crafting.CmdCraft(recipe.name);
                // At 1 s of the 2 s crafting time the hero is still crafting and no ingredient has
                // been taken.
                frontend.Do("wait 1");
                Assert.Equal("CRAFTING", hero.state);
                Assert.Equal(potions, hero.inventory.Count(item));
                // By 2.2 s the craft is done: two potions are gone and one mana potion is added.
                frontend.Do("wait 1.2");
                Assert.Equal("IDLE", hero.state);
                Assert.Equal(potions - 2, hero.inventory.Count(item));
                Assert.Equal(manaPotions + 1, hero.inventory.Count(new Item(mana)));
                Assert.Equal(CraftingState.Success, hero.crafting.craftingState);

                // Without enough ingredients no craft starts.
                recipe.ingredients[0].amount = 99;
                // An amount of 99 is more than the hero carries, so the hero stays IDLE.
                hero.crafting.CmdCraft(recipe.name);
                frontend.Do("wait 0.1");
                Assert.Equal("IDLE", hero.state);
            }
        }
    }
}
