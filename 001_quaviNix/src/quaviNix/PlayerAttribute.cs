using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// One primary attribute of a player: points spent by hand (value), points gained
    /// automatically with level and specialization, and points from equipment.
    /// </summary>
    public abstract class PlayerAttribute : NetworkBehaviour
    {
        // manual points a player may spend per character level, shared by all attributes
        public const int SpendablePerLevel = 1;

        [Header("Attribute")]
        [SyncVar] public int value;
        [Tooltip("Automatic points per level for a character without a base class.")]
        public int classlessPointsPerLevel = 0;

        Player owner;
        Player player => owner != null ? owner : (owner = GetComponent<Player>());

        public int Networkvalue { get => value; set => this.value = value; }

        public abstract PrimaryAttributeType attributeType { get; }

        // points granted by level and specialization
        public int automaticValue => player != null ? player.GetAutomaticAttributeValue(attributeType, classlessPointsPerLevel) : 0;

        // points from intact equipped items; the main attribute follows the specialization
        public int equipmentBonus
        {
            get
            {
                if (player == null || player.equipment == null) return 0;
                PrimaryAttributeType mainAttribute = EquipmentStatBudget.GetMainAttribute(player);
                int bonus = 0;
                foreach (ItemSlot slot in player.equipment.slots)
                    if (slot.amount > 0 && slot.item.CheckDurability())
                        bonus += EquipmentStatBudget.GetCoreAttributeBonus(slot.item, attributeType, mainAttribute);
                return bonus;
            }
        }

        public int totalValue => automaticValue + value + equipmentBonus;

        // Manual points not yet spent, one pool for strength, agility, intelligence and
        // vitality (willpower is not spendable), e.g. level 10 with 6 spent leaves 4.
        public int PointsSpendable()
        {
            if (player == null) return 0;
            int spent = player.strength.value + player.agility.value +
                        player.intelligence.value + player.vitality.value;
            return Mathf.Max(0, player.level.current * SpendablePerLevel - spent);
        }
    }
}
