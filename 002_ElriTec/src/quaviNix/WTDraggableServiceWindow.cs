/*
 * Drag handle that moves a window around inside its parent rectangle. Awake defaults the window to
 * this object's parent and caches the enclosing canvas; dragging is ignored if either is missing.
 * OnBeginDrag records the pointer's offset from the window's position, OnDrag reapplies it with
 * clamping, and OnEndDrag or OnDisable clears the drag state and ends UIUtils' drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace quaviNix
{
    public sealed class WTDraggableServiceWindow : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform window;
        RectTransform canvasRect;
        Canvas canvas;
        Vector2 dragOffset;
        bool dragging;

        void Awake()
        {
            if (window == null) window = transform.parent as RectTransform;
            canvas = GetComponentInParent<Canvas>();
            canvasRect = canvas != null ? canvas.transform as RectTransform : null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (window == null || canvasRect == null || canvas == null) return;
            RectTransform parent = window.parent as RectTransform;
            Vector2 local;
            if (parent == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, eventData.position, eventData.pressEventCamera, out local)) return;
            // Keeping this offset stops the window from jumping to the pointer. With the window at
            // (200, 100) and the pointer at (250, 120), the offset is (−50, −20).
            dragOffset = window.anchoredPosition - local;
            dragging = true;
            UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || window == null || canvasRect == null || canvas == null) return;
            RectTransform parent = window.parent as RectTransform;
            if (parent == null) return;
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, eventData.position, eventData.pressEventCamera, out local))
                window.anchoredPosition = Clamp(window, local + dragOffset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
            UIUtils.EndUIDrag(this);
        }

        /// <summary>
        /// Ending here too means a handle disabled mid-drag does not leave a UI drag open.
        /// </summary>
        void OnDisable() { dragging = false; UIUtils.EndUIDrag(this); }

        /// <summary>
        /// Clamps against the parent rect, inset by half the window size but by no more than 100
        /// horizontally and 36 vertically. A half-width of 60 gives an inset of 60, and a
        /// half-width of 250 gives 100.
        /// </summary>
        static Vector2 Clamp(RectTransform window, Vector2 wantedPivotPosition)
        {
            Vector2 half = window.rect.size * 0.5f;
            Rect parent = ((RectTransform)window.parent).rect;
            float minX = parent.xMin + Mathf.Min(half.x, 100f);
            float maxX = parent.xMax - Mathf.Min(half.x, 100f);
            float minY = parent.yMin + Mathf.Min(half.y, 36f);
            float maxY = parent.yMax - Mathf.Min(half.y, 36f);
            return new Vector2(Mathf.Clamp(wantedPivotPosition.x, minX, maxX),
                Mathf.Clamp(wantedPivotPosition.y, minY, maxY));
        }
    }
}
