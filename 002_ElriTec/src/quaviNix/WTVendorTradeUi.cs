/*
 * Provides two uGUI components for vendor and service windows. WTNpcTradingSlot draws one item
 * cell (icon, stack count, tooltip with an optional currency row, selection highlight) and turns
 * button clicks into select, double-click and quick-buy callbacks supplied by whoever binds it.
 * Its shorter Bind overloads all funnel into the ten-argument one, and BindSale also records which
 * item and sale index the cell represents. WTServiceWindow raises its panel to the top of its
 * Canvas when enabled and keeps an escape handler registered with UICancelRouter while it stays
 * enabled.
 */
using System;
using ElriTec;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class WTNpcTradingSlot : MonoBehaviour
    {
        public Button button;
        public Image icon;
        public GameObject amountOverlay;
        public Text amountText;
        public UIShowToolTip tooltip;
        public Image selectionHighlight;
        /// <summary>
        /// Set only by BindSale; the general Bind overloads leave it and originalSaleIndex
        /// unchanged.
        /// </summary>
        public ScriptableItem item { get; private set; }
        public int originalSaleIndex { get; private set; } = -1;
        private Action selected;
        private Action doubleClicked;
        private Action<bool> quickBuy;
        /// <summary>
        /// Starts far in the past so the first click can never count as the second half of a double
        /// click.
        /// </summary>
        private float lastClickAt = -10f;

        public void BindSale(ScriptableItem saleItem, int saleIndex, Sprite sprite, string tooltipText, Action onSelected, Action onDoubleClicked, Action<bool> onQuickBuy)
        {
            item = saleItem;
            originalSaleIndex = saleIndex;
            // Amount 0 hides the stack overlay, the cell starts unselected and fully opaque, and
            // the tooltip's currency row is cleared; SetSalePrice adds the price row afterwards.
            Bind(sprite, 0, tooltipText, false, true, onSelected, onDoubleClicked, onQuickBuy);
        }

        public void SetVisualState(bool selectedNow, bool visuallyAvailable)
        {
            // Unavailable items keep their sprite but drop to 45% alpha, the same tint Bind uses.
            if (icon != null) icon.color = visuallyAvailable ? Color.white : new Color(1f, 1f, 1f, .45f);
            if (selectionHighlight != null) selectionHighlight.enabled = selectedNow;
        }

        public void SetSalePrice(long bronze)
        {
            if (tooltip != null) tooltip.SetCurrencyRow(WTLocalization.Get("vendor.purchase_price"), bronze);
        }

        public void Bind(Sprite sprite, int amount, string tooltipText, bool selectedNow, bool visuallyAvailable, Action onSelected, Action onDoubleClicked)
        {
            Bind(sprite, amount, tooltipText, selectedNow, visuallyAvailable, onSelected, onDoubleClicked, null);
        }
        public void Bind(Sprite sprite, int amount, string tooltipText, bool selectedNow, bool visuallyAvailable, Action onSelected, Action onDoubleClicked, Action<bool> onQuickBuy)
        {
            Bind(sprite, amount, tooltipText, selectedNow, visuallyAvailable, onSelected, onDoubleClicked, onQuickBuy, null, 0L);
        }
        /// <summary>
        /// Unlike SetVisualState, this dereferences icon, amountOverlay, amountText, tooltip and
        /// button without null checks, so all must be assigned before any Bind call.
        /// </summary>
        public void Bind(Sprite sprite, int amount, string tooltipText, bool selectedNow, bool visuallyAvailable, Action onSelected, Action onDoubleClicked, Action<bool> onQuickBuy, string currencyLabel, long currencyBronze)
        {
            icon.sprite = sprite;
            icon.color = visuallyAvailable ? Color.white : new Color(1f, 1f, 1f, .45f);
            // The count shows only for stacks above one.
            amountOverlay.SetActive(amount > 1);
            if (amount > 1) amountText.text = amount.ToString();
            tooltip.enabled = true;
            tooltip.SetText(tooltipText);
            // A null or empty label clears any currency row left from an earlier binding of the
            // same slot.
            if (!string.IsNullOrEmpty(currencyLabel)) tooltip.SetCurrencyRow(currencyLabel, currencyBronze);
            else tooltip.ClearCurrencyRow();
            // All three callbacks are replaced on every bind; overloads without a quick-buy action
            // store null.
            selected = onSelected; doubleClicked = onDoubleClicked; quickBuy = onQuickBuy;
            button.interactable = true;
            button.onClick.SetListener(HandleClick);
            if (selectionHighlight != null) selectionHighlight.enabled = selectedNow;
        }

        private void HandleClick()
        {
            // Unscaled time keeps the double-click window unchanged when the game's time scale is
            // altered or zero.
            float now = Time.unscaledTime;
            // Each click is compared with the one before it, so clicks at 1.0 s, 1.2 s and 1.4 s
            // make both the second and third a double click.
            bool isDoubleClick = now - lastClickAt <= .3f;
            lastClickAt = now;
            // Selection fires on every click, including the second of a double click, before the
            // double-click action.
            selected?.Invoke();
            if (isDoubleClick) doubleClicked?.Invoke();
        }

        public void HandleQuickBuyPointer(bool fullStack)
        {
            quickBuy?.Invoke(fullStack);
        }
    }

    public sealed class WTServiceWindow : MonoBehaviour
    {
        private Func<bool> cancelHandler;
        private void OnEnable()
        {
            BringToFront(gameObject);
            cancelHandler = CloseOnEscape;
            UICancelRouter.Register(cancelHandler);
        }
        private void OnDisable()
        {
            UICancelRouter.Unregister(cancelHandler);
            cancelHandler = null;
        }
        private bool CloseOnEscape()
        {
            if (!gameObject.activeInHierarchy) return false;
            var transition = GetComponent<WTWindowTransition>();
            // Hides through the window's transition when one is attached, otherwise deactivates
            // immediately.
            if (transition != null) transition.HideAnimated();
            else gameObject.SetActive(false);
            return true;
        }

        public static void BringToFront(GameObject panel)
        {
            if (panel == null) return;
            Canvas root = panel.GetComponentInParent<Canvas>();
            if (root == null) return;
            Transform rootTransform = root.transform;
            Transform child = panel.transform;
            while (child.parent != null && child.parent != rootTransform) child = child.parent;
            // If the walk reaches the hierarchy root without meeting the Canvas, for instance when
            // the panel is the Canvas itself, nothing is reordered.
            if (child.parent == rootTransform) child.SetAsLastSibling();
        }
    }
}
