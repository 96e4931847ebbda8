/*
 * Drives the merchant window from one scene instance. ShowAnimated records the merchant and plays
 * the panel's transition. While the panel is active and not closing, Update checks the player and
 * merchant again each frame and either hides at once or refreshes the slots, total, gold and
 * buttons. An enabled INpcTradingPresentationOverride on this object makes Update do nothing and
 * changes how IsMerchantOpen answers.
 */
using UnityEngine;
using UnityEngine.UI;
using ElriTec;

namespace quaviNix
{
    /// <summary>
    /// The plain merchant window: the merchant's sale items, an amount, Buy and Repair. Selling
    /// is a right click in the inventory while this window is open. A vendor presentation on the
    /// same object (INpcTradingPresentationOverride) may take over the window's contents.
    /// </summary>
    public class UINpcTrading : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake and cleared only when that instance is destroyed;
        /// later instances leave it alone.
        /// </summary>
        public static UINpcTrading singleton;

        public GameObject panel;
        public UINpcTradingSlot slotPrefab;
        public Transform content;
        public Text selectedText;
        public InputField amountInput;
        public Text totalText;
        public Text goldText;
        public Button buyButton;
        public Button repairButton;
        public Button closeButton;

        /// <summary>
        /// The merchant last shown; it is kept after the window hides, so IsMerchantOpen compares
        /// against it.
        /// </summary>
        Npc npc;
        /// <summary>
        /// Index into the merchant's saleItems, -1 when nothing is chosen.
        /// </summary>
        int selectedIndex = -1;
        WTWindowTransition transition;

