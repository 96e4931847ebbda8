using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The player's bag and the commands the inventory window sends: move, split, merge, use.
    /// Slots are grown to size (plus racial and bag slots) when the character is loaded.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerInventory : Inventory
    {
        [Header("Components")]
        public Player player;

        [Header("Inventory")]
        [Min(0)] public int size = 30;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        // Items may be moved or used while idle, moving or casting, and while trading only until
        // the offer is locked.
        public bool InventoryOperationsAllowed()
        {
            return player != null &&
                   (player.state == "IDLE" ||
                    player.state == "MOVING" ||
                    player.state == "CASTING" ||
                    (player.state == "TRADING" && player.trading.state == TradingState.Free));
        }

        bool ValidIndex(int index) => 0 <= index && index < slots.Count;

        [Command]
        public void CmdSwapInventoryInventory(int fromIndex, int toIndex)
        {
            if (InventoryOperationsAllowed() && ValidIndex(fromIndex) && ValidIndex(toIndex) && fromIndex != toIndex)
            {
                ItemSlot temp = slots[fromIndex];
                slots[fromIndex] = slots[toIndex];
                slots[toIndex] = temp;
            }
        }

        // Half of a stack (rounded down) moves into an empty slot as a new stack.
        [Command]
        public void CmdInventorySplit(int fromIndex, int toIndex)
        {
            if (InventoryOperationsAllowed() && ValidIndex(fromIndex) && ValidIndex(toIndex) && fromIndex != toIndex &&
                slots[fromIndex].amount >= 2 && slots[toIndex].amount == 0)
            {
                ItemSlot from = slots[fromIndex];
                ItemSlot to = slots[toIndex];
                ElriTec.WTItemLifecycle.SplitHalf(ref from, ref to, player.name);
                slots[fromIndex] = from;
                slots[toIndex] = to;
            }
        }

        // As much of the source stack as fits joins an alike target stack.
        [Command]
        public void CmdInventoryMerge(int fromIndex, int toIndex)
        {
            if (InventoryOperationsAllowed() && ValidIndex(fromIndex) && ValidIndex(toIndex) && fromIndex != toIndex &&
                slots[fromIndex].amount > 0 && slots[toIndex].amount > 0 &&
                slots[fromIndex].item.Equals(slots[toIndex].item))
            {
                ItemSlot from = slots[fromIndex];
                ItemSlot to = slots[toIndex];
                ElriTec.WTItemLifecycle.MergeInto(ref from, ref to, player.name, ElriTec.WTItemLocations.Inventory);
                slots[fromIndex] = from;
                slots[toIndex] = to;
            }
        }

        // The server checks again what the client checked before sending.
        [Command]
        public void CmdUseItem(int index)
        {
            if (InventoryOperationsAllowed() && ValidIndex(index) && slots[index].amount > 0 &&
                slots[index].item.data is UsableItem usable && usable.CanUse(player, index))
                usable.Use(player, index);
        }

        // drag and drop between inventory slots: shift splits onto an empty slot, an alike stack
        // with room takes the merge, anything else swaps
        [Client]
        void OnDragAndDrop_InventorySlot_InventorySlot(int[] slotIndices)
        {
            int from = slotIndices[0];
            int to = slotIndices[1];
            if (!ValidIndex(from) || !ValidIndex(to)) return;
            ItemSlot source = slots[from];
            ItemSlot target = slots[to];
            if (Input.GetKey(KeyCode.LeftShift) && source.amount >= 2 && target.amount == 0)
                CmdInventorySplit(from, to);
            else if (source.amount > 0 && target.amount > 0 && source.item.Equals(target.item) && target.amount < target.item.maxStack)
                CmdInventoryMerge(from, to);
            else
                CmdSwapInventoryInventory(from, to);
        }
    }
}
