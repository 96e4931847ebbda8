using System;
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A slot with amount 0 counts as empty everywhere below, whatever item it still holds.
    /// </summary>
    [Serializable]
    public struct ItemSlot
    {
        public Item item;
        public int amount; // int is enough. don't need long.

        public ItemSlot(Item item, int amount = 1)
        {
            this.item = item;
            this.amount = amount;
        }

        // stacking
        public int DecreaseAmount(int reduceBy)
        {
            // ensure it's between 0 and original amount
            int limit = Mathf.Clamp(reduceBy, 0, amount);
            amount -= limit;
            return limit; // return reduced amount so the caller knows how much was reduced
        }
        public int IncreaseAmount(int increaseBy)
        {
            // ensure it's between 0 and limit
            int limit = Mathf.Clamp(increaseBy, 0, item.maxStack - amount);
            amount += limit;
            return limit; // return increased amount so the caller knows how much was increased
        }

        // full tooltip version will append stack info at the end
        public string ToolTip() { return ToolTip(true); }
        public string ToolTip(bool includeSellPrice) { return ToolTip(null, includeSellPrice); }
        public string ToolTip(Player viewer) { return ToolTip(viewer, true); }
        public string ToolTip(Player viewer, bool includeSellPrice)
        {
            // Empty slots produce an empty tooltip instead of calling into the item.
            if (amount == 0) return "";
            StringBuilder tip = new StringBuilder(item.ToolTip(viewer, includeSellPrice));
            // The item tooltip may carry an {AMOUNT} placeholder that only the slot can fill in.
            tip.Replace("{AMOUNT}", amount.ToString());
            return tip.ToString();
        }
    }
}
