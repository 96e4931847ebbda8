/*
 * Shows a tooltip built from a prefab under the parent Canvas once the pointer has rested on this
 * object for a short delay. It keeps the tooltip's text, size and position current, and can add a
 * vendor price row and a second panel that compares against equipped gear. Pointer enter schedules
 * ShowDelayedToolTip, and ShowToolTip stores the pointer position and camera before CreateToolTip
 * instantiates, styles, fills, sizes and positions the tooltip. The comparison panel is a second
 * UIShowToolTip on a host object under the same canvas. The owner writes that panel's pointer
 * data, text and width cap directly and lays both panels out with WTEquipmentTooltipPairLayout.
 * Cached layout inputs and a dirty flag let repeated calls skip repositioning when nothing has
 * changed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Displays a tooltip or information window in front of the canvas
    /// </summary>
    public class UIShowToolTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        /// <summary>
        /// Event data from the latest pointer enter, read by ShowDelayedToolTip once the delay has
        /// passed. HideToolTip clears it.
        /// </summary>
        PointerEventData pendingPointerData;
        /// <summary>
        /// Seconds between pointer enter and the tooltip appearing.
        /// </summary>
        [SerializeField] private float tooltipDelay = 0.15f;
        [TextArea(1, 30)] public string text = ""; // TextAreaAttribute to make the string multiline in the inspector

        [Tooltip("Custom tooltip UI prefab (if we don't want to use the default one)")]
        public GameObject tooltipPrefab;
        /// <summary>
        /// Combined heading, equipped text and conflict notes for the second panel. Null or empty
        /// means no comparison panel is built.
        /// </summary>
        private string comparisonPanelText;
        /// <summary>
        /// Second tooltip component that draws the equipped-item panel. It lives on
        /// comparisonPresenterHost and is null when no comparison is shown.
        /// </summary>
        private UIShowToolTip comparisonPresenter;
        private GameObject comparisonPresenterHost;
        /// <summary>
        /// When above zero, this replaces MaxContentWidth as the wrap cap in SizeToContent.
        /// Comparison mode sets it to the per-panel width, and SetText and HideToolTip reset it to
        /// 0.
        /// </summary>
        private float maxContentWidthOverride;
        /// <summary>
        /// This field and the three below hold the inputs of the last pair layout.
        /// PositionComparisonPair returns early when all of them are unchanged and the layout is
        /// not dirty.
        /// </summary>
        private Rect lastComparisonBounds;
        private Vector2 lastComparisonCursor;
        private Vector2 lastHoveredSize;
        private Vector2 lastEquippedSize;
        /// <summary>
        /// Forces the next PositionComparisonPair call to lay the pair out again even if its cached
        /// inputs match.
        /// </summary>
        private bool comparisonLayoutDirty = true;
        private bool hasComparisonLayout;

        // private stuff
        GameObject current;
        Text currentText;
        /// <summary>
        /// Text last written into currentText. It is reset to null when the tooltip is destroyed,
        /// so a new instance receives the text again.
        /// </summary>
        string appliedText;
        Vector2 pointerPosition;
        Camera pointerCamera;
        /// <summary>
        /// The currency values outlive the tooltip instance, so CreateToolTip can rebuild the row
        /// for a tooltip shown later.
        /// </summary>
        string currencyLabel;
        long currencyBronze;
        bool hasCurrencyRow;
        GameObject currentCurrencyRow;
        WTCurrencyDisplay currentCurrencyDisplay;
        /// <summary>
        /// These distances are in the parent canvas rect's local units, the same space as the
        /// converted cursor.
        /// </summary>
        const float TooltipOffset = 18f;
        const float ScreenMargin = 12f;
        const float MaxContentWidth = 330f;
        const string BorderObjectName = "TooltipBorder";

        // create tooltip
        void CreateToolTip() {
            // Showing twice does nothing, and without a prefab no tooltip is created.
            if (current != null || tooltipPrefab == null)
                return;

            // instantiate the prefab and set it as child
            // note: assign 'None' for Event Camera in inspector for Canvas to avoid
            // warnings
            current = Instantiate(tooltipPrefab, transform.position, Quaternion.identity);

            // note: instantiating with transform.parent would mess up their
            //       localScale. parent later instead.
            Canvas canvas = GetComponentInParent<Canvas>();
            // Without a Canvas there is nothing to parent to, so the fresh instance is removed
            // again.
            if (canvas == null) {
                Debug.LogError("UIShowToolTip requires a parent Canvas: " + name, this);
                Destroy(current);
                current = null;
                return;
            }

            current.transform.SetParent(canvas.transform, false);
            // As the last sibling, the tooltip draws over the canvas's other children.
            current.transform.SetAsLastSibling();

            // make sure it's scaled in case the canvas scale isn't 1
            UIUtils.ScaleToCanvasScaler(current, canvas.transform);

            // find text component in children
            currentText = current.GetComponentInChildren<Text>();
            StyleToolTip();

            // add text
            ApplyTextIfChanged();
            if (hasCurrencyRow) {
                EnsureCurrencyRow();
            }
            PositionToolTip();
            // EnsureComparisonPresenter returns early unless comparison text is set. When it does
            // run, it repositions both panels as a pair.
            EnsureComparisonPresenter();
        }

        void ShowToolTip(PointerEventData eventData) {
            pointerPosition = eventData.position;
            pointerCamera = eventData.enterEventCamera;
            // Marked dirty so the pair is laid out for the new cursor even if the sizes match the
            // last layout.
            comparisonLayoutDirty = true;
            CreateToolTip();
        }

        public bool IsVisible() {
            return current != null;
        }

        /// <summary>
        /// Text, currency values and comparison text are kept, so showing again restores the same
        /// content. HideToolTip additionally clears the comparison.
        /// </summary>
        void DestroyToolTip() {
            DestroyComparisonPresenter();
            if (current != null)
                Destroy(current);
            current = null;
            currentText = null;
            appliedText = null;
            currentCurrencyRow = null;
            currentCurrencyDisplay = null;
        }

        /// <summary>
        /// If no tooltip is showing, the values are only stored for the next CreateToolTip.
        /// Otherwise the row is rebuilt only when it is missing or its label or amount differ.
        /// </summary>
        public void SetCurrencyRow(string label, long bronze) {
            bool changed = !hasCurrencyRow ||
                           currencyLabel != label ||
                           currencyBronze != bronze;
            currencyLabel = label;
            currencyBronze = bronze;
            hasCurrencyRow = true;
            if (current != null && (currentCurrencyRow == null || changed)) {
                EnsureCurrencyRow();
            }
        }

        public void ClearCurrencyRow() {
            bool hadRow = hasCurrencyRow || currentCurrencyRow != null;
            currencyLabel = null;
            currencyBronze = 0;
            hasCurrencyRow = false;
            // Only a live row object needs removal and a resize. The stored values were already
            // cleared above.
            if (!hadRow || currentCurrencyRow == null) {
                return;
            }
            Destroy(currentCurrencyRow);
            currentCurrencyRow = null;
            currentCurrencyDisplay = null;
            if (current != null) {
                // The canvases are flushed so the removed row no longer counts before the tooltip
                // is measured and moved.
                Canvas.ForceUpdateCanvases();
                SizeToContent();
                PositionToolTip();
            }
        }

        // show tooltip 'delay' seconds after pointer enter (piggyback onto it)
        public void OnPointerEnter(PointerEventData d) {
            // call the slot refresh first so the tooltip text is up to date
            UIInventorySlot invSlot = GetComponentInParent<UIInventorySlot>();
            // The slot refresh runs before the delay starts, so the text is current by the time
            // the tooltip appears.
            if (invSlot != null) invSlot.RefreshTooltipForHover();
            // Remember pointer position now, but delay creation.
            // This prevents tooltip spam while quickly hovering over items.
            pendingPointerData = d;
            // Cancelling first means that re-entering restarts the delay instead of queueing a
            // second show.
            CancelInvoke(nameof(ShowDelayedToolTip));
            Invoke(nameof(ShowDelayedToolTip), tooltipDelay);
        }

        public void OnPointerExit(PointerEventData d) {
            HideToolTip();
        }

        void ShowDelayedToolTip() {
            if (pendingPointerData != null)
                ShowToolTip(pendingPointerData);
        }

        // set text with validation
        public void SetText(string value) {
            // Plain text ends comparison mode. The second panel is removed and the wrap cap goes
            // back to MaxContentWidth.
            comparisonPanelText = null;
            DestroyComparisonPresenter();
            maxContentWidthOverride = 0f;
            text = value;
            ApplyTextIfChanged();
        }

        /// <summary>
        /// The panel text is built first so it can be compared with the stored one. When neither
        /// text changed, only the cached pair placement is checked. If no tooltip is showing yet,
        /// the values wait for CreateToolTip, because both branches need a live tooltip to act.
        /// </summary>
        public void SetComparison(string hoveredText, string heading, string equippedText, string conflictNote = null, string additionalConflictText = null) {
            string panelText = WTEquipmentTooltipComparison.BuildComparisonTooltipText(
                heading, equippedText, conflictNote, additionalConflictText);
            bool changed = text != hoveredText || comparisonPanelText != panelText;
            text = hoveredText;
            comparisonPanelText = panelText;
            if (changed)
            {
                comparisonLayoutDirty = true;
                ApplyTextIfChanged();
                EnsureComparisonPresenter();
            }
            else
            {
                PositionComparisonPair();
            }
        }

        public bool HasComparisonContent
        {
            get { return !string.IsNullOrEmpty(comparisonPanelText); }
        }

        // hide tooltip immediately (UITooltipTrigger calls this to avoid waiting)
        public void HideToolTip()
        {
            // The pending delayed show is cancelled as well, so a hide during the delay keeps the
            // tooltip from appearing.
            CancelInvoke(nameof(ShowDelayedToolTip));
            pendingPointerData = null;
            DestroyToolTip();
            comparisonPanelText = null;
            maxContentWidthOverride = 0f;
            comparisonLayoutDirty = true;
            hasComparisonLayout = false;
        }

        // make sure that the tooltip text is always up to date
        private void LateUpdate()
        {
            ApplyTextIfChanged();
        }

        void ApplyTextIfChanged()
        {
            // Only a change is written. Each write resizes and repositions the tooltip and marks
            // the pair layout dirty.
            if (currentText != null && appliedText != text)
            {
                currentText.text = text;
                appliedText = text;
                SizeToContent();
                Canvas.ForceUpdateCanvases();
                comparisonLayoutDirty = true;
                PositionToolTip();
            }
        }

        /// <summary>
        /// These settings override the prefab's background colour, outline, layout padding, fitter
        /// modes and text style. As a result, every prefab ends up with the same look and with size
        /// driven by the text.
        /// </summary>
        void StyleToolTip()
        {
            if (current == null || currentText == null)
                return;

            Image background = current.GetComponent<Image>();
            if (background != null)
            {
                background.color = new Color(0.008f, 0.029f, 0.019f, 0.72f);
                // With raycastTarget off, the background takes no pointer raycasts.
                background.raycastTarget = false;
            }

            Outline outline = current.GetComponent<Outline>();
            if (outline != null)
            {
                outline.enabled = false;
            }
            EnsureBorder(background);

            VerticalLayoutGroup layout = current.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                layout.enabled = true;
                layout.padding = new RectOffset(8, 8, 8, 8);
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = false;
            }

            ContentSizeFitter fitter = current.GetComponent<ContentSizeFitter>();
            if (fitter != null)
            {
                fitter.enabled = true;
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            currentText.color = new Color(0.96f, 0.91f, 0.80f, 1f);
            currentText.fontSize = 14;
            currentText.lineSpacing = 1.12f;
            currentText.alignment = TextAnchor.UpperLeft;
            currentText.horizontalOverflow = HorizontalWrapMode.Wrap;
            currentText.verticalOverflow = VerticalWrapMode.Overflow;

            LayoutElement textLayout = currentText.GetComponent<LayoutElement>();
            if (textLayout == null)
            {
                textLayout = currentText.gameObject.AddComponent<LayoutElement>();
            }
            textLayout.minWidth = 0f;
            textLayout.flexibleWidth = 0f;
            // A value of -1 leaves the preferred size unset, so the text's own measurement applies
            // until SizeToContent sets a width.
            textLayout.preferredWidth = -1f;
            textLayout.preferredHeight = -1f;
        }

        /// <summary>
        /// The frame is drawn only when the background has a sprite to reuse. An existing
        /// TooltipBorder child is restyled rather than duplicated, so calling this again is
        /// harmless.
        /// </summary>
        void EnsureBorder(Image background)
        {
            if (background == null || background.sprite == null)
                return;

            Transform existing = current.transform.Find(BorderObjectName);
            Image border;
            RectTransform borderRect;
            if (existing == null)
            {
                GameObject borderObject = new GameObject(BorderObjectName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image),
                    typeof(LayoutElement));
                borderRect = borderObject.GetComponent<RectTransform>();
                borderRect.SetParent(current.transform, false);
                border = borderObject.GetComponent<Image>();
                // With ignoreLayout set, the VerticalLayoutGroup does not stack the border like a
                // content row.
                borderObject.GetComponent<LayoutElement>().ignoreLayout = true;
            }
            else
            {
                border = existing.GetComponent<Image>();
                borderRect = existing as RectTransform;
            }

            if (border == null || borderRect == null)
                return;

            border.sprite = background.sprite;
            border.type = Image.Type.Sliced;
            // Sliced with the centre unfilled, the sprite draws as an outline only. The stretched
            // anchors with zero offsets make it cover the whole tooltip.
            border.fillCenter = false;
            border.color = new Color(0.20f, 0.36f, 0.29f, 0.88f);
            border.raycastTarget = false;

            borderRect.anchorMin = Vector2.zero;
            borderRect.anchorMax = Vector2.one;
            borderRect.pivot = new Vector2(0.5f, 0.5f);
            borderRect.offsetMin = Vector2.zero;
            borderRect.offsetMax = Vector2.zero;
            // As the first child, the border draws behind the text and currency row.
            borderRect.SetSiblingIndex(0);
        }

        void SizeToContent()
        {
            if (current == null || currentText == null)
                return;

            LayoutElement textLayout = currentText.GetComponent<LayoutElement>();
            if (textLayout == null)
                return;

            // The preferred size is cleared first so GetPreferredWidth measures the text's natural
            // single-line width rather than the previous cap.
            textLayout.preferredWidth = -1f;
            textLayout.preferredHeight = -1f;

            float maxWidth = maxContentWidthOverride > 0f
                ? maxContentWidthOverride
                : MaxContentWidth;
            // Example: a natural width of 512.3 becomes 513 and is then capped at 330, so the text
            // wraps at 330. Short text keeps its own narrower width.
            float desiredWidth = Mathf.Min(
                Mathf.Ceil(LayoutUtility.GetPreferredWidth(currentText.rectTransform)),
                maxWidth);
            textLayout.preferredWidth = desiredWidth;

            RectTransform root = current.GetComponent<RectTransform>();
            // The flush and rebuild run twice so the fitters on the root can pick up sizes settled
            // in the first pass.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        }

        void PositionToolTip()
        {
            // While a comparison panel is showing, both panels are placed together instead of this
            // one alone.
            if (comparisonPresenter != null && comparisonPresenter.current != null)
            {
                PositionComparisonPair();
                return;
            }

            if (current == null || !(current.transform.parent is RectTransform parentRect))
                return;

            RectTransform tooltipRect = current.GetComponent<RectTransform>();
            if (tooltipRect == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, pointerPosition, pointerCamera, out Vector2 localCursor))
                return;

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRect);

            // Centred anchors with a top-left pivot make anchoredPosition the tooltip's top-left
            // corner. That corner is in the same centred local space as localCursor.
            tooltipRect.anchorMin = tooltipRect.anchorMax = new Vector2(0.5f, 0.5f);
            tooltipRect.pivot = new Vector2(0, 1);
            Vector2 tooltipSize = tooltipRect.rect.size;
            Rect bounds = parentRect.rect;

            // The default spot is below and to the right of the cursor. Example: bounds x
            // -400..400, cursor.x 300, width 200 give 318 + 200 = 518, which passes 388, so x
            // becomes 300 - 200 - 18 = 82.
            Vector2 position = localCursor + new Vector2(TooltipOffset, -TooltipOffset);
            if (position.x + tooltipSize.x > bounds.xMax - ScreenMargin)
                position.x = localCursor.x - tooltipSize.x - TooltipOffset;
            // If the tooltip would cross the bottom margin, it moves above the cursor.
            if (position.y - tooltipSize.y < bounds.yMin + ScreenMargin)
                position.y = localCursor.y + tooltipSize.y + TooltipOffset;

            // The clamp keeps the whole tooltip inside the margins after the flips.
            position.x = Mathf.Clamp(position.x,
                bounds.xMin + ScreenMargin,
                bounds.xMax - tooltipSize.x - ScreenMargin);
            position.y = Mathf.Clamp(position.y,
                bounds.yMin + tooltipSize.y + ScreenMargin,
                bounds.yMax - ScreenMargin);

            tooltipRect.anchoredPosition = position;
        }

        /// <summary>
        /// This creates the second panel once per showing and feeds it the pointer data, text and
        /// width cap. It then chooses the smallest refresh that is needed: create, reapply text, or
        /// only resize.
        /// </summary>
        void EnsureComparisonPresenter()
        {
            // The second panel is made from the same prefab, so without one no comparison is
            // shown.
            if (string.IsNullOrEmpty(comparisonPanelText) || current == null || tooltipPrefab == null)
                return;
            Canvas owningCanvas = GetComponentInParent<Canvas>();
            if (owningCanvas == null)
                return;

            if (comparisonPresenter == null)
            {
                // The host sits under the canvas. The presenter's own tooltip is parented to that
                // canvas too, which lets PositionComparisonPair compare both panels in one parent
                // space.
                comparisonPresenterHost = new GameObject(
                    "EquipmentComparisonTooltipPresenter",
                    typeof(RectTransform));
                comparisonPresenterHost.transform.SetParent(owningCanvas.transform, false);
                comparisonPresenter = comparisonPresenterHost.AddComponent<UIShowToolTip>();
                comparisonPresenter.tooltipPrefab = tooltipPrefab;
            }

            float pairedTextWidth = GetPairedTextWidth(owningCanvas);
            bool hoveredWidthChanged = !Mathf.Approximately(maxContentWidthOverride,
                pairedTextWidth);
            // These checks must read the presenter before the assignments below overwrite the
            // values they compare.
            bool presenterTextAlreadyCurrent = comparisonPresenter.text == comparisonPanelText;
            bool presenterWidthChanged = !Mathf.Approximately(
                comparisonPresenter.maxContentWidthOverride, pairedTextWidth);
            comparisonPresenter.pointerPosition = pointerPosition;
            comparisonPresenter.pointerCamera = pointerCamera;
            comparisonPresenter.text = comparisonPanelText;
            comparisonPresenter.maxContentWidthOverride = pairedTextWidth;
            // The presenter's CreateToolTip skips its own comparison step, because its
            // comparisonPanelText is never set.
            if (comparisonPresenter.current == null)
            {
                comparisonPresenter.CreateToolTip();
            }
            else if (!presenterTextAlreadyCurrent)
            {
                // ApplyTextIfChanged also resizes, so a width change alongside new text is covered
                // by this branch.
                comparisonPresenter.ApplyTextIfChanged();
            }
            else if (presenterWidthChanged)
            {
                comparisonPresenter.SizeToContent();
            }

            maxContentWidthOverride = pairedTextWidth;
            if (currentText != null && hoveredWidthChanged)
            {
                SizeToContent();
            }
            // The flag is OR-ed in, so a dirty mark set earlier survives.
            comparisonLayoutDirty |= hoveredWidthChanged || presenterWidthChanged || !presenterTextAlreadyCurrent;

            PositionComparisonPair();
        }

        /// <summary>
        /// Returns the wrap cap for each panel, based on the wider side of the cursor. Without a
        /// RectTransform on the canvas, the single-tooltip cap is used.
        /// </summary>
        float GetPairedTextWidth(Canvas owningCanvas)
        {
            if (!(owningCanvas.transform is RectTransform canvasRect))
                return MaxContentWidth;

            Rect bounds = canvasRect.rect;
            // This value is used only when the cursor cannot be mapped into the canvas rect.
            float availableWidth = (bounds.width - ScreenMargin * 2f - TooltipOffset) * 0.5f;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect, pointerPosition, pointerCamera, out Vector2 cursor))
            {
                float rightSpace = bounds.xMax - ScreenMargin - cursor.x - TooltipOffset;
                float leftSpace = cursor.x - TooltipOffset - (bounds.xMin + ScreenMargin);
                availableWidth = Mathf.Max(rightSpace, leftSpace);
            }
            // The 8 matches the default gap in Calculate, and the 16 matches the left plus right
            // padding set in StyleToolTip. Example: an 800-wide canvas with cursor.x 300 gives
            // leftSpace 670, so (670 - 8) / 2 - 16 = 315. The result stays within 32..330.
            return Mathf.Clamp((availableWidth - 8f) * 0.5f - 16f, 32f, MaxContentWidth);
        }

        void PositionComparisonPair()
        {
            // Both tooltips must exist under the same parent rect, or the cursor and rects would
            // be in different spaces.
            if (current == null || comparisonPresenter == null ||
                comparisonPresenter.current == null ||
                !(current.transform.parent is RectTransform parentRect) ||
                comparisonPresenter.current.transform.parent != parentRect)
                return;

            RectTransform hoveredRect = current.GetComponent<RectTransform>();
            RectTransform equippedRect = comparisonPresenter.current.GetComponent<RectTransform>();
            if (hoveredRect == null || equippedRect == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, pointerPosition, pointerCamera, out Vector2 cursor))
                return;

            Rect bounds = parentRect.rect;
            // Width caps are recomputed only for the first layout or after the canvas rect changes
            // size. Any resize that follows marks the layout dirty.
            if (!hasComparisonLayout || bounds != lastComparisonBounds)
            {
                Canvas owningCanvas = parentRect.GetComponentInParent<Canvas>();
                if (owningCanvas != null)
                {
                    float pairedTextWidth = GetPairedTextWidth(owningCanvas);
                    if (!Mathf.Approximately(maxContentWidthOverride, pairedTextWidth))
                    {
                        maxContentWidthOverride = pairedTextWidth;
                        SizeToContent();
                        comparisonLayoutDirty = true;
                    }
                    if (!Mathf.Approximately(comparisonPresenter.maxContentWidthOverride,
                            pairedTextWidth))
                    {
                        comparisonPresenter.maxContentWidthOverride = pairedTextWidth;
                        comparisonPresenter.SizeToContent();
                        comparisonLayoutDirty = true;
                    }
                }
            }
            Vector2 hoveredSize = hoveredRect.rect.size;
            Vector2 equippedSize = equippedRect.rect.size;
            // If nothing that feeds the layout has changed, the panels stay where they are.
            if (!comparisonLayoutDirty && hasComparisonLayout &&
                bounds == lastComparisonBounds &&
                cursor == lastComparisonCursor &&
                hoveredSize == lastHoveredSize &&
                equippedSize == lastEquippedSize)
                return;

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(hoveredRect);
            LayoutRebuilder.ForceRebuildLayoutImmediate(equippedRect);
            hoveredRect.anchorMin = hoveredRect.anchorMax = new Vector2(0.5f, 0.5f);
            hoveredRect.pivot = new Vector2(0, 1);
            equippedRect.anchorMin = equippedRect.anchorMax = new Vector2(0.5f, 0.5f);
            equippedRect.pivot = new Vector2(0, 1);

            WTTooltipPairPlacement placement = WTEquipmentTooltipPairLayout.Calculate(
                bounds,
                cursor,
                hoveredRect.rect.size,
                equippedRect.rect.size,
                TooltipOffset,
                ScreenMargin);

            // Calculate returns rects with y growing upward, so the top-left corner that matches
            // the pivot is (xMin, yMax).
            hoveredRect.anchoredPosition = new Vector2(placement.hovered.xMin, placement.hovered.yMax);
            equippedRect.anchoredPosition = new Vector2(placement.equipped.xMin, placement.equipped.yMax);
            lastComparisonBounds = bounds;
            lastComparisonCursor = cursor;
            // The sizes are read after the rebuild, so the next comparison sees the same values as
            // those used for this layout.
            lastHoveredSize = hoveredRect.rect.size;
            lastEquippedSize = equippedRect.rect.size;
            comparisonLayoutDirty = false;
            hasComparisonLayout = true;
        }

        /// <summary>
        /// The presenter's tooltip lives under the canvas, not under the host, so it is destroyed
        /// explicitly here and not only through the host.
        /// </summary>
        void DestroyComparisonPresenter()
        {
            if (comparisonPresenter != null)
            {
                comparisonPresenter.DestroyToolTip();
                comparisonPresenter = null;
            }
            if (comparisonPresenterHost != null)
            {
                Destroy(comparisonPresenterHost);
                comparisonPresenterHost = null;
            }
            hasComparisonLayout = false;
        }

        void OnDisable()
        {
            // Destroying the tooltip here keeps it from outliving a disabled owner, which could no
            // longer hide it.
            DestroyToolTip();
        }

        void OnDestroy()
        {
            DestroyToolTip();
        }

        /// <summary>
        /// Builds the price row once per tooltip instance as the last child of the tooltip root.
        /// The label and amount are refreshed on every call, and the tooltip is then resized and
        /// repositioned.
        /// </summary>
        void EnsureCurrencyRow()
        {
            if (current == null || currentText == null || !hasCurrencyRow) return;
            if (currentCurrencyRow == null)
            {
                currentCurrencyRow = new GameObject("VendorCurrencyRow",
                    typeof(RectTransform), typeof(HorizontalLayoutGroup),
                    typeof(ContentSizeFitter));
                currentCurrencyRow.transform.SetParent(current.transform, false);
                HorizontalLayoutGroup group =
                    currentCurrencyRow.GetComponent<HorizontalLayoutGroup>();
                group.spacing = 6f;
                group.childAlignment = TextAnchor.MiddleLeft;
                group.childControlWidth = true;
                group.childControlHeight = true;
                group.childForceExpandWidth = false;
                group.childForceExpandHeight = false;
                group.padding = new RectOffset(0, 0, 2, 0);
                ContentSizeFitter fitter =
                    currentCurrencyRow.GetComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                Text label = CreateCurrencyText(currentCurrencyRow.transform, "PriceLabel");
                label.alignment = TextAnchor.MiddleLeft;
                Text host = CreateCurrencyText(currentCurrencyRow.transform, "CurrencyHost");
                host.text = "";
                // The second text starts empty; the currency display attached to it shows the
                // amount.
                currentCurrencyDisplay = WTCurrencyDisplay.AttachToLegacyText(host, null);
            }
            // This relies on the PriceLabel child created above, since the row is only ever built
            // by this method.
            currentCurrencyRow.transform.Find("PriceLabel")
                .GetComponent<Text>().text = currencyLabel;
            if (currentCurrencyDisplay != null)
            {
                currentCurrencyDisplay.SetBronze(currencyBronze);
            }
            Canvas.ForceUpdateCanvases();
            SizeToContent();
            PositionToolTip();
        }

        /// <summary>
        /// Styling is copied from currentText so the row matches the tooltip, which means
        /// currentText must be set. Overflow keeps the price on one line, and raycastTarget off
        /// keeps it from taking pointer raycasts.
        /// </summary>
        Text CreateCurrencyText(Transform parent, string objectName)
        {
            GameObject go = new GameObject(objectName,
                typeof(RectTransform), typeof(Text), typeof(ContentSizeFitter));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = currentText.font;
            text.fontSize = currentText.fontSize;
            text.fontStyle = currentText.fontStyle;
            text.color = currentText.color;
            text.material = currentText.material;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            ContentSizeFitter fitter = go.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return text;
        }
    }
}
