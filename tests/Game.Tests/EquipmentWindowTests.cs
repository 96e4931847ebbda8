using System.Collections.Generic;
using quaviNix;
using UnityEngine;
using UnityEngine.EventSystems;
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

                // Hovering the axe near the right edge of the 1920 x 1080 screen: the worn falchion
                // and the shield it cannot be held with show in a second panel, left of the axe's.
                Pointer.Hover(Pointer.InventorySlot(axe), new Vector2(1900f, 540f));
                frontend.Do("wait 0.3");
                RectTransform hovered = Pointer.Tooltip("Two-Handed Axe");
                RectTransform worn = Pointer.Tooltip("Currently Equipped");
                string wornText = worn.GetComponentInChildren<Text>().text;
                Assert.Contains("Warrior D1 Falchion", wornText);
                Assert.Contains("not held together.</color>\n<b>D1 Shield</b>", wornText);
                float wornRight = worn.anchoredPosition.x + worn.rect.width;
                Assert.True(wornRight < hovered.anchoredPosition.x);
                Assert.True(hovered.anchoredPosition.x + hovered.rect.width <= 960f - 12f);
                Pointer.Exit(Pointer.InventorySlot(axe));

                // A right click on the shield on the paper doll takes it off into the first free slot.
                int free = inventory.slots.FindIndex(slot => slot.amount == 0);
                Pointer.RightClick(Pointer.EquipmentSlot(ShieldSlot));
                frontend.Do("wait 0.1");
                Assert.Equal(0, equipment.slots[ShieldSlot].amount);
                Assert.Equal("D1 Shield", inventory.slots[free].item.name);

                // The axe dragged onto the weapon slot goes on; the falchion takes its bag slot.
                Pointer.Drag(Pointer.InventorySlot(axe), Pointer.EquipmentSlot(WeaponSlot), Vector2.zero);
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Two-Handed Axe", equipment.slots[WeaponSlot].item.name);
                Assert.Equal("Warrior D1 Falchion", inventory.slots[axe].item.name);

                // A right click on the falchion in the bag puts it back on.
                Pointer.RightClick(Pointer.InventorySlot(axe));
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Falchion", equipment.slots[WeaponSlot].item.name);
                Assert.Equal("Warrior D1 Two-Handed Axe", inventory.slots[axe].item.name);
            }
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

                Pointer.RightClick(Pointer.EquipmentSlot(WeaponSlot));
                frontend.Do("wait 0.1");
                Assert.Equal("Warrior D1 Falchion", hero.equipment.slots[WeaponSlot].item.name);
                Assert.Equal(0, hero.inventory.SlotsFree());
            }
        }
    }

    // The mouse on the game's own UI handlers, as the engine's event system calls them.
    static class Pointer
    {
        static PointerEventData Data(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            return new PointerEventData(EventSystem.current) { button = button, position = position };
        }

        public static GameObject InventorySlot(int index) =>
            UIInventory.singleton.content.GetChild(index).GetComponent<UIInventorySlot>().button.gameObject;

        public static GameObject EquipmentSlot(int index) =>
            Object.FindAnyObjectByType<UIEquipment>().content.GetChild(index).GetComponent<UIEquipmentSlot>().image.gameObject;

        // The tooltip panel on the canvas whose text holds the given words.
        public static RectTransform Tooltip(string words)
        {
            foreach (Text text in GameObject.Find("Canvas").GetComponentsInChildren<Text>())
                if (text.transform.parent.name == "ToolTip(Clone)" && text.text.Contains(words))
                    return (RectTransform)text.transform.parent;
            Assert.Fail("no tooltip shows " + words);
            return null;
        }

        public static void RightClick(GameObject target) =>
            ExecuteEvents.ExecuteHierarchy<IPointerClickHandler>(target, Data(Vector2.zero, PointerEventData.InputButton.Right),
                (handler, data) => handler.OnPointerClick((PointerEventData)data));

        public static void Hover(GameObject target, Vector2 position) =>
            ExecuteEvents.Execute<IPointerEnterHandler>(target, Data(position), (handler, data) => handler.OnPointerEnter((PointerEventData)data));

        public static void Exit(GameObject target) =>
            ExecuteEvents.Execute<IPointerExitHandler>(target, Data(Vector2.zero), (handler, data) => handler.OnPointerExit((PointerEventData)data));

        // Press on one object, move, and let go over another (or over nothing) at the screen point.
        public static void Drag(GameObject from, GameObject to, Vector2 position)
        {
            PointerEventData data = Data(position);
            data.pointerDrag = from;
            ExecuteEvents.Execute<IBeginDragHandler>(from, data, (handler, d) => handler.OnBeginDrag((PointerEventData)d));
            if (to != null) ExecuteEvents.ExecuteHierarchy<IDropHandler>(to, data, (handler, d) => handler.OnDrop((PointerEventData)d));
            ExecuteEvents.Execute<IEndDragHandler>(from, data, (handler, d) => handler.OnEndDrag((PointerEventData)d));
        }
    }
}
