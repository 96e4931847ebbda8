using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // A new level 1 character: four bag slots, the first open, and a bag of 8 slots in the inventory.
    [Collection("Engine")]
    public class BagTests
    {
        static int GiveBag(Player hero)
        {
            Assert.True(hero.inventory.Add(new Item(ScriptableItem.All["Small Bag".GetStableHashCode()]), 1));
            return InWorld.SlotOf(hero, "Small Bag");
        }

        [Fact]
        public void EquipABagItBindsAndWidensTheInventoryForGood()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerBagEquipment bags = hero.GetComponent<PlayerBagEquipment>();
                int bag = GiveBag(hero);
                int size = hero.inventory.slots.Count;
                frontend.Do("key I");

                // A right click on the bag asks first, since wearing it binds it.
                frontend.Do("rightclick InventorySlot(Clone)/" + bag);
                frontend.Do("wait 0.1");
                Assert.Contains("Bind Bag?", frontend.Show());
                frontend.Do("click Confirmation/Panel/Confirm");
                frontend.Do("wait 0.1");

                Assert.Equal("Small Bag", bags.slots[0].bagItemName);
                Assert.True(bags.slots[0].isBound);
                Assert.Equal(0, hero.inventory.slots[bag].amount);
                Assert.Equal(size + 8, hero.inventory.slots.Count);
                Assert.Equal(size + 8, UIInventory.singleton.content.childCount);

                // The character as saved and loaded again still wears it and has the wider bag.
                Database.singleton.CharacterSave(hero, false);
                GameObject loaded = Database.singleton.CharacterLoad(hero.name, Start.SceneBuilder.PlayerPrefabs, true);
                Assert.Equal("Small Bag", loaded.GetComponent<PlayerBagEquipment>().slots[0].bagItemName);
                Assert.Equal(size + 8, loaded.GetComponent<Player>().inventory.slots.Count);
                Object.Destroy(loaded);
            }
        }

        [Fact]
        public void LockedSlotsAndFullExtraSlotsKeepBagsWhereTheyAre()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerBagEquipment bags = hero.GetComponent<PlayerBagEquipment>();
                int bag = GiveBag(hero);
                frontend.Do("key I");

                // The second slot opens at level 5: a drop there, or a request for it, does nothing.
                frontend.Do("drag InventorySlot(Clone)/" + bag + " \"Bag Slot 2\"");
                bags.CmdEquipBag(bag, 1);
                frontend.Do("wait 0.1");
                Assert.False(bags.IsSlotUnlocked(1));
                Assert.Equal("", bags.slots[1].bagItemName);
                Assert.Equal("Small Bag", hero.inventory.slots[bag].item.name);

                // Worn in the first slot (an already bound bag asks nothing), then something in one
                // of its slots keeps it on.
                Item bound = hero.inventory.slots[bag].item;
                bound.isBound = true;
                hero.inventory.slots[bag] = new ItemSlot(bound, 1);
                frontend.Do("drag InventorySlot(Clone)/" + bag + " \"Bag Slot 1\"");
                frontend.Do("wait 0.1");
                int last = hero.inventory.slots.Count - 1;
                hero.inventory.slots[last] = new ItemSlot(new Item(ScriptableItem.All["Minor Mana Potion".GetStableHashCode()]), 1);
                frontend.Do("rightclick \"Bag Slot 1/100000\"");
                frontend.Do("wait 0.1");
                Assert.Equal("Small Bag", bags.slots[0].bagItemName);

                // Emptied, the bag dragged back onto the inventory comes off and the bag shrinks.
                hero.inventory.slots[last] = new ItemSlot();
                frontend.Do("drag \"Bag Slot 1/100000\" InventorySlot(Clone)/0");
                frontend.Do("wait 0.1");
                Assert.Equal("", bags.slots[0].bagItemName);
                Assert.Equal(last + 1 - 8, hero.inventory.slots.Count);
                Assert.Equal(1, hero.inventory.Count(bound));
            }
        }
    }
}
