/*
 * Builds a row of four bag cells inside the inventory panel, binds them to the local player's
 * PlayerBagEquipment, and turns drag, drop and right-click input on them into equip and unequip
 * requests. UIUnifiedInventoryBags creates the cells once in Start. A coroutine then waits for a
 * local player that carries PlayerBagEquipment, subscribes to its synced bag list, and redraws
 * whenever that list or the player's level changes. Each UIBagSlotView draws one cell from the
 * synced slot plus the unlock rule, and hands drops to BagInventoryDragBridge, which the binder
 * adds to the player object if it is absent. The bridge checks the inventory stack, asks for bind
 * confirmation when needed and sends the server command, while WTBagLockGraphic builds the padlock
 * mesh shown on locked cells.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    public class UIUnifiedInventoryBags : MonoBehaviour
    {
        /// <summary>
        /// Used as the preferred and minimum width and height of each cell and as the row height,
        /// so cells are square.
        /// </summary>
        const float SlotSize = 32f;
        const float SlotSpacing = 3f;
        /// <summary>
        /// Offset added to a bag slot index to form the bag icon's numeric name. The name still
        /// parses as an int but stays clear of inventory indices, and the bridge subtracts it back,
        /// so bag slot 2 becomes "100002" and then 2 again.
        /// </summary>
        public const int BagDragSourceBase = 100000;

        /// <summary>
        /// Fixed at four cells; the bridge's unequip handler also bounds bag slots at four, so both
        /// must change together.
        /// </summary>
        readonly UIBagSlotView[] views = new UIBagSlotView[4];
        /// <summary>
        /// Non-null only while bound to the current local player; Refresh does nothing while it is
        /// null.
        /// </summary>
        PlayerBagEquipment bags;
        RectTransform row;
        /// <summary>
        /// Host and visibility are remembered so values set before the row exists are applied when
        /// CreateViews builds it.
        /// </summary>
        RectTransform presentationHost;
        bool presentationVisible = true;

        /// <summary>
        /// The level comes from PlayerBagEquipment's unlock rule, so the tooltip text and the
        /// actual lock state read from the same source.
        /// </summary>
        public static string LockedBagSlotTooltipText(int bagSlotIndex)
        {
            int requiredLevel = PlayerBagEquipment.RequiredUnlockLevelForSlot(bagSlotIndex);
            return "LOCKED BAG SLOT\n" +
                   $"Unlocks at Level {requiredLevel}.\n" +
                   "Equip a Bag here to add inventory slots.";
        }

        void Start()
        {
            // The bag row depends on the sibling UIInventory for its parent panel and for the
            // dragee and tooltip prefabs copied into each cell.
            UIInventory inventory = GetComponent<UIInventory>();
            if (inventory == null ||
                inventory.panel == null ||
                inventory.slotPrefab == null)
            {
                Debug.LogError("Bag UI cannot initialize: owning UIInventory is missing its panel or slot prefab.", this);
                // Disabling here leaves the row null, so a later OnEnable does not start the bind
                // loop either.
                enabled = false;
                return;
            }

            // Views must exist before binding, because Refresh indexes the views array right after
            // subscribing.
            CreateViews(inventory.panel.transform as RectTransform);
            StartCoroutine(BindWhenLocalPlayerIsReady());
        }

        /// <summary>
        /// Runs indefinitely: the outer loop waits frame by frame for a local player with bag
        /// equipment, and the inner loop keeps the binding while that same player stays local. When
        /// the local player changes, it unsubscribes and starts waiting again so it can rebind to
        /// the new player.
        /// </summary>
        IEnumerator BindWhenLocalPlayerIsReady()
        {
            // Tracks which player was already reported, so the missing-component error is logged
            // once per player object rather than every frame.
            Player warnedMissingComponentFor = null;

            while (true)
            {
                Player player = Player.localPlayer;
                if (player == null)
                {
                    yield return null;
                    continue;
                }

                PlayerBagEquipment playerBags = player.GetComponent<PlayerBagEquipment>();
                if (playerBags == null)
                {
                    if (warnedMissingComponentFor != player)
                    {
                        warnedMissingComponentFor = player;
                        Debug.LogError(
                            $"Bag UI cannot bind: spawned local player '{player.name}' has no PlayerBagEquipment. " +
                            "Check the NetworkManager player prefab.",
                            player);
                    }
                    yield return null;
                    continue;
                }
                // Cleared after a successful bind, so a later player object lacking the component
                // is reported again.
                warnedMissingComponentFor = null;

                bags = playerBags;
                // The bridge must live on the player object, because it receives the player-side
                // drag and right-click messages and equips through this player's bags.
                if (player.GetComponent<BagInventoryDragBridge>() == null)
                    player.gameObject.AddComponent<BagInventoryDragBridge>();
                // Subscribing before the first Refresh means no list change between the two is
                // missed.
                bags.slots.Callback += OnBagSlotsChanged;
                Refresh();

                // A missing level component counts as level 0 here and below.
                int previousLevel = player.level != null ? player.level.current : 0;
                // Level is polled every frame because slot unlocks depend on level, and a level-up
                // alone does not change the synced bag list that fires the callback.
                while (Player.localPlayer == player)
                {
                    int level = player.level != null ? player.level.current : 0;
                    if (level != previousLevel)
                    {
                        previousLevel = level;
                        Refresh();
                    }
                    yield return null;
                }

                // Drops the old player's callback so its list stops triggering redraws after the
                // local player has changed.
                if (bags != null)
                    bags.slots.Callback -= OnBagSlotsChanged;
                bags = null;
            }
        }

        // A host switches the gameplay canvas off until a character enters, which ends the bind
        // loop that Start began; it begins again when the row is switched back on.
        void OnEnable()
        {
            // On the very first enable, OnEnable runs before Start, so the row is still null;
            // Start then begins the loop itself, which prevents two loops from starting at once.
            if (row != null) StartCoroutine(BindWhenLocalPlayerIsReady());
        }

        void OnDisable()
        {
            // Unsubscribing and clearing here lets a restarted bind subscribe again without
            // stacking duplicate callbacks.
            if (bags != null)
                bags.slots.Callback -= OnBagSlotsChanged;
            bags = null;
        }

        void OnDestroy()
        {
            if (bags != null)
                bags.slots.Callback -= OnBagSlotsChanged;
        }

        /// <summary>
        /// Every list operation redraws all four cells, and the operation details are ignored.
        /// </summary>
        void OnBagSlotsChanged(SyncList<BagSlot>.Operation operation, int index, BagSlot oldSlot, BagSlot newSlot)
        {
            Refresh();
        }

        void CreateViews(RectTransform panel)
        {
            // The guard makes creation happen only once, even if CreateViews is reached again.
            if (row != null) return;
            UIInventory inventory = GetComponent<UIInventory>();

            GameObject rowObject = new GameObject("Bag Slots", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            // Generated objects copy the panel's layer so they render and raycast with the rest of
            // the inventory UI.
            rowObject.layer = panel.gameObject.layer;
            row = rowObject.GetComponent<RectTransform>();
            // Uses an external host if one was set before creation, otherwise the inventory panel.
            row.SetParent(presentationHost != null ? presentationHost : panel, false);
            ConfigureRow();
            row.gameObject.SetActive(presentationVisible);

            HorizontalLayoutGroup layout = rowObject.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.spacing = SlotSpacing;
            layout.padding = new RectOffset(10, 8, 0, 0);
            // The layout sizes the cells from their LayoutElement values without stretching them,
            // so each stays SlotSize square.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // 'i' is the bag slot index used by the drag protocol; it never
            // writes into the item inventory's slot numbering.
            for (int i = 0; i < views.Length; ++i)
            {
                GameObject slotObject = new GameObject($"Bag Slot {i + 1}", typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(UIBagSlotView));
                slotObject.layer = panel.gameObject.layer;
                slotObject.transform.SetParent(row, false);

                LayoutElement element = slotObject.GetComponent<LayoutElement>();
                element.preferredWidth = SlotSize;
                element.preferredHeight = SlotSize;
                element.minWidth = SlotSize;
                element.minHeight = SlotSize;

                Image background = slotObject.GetComponent<Image>();
                background.color = new Color(0.13f, 0.112f, 0.088f, 0.98f);
                Outline outline = slotObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.36f, 0.28f, 0.16f, 0.75f);
                outline.effectDistance = new Vector2(1f, -1f);

                views[i] = slotObject.GetComponent<UIBagSlotView>();
                // Initialize reads inventory.slotPrefab, which Start has already checked to be
                // non-null.
                views[i].Initialize(i, background, inventory);
            }
        }

        /// <summary>
        /// Can be called before or after the row exists. Before, the host is only stored; after,
        /// the row is reparented and re-anchored, and the layout is rebuilt at once so positions
        /// update this frame.
        /// </summary>
        public void SetPresentationHost(RectTransform host)
        {
            presentationHost = host;
            if (row != null)
            {
                row.SetParent(host, false);
                ConfigureRow();
                LayoutRebuilder.ForceRebuildLayoutImmediate(row);
            }
        }

        /// <summary>
        /// Stored as well as applied, so a row created later starts with the same visibility.
        /// </summary>
        public void SetPresentationVisible(bool visible)
        {
            presentationVisible = visible;
            if (row != null)
            {
                ConfigureRow();
                row.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Two placements, each SlotSize tall. With a host, the row spans the host's full width
        /// along its bottom edge, 5 units up, pivot bottom-left. Without one, it spans from 34% of
        /// the panel width to its right edge, pivot bottom-right, 12 units in from the right and 10
        /// up.
        /// </summary>
        void ConfigureRow()
        {
            if (row == null) return;
            if (presentationHost != null)
            {
                row.anchorMin = new Vector2(0f, 0f);
                row.anchorMax = new Vector2(1f, 0f);
                row.pivot = new Vector2(0f, 0f);
                row.anchoredPosition = new Vector2(0f, 5f);
                row.sizeDelta = new Vector2(0f, SlotSize);
                return;
            }

            row.anchorMin = new Vector2(0.34f, 0f);
            row.anchorMax = new Vector2(1f, 0f);
            row.pivot = new Vector2(1f, 0f);
            row.anchoredPosition = new Vector2(-12f, 10f);
            row.sizeDelta = new Vector2(0f, SlotSize);
        }

        void Refresh()
        {
            if (bags == null) return;
            for (int i = 0; i < views.Length; ++i)
            {
                // Cells beyond the synced list count are drawn from a default empty slot, so the
                // view never indexes past the list.
                BagSlot slot = i < bags.slots.Count ? bags.slots[i] : new BagSlot(false, "", false);
                // PlayerBagEquipment owns unlock-level rules. The UI only renders its server-synced state.
                slot.unlocked = bags.IsSlotUnlocked(i);
                views[i].Refresh(bags, slot);
            }
        }
    }

    /// <summary>
    /// One bag cell. The root's background receives drops and right clicks even when empty or
    /// locked, while the child icon is the drag source for an equipped bag.
    /// </summary>
    class UIBagSlotView : MonoBehaviour, IDropHandler, IPointerClickHandler
    {
        /// <summary>
        /// Bag slot index from 0 to 3, fixed by Initialize.
        /// </summary>
        int slotIndex;
        Image background;
        Image icon;
        WTBagLockGraphic lockIcon;
        UIShowToolTip lockedSlotTooltip;
        UIShowToolTip tooltip;
        UIDragAndDropable dragSource;
        PlayerBagEquipment bags;
        /// <summary>
        /// Last slot passed to Refresh; a right click reads it to know whether a bag is equipped
        /// here.
        /// </summary>
        BagSlot state;

        /// <summary>
        /// Must run once before Refresh, since Refresh uses the icon, tooltips, drag source and
        /// lock mark created here.
        /// </summary>
        public void Initialize(int index, Image backgroundImage, UIInventory inventory)
        {
            slotIndex = index;
            background = backgroundImage;
            // This root is the container chrome, not the equipped item graphic.
            // It must still receive clicks for an empty or locked bag cell.
            background.raycastTarget = true;

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.layer = gameObject.layer;
            iconObject.transform.SetParent(transform, false);
            icon = iconObject.GetComponent<Image>();
            RectTransform iconRect = icon.rectTransform;
            // The icon sits inside the cell, inset 15% at the sides, 27% at the bottom and 8% at
            // the top.
            iconRect.anchorMin = new Vector2(0.15f, 0.27f);
            iconRect.anchorMax = new Vector2(0.85f, 0.92f);
            iconRect.offsetMin = Vector2.zero;
            iconRect.offsetMax = Vector2.zero;
            icon.preserveAspect = true;
            // This Image participates in the equipped-bag drag/drop protocol.
            // Empty cells still receive pointer events through the cell background.
            icon.raycastTarget = true;
            // Stays hidden until Refresh finds bag data for an unlocked slot.
            icon.enabled = false;

            Button button = iconObject.AddComponent<Button>();
            button.targetGraphic = icon;
            dragSource = iconObject.AddComponent<UIDragAndDropable>();
            // Copies the inventory slot's dragee prefab so dragging a bag looks like dragging an
            // item.
            dragSource.drageePrefab = inventory.slotPrefab.dragAndDropable.drageePrefab;
            // The icon is never a quaviNix drop target. Drops reach OnDrop through
            // BagSlotDropForwarder.
            dragSource.dropable = false;
            // The name carries BagDragSourceBase plus this slot index; the bridge's unequip
            // handler subtracts the base again from the dragged source's number.
            dragSource.name = (UIUnifiedInventoryBags.BagDragSourceBase + slotIndex).ToString();
            // Pointer events that hit the icon reach handlers on the icon first, so these
            // components pass right clicks and drops up to this cell view.
            iconObject.AddComponent<BagIconRightClickForwarder>();
            iconObject.AddComponent<BagSlotDropForwarder>();

            // This tooltip shows the equipped bag's details; the locked tooltip on the root shows
            // the unlock requirement, and Refresh enables at most one of them.
            tooltip = iconObject.AddComponent<UIShowToolTip>();
            tooltip.tooltipPrefab = inventory.slotPrefab.tooltip.tooltipPrefab;
            tooltip.enabled = false;
            // Locked cells never toggle, reveal, or destroy their equipped-Bag
            // child. Their pointer affordance lives on the outer cell instead.
            lockedSlotTooltip = gameObject.AddComponent<UIShowToolTip>();
            lockedSlotTooltip.tooltipPrefab = inventory.slotPrefab.tooltip.tooltipPrefab;
            lockedSlotTooltip.enabled = false;

            // Hidden until Refresh draws a locked state.
            lockIcon = CreateLockIcon();
            lockIcon.gameObject.SetActive(false);
        }

        /// <summary>
        /// Centred 16×18 mark tinted by its graphic color; with raycasting off, it never blocks
        /// clicks to the background beneath it.
        /// </summary>
        WTBagLockGraphic CreateLockIcon()
        {
            // A lightweight generated pixel mark keeps locked cells visible
            // without adding more art dependencies or receiving drag events.
            GameObject lockObject = new GameObject("Lock Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(WTBagLockGraphic))
            {
                layer = gameObject.layer
            };
            RectTransform rect = lockObject.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(16f, 18f);
            WTBagLockGraphic lockGraphic = lockObject.GetComponent<WTBagLockGraphic>();
            lockGraphic.color = new Color(0.72f, 0.61f, 0.39f, 1f);
            lockGraphic.raycastTarget = false;
            return lockGraphic;
        }

        /// <summary>
        /// Draws one of three states. A locked slot gets a dark background, the lock mark, the
        /// requirement tooltip and no drag. An unlocked slot with bag data gets a bright
        /// background, the icon, the item tooltip and dragging. An unlocked slot without data gets
        /// an empty look and no drag.
        /// </summary>
        public void Refresh(PlayerBagEquipment source, BagSlot slot)
        {
            bags = source;
            state = slot;
            if (!state.unlocked)
            {
                // Locked cells expose the requirement through the parent slot
                // root only. The child Bag-item dragee, button handler, and
                // tooltip remain disabled unless this cell is unlocked.
                lockedSlotTooltip.SetText(UIUnifiedInventoryBags.LockedBagSlotTooltipText(slotIndex));
                background.color = new Color(0.045f, 0.04f, 0.033f, 0.98f);
                icon.sprite = null;
                icon.color = Color.clear;
                icon.enabled = false;
                lockIcon.gameObject.SetActive(true);
                lockedSlotTooltip.enabled = true;
                tooltip.enabled = false;
                dragSource.dragable = false;
                return;
            }
            lockedSlotTooltip.enabled = false;
            // Bag data comes from PlayerBagEquipment by slot index rather than from the slot
            // passed in.
            BagItem itemData = bags.GetBagItem(slotIndex);
            background.color = itemData != null
                ? new Color(0.19f, 0.152f, 0.095f, 1f)
                : new Color(0.085f, 0.073f, 0.058f, 0.98f);
            icon.sprite = itemData != null ? itemData.image : null;
            icon.color = itemData != null ? Color.white : Color.clear;
            icon.enabled = itemData != null;
            lockIcon.gameObject.SetActive(false);

            tooltip.enabled = itemData != null;
            if (itemData != null) tooltip.SetText(itemData.ToolTip(false));
            dragSource.dragable = itemData != null;

            if (itemData == null && !string.IsNullOrWhiteSpace(state.bagItemName))
            {
                // The server owns the actual bag state. This cell visualizes
                // the synced slot shape without granting local unlock authority.
                dragSource.dragable = false;
            }
        }

        /// <summary>
        /// Accepts only left-button drops on unlocked cells. The dragged object, or its parent,
        /// must be a draggable UIDragAndDropable whose name parses as an int, which is taken as the
        /// inventory index. For example, inventory slot "7" dropped on cell 1 requests
        /// RequestEquipBagFromInventory(7, 1). A bag icon named "100002" fails the bridge's
        /// inventory range check for any inventory smaller than the base.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (bags == null || !bags.IsSlotUnlocked(slotIndex) || eventData.button != PointerEventData.InputButton.Left) return;
            UIDragAndDropable source = eventData.pointerDrag != null
                ? eventData.pointerDrag.GetComponentInParent<UIDragAndDropable>()
                : null;
            if (source == null || !source.dragable || !int.TryParse(source.name, out int inventoryIndex)) return;
            // Handling the drop at the Bag panel also stops quaviNix's normal
            // item-container swap/cancel logic from receiving this same drag.
            source.draggedToSlot = true;
            Player.localPlayer?.GetComponent<BagInventoryDragBridge>()
                ?.RequestEquipBagFromInventory(inventoryIndex, slotIndex);
        }

        /// <summary>
        /// Only a right click on an unlocked cell whose synced slot names a bag sends the unequip
        /// command; all other clicks are ignored here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right && bags != null && bags.IsSlotUnlocked(slotIndex) && !string.IsNullOrWhiteSpace(state.bagItemName))
                bags.CmdUnequipBag(slotIndex);
        }
    }

    /// <summary>
    /// Generates the small locked-state mark without adding Bag-specific art
    /// dependencies; it is non-interactive and never mutates item state.
    /// </summary>
    public sealed class WTBagLockGraphic : MaskableGraphic
    {
        /// <summary>
        /// Number of quads in the shackle arc, and so how smooth its curve is.
        /// </summary>
        const int ArcSegments = 10;
        static readonly Color Silhouette = new Color(0.07f, 0.055f, 0.035f, 1f);
        static readonly Color Keyhole = new Color(0.11f, 0.075f, 0.035f, 1f);

        /// <summary>
        /// Drawn back to front in local units around the rect's centre: a dark offset silhouette
        /// shackle, then the tinted shackle, a dark body and a smaller tinted body inset on top,
        /// then the keyhole circle and its tapering slot. The silhouette shackle's centre lands at
        /// (0, -2.0) against the tinted one's (0, -1.3), so a dark edge shows 0.7 units below.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            AddShackle(vertexHelper, new Vector2(0f, -1.5f), 5.2f, 6.0f, 3.3f, 4.1f, Silhouette, new Vector2(0f, -0.5f));
            AddShackle(vertexHelper, new Vector2(0f, -1.3f), 5.2f, 6.0f, 3.3f, 4.1f, color);
            AddRoundedBody(vertexHelper, new Rect(-7f, -8f, 14f, 8.2f), Silhouette);
            AddRoundedBody(vertexHelper, new Rect(-6.1f, -7.2f, 12.2f, 7.0f), color);
            AddCircle(vertexHelper, new Vector2(0f, -3.5f), 1.05f, Keyhole, 10);
            AddQuad(vertexHelper, new Vector2(-0.62f, -3.9f), new Vector2(0.62f, -3.9f), new Vector2(0.45f, -6.0f), new Vector2(-0.45f, -6.0f), Keyhole);
        }

        /// <summary>
        /// Angles run from π down to 0 in ArcSegments steps, tracing the upper half of two ellipses
        /// from left to right. Step 0 gives (-outerX, 0) and step 10 gives (outerX, 0) from the
        /// centre. Quads fill the band between the ellipses, and two legs drop from the arc ends to
        /// 3.2 units below the centre.
        /// </summary>
        static void AddShackle(VertexHelper vh, Vector2 center, float outerX, float outerY, float innerX, float innerY, Color tint, Vector2 offset = default)
        {
            Vector2[] outer = new Vector2[ArcSegments + 1], inner = new Vector2[ArcSegments + 1];
            for (int i = 0; i <= ArcSegments; ++i)
            {
                float angle = Mathf.PI - Mathf.PI * i / ArcSegments;
                outer[i] = center + offset + new Vector2(Mathf.Cos(angle) * outerX, Mathf.Sin(angle) * outerY);
                inner[i] = center + offset + new Vector2(Mathf.Cos(angle) * innerX, Mathf.Sin(angle) * innerY);
            }
            for (int i = 0; i < ArcSegments; ++i) AddQuad(vh, outer[i], outer[i + 1], inner[i + 1], inner[i], tint);
            AddQuad(vh, center + offset + new Vector2(-outerX, -3.2f), center + offset + new Vector2(-innerX, -3.2f), inner[0], outer[0], tint);
            AddQuad(vh, outer[ArcSegments], inner[ArcSegments], center + offset + new Vector2(innerX, -3.2f), center + offset + new Vector2(outerX, -3.2f), tint);
        }

        static void AddRoundedBody(VertexHelper vh, Rect rect, Color tint)
        {
            // Corner cut is the smallest of 1.2, 15% of the width and 20% of the height. For the
            // 14×8.2 body this is min(1.2, 2.1, 1.64) = 1.2.
            float corner = Mathf.Min(1.2f, rect.width * 0.15f, rect.height * 0.2f);
            Vector2[] points =
            {
                new Vector2(rect.xMin + corner, rect.yMin), new Vector2(rect.xMax - corner, rect.yMin),
                new Vector2(rect.xMax, rect.yMin + corner), new Vector2(rect.xMax, rect.yMax - corner),
                new Vector2(rect.xMax - corner, rect.yMax), new Vector2(rect.xMin + corner, rect.yMax),
                new Vector2(rect.xMin, rect.yMax - corner), new Vector2(rect.xMin, rect.yMin + corner)
            };
            Vector2 center = rect.center;
            // The eight points form an octagon with clipped corners, filled as a fan of triangles
            // from the rect centre.
            for (int i = 0; i < points.Length; ++i) AddTriangle(vh, center, points[i], points[(i + 1) % points.Length], tint);
        }

        /// <summary>
        /// Filled as a fan of segments triangles from the centre.
        /// </summary>
        static void AddCircle(VertexHelper vh, Vector2 center, float radius, Color tint, int segments)
        {
            for (int i = 0; i < segments; ++i)
            {
                float first = Mathf.PI * 2f * i / segments, second = Mathf.PI * 2f * (i + 1) / segments;
                AddTriangle(vh, center, center + new Vector2(Mathf.Cos(first), Mathf.Sin(first)) * radius,
                    center + new Vector2(Mathf.Cos(second), Mathf.Sin(second)) * radius, tint);
            }
        }

        /// <summary>
        /// Adds four vertices and two triangles that share the a–c diagonal, so the points must be
        /// given in order around the quad.
        /// </summary>
        static void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
        {
            int index = vh.currentVertCount;
            AddVertex(vh, a, tint); AddVertex(vh, b, tint);
            AddVertex(vh, c, tint); AddVertex(vh, d, tint);
            vh.AddTriangle(index, index + 2, index + 1);
            vh.AddTriangle(index, index + 2, index + 3);
        }

        static void AddTriangle(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Color tint)
        {
            int index = vh.currentVertCount;
            AddVertex(vh, a, tint); AddVertex(vh, b, tint); AddVertex(vh, c, tint);
            vh.AddTriangle(index, index + 1, index + 2);
        }

        /// <summary>
        /// Only position and color are set; every other vertex field keeps the simpleVert defaults.
        /// </summary>
        static void AddVertex(VertexHelper vh, Vector2 position, Color tint)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = tint;
            vh.AddVert(vertex);
        }
    }

    /// <summary>
    /// Sits on the player object and turns bag drags, drops and right clicks into bag commands.
    /// Each entry point returns early unless this object belongs to the local player.
    /// </summary>
    class BagInventoryDragBridge : MonoBehaviour
    {
        PlayerBagEquipment bags;

        void Awake()
        {
            bags = GetComponent<PlayerBagEquipment>();
        }

        /// <summary>
        /// Rejects out-of-range indices, and any stack that is not exactly one unsummoned BagItem.
        /// A bound bag is equipped at once. An unbound bag first needs confirmation, then sends the
        /// expected-item command carrying the item the player saw when confirming.
        /// </summary>
        public void RequestEquipBagFromInventory(int inventoryIndex, int bagSlotIndex)
        {
            if (bags == null ||
                Player.localPlayer == null ||
                Player.localPlayer.gameObject != gameObject ||
                inventoryIndex < 0 || inventoryIndex >= Player.localPlayer.inventory.slots.Count ||
                bagSlotIndex < 0 || bagSlotIndex >= bags.slots.Count)
                return;

            ItemSlot inventorySlot = Player.localPlayer.inventory.slots[inventoryIndex];

            if (inventorySlot.amount != 1 ||
                inventorySlot.item.summoned != null ||
                !(inventorySlot.item.data is BagItem))
                return;

            if (inventorySlot.item.IsBound)
            {
                bags.CmdEquipBag(inventoryIndex, bagSlotIndex);
                return;
            }

            UIConfirmation confirmation = UIConfirmation.FindForScene(
                ((Component)Player.localPlayer).gameObject.scene);
            if (confirmation == null)
            {
                Debug.LogError("Bind-on-Equip confirmation UI is unavailable; Bag was not equipped.");
                return;
            }

            Item expectedItem = inventorySlot.item;
            bool shown = confirmation.Show(
                "Bind Bag?",
                "Equipping this Bag will bind it to your character.\n\nOnce bound, it can no longer be traded to other players.",
                "Equip",
                () => bags.CmdEquipBagExpected(inventoryIndex, bagSlotIndex, expectedItem), null);
            // When the dialog cannot be shown, nothing is sent and the bag stays in the inventory.
            if (!shown)
                Debug.LogError("Bind-on-Equip confirmation could not be displayed; Bag was not equipped.");
        }

        // quaviNix drag/drop message for an untagged source dropped onto an
        // inventory slot.
        void OnDragAndDrop_Untagged_InventorySlot(int[] slotIndices)
        {
            // Only the first index is read, and it is the dragged source's number with the base
            // removed. "100003" gives bag slot 3 and unequips it, while an inventory source such
            // as "12" gives -99988 and is ignored.
            if (bags == null ||
                Player.localPlayer == null ||
                Player.localPlayer.gameObject != gameObject ||
                slotIndices == null ||
                slotIndices.Length < 2)
                return;

            int bagSlotIndex = slotIndices[0] - UIUnifiedInventoryBags.BagDragSourceBase;
            // Unequip only from Bag cells. Other item-container drags keep
            // all of their original copy/swap/cancel behavior.
            if (bagSlotIndex < 0 || bagSlotIndex >= 4)
                return;

            bags.CmdUnequipBag(bagSlotIndex);
        }

        /// <summary>
        /// Equips the right-clicked bag into the first unlocked, empty bag slot in index order, and
        /// does nothing if none is free. For example, if slot 0 holds a bag and slot 1 is unlocked
        /// and empty, it goes to slot 1. Routing through RequestEquipBagFromInventory keeps the
        /// bind confirmation in place.
        /// </summary>
        void OnInventoryRightClick(int inventoryIndex)
        {
            if (bags == null ||
                Player.localPlayer == null ||
                Player.localPlayer.gameObject != gameObject ||
                inventoryIndex < 0 || inventoryIndex >= Player.localPlayer.inventory.slots.Count)
                return;

            ItemSlot slot = Player.localPlayer.inventory.slots[inventoryIndex];
            if (slot.amount != 1 || slot.item.summoned != null || !(slot.item.data is BagItem))
                return;

            for (int i = 0; i < bags.slots.Count; ++i)
            {
                BagSlot candidate = bags.slots[i];
                if (!bags.IsSlotUnlocked(i) ||
                    !string.IsNullOrWhiteSpace(candidate.bagItemName))
                    continue;

                RequestEquipBagFromInventory(inventoryIndex, i);
                return;
            }
        }
    }

    class BagIconRightClickForwarder : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            // Left clicks stay with the icon's own button and drag handling; only right clicks
            // reach the cell.
            if (eventData.button == PointerEventData.InputButton.Right)
                GetComponentInParent<UIBagSlotView>()?.OnPointerClick(eventData);
        }
    }

    class BagSlotDropForwarder : MonoBehaviour, IDropHandler
    {
        public void OnDrop(PointerEventData eventData)
        {
            // Reaches the cell's OnDrop, which repeats its own unlock, button and source checks.
            GetComponentInParent<UIBagSlotView>()?.OnDrop(eventData);
        }
    }
}
