/*
 * Makes a player's equipped weapon and shield fit a specialization, using only the named starter
 * items. Each SpecializationId that has a Rule names a weapon category, a starter weapon and
 * whether a shield is wanted. Rearrange works on a GearSnapshot of item names and returns a new
 * snapshot without touching live state. AlignOwnedStarterGear applies the same decisions to a live
 * PlayerEquipment by swapping bag and equipment slots. ShouldEquipOwnedStarter and
 * ShouldEquipOwnedShield hold the shared decisions, so both paths agree on when to equip.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    // A live test may promote a knight without disturbing whatever crafted or
    // story gear the account already owns. Only explicit starter gear enters
    // the rearrangement, and the receiver's existing bag capacity stays fixed.
    public static class WTSpecializationWeaponReadiness
    {
        /// <summary>
        /// weaponCategory is compared with the equipped category, and starterWeaponName is matched
        /// exactly against item names.
        /// </summary>
        public readonly struct Rule
        {
            public readonly string weaponCategory;
            public readonly string starterWeaponName;
            public readonly bool requiresShield;

            public Rule(string weaponCategory, string starterWeaponName, bool requiresShield)
            {
                this.weaponCategory = weaponCategory;
                this.starterWeaponName = starterWeaponName;
                this.requiresShield = requiresShield;
            }
        }

        /// <summary>
        /// A name-only view of the gear. The constructor turns null strings into empty ones and a
        /// null inventory into an empty list, and an offhand with no name never counts as a shield.
        /// </summary>
        public readonly struct GearSnapshot
        {
            public readonly string weaponName;
            public readonly string weaponCategory;
            public readonly string offhandName;
            public readonly bool offhandIsShield;
            public readonly List<string> inventory;

            public GearSnapshot(string weaponName, string weaponCategory, string offhandName,
                bool offhandIsShield, List<string> inventory)
            {
                this.weaponName = weaponName ?? "";
                this.weaponCategory = weaponCategory ?? "";
                this.offhandName = offhandName ?? "";
                this.offhandIsShield = offhandIsShield && !string.IsNullOrEmpty(offhandName);
                this.inventory = inventory ?? new List<string>();
            }
        }

        public const string StarterShieldName = "D1 Shield";

        /// <summary>
        /// Specializations not listed return false with a default Rule, and callers then leave the
        /// gear as it is.
        /// </summary>
        public static bool TryGetRule(SpecializationId specialization, out Rule rule)
        {
            switch (specialization)
            {
                case SpecializationId.Guardian:
                    rule = new Rule("WeaponWarriorSword", "Warrior D1 Falchion", true);
                    return true;
                case SpecializationId.Berserker:
                    rule = new Rule("WeaponWarriorTwoHandedAxe", "Warrior D1 Two-Handed Axe", false);
                    return true;
                case SpecializationId.VeilMaster:
                    rule = new Rule("WeaponRogueDagger", "Warrior D1 Dagger", false);
                    return true;
                case SpecializationId.FrenzyClaws:
                    rule = new Rule("WeaponRogueClaws", "Warrior D1 Claws", false);
                    return true;
                case SpecializationId.Archer:
                    rule = new Rule("WeaponScoutBow", "Warrior D1 Bow", false);
                    return true;
                case SpecializationId.Boltmaster:
                    rule = new Rule("WeaponScoutCrossbow", "Warrior D1 Crossbow", false);
                    return true;
                case SpecializationId.Elementalist:
                    rule = new Rule("WeaponMageStaff", "Warrior D1 Mage Staff", false);
                    return true;
                case SpecializationId.Battlemage:
                    rule = new Rule("WeaponMageEstoc", "Warrior D1 Estoc", false);
                    return true;
                case SpecializationId.Priest:
                    rule = new Rule("WeaponAcolyteHolyStaff", "Warrior D1 Holy Staff", false);
                    return true;
                case SpecializationId.WardKeeper:
                    rule = new Rule("WeaponAcolyteHammer", "Warrior D1 Hammer", true);
                    return true;
                case SpecializationId.Bloodforged:
                    rule = new Rule("WeaponWarriorTwoHandedSword", "Warrior D1 Two-Handed Sword", false);
                    return true;
                case SpecializationId.Bloodmender:
                    rule = new Rule("WeaponScepter", "Warrior D1 Scepter", false);
                    return true;
                default:
                    rule = default(Rule);
                    return false;
            }
        }

        /// <summary>
        /// An empty or null equipped category never matches, so an empty weapon slot always counts
        /// as the wrong weapon.
        /// </summary>
        public static bool WeaponMatches(string equippedCategory, string requiredCategory)
        {
            return !string.IsNullOrEmpty(equippedCategory) && equippedCategory == requiredCategory;
        }

        /// <summary>
        /// Equips only when the starter is owned and the current weapon belongs to another
        /// category; a weapon already in the right category is kept even if it is not the starter.
        /// </summary>
        public static bool ShouldEquipOwnedStarter(
            string equippedCategory, Rule rule, bool ownsStarter)
        {
            return ownsStarter && !WeaponMatches(equippedCategory, rule.weaponCategory);
        }

        /// <summary>
        /// Only rules with requiresShield want a shield, and any shield already equipped satisfies
        /// them.
        /// </summary>
        public static bool ShouldEquipOwnedShield(Rule rule, bool hasShield, bool ownsShield)
        {
            return rule.requiresShield && !hasShield && ownsShield;
        }

        public static GearSnapshot Rearrange(SpecializationId specialization, GearSnapshot current)
        {
            Rule rule;
            if (!TryGetRule(specialization, out rule)) return Copy(current);

            // Works on a copy, so the caller's list stays unchanged.
            List<string> names = new List<string>(current.inventory);
            string weaponName = current.weaponName;
            string weaponCategory = current.weaponCategory;
            string offhandName = current.offhandName;
            bool offhandIsShield = current.offhandIsShield;

            // Takes one starter copy out of the bag. It either becomes the weapon or is appended
            // back at the end, so bag order can change but duplicates are kept.
            bool ownsStarter = RemoveOne(names, rule.starterWeaponName);
            if (ShouldEquipOwnedStarter(weaponCategory, rule, ownsStarter))
            {
                if (!string.IsNullOrEmpty(weaponName)) names.Add(weaponName);
                weaponName = rule.starterWeaponName;
                weaponCategory = rule.weaponCategory;
                // Two-handed categories are detected by name, and an equipped shield goes back to
                // the bag. Example: a Berserker holding a sword and D1 Shield, with the axe in the
                // bag, ends with the axe, no offhand, and a bag of [sword, D1 Shield].
                if (weaponCategory.Contains("TwoHanded") && offhandIsShield)
                {
                    if (!string.IsNullOrEmpty(offhandName)) names.Add(offhandName);
                    offhandName = "";
                    offhandIsShield = false;
                }
            }
            else if (ownsStarter)
                names.Add(rule.starterWeaponName);

            // Runs after the weapon step, so a shield just moved to the bag is found here again;
            // for a rule without requiresShield it is appended back unchanged.
            bool ownsShield = RemoveOne(names, StarterShieldName);
            if (ShouldEquipOwnedShield(rule, offhandIsShield, ownsShield))
            {
                if (!string.IsNullOrEmpty(offhandName)) names.Add(offhandName);
                offhandName = StarterShieldName;
                offhandIsShield = true;
            }
            else if (ownsShield)
                names.Add(StarterShieldName);

            return new GearSnapshot(weaponName, weaponCategory, offhandName, offhandIsShield, names);
        }

        // Runtime alignment is deliberately narrower than the authored builder
        // planner: it changes equipment only, preserves every bag item and its
        // stats/quality, and never swaps a non-starter item that the account
        // already owns.
        public static void AlignOwnedStarterGear(Player player)
        {
            if (player == null) return;
            var equipment = player.equipment as PlayerEquipment;
            Rule rule;
            // Needs a PlayerEquipment with an inventory and a rule for the player's
            // specialization; without these nothing changes.
            if (equipment == null || equipment.inventory == null || !TryGetRule(player.specialization, out rule))
                return;

            // ownsStarter is passed as true here. Ownership is checked below by finding the
            // starter in the bag, and nothing happens if the starter or a weapon slot is missing.
            if (ShouldEquipOwnedStarter(equipment.GetEquippedWeaponCategory(), rule, true))
            {
                int inventoryIndex = FindNamed(equipment.inventory, rule.starterWeaponName);
                int slotIndex = FindWeaponSlot(equipment);
                // For two-handed starters the shield is moved to an empty bag slot first; if the
                // bag has none, the shield stays equipped while the weapon is swapped.
                if (inventoryIndex >= 0 && slotIndex >= 0 && EquipmentItem.IsTwoHandedWeaponCategory(rule.weaponCategory))
                    UnequipShieldToInventory(equipment);
                if (inventoryIndex >= 0 && slotIndex >= 0) equipment.SwapInventoryEquip(inventoryIndex, slotIndex);
            }

            // Reads the live shield state after the weapon step, so a shield just unequipped for a
            // two-handed weapon comes back only if the rule wants one.
            if (ShouldEquipOwnedShield(rule, equipment.HasEquippedShieldItem(), true))
            {
                int inventoryIndex = FindNamed(equipment.inventory, StarterShieldName);
                // Takes the first equipment slot whose required category is exactly "Shield".
                int slotIndex = FindSlot(equipment, "Shield");
                if (inventoryIndex >= 0 && slotIndex >= 0) equipment.SwapInventoryEquip(inventoryIndex, slotIndex);
            }
        }

        private static GearSnapshot Copy(GearSnapshot current)
        {
            return new GearSnapshot(current.weaponName, current.weaponCategory,
                current.offhandName, current.offhandIsShield, new List<string>(current.inventory));
        }

        private static bool RemoveOne(List<string> names, string itemName)
        {
            int index = names.IndexOf(itemName);
            if (index < 0) return false;
            names.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Returns the first bag slot holding at least one item with exactly this name, or -1.
        /// </summary>
        private static int FindNamed(PlayerInventory inventory, string itemName)
        {
            for (int i = 0; i < inventory.slots.Count; ++i)
            {
                ItemSlot slot = inventory.slots[i];
                if (slot.amount > 0 && slot.item.name == itemName) return i;
            }
            return -1;
        }

        /// <summary>
        /// The first slot whose required category starts with "Weapon" counts as the weapon slot;
        /// the loop stops at the shorter of slotInfo and slots.
        /// </summary>
        private static int FindWeaponSlot(PlayerEquipment equipment)
        {
            for (int i = 0; i < equipment.slotInfo.Length && i < equipment.slots.Count; ++i)
            {
                string required = equipment.slotInfo[i].requiredCategory;
                if (!string.IsNullOrEmpty(required) && required.StartsWith("Weapon")) return i;
            }
            return -1;
        }

        private static void UnequipShieldToInventory(PlayerEquipment equipment)
        {
            if (!equipment.HasEquippedShieldItem()) return;
            int shield = FindSlot(equipment, "Shield");
            int empty = FindEmpty(equipment.inventory);
            if (shield >= 0 && empty >= 0) equipment.SwapInventoryEquip(empty, shield);
        }

        /// <summary>
        /// A slot with an amount of zero or less counts as empty.
        /// </summary>
        private static int FindEmpty(PlayerInventory inventory)
        {
            for (int i = 0; i < inventory.slots.Count; ++i)
                if (inventory.slots[i].amount <= 0) return i;
            return -1;
        }

        private static int FindSlot(PlayerEquipment equipment, string requiredCategory)
        {
            for (int i = 0; i < equipment.slotInfo.Length && i < equipment.slots.Count; ++i)
                if (equipment.slotInfo[i].requiredCategory == requiredCategory) return i;
            return -1;
        }
    }
}
