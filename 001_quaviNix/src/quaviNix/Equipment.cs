using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Worn items of an entity. What is worn feeds the combat numbers: the weapon's average damage,
    /// armor, block chance and the critical chance of Critical Chance lines. Broken items
    /// (CheckDurability false) add nothing.
    /// </summary>
    public abstract class Equipment : ItemContainer, ICombatBonus
    {
        // Client side: pick a fitting slot for the inventory item and ask the server to wear it.
        public abstract void RequestEquipFromInventory(int inventoryIndex);

        // weapon //////////////////////////////////////////////////////////////
        // index of the first worn weapon, or -1
        public int GetEquippedWeaponIndex()
        {
            for (int i = 0; i < slots.Count; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount > 0 && slot.item.data is WeaponItem)
                    return i;
            }
            return -1;
        }

        // "" when no weapon is worn
        public string GetEquippedWeaponCategory()
        {
            int index = GetEquippedWeaponIndex();
            return index != -1 ? ((WeaponItem)slots[index].item.data).category : "";
        }

        // Seconds between normal attacks with the worn weapon; 0 when unarmed.
        public float GetEquippedWeaponAttackInterval()
        {
            int index = GetEquippedWeaponIndex();
            return index != -1 ? ((WeaponItem)slots[index].item.data).attackInterval : 0f;
        }

        /// <summary>
        /// Combat damage already holds the weapon's average (GetDamageBonus); a hit adds this
        /// difference between a fresh roll in the weapon's range and that average.
        /// </summary>
        public int GetEquippedWeaponDamageRollAdjustment()
        {
            int index = GetEquippedWeaponIndex();
            if (index == -1 || !slots[index].item.CheckDurability()) return 0;
            Item weapon = slots[index].item;
            return EquipmentWeaponDamage.Roll(weapon) - EquipmentWeaponDamage.GetAverage(weapon);
        }

        // combat bonus ////////////////////////////////////////////////////////
        public int GetDamageBonus()
        {
            int bonus = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0 && slot.item.CheckDurability())
                    bonus += EquipmentWeaponDamage.GetAverage(slot.item);
            return bonus;
        }

        public int GetDefenseBonus()
        {
            int bonus = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0 && slot.item.CheckDurability())
                    bonus += EquipmentArmorRating.Resolve(slot.item);
            return bonus;
        }

        public float GetCriticalChanceBonus()
        {
            return EquipmentSecondaryStatEffects.GetCriticalChance(
                EquipmentSecondaryStatEffects.GetEquippedTotal(this, EquipmentSecondaryStatType.CriticalChance),
                EquipmentSecondaryStatEffects.GetCharacterLevel(this));
        }

        public float GetBlockChanceBonus()
        {
            float bonus = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0)
                    bonus += EquipmentBlockChance.Resolve(slot.item);
            return bonus;
        }
    }
}
