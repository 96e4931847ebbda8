/*
 * Restores health and mana when a potion is used, then consumes one unit and records that for
 * auditing. Amount turns the authored usage values into points, Use scales them through the
 * equipment potency helpers and clamps each result to its maximum, and ToolTip extends the base
 * item tooltip with the restore lines.
 */
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Consumable that restores health and/or mana, either a flat amount or a percentage of the
    /// maximum. Equipped Recovery/Willpower lines raise the amount.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/Potion", order=999)]
    public class PotionItem : UsableItem
    {
        [Header("Potion")]
        public PotionRestoreMode restoreMode;
        [Tooltip("Points, or percent of maximum health in PercentOfMaximum mode.")]
        [Min(0)] public int usageHealth;
        [Tooltip("Points, or percent of maximum mana in PercentOfMaximum mode.")]
        [Min(0)] public int usageMana;

        int Amount(int usage, int maximum)
        {
            // In percent mode the value is a share of the maximum, rounded to a whole point: usage
            // 30 with maximum 250 gives 75; otherwise usage is returned unchanged.
            return restoreMode == PotionRestoreMode.PercentOfMaximum
                ? Mathf.RoundToInt(maximum * usage / 100f)
                : usage;
        }

        public override void Use(Player player, int inventoryIndex)
        {
            // starts the cooldown
            base.Use(player, inventoryIndex);

            int health = EquipmentSecondaryStatEffects.ApplyHealthPotionPotency(player, Amount(usageHealth, player.health.max));
            int mana = EquipmentSecondaryStatEffects.ApplyManaPotionPotency(player, Amount(usageMana, player.mana.max));
            // Only positive amounts are applied, and the sum is capped at the maximum, so a
            // 75-point potion at 200 of 250 health leaves 250.
            if (health > 0) player.health.current = Mathf.Min(player.health.max, player.health.current + health);
            if (mana > 0) player.mana.current = Mathf.Min(player.mana.max, player.mana.current + mana);

            // One potion is consumed; the identity is stamped first so the audit row names the
            // stack even when it empties.
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            int amountBefore = slot.amount;
            Item potion = slot.item;
            ElriTec.WTItemIdentity.Ensure(ref potion);
            slot.item = potion;
            slot.DecreaseAmount(1);
            // Stores the stamped item and the decreased amount back at the same inventory index.
            player.inventory.slots[inventoryIndex] = slot;
            ElriTec.WTItemLifecycle.Note(potion, ElriTec.WTItemAuditReason.Consumed, player.name, player.name,
                amountBefore, slot.amount, ElriTec.WTItemLocations.Inventory,
                slot.amount > 0 ? ElriTec.WTItemLocations.Inventory : ElriTec.WTItemLocations.Destroyed);
        }

        public override string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(includeSellPrice));
            // Percent potions show the number with a percent sign, for example Restores 30%
            // health.
            string unit = restoreMode == PotionRestoreMode.PercentOfMaximum ? "%" : "";
            if (usageHealth > 0) tip.Append("\nRestores ").Append(usageHealth).Append(unit).Append(" health");
            if (usageMana > 0) tip.Append("\nRestores ").Append(usageMana).Append(unit).Append(" mana");
            return tip.ToString();
        }
    }
}
