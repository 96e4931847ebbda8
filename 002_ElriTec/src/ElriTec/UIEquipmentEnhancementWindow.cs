/*
 * Builds and runs a runtime window where the local player picks one piece of equipment and asks a
 * PlayerEquipmentEnhancement component to enhance it. Initialize builds the whole hierarchy once
 * under the inventory's Canvas. Show, Hide and Toggle bind the local player and install or release
 * a static right-click hook on UIInventory, so right-clicking inventory equipment selects it. A
 * selection is kept as container, slot index and an item snapshot, and Update checks it again
 * every 0.2 seconds. RequestEnhancement records the service's result sequence and sends the
 * command; when Update sees that sequence change, it shows the outcome, plays the slot animation
 * and refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Build parents the window to the Canvas, not to this component's GameObject, so the visible
    /// hierarchy sits outside this object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UIEquipmentEnhancementWindow : MonoBehaviour
    {
        private const float WindowWidth = 420f;
        private const float WindowHeight = 500f;
        /// <summary>
        /// These layout values are measured from the window's bottom edge. The button spans 16 to
        /// 50 (16 + 34), and the result block starts at 64, which leaves a 14-unit gap above the
        /// button.
        /// </summary>
        public const float ResultGapAboveButton = 64f;
        public const float ResultBlockHeight = 72f;
        public const float EnhanceButtonBottom = 16f;
        public const float EnhanceButtonHeight = 34f;
        private UIInventory inventoryUI;
        private WTWindowTransition transition;
        /// <summary>
        /// References to parts of the built hierarchy, kept so the layout and visibility can change
        /// as the selection changes.
        /// </summary>
        private RectTransform windowRect, slotRect, emptyHelperRect, detailPanel, selectedInfo;
        private Image selectedIcon, slotGlow, slotRing;
        private Image[] slotSparks;
        /// <summary>
        /// The running slot animation, either the charge loop or the result pulse. It is always
        /// stopped before a new one starts, so only one animates the slot at a time.
        /// </summary>
        private Coroutine slotPulse;
        /// <summary>
        /// A static 1x1 white sprite, created lazily and shared by every instance, used to draw the
        /// glow, ring and sparks.
        /// </summary>
        private static Sprite solid;
        private Text itemName, itemGrade, enhancementPreview, emptySlotLabel, emptyHelper, failureText, resultText;
        private Text[] detailValueRows = new Text[5];
        private Color resultRestColor = Color.white;
        private Button removeButton, enhanceButton;
        private PlayerEquipmentEnhancement service;
        private Player boundPlayer;
        /// <summary>
        /// Together with selectedIndex and selectedItem this identifies the selection. The flag
        /// picks the equipment or inventory container, and -1 means no slot is selected.
        /// </summary>
        private bool selectedEquipped;
        private int selectedIndex = -1;
        /// <summary>
        /// A snapshot of the item as it was when selected. TryGetSelectedItem compares the live
        /// slot against it to notice that the item was moved or replaced.
        /// </summary>
        private Item selectedItem;
        private bool hasSelection;
        private bool isDestroying;
        private bool waitingForResult;
        /// <summary>
        /// The value of service.attemptResultSequence when the request was sent. Any later
        /// difference means a result has arrived.
        /// </summary>
        private uint waitingForSequence;
        private float requestStartedAt;
        /// <summary>
        /// An unscaled-time deadline for the next periodic check of the selection in Update.
        /// </summary>
        private float nextRefreshAt;

        /// <summary>
        /// Runs only once: it returns at once if it has already run or if the owner is null.
        /// Without a Canvas above the owner it logs an error and disables the component, and the
        /// window is never built.
        /// </summary>
        public void Initialize(UIInventory owner)
        {
            if (inventoryUI != null || owner == null) return;
            inventoryUI = owner;
            Canvas overlay = owner.GetComponentInParent<Canvas>();
            if (overlay == null)
            {
                Debug.LogError("Enhancement window requires the existing UI Canvas.");
                enabled = false;
                return;
            }
            Build(overlay.transform);
            // The transition is added after Build and set up from the freshly built layout, then
            // hidden. The window therefore starts closed, and the escape handler on the cancel
            // panel routes to Hide.
            transition = windowRect.gameObject.AddComponent<WTWindowTransition>();
            transition.InitializeFromCurrentState();
            windowRect.gameObject.AddComponent<UICancelPanel>().onTransitionEscape = Hide;
            transition.HideImmediate();
        }

        /// <summary>
        /// Does nothing before Initialize has built the window. It binds whoever is the local
        /// player right now; if there is none, the selection is cleared and the window stays
        /// hidden.
        /// </summary>
        public void Show()
        {
            if (windowRect == null) return;
            BindLocalPlayer();
            if (boundPlayer == null)
            {
                ClearSelection(null);
                if (transition != null) transition.HideImmediate();
                return;
            }
            // Moving the window to the last sibling under the Canvas makes it draw on top of the
            // other UI there.
            windowRect.SetAsLastSibling();
            // The content is refreshed before the open animation starts, so it never shows stale
            // item data.
            RefreshSelectedPresentation();
            RefreshDetails();
            if (transition != null) transition.ShowAnimated();
            else windowRect.gameObject.SetActive(true);
            ClaimInventoryRightClick(true);
        }

        /// <summary>
        /// The right-click claim is released and the slot effects are stopped first, so this also
        /// happens when the window was never built.
        /// </summary>
        public void Hide()
        {
            ClaimInventoryRightClick(false);
            ClearSlotGlow();
            if (windowRect == null) return;
            if (transition != null)
            {
                // A close already in progress is left alone. A window that is not open is hidden
                // at once. Otherwise the animated hide is given a callback that clears the
                // selection.
                if (transition.IsClosing) return;
                if (!transition.IsOpen)
                {
                    ClearSelection(null);
                    transition.HideImmediate();
                    return;
                }
                transition.HideAnimated(() => ClearSelection(null));
                return;
            }
            ClearSelection(null);
            windowRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// The hide without animation, used by Update when the local player changes under an open
        /// window.
        /// </summary>
        private void HideImmediate()
        {
            ClaimInventoryRightClick(false);
            ClearSlotGlow();
            ClearSelection(null);
            if (transition != null) transition.HideImmediate();
            else if (windowRect != null) windowRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// isDestroying is set first so that RefreshSelectedPresentation, RefreshDetails and
        /// ClearSelection stop touching UI objects from here on. The static right-click hook is
        /// released so it no longer points at this instance.
        /// </summary>
        private void OnDestroy()
        {
            isDestroying = true;
            UICancelPanel cancelPanel = GetComponent<UICancelPanel>();
            if (cancelPanel != null) cancelPanel.onTransitionEscape = null;
            ClaimInventoryRightClick(false);
            ClearSelectionState();
            inventoryUI = null;
            transition = null;
            windowRect = null;
            boundPlayer = null;
            service = null;
        }

        /// <summary>
        /// When there is no transition, IsOpen cannot be read, so Toggle always calls Show.
        /// </summary>
        public void Toggle()
        {
            if (windowRect == null) return;
            if (transition != null && transition.IsOpen) Hide(); else Show();
        }

        /// <summary>
        /// equipmentRightClickClaim is a static slot that other code can also fill. On release it
        /// is cleared only if it still holds this window's handler, so another owner's claim is
        /// kept.
        /// </summary>
        private void ClaimInventoryRightClick(bool open)
        {
            if (open) UIInventory.equipmentRightClickClaim = ClaimInventoryForEnhancement;
            else if (UIInventory.equipmentRightClickClaim == ClaimInventoryForEnhancement)
                UIInventory.equipmentRightClickClaim = null;
        }

        /// <summary>
        /// Only inventory slots are claimed this way (equipped is false). The claim is refused
        /// while the window is inactive in the hierarchy or when the click came from a player who
        /// is not the local one.
        /// </summary>
        private bool ClaimInventoryForEnhancement(Player player, int index)
        {
            if (windowRect == null || !windowRect.gameObject.activeInHierarchy) return false;
            if (player == null || player != Player.localPlayer) return false;
            return TrySelectSource(false, index);
        }

        /// <summary>
        /// Rebinds first if the local player has changed. It accepts only a slot whose amount is
        /// exactly 1 and whose data is an EquipmentItem, and it returns false for a bad container,
        /// an index out of range or any other item.
        /// </summary>
        public bool TrySelectSource(bool equipped, int index)
        {
            if (Player.localPlayer == null) return false;
            if (boundPlayer != Player.localPlayer) BindLocalPlayer();
            if (boundPlayer == null) return false;
            ItemContainer container = equipped ? boundPlayer.equipment : boundPlayer.inventory;
            if (container == null || index < 0 || index >= container.slots.Count) return false;
            ItemSlot source = container.slots[index];
            if (source.amount != 1 || !(source.item.data is EquipmentItem)) return false;
            SelectItem(equipped, index, source.item);
            return true;
        }

        /// <summary>
        /// The order matters. A changed local player hides the window at once, a closed inventory
        /// hides it with animation, and nothing else runs while the close animation plays. Only
        /// then are the pending result and the periodic check handled.
        /// </summary>
        private void Update()
        {
            if (windowRect == null || !windowRect.gameObject.activeSelf) return;
            if (Player.localPlayer == null || Player.localPlayer != boundPlayer)
            {
                BindLocalPlayer();
                HideImmediate();
                return;
            }
            if (inventoryUI != null && !inventoryUI.IsLogicallyOpen)
            {
                Hide();
                return;
            }
            if (transition != null && transition.IsClosing) return;

            // Inequality rather than a larger value is the test, so any new sequence number counts
            // as the response to the pending request.
            if (waitingForResult && service != null && service.attemptResultSequence != waitingForSequence)
            {
                waitingForResult = false;
                WTEnhancementFeedbackKind kind = WTEnhancementFeedback.For(service.lastOutcome);
                if (kind != WTEnhancementFeedbackKind.None && boundPlayer != null)
                    WTCelebrationFeedback.PlayEnhancement(boundPlayer.transform, kind);
                resultText.text = FormatResult(service.lastOutcome, service.lastAttemptMessage);
                PresentSlotResult(kind);
                // The snapshot is updated to the upgraded item before the presentation refresh.
                // Otherwise the Equals check in TryGetSelectedItem could reject the item whose
                // level just changed and clear the selection.
                RefreshSelectedAfterResult();
                RefreshSelectedPresentation();
                RefreshDetails();
            }
            else if (waitingForResult && Time.unscaledTime - requestStartedAt > 10f)
            {
                waitingForResult = false;
                resultText.text = "No server response received. Check the item before retrying.";
            }

            // Throttled to every 0.2 seconds: a check at 5.00 sets the next one to 5.20. Each
            // check confirms the selected slot still holds the same item and refreshes the cost,
            // chance and button state.
            if (Time.unscaledTime >= nextRefreshAt)
            {
                nextRefreshAt = Time.unscaledTime + 0.20f;
                Item refreshedItem;
                if (hasSelection && !TryGetSelectedItem(out refreshedItem))
                    ClearSelection("Selected item changed. Drop it into the slot again.");
                RefreshDetails();
            }
        }

        /// <summary>
        /// service is null when there is no local player or the player lacks the component. Every
        /// user of service checks for that.
        /// </summary>
        private void BindLocalPlayer()
        {
            boundPlayer = Player.localPlayer;
            service = boundPlayer != null ? boundPlayer.GetComponent<PlayerEquipmentEnhancement>() : null;
        }

        private void Build(Transform canvas)
        {
            // The window is 420 by 500, centered on the Canvas, with a raycast-target background
            // image so clicks do not pass through to UI behind it.
            GameObject go = new GameObject("WT Equipment Enhancement", typeof(RectTransform), typeof(Image));
            go.layer = canvas.gameObject.layer;
            windowRect = go.GetComponent<RectTransform>();
            windowRect.SetParent(canvas, false);
            windowRect.anchorMin = windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            windowRect.pivot = new Vector2(0.5f, 0.5f);
            windowRect.anchoredPosition = Vector2.zero;
            windowRect.sizeDelta = new Vector2(WindowWidth, WindowHeight);
            go.GetComponent<Image>().raycastTarget = true;
            go.AddComponent<WTUIWindow>().ApplyTheme(WTUIThemeManager.Current);
            // The frame added by the window theme is moved to the first sibling so it draws behind
            // every element created next.
            Transform frame = go.transform.Find("WTUIWindowFrame");
            if (frame != null) frame.SetAsFirstSibling();
            RectTransform header = CreatePanel(go.transform, "Header", WTUIPanelSurface.Header, new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 38));
            // A fully transparent image still receives raycasts. It covers the whole header, so
            // dragging anywhere on the header moves windowRect.
            RectTransform headerDragSurface = CreateRect(header, "Header Drag Surface", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image dragImage = headerDragSurface.gameObject.AddComponent<Image>();
            dragImage.color = new Color(0, 0, 0, 0);
            dragImage.raycastTarget = true;
            WTDraggableServiceWindow draggable = headerDragSurface.gameObject.AddComponent<WTDraggableServiceWindow>();
            draggable.window = windowRect;
            Text title = CreateLabel(headerDragSurface, "Title", "EQUIPMENT ENHANCEMENT", new Vector2(12, 0), new Vector2(300, 38), 16, TextAnchor.MiddleLeft, WTUITextRole.Highlight);
            title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0, 0.5f);
            title.rectTransform.pivot = new Vector2(0, 0.5f);
            title.rectTransform.anchoredPosition = new Vector2(12, 0);
            // The close button is 25 by 25, centered 20 units in from the header's right edge.
            Component closeButton = CreateButton(header, "Close", "X", Close, WTUIButtonVariant.Danger);
            closeButton.GetComponent<WTUIButton>().SetIcon(WTUIButtonIcon.Close);
            RectTransform closeRect = closeButton.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(1, 0.5f);
            closeRect.pivot = new Vector2(.5f, .5f);
            closeRect.anchoredPosition = new Vector2(-20, 0);
            closeRect.sizeDelta = new Vector2(25, 25);

            // The slot is 88 by 88. While empty it is centered horizontally, with its top edge 145
            // units below the window top. RefreshSelectedPresentation moves it when an item is
            // selected.
            RectTransform slot = CreatePanel(go.transform, "Enhancement Item Slot", WTUIPanelSurface.Section, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -145f), new Vector2(88f, 88f));
            slotRect = slot;
            // Drops onto the slot are handled by the drop target, which is given this window.
            WTEnhancementItemDropTarget dropTarget = slot.gameObject.AddComponent<WTEnhancementItemDropTarget>();
            dropTarget.Initialize(this);
            RectTransform iconRoot = CreateRect(slot, "Item Icon", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(70, 70));
            selectedIcon = iconRoot.gameObject.AddComponent<Image>();
            selectedIcon.color = new Color(1f, 1f, 1f, 0f);
            selectedIcon.raycastTarget = false;
            selectedIcon.preserveAspect = true;
            // The glow, ring and sparks are created after the icon, so as later siblings they draw
            // over it.
            RectTransform selectedBackground = CreateRect(slot, "Result Glow", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            slotGlow = selectedBackground.gameObject.AddComponent<Image>();
            slotGlow.sprite = Solid();
            slotGlow.color = new Color(1f, 0.86f, 0.35f, 0f);
            slotGlow.raycastTarget = false;
            slotRing = CreateEffectImage(slot, "Result Ring", new Vector2(78, 78));
            slotSparks = new Image[4];
            for (int spark = 0; spark < slotSparks.Length; spark++)
                slotSparks[spark] = CreateEffectImage(slot, "Result Spark " + spark, new Vector2(8, 8));
            // The empty-slot text stretches over the slot with a sizeDelta of -12, an inset of 6
            // units on each side.
            emptySlotLabel = CreateLabel(slot, "Empty Slot Text", "Drag\nequipment\nhere", Vector2.zero, Vector2.zero, 12, TextAnchor.MiddleCenter, WTUITextRole.Muted);
            RectTransform emptyText = emptySlotLabel.rectTransform;
            emptyText.anchorMin = Vector2.zero;
            emptyText.anchorMax = Vector2.one;
            emptyText.pivot = new Vector2(0.5f, 0.5f);
            emptyText.anchoredPosition = Vector2.zero;
            emptyText.sizeDelta = new Vector2(-12f, -12f);
            // The helper's top edge is at -241. The empty slot spans -145 to -233, so the helper
            // sits 8 units below it.
            emptyHelper = CreateLabel(go.transform, "Empty Helper", "From Inventory or equipped gear", Vector2.zero, new Vector2(300f, 30f), 12, TextAnchor.MiddleCenter, WTUITextRole.Muted);
            emptyHelperRect = emptyHelper.rectTransform;
            emptyHelperRect.anchorMin = emptyHelperRect.anchorMax = new Vector2(0.5f, 1f);
            emptyHelperRect.pivot = new Vector2(0.5f, 1f);
            emptyHelperRect.anchoredPosition = new Vector2(0f, -241f);

            // Placed at x 120 from the left. The selected slot occupies 18 to 106 there, so the
            // info block starts 14 units to its right.
            selectedInfo = CreateRect(go.transform, "Selected Item Info", new Vector2(0, 1), new Vector2(0, 1), new Vector2(120, -56), new Vector2(278, 140));
            itemName = CreateLabel(selectedInfo, "Selected Item Name", "", Vector2.zero, new Vector2(246, 30), 15, TextAnchor.MiddleLeft, WTUITextRole.Highlight);
            itemGrade = CreateLabel(selectedInfo, "Selected Item Grade", "", new Vector2(0, -31), new Vector2(278, 24), 12, TextAnchor.MiddleLeft, WTUITextRole.Muted);
            enhancementPreview = CreateLabel(selectedInfo, "Enhancement Stat Preview", "", new Vector2(0, -54), new Vector2(278, 58), 10, TextAnchor.UpperLeft, WTUITextRole.Primary);
            enhancementPreview.horizontalOverflow = HorizontalWrapMode.Wrap;
            enhancementPreview.verticalOverflow = VerticalWrapMode.Truncate;
            // RefreshSelectedPresentation finds this label by its object name, so the name must
            // stay as it is.
            CreateLabel(selectedInfo, "Selected Item Source", "Inventory / Equipment", new Vector2(0, -114), new Vector2(278, 18), 11, TextAnchor.MiddleLeft, WTUITextRole.Primary).name = "Selected Item Source";
            removeButton = CreateButton(selectedInfo, "Remove Selection", "X", ClearSelectionFromButton, WTUIButtonVariant.Danger);
            removeButton.GetComponent<WTUIButton>().SetIcon(WTUIButtonIcon.Close);
            RectTransform removeRect = removeButton.GetComponent<RectTransform>();
            removeRect.anchorMin = removeRect.anchorMax = new Vector2(1f, 1f);
            removeRect.pivot = new Vector2(1f, 1f);
            removeRect.anchoredPosition = new Vector2(-2, -2);
            removeRect.sizeDelta = new Vector2(25, 25);

            // Stretched across the window with a sizeDelta of -40, an inset of 20 on each side. It
            // runs from 202 to 376 units below the top.
            detailPanel = CreatePanel(go.transform, "Enhancement Details", WTUIPanelSurface.Dark, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -202), new Vector2(-40, 174));
            string[] labels = { "Current Enhancement", "Target Enhancement", "Success Chance", "Cost", "Material" };
            for (int i = 0; i < labels.Length; i++)
            {
                // The rows are 25 units apart starting at -10, so row 4 (Material) sits at -110.
                float y = -10 - i * 25;
                CreateLabel(detailPanel, "Detail Label " + i, labels[i], new Vector2(12, y), new Vector2(158, 21), 12, TextAnchor.MiddleLeft, WTUITextRole.Primary);
                detailValueRows[i] = CreateLabel(detailPanel, "Detail Value " + i, "", new Vector2(176, y), new Vector2(192, 21), 12, TextAnchor.MiddleRight, WTUITextRole.Highlight);
            }
            failureText = CreateLabel(detailPanel, "Failure Result", "", Vector2.zero, new Vector2(0, 32), 11, TextAnchor.MiddleLeft, WTUITextRole.Muted);
            // The failure line starts 137 units below the panel top and is 32 tall, so it ends at
            // 169, inside the panel's 174 height.
            SetStretchedTopText(failureText.rectTransform, 137f, 32f, 12f);
            failureText.horizontalOverflow = HorizontalWrapMode.Wrap;
            failureText.verticalOverflow = VerticalWrapMode.Overflow;
            resultText = CreateLabel(go.transform, "Result", "", Vector2.zero, new Vector2(380f, ResultBlockHeight), 15, TextAnchor.MiddleCenter, WTUITextRole.Highlight);
            resultText.horizontalOverflow = HorizontalWrapMode.Wrap;
            resultText.verticalOverflow = VerticalWrapMode.Overflow;
            // The label's color is captured right after creation, so PresentSlotResult and
            // RequestEnhancement can restore it after tinting for success or failure.
            resultRestColor = resultText.color;
            RectTransform resultRect = resultText.rectTransform;
            resultRect.anchorMin = resultRect.anchorMax = new Vector2(0.5f, 0f);
            resultRect.pivot = new Vector2(0.5f, 0f);
            resultRect.anchoredPosition = new Vector2(0, ResultGapAboveButton);
            resultRect.sizeDelta = new Vector2(380f, ResultBlockHeight);
            enhanceButton = CreateButton(go.transform, "Enhance", "ENHANCE", RequestEnhancement, WTUIButtonVariant.Primary);
            RectTransform enhanceRect = enhanceButton.GetComponent<RectTransform>();
            enhanceRect.anchorMin = enhanceRect.anchorMax = new Vector2(0.5f, 0f);
            enhanceRect.pivot = new Vector2(0.5f, 0f);
            enhanceRect.anchoredPosition = new Vector2(0f, EnhanceButtonBottom);
            enhanceRect.sizeDelta = new Vector2(180, EnhanceButtonHeight);
            // The button starts disabled. Only RefreshDetails enables it, and only once a valid
            // selection has attempt details and no request is pending.
            enhanceButton.interactable = false;
        }

        /// <summary>
        /// Stores the slot reference together with a snapshot of the item, and clears any earlier
        /// result message before redrawing.
        /// </summary>
        private void SelectItem(bool equipped, int index, Item item)
        {
            selectedEquipped = equipped;
            selectedIndex = index;
            selectedItem = item;
            hasSelection = true;
            resultText.text = "";
            RefreshSelectedPresentation();
            RefreshDetails();
        }

        /// <summary>
        /// Takes no arguments so it can be used as the remove button's UnityAction. The null
        /// message leaves the result text unchanged.
        /// </summary>
        private void ClearSelectionFromButton()
        {
            ClearSelection(null);
        }

        /// <summary>
        /// A null message keeps the current result text. During destruction only the state is reset
        /// and no UI object is touched.
        /// </summary>
        private void ClearSelection(string message)
        {
            ClearSelectionState();
            if (isDestroying) return;
            if (resultText != null && message != null) resultText.text = message;
            RefreshSelectedPresentation();
            RefreshDetails();
        }

        private void ClearSelectionState()
        {
            hasSelection = false;
            selectedEquipped = false;
            selectedIndex = -1;
            selectedItem = new Item();
            // Clearing the waiting flag also means a response that is still in flight will be
            // ignored, and the ChargeSlot loop ends.
            waitingForResult = false;
        }

        private void RefreshSelectedPresentation()
        {
            if (isDestroying || selectedIcon == null) return;
            Item item = new Item();
            // The selection is checked again here, so a stale selection is drawn as an empty slot
            // even while hasSelection is still true.
            bool hasItem = hasSelection && TryGetSelectedItem(out item);
            selectedIcon.sprite = hasItem ? item.image : null;
            selectedIcon.color = hasItem ? Color.white : new Color(1, 1, 1, 0);
            emptySlotLabel.gameObject.SetActive(!hasItem);
            emptyHelper.gameObject.SetActive(!hasItem);
            selectedInfo.gameObject.SetActive(hasItem);
            removeButton.gameObject.SetActive(hasItem);
            // With an item, the slot moves to the top-left corner at (18, -56) beside the info
            // block. Without one, it returns to the centered position at (0, -145).
            slotRect.anchorMin = slotRect.anchorMax = hasItem ? new Vector2(0, 1) : new Vector2(.5f, 1);
            slotRect.pivot = hasItem ? new Vector2(0, 1) : new Vector2(.5f, 1);
            slotRect.anchoredPosition = hasItem ? new Vector2(18, -56) : new Vector2(0, -145f);
            emptyHelperRect.anchoredPosition = new Vector2(0f, -241f);
            if (hasItem)
            {
                itemName.text = item.displayName + " +" + item.UpgradeLevel;
                itemGrade.text = item.data is EquipmentItem equipment ? "Division " + equipment.division + " / Grade " + equipment.grade : "+" + item.UpgradeLevel;
                enhancementPreview.text = FormatStatPreview(item);
                selectedInfo.Find("Selected Item Source").GetComponent<Text>().text = selectedEquipped ? "Equipped" : "Inventory";
            }
            else if (enhancementPreview != null) enhancementPreview.text = "";
            detailPanel.gameObject.SetActive(hasItem);
        }

        /// <summary>
        /// Preview displays actual item-specific core-stat, weapon damage and defense deltas
        /// for the next enhancement level.
        /// </summary>
        public static string FormatStatPreview(Item item)
        {
            EquipmentItem equipment = item.data as EquipmentItem;
            if (equipment == null) return "";
            int currentLevel = item.UpgradeLevel;
            int nextLevel = currentLevel + 1;
            // Preview text for an item already at its maximum. For example, level 10 with a
            // maximum of 10 gives a next level of 11, which is above 10.
            if (nextLevel > equipment.MaxUpgradeLevel) return WTLocalization.Get("enhancement.preview.capped");

            // nextItem is given the next level so that the budget, damage and armor resolvers can
            // supply the values after enhancement.
            Item nextItem = item;
            nextItem.upgradeLevel = nextLevel;
            EquipmentCoreStatBudget before = EquipmentStatBudget.Resolve(item);
            EquipmentCoreStatBudget after = EquipmentStatBudget.Resolve(nextItem);
            List<string> parts = new List<string>(4);
            bool anyStat = false;
            bool numericChange = false;
            // A stat line is added only when the stat is positive before or after. anyStat records
            // that some line exists, and numericChange records that some value actually differs.
            if (before.main > 0 || after.main > 0)
            {
                parts.Add(WTLocalization.Get("enhancement.preview.main", new object[] { before.main, after.main }));
                anyStat = true;
                numericChange |= before.main != after.main;
            }
            if (before.vitality > 0 || after.vitality > 0)
            {
                parts.Add(WTLocalization.Get("enhancement.preview.vitality", new object[] { before.vitality, after.vitality }));
                anyStat = true;
                numericChange |= before.vitality != after.vitality;
            }
            int oldMin, oldMax, newMin, newMax;
            // Damage is shown only for weapons, and only when both the current and next damage
            // ranges resolve.
            if (item.data is WeaponItem && EquipmentWeaponDamage.TryResolve(item, out oldMin, out oldMax)
                && EquipmentWeaponDamage.TryResolve(nextItem, out newMin, out newMax))
            {
                parts.Add(WTLocalization.Get("enhancement.preview.damage", new object[] { oldMin, oldMax, newMin, newMax }));
                anyStat = true;
                numericChange |= oldMin != newMin || oldMax != newMax;
            }
            // Armor is resolved from the equipment data and a level number rather than from the
            // item.
            int oldDef = EquipmentArmorRating.Resolve(equipment, currentLevel);
            int newDef = EquipmentArmorRating.Resolve(equipment, nextLevel);
            if (oldDef > 0 || newDef > 0)
            {
                parts.Add(WTLocalization.Get("enhancement.preview.defense", new object[] { oldDef, newDef }));
                anyStat = true;
                numericChange |= oldDef != newDef;
            }
            // Example: main 12 to 12 with every other stat at 0 gives one main line and no numeric
            // change, so the no_change note is appended after the prefixed list.
            if (!anyStat) return WTLocalization.Get("enhancement.preview.no_change");
            string text = WTLocalization.Get("enhancement.preview.prefix", new object[] { nextLevel }) + ": " + string.Join("; ", parts.ToArray());
            if (!numericChange) text += " (" + WTLocalization.Get("enhancement.preview.no_change") + ")";
            return text;
        }

        /// <summary>
        /// Without a valid selection or a service, only the button is disabled. The row texts keep
        /// their old values, because the detail panel is hidden then.
        /// </summary>
        private void RefreshDetails()
        {
            if (isDestroying || failureText == null) return;
            Item item;
            if (!TryGetSelectedItem(out item) || service == null)
            {
                if (enhanceButton != null) enhanceButton.interactable = false;
                return;
            }

            int bonus;
            int chance;
            int retryBonus;
            EnhancementAttemptCost cost;
            string failureResult;
            // When no attempt details are returned, the item is treated as being at its maximum
            // level. Every row is filled in to show that, and the button is disabled.
            if (!service.TryGetAttemptDetails(item, false, false, out bonus, out chance, out retryBonus, out cost, out failureResult))
            {
                detailValueRows[0].text = "+" + item.UpgradeLevel;
                detailValueRows[1].text = "Maximum";
                detailValueRows[2].text = "—";
                detailValueRows[3].text = "—";
                detailValueRows[4].text = "—";
                failureText.text = "Maximum enhancement reached (+" + item.UpgradeLevel + ")";
                enhanceButton.interactable = false;
                return;
            }

            // Shows "None" when no material is needed or the material data is missing.
            string material = cost.materialAmount > 0 && cost.material != null
                ? cost.material.displayName + " x" + cost.materialAmount
                : "None";
            detailValueRows[0].text = "+" + item.UpgradeLevel;
            detailValueRows[1].text = "+" + bonus;
            detailValueRows[2].text = chance + "%";
            detailValueRows[3].text = cost.goldFee + " Bronze";
            detailValueRows[4].text = material;
            failureText.text = WTLocalization.PresentSystem(failureResult);
            // The button is enabled only while no enhancement request is pending.
            enhanceButton.interactable = !waitingForResult;
        }

        /// <summary>
        /// Returns a default Item when the check fails. The item passes only if it is still in the
        /// same container and index, has an amount of 1, equals the snapshot and holds
        /// EquipmentItem data.
        /// </summary>
        private bool TryGetSelectedItem(out Item item)
        {
            item = new Item();
            if (!hasSelection || boundPlayer == null) return false;
            ItemContainer container = selectedEquipped ? boundPlayer.equipment : boundPlayer.inventory;
            if (container == null || selectedIndex < 0 || selectedIndex >= container.slots.Count) return false;
            ItemSlot slot = container.slots[selectedIndex];
            if (slot.amount != 1 || !slot.item.Equals(selectedItem) || !(slot.item.data is EquipmentItem)) return false;
            item = slot.item;
            return true;
        }

        /// <summary>
        /// Returns early while a request is pending, so the button cannot send twice. The sequence
        /// is captured before the command is sent, so any later change marks the response.
        /// </summary>
        private void RequestEnhancement()
        {
            Item item;
            if (waitingForResult || service == null || !TryGetSelectedItem(out item)) return;
            waitingForSequence = service.attemptResultSequence;
            requestStartedAt = Time.unscaledTime;
            waitingForResult = true;
            enhanceButton.interactable = false;
            resultText.text = "Enhancement request sent...";
            resultText.fontSize = 12;
            resultText.color = resultRestColor;
            if (slotPulse != null) StopCoroutine(slotPulse);
            // The charge animation loops for as long as waitingForResult stays true.
            slotPulse = StartCoroutine(ChargeSlot());
            service.CmdAttemptEnhancement(selectedEquipped, selectedIndex, item, false, false);
        }

        /// <summary>
        /// This match is looser than TryGetSelectedItem: the same hash is enough, plus the same
        /// instance id when the snapshot has one. That accepts the upgraded item, which is then
        /// adopted as the new snapshot.
        /// </summary>
        private void RefreshSelectedAfterResult()
        {
            if (!hasSelection || boundPlayer == null) return;
            ItemContainer container = selectedEquipped ? boundPlayer.equipment : boundPlayer.inventory;
            if (container == null || selectedIndex < 0 || selectedIndex >= container.slots.Count)
            {
                // Only the flag is cleared here. Update calls RefreshSelectedPresentation right
                // after this, which redraws the slot as empty.
                hasSelection = false;
                return;
            }
            ItemSlot slot = container.slots[selectedIndex];
            if (slot.amount == 1 && slot.item.hash == selectedItem.hash &&
                (string.IsNullOrEmpty(selectedItem.itemInstanceId) || slot.item.itemInstanceId == selectedItem.itemInstanceId))
            {
                selectedItem = slot.item;
                return;
            }
            ClearSelection("Selected item changed. Drop it into the slot again.");
        }

        private static string FormatResult(EnhancementOutcome outcome, string message)
        {
            return WTEnhancementFeedback.Headline(outcome, message);
        }

        /// <summary>
        /// The None kind restores the resting text style and removes the slot effects. Any other
        /// kind enlarges the text and tints it gold for success or red for everything else.
        /// </summary>
        private void PresentSlotResult(WTEnhancementFeedbackKind kind)
        {
            if (kind == WTEnhancementFeedbackKind.None)
            {
                resultText.fontSize = 12;
                resultText.color = resultRestColor;
                ClearSlotGlow();
                return;
            }
            bool success = kind == WTEnhancementFeedbackKind.Success;
            resultText.fontSize = 16;
            resultText.color = success
                ? new Color(1f, 0.90f, 0.42f, 1f)
                : new Color(1f, 0.58f, 0.50f, 1f);
            if (slotPulse != null) StopCoroutine(slotPulse);
            // The result pulse replaces the charge coroutine if that is still running.
            slotPulse = StartCoroutine(PulseSlot(success));
        }

        /// <summary>
        /// Stops the running animation and returns the glow, ring, sparks and icon scale to rest.
        /// It is safe to call before Build, because each piece is checked for null.
        /// </summary>
        private void ClearSlotGlow()
        {
            if (slotPulse != null) { StopCoroutine(slotPulse); slotPulse = null; }
            if (slotGlow != null) slotGlow.color = new Color(1, 1, 1, 0);
            HideEffect(slotRing);
            HideSparks();
            if (selectedIcon != null) selectedIcon.rectTransform.localScale = Vector3.one;
        }

        /// <summary>
        /// pulse swings between 0 and 1 at 8 radians per second, a period of about 0.79 seconds. It
        /// drives the glow alpha up to 0.18 and the ring scale between 0.72 and 1.05.
        /// </summary>
        private IEnumerator ChargeSlot()
        {
            float elapsed = 0f;
            while (waitingForResult)
            {
                elapsed += Time.unscaledDeltaTime;
                float pulse = 0.5f + 0.5f * Mathf.Sin(elapsed * 8f);
                Paint(slotGlow, new Color(0.72f, 0.68f, 0.95f, 0.18f * pulse), Vector3.one);
                Paint(slotRing, new Color(0.82f, 0.78f, 1f, 0.45f * pulse), Vector3.one * Mathf.Lerp(0.72f, 1.05f, pulse));
                HideSparks();
                yield return null;
            }
            // Clearing the reference when the loop ends stops later code from calling
            // StopCoroutine on a finished routine.
            slotPulse = null;
        }

        /// <summary>
        /// Runs for 1.55 seconds of unscaled time, so it plays even when the game is paused through
        /// timeScale. fade falls linearly from 1 to 0 over that time.
        /// </summary>
        private IEnumerator PulseSlot(bool success)
        {
            float elapsed = 0f;
            Vector2[] directions =
            {
                new Vector2(1f, .35f), new Vector2(-.85f, .55f),
                new Vector2(.25f, 1f), new Vector2(-.4f, -.9f)
            };
            while (elapsed < 1.55f)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / 1.55f);
                float fade = 1f - progress;
                if (success)
                {
                    Paint(slotGlow, new Color(1f, .9f, .55f, .55f * fade), Vector3.one);
                    // On success the ring grows from 0.35 to 1.85 and the icon settles from 1.16
                    // back to 1.
                    Paint(slotRing, new Color(1f, .84f, .35f, .8f * fade), Vector3.one * Mathf.Lerp(.35f, 1.85f, progress));
                    if (selectedIcon != null)
                        selectedIcon.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.16f, 1f, progress);
                }
                else
                {
                    // shakeFade rises from 0 to 1 over the first 45% of the run, then falls back:
                    // progress 0.45 gives 1, and progress 1 gives 0.
                    float shakeFade = progress < .45f ? progress / .45f : (1f - progress) / .55f;
                    // PingPong over elapsed times 6 switches between red and purple every 1/6
                    // second.
                    Color failColor = Color.Lerp(new Color(.85f, .12f, .18f, 1f), new Color(.45f, .12f, .62f, 1f), Mathf.PingPong(elapsed * 6f, 1f));
                    failColor.a = .7f * fade;
                    Paint(slotGlow, failColor, Vector3.one * Mathf.Lerp(1.05f, .7f, shakeFade));
                    Color ringColor = failColor;
                    ringColor.a = .9f * fade;
                    Paint(slotRing, ringColor, Vector3.one * Mathf.Lerp(1.4f, .2f, progress));
                    if (selectedIcon != null)
                        selectedIcon.rectTransform.localScale = Vector3.one * Mathf.Lerp(1f, .9f, shakeFade);
                }
                if (slotSparks != null)
                    for (int i = 0; i < slotSparks.Length; i++)
                    {
                        if (slotSparks[i] == null) continue;
                        // On success the sparks fly outward from 6 to 42 units; on failure they
                        // fall inward from 36 to 4. Each follows one of the four normalized
                        // directions.
                        float travel = success ? Mathf.Lerp(6f, 42f, progress) : Mathf.Lerp(36f, 4f, progress);
                        slotSparks[i].rectTransform.anchoredPosition = directions[i].normalized * travel;
                        slotSparks[i].color = success
                            ? new Color(1f, .95f, .7f, fade)
                            : new Color(.85f, .35f, .95f, fade);
                        slotSparks[i].enabled = true;
                    }
                yield return null;
            }
            // The reference is cleared before ClearSlotGlow, so that call does not stop this same
            // coroutine.
            slotPulse = null;
            ClearSlotGlow();
        }

        /// <summary>
        /// Turns the image on, because HideEffect hides images by alpha and never disables them.
        /// </summary>
        private static void Paint(Image image, Color color, Vector3 scale)
        {
            if (image == null) return;
            image.enabled = true;
            image.color = color;
            image.rectTransform.localScale = scale;
        }

        /// <summary>
        /// Hides by setting alpha to 0 and resets scale and position. The enabled flag is left as
        /// it is.
        /// </summary>
        private static void HideEffect(Image image)
        {
            if (image == null) return;
            image.color = new Color(1, 1, 1, 0);
            image.rectTransform.localScale = Vector3.one;
            image.rectTransform.anchoredPosition = Vector2.zero;
        }

        private void HideSparks()
        {
            if (slotSparks == null) return;
            for (int i = 0; i < slotSparks.Length; i++) HideEffect(slotSparks[i]);
        }

        private Image CreateEffectImage(RectTransform parent, string objectName, Vector2 size)
        {
            RectTransform rect = CreateRect(parent, objectName, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, size);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = Solid();
            image.color = new Color(1, 1, 1, 0);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Unity's overloaded null check also catches a destroyed sprite, so in that case a new one
        /// is created.
        /// </summary>
        private static Sprite Solid()
        {
            if (solid != null) return solid;
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            solid = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
            return solid;
        }

        private void Close() { Hide(); }

        /// <summary>
        /// On each axis where both anchors are equal, the pivot is set to that anchor; otherwise it
        /// is 0.5. Anchors (0,1) and (1,1) therefore give a pivot of (0.5, 1).
        /// </summary>
        private static RectTransform CreateRect(Transform parent, string objectName, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 size)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(Mathf.Approximately(anchorMin.x, anchorMax.x) ? anchorMin.x : .5f, Mathf.Approximately(anchorMin.y, anchorMax.y) ? anchorMin.y : .5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            return rect;
        }

        private static RectTransform CreatePanel(Transform parent, string objectName, WTUIPanelSurface surface, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 size)
        {
            RectTransform rect = CreateRect(parent, objectName, anchorMin, anchorMax, anchoredPosition, size);
            rect.gameObject.AddComponent<Image>().raycastTarget = true;
            WTUIPanel panel = rect.gameObject.AddComponent<WTUIPanel>();
            panel.SetSurface(surface);
            panel.ApplyTheme(WTUIThemeManager.Current);
            return rect;
        }

        /// <summary>
        /// topLeft is used as the anchored position of a top-left pivot. With stretchWidth, the
        /// right edge is pinned 12 units inside the parent. The default color is set before the
        /// role component is added.
        /// </summary>
        private static Text CreateLabel(Transform parent, string objectName, string value, Vector2 topLeft, Vector2 size, int fontSize, TextAnchor alignment, WTUITextRole role, bool stretchWidth = false)
        {
            RectTransform rect = CreateRect(parent, objectName, new Vector2(0, 1), new Vector2(stretchWidth ? 1f : 0f, 1), topLeft, size);
            if (stretchWidth)
            {
                rect.pivot = new Vector2(0f, 1f);
                rect.offsetMax = new Vector2(-12f, rect.offsetMax.y);
            }
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = new Color(.92f,.86f,.70f,1);
            text.raycastTarget = false;
            text.gameObject.AddComponent<WTUILegacyText>().SetRole(role);
            return text;
        }

        private static Button CreateButton(Transform parent, string objectName, string label, UnityEngine.Events.UnityAction action, WTUIButtonVariant variant)
        {
            return CreateButtonObject(parent, objectName, label, action, variant).GetComponent<Button>();
        }

        /// <summary>
        /// The label stretches over the whole button. No size is set here, so each caller sets the
        /// button's sizeDelta itself.
        /// </summary>
        private static GameObject CreateButtonObject(Transform parent, string objectName, string label, UnityEngine.Events.UnityAction action, WTUIButtonVariant variant)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button)); go.layer=parent.gameObject.layer;
            go.GetComponent<RectTransform>().SetParent(parent,false);
            go.GetComponent<Image>().raycastTarget=true;
            Button button=go.GetComponent<Button>();
            if(action!=null) button.onClick.AddListener(action);
            Text text=CreateRect(go.transform,"Text",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero).gameObject.AddComponent<Text>();
            text.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize=12; text.alignment=TextAnchor.MiddleCenter; text.color=new Color(.92f,.86f,.70f,1); text.text=label;
            text.raycastTarget=false; text.gameObject.AddComponent<WTUILegacyText>().SetRole(WTUITextRole.Primary);
            WTUIButton serviceButton = go.AddComponent<WTUIButton>();
            serviceButton.SetVariant(variant);
            serviceButton.ApplyTheme(WTUIThemeManager.Current);
            return go;
        }

        /// <summary>
        /// For example, top 137, height 32 and inset 12 make the text span the parent's width minus
        /// 24, with its top edge 137 below the parent's top.
        /// </summary>
        private static void SetStretchedTopText(RectTransform rect, float top, float height, float horizontalInset)
        {
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(.5f, 1);
            rect.anchoredPosition = new Vector2(0, -top);
            rect.sizeDelta = new Vector2(-horizontalInset * 2f, height);
        }
    }
}
