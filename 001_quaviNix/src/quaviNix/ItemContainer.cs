using Mirror;

namespace quaviNix
{
    /// <summary>
    /// A synced list of item slots. A slot with amount 0 is empty whatever item it still holds.
    /// </summary>
    public abstract class ItemContainer : NetworkBehaviour
    {
        public readonly SyncList<ItemSlot> slots = new SyncList<ItemSlot>();

        // index of the first non-empty slot holding an item of that name, or -1
        public int GetItemIndexByName(string itemName)
        {
            for (int i = 0; i < slots.Count; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount > 0 && slot.item.name == itemName)
                    return i;
            }
            return -1;
        }

        // durability points a repair would restore, over every item that wears out
        public int GetTotalMissingDurability()
        {
            int missing = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0 && slot.item.maxDurability > 0)
                    missing += slot.item.maxDurability - slot.item.durability;
            return missing;
        }
    }
}
