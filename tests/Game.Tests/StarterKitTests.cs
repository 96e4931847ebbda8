using System.Linq;
using quaviNix;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class StarterKitTests
    {
        [Fact]
        public void TheKitComesWithFixedProfilesAndIsGivenWholeOrNotAtAll()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerInventory inventory = hero.inventory;

                // The new Guardian's pieces carry the stat profiles of the Warrior plan, as gifts.
                Item falchion = hero.equipment.slots[hero.equipment.GetEquippedWeaponIndex()].item;
                Item axe = inventory.slots[InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe")].item;
                Assert.Equal("vit_str".GetStableHashCode(), falchion.statProfileHash);
                Assert.Equal("str_vit".GetStableHashCode(), axe.statProfileHash);
                Assert.True(falchion.starterGift && axe.starterGift);
                Assert.True(inventory.slots[InWorld.SlotOf(hero, "Minor Health Potion")].item.starterGift);

                // Another Warrior kit needs 2 spare pieces and 2 potion stacks: with 3 free slots
                // nothing at all is given.
                Item mana = new Item(ScriptableItem.All["Minor Mana Potion".GetStableHashCode()]);
                while (inventory.SlotsFree() > 3) inventory.Add(mana, mana.maxStack);
                int carried = inventory.slots.Sum(slot => slot.amount);
                Assert.False(WTStarterLoadout.TryApply(hero, PlayerBaseClass.Warrior));
                Assert.Equal(carried, inventory.slots.Sum(slot => slot.amount));

                // A class without a plan gets nothing either.
                Assert.False(WTStarterLoadout.TryApply(hero, PlayerBaseClass.Unknown));
                Assert.Equal(carried, inventory.slots.Sum(slot => slot.amount));
            }
        }
    }
}
