/*
 * Opens a small popup menu on a right-click over a unit frame, and makes a left-click on the
 * player frame target the local player while frames are locked. Open removes a menu that is
 * already open, then builds a new one under the controller's canvas at runtime. Each button calls
 * a controller action and then closes the menu. Update closes the menu when the controller goes
 * away or is disabled, frames are unlocked, the source frame stops being valid, or a click lands
 * outside it. WTUnitFrameLayout holds a frame's saved position, scale and enabled flag.
 */
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElriTec
{
    public sealed class WTUnitFrameContextMenu : MonoBehaviour
    {
        /// <summary>
        /// These sizes set both the menu's overall size and the layout of each button inside it.
        /// </summary>
        const float Width = 132f;
        const float ButtonHeight = 24f;
        const float Padding = 4f;

        WTUnitFrameController controller;
        WTUnitFrameKind sourceKind;
        RectTransform canvasRect;
        RectTransform menuRect;
        /// <summary>
        /// Frame in which the menu was built; Update ignores clicks in that frame, so input from
        /// that same frame cannot close the new menu at once.
        /// </summary>
        int openedFrame;

        internal static void Open(WTUnitFrameController owner, WTUnitFrameKind kind, PointerEventData eventData)
        {
            if (owner == null || eventData == null) return;
            // Inactive objects are included so that a hidden previous menu is also replaced.
            WTUnitFrameContextMenu existing = FindAnyObjectByType<WTUnitFrameContextMenu>(FindObjectsInactive.Include);
            if (existing != null) Destroy(existing.gameObject);
            RectTransform parent = owner.CanvasRect;
            // With no canvas nothing is built, but the previous menu has already been destroyed.
            if (parent == null) return;
            GameObject go = new GameObject("WT Unit Frame Context Menu", typeof(RectTransform), typeof(Image), typeof(WTUnitFrameContextMenu));
            go.layer = parent.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top-left pivot, the anchored position is the menu's top-left corner, which
            // ClampPosition relies on.
            rect.pivot = new Vector2(0f, 1f);
            WTUnitFrameContextMenu menu = go.GetComponent<WTUnitFrameContextMenu>();
            menu.controller = owner; menu.sourceKind = kind; menu.canvasRect = parent; menu.menuRect = rect;
            menu.Build(eventData);
        }

        void Build(PointerEventData eventData)
        {
            // Height is padding on both sides plus the buttons: Focus gives 4*2 + 2*24 = 56, any
            // other kind gives 32.
            int buttonCount = sourceKind == WTUnitFrameKind.Focus ? 2 : 1;
            menuRect.sizeDelta = new Vector2(Width, Padding * 2f + buttonCount * ButtonHeight);
            GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.96f);
            if (sourceKind == WTUnitFrameKind.Target)
            {
                CreateButton("Set Focus", 0, () => controller.SetFocusFromCurrentTarget());
            }
            else
            {
                CreateButton("Target Focus", 0, () => controller.TargetFocus());
                CreateButton("Clear Focus", 1, () => controller.ClearFocus());
            }
            Vector2 local;
            // If the screen point cannot be mapped into the canvas, the menu falls back to the
            // canvas origin.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, eventData.pressEventCamera, out local))
                local = Vector2.zero;
            // The menu sits 8 units right of and below the cursor and is then kept inside the
            // canvas.
            menuRect.anchoredPosition = ClampPosition(local + new Vector2(8f, -8f));
            openedFrame = Time.frameCount;
        }

        void CreateButton(string label, int index, UnityEngine.Events.UnityAction action)
        {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Buttons stack down from the top padding: index 0 sits at -4 and index 1 at -28. A
            // height of 23 leaves a 1-unit gap between them.
            rect.anchoredPosition = new Vector2(0f, -Padding - index * ButtonHeight);
            rect.sizeDelta = new Vector2(Width - Padding * 2f, ButtonHeight - 1f);
            go.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            // Every click runs the action first and then destroys the menu.
            go.GetComponent<Button>().onClick.AddListener(() => { action(); Close(); });
            GameObject labelGo = new GameObject("Text", typeof(RectTransform), typeof(Text)) { layer = gameObject.layer };
            RectTransform labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.SetParent(go.transform, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.sizeDelta = Vector2.zero;
            Text text = labelGo.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 13;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            text.text = label;
            // The label does not catch raycasts, so clicks reach the Button beneath it.
            text.raycastTarget = false;
        }

        void Update()
        {
            if (controller == null || !controller.isActiveAndEnabled || controller.FramesUnlocked || !IsSourceStillValid())
            {
                Close();
                return;
            }
            // Validity is checked every frame. The outside-click test only starts after the
            // opening frame.
            if (Time.frameCount <= openedFrame) return;
            if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !RectTransformUtility.RectangleContainsScreenPoint(menuRect, Input.mousePosition, null))
                Close();
        }

        bool IsSourceStillValid()
        {
            if (sourceKind == WTUnitFrameKind.Target) return controller.CanSetFocusFromCurrentTarget();
            // Any kind other than Target or Focus counts as invalid, which closes the menu.
            return sourceKind == WTUnitFrameKind.Focus && controller.HasResolvableFocus();
        }

        Vector2 ClampPosition(Vector2 position)
        {
            if (canvasRect == null) return position;
            Rect reference = canvasRect.rect;
            // X stays between the canvas's left edge and its right edge minus the menu width. With
            // an x range of -960..960 and a width of 132, x is at most 828. Because the pivot is
            // at the top, y must stay at least one menu height above the bottom.
            position.x = Mathf.Clamp(position.x, reference.xMin, reference.xMax - menuRect.rect.width);
            position.y = Mathf.Clamp(position.y, reference.yMin + menuRect.rect.height, reference.yMax);
            return position;
        }

        void Close()
        {
            // Destroy takes effect at the end of the current frame.
            if (gameObject != null) Destroy(gameObject);
        }
    }

    public sealed class WTUnitFrameContextTrigger : MonoBehaviour, IPointerClickHandler
    {
        WTUnitFrameController controller;
        WTUnitFrameKind kind;

        internal void Configure(WTUnitFrameController value, WTUnitFrameKind frameKind)
        {
            controller = value;
            kind = frameKind;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || controller == null) return;
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                controller.OpenContextMenu(kind, eventData);
                return;
            }
            // A left-click on the player frame while frames are locked sends a command to target
            // the local player's own network identity.
            if (eventData.button == PointerEventData.InputButton.Left && kind == WTUnitFrameKind.Player && !controller.FramesUnlocked)
            {
                Player player = Player.localPlayer;
                if (player != null && player.netIdentity != null) player.CmdSetTarget(player.netIdentity);
            }
        }
    }

    [System.Serializable]
    public sealed class WTUnitFrameLayout
    {
        public Vector2 normalizedPosition;
        public float scale = 1f;
        public bool enabled = true;

        /// <summary>
        /// Only the scale is limited here, to between 0.5 and 1.5. The position is left as it is.
        /// </summary>
        public void Clamp() { scale = Mathf.Clamp(scale, 0.5f, 1.5f); }

        public WTUnitFrameLayout Clone()
        {
            // normalizedPosition is a Vector2 struct, so the clone holds its own copy.
            return new WTUnitFrameLayout { enabled = enabled, normalizedPosition = normalizedPosition, scale = scale };
        }
    }
}
