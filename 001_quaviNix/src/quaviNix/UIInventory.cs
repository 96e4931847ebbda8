using System;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The inventory window: one slot per inventory slot of the local player, refreshed every
    /// frame while open, and the gold line. A click uses the item; a right click sells it while a
    /// merchant is open (see UIInventorySlot).
    /// </summary>
    public class UIInventory : MonoBehaviour
    {
        public static UIInventory singleton;

        /// <summary>
        /// A window that wants equipment right-clicks for itself (the enhancement window) sets
        /// this; returning true consumes the click.
        /// </summary>
        public static Func<Player, int, bool> equipmentRightClickClaim;

        public KeyCode hotKey = KeyCode.I;
        public GameObject panel;
        public UIInventorySlot slotPrefab;
        public Transform content;
        public Text goldText;

        WTWindowTransition transition;

        // Open or opening; a closing window already counts as closed.
        public bool IsLogicallyOpen => transition != null ? transition.IsOpen : panel != null && panel.activeSelf;

        void Awake()
        {
            singleton = this;
            EnsureTransition();
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        void EnsureTransition()
        {
            if (panel == null || transition != null) return;
            transition = panel.GetComponent<WTWindowTransition>();
            if (transition == null) transition = panel.AddComponent<WTWindowTransition>();
            transition.InitializeFromCurrentState();
        }

        public void ShowAnimated()
        {
            EnsureTransition();
            if (transition != null) transition.ShowAnimated();
            else if (panel != null) panel.SetActive(true);
        }

        public void HideAnimated()
        {
            EnsureTransition();
            if (transition != null) transition.HideAnimated();
            else if (panel != null) panel.SetActive(false);
        }

        void HideImmediate()
        {
            EnsureTransition();
            if (transition != null) transition.HideImmediate();
            else if (panel != null) panel.SetActive(false);
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                HideImmediate();
                return;
            }

            // Not while typing in chat or capturing a key.
            if (Input.GetKeyDown(hotKey) && !UIUtils.AnyInputActive())
            {
                if (IsLogicallyOpen) HideAnimated();
                else ShowAnimated();
            }

            if (panel == null || !panel.activeSelf) return;
            Refresh(player);
        }

        void Refresh(Player player)
        {
            UIUtils.BalancePrefabs(slotPrefab.gameObject, player.inventory.slots.Count, content);
            for (int i = 0; i < player.inventory.slots.Count; ++i)
            {
                UIInventorySlot slot = content.GetChild(i).GetComponent<UIInventorySlot>();
                ItemSlot itemSlot = player.inventory.slots[i];
                slot.inventoryIndex = i;
                // The drag protocol reads the index from the name.
                slot.dragAndDropable.name = i.ToString();

                if (itemSlot.amount > 0)
                {
                    int index = i;
                    slot.button.onClick.SetListener(() => TryUseInventoryItem(Player.localPlayer, index));
                    slot.tooltip.enabled = true;
                    slot.dragAndDropable.dragable = true;
                    slot.image.color = Color.white;
                    slot.image.sprite = itemSlot.item.image;

                    float cooldown = 0f;
                    if (itemSlot.item.data is UsableItem usable && usable.cooldown > 0)
                        cooldown = player.GetItemCooldown(usable.cooldownCategory) / usable.cooldown;
                    if (slot.cooldownCircle != null) slot.cooldownCircle.fillAmount = Mathf.Clamp01(cooldown);

                    slot.amountOverlay.SetActive(itemSlot.amount > 1);
                    slot.amountText.text = itemSlot.amount.ToString();
                }
                else
                {
                    slot.button.onClick.RemoveAllListeners();
                    slot.tooltip.enabled = false;
                    slot.dragAndDropable.dragable = false;
                    slot.image.color = Color.clear;
                    slot.image.sprite = null;
                    if (slot.cooldownCircle != null) slot.cooldownCircle.fillAmount = 0f;
                    slot.amountOverlay.SetActive(false);
                }
            }

            if (goldText != null) goldText.text = CurrencyFormatter.Format(player.gold);
        }

        /// <summary>
        /// The hovered slot's tooltip: the item, beside what is worn in the slot it would take.
        /// </summary>
        public void RefreshInventoryTooltip(int inventoryIndex, UIShowToolTip tooltip)
        {
            Player player = Player.localPlayer;
            if (player == null || tooltip == null || inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count) return;
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            if (slot.amount <= 0) return;

            string hovered = slot.ToolTip(player);
            if (WTEquipmentTooltipComparison.TryGetEquippedComparison(player, slot, out ItemSlot equipped, out bool conflict, out ItemSlot additional))
            {
                // The note heads the conflicting partner, whether it stands in for the slot or is
                // shown below the slot's item.
                tooltip.SetComparison(hovered,
                    conflict ? "Replaces" : "Currently Equipped",
                    equipped.ToolTip(player, false),
                    conflict || additional.amount > 0 ? "A two-handed weapon and a shield are not held together." : null,
                    additional.amount > 0 ? additional.ToolTip(player, false) : null);
            }
            else tooltip.SetText(hovered);
        }

        // Right click while a merchant is open: the whole stack is offered to the merchant.
        public void TrySellFromMerchant(int inventoryIndex)
        {
            Player player = Player.localPlayer;
            if (player == null || !UINpcTrading.IsMerchantOpen(player)) return;
            if (inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count) return;
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            if (slot.amount <= 0 || !slot.item.data.sellable) return;
            player.npcTrading.CmdSellItem(inventoryIndex, slot.amount);
        }

        /// <summary>
        /// Uses an inventory item as the client may: the level and cooldown are checked here
        /// (and again by the server); a refusal is explained to the player.
        /// </summary>
        public static void TryUseInventoryItem(Player player, int inventoryIndex)
        {
            if (player == null || player.inventory == null) return;
            if (inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count) return;
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            if (slot.amount <= 0 || !(slot.item.data is UsableItem usable)) return;
            if (!player.inventory.InventoryOperationsAllowed()) return;

            if (usable.CanUse(player, inventoryIndex))
                player.inventory.CmdUseItem(inventoryIndex);
            else
                usable.OnUseRejected(player, inventoryIndex);
        }
    }
}
