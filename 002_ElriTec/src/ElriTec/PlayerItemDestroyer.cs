/*
 * Lets a client ask the server to permanently empty one inventory slot. The client sends the slot
 * index together with the item hash and amount it expects to find; the server ignores the request
 * if inventory operations are disallowed, the index is out of range, the slot no longer matches,
 * or the item is empty, not destroyable or summoned. Otherwise it gives the item an identity,
 * records a Destroyed lifecycle entry and sets the amount to zero.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerInventory))]
    public class PlayerItemDestroyer : NetworkBehaviour
    {
        [Header("Components")]
        public PlayerInventory inventory;

        void Reset()
        {
            inventory = GetComponent<PlayerInventory>();
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            if (inventory == null)
                inventory = GetComponent<PlayerInventory>();
        }

        [Command]
        public void CmdDestroyInventoryStack(int inventoryIndex, int expectedItemHash, int expectedAmount)
        {
            if (inventory == null || !inventory.InventoryOperationsAllowed() ||
                inventoryIndex < 0 || inventoryIndex >= inventory.slots.Count) return;

            ItemSlot slot = inventory.slots[inventoryIndex];
            // Hash and amount must match exactly, so a stack of 5 that became 4 before the command
            // arrived is left untouched.
            if (slot.amount != expectedAmount || slot.item.hash != expectedItemHash) return;
            if (slot.amount <= 0 || !slot.item.destroyable || slot.item.summoned != null) return;

            Debug.Log(name + " permanently destroyed " + $"{slot.item.name} x{slot.amount}." );
            Item destroyedItem = slot.item;
            // Identity is ensured on a local copy and stored back in the slot, so the audit entry
            // and the slot hold the same item value.
            WTItemIdentity.Ensure(ref destroyedItem);
            slot.item = destroyedItem;
            WTItemLifecycle.Note(destroyedItem, WTItemAuditReason.Destroyed, name, "", slot.amount, 0,
                "Inventory", "Destroyed", null, null);
            slot.amount = 0;
            // Writing the slot back is what puts the zero amount into the inventory list.
            inventory.slots[inventoryIndex] = slot;
        }
    }
}
