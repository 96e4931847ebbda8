/*
 * Defines two item asset types: a bag whose tooltip appends the number of slots it adds, and a
 * guild material that carries a base guild price in bronze.
 */
using System.Text;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "ElriTec Item/Bag", fileName = "New Bag")]
    public class BagItem : ScriptableItem
    {
        [Header("Bag")]
        [SerializeField, Min(1), Tooltip("Number of inventory slots this bag will provide when equipped in a future Bag slot.")]
        int capacity = 8;
        /// <summary>
        /// Clamped again on read, so a capacity below 1 that skipped OnValidate still reports at
        /// least 1.
        /// </summary>
        public int Capacity => Mathf.Max(1, capacity);
        public override EquipmentBindingRule BindingRule => EquipmentBindingRule.BindOnEquip;

        public override string ToolTip() => ToolTip(true);

        public override string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(includeSellPrice));
            tip.AppendLine();
            tip.Append("Adds ").Append(Capacity).Append(" inventory slots when equipped.");
            return tip.ToString();
        }

        /// <summary>
        /// Runs on inspector edits and forces bag data into shape: capacity at least 1, no
        /// stacking, no durability, and a sell price no higher than the buy price.
        /// </summary>
        void OnValidate()
        {
            capacity = Mathf.Max(1, capacity);
            maxStack = 1;
            maxDurability = 0;
            sellPrice = System.Math.Min(sellPrice, buyPrice);
        }
    }

    [CreateAssetMenu(menuName = "ElriTec Item/Guild Material", fileName = "New Guild Material")]
    public class GuildMaterialItem : ScriptableItem
    {
        [Header("Guild Economy")]
        [Min(0), Tooltip("Normal Guild purchase price for one unit, stored in Bronze.")]
        public int baseGuildBuyPriceBronze = 1;
    }
}
