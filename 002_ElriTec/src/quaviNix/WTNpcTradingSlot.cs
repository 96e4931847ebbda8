/*
 * Provides a trading list entry and a right-click relay. The entry's Bind dims the icon and title
 * for unavailable items, and the relay forwards right clicks, with the shift state, to its bound
 * WTNpcTradingSlot.
 */
using System;
using ElriTec;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class WTNpcTradingEntry : MonoBehaviour
    {
        public Button button;
        public Image icon;
        public Text title;
        public Text detail;

        public void Bind(Sprite sprite, string itemName, string detailText, bool enabled, Action clicked){
            icon.sprite = sprite;
            icon.color = enabled ? Color.white : new Color(1f,1f,1f,.38f);
            title.text = itemName;
            title.color = enabled ? new Color(.92f,.85f,.65f) : new Color(.52f,.52f,.52f);
            detail.text = detailText;
            // The button stays interactable when enabled is false; enabled changes only the
            // colours, and clicked runs either way.
            button.interactable = true;
            button.onClick.SetListener(() => clicked?.Invoke());
        }
    }

    /// <summary>
    /// Receives a plain secondary click without adding a component to the panel's
    /// ScrollRect/Mask hierarchy, preserving the stock UI geometry and hit testing.
    /// </summary>
    public sealed class WTNpcTradingPointerRelay : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] WTNpcTradingSlot owner;

        public void Bind(WTNpcTradingSlot slot){ owner = slot; }

        public void OnPointerClick(PointerEventData eventData){
            // Null events and non-right clicks are ignored. Shift counts when either shift key is
            // held at the moment of the click, and a null owner makes the click do nothing.
            if (eventData == null || eventData.button != PointerEventData.InputButton.Right) return;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            owner?.HandleQuickBuyPointer(shift);
        }
    }
}
