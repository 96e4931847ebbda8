using quaviNix;
using Xunit;

namespace Game.Tests
{
    // Each test enters the world as a new Guardian: falchion and shield worn, a two-handed axe and
    // potions in the bag.
    [Collection("Engine")]
    public class InventoryTests
    {
        static Item Template(string name) => new Item(ScriptableItem.All[name.GetStableHashCode()]);

        static int SlotFor(PlayerEquipment equipment, string category)
        {
            for (int i = 0; i < equipment.slotInfo.Length; ++i)
                if (equipment.slotInfo[i].requiredCategory == category) return i;
            return -1;
        }

        [Fact]
        public void EquipAWeaponAndDrinkAPotion()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerInventory inventory = hero.inventory;
                PlayerEquipment equipment = hero.equipment;
                int weaponSlot = SlotFor(equipment, "Weapon");

                // The starter falchion comes off and leaves the bag, so the hands are empty.
                int free = inventory.slots.FindIndex(slot => slot.amount == 0);
                equipment.CmdSwapInventoryEquip(free, weaponSlot);
                inventory.slots[free] = new ItemSlot();
                Assert.Equal("", equipment.GetEquippedWeaponCategory());
                int unarmedDamage = hero.combat.damage;

                Assert.True(inventory.Add(Template("Warrior D1 Falchion"), 1));
                int weaponIndex = inventory.GetItemIndexByName("Warrior D1 Falchion");
                int potionIndex = InWorld.SlotOf(hero, "Minor Health Potion");
                int potionsBefore = inventory.slots[potionIndex].amount;

                // A right click on the weapon in the bag.
                equipment.RequestEquipFromInventory(weaponIndex);
                frontend.Do("wait 0.1");

                Assert.Equal("Warrior D1 Falchion", equipment.slots[weaponSlot].item.name);
                Assert.Equal(0, inventory.slots[weaponIndex].amount);
                // A D1 falchion hits for 23-27: combat damage carries its average of 25.
                Assert.Equal(unarmedDamage + 25, hero.combat.damage);

                // Wounded, then a click on the potion (80 health, 2 s cooldown).
                hero.health.current = hero.health.max - 100;
                int healthBefore = hero.health.current;
                UIInventory.TryUseInventoryItem(hero, potionIndex);
                frontend.Do("wait 0.1");

                Assert.Equal(healthBefore + 80, hero.health.current);
                Assert.Equal(potionsBefore - 1, inventory.slots[potionIndex].amount);
                Assert.True(hero.GetItemCooldown("Minor Health Potion") > 0);

                // A mana potion as well: both cooldowns outlast saving and loading the character.
                Assert.True(inventory.Add(Template("Minor Mana Potion"), 1));
                hero.mana.current = 0;
                UIInventory.TryUseInventoryItem(hero, inventory.GetItemIndexByName("Minor Mana Potion"));
                frontend.Do("wait 0.1");
                Database.singleton.CharacterSave(hero, false);
                UnityEngine.GameObject loaded = Database.singleton.CharacterLoad(hero.name, Start.SceneBuilder.PlayerPrefabs, true);
                Assert.True(loaded.GetComponent<Player>().GetItemCooldown("Minor Health Potion") > 0);
                Assert.True(loaded.GetComponent<Player>().GetItemCooldown("Minor Mana Potion") > 0);
                UnityEngine.Object.Destroy(loaded);
            }
        }

        [Fact]
        public void StacksFillUpSplitAndMerge()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerInventory inventory = hero.inventory;
                Item potion = Template("Minor Mana Potion");

                // Seven potions make a full stack of five and one of two, each with its own id;
                // the starter stack (a gift) stays apart.
                Assert.True(inventory.Add(potion, 7));
                int full = inventory.slots.FindIndex(slot => slot.amount == 5 && slot.item.Equals(potion));
                int two = inventory.slots.FindIndex(slot => slot.amount == 2 && slot.item.Equals(potion));
                Assert.Equal(7, inventory.Count(potion));
                Assert.NotEqual(inventory.slots[full].item.itemInstanceId, inventory.slots[two].item.itemInstanceId);
                Assert.False(inventory.Remove(potion, 8));

                // Splitting five puts two on an empty slot under a new id.
                int empty = inventory.slots.FindIndex(slot => slot.amount == 0);
                inventory.CmdInventorySplit(full, empty);
                Assert.Equal(3, inventory.slots[full].amount);
                Assert.Equal(2, inventory.slots[empty].amount);
                Assert.NotEqual(inventory.slots[full].item.itemInstanceId, inventory.slots[empty].item.itemInstanceId);

                // Merging two onto two leaves one stack of four that keeps the target's id.
                string targetId = inventory.slots[two].item.itemInstanceId;
                inventory.CmdInventoryMerge(empty, two);
                Assert.Equal(0, inventory.slots[empty].amount);
                Assert.Equal(4, inventory.slots[two].amount);
                Assert.Equal(targetId, inventory.slots[two].item.itemInstanceId);
                Assert.Equal(7, inventory.Count(potion));
            }
        }

        [Fact]
        public void GearThatDoesNotFitStaysInTheBag()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                PlayerInventory inventory = hero.inventory;
                PlayerEquipment equipment = hero.equipment;
                int weaponSlot = SlotFor(equipment, "Weapon");
                int axe = InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe");
                Assert.True(equipment.HasEquippedShieldItem());

                // A two-handed axe is not held beside the worn shield.
                equipment.RequestEquipFromInventory(axe);
                equipment.CmdSwapInventoryEquip(axe, weaponSlot);
                Assert.Equal("Warrior D1 Falchion", equipment.slots[weaponSlot].item.name);
                Assert.Equal("Warrior D1 Two-Handed Axe", inventory.slots[axe].item.name);

                // Neither a chest piece nor a potion goes into the weapon slot.
                Assert.True(inventory.Add(Template("D1_Light_Chest"), 1));
                int chest = inventory.GetItemIndexByName("D1_Light_Chest");
                int potion = InWorld.SlotOf(hero, "Minor Health Potion");
                equipment.CmdSwapInventoryEquip(chest, weaponSlot);
                equipment.CmdSwapInventoryEquip(potion, weaponSlot);
                Assert.Equal("Warrior D1 Falchion", equipment.slots[weaponSlot].item.name);
                Assert.Equal(1, inventory.slots[chest].amount);

                // Without the shield the axe goes on, and the falchion takes its bag slot.
                int shieldSlot = SlotFor(equipment, "Shield");
                int free = inventory.slots.FindIndex(slot => slot.amount == 0);
                equipment.CmdSwapInventoryEquip(free, shieldSlot);
                equipment.RequestEquipFromInventory(axe);
                Assert.Equal("Warrior D1 Two-Handed Axe", equipment.slots[weaponSlot].item.name);
                Assert.Equal("Warrior D1 Falchion", inventory.slots[axe].item.name);
            }
        }
    }
}
