using UnityEngine;
using UnityEngine.EventSystems;

namespace ElriTec
{
    /// <summary>
    /// Keeps the normal quaviNix drag/drop click behavior and adds a second path:
    /// dropping an inventory stack outside the Inventory panel shows confirmation
    /// and then destroys the whole stack on the server.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(quaviNix.UIDragAndDropable))]
    public class UIInventoryDragOutsideDestroy : MonoBehaviour, IEndDragHandler
    {
        /// <summary>
        /// Cached in Awake. If the required component is ever missing, OnEndDrag bails out instead
        /// of throwing.
        /// </summary>
        quaviNix.UIDragAndDropable dragAndDropable;

        void Awake()
        {
            dragAndDropable = GetComponent<quaviNix.UIDragAndDropable>();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            quaviNix.Player player = quaviNix.Player.localPlayer;
            quaviNix.UIInventory inventory = quaviNix.UIInventory.singleton;
            // Without any one of these there is no way to confirm or to send the destroy, so the
            // drag just ends as a miss.
            if (player == null ||
                inventory == null ||
                inventory.panel == null ||
                quaviNix.UIConfirmation.singleton == null ||
                dragAndDropable == null)
                return;

            RectTransform inventoryRect = inventory.panel.GetComponent<RectTransform>();
            if (inventoryRect == null)
                return;

            // Successful slot-to-slot drops already perform the move/swap action.
            if (dragAndDropable.droppedToSlotThisDrag)
                return;

            // Only the outside-Inventory miss should open this destructive
            // confirmation.
            if (RectTransformUtility.RectangleContainsScreenPoint(inventoryRect, eventData.position, eventData.pressEventCamera))
                return;

            // Inventory item slots only. Other inventory widgets using
            // UIDragAndDropable can keep their own move/cancel behavior.
            if (!int.TryParse(name, out int inventoryIndex))
                return;
            // The slot object's name is its inventory index. Names that parse but fall outside the
            // current inventory are ignored.
            if (inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count)
                return;

            quaviNix.ItemSlot slot = player.inventory.slots[inventoryIndex];
            // Empty, non-destroyable and summoned stacks never reach the confirmation.
            if (slot.amount <= 0 || !slot.item.destroyable || slot.item.summoned != null)
                return;

            PlayerItemDestroyer destroyer = player.GetComponent<PlayerItemDestroyer>();
            if (destroyer == null)
            {
                Debug.LogError("Player has no PlayerItemDestroyer component.");
                return;
            }

            // The hash and amount are captured at drag end and sent with the index. The command
            // then describes the stack the player confirmed, not whatever the slot holds when
            // Equip/Yes is clicked.
            int expectedHash = slot.item.hash;
            int expectedAmount = slot.amount;
            string displayName = slot.item.displayName;
            string message = $"Destroy {displayName} x{expectedAmount}?\n\n" +
                             "This action cannot be undone.";

            quaviNix.UIConfirmation.singleton.Show(message, () =>
            {
                // The panel is hidden before the command is issued.
                quaviNix.UIConfirmation.singleton.panel.SetActive(false);
                destroyer.CmdDestroyInventoryStack(
                    inventoryIndex,
                    expectedHash,
                    expectedAmount
                );
            });
        }
    }
}
