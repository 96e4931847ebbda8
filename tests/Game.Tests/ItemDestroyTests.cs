/*
 * Drives the inventory window with frontend commands and checks when a dragged stack is destroyed.
 * If a slot is dropped over the inventory window itself, no confirmation appears. If it is dropped
 * over empty screen, a destroy confirmation opens; confirming empties the slot and writes one
 * economy audit row holding the quantities before and after. The second test changes the stack
 * between the drag and the confirm: the confirmation was raised for five potions, one is drunk so
 * four remain, and the confirmed destroy then leaves those four in place.
 */
using System.Linq;
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ItemDestroyTests
    {
        [Fact]
        public void DragAStackOutOfTheInventoryAndConfirmToDestroyIt()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                int potion = InWorld.SlotOf(hero, "Minor Health Potion");
                frontend.Do("key I");

                // Let go over the inventory window: nothing is asked.
                frontend.Do("drag InventorySlot(Clone)/" + potion + " Inventory/Panel");
                frontend.Do("wait 0.1");
                Assert.False(UIConfirmation.singleton.IsShowing);

                // Let go outside it, over no window: the whole stack goes once the player confirms.
                frontend.Do("drag InventorySlot(Clone)/" + potion + " 960,540");
                frontend.Do("wait 0.1");
                Assert.Contains("Destroy Minor Health Potion x5?", frontend.Show());
                frontend.Do("click Confirmation/Panel/Confirm");
                frontend.Do("wait 0.1");
                Assert.Equal(0, hero.inventory.slots[potion].amount);

                // The economy audit keeps the destruction of the stack.
                wt_item_audit row = Database.singleton.connection.Table<wt_item_audit>().Where(r => r.reason == "Destroyed").Single();
                Assert.Equal("Minor Health Potion", row.templateName);
                Assert.Equal(5, row.quantityBefore);
                Assert.Equal(0, row.quantityAfter);
            }
        }

        [Fact]
        public void AStackThatChangedBeforeTheConfirmationStays()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                int potion = InWorld.SlotOf(hero, "Minor Health Potion");
                frontend.Do("key I");

                // The drag only opens the confirmation; nothing is removed until Confirm is
                // clicked.
                frontend.Do("drag InventorySlot(Clone)/" + potion + " 960,540");
                hero.health.current = 100;
                // The stack drops from five to four while the confirmation is still open.
                UIInventory.TryUseInventoryItem(hero, potion);
                frontend.Do("wait 0.1");
                frontend.Do("click Confirmation/Panel/Confirm");
                frontend.Do("wait 0.1");
                Assert.Equal(4, hero.inventory.slots[potion].amount);
            }
        }
    }
}
