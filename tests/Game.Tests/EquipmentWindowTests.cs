using System.Collections.Generic;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // A new Guardian wears a falchion and a shield and carries a two-handed axe (inventory slot 0).
    [Collection("Engine")]
    public class EquipmentWindowTests
    {
        const int WeaponSlot = 6, ShieldSlot = 7;

        [Fact]
        public void CompareThenSwapGearBetweenTheBagAndTheCharacterSheet()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerInventory inventory = hero.inventory;
                PlayerEquipment equipment = hero.equipment;
                frontend.Do("key I");
                frontend.Do("key C");
                int axe = InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe");

                // A click on the axe cannot put it on beside the shield, and says why.
                frontend.Do("click InventorySlot(Clone)/" + axe);
                Assert.Contains("A two-handed weapon and a shield are not held together.", frontend.Show());
                Assert.Equal("Warrior D1 Two-Handed Axe", inventory.slots[axe].item.name);

                // Hovering the axe in the bag on the right of the screen: the worn falchion and the
                // shield it cannot be held with show in a second panel, left of the axe's.
                frontend.Do("hover InventorySlot(Clone)/" + axe);
                frontend.Do("wait 0.3");
                string screen = frontend.Show();
                Assert.Contains("<b>Warrior D1 Two-Handed Axe</b> / Two-Handed Axe", screen);
                Assert.Contains("<b>Currently Equipped</b> / <b>Warrior D1 Falchion</b>", screen);
                Assert.Contains("not held together.</color> / <b>D1 Shield</b>", screen);
                RectTransform hovered = Tooltip("Two-Handed Axe");
                RectTransform worn = Tooltip("Currently Equipped");
                Assert.True(worn.anchoredPosition.x + worn.rect.width < hovered.anchoredPosition.x);
                Assert.True(hovered.anchoredPosition.x + hovered.rect.width <= 960f - 12f);
                frontend.Do("hover");
                Assert.DoesNotContain("Currently Equipped", frontend.Show());

                // A right click on the shield on the paper doll takes it off into the first free slot.
                int free = inventory.slots.FindIndex(slot => slot.amount == 0);
                frontend.Do("rightclick EquipmentSlot(Clone)/" + ShieldSlot);
                frontend.Do("wait 0.1");
                Assert.Equal(0, equipment.slots[ShieldSlot].amount);
                Assert.Equal("D1 Shield", inventory.slots[free].item.name);

                // The axe dragged onto the weapon slot goes on; the falchion takes its bag slot.
                frontend.Do("drag InventorySlot(Clone)/" + axe + " EquipmentSlot(Clone)/" + WeaponSlot);
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Two-Handed Axe", equipment.slots[WeaponSlot].item.name);
                Assert.Equal("Warrior D1 Falchion", inventory.slots[axe].item.name);

                // A right click on the falchion in the bag puts it back on.
                frontend.Do("rightclick InventorySlot(Clone)/" + axe);
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Falchion", equipment.slots[WeaponSlot].item.name);
                Assert.Equal("Warrior D1 Two-Handed Axe", inventory.slots[axe].item.name);
            }
        }

        // The tooltip panel on the canvas whose text holds the given words.
        static RectTransform Tooltip(string words)
        {
            foreach (Text text in GameObject.Find("Canvas").GetComponentsInChildren<Text>())
                if (text.transform.parent.name == "ToolTip(Clone)" && text.text.Contains(words))
                    return (RectTransform)text.transform.parent;
            Assert.Fail("no tooltip shows " + words);
            return null;
        }

        [Fact]
        public void ARightClickTakesGearOffOnlyIntoAFreeBagSlot()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("key C");
                frontend.Do("wait 0.1");
                Item potion = new Item(ScriptableItem.All["Minor Mana Potion".GetStableHashCode()]);
                while (hero.inventory.SlotsFree() > 0) hero.inventory.Add(potion, potion.maxStack);

                frontend.Do("rightclick EquipmentSlot(Clone)/" + WeaponSlot);
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Falchion", hero.equipment.slots[WeaponSlot].item.name);
                Assert.Equal(0, hero.inventory.SlotsFree());
            }
        }
    }
}