        void Awake()
        {
            if (singleton == null) singleton = this;
            EnsureTransition();
            if (closeButton != null) closeButton.onClick.SetListener(HideAnimated);
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        void EnsureTransition()
        {
            // Runs once per panel: a missing WTWindowTransition is added so show and hide can
            // animate.
            if (panel == null || transition != null) return;
            transition = panel.GetComponent<WTWindowTransition>();
            if (transition == null) transition = panel.AddComponent<WTWindowTransition>();
            transition.InitializeFromCurrentState();
        }

        /// <summary>
        /// A panel still active but playing its close animation counts as closed.
        /// </summary>
        bool WindowOpen => panel != null && panel.activeSelf && (transition == null || !transition.IsClosing);

        // Alive, targeting this merchant, and close enough to talk.
        public static bool IsValidMerchantTarget(Player player, Npc npc)
        {
            // Distance is measured between collider bounds (Utils.ClosestDistance), so standing at
            // a large merchant's edge is in range.
            return player != null && npc != null && npc.trading != null &&
                   player.health.current > 0 && npc.health.current > 0 &&
                   player.target == npc &&
                   Utils.ClosestDistance(player, npc) <= player.interactionRange;
        }

        // The merchant window shows the merchant the player stands at.
        public static bool IsMerchantOpen(Player player)
        {
            if (singleton == null || player == null) return false;
            Npc target = player.target as Npc;
            if (!IsValidMerchantTarget(player, target) || !singleton.WindowOpen) return false;
            // Only the first enabled override is asked, and the window also counts as open when
            // its own stored merchant is the target.
            foreach (MonoBehaviour behaviour in singleton.GetComponents<MonoBehaviour>())
                if (behaviour is INpcTradingPresentationOverride presentation && behaviour.isActiveAndEnabled)
                    return presentation.IsShowing(target) || singleton.npc == target;
            return singleton.npc == target;
        }

        public void ShowAnimated(Player player, Npc merchant)
        {
            if (!IsValidMerchantTarget(player, merchant)) return;
            // A different merchant has a different sale list, so the old selection and amount are
            // reset; reopening the same merchant keeps them.
            if (npc != merchant)
            {
                selectedIndex = -1;
                if (amountInput != null) amountInput.text = "1";
            }
            npc = merchant;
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
            if (panel == null || !panel.activeSelf || (transition != null && transition.IsClosing)) return;
            // A vendor presentation on this object fills the window and closes it itself.
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                if (behaviour is INpcTradingPresentationOverride && behaviour.isActiveAndEnabled) return;
            Player player = Player.localPlayer;
            // The window closes once the player walks off, changes target or the merchant dies.
            if (player == null || !IsValidMerchantTarget(player, npc))
            {
                HideImmediate();
                return;
            }
            Refresh(player);
        }

        int Amount()
        {
            // Unparsable or empty text gives 1, and Max lifts 0 or negatives to 1, e.g. "-5"
            // becomes 1.
            if (amountInput == null || !int.TryParse(amountInput.text, out int amount)) return 1;
            return Mathf.Max(1, amount);
        }

        void Refresh(Player player)
        {
            ScriptableItem[] items = npc.trading.saleItems;
            // Surplus children are destroyed only at frame end, so the loop reads just the first
            // items.Length children.
            UIUtils.BalancePrefabs(slotPrefab.gameObject, items.Length, content);
            for (int i = 0; i < items.Length; ++i)
            {
                UINpcTradingSlot slot = content.GetChild(i).GetComponent<UINpcTradingSlot>();
                ScriptableItem data = items[i];
                // A null entry hides its slot but keeps the indices of later items.
                if (data == null)
                {
                    slot.gameObject.SetActive(false);
                    continue;
                }
                slot.gameObject.SetActive(true);
                Item item = new Item(data);
                slot.image.color = Color.white;
                slot.image.sprite = data.image;
                if (slot.nameText != null) slot.nameText.text = data.displayName;
                if (slot.priceText != null) slot.priceText.text = CurrencyFormatter.Format(RacialAbilityRules.NpcBuyPrice(player, item));
                if (slot.tooltip != null)
                {
                    slot.tooltip.enabled = true;
                    if (slot.tooltip.IsVisible()) slot.tooltip.text = new ItemSlot(item).ToolTip(player);
                }
                // Copied so each listener keeps its own slot index instead of the loop variable.
                int index = i;
                slot.button.onClick.SetListener(() => { selectedIndex = index; });
            }

            // The stored index is checked against this frame's list, which may be shorter or hold
            // a null there.
            bool selected = selectedIndex >= 0 && selectedIndex < items.Length && items[selectedIndex] != null;
            int amount = Amount();
            long total = 0;
            if (selected)
            {
                Item item = new Item(items[selectedIndex]);
                // Capped at the stack size: typing 30 for an item with maxStack 20 prices and buys
                // 20.
                amount = Mathf.Min(amount, items[selectedIndex].maxStack);
                long unit = RacialAbilityRules.NpcBuyPrice(player, item);
                // Clamped instead of overflowing: unit 50 and amount 3 give 150, but when unit
                // times amount would pass long.MaxValue the total becomes long.MaxValue.
                total = amount > 0 && unit > long.MaxValue / amount ? long.MaxValue : unit * amount;
            }
            if (selectedText != null) selectedText.text = selected ? items[selectedIndex].displayName : "";
            if (totalText != null) totalText.text = selected ? CurrencyFormatter.Format(total) : "";
            if (goldText != null) goldText.text = CurrencyFormatter.Format(player.gold);

            if (buyButton != null)
            {
                // Checked here for the button; the server checks gold and room again.
                buyButton.interactable = selected && player.gold >= total &&
                                         player.inventory.CanAdd(new Item(items[selectedIndex]), amount);
                // The click sends the index and amount of the last refresh, not values read at
                // click time.
                int buyIndex = selectedIndex, buyAmount = amount;
                buyButton.onClick.SetListener(() => player.npcTrading.CmdBuyItem(buyIndex, buyAmount));
            }
            if (repairButton != null)
            {
                // Repair is shown only for merchants whose trading offers it.
                repairButton.gameObject.SetActive(npc.trading.offersRepair);
                repairButton.onClick.SetListener(() => player.npcTrading.CmdRepairAllItems());
            }
        }
    }
}
