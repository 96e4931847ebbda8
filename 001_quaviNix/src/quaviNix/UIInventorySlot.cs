/*
 * Turns right-clicks on an inventory slot into actions, and refreshes or hides the slot's tooltip
 * for hover and drag. A right-click tries these in order: selling to an open merchant, a pluggable
 * equipment handler, then equipping an equipment item. If none applies, the local player gets a
 * message and the item is used. A helper on the slot's button relays its right-clicks back to the
 * slot.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    public class UIInventorySlot : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// -1 means no slot is assigned; the hover and right-click handlers do nothing until it is
        /// 0 or above.
        /// </summary>
        [HideInInspector] public int inventoryIndex = -1;

        public UIShowToolTip tooltip;
        public Button        button;
        public UIDragAndDropable dragAndDropable;

        public Image     image;
        public Image     cooldownCircle;
        public GameObject amountOverlay;
        public Text       amountText;

        void Awake()
        {
            // The button handles clicks itself, so its clicks would not reach this slot; the
            // forwarder relays right-clicks, and the null check avoids adding a second one.
            if (button != null && button.GetComponent<UIInventoryRightClickForwarder>() == null)
                button.gameObject.AddComponent<UIInventoryRightClickForwarder>();
        }

        public void RefreshTooltipForHover()
        {
            if (inventoryIndex >= 0)
                UIInventory.singleton?.RefreshInventoryTooltip(inventoryIndex, tooltip);
        }

        public void HideTooltipForDrag()
        {
            tooltip?.HideToolTip();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right) return;
            if (inventoryIndex < 0) return;

            Player p = Player.localPlayer;

            if (p != null && UINpcTrading.IsMerchantOpen(p))
            {
                UIInventory.singleton?.TrySellFromMerchant(inventoryIndex);
                return;
            }

            // This is an optional hook; returning true means it handled the click and skips every
            // later step.
            if (p != null && UIInventory.equipmentRightClickClaim != null && UIInventory.equipmentRightClickClaim(p, inventoryIndex))
                return;

            // Bounds check before indexing; an amount of 0 marks an empty slot, which skips
            // equipping and falls through to use.
            if (p != null && inventoryIndex < p.inventory.slots.Count && p.inventory.slots[inventoryIndex].amount > 0)
            {
                ItemSlot invSlot = p.inventory.slots[inventoryIndex];
                if (invSlot.item.data is EquipmentItem)
                {
                    p.equipment?.RequestEquipFromInventory(inventoryIndex);
                    return;
                }
            }

            p?.SendMessage("OnInventoryRightClick", inventoryIndex, SendMessageOptions.DontRequireReceiver);
            UIInventory.TryUseInventoryItem(p, inventoryIndex);
        }
    }

    internal class UIInventoryRightClickForwarder : MonoBehaviour, IPointerClickHandler
    {
        private UIInventorySlot owner;

        private void Awake()
        {
            owner = GetComponentInParent<UIInventorySlot>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right)
                return;

            owner?.OnPointerClick(eventData);
        }
    }
}
