/*
 * Gives a chat line a hover cue. While the pointer is over an entry whose message has a non-blank
 * reply prefix, the text switches to mouseOverStyle. Leaving the entry sets the saved style back.
 * Clicks are received but do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace quaviNix
{
    public class UIChatEntry : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        public Text text;
        public FontStyle mouseOverStyle = FontStyle.Italic;

        [HideInInspector] public ChatMessage message;

        FontStyle defaultStyle;

        public void OnPointerEnter(PointerEventData pointerEventData)
        {
            if (!string.IsNullOrWhiteSpace(message.replyPrefix))
            {
                defaultStyle = text.fontStyle;
                text.fontStyle = mouseOverStyle;
            }
        }

        public void OnPointerExit(PointerEventData pointerEventData)
        {
            text.fontStyle = defaultStyle;
        }

        public void OnPointerClick(PointerEventData data)
        {
        }
    }
}
