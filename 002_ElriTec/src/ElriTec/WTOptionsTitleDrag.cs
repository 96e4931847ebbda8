/*
 * Moves the options window it references when the user drags with the left button, keeping the
 * grabbed point under the pointer. OnBeginDrag records the gap between the window's anchored
 * position and the pointer, measured in the parent's local space. OnDrag passes the pointer plus
 * that gap to window.MoveTo. OnEndDrag or OnDisable then asks the window to save where it ended up
 * and reports the end of the drag to UIUtils.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    public sealed class WTOptionsTitleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WTOptionsWindow window;
        private RectTransform parent;
        private Vector2 offset;
        private bool dragging;

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag that starts on a button, toggle or other Selectable is left to that control,
            // so pressing a control inside the title bar does not move the window.
            GameObject pressed = eventData.pointerPressRaycast.gameObject;
            if (eventData.button != PointerEventData.InputButton.Left
                || window == null
                || (pressed != null && pressed.GetComponentInParent<Selectable>() != null))
                return;

            RectTransform rect = window.transform as RectTransform;
            parent = rect != null ? rect.parent as RectTransform : null;
            Vector2 pointer;
            if (parent == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent,
                    eventData.position,
                    eventData.pressEventCamera,
                    out pointer))
                return;

            // Offset example: window at (100, 50) and pointer at (120, 60) give (-20, -10), so a
            // later pointer at (200, 60) moves the window to (180, 50).
            offset = rect.anchoredPosition - pointer;
            dragging = true;
            UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 pointer;
            if (dragging && window != null && parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent,
                    eventData.position,
                    eventData.pressEventCamera,
                    out pointer))
            {
                window.MoveTo(pointer + offset);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (dragging && window != null)
                window.SavePosition();
            dragging = false;
            UIUtils.EndUIDrag(this);
        }

        /// <summary>
        /// Disabling mid-drag still saves the position reached so far, and EndUIDrag runs here
        /// whether or not a drag was active.
        /// </summary>
        private void OnDisable()
        {
            if (dragging && window != null)
                window.SavePosition();
            dragging = false;
            UIUtils.EndUIDrag(this);
        }
    }
}
