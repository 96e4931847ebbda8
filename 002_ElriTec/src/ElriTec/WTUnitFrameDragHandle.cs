/*
 * Overlays a unit frame with a tinted, labelled drag surface and turns pointer drags on it into
 * frame moves, but only while the controller reports frames unlocked. Create builds the hidden
 * overlay, Configure must then supply the controller, kind and frame rect, and SyncToFrame
 * re-stretches the overlay over its parent. A drag records the grab offset in OnBeginDrag, feeds
 * pointer positions to the controller's SetFramePosition in OnDrag, and calls SaveSettings in
 * OnEndDrag. Disabling or destroying the overlay clears the drag flags without saving.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElriTec
{
    // A tinted, labelled hit area parented over one display frame. It is
    // created on demand and starts inactive.
    public sealed class WTUnitFrameDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Null until Configure runs, and OnBeginDrag ignores drags while it is null.
        /// </summary>
        private WTUnitFrameController controller;
        private WTUnitFrameKind kind;
        private RectTransform target;
        /// <summary>
        /// Holds the target position minus the canvas-local grab point, so the frame keeps the same
        /// spot under the pointer instead of jumping its anchor to it.
        /// </summary>
        private Vector2 offset;
        /// <summary>
        /// Only OnBeginDrag sets this, after its checks pass, so OnDrag and OnEndDrag act only on
        /// drags that started validly.
        /// </summary>
        private bool dragging;

        /// <summary>
        /// The handle comes back unconfigured, so the caller must call Configure before drags take
        /// effect.
        /// </summary>
        internal static WTUnitFrameDragHandle Create(RectTransform frame,
            WTUnitFrameKind kind)
        {
            GameObject go = new GameObject(
                OverlayName(kind),
                typeof(RectTransform), typeof(Image),
                typeof(WTUnitFrameDragHandle));
            go.layer = frame.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(frame, false);
            // Zero-to-one anchors with a zero size delta stretch the overlay to cover the whole
            // frame.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            go.GetComponent<Image>().color =
                new Color(0.12f, 0.30f, 0.58f, 0.52f);

            WTUnitFrameDragHandle handle =
                go.GetComponent<WTUnitFrameDragHandle>();
            GameObject textGo = new GameObject(
                "Label", typeof(RectTransform), typeof(Text))
            { layer = go.layer };
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            textRt.SetParent(go.transform, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.sizeDelta = Vector2.zero;
            Text text = textGo.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>(
                "LegacyRuntime.ttf");
            text.fontSize = 14;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(0.88f, 0.94f, 1f, 1f);
            // The label takes no raycasts, so the tinted Image underneath receives the drag
            // events.
            text.raycastTarget = false;
            text.text = OverlayName(kind);
            go.SetActive(false);
            return handle;
        }

        /// <summary>
        /// Any kind other than Target or Focus falls back to "Player".
        /// </summary>
        private static string OverlayName(WTUnitFrameKind kind)
        {
            switch (kind)
            {
                case WTUnitFrameKind.Target: return "Target";
                case WTUnitFrameKind.Focus: return "Focus";
                default: return "Player";
            }
        }

        internal void Configure(WTUnitFrameController value,
            WTUnitFrameKind frameKind, RectTransform rect)
        {
            controller = value;
            kind = frameKind;
            target = rect;
        }

        /// <summary>
        /// Sizes the overlay relative to its parent transform, not to target; target only has to be
        /// set for the reset to run.
        /// </summary>
        internal void SyncToFrame()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || target == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Locked frames, or a handle not yet configured, ignore the drag entirely.
            if (controller == null || !controller.FramesUnlocked ||
                target == null) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    controller.CanvasRect, eventData.position,
                    eventData.pressEventCamera, out local)) return;
            // Example: a frame at (100, 50) grabbed at canvas point (120, 40) gives offset (-20,
            // 10), so moving the pointer to (200, 40) places the frame at (180, 50).
            offset = target.anchoredPosition - local;
            dragging = true;
            WTMouseoverFrameTarget.SetUnitFrameDragging(true);
            quaviNix.UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 local;
            if (!dragging || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    controller.CanvasRect, eventData.position,
                    eventData.pressEventCamera, out local)) return;
            // The controller applies the position; the handle never moves target directly.
            controller.SetFramePosition(kind, local + offset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            WTMouseoverFrameTarget.SetUnitFrameDragging(false);
            quaviNix.UIUtils.EndUIDrag(this);
            // Saves once per completed drag rather than on every move.
            controller.SaveSettings();
        }

        private void OnDisable() { EndDrag(); }
        private void OnDestroy() { EndDrag(); }

        /// <summary>
        /// Runs whether or not a drag is active and does not call SaveSettings.
        /// </summary>
        private void EndDrag()
        {
            dragging = false;
            WTMouseoverFrameTarget.SetUnitFrameDragging(false);
            quaviNix.UIUtils.EndUIDrag(this);
        }
    }
}
