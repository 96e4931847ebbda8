/*
 * Two small pointer helpers for the character sheet. The drag handle moves a target RectTransform
 * with the pointer and keeps the offset from where it was grabbed, unless the press began on a
 * Button or a TMP input field. Each move is also sent to the target as an OnWindowDrag message.
 * The hold button calls onRepeat while the left button stays pressed, first after 0.45 seconds and
 * then faster as repeats add up, and it stops on release or when the pointer leaves.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class UICharacterSheetDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform target;
        RectTransform dragPlane;
        Vector3 cursorOffset;
        bool dragging;

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Cleared first so that any refused start (an interactive control, no parent rect, or
            // the pointer off the plane) also keeps OnDrag from moving the window.
            dragging = false;
            if (target == null || IsInteractive(eventData)) return;
            dragPlane = target.parent as RectTransform;
            if (dragPlane == null || !RectTransformUtility.ScreenPointToWorldPointInRectangle(
                dragPlane, eventData.position, eventData.pressEventCamera, out Vector3 pointer)) return;
            // Example: a target at (100, 50, 0) grabbed at (120, 60, 0) stores (-20, -10, 0), so
            // the window keeps the same point under the cursor instead of snapping its pivot to
            // it.
            cursorOffset = target.position - pointer;
            dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || dragPlane == null || !RectTransformUtility.ScreenPointToWorldPointInRectangle(
                dragPlane, eventData.position, eventData.pressEventCamera, out Vector3 pointer)) return;
            target.position = pointer + cursorOffset;
            // DontRequireReceiver means no error is raised when nothing on the target handles the
            // message.
            target.SendMessage("OnWindowDrag", eventData, SendMessageOptions.DontRequireReceiver);
        }

        static bool IsInteractive(PointerEventData eventData)
        {
            GameObject pressed = eventData.pointerPressRaycast.gameObject;
            return pressed != null && (pressed.GetComponentInParent<Button>() != null || pressed.GetComponentInParent<TMPro.TMP_InputField>() != null);
        }
    }

    public sealed class UICharacterSheetHoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public Action onRepeat;
        bool held;
        float next;
        int repeats;
        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            held = true;
            repeats = 0;
            // Unscaled time keeps the repeat working while Time.timeScale is zero.
            next = Time.unscaledTime + 0.45f;
        }
        public void OnPointerUp(PointerEventData e) { held = false; }
        public void OnPointerExit(PointerEventData e) { held = false; }
        void Update()
        {
            if (!held || Time.unscaledTime < next) return;
            onRepeat?.Invoke();
            repeats++;
            // After the 1st to 11th calls the wait is 0.09 s, after the 12th to 39th it is 0.045
            // s, and after that it is 0.02 s.
            next = Time.unscaledTime + (repeats < 12 ? 0.09f : repeats < 40 ? 0.045f : 0.02f);
        }
    }
}
