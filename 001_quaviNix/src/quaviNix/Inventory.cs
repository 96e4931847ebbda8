using Mirror;

namespace quaviNix
{
    /// <summary>
    /// Bag semantics over the slots: alike items (Item.Equals) stack up to their max stack, new
    /// stacks take the first empty slot. Add and Remove either do all of it or nothing.
    /// </summary>
    public class Inventory : ItemContainer
    {
        public int SlotsFree()
        {
            int free = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount == 0)
                    ++free;
            return free;
        }

        public int Count(Item item)
        {
            int amount = 0;
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0 && slot.item.Equals(item))
                    amount += slot.amount;
            return amount;
        }

        // room left in alike stacks plus a full stack per empty slot
        public bool CanAdd(Item item, int amount)
        {
            if (amount <= 0 || item.data == null) return false;
            int room = 0;
            foreach (ItemSlot slot in slots)
            {
                if (slot.amount == 0)
                    room += item.maxStack;
                else if (slot.item.Equals(item))
                    room += item.maxStack - slot.amount;
                if (room >= amount) return true;
            }
            return false;
        }

        [Server]
        public bool Add(Item item, int amount)
        {
            if (!CanAdd(item, amount)) return false;

            // top up existing stacks first; they keep their own identity
            for (int i = 0; i < slots.Count && amount > 0; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount > 0 && slot.item.Equals(item))
                {
                    amount -= slot.IncreaseAmount(amount);
                    slots[i] = slot;
                }
            }

            // then new stacks, each with an id no other stack here carries
            for (int i = 0; i < slots.Count && amount > 0; ++i)
            {
                if (slots[i].amount == 0)
                {
                    Item placed = item;
                    placed.itemInstanceId = ElriTec.WTItemIdentity.ResolvePlacementId(
                        item.itemInstanceId,
                        ElriTec.WTItemLifecycle.ContainerHasInstance(slots, item.itemInstanceId));
                    ItemSlot slot = new ItemSlot(placed, 0);
                    amount -= slot.IncreaseAmount(amount);
                    slots[i] = slot;
                }
            }
            return true;
        }

        [Server]
        public bool Remove(Item item, int amount)
        {
            if (amount <= 0 || Count(item) < amount) return false;
            for (int i = 0; i < slots.Count && amount > 0; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount > 0 && slot.item.Equals(item))
                {
                    amount -= slot.DecreaseAmount(amount);
                    slots[i] = slot;
                }
            }
            return true;
        }
    }
}
