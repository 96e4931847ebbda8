/*
 * Drives a merchant window that lists an NPC's sale items in Buy mode and the local player's
 * buyback entries in Buyback mode, and sends purchase, buyback and repair requests through
 * player.npcTrading commands. TryOpenFor or ShowAnimated makes the UINpcTrading on the same object
 * the active singleton, plays the window transition and calls Refresh. Update then calls Refresh
 * every frame until the player's target changes or stops being a valid merchant, and then hides
 * the window. Refresh uses either tabbed category pages, built once per vendor profile and cached,
 * or a flat pooled grid when the NPC has no profile with useful categories. Selection state (sale
 * index, buyback index, quantity) lives in fields shared by slot callbacks, purchase controls and
 * the Try methods, and is reset when the NPC or mode changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ElriTec;

namespace quaviNix
{
    public sealed class WTNpcTradingPresentation : MonoBehaviour, INpcTradingPresentationOverride
    {
        public Text merchantName, playerGold, hint, quantityText, totalPrice;
        /// <summary>
        /// Created lazily by EnsureCurrencyDisplays from the totalPrice text, so it stays null when
        /// totalPrice is unassigned.
        /// </summary>
        WTCurrencyDisplay totalPriceDisplay;
        public GameObject categoryBar, purchaseControls;
        public Transform categoryContent, itemGrid;
        public RectTransform itemViewport;
        public WTNpcTradingSlot slotTemplate;
        public Button buyModeButton, buybackModeButton, repairButton, quantityMinusButton, quantityPlusButton, purchaseButton, closeButton;
        enum Mode { Buy, Buyback }
        Mode mode = Mode.Buy;
        /// <summary>
        /// -1 means nothing is selected. selectedSaleIndex indexes npc.trading.saleItems directly,
        /// not the slot position, so it remains valid when null sale entries are skipped in the
        /// grid. selectedBuybackIndex indexes player.npcTrading.buyback.
        /// </summary>
        int selectedSaleIndex = -1, selectedBuybackIndex = -1, amount = 1;
        /// <summary>
        /// When true, the next ConfigureCategories rebuilds the tab buttons. It is set on NPC
        /// change, profile change and mode change.
        /// </summary>
        bool categoriesDirty = true;
        WTVendorUiCategory category;
        Npc lastNpc;
        WTVendorUiProfile lastProfile;
        /// <summary>
        /// The singleton that was active before ShowAnimated took over. OnDisable puts it back.
        /// </summary>
        UINpcTrading previousTradingSingleton;
        /// <summary>
        /// One category tab's content: a hidden root under the page set plus its own grid, which
        /// becomes the scroll content while the tab is active.
        /// </summary>
        sealed class VendorPage
        {
            public WTVendorUiCategory category;
            public GameObject root;
            public RectTransform grid;
            public readonly List<WTNpcTradingSlot> slots = new List<WTNpcTradingSlot>();
        }
        /// <summary>
        /// All pages for one vendor profile, together with the NPC whose sale list their slots were
        /// built from.
        /// </summary>
        sealed class VendorPageSet
        {
            public WTVendorUiProfile profile;
            public Npc npc;
            public GameObject root;
            public readonly List<VendorPage> pages = new List<VendorPage>();
            public readonly List<GameObject> tabs = new List<GameObject>();
            /// <summary>
            /// Returns null when the profile has no page for that category.
            /// </summary>
            public VendorPage Find(WTVendorUiCategory value) { return pages.Find(page => page.category == value); }
        }
        /// <summary>
        /// Page sets are kept for the life of this component, so switching between merchants that
        /// share a profile reuses the same pages instead of rebuilding them.
        /// </summary>
        readonly Dictionary<WTVendorUiProfile, VendorPageSet> pageSets = new Dictionary<WTVendorUiProfile, VendorPageSet>();
        /// <summary>
        /// Remembers the last tab chosen per profile so that reopening a merchant with that profile
        /// returns to the same tab.
        /// </summary>
        readonly Dictionary<WTVendorUiProfile, WTVendorUiCategory> selectedCategories = new Dictionary<WTVendorUiProfile, WTVendorUiCategory>();
        /// <summary>
        /// Object pools for the flat grid. They grow as needed, never shrink, and extra slots are
        /// only hidden.
        /// </summary>
        readonly List<WTNpcTradingSlot> legacySlots = new List<WTNpcTradingSlot>(), buybackSlots = new List<WTNpcTradingSlot>();
        VendorPageSet activePageSet;
        VendorPage activePage;
        WTWindowTransition transition;
        /// <summary>
        /// Validates required references, wires the static buttons once and styles the window.
        /// Missing references fail fast with an exception instead of null errors later in Refresh.
        /// The quantity plus button has no upper bound here; UpdatePurchaseControlsForSelection
        /// clamps amount to the item's maxStack on the next refresh.
        /// </summary>
        void Awake()
        {
            ApplyStandardWindowChrome();
            if (slotTemplate == null || itemGrid == null || itemViewport == null || categoryBar == null || purchaseControls == null || purchaseButton == null || repairButton == null || closeButton == null)
                throw new InvalidOperationException("WT Trading UI is missing a required serialized presentation reference. Rebuild the City A merchant window before entering Play Mode.");
            if (playerGold != null) playerGold.gameObject.SetActive(false);
            buyModeButton.onClick.SetListener(() => SetMode(Mode.Buy));
            buybackModeButton.onClick.SetListener(() => SetMode(Mode.Buyback));
            quantityMinusButton.onClick.SetListener(() => amount = Mathf.Max(1, amount - 1));
            quantityPlusButton.onClick.SetListener(() => amount++);
            closeButton.onClick.SetListener(HideAnimated);
            ConfigureCategoryLayout();
        }
        /// <summary>
        /// Each step adds a component only if it is missing, so running this again on the same
        /// object does not stack duplicates. The header gets a drag handle aimed at this window's
        /// RectTransform, and its Image is made a raycast target so it can receive the drag.
        /// </summary>
        void ApplyStandardWindowChrome()
        {
            var old = transform.Find("WanderingTalesWindowFrame");
            if (old != null) old.gameObject.SetActive(false);
            if (GetComponent<Image>() != null)
            {
                var window = GetComponent<WTUIWindow>();
                if (window == null) window = gameObject.AddComponent<WTUIWindow>();
                window.ApplyTheme(WTUIThemeManager.Current);
            }
            var header = transform.Find("Header");
            if (header != null)
            {
                var panel = header.GetComponent<WTUIPanel>();
                if (panel == null) panel = header.gameObject.AddComponent<WTUIPanel>();
                panel.SetSurface(WTUIPanelSurface.Light);
                var headerGraphic = header.GetComponent<Image>();
                if (headerGraphic != null) headerGraphic.raycastTarget = true;
                if (header.GetComponent<UICharacterSheetDragHandle>() == null) header.gameObject.AddComponent<UICharacterSheetDragHandle>().target = transform as RectTransform;
            }
            if (merchantName != null)
            {
                var text = merchantName.GetComponent<WTUILegacyText>();
                if (text == null) text = merchantName.gameObject.AddComponent<WTUILegacyText>();
                text.SetRole(WTUITextRole.Highlight);
            }
            if (repairButton != null)
            {
                var button = repairButton.GetComponent<WTUIButton>();
                if (button == null) button = repairButton.gameObject.AddComponent<WTUIButton>();
                button.SetVariant(WTUIButtonVariant.Secondary);
                button.SetIcon(WTUIButtonIcon.None);
                button.ApplyTheme(WTUIThemeManager.Current);
            }
            if (closeButton != null)
            {
                var button = closeButton.GetComponent<WTUIButton>();
                if (button == null) button = closeButton.gameObject.AddComponent<WTUIButton>();
                button.SetVariant(WTUIButtonVariant.Danger);
                button.SetIcon(WTUIButtonIcon.Close);
                button.ApplyTheme(WTUIThemeManager.Current);
            }
        }
        /// <summary>
        /// Creates or finds the transition once and initializes it from the window's current
        /// visibility, so the first show or hide animates from the real state.
        /// </summary>
        void EnsureTransition()
        {
            if (transition == null)
            {
                transition = GetComponent<WTWindowTransition>();
                if (transition == null) transition = gameObject.AddComponent<WTWindowTransition>();
                transition.InitializeFromCurrentState();
            }
        }
        /// <summary>
        /// Restores the earlier singleton only if this window's host is still the singleton, so a
        /// host that took over in the meantime is left in place.
        /// </summary>
        void OnDisable()
        {
            var host = GetComponent<UINpcTrading>();
            if (host != null && UINpcTrading.singleton == host && previousTradingSingleton != null) UINpcTrading.singleton = previousTradingSingleton;
        }
        /// <summary>
        /// Per-frame refresh is how quantity clicks, gold changes and inventory changes reach the
        /// slots and purchase controls, since the click handlers only change fields. The window
        /// hides immediately once the local player's target is no longer the NPC it was opened for.
        /// </summary>
        void Update()
        {
            if (!gameObject.activeInHierarchy) return;
            Player player = Player.localPlayer;
            if (player == null || lastNpc == null || player.target != lastNpc || !UINpcTrading.IsValidMerchantTarget(player, lastNpc)) { HideImmediate(); return; }
            Refresh(player, lastNpc);
        }
        /// <summary>
        /// Tries every instance, including inactive ones, and stops at the first whose ShowAnimated
        /// succeeds. It returns false when none has the required template and grid or none accepts
        /// the merchant.
        /// </summary>
        public static bool TryOpenFor(Player player, Npc npc)
        {
            foreach (var value in UnityEngine.Object.FindObjectsByType<WTNpcTradingPresentation>(FindObjectsInactive.Include))
                if (value != null && value.slotTemplate != null && value.itemGrid != null && value.ShowAnimated(player, npc)) return true;
            return false;
        }
        /// <summary>
        /// Fails without side effects when the target is not a valid merchant or this object has no
        /// UINpcTrading host. Otherwise the current singleton is saved only when it is different,
        /// so showing the window twice does not overwrite the saved value with this host itself.
        /// </summary>
        public bool ShowAnimated(Player player, Npc npc)
        {
            if (player == null || npc == null || !UINpcTrading.IsValidMerchantTarget(player, npc)) return false;
            var host = GetComponent<UINpcTrading>();
            if (host == null) return false;
            if (UINpcTrading.singleton != host) { previousTradingSingleton = UINpcTrading.singleton; UINpcTrading.singleton = host; }
            EnsureTransition();
            WTServiceWindow.BringToFront(gameObject); transition.ShowAnimated(); Refresh(player, npc); return true;
        }
        public void HideAnimated() { EnsureTransition(); transition.HideAnimated(); }
        public void HideImmediate() { EnsureTransition(); transition.HideImmediate(); }
        /// <summary>
        /// Runs on open and then every frame. A new NPC resets mode, selection, quantity and tabs.
        /// A new profile drops only the active page references; cached page sets stay in pageSets.
        /// Category resolution has to come before ConfigureCategories and RefreshBuy because both
        /// read the category field.
        /// </summary>
        public void Refresh(Player player, Npc npc)
        {
            if (player == null || npc == null || npc.trading == null) return;
            EnsureCurrencyDisplays();
            if (npc != lastNpc) { lastNpc = npc; mode = Mode.Buy; selectedSaleIndex = selectedBuybackIndex = -1; amount = 1; categoriesDirty = true; }
            var profile = npc.GetComponent<WTVendorUiProfileLink>()?.profile;
            if (profile != lastProfile)
            {
                lastProfile = profile;
                categoriesDirty = true;
                activePageSet = null;
                activePage = null;
            }
            if (profile != null && profile.HasUsefulCategories)
                category = ResolveCategory(player, profile);
            // With no profile the title is "GENERAL STORE"; with a profile it is the override when
            // that is not blank, and otherwise the NPC's object name.
            merchantName.text = profile == null ? "GENERAL STORE" : !string.IsNullOrWhiteSpace(profile.displayNameOverride) ? profile.displayNameOverride : npc.name;
            repairButton.gameObject.SetActive(npc.trading.offersRepair);
            repairButton.interactable = npc.trading.offersRepair && UINpcTrading.IsMerchantOpen(player);
            repairButton.onClick.SetListener(() => OpenRepair(player, npc));
            ConfigureCategories(profile);
            if (mode == Mode.Buyback) RefreshBuyback(player); else RefreshBuy(player, npc, profile);
        }
        /// <summary>
        /// The remembered tab wins while it is still in the profile's list. Otherwise the first
        /// category is used, or the player's base-class category when the profile asks for that and
        /// contains it. Because categories[0] is read, this is only called when HasUsefulCategories
        /// is true. The result is stored so later frames return it straight away.
        /// </summary>
        WTVendorUiCategory ResolveCategory(Player player, WTVendorUiProfile profile)
        {
            WTVendorUiCategory selected;
            if (selectedCategories.TryGetValue(profile, out selected) && profile.categories.Contains(selected)) return selected;
            var result = profile.categories[0];
            if (profile.selectPlayerBaseClassOnOpen)
            {
                var classCategory = WTVendorUiFilters.CategoryFor(player.baseClass);
                if (profile.categories.Contains(classCategory)) result = classCategory;
            }
            selectedCategories[profile] = result;
            return result;
        }
        /// <summary>
        /// Switching mode clears both selections and the quantity, hides every category page and
        /// points the scroll view back at the flat grid. The next Refresh then fills that grid or
        /// rebuilds the pages for the new mode.
        /// </summary>
        void SetMode(Mode next)
        {
            mode = next; selectedSaleIndex = selectedBuybackIndex = -1; amount = 1; categoriesDirty = true; SetAllPageRoots(false); itemGrid.gameObject.SetActive(true); SetScrollContent(itemGrid as RectTransform); HideSlots(legacySlots); HideSlots(buybackSlots);
        }
        /// <summary>
        /// The category bar shows only in Buy mode with a useful profile. While it shows, the
        /// viewport's top edge is pulled further down, and the scroll background stops taking
        /// raycasts. Hiding it also clears the active page references so
        /// RefreshSelectedPageAffordability does nothing.
        /// </summary>
        void ConfigureCategories(WTVendorUiProfile profile)
        {
            bool visible = mode == Mode.Buy && profile != null && profile.HasUsefulCategories;
            categoryBar.SetActive(visible);
            itemViewport.offsetMax = new Vector2(-8, visible ? -43 : -8);
            var scroll = itemViewport.GetComponentInParent<ScrollRect>();
            var scrollImage = scroll != null ? scroll.GetComponent<Image>() : null;
            if (scrollImage != null) scrollImage.raycastTarget = !visible;
            if (!visible)
            {
                activePageSet = null;
                activePage = null;
                SetAllPageRoots(false);
                return;
            }
            // Moving the bar to the last sibling makes it draw above the item pages, which are
            // later children of the same window.
            categoryBar.transform.SetAsLastSibling();
            var set = GetOrCreatePageSet(profile, lastNpc);
            activePageSet = set;
            if (categoriesDirty)
            {
                BuildCategoryTabs(set, profile);
                categoriesDirty = false;
            }
            UpdateCategoryButtonStyles(set);
        }
        /// <summary>
        /// Moves an inventory window vertically when its rectangle overlaps the visible category
        /// bar, choosing the shorter move that fits inside the canvas. Corner values are compared
        /// against canvas.pixelRect as pixels, then divided by scaleFactor to get anchored units.
        /// </summary>
        public void KeepInventoryClearOfCategoryBar(RectTransform inventoryWindow)
        {
            if (inventoryWindow == null || categoryBar == null || !categoryBar.activeInHierarchy) return;

            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null || canvas.scaleFactor <= 0) return;

            RectTransform category = categoryBar.transform as RectTransform;
            if (category == null) return;

            Vector3[] inventoryCorners = new Vector3[4];
            Vector3[] categoryCorners = new Vector3[4];
            inventoryWindow.GetWorldCorners(inventoryCorners);
            category.GetWorldCorners(categoryCorners);

            // Corners 0 and 2 are opposite corners, so min and max of their coordinates give the
            // rectangle's edges.
            float inventoryLeft = Mathf.Min(inventoryCorners[0].x, inventoryCorners[2].x);
            float inventoryRight = Mathf.Max(inventoryCorners[0].x, inventoryCorners[2].x);
            float inventoryBottom = Mathf.Min(inventoryCorners[0].y, inventoryCorners[2].y);
            float inventoryTop = Mathf.Max(inventoryCorners[0].y, inventoryCorners[2].y);
            float categoryLeft = Mathf.Min(categoryCorners[0].x, categoryCorners[2].x);
            float categoryRight = Mathf.Max(categoryCorners[0].x, categoryCorners[2].x);
            float categoryBottom = Mathf.Min(categoryCorners[0].y, categoryCorners[2].y);
            float categoryTop = Mathf.Max(categoryCorners[0].y, categoryCorners[2].y);

            // Overlap needs a positive shared span on both axes, so rectangles that only touch at
            // an edge do not count.
            bool horizontalOverlap = Mathf.Min(inventoryRight, categoryRight) > Mathf.Max(inventoryLeft, categoryLeft);
            bool verticalOverlap = Mathf.Min(inventoryTop, categoryTop) > Mathf.Max(inventoryBottom, categoryBottom);
            if (!horizontalOverlap || !verticalOverlap) return;

            const float padding = 8f;
            float moveUp = categoryTop - inventoryBottom + padding;
            float moveDown = inventoryTop - categoryBottom + padding;
            float roomAbove = canvas.pixelRect.yMax - inventoryTop;
            float roomBelow = inventoryBottom - canvas.pixelRect.yMin;

            // Example: category top 500, inventory bottom 480, inventory top 900, category bottom
            // 470, canvas top 1080, scale 2. moveUp is 28 and moveDown is 438. 28 fits in the 180
            // pixels above and is the smaller move, so the window moves up 14 units. If neither
            // move fits, the window stays where it is.
            if (moveUp <= roomAbove && (moveUp <= moveDown || moveDown > roomBelow))
                inventoryWindow.anchoredPosition += Vector2.up * (moveUp / canvas.scaleFactor);
            else if (moveDown <= roomBelow)
                inventoryWindow.anchoredPosition += Vector2.down * (moveDown / canvas.scaleFactor);
        }
        VendorPageSet GetOrCreatePageSet(WTVendorUiProfile profile, Npc npc)
        {
            VendorPageSet set;
            // Page sets are cached per profile; their slots are rebuilt when a different merchant
            // uses the same profile, since merchants can have different sale lists.
            if (pageSets.TryGetValue(profile, out set))
            {
                if (set.npc != npc) RebuildPageSlots(set, profile, npc);
                return set;
            }
            set = new VendorPageSet { profile = profile, npc = npc };
            // Only the root's object name depends on whether the profile has a Heavy category.
            string pagesName = profile.categories.Contains(WTVendorUiCategory.Heavy) ? "ArmorPages" : "WeaponPages";
            set.root = new GameObject(pagesName, typeof(RectTransform));
            set.root.transform.SetParent(itemViewport, false);
            Stretch(set.root.GetComponent<RectTransform>());
            foreach (var entry in profile.categories)
            {
                var page = CreatePage(set, entry);
                set.pages.Add(page);
            }
            pageSets.Add(profile, set);
            // Slots are built while the new root is still active, and then the whole set is hidden
            // until ActivatePage shows it.
            BuildPageSlots(set, profile, npc);
            set.root.SetActive(false);
            return set;
        }
        /// <summary>
        /// Slots are hidden before Destroy because Destroy takes effect at the end of the frame,
        /// and hidden children are not counted by the grid layout in the meantime.
        /// </summary>
        void RebuildPageSlots(VendorPageSet set, WTVendorUiProfile profile, Npc npc)
        {
            foreach (var page in set.pages)
            {
                foreach (var slot in page.slots)
                    if (slot != null) { slot.gameObject.SetActive(false); Destroy(slot.gameObject); }
                page.slots.Clear();
            }
            set.npc = npc;
            BuildPageSlots(set, profile, npc);
        }
        /// <summary>
        /// The page's grid copies the cell size, spacing, ordering, constraint, padding and fit
        /// settings of itemGrid, so tabbed pages and the flat grid lay out items the same way. The
        /// grid is anchored to the top edge and spans the full width.
        /// </summary>
        VendorPage CreatePage(VendorPageSet set, WTVendorUiCategory tabCategory)
        {
            var page = new VendorPage { category = tabCategory };
            page.root = new GameObject(tabCategory + "Page", typeof(RectTransform));
            page.root.transform.SetParent(set.root.transform, false);
            Stretch(page.root.GetComponent<RectTransform>());
            var gridObject = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            gridObject.transform.SetParent(page.root.transform, false);
            page.grid = gridObject.GetComponent<RectTransform>();
            page.grid.anchorMin = new Vector2(0, 1);
            page.grid.anchorMax = new Vector2(1, 1);
            page.grid.pivot = new Vector2(.5f, 1);
            page.grid.anchoredPosition = Vector2.zero;
            page.grid.sizeDelta = new Vector2(0, 121);
            var layout = gridObject.GetComponent<GridLayoutGroup>();
            var template = itemGrid.GetComponent<GridLayoutGroup>();
            if (template != null)
            {
                layout.cellSize = template.cellSize;
                layout.spacing = template.spacing;
                layout.startCorner = template.startCorner;
                layout.startAxis = template.startAxis;
                layout.childAlignment = template.childAlignment;
                layout.constraint = template.constraint;
                layout.constraintCount = template.constraintCount;
                layout.padding = template.padding;
            }
            var fitter = gridObject.GetComponent<ContentSizeFitter>();
            var templateFitter = itemGrid.GetComponent<ContentSizeFitter>();
            if (templateFitter != null)
            {
                fitter.horizontalFit = templateFitter.horizontalFit;
                fitter.verticalFit = templateFitter.verticalFit;
            }
            page.root.SetActive(false);
            return page;
        }
        /// <summary>
        /// A profile entry makes a slot only when its originalSaleIndex is in range and the NPC's
        /// sale item at that index is the same item. This keeps profile tabs from offering items
        /// that another merchant's sale list does not hold at that index, which is the index
        /// CmdBuyItem receives.
        /// </summary>
        void BuildPageSlots(VendorPageSet set, WTVendorUiProfile profile, Npc npc)
        {
            foreach (var page in set.pages)
            {
                var tab = profile.GetTab(page.category);
                if (tab == null || tab.entries == null) continue;
                foreach (var entry in tab.entries)
                {
                    if (entry == null || entry.item == null || entry.originalSaleIndex < 0 || entry.originalSaleIndex >= npc.trading.saleItems.Length) continue;
                    if (npc.trading.saleItems[entry.originalSaleIndex] != entry.item) continue;
                    var slot = Instantiate(slotTemplate, page.grid);
                    slot.name = entry.item.name;
                    int original = entry.originalSaleIndex;
                    var item = entry.item;
                    // These callbacks read lastNpc and Player.localPlayer when they run, not when
                    // they are created, because cached pages outlive the open in which they were
                    // built. The three callbacks select the item, select and buy one, and
                    // quick-buy one or a full stack.
                    slot.BindSale(item, original, item.image, BuildMerchantToolTip(item), () => { selectedSaleIndex = original; selectedBuybackIndex = -1; amount = 1; }, () => { selectedSaleIndex = original; selectedBuybackIndex = -1; amount = 1; if (lastNpc != null && Player.localPlayer != null) TryBuy(Player.localPlayer, lastNpc, true); }, fullStack => { if (lastNpc != null && Player.localPlayer != null) QuickBuy(Player.localPlayer, lastNpc, original, fullStack); });
                    page.slots.Add(slot);
                }
            }
        }
        /// <summary>
        /// Tabs are rebuilt from scratch. Old children are deactivated before Destroy so the
        /// immediate layout rebuild at the end does not count them.
        /// </summary>
        void BuildCategoryTabs(VendorPageSet set, WTVendorUiProfile profile)
        {
            for (int i = categoryContent.childCount - 1; i >= 0; i--)
            {
                var child = categoryContent.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            set.tabs.Clear();
            foreach (var entry in profile.categories)
            {
                var tab = new GameObject(entry.ToString(), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                tab.transform.SetParent(categoryContent, false);
                var layout = tab.AddComponent<LayoutElement>();
                // Profiles with more than four categories get narrower tabs.
                layout.preferredWidth = profile.categories.Count > 4 ? 98 : 150;
                layout.minHeight = 25;
                layout.preferredHeight = 25;
                Stretch(CreateText(tab.transform, WTVendorUiFilters.Label(entry), 12, TextAnchor.MiddleCenter).rectTransform);
                // Each tab object is named by the enum value; UpdateCategoryButtonStyles parses
                // that name back to find the tab's category.
                tab.GetComponent<Button>().onClick.SetListener(() => SelectCategory(entry));
                set.tabs.Add(tab);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(categoryContent as RectTransform);
        }
        /// <summary>
        /// Clicking the current tab does nothing. A new tab clears the sale selection and quantity,
        /// remembers the tab for this profile, shows its page and recolors the tabs straight away
        /// instead of waiting for the next frame.
        /// </summary>
        void SelectCategory(WTVendorUiCategory selected)
        {
            if (activePageSet == null || category == selected) return;
            category = selected;
            selectedCategories[activePageSet.profile] = selected;
            selectedSaleIndex = -1;
            amount = 1;
            ActivatePage(activePageSet, selected);
            UpdateCategoryButtonStyles(activePageSet);
            if (Player.localPlayer != null && lastNpc != null)
                RefreshSelectedPageAffordability(Player.localPlayer);
            UpdatePurchaseControlsForSelection();
        }
        /// <summary>
        /// Only one profile's pages and one page within them are active at a time, and the flat
        /// grid is hidden. If the set has no page for the category, activePage is null and the
        /// scroll content stays as it was, because SetScrollContent ignores null.
        /// </summary>
        void ActivatePage(VendorPageSet set, WTVendorUiCategory selected)
        {
            if (set == null) return;
            foreach (var other in pageSets.Values)
                if (other != set && other.root != null && other.root.activeSelf) other.root.SetActive(false);
            set.root.SetActive(true);
            activePage = set.Find(selected);
            foreach (var page in set.pages) page.root.SetActive(page == activePage);
            itemGrid.gameObject.SetActive(false);
            SetScrollContent(activePage != null ? activePage.grid : null);
        }
        void SetAllPageRoots(bool active)
        {
            foreach (var set in pageSets.Values)
                if (set.root != null) set.root.SetActive(active);
        }
        /// <summary>
        /// A null content or a missing ScrollRect leaves the scroll view unchanged.
        /// </summary>
        void SetScrollContent(RectTransform content)
        {
            var scroll = itemViewport.GetComponentInParent<ScrollRect>();
            if (scroll != null && content != null) scroll.content = content;
        }
        void UpdateCategoryButtonStyles(VendorPageSet set)
        {
            foreach (var tab in set.tabs)
            {
                if (tab == null) continue;
                var img = tab.GetComponent<Image>();
                WTVendorUiCategory value;
                // Tabs whose names do not parse as a category keep their current color.
                if (img != null && Enum.TryParse(tab.name, out value)) img.color = CategoryColor(value == category);
            }
        }
        static Color CategoryColor(bool selected) { return selected ? new Color(.34f, .24f, .11f, 1) : new Color(.11f, .1f, .08f, 1); }
        /// <summary>
        /// Lets the horizontal layout size tabs from their LayoutElement widths, without stretching
        /// them, while filling the bar's height.
        /// </summary>
        void ConfigureCategoryLayout()
        {
            var layout = categoryContent.GetComponent<HorizontalLayoutGroup>();
            if (layout == null) return;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
        }
        /// <summary>
        /// With useful categories the cached page set shows the current category, and the pooled
        /// grids are hidden. Otherwise all pages are hidden and the flat grid lists the sale items.
        /// The default hint is written only when nothing is selected; with a selection,
        /// UpdatePurchaseControlsForSelection has already set it.
        /// </summary>
        void RefreshBuy(Player player, Npc npc, WTVendorUiProfile profile)
        {
            if (profile != null && profile.HasUsefulCategories)
            {
                activePageSet = GetOrCreatePageSet(profile, npc);
                ActivatePage(activePageSet, category);
                HideSlots(legacySlots);
                HideSlots(buybackSlots);
                RefreshSelectedPageAffordability(player);
            }
            else
            {
                SetAllPageRoots(false);
                itemGrid.gameObject.SetActive(true);
                SetScrollContent(itemGrid as RectTransform);
                HideSlots(buybackSlots);
                RefreshLegacyBuy(player, npc);
            }
            UpdatePurchaseControlsForSelection();
            if (selectedSaleIndex < 0) hint.text = WTLocalization.Get("vendor.buy_hint");
        }
        /// <summary>
        /// True only while this window was last refreshed for the given NPC, and lastNpc is not
        /// cleared on hide.
        /// </summary>
        public bool IsShowing(Npc npc) { return lastNpc != null && lastNpc == npc; }
        /// <summary>
        /// Recomputes price and affordability for the slots on the visible page only. Hidden pages
        /// are updated when they are next shown. A slot counts as affordable only when the merchant
        /// is open, the price fits the player's gold and one unit fits in the inventory.
        /// </summary>
        void RefreshSelectedPageAffordability(Player player)
        {
            if (activePage == null) return;
            var merchantOpen = UINpcTrading.IsMerchantOpen(player);
            foreach (var slot in activePage.slots)
            {
                var item = slot.item;
                var price = item != null ? RacialAbilityRules.NpcBuyPrice(player, new Item(item)) : 0L;
                bool affordable = merchantOpen && item != null && price <= player.gold && player.inventory.CanAdd(new Item(item), 1);
                slot.SetVisualState(slot.originalSaleIndex == selectedSaleIndex, affordable);
                slot.SetSalePrice(price);
            }
        }
        /// <summary>
        /// Null sale entries get no slot, so slot positions are compacted while the stored index
        /// stays the original one. Example: saleItems [A, null, B] uses two slots, bound to indices
        /// 0 and 2. These closures capture player and npc directly, because the slots are rebound
        /// on every refresh.
        /// </summary>
        void RefreshLegacyBuy(Player player, Npc npc)
        {
            int count = 0;
            for (int i = 0; i < npc.trading.saleItems.Length; ++i) if (npc.trading.saleItems[i] != null) count++;
            while (legacySlots.Count < count) legacySlots.Add(Instantiate(slotTemplate, itemGrid));
            int used = 0;
            for (int originalIndex = 0; originalIndex < npc.trading.saleItems.Length; ++originalIndex)
            {
                var item = npc.trading.saleItems[originalIndex];
                if (item == null) continue;
                var slot = legacySlots[used++];
                int original = originalIndex;
                long price = RacialAbilityRules.NpcBuyPrice(player, new Item(item));
                bool affordable = UINpcTrading.IsMerchantOpen(player) && price <= player.gold && player.inventory.CanAdd(new Item(item), 1);
                slot.gameObject.SetActive(true);
                slot.BindSale(item, original, item.image, BuildMerchantToolTip(item), () => { selectedSaleIndex = original; selectedBuybackIndex = -1; amount = 1; }, () => { selectedSaleIndex = original; selectedBuybackIndex = -1; amount = 1; TryBuy(player, npc, true); }, fullStack => QuickBuy(player, npc, original, fullStack));
                slot.SetVisualState(original == selectedSaleIndex, affordable);
                slot.SetSalePrice(price);
            }
            for (int i = used; i < legacySlots.Count; ++i) legacySlots[i].gameObject.SetActive(false);
        }
        /// <summary>
        /// For non-equipment items, removes any tooltip line that matches "Price: &lt;buyPrice&gt;
        /// Gold" once trimmed, ignoring case, after CRLF is turned into LF. With buyPrice 25 the
        /// line "Price: 25 Gold" is dropped. Equipment tooltips and empty tooltips are returned
        /// unchanged, and a null item gives an empty string.
        /// </summary>
        public static string BuildMerchantToolTip(ScriptableItem item)
        {
            if (item == null) return string.Empty;
            string tooltip = new ItemSlot(new Item(item), 1).ToolTip(false);
            if (item is EquipmentItem || string.IsNullOrEmpty(tooltip)) return tooltip;
            var priceLine = "Price: " + item.buyPrice + " Gold";
            var lines = tooltip.Replace("\r\n", "\n").Split('\n');
            var resources = new List<string>(lines.Length);
            foreach (var line in lines)
                if (!string.Equals(line.Trim(), priceLine, StringComparison.OrdinalIgnoreCase)) resources.Add(line);
            return string.Join("\n", resources);
        }
        /// <summary>
        /// Validates the selection against the current NPC's sale list before indexing it. The
        /// clamp writes back to amount, so extra plus clicks snap back to maxStack. The total
        /// saturates at long.MaxValue instead of overflowing: unit 10 times amount 5 gives 50, and
        /// a unit above MaxValue divided by amount gives MaxValue. In the hint, missing gold is
        /// reported before a full inventory.
        /// </summary>
        void UpdatePurchaseControlsForSelection()
        {
            Player player = Player.localPlayer;
            Npc npc = lastNpc;
            if (player == null || npc == null || selectedSaleIndex < 0 || selectedSaleIndex >= npc.trading.saleItems.Length)
            { SetPurchaseControls(false, 0, false, null); return; }
            ScriptableItem item = npc.trading.saleItems[selectedSaleIndex];
            if (item == null) { SetPurchaseControls(false, 0, false, null); return; }
            amount = Mathf.Clamp(amount, 1, item.maxStack);
            long unit = RacialAbilityRules.NpcBuyPrice(player, new Item(item));
            long total = unit > long.MaxValue / amount ? long.MaxValue : unit * amount;
            bool ok = UINpcTrading.IsMerchantOpen(player) && total <= player.gold && player.inventory.CanAdd(new Item(item), amount);
            SetPurchaseControls(true, total, ok, () => TryBuy(player, npc, false));
            hint.text = ok ? WTLocalization.Get("vendor.buy_hint") : total > player.gold ? WTLocalization.Get("vendor.not_enough_gold") : WTLocalization.Get("vendor.inventory_full");
        }
        /// <summary>
        /// Buyback always uses the flat grid with its own pool, one slot per buyback entry in list
        /// order. Affordability needs the entry's price in gold and room for its item and amount.
        /// The purchase button is active only when the remembered index is still inside the list.
        /// </summary>
        void RefreshBuyback(Player player)
        {
            SetAllPageRoots(false);
            itemGrid.gameObject.SetActive(true);
            SetScrollContent(itemGrid as RectTransform);
            HideSlots(legacySlots);
            int count = player.npcTrading.buyback.Count;
            while (buybackSlots.Count < count) buybackSlots.Add(Instantiate(slotTemplate, itemGrid));
            for (int i = 0; i < buybackSlots.Count; ++i)
            {
                bool used = i < count;
                var slot = buybackSlots[i];
                slot.gameObject.SetActive(used);
                if (!used) continue;
                var entry = player.npcTrading.buyback[i];
                bool ok = player.gold >= entry.price && player.inventory.CanAdd(entry.item, entry.amount);
                int copy = i;
                // Buyback slots get no quick-buy callback, and the entry's price is shown with the
                // buyback price label.
                slot.Bind(entry.item.image, entry.amount, entry.item.ToolTip(false), copy == selectedBuybackIndex, ok, () => { selectedBuybackIndex = copy; selectedSaleIndex = -1; }, () => { selectedBuybackIndex = copy; selectedSaleIndex = -1; TryBuyback(player); }, null, WTLocalization.Get("vendor.buyback_price"), entry.price);
            }
            bool active = selectedBuybackIndex >= 0 && selectedBuybackIndex < count;
            bool ready = UINpcTrading.IsMerchantOpen(player) && active && player.gold >= player.npcTrading.buyback[selectedBuybackIndex].price && player.inventory.CanAdd(player.npcTrading.buyback[selectedBuybackIndex].item, player.npcTrading.buyback[selectedBuybackIndex].amount);
            SetPurchaseControls(active, active ? player.npcTrading.buyback[selectedBuybackIndex].price : 0, ready, () => TryBuyback(player));
            hint.text = count == 0 ? WTLocalization.Get("vendor.buyback_empty") : WTLocalization.Get("vendor.buyback_hint");
        }
        /// <summary>
        /// Repeats the client-side checks on gold, space and merchant state before sending, so a
        /// stale button or double-click cannot send a request the player cannot afford. oneOnly
        /// ignores the quantity field. After the command the selection and quantity are cleared;
        /// the request is sent with the original saleItems index.
        /// </summary>
        void TryBuy(Player player, Npc npc, bool oneOnly)
        {
            if (!UINpcTrading.IsMerchantOpen(player) || selectedSaleIndex < 0 || selectedSaleIndex >= npc.trading.saleItems.Length) return;
            ScriptableItem item = npc.trading.saleItems[selectedSaleIndex];
            if (item == null) return;
            int amt = oneOnly ? 1 : Mathf.Clamp(amount, 1, item.maxStack);
            long unit = RacialAbilityRules.NpcBuyPrice(player, new Item(item));
            long total = unit > long.MaxValue / amt ? long.MaxValue : unit * amt;
            if (total > player.gold || !player.inventory.CanAdd(new Item(item), amt)) return;
            player.npcTrading.CmdBuyItem(selectedSaleIndex, amt);
            selectedSaleIndex = -1;
            amount = 1;
        }
        /// <summary>
        /// Unlike TryBuy, this leaves the current selection alone and reports a failure in the
        /// hint. A full-stack buy asks for maxStack units only when the item stacks; otherwise it
        /// buys one.
        /// </summary>
        void QuickBuy(Player player, Npc npc, int originalSaleItemsIndex, bool fullStack)
        {
            if (!UINpcTrading.IsMerchantOpen(player) || originalSaleItemsIndex < 0 || originalSaleItemsIndex >= npc.trading.saleItems.Length) return;
            var item = npc.trading.saleItems[originalSaleItemsIndex];
            if (item == null) return;
            int amt = fullStack && item.maxStack > 1 ? item.maxStack : 1;
            long unit = RacialAbilityRules.NpcBuyPrice(player, new Item(item));
            long total = unit > long.MaxValue / amt ? long.MaxValue : unit * amt;
            if (total > player.gold || !player.inventory.CanAdd(new Item(item), amt)) { hint.text = total > player.gold ? WTLocalization.Get("vendor.not_enough_gold") : WTLocalization.Get("vendor.inventory_full"); return; }
            player.npcTrading.CmdBuyItem(originalSaleItemsIndex, amt);
        }
        /// <summary>
        /// Sends the list index of the selected buyback entry once the gold and space checks pass,
        /// then clears the selection.
        /// </summary>
        void TryBuyback(Player player)
        {
            if (!UINpcTrading.IsMerchantOpen(player) || selectedBuybackIndex < 0 || selectedBuybackIndex >= player.npcTrading.buyback.Count) return;
            var entry = player.npcTrading.buyback[selectedBuybackIndex];
            if (player.gold < entry.price || !player.inventory.CanAdd(entry.item, entry.amount)) return;
            player.npcTrading.CmdBuybackItem(selectedBuybackIndex);
            selectedBuybackIndex = -1;
        }
        /// <summary>
        /// The displayed cost is the missing durability of the inventory plus the equipment, times
        /// the merchant's cost per point. For example, 30 + 20 missing at 2 per point is 100. The
        /// repair command is sent only if the player confirms, and nothing is shown when the scene
        /// has no confirmation prompt.
        /// </summary>
        void OpenRepair(Player player, Npc npc)
        {
            if (!UINpcTrading.IsMerchantOpen(player)) return;
            int total = (player.inventory.GetTotalMissingDurability() + player.equipment.GetTotalMissingDurability()) * npc.trading.repairCostPerDurabilityPoint;
            var prompt = UIConfirmation.FindForScene(gameObject.scene);
            if (prompt != null) WTServiceWindow.BringToFront(prompt.gameObject);
            prompt?.ShowWithCurrency("Repair Equipment", "Repair all damaged equipped and inventory items.", "Cost:", total, "REPAIR ALL", () => player.npcTrading.CmdRepairAllItems(), null);
        }
        void EnsureCurrencyDisplays()
        {
            if (totalPriceDisplay == null && totalPrice != null)
                totalPriceDisplay = WTCurrencyDisplay.AttachToLegacyText(totalPrice, "Total:");
        }
        /// <summary>
        /// When hidden, the method returns before touching the quantity, total or button. The click
        /// handler is bound on every call, so the purchase button always runs the latest buy or
        /// buyback action.
        /// </summary>
        void SetPurchaseControls(bool visible, long totalBronze, bool interactable, Action clicked)
        {
            purchaseControls.SetActive(visible); if (!visible) return; EnsureCurrencyDisplays(); quantityText.text = amount.ToString(); totalPriceDisplay?.SetBronze(totalBronze); purchaseButton.interactable = interactable; purchaseButton.onClick.SetListener(() => clicked?.Invoke());
        }
        static void HideSlots(List<WTNpcTradingSlot> list) { foreach (var slot in list) if (slot != null) slot.gameObject.SetActive(false); }
        static Text CreateText(Transform parent, string value, int size, TextAnchor alignment)
        {
            // The label does not take raycasts, so clicks on the tab reach the tab's Button
            // through its Image.
            var obj = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text)); obj.transform.SetParent(parent, false); var text = obj.GetComponent<Text>(); text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.fontSize = size; text.alignment = alignment; text.color = Color.white; text.raycastTarget = false; text.text = value; return text;
        }
        /// <summary>
        /// Makes the rect fill its parent exactly, with no offsets.
        /// </summary>
        static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero; }
    }
}
