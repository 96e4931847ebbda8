/*
 * Lets a settings panel be moved by dragging its header. The handle records the grab offset
 * against the header's parent, passes each canvas-local pointer position through the panel's
 * SetDraggedPosition, and has the panel save its position when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ElriTec
{
    internal sealed class WTUnitFrameSettingsDragHandle : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private WTUnitFrameSettingsPanel panel;
        private RectTransform target;
        private Vector2 offset;
        private bool dragging;

        internal void Configure(WTUnitFrameSettingsPanel value,
            RectTransform header)
        {
            panel = value;
            // The header's parent is what moves, so dragging the header carries the whole panel. A
            // null header leaves target null, and every drag is then ignored.
            target = header != null ? header.parent as RectTransform : null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (panel == null || target == null) return;
            bool success;
            Vector2 local = panel.CanvasLocalPointer(eventData, out success);
            if (!success) return;
            // The new position is always the pointer plus this offset, so the grabbed point stays
            // under the cursor.
            offset = target.anchoredPosition - local;
            dragging = true;
            quaviNix.UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || panel == null) return;
            bool success;
            Vector2 local = panel.CanvasLocalPointer(eventData, out success);
            if (success) panel.SetDraggedPosition(local + offset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            quaviNix.UIUtils.EndUIDrag(this);
            panel.SavePosition();
        }

        private void OnDisable() { EndDrag(); }
        private void OnDestroy() { EndDrag(); }

        /// <summary>
        /// Clears the flag on disable or destroy without calling SavePosition.
        /// </summary>
        private void EndDrag()
        {
            dragging = false;
            quaviNix.UIUtils.EndUIDrag(this);
        }
    }
}
