using System.Linq;
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // A new Guardian: the falchion worn (equipment slot 6), the two-handed axe in the bag.
    [Collection("Engine")]
    public class EnhancementTests
    {
        // Beside the enchanter: select him, talk to him and pick his offer, which opens the
        // window beside the bag.
        static void OpenAtTheEnchanter(Frontend frontend)
        {
            Player.localPlayer.movement.Warp(GameObject.Find("Enchanter").transform.position - new Vector3(0, 0, 2));
            frontend.Do("click Enchanter");
            frontend.Do("click Enchanter");
            frontend.Do("click Offer(Clone)");
            frontend.Do("wait 0.3");
        }

        [Fact]
        public void EnhanceABagItemThenTheWornWeapon()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                int axe = InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe");
                hero.gold = 1000;
                OpenAtTheEnchanter(frontend);

                // A right click picks the axe: the window states the chance, the cost and what +1 gives.
                frontend.Do("rightclick InventorySlot(Clone)/" + axe);
                frontend.Do("wait 0.3");
                string screen = frontend.Show();
                Assert.Contains("Warrior D1 Two-Handed Axe +0", screen);
                Assert.Contains("At +1: Main attribute 6 to 6; Vitality 3 to 3; Damage 42-56 to 45-60", screen);
                Assert.Contains("\"100%\"", screen);
                Assert.Contains("\"100 Bronze\"", screen);
                frontend.Do("click Enhance");
                frontend.Do("wait 0.3");
                Assert.Equal(1, hero.inventory.slots[axe].item.UpgradeLevel);
                Assert.Equal(900, hero.gold);
                Assert.Contains("Enhancement succeeded: Warrior D1 Two-Handed Axe is now +1.", frontend.Show());
                wt_enhancement_audit row = Database.singleton.connection.Table<wt_enhancement_audit>().Single();
                Assert.Equal(hero.inventory.slots[axe].item.itemInstanceId, row.itemInstanceId);
                Assert.Equal("Success", row.outcome);
                Assert.Equal(100, row.goldCost);
                Assert.Equal(1, row.enhancementAfter);

                // The worn falchion dropped on the window's slot (the offer opened the character
                // sheet beside it), enhanced, hits harder.
                int damage = hero.combat.damage;
                frontend.Do("drag EquipmentSlot(Clone)/6 \"Enhancement Item Slot\"");
                frontend.Do("wait 0.3");
                Assert.Contains("\"Equipped\"", frontend.Show());
                frontend.Do("click Enhance");
                frontend.Do("wait 0.3");
                Assert.Equal(1, hero.equipment.slots[6].item.UpgradeLevel);
                Assert.True(hero.combat.damage > damage);
            }
        }

        // Failures up to +3 keep the level and from +4 to +6 lose one; a Standard item stops at +5;
        // a request for an item that has changed since is refused.
        [Theory]
        [InlineData(1, 1, EnhancementOutcome.RetainedLevel, "Enhancement failed. The item remains +1.")]
        [InlineData(4, 3, EnhancementOutcome.Downgraded, "Enhancement failed. Item is now +3.")]
        [InlineData(5, 5, EnhancementOutcome.Rejected, "This item's Grade enhancement cap has been reached.")]
        public void AFailedAttemptKeepsOrLowersTheLevel(int level, int after, EnhancementOutcome outcome, string message)
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerEquipmentEnhancement enhancement = hero.GetComponent<PlayerEquipmentEnhancement>();
                int axe = InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe");
                Item stale = hero.inventory.slots[axe].item;
                hero.gold = 1000000;

                // Tried again from the same level until an attempt does not succeed.
                for (int tries = 0; tries < 100 && enhancement.lastOutcome != outcome; ++tries)
                {
                    Item item = stale;
                    item.upgradeLevel = level;
                    hero.inventory.slots[axe] = new ItemSlot(item, 1);
                    enhancement.CmdAttemptEnhancement(false, axe, item, false, false);
                }
                Assert.Equal(outcome, enhancement.lastOutcome);
                Assert.Equal(message, enhancement.lastAttemptMessage);
                Assert.Equal(after, hero.inventory.slots[axe].item.UpgradeLevel);

                enhancement.CmdAttemptEnhancement(false, axe, stale, false, false);
                Assert.Equal(EnhancementOutcome.Rejected, enhancement.lastOutcome);
                Assert.Equal("The selected item changed before enhancement.", enhancement.lastAttemptMessage);
                Assert.Equal(after, hero.inventory.slots[axe].item.UpgradeLevel);
            }
        }
    }
}
