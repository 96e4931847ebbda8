/*
 * Gives a player a class-specific starter kit of worn gear, spare items and two potion stacks.
 * Each base class maps to a plan built once at type initialization, pairing item names with stat
 * profile ids, with a weight-class armor set appended. TryApply first simulates equipping to
 * estimate how many inventory slots it needs, and gives up before creating anything if too few are
 * free. It then equips pieces into empty matching slots, stores any that cannot be worn, and adds
 * the spare items and potions. Creating an item throws when its name, profile or registry
 * permission is missing, while IsProfileAllowedForItem reports the same checks as a bool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class WTStarterLoadout
    {
        public const int HealthPotionAmount = 5;
        public const int ManaPotionAmount = 5;

        private const string HealthPotionName = "Minor Health Potion";
        private const string ManaPotionName = "Minor Mana Potion";

        /// <summary>
        /// Entries in equipped are tried as worn gear first and fall back to the inventory; entries
        /// in inventory always go to the bags. Each tuple is an item name, resolved through its
        /// stable hash, and a stat profile id.
        /// </summary>
        private struct LoadoutPlan
        {
            public List<(string itemName, string profileId)> equipped;
            public List<(string itemName, string profileId)> inventory;
        }

        /// <summary>
        /// A class without an entry here makes TryApply log an error and return false.
        /// </summary>
        private static readonly Dictionary<PlayerBaseClass, LoadoutPlan> Plans = BuildPlans();

        private static Dictionary<PlayerBaseClass, LoadoutPlan> BuildPlans()
        {
            var plans = new Dictionary<PlayerBaseClass, LoadoutPlan>();

            plans[PlayerBaseClass.Warrior] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Falchion", "vit_str"), ("D1 Shield", "pure_vit") },
                inventory = new List<(string, string)> { ("Warrior D1 Two-Handed Axe", "str_vit"), ("D1 War Trophy", "str_vit") }
            };

            plans[PlayerBaseClass.Rogue] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Dagger", "agi_str"), ("D1 Rogue Kit", "agi_str") },
                inventory = new List<(string, string)> { ("Warrior D1 Claws", "str_agi") }
            };

            plans[PlayerBaseClass.Scout] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Bow", "agi_str"), ("D1 Quiver", "pure_str") },
                inventory = new List<(string, string)> { ("Warrior D1 Crossbow", "int_str") }
            };

            plans[PlayerBaseClass.Mage] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Mage Staff", "int_willpower"), ("D1 Source", "pure_int") },
                inventory = new List<(string, string)> { ("Warrior D1 Estoc", "agi_int") }
            };

            plans[PlayerBaseClass.Acolyte] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Holy Staff", "willpower_int"), ("D1 Tome", "willpower_int") },
                inventory = new List<(string, string)> { ("Warrior D1 Hammer", "vit_int"), ("D1 Shield", "pure_vit") }
            };

            plans[PlayerBaseClass.Bloodbound] = new LoadoutPlan
            {
                equipped = new List<(string, string)> { ("Warrior D1 Two-Handed Sword", "vit_agi"), ("D1 War Trophy", "vit_agi") },
                inventory = new List<(string, string)> { ("Warrior D1 Scepter", "willpower_int"), ("D1 Tome", "willpower_int") }
            };

            // Armor is appended after the initializers, so each class's weapon and offhand come
            // first and claim slots first in both the simulation and the real equip pass. Warrior
            // ends with 2 + 5 = 7 equipped entries and Rogue with 2 + 5 + 1 helmet = 8.
            plans[PlayerBaseClass.Warrior].equipped.AddRange(HeavyArmor("vit_str"));
            plans[PlayerBaseClass.Rogue].equipped.AddRange(MediumArmor("agi_str"));
            plans[PlayerBaseClass.Rogue].equipped.Add(("D1_Medium_Helmet", "agi_str"));
            plans[PlayerBaseClass.Scout].equipped.AddRange(MediumArmor("pure_str"));
            plans[PlayerBaseClass.Mage].equipped.AddRange(LightArmor("pure_int"));
            plans[PlayerBaseClass.Acolyte].equipped.AddRange(LightArmor("pure_int"));
            plans[PlayerBaseClass.Bloodbound].equipped.AddRange(HeavyArmor("pure_vit"));

            return plans;
        }

        private static List<(string, string)> HeavyArmor(string profileId)
        {
            return ArmorPieces(profileId, "D1_Heavy_Chest", "D1_Heavy_Legs", "D1_Heavy_Shoulders", "D1_Heavy_Hands", "D1_Heavy_Feet");
        }

        private static List<(string, string)> MediumArmor(string profileId)
        {
            return ArmorPieces(profileId, "D1_Medium_Chest", "D1_Medium_Pants", "D1_Medium_Shoulders", "D1_Medium_Gloves", "D1_Medium_Boots");
        }

        private static List<(string, string)> LightArmor(string profileId)
        {
            return ArmorPieces(profileId, "D1_Light_Chest", "D1_Light_Pants", "D1_Light_Shoulders", "D1_Light_Gloves", "D1_Light_Boots");
        }

        /// <summary>
        /// Every piece in a set shares one profile; HeavyArmor("vit_str") yields five tuples, each
        /// carrying "vit_str".
        /// </summary>
        private static List<(string, string)> ArmorPieces(string profileId, params string[] itemNames)
        {
            var list = new List<(string, string)>(itemNames.Length);
            foreach (string itemName in itemNames)
            {
                list.Add((itemName, profileId));
            }
            return list;
        }

        /// <summary>
        /// Returns false on any failure, but nothing is rolled back: pieces equipped or stored
        /// before the failing step stay with the player. Item lookups in the simulation and in item
        /// creation can throw instead of returning false.
        /// </summary>
        public static bool TryApply(Player player, PlayerBaseClass baseClass)
        {
            if (player == null) return false;
            if (!Plans.TryGetValue(baseClass, out LoadoutPlan plan))
            {
                Debug.LogError("WTStarterLoadout: unsupported base class " + baseClass);
                return false;
            }

            PlayerInventory inventory = player.inventory;
            PlayerEquipment equipment = (PlayerEquipment)player.equipment;
            if (inventory == null || equipment == null) return false;

            int unsafeEquippedCount = CountUnequippableStarterPieces(player, plan.equipped);
            // One slot for each spare item, one for each piece predicted to fall back to the bags,
            // and two for the potion stacks. A Mage whose seven equipped pieces all fit and who
            // has one spare item needs 1 + 0 + 2 = 3 free slots.
            int requiredSlots = plan.inventory.Count + unsafeEquippedCount + 2;
            if (inventory.SlotsFree() < requiredSlots)
            {
                Debug.LogError("WTStarterLoadout: inventory capacity shortage for " + baseClass + ". Need " + requiredSlots + " free slots, have " + inventory.SlotsFree() + ".");
                return false;
            }

            // A piece that cannot be worn is added to the inventory instead; the slot check above
            // already counted it if the simulation predicted this.
            foreach ((string itemName, string profileId) in plan.equipped)
            {
                Item starterItem = CreateStarterEquipment(itemName, profileId);
                if (!TryEquipDirect(player, starterItem))
                {
                    // Fallback to add to inventory if equip fails (e.g. slot full or not wearable)
                    if (!inventory.Add(starterItem, 1))
                    {
                        Debug.LogError("WTStarterLoadout: failed to equip or store " + itemName + " for " + baseClass + " " + player.specialization + ".");
                        return false;
                    }
                    Debug.Log("WTStarterLoadout: " + itemName + " is not wearable by " + player.specialization + " and was placed in inventory.");
                }
            }

            foreach ((string itemName, string profileId) in plan.inventory)
            {
                Item starterItem = CreateStarterEquipment(itemName, profileId);
                if (!inventory.Add(starterItem, 1))
                {
                    Debug.LogError("WTStarterLoadout: failed to add " + itemName + " to inventory for " + baseClass);
                    return false;
                }
            }

            Item healthPotion = CreateStarterConsumable(HealthPotionName);
            Item manaPotion = CreateStarterConsumable(ManaPotionName);
            // Health potions go in first; because of the short-circuit, mana potions are not
            // attempted if that add fails.
            if (!inventory.Add(healthPotion, HealthPotionAmount) || !inventory.Add(manaPotion, ManaPotionAmount))
            {
                Debug.LogError("WTStarterLoadout: failed to add starter potions for " + baseClass);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the template into a new Item, marks it as a starter gift and sets its stat
        /// profile hash before WTItemIdentity.Ensure runs on the finished item. Throws if the name
        /// or profile cannot be resolved.
        /// </summary>
        public static Item CreateStarterEquipment(string itemName, string profileId)
        {
            Item equipment = new Item(RequireItem(itemName));
            equipment.starterGift = true;
            AssignDeterministicProfile(ref equipment, profileId);
            ElriTec.WTItemIdentity.Ensure(ref equipment);
            return equipment;
        }

        /// <summary>
        /// Consumables get no stat profile or identity step, only the starter gift flag.
        /// </summary>
        public static Item CreateStarterConsumable(string itemName)
        {
            return new Item(RequireItem(itemName)) { starterGift = true };
        }

        /// <summary>
        /// Unlike IsProfileAllowedForItem this throws on every failed check. A missing registry
        /// counts as not allowed. Only statProfileHash is changed, written through the ref so the
        /// caller's item carries it.
        /// </summary>
        public static void AssignDeterministicProfile(ref Item item, string profileId)
        {
            if (!(item.data is EquipmentItem equipment))
            {
                throw new InvalidOperationException(item.name + " is not equipment.");
            }

            if (!EquipmentStatProfile.TryGetByProfileId(profileId, out EquipmentStatProfile profile))
            {
                throw new InvalidOperationException("Missing EquipmentStatProfile '" + profileId + "'.");
            }

            EquipmentStatProfileRegistry registry = EquipmentStatProfileRegistry.Instance;
            if (registry == null || !registry.IsAllowed(equipment, profile))
            {
                throw new InvalidOperationException("Profile '" + profileId + "' is not allowed for " + item.name + ".");
            }

            item.statProfileHash = profile.StableHash;
        }

        /// <summary>
        /// Runs the same three checks as AssignDeterministicProfile without throwing: returns false
        /// for an unknown name, a non-equipment item, an unknown profile id or a missing registry.
        /// </summary>
        public static bool IsProfileAllowedForItem(string itemName, string profileId)
        {
            if (!ScriptableItem.All.TryGetValue(itemName.GetStableHashCode(), out ScriptableItem scriptableItem) || !(scriptableItem is EquipmentItem equipment))
            {
                return false;
            }

            if (!EquipmentStatProfile.TryGetByProfileId(profileId, out EquipmentStatProfile profile))
            {
                return false;
            }

            EquipmentStatProfileRegistry registry = EquipmentStatProfileRegistry.Instance;
            return registry != null && registry.IsAllowed(equipment, profile);
        }



        /// <summary>
        /// The catalogue is keyed by the name's stable hash, so the name must match exactly.
        /// </summary>
        private static ScriptableItem RequireItem(string itemName)
        {
            if (!ScriptableItem.All.TryGetValue(itemName.GetStableHashCode(), out ScriptableItem item))
            {
                throw new InvalidOperationException("Missing ScriptableItem '" + itemName + "'.");
            }
            return item;
        }

        /// <summary>
        /// Dry run of the equip pass that touches no slots. Each piece takes the first free slot
        /// whose category matches, tracking shield and two-handed conflicts. A piece counts as
        /// unsafe when it is not equipment, fails the identity check or finds no slot. For example,
        /// if two pieces match only the same single slot, the second is counted.
        /// </summary>
        private static int CountUnequippableStarterPieces(Player player, List<(string itemName, string profileId)> equipped)
        {
            var equipment = (PlayerEquipment)player.equipment;
            bool[] usedSlots = new bool[equipment.slots.Count];
            bool shieldPlanned = false;
            bool twoHandedPlanned = false;
            int unsafeCount = 0;
            for (int i = 0; i < equipped.Count; ++i)
            {
                EquipmentItem item = RequireItem(equipped[i].itemName) as EquipmentItem;
                if (item == null || !item.CanEquipByIdentity(player))
                {
                    unsafeCount++;
                    continue;
                }

                int slotIndex = -1;
                // Bounded by both slotInfo and slots so a length mismatch cannot index past either
                // array.
                for (int slot = 0; slot < equipment.slotInfo.Length && slot < usedSlots.Length; ++slot)
                {
                    if (usedSlots[slot]) continue;
                    if (!MatchesEquipmentSlot(equipment.slotInfo[slot].requiredCategory, item)) continue;
                    // A planned shield blocks a later two-handed weapon and vice versa; whichever
                    // piece comes first in the plan keeps its slot.
                    if (item.IsTwoHandedWeapon() && shieldPlanned) continue;
                    if (SecondaryEquipment.IsShield(item) && twoHandedPlanned) continue;
                    slotIndex = slot;
                    break;
                }

                if (slotIndex < 0)
                {
                    unsafeCount++;
                    continue;
                }

                usedSlots[slotIndex] = true;
                if (SecondaryEquipment.IsShield(item)) shieldPlanned = true;
                if (item.IsTwoHandedWeapon()) twoHandedPlanned = true;
            }
            return unsafeCount;
        }

        /// <summary>
        /// Places the item in the first empty slot whose category matches. If the identity check
        /// fails there it returns false at once rather than trying further slots. The slot is
        /// assigned directly with an amount of 1.
        /// </summary>
        private static bool TryEquipDirect(Player player, Item item)
        {
            if (item.data is not EquipmentItem equipment)
            {
                return false;
            }

            PlayerEquipment playerEquipment = (PlayerEquipment)player.equipment;
            for (int i = 0; i < playerEquipment.slotInfo.Length; ++i)
            {
                // An amount of zero or less counts as an empty slot.
                if (playerEquipment.slots[i].amount <= 0 && 
                    MatchesEquipmentSlot(playerEquipment.slotInfo[i].requiredCategory, equipment))
                {
                    if (!equipment.CanEquipByIdentity(player))
                    {
                        return false;
                    }

                    playerEquipment.slots[i] = new ItemSlot(item, 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty required category never matches. The SecondaryEquipment rule is checked first;
        /// otherwise this is a prefix test, so a category such as "ArmorChest" would match a slot
        /// requiring "Armor".
        /// </summary>
        private static bool MatchesEquipmentSlot(string requiredCategory, EquipmentItem equipment)
        {
            if (string.IsNullOrEmpty(requiredCategory))
            {
                return false;
            }

            if (SecondaryEquipment.MatchesSlot(requiredCategory, equipment))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(equipment.category) && equipment.category.StartsWith(requiredCategory);
        }
    }
}
