using System.Linq;
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class NpcTradingTests
    {
        const string Helmet = "D1_Heavy_Helmet";

        // A click on the merchant selects it, a second click opens its shop beside the bag.
        static Player AtMerchant(Frontend frontend, long gold)
        {
            Player hero = Player.localPlayer;
            hero.gold = gold;
            frontend.Do("click Merchant");
            frontend.Do("click Merchant");
            Assert.True(UINpcTrading.IsMerchantOpen(hero));
            return hero;
        }

        [Fact]
        public void BuyFromTheMerchantSellItBackAndBuyItBack()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = AtMerchant(frontend, 5000);
                long price = RacialAbilityRules.NpcBuyPrice(hero, new Item(hero.target.GetComponent<NpcTrading>().saleItems[0]));
                Assert.Equal(360, price);

                // The helmet is the shop's first slot: select it and purchase one.
                frontend.Do("click Slot(Clone)");
                frontend.Do("click Purchase");
                Assert.Equal(5000 - price, hero.gold);
                int slot = InWorld.SlotOf(hero, Helmet);

                // A right click in the bag sells the stack back for the resale price.
                Item helmet = hero.inventory.slots[slot].item;
                long sellPrice = RacialAbilityRules.NpcSellPrice(hero, helmet);
                Assert.InRange(sellPrice, 1, price - 1);
                frontend.Do("rightclick InventorySlot(Clone)/" + slot);
                Assert.Equal(0, hero.inventory.Count(helmet));
                Assert.Equal(5000 - price + sellPrice, hero.gold);
                Assert.Single(hero.npcTrading.buyback);

                // The buy-back page offers it again at the price it fetched.
                frontend.Do("click Buy Back Mode");
                frontend.Do("click Slot(Clone)");
                frontend.Do("click Purchase");
                Assert.Equal(5000 - price, hero.gold);
                Assert.Equal(1, hero.inventory.Count(helmet));
                Assert.Empty(hero.npcTrading.buyback);
                Assert.Equal(hero.inventory.slots[InWorld.SlotOf(hero, Helmet)].item.itemInstanceId, LastPurchaseAudit().itemInstanceId);
            }
        }

        // Beside the armour the merchant sells a bag, the return scroll, a pet, a mount and a
        // monster scroll; each purchase's audit row names the stack it made.
        [Fact]
        public void TheMerchantSellsABagTheReturnScrollAPetAMountAndAMonsterScroll()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = AtMerchant(frontend, 5000);
                string[] goods = { "Small Bag", "Return Scroll", "Wolf Pup", "Horse", "Wolf Scroll" };
                for (int i = 0; i < goods.Length; ++i)
                {
                    // after the helmet, the chest and the falchion; a right click buys at once
                    string name = goods[i];
                    frontend.Do("rightclick Slot(Clone)#" + (4 + i));
                    Item bought = hero.inventory.slots[InWorld.SlotOf(hero, name)].item;
                    Assert.Equal(bought.itemInstanceId, LastPurchaseAudit().itemInstanceId);
                }
            }
        }

        // A bought helmet is rolled as vendor gear: it carries one of its armour's stat profiles.
        [Fact]
        public void ABoughtHelmetCarriesAStatProfile()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = AtMerchant(frontend, 5000);
                frontend.Do("rightclick Slot(Clone)#1");
                EquipmentItem helmet = (EquipmentItem)hero.target.GetComponent<NpcTrading>().saleItems[0];
                Item bought = hero.inventory.slots[InWorld.SlotOf(hero, Helmet)].item;
                Assert.True(EquipmentStatProfile.TryGet(bought.statProfileHash, out EquipmentStatProfile profile));
                Assert.True(EquipmentStatProfileRegistry.Instance.IsAllowed(helmet, profile));
                // a heavy helmet guards more than nothing
                Assert.True(EquipmentArmorRating.Resolve(bought) > 0);
            }
        }

        static wt_item_audit LastPurchaseAudit() =>
            Database.singleton.connection.Table<wt_item_audit>().Where(row => row.reason == "VendorPurchased").OrderByDescending(row => row.id).First();

        [Fact]
        public void TheMerchantRefusesTooLittleGoldAndACustomerWhoWalkedOff()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = AtMerchant(frontend, 359);
                ScriptableItem helmet = hero.target.GetComponent<NpcTrading>().saleItems[0];

                // One bronze short of the price: the window refuses, and so does the server.
                frontend.Do("click Slot(Clone)");
                Assert.False(GameObject.Find("Purchase").GetComponent<UnityEngine.UI.Button>().interactable);
                hero.npcTrading.CmdBuyItem(0, 1);
                Assert.Equal(359, hero.gold);
                Assert.Equal(0, hero.inventory.Count(new Item(helmet)));

                // Out of reach the window closes and a purchase is refused.
                hero.gold = 5000;
                hero.transform.position = new Vector3(-20, 0, 0);
                frontend.Do("wait 0.2");
                Assert.False(UINpcTrading.IsMerchantOpen(hero));
                hero.npcTrading.CmdBuyItem(0, 1);
                Assert.Equal(5000, hero.gold);
            }
        }
    }
}
