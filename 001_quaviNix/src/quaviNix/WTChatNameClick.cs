/*
 * Relays a click on a player's name in chat to the UIChat that owns it, passing the name, its chat
 * category and the screen position for the menu.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace quaviNix
{
    // Left-click whispers; right-click opens the name menu.
    public class WTChatNameClick : MonoBehaviour,
        IPointerClickHandler
    {
        public UIChat chat;
        public string playerName;
        public WTChatCategory category;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (chat == null || string.IsNullOrEmpty(playerName)) return;
            // Middle and other buttons fall through and do nothing.
            if (eventData.button == PointerEventData.InputButton.Left)
                chat.WhisperTo(playerName);
            else if (eventData.button == PointerEventData.InputButton.Right)
                chat.ShowNameMenu(playerName, category, eventData.position);
        }
    }
}
