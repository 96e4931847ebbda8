using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class TradeTests
    {
        const string Potion = "Minor Health Potion";

        // The hero asks from the target frame, the ally accepts: both are trading.
        static Player StartTrade(Frontend frontend)
        {
            Player hero = Player.localPlayer;
            Player ally = Company.Join(frontend, "Ally", new Vector3(1.5f, 0, 0));
            frontend.Do("click Ally");
            frontend.Do("click Social/Trade");
            Assert.Equal("Hero", ally.trading.requestFrom);
            ally.CmdSetTarget(hero.netIdentity);
            ally.trading.CmdAcceptRequest();
            frontend.Do("wait 0.2");
            Assert.Equal("TRADING", hero.state);
            Assert.Equal("TRADING", ally.state);
            return ally;
        }

        [Fact]
        public void TwoPlayersOfferLockAcceptAndExchangePotionsForGold()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                Player ally = StartTrade(frontend);
                ally.gold = 700;
                int potion = InWorld.SlotOf(hero, Potion);
                int potions = hero.inventory.slots[potion].amount;
                Item item = hero.inventory.slots[potion].item;
                int allyPotions = ally.inventory.Count(item);

                hero.trading.CmdOfferItem(potion, 0);
                ally.trading.CmdOfferGold(500);
                hero.trading.CmdLockOffer();
                // Accepting before the other side has locked does nothing.
                hero.trading.CmdAcceptOffer();
                Assert.Equal(TradingState.Locked, hero.trading.state);
                ally.trading.CmdLockOffer();
                hero.trading.CmdAcceptOffer();
                ally.trading.CmdAcceptOffer();
                frontend.Do("wait 0.2");

                Assert.Equal(500, hero.gold);
                Assert.Equal(200, ally.gold);
                Assert.Equal(0, hero.inventory.Count(item));
                Assert.Equal(allyPotions + potions, ally.inventory.Count(item));
                Assert.Equal("IDLE", hero.state);
                Assert.Equal("IDLE", ally.state);
                Assert.Equal(TradingState.Free, ally.trading.state);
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
                Assert.Equal(0, ally.trading.offerGold);
                ally.trading.CmdOfferGold(600);
                ally.trading.CmdLockOffer();
                ally.trading.CmdOfferGold(10);
                Assert.Equal(600, ally.trading.offerGold);

                // The ally's gold drops below the offer before the exchange: nothing moves.
                hero.trading.CmdOfferItem(potion, 0);
                hero.trading.CmdLockOffer();
                hero.trading.CmdAcceptOffer();
                ally.gold = 100;
                ally.trading.CmdAcceptOffer();
                frontend.Do("wait 0.2");
                Assert.Equal(0, hero.gold);
                Assert.Equal(100, ally.gold);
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
                hero.inventory.Add(item, 2);
                int potions = hero.inventory.Count(item);
                ScriptableItem mana = Resources.Load<ScriptableItem>("Items/Consumables/Minor Mana Potion");
                ScriptableRecipe recipe = ScriptableObject.CreateInstance<ScriptableRecipe>();
                recipe.name = "Mana Draught";
                recipe.ingredients = new[] { new ScriptableItemAndAmount { item = item.data, amount = 2 } };
                recipe.result = mana;
                recipe.craftingTime = 2;
                ScriptableRecipe.All[recipe.name] = recipe;
                int manaPotions = hero.inventory.Count(new Item(mana));

                hero.crafting.CmdCraft(recipe.name);
                frontend.Do("wait 1");
                Assert.Equal("CRAFTING", hero.state);
                Assert.Equal(potions, hero.inventory.Count(item));
                frontend.Do("wait 1.2");
                Assert.Equal("IDLE", hero.state);
                Assert.Equal(potions - 2, hero.inventory.Count(item));
                Assert.Equal(manaPotions + 1, hero.inventory.Count(new Item(mana)));
                Assert.Equal(CraftingState.Success, hero.crafting.craftingState);

                // Without enough ingredients no craft starts.
                recipe.ingredients[0].amount = 99;
                hero.crafting.CmdCraft(recipe.name);
                frontend.Do("wait 0.1");
                Assert.Equal("IDLE", hero.state);
            }
        }
    }
}
