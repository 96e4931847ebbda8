/*
 * Build makes one shared tooltip and one shared drag image, then calls one builder per window.
 * Each builder makes a full-canvas root with Window, adds the window's controller and fills its
 * fields through small helpers (Panel, Label, MakeButton, Bar, Field, Element). Slot and entry
 * prefabs come from factories passed to EngineLoop.BuildPrefab; those factories create their
 * objects with no parent. Positions are pixel offsets: Element places a child relative to its
 * parent's centre, and Panel and Anchor pin it to one point of the parent instead. Most windows
 * leave their panel inactive.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;

namespace Start
{
    /// <summary>
    /// The HUD and the game windows of the gameplay canvas, as the editor's canvas prefab holds
    /// them: each window's controller with its panel, texts, buttons and slot prefabs assigned.
    /// The windows that build themselves at runtime (options, macros, unit frames, action bar
    /// layout, world map) are left to do so.
    /// </summary>
    public static class HudBuilder
    {
        /// <summary>
        /// Background of panels and party rows; Panel always applies it, and the party HUD then
        /// replaces it with clear.
        /// </summary>
        static readonly Color PanelColor = new Color(0.16f, 0.11f, 0.07f, 0.96f);
        /// <summary>
        /// Background of slots, buttons, input fields and the vendor's item area.
        /// </summary>
        static readonly Color SlotColor = new Color(0.1f, 0.08f, 0.06f, 1f);
        /// <summary>
        /// Text colour that every Label starts with; Field turns its placeholder grey afterwards.
        /// </summary>
        static readonly Color Ink = new Color(0.93f, 0.86f, 0.72f, 1f);

        /// <summary>
        /// Adds the HUD under canvas. Every window is assembled inactive and switched on at the end,
        /// so its controller wakes with its fields set, as a loaded prefab does.
        /// </summary>
        public static void Build(Transform canvas)
        {
            // Roots are collected in build order, which is also their sibling order under canvas,
            // so a later window draws over an earlier one and Respawn, built last, is on top.
            var roots = new List<GameObject>();
            // These two objects are passed to every slot prefab below, so all slots share one
            // tooltip and one drag image.
            GameObject tooltip = TooltipPrefab();
            GameObject dragee = DrageePrefab();

            roots.Add(HealthMana(canvas));
            roots.Add(Portrait(canvas));
            roots.Add(Target(canvas, tooltip));
            roots.Add(PetStatus(canvas));
            roots.Add(PartyHud(canvas));
            roots.Add(Buffs(canvas, tooltip));
            roots.Add(Skillbar(canvas, tooltip, dragee));
            roots.Add(CastBar(canvas));
            roots.Add(Minimap(canvas));
            roots.Add(Shortcuts(canvas));
            roots.Add(Chat(canvas));
            roots.Add(Inventory(canvas, tooltip, dragee));
            roots.Add(Equipment(canvas, tooltip, dragee));
            roots.Add(CharacterInfo(canvas));
            roots.Add(Skills(canvas, tooltip, dragee));
            roots.Add(Guild(canvas));
            roots.Add(PlayerTrading(canvas, tooltip, dragee));
            roots.Add(Party(canvas));
            roots.Add(NpcDialogue(canvas));
            roots.Add(NpcTrading(canvas, tooltip));
            // Vendor's root is not collected, so it is still inactive when Build ends and stays
            // hidden until something activates it.
            Vendor(canvas, tooltip);
            roots.Add(NpcQuests(canvas));
            roots.Add(NpcRevive(canvas, tooltip, dragee));
            roots.Add(Confirmation(canvas));
            roots.Add(CombatWarning(canvas));
            roots.Add(Respawn(canvas));

            // Activating a root wakes its controller and anything else added to it with every
            // field already set. Panels that were made inactive inside the root stay off.
            foreach (GameObject root in roots) root.SetActive(true);
        }

        // ---- HUD ----

        static GameObject HealthMana(Transform canvas)
        {
            GameObject root = Window("HealthMana", canvas);
            UIHealthMana hud = root.AddComponent<UIHealthMana>();
            // Health and mana are placed 12 above and 12 below the panel's centre.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 1f), new Vector2(110f, -10f), new Vector2(220f, 56f));
            hud.panel = panel;
            hud.healthSlider = Bar(panel.transform, "Health", new Vector2(0f, 12f), new Color(0.7f, 0.12f, 0.1f, 1f));
            // Because its parent has a Slider, Label stretches this text over the whole bar, so
            // the current and max values are written on top of the fill.
            hud.healthStatus = Label(hud.healthSlider.transform, "Text", "", 12);
            hud.manaSlider = Bar(panel.transform, "Mana", new Vector2(0f, -12f), new Color(0.15f, 0.3f, 0.8f, 1f));
            hud.manaStatus = Label(hud.manaSlider.transform, "Text", "", 12);
            return root;
        }

        static GameObject Portrait(Transform canvas)
        {
            GameObject root = Window("Portrait", canvas);
            UIPortrait portrait = root.AddComponent<UIPortrait>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 1f), new Vector2(30f, -80f), new Vector2(56f, 70f));
            portrait.panel = panel;
            // The image sits 6 above the panel's centre and the level text 26 below. nameText is
            // left unset, and UIPortrait skips it when it is null.
            portrait.image = Element(panel.transform, "Image", new Vector2(0f, 6f), new Vector2(48f, 48f), typeof(Image)).GetComponent<Image>();
            portrait.levelText = Label(panel.transform, "Level", "", 12, new Vector2(0f, -26f), new Vector2(48f, 16f));
            return root;
        }

        static GameObject Target(Transform canvas, GameObject tooltip)
        {
            GameObject root = Window("Target", canvas);
            UITarget target = root.AddComponent<UITarget>();
            // Pinned to the top centre with its centre 40 below the top edge, so the 60-high panel
            // starts 10 below the top of the canvas.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(240f, 60f));
            target.panel = panel;
            target.nameText = Label(panel.transform, "Name", "", 14, new Vector2(-20f, 16f), new Vector2(180f, 20f));
            target.levelText = Label(panel.transform, "Level", "", 12, new Vector2(100f, 16f), new Vector2(30f, 20f));
            target.healthSlider = Bar(panel.transform, "Health", new Vector2(0f, -8f), new Color(0.7f, 0.12f, 0.1f, 1f));
            // The status row is centred 44 below the panel's centre, so its 28-pixel height spans
            // 30 to 58 below, just under the panel's bottom edge. Its layout group lines up the
            // slots that UITarget keeps there.
            GameObject buffs = Element(panel.transform, "Statuses", new Vector2(0f, -44f), new Vector2(240f, 28f), typeof(HorizontalLayoutGroup));
            target.buffsContent = buffs.transform;
            // This is a separate prefab from the one Buffs gets, although both come from
            // BuffSlotPrefab with the same tooltip.
            target.buffSlotPrefab = BuffSlotPrefab(tooltip);
            // Same as UITarget's default.
            target.maxTargetStatusIcons = 8;
            return root;
        }

        static GameObject PetStatus(Transform canvas)
        {
            GameObject root = Window("PetStatus", canvas);
            UIPetStatus pet = root.AddComponent<UIPetStatus>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 1f), new Vector2(110f, -150f), new Vector2(220f, 90f));
            pet.panel = panel;
            pet.nameText = Label(panel.transform, "Name", "", 13, new Vector2(-30f, 32f), new Vector2(150f, 20f));
            pet.levelText = Label(panel.transform, "Level", "", 12, new Vector2(80f, 32f), new Vector2(40f, 20f));
            pet.healthSlider = Bar(panel.transform, "Health", new Vector2(0f, 12f), new Color(0.7f, 0.12f, 0.1f, 1f));
            pet.experienceSlider = Bar(panel.transform, "Experience", new Vector2(0f, -4f), new Color(0.6f, 0.5f, 0.2f, 1f));
            // Three 66-wide buttons centred at -70, 0 and 70 leave 4 pixels between neighbours.
            // UIPetStatus overwrites their labels every frame.
            pet.autoAttackButton = MakeButton(panel.transform, "AutoAttack", "Attack", new Vector2(-70f, -30f), new Vector2(66f, 22f));
            pet.defendOwnerButton = MakeButton(panel.transform, "DefendOwner", "Defend", new Vector2(0f, -30f), new Vector2(66f, 22f));
            pet.unsummonButton = MakeButton(panel.transform, "Unsummon", "Unsummon", new Vector2(70f, -30f), new Vector2(66f, 22f));
            return root;
        }

        static GameObject PartyHud(Transform canvas)
        {
            GameObject root = Window("PartyHUD", canvas);
            UIPartyHUD party = root.AddComponent<UIPartyHUD>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 0.5f), new Vector2(100f, 60f), new Vector2(200f, 200f));
            // With a clear background only the member rows show; the panel is pinned to the left
            // middle of the canvas.
            panel.GetComponent<Image>().color = Color.clear;
            // memberContent is the panel itself, so the slots UIPartyHUD keeps are stacked by this
            // group 4 pixels apart.
            VerticalLayoutGroup layout = panel.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4;
            party.panel = panel;
            party.memberContent = panel.transform;
            party.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                // The CanvasGroup is the group UIPartyHUD sets alpha on to fade a far or unseen
                // ally's row.
                GameObject go = Element(null, "Member", Vector2.zero, new Vector2(200f, 44f), typeof(Image), typeof(CanvasGroup), typeof(UIPartyHUDMemberSlot));
                go.GetComponent<Image>().color = PanelColor;
                UIPartyHUDMemberSlot slot = go.GetComponent<UIPartyHUDMemberSlot>();
                slot.group = go.GetComponent<CanvasGroup>();
                slot.nameText = Label(go.transform, "Name", "", 12, new Vector2(-20f, 12f), new Vector2(150f, 18f));
                slot.levelText = Label(go.transform, "Level", "", 12, new Vector2(80f, 12f), new Vector2(30f, 18f));
                // Health sits 4 and mana 16 below the row's centre; both bars are 200 wide, like
                // the row.
                slot.healthSlider = Bar(go.transform, "Health", new Vector2(0f, -4f), new Color(0.7f, 0.12f, 0.1f, 1f));
                slot.manaSlider = Bar(go.transform, "Mana", new Vector2(0f, -16f), new Color(0.15f, 0.3f, 0.8f, 1f));
                return slot;
            });
            return root;
        }

        static GameObject Buffs(Transform canvas, GameObject tooltip)
        {
            GameObject root = Window("Buffs", canvas);
            UIBuffs buffs = root.AddComponent<UIBuffs>();
            // A bare layout row with no background. It is pinned to the top-left corner with its
            // centre 340 to the right and 20 below it.
            GameObject panel = Element(root.transform, "Panel", new Vector2(0f, 0f), new Vector2(300f, 32f), typeof(HorizontalLayoutGroup));
            Anchor(panel, new Vector2(0f, 1f), new Vector2(340f, -20f));
            buffs.panel = panel;
            buffs.slotPrefab = BuffSlotPrefab(tooltip);
            return root;
        }

        static GameObject Skillbar(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("Skillbar", canvas);
            UISkillbar bar = root.AddComponent<UISkillbar>();
            // The panel holds the slots itself: the action bar layout clones it for its other bars.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(480f, 48f));
            panel.AddComponent<HorizontalLayoutGroup>();
            bar.panel = panel;
            bar.content = panel.transform;
            // Ten 44-wide slots take 440 of the bar's 480 pixels.
            bar.visibleSlotCount = 10;
            bar.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "SkillbarSlot", Vector2.zero, new Vector2(44f, 44f), typeof(Image), typeof(Button), typeof(UIShowToolTip), typeof(UIDragAndDropable), typeof(UISkillbarSlot));
                // The tag must exist in the project's tag list, because Unity throws when an
                // undefined tag is set.
                go.tag = "SkillbarSlot";
                go.GetComponent<Image>().color = SlotColor;
                UISkillbarSlot slot = go.GetComponent<UISkillbarSlot>();
                slot.button = go.GetComponent<Button>();
                slot.tooltip = go.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.dragAndDropable = go.GetComponent<UIDragAndDropable>();
                slot.dragAndDropable.drageePrefab = dragee;
                slot.image = go.GetComponent<Image>();
                // The overlay is a plain parent for the circle and the text, so one SetActive
                // shows or hides both. It starts hidden, as does the amount overlay.
                slot.cooldownOverlay = Element(go.transform, "CooldownOverlay", Vector2.zero, new Vector2(44f, 44f));
                slot.cooldownCircle = Element(slot.cooldownOverlay.transform, "CooldownCircle", Vector2.zero, new Vector2(44f, 44f), typeof(Image)).GetComponent<Image>();
                slot.cooldownCircle.color = new Color(0f, 0f, 0f, 0.6f);
                // The Filled type lets the slot's fillAmount draw a partial sweep over the icon.
                slot.cooldownCircle.type = Image.Type.Filled;
                slot.cooldownText = Label(slot.cooldownOverlay.transform, "CooldownText", "", 12);
                slot.cooldownOverlay.SetActive(false);
                slot.amountOverlay = Element(go.transform, "AmountOverlay", new Vector2(14f, -14f), new Vector2(16f, 16f));
                slot.amountText = Label(slot.amountOverlay.transform, "AmountText", "", 10);
                slot.amountOverlay.SetActive(false);
                // Hotkey strip along the bottom of the slot, 14 below its centre, with the hotkey
                // text stretched over it.
                GameObject hotkey = Element(go.transform, "HotkeyPanel", new Vector2(0f, -14f), new Vector2(40f, 13f), typeof(Image));
                slot.hotkeyText = Label(hotkey.transform, "HotkeyText", "", 10);
                return slot;
            });
            return root;
        }

        static GameObject CastBar(Transform canvas)
        {
            GameObject root = Window("CastBar", canvas);
            UICastBar cast = root.AddComponent<UICastBar>();
            // Centred horizontally with its centre 110 above the bottom edge, so its bottom at 90
            // clears the skill bar, whose top is at 54.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0f), new Vector2(0f, 110f), new Vector2(240f, 40f));
            cast.panel = panel;
            cast.skillNameText = Label(panel.transform, "SkillName", "", 12, new Vector2(0f, 10f), new Vector2(220f, 16f));
            cast.slider = Bar(panel.transform, "Progress", new Vector2(0f, -8f), new Color(0.85f, 0.7f, 0.25f, 1f));
            cast.progressText = Label(cast.slider.transform, "Text", "", 11);
            panel.SetActive(false);
            return root;
        }

        static GameObject Minimap(Transform canvas)
        {
            GameObject root = Window("Minimap", canvas);
            UIMinimap minimap = root.AddComponent<UIMinimap>();
            // Pinned to the top-right corner with its centre 100 in from each edge, so the
            // 180-square panel leaves a 10-pixel margin.
            GameObject panel = Panel("Panel", root.transform, new Vector2(1f, 1f), new Vector2(-100f, -100f), new Vector2(180f, 180f));
            // No minimapCamera is assigned here, and UIMinimap skips placing the camera while the
            // field is null.
            minimap.panel = panel;
            // The scene name is centred 100 below the panel's centre, just past its bottom edge at
            // 90.
            minimap.sceneText = Label(panel.transform, "SceneText", "", 11, new Vector2(0f, -100f), new Vector2(180f, 16f));
            // Plus and minus stack in the panel's top-right corner. In UIMinimap, plus lowers the
            // camera height and minus raises it.
            minimap.plusButton = MakeButton(panel.transform, "Plus", "+", new Vector2(78f, 78f), new Vector2(22f, 22f));
            minimap.minusButton = MakeButton(panel.transform, "Minus", "-", new Vector2(78f, 52f), new Vector2(22f, 22f));
            // The map presentation and the guild marks live on the minimap, as on its prefab.
            root.AddComponent<WTMinimapRuntimeController>();
            root.AddComponent<WTGuildGuidanceHud>();
            return root;
        }

        static GameObject Shortcuts(Transform canvas)
        {
            GameObject root = Window("Shortcuts", canvas);
            UIShortcuts shortcuts = root.AddComponent<UIShortcuts>();
            GameObject panel = Element(root.transform, "Panel", Vector2.zero, new Vector2(360f, 28f), typeof(HorizontalLayoutGroup));
            // Pinned to the bottom-right corner with its centre 190 to the left and 20 up; six
            // 56-wide buttons fill 336 of the row's 360 pixels.
            Anchor(panel, new Vector2(1f, 0f), new Vector2(-190f, 20f));
            shortcuts.panel = panel;
            // The layout group places the buttons in the order they are added, so the positions
            // passed here have no effect.
            shortcuts.inventoryButton = MakeButton(panel.transform, "InventoryButton", "Bag", Vector2.zero, new Vector2(56f, 26f));
            shortcuts.characterButton = MakeButton(panel.transform, "CharacterButton", "Char", Vector2.zero, new Vector2(56f, 26f));
            shortcuts.skillsButton = MakeButton(panel.transform, "SkillsButton", "Skills", Vector2.zero, new Vector2(56f, 26f));
            shortcuts.guildButton = MakeButton(panel.transform, "GuildButton", "Clan", Vector2.zero, new Vector2(56f, 26f));
            shortcuts.worldMapButton = MakeButton(panel.transform, "WorldMapButton", "Map", Vector2.zero, new Vector2(56f, 26f));
            shortcuts.gameMenuButton = MakeButton(panel.transform, "GameMenuButton", "Menu", Vector2.zero, new Vector2(56f, 26f));
            return root;
        }

        static GameObject Chat(Transform canvas)
        {
            GameObject root = Window("Chat", canvas);
            UIChat chat = root.AddComponent<UIChat>();
            // Pinned to the bottom-left corner with its centre 180 in and 130 up, so the 340x200
            // panel sits 10 from the left edge and 30 above the bottom.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 0f), new Vector2(180f, 130f), new Vector2(340f, 200f));
            chat.panel = panel;

            GameObject tabs = Element(panel.transform, "Tabs", new Vector2(0f, 88f), new Vector2(340f, 22f), typeof(HorizontalLayoutGroup));
            // There is one tab per WTChatTab name, in the order Enum.GetNames returns them (sorted
            // by value), so tabButtons[i] belongs to the i-th name.
            string[] tabNames = Enum.GetNames(typeof(WTChatTab));
            chat.tabButtons = new Button[tabNames.Length];
            for (int i = 0; i < tabNames.Length; ++i)
                chat.tabButtons[i] = MakeButton(tabs.transform, "Tab " + tabNames[i], tabNames[i], Vector2.zero, new Vector2(46f, 20f));

            // The Mask clips chat lines to the viewport's image. The ScrollRect added to the panel
            // moves the content inside that viewport, vertically only.
            GameObject viewport = Element(panel.transform, "Viewport", new Vector2(0f, 6f), new Vector2(330f, 138f), typeof(Image), typeof(Mask));
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            GameObject content = Element(viewport.transform, "Content", Vector2.zero, new Vector2(330f, 138f), typeof(VerticalLayoutGroup));
            ScrollRect scroll = panel.AddComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = false;
            chat.scrollRect = scroll;
            chat.content = content.transform;

            // Channel label at the left of the bottom row, with the input field taking the rest of
            // the row.
            chat.channelText = Label(panel.transform, "Channel", "", 12, new Vector2(-135f, -86f), new Vector2(64f, 24f));
            chat.messageInput = Field(panel.transform, "MessageInput", "Press Enter to chat", new Vector2(35f, -86f), new Vector2(266f, 24f));

            chat.textPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "ChatLine", Vector2.zero, new Vector2(330f, 18f), typeof(Text), typeof(UIChatEntry));
                Text text = go.GetComponent<Text>();
                text.color = Ink;
                text.fontSize = 12;
                // Rich text is on, so chat lines can carry markup such as colour tags.
                text.supportRichText = true;
                go.GetComponent<UIChatEntry>().text = text;
                return go;
            });

            // The name menu is centred over the panel with its title and two buttons, and it
            // starts hidden.
            GameObject menu = Panel("NameMenu", panel.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(130f, 80f));
            chat.nameMenu = menu;
            chat.nameMenuTitle = Label(menu.transform, "Title", "", 12, new Vector2(0f, 26f), new Vector2(120f, 18f));
            chat.nameMenuWhisperButton = MakeButton(menu.transform, "Whisper", "Whisper", new Vector2(0f, 2f), new Vector2(120f, 22f));
            chat.nameMenuIgnoreButton = MakeButton(menu.transform, "Ignore", "Ignore Player", new Vector2(0f, -24f), new Vector2(120f, 22f));
            menu.SetActive(false);
            return root;
        }

        // ---- windows ----

        static GameObject Inventory(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("Inventory", canvas);
            UIInventory inventory = root.AddComponent<UIInventory>();
            // anchored at the centre: the window placement sets its place from the canvas's centre
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 380f));
            panel.AddComponent<UICancelPanel>();
            Title(panel.transform, "Inventory");
            GameObject content = Element(panel.transform, "Content", new Vector2(0f, 0f), new Vector2(280f, 300f), typeof(GridLayoutGroup));
            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            // With 40-pixel cells and 4-pixel spacing in a 280-wide content area, six cells fit in
            // a row: 6×40+5×4 is 260, while seven would need 304.
            grid.cellSize = new Vector2(40f, 40f);
            grid.spacing = new Vector2(4f, 4f);
            inventory.panel = panel;
            inventory.content = content.transform;
            inventory.goldText = Label(panel.transform, "Gold", "", 12, new Vector2(0f, -170f), new Vector2(280f, 18f));
            inventory.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "InventorySlot", Vector2.zero, new Vector2(40f, 40f), typeof(Image), typeof(UIInventorySlot));
                go.GetComponent<Image>().color = SlotColor;
                UIInventorySlot slot = go.GetComponent<UIInventorySlot>();
                // The button, the icon, the drag source and the tooltip are one object, as on the
                // slot prefab; the object is named after its index when it is shown.
                GameObject button = Element(go.transform, "Button", Vector2.zero, new Vector2(36f, 36f),
                    typeof(Image), typeof(Button), typeof(UIShowToolTip), typeof(UIDragAndDropable), typeof(UIInventoryDragOutsideDestroy));
                // This tag sits on the inner button, not on the slot root, so the drag source and
                // drop target is the button object.
                button.tag = "InventorySlot";
                slot.button = button.GetComponent<Button>();
                slot.image = button.GetComponent<Image>();
                slot.tooltip = button.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.dragAndDropable = button.GetComponent<UIDragAndDropable>();
                slot.dragAndDropable.drageePrefab = dragee;
                slot.cooldownCircle = Element(button.transform, "CooldownCircle", Vector2.zero, new Vector2(36f, 36f), typeof(Image)).GetComponent<Image>();
                slot.cooldownCircle.color = new Color(0f, 0f, 0f, 0.6f);
                slot.cooldownCircle.type = Image.Type.Filled;
                // The fill starts at 0, so no cooldown shows. raycastTarget is off, so clicks pass
                // through the circle to the button beneath.
                slot.cooldownCircle.fillAmount = 0f;
                slot.cooldownCircle.raycastTarget = false;
                // Amount badge at the lower right of the button; it starts hidden.
                slot.amountOverlay = Element(button.transform, "AmountOverlay", new Vector2(12f, -12f), new Vector2(16f, 16f));
                slot.amountText = Label(slot.amountOverlay.transform, "AmountText", "", 10);
                slot.amountOverlay.SetActive(false);
                return slot;
            });
            // The bag row belongs to the inventory prefab.
            root.AddComponent<UIUnifiedInventoryBags>();
            // The panel starts closed; UIShortcuts opens and closes it through
            // UIInventory.singleton.
            panel.SetActive(false);
            return root;
        }

        static GameObject Equipment(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("Equipment", canvas);
            UIEquipment equipment = root.AddComponent<UIEquipment>();
            // Pinned to the left middle with its centre 170 in, so the 300-wide panel starts 20
            // from the left edge.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0f, 0.5f), new Vector2(170f, 0f), new Vector2(300f, 380f));
            panel.AddComponent<UICancelPanel>();
            // The grid keeps its default cell size and spacing; only its area is set here.
            GameObject content = Element(panel.transform, "Content", Vector2.zero, new Vector2(280f, 340f), typeof(GridLayoutGroup));
            equipment.panel = panel;
            equipment.content = content.transform;
            equipment.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "EquipmentSlot", Vector2.zero, new Vector2(44f, 44f), typeof(Image), typeof(UIEquipmentSlot));
                go.GetComponent<Image>().color = SlotColor;
                UIEquipmentSlot slot = go.GetComponent<UIEquipmentSlot>();
                GameObject icon = Element(go.transform, "Image", Vector2.zero, new Vector2(40f, 40f),
                    typeof(Image), typeof(UIShowToolTip), typeof(UIDragAndDropable));
                // The icon, not the slot root, carries the tag, the tooltip and the drag source,
                // so drags start and land on the icon.
                icon.tag = "EquipmentSlot";
                slot.image = icon.GetComponent<Image>();
                slot.tooltip = icon.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.dragAndDropable = icon.GetComponent<UIDragAndDropable>();
                slot.dragAndDropable.drageePrefab = dragee;
                // Category text runs along the bottom of the slot, and the amount badge sits at
                // the top right and starts hidden.
                slot.categoryOverlay = Element(go.transform, "CategoryOverlay", new Vector2(0f, -16f), new Vector2(44f, 12f));
                slot.categoryText = Label(slot.categoryOverlay.transform, "CategoryText", "", 9);
                slot.amountOverlay = Element(go.transform, "AmountOverlay", new Vector2(14f, 14f), new Vector2(16f, 16f));
                slot.amountText = Label(slot.amountOverlay.transform, "AmountText", "", 10);
                slot.amountOverlay.SetActive(false);
                return slot;
            });
            panel.SetActive(false);
            return root;
        }

        static GameObject CharacterInfo(Transform canvas)
        {
            GameObject root = Window("CharacterInfo", canvas);
            UICharacterInfo info = root.AddComponent<UICharacterInfo>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(480f, 780f));
            panel.AddComponent<UICancelPanel>();
            // The attributes text is a default 200x24 label centred in a 200x100 area at the
            // panel's centre.
            GameObject attributes = Element(panel.transform, "PanelAttributes", Vector2.zero, new Vector2(200f, 100f));
            info.panel = panel;
            info.attributesText = Label(attributes.transform, "Attributes", "", 12);
            // Shown in the prefab: the character sheet builds itself into it and then closes it.
            return root;
        }

        static GameObject Skills(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("Skills", canvas);
            UISkills skills = root.AddComponent<UISkills>();
            // Centred 200 left of the canvas centre. Guild's panel is centred 200 right of it, so
            // the two windows sit side by side with a 50-pixel gap.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(-200f, 0f), new Vector2(360f, 420f));
            panel.AddComponent<UICancelPanel>();
            Title(panel.transform, "Skills");
            GameObject content = Element(panel.transform, "Content", Vector2.zero, new Vector2(340f, 340f), typeof(VerticalLayoutGroup));
            skills.panel = panel;
            skills.content = content.transform;
            skills.skillExperienceText = Label(panel.transform, "SkillExperience", "", 12, new Vector2(0f, -190f), new Vector2(340f, 18f));
            skills.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "SkillSlot", Vector2.zero, new Vector2(340f, 44f), typeof(Image), typeof(UISkillSlot));
                go.GetComponent<Image>().color = SlotColor;
                UISkillSlot slot = go.GetComponent<UISkillSlot>();
                // The icon at the slot's left holds the button, tooltip and drag source. The
                // description and Upgrade take the rest of the 340-wide row.
                GameObject icon = Element(go.transform, "Icon", new Vector2(-148f, 0f), new Vector2(40f, 40f),
                    typeof(Image), typeof(Button), typeof(UIShowToolTip), typeof(UIDragAndDropable));
                icon.tag = "SkillsSlot";
                slot.image = icon.GetComponent<Image>();
                slot.button = icon.GetComponent<Button>();
                slot.tooltip = icon.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.dragAndDropable = icon.GetComponent<UIDragAndDropable>();
                slot.dragAndDropable.drageePrefab = dragee;
                // A skill is a drag source only: dropping on the book changes nothing.
                slot.dragAndDropable.dropable = false;
                // The cooldown overlay is a child of the icon, so it covers only the icon. It
                // starts hidden.
                slot.cooldownOverlay = Element(icon.transform, "CooldownOverlay", Vector2.zero, new Vector2(40f, 40f));
                slot.cooldownCircle = Element(slot.cooldownOverlay.transform, "CooldownCircle", Vector2.zero, new Vector2(40f, 40f), typeof(Image)).GetComponent<Image>();
                slot.cooldownCircle.type = Image.Type.Filled;
                slot.cooldownText = Label(slot.cooldownOverlay.transform, "CooldownText", "", 11);
                slot.cooldownOverlay.SetActive(false);
                slot.descriptionText = Label(go.transform, "Description", "", 11, new Vector2(10f, 0f), new Vector2(230f, 40f));
                slot.upgradeButton = MakeButton(go.transform, "Upgrade", "Upgrade", new Vector2(140f, 0f), new Vector2(60f, 24f));
                return slot;
            });
            panel.SetActive(false);
            return root;
        }

        static GameObject Guild(Transform canvas)
        {
            GameObject root = Window("Guild", canvas);
            UIGuild guild = root.AddComponent<UIGuild>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(200f, 0f), new Vector2(340f, 380f));
            panel.AddComponent<UICancelPanel>();
            Title(panel.transform, "Clan");
            guild.panel = panel;
            guild.nameText = Label(panel.transform, "Name", "", 14, new Vector2(0f, 150f), new Vector2(300f, 20f));
            guild.capacityText = Label(panel.transform, "Capacity", "", 12, new Vector2(0f, 130f), new Vector2(300f, 18f));
            // Member rows are stacked in this area, between the name and capacity texts above and
            // Leave below.
            GameObject members = Element(panel.transform, "Members", new Vector2(0f, 10f), new Vector2(320f, 220f), typeof(VerticalLayoutGroup));
            guild.memberContent = members.transform;
            guild.leaveButton = MakeButton(panel.transform, "Leave", "Leave", new Vector2(0f, -170f), new Vector2(100f, 24f));
            guild.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                // Rows have no background image: only the online dot, three texts and Kick.
                GameObject go = Element(null, "Member", Vector2.zero, new Vector2(320f, 24f), typeof(UIGuildMemberSlot));
                UIGuildMemberSlot slot = go.GetComponent<UIGuildMemberSlot>();
                slot.onlineStatusImage = Element(go.transform, "Online", new Vector2(-150f, 0f), new Vector2(10f, 10f), typeof(Image)).GetComponent<Image>();
                slot.nameText = Label(go.transform, "Name", "", 12, new Vector2(-80f, 0f), new Vector2(120f, 20f));
                slot.levelText = Label(go.transform, "Level", "", 12, new Vector2(0f, 0f), new Vector2(30f, 20f));
                slot.rankText = Label(go.transform, "Rank", "", 12, new Vector2(50f, 0f), new Vector2(60f, 20f));
                slot.kickButton = MakeButton(go.transform, "Kick", "Kick", new Vector2(130f, 0f), new Vector2(50f, 20f));
                return slot;
            });

            // The found-a-clan group and the invitation box are separate objects that can be shown
            // or hidden on their own. The invitation starts hidden and the create group does not.
            GameObject create = Element(panel.transform, "Create", new Vector2(0f, -120f), new Vector2(320f, 60f));
            guild.createPanel = create;
            guild.createNameInput = Field(create.transform, "ClanName", "Clan name", new Vector2(-50f, 12f), new Vector2(200f, 24f));
            guild.createButton = MakeButton(create.transform, "CreateClan", "Found", new Vector2(110f, 12f), new Vector2(80f, 24f));
            guild.createPriceText = Label(create.transform, "Price", "", 11, new Vector2(0f, -14f), new Vector2(300f, 18f));

            GameObject invite = Element(panel.transform, "Invitation", new Vector2(0f, 80f), new Vector2(320f, 56f), typeof(Image));
            invite.GetComponent<Image>().color = SlotColor;
            guild.invitePanel = invite;
            guild.inviteText = Label(invite.transform, "Text", "", 12, new Vector2(0f, 12f), new Vector2(300f, 18f));
            guild.acceptButton = MakeButton(invite.transform, "Accept", "Accept", new Vector2(-50f, -14f), new Vector2(80f, 22f));
            guild.declineButton = MakeButton(invite.transform, "Decline", "Decline", new Vector2(50f, -14f), new Vector2(80f, 22f));
            invite.SetActive(false);
            panel.SetActive(false);
            return root;
        }

        /// <summary>
        /// The trade with another player: the request's prompt, and the window with both offers
        /// (six slots each, the other's read only), the gold, Lock, Accept and Cancel.
        /// </summary>
        static GameObject PlayerTrading(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("PlayerTrading", canvas);
            UIPlayerTrading trading = root.AddComponent<UIPlayerTrading>();

            // The request prompt is a sibling of the trade window, not a child, so it can show
            // while the window is closed. It is centred 170 above the canvas centre.
            GameObject request = Panel("Request", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 170f), new Vector2(300f, 110f));
            Title(request.transform, "Player Trade Request");
            trading.requestPanel = request;
            trading.requestNameText = Label(request.transform, "Name", "", 13, new Vector2(0f, 14f), new Vector2(280f, 20f));
            Label(request.transform, "Text", "Wants to trade with you!", 12, new Vector2(0f, -6f), new Vector2(280f, 18f));
            trading.requestAcceptButton = MakeButton(request.transform, "Accept", "Accept", new Vector2(-55f, -34f), new Vector2(90f, 24f));
            trading.requestDeclineButton = MakeButton(request.transform, "Decline", "Decline", new Vector2(55f, -34f), new Vector2(90f, 24f));
            request.SetActive(false);

            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(440f, 330f));
            Title(panel.transform, "Player Trading");
            trading.panel = panel;
            // A single slot prefab is assigned, while the window has two content lists,
            // otherContent and myContent.
            trading.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "TradingSlot", Vector2.zero, new Vector2(200f, 22f), typeof(Image), typeof(UIPlayerTradingSlot));
                go.GetComponent<Image>().color = SlotColor;
                UIPlayerTradingSlot slot = go.GetComponent<UIPlayerTradingSlot>();
                // The icon is the drag source and drop target, named after its offer slot when shown.
                GameObject icon = Element(go.transform, "Icon", new Vector2(-88f, 0f), new Vector2(20f, 20f),
                    typeof(Image), typeof(UIShowToolTip), typeof(UIDragAndDropable));
                icon.tag = "PlayerTradingSlot";
                slot.image = icon.GetComponent<Image>();
                slot.tooltip = icon.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.dragAndDropable = icon.GetComponent<UIDragAndDropable>();
                slot.dragAndDropable.drageePrefab = dragee;
                slot.nameText = Label(go.transform, "Name", "", 11, new Vector2(0f, 0f), new Vector2(140f, 20f));
                slot.amountText = Label(go.transform, "Amount", "", 11, new Vector2(84f, 0f), new Vector2(28f, 20f));
                return slot;
            });

            GameObject other = Element(panel.transform, "Other", new Vector2(-110f, 10f), new Vector2(200f, 240f));
            Label(other.transform, "Title", "Player's Offer:", 12, new Vector2(0f, 108f), new Vector2(200f, 18f));
            trading.otherNameText = Label(other.transform, "Name", "", 13, new Vector2(0f, 88f), new Vector2(200f, 20f));
            // The other player's side shows gold and status as text; the own side takes gold
            // through an input field instead.
            trading.otherContent = Element(other.transform, "Content", new Vector2(0f, 8f), new Vector2(200f, 140f), typeof(VerticalLayoutGroup)).transform;
            trading.otherGoldText = Label(other.transform, "Gold", "", 12, new Vector2(0f, -76f), new Vector2(200f, 20f));
            trading.otherStatusText = Label(other.transform, "Status", "", 12, new Vector2(0f, -98f), new Vector2(200f, 20f));

            GameObject own = Element(panel.transform, "Own", new Vector2(110f, 10f), new Vector2(200f, 240f));
            Label(own.transform, "Title", "My Offer:", 12, new Vector2(0f, 108f), new Vector2(200f, 18f));
            trading.myContent = Element(own.transform, "Content", new Vector2(0f, 8f), new Vector2(200f, 140f), typeof(VerticalLayoutGroup)).transform;
            trading.myGoldInput = Field(own.transform, "OfferGold", "0", new Vector2(0f, -76f), new Vector2(120f, 22f));
            // IntegerNumber allows only whole numbers to be typed. The "0" passed to Field is only
            // the placeholder hint, so the field starts empty.
            trading.myGoldInput.contentType = InputField.ContentType.IntegerNumber;
            trading.myStatusText = Label(own.transform, "Status", "", 12, new Vector2(0f, -98f), new Vector2(200f, 20f));

            // Lock, Accept and Cancel sit along the bottom, 110 apart.
            trading.lockButton = MakeButton(panel.transform, "Lock", "Lock", new Vector2(-110f, -138f), new Vector2(90f, 24f));
            trading.acceptButton = MakeButton(panel.transform, "Accept", "Accept", new Vector2(0f, -138f), new Vector2(90f, 24f));
            trading.cancelButton = MakeButton(panel.transform, "Cancel", "Cancel", new Vector2(110f, -138f), new Vector2(90f, 24f));
            panel.SetActive(false);
            return root;
        }

        /// <summary>
        /// The party's controls beside its frames: the invitation prompt and the Leave button.
        /// </summary>
        static GameObject Party(Transform canvas)
        {
            GameObject root = Window("Party", canvas);
            UIParty party = root.AddComponent<UIParty>();
            // The invitation uses the same place and size as the trade request prompt.
            GameObject invite = Panel("Invitation", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 170f), new Vector2(300f, 110f));
            Title(invite.transform, "Party Invitation");
            party.invitePanel = invite;
            party.inviteNameText = Label(invite.transform, "Name", "", 13, new Vector2(0f, 14f), new Vector2(280f, 20f));
            Label(invite.transform, "Text", "Has invited you to their Party.", 12, new Vector2(0f, -6f), new Vector2(280f, 18f));
            party.acceptButton = MakeButton(invite.transform, "Accept", "Accept", new Vector2(-55f, -34f), new Vector2(90f, 24f));
            party.declineButton = MakeButton(invite.transform, "Decline", "Decline", new Vector2(55f, -34f), new Vector2(90f, 24f));
            invite.SetActive(false);
            // Leave Party is a direct child of the root, not of the invitation. It is pinned to
            // the left middle, 60 in and 180 below the middle, under the party rows, and starts
            // hidden.
            party.leaveButton = MakeButton(root.transform, "LeaveParty", "Leave Party", Vector2.zero, new Vector2(100f, 22f));
            Anchor(party.leaveButton.gameObject, new Vector2(0f, 0.5f), new Vector2(60f, -180f));
            party.leaveButton.gameObject.SetActive(false);
            return root;
        }

        static GameObject NpcDialogue(Transform canvas)
        {
            GameObject root = Window("NpcDialogue", canvas);
            UINpcDialogue dialogue = root.AddComponent<UINpcDialogue>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(320f, 240f));
            dialogue.panel = panel;
            dialogue.welcomeText = Label(panel.transform, "Welcome", "", 13, new Vector2(0f, 70f), new Vector2(300f, 80f));
            GameObject offers = Element(panel.transform, "Offers", new Vector2(0f, -50f), new Vector2(300f, 120f), typeof(VerticalLayoutGroup));
            dialogue.offerPanel = offers.transform;
            // Offer buttons are plain MakeButton buttons with an empty label for the dialogue to
            // fill.
            dialogue.offerButtonPrefab = EngineLoop.BuildPrefab(() => MakeButton(null, "Offer", "", Vector2.zero, new Vector2(280f, 26f)).gameObject);
            panel.SetActive(false);
            return root;
        }

        static GameObject NpcTrading(Transform canvas, GameObject tooltip)
        {
            GameObject root = Window("NpcTrading", canvas);
            UINpcTrading trading = root.AddComponent<UINpcTrading>();
            // Centred 180 left of the canvas centre, the same place as the Vendor window.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(-180f, 0f), new Vector2(320f, 400f));
            panel.AddComponent<UICancelPanel>();
            Title(panel.transform, "Merchant");
            trading.panel = panel;
            GameObject content = Element(panel.transform, "Content", new Vector2(0f, 40f), new Vector2(300f, 240f), typeof(VerticalLayoutGroup));
            trading.content = content.transform;
            trading.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "SaleItem", Vector2.zero, new Vector2(300f, 30f), typeof(Image), typeof(Button), typeof(UIShowToolTip), typeof(UINpcTradingSlot));
                go.GetComponent<Image>().color = SlotColor;
                UINpcTradingSlot slot = go.GetComponent<UINpcTradingSlot>();
                slot.button = go.GetComponent<Button>();
                slot.tooltip = go.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.image = Element(go.transform, "Icon", new Vector2(-134f, 0f), new Vector2(26f, 26f), typeof(Image)).GetComponent<Image>();
                slot.nameText = Label(go.transform, "Name", "", 12, new Vector2(-30f, 0f), new Vector2(170f, 26f));
                slot.priceText = Label(go.transform, "Price", "", 11, new Vector2(100f, 0f), new Vector2(90f, 26f));
                return slot;
            });
            trading.selectedText = Label(panel.transform, "Selected", "", 12, new Vector2(-60f, -100f), new Vector2(170f, 20f));
            // The "1" is only the placeholder, so the field starts empty and shows 1 as a hint;
            // IntegerNumber keeps entries whole.
            trading.amountInput = Field(panel.transform, "Amount", "1", new Vector2(60f, -100f), new Vector2(50f, 22f));
            trading.amountInput.contentType = InputField.ContentType.IntegerNumber;
            trading.totalText = Label(panel.transform, "Total", "", 12, new Vector2(-60f, -126f), new Vector2(170f, 20f));
            trading.buyButton = MakeButton(panel.transform, "Buy", "Buy", new Vector2(90f, -126f), new Vector2(80f, 22f));
            trading.goldText = Label(panel.transform, "Gold", "", 12, new Vector2(-60f, -160f), new Vector2(170f, 20f));
            trading.repairButton = MakeButton(panel.transform, "Repair", "Repair", new Vector2(40f, -160f), new Vector2(70f, 22f));
            trading.closeButton = MakeButton(panel.transform, "Close", "Close", new Vector2(120f, -160f), new Vector2(60f, 22f));
            panel.SetActive(false);
            return root;
        }

        /// <summary>
        /// The City A merchant window: a second trading host whose vendor presentation takes over
        /// when a merchant opens (buy, buy back, quantity, repair). It stays hidden until then.
        /// </summary>
        static GameObject Vendor(Transform canvas, GameObject tooltip)
        {
            // Unlike the other windows, the panel is the root: a Panel placed directly under
            // canvas, with no full-canvas Window around it.
            GameObject root = Panel("Vendor", canvas, new Vector2(0.5f, 0.5f), new Vector2(-180f, 0f), new Vector2(360f, 440f));
            // It is deactivated before any component is added, so neither UINpcTrading nor the
            // presentation wakes until the object is first activated.
            root.SetActive(false);
            UINpcTrading host = root.AddComponent<UINpcTrading>();
            // The host's panel is the root itself, so whatever the host does to its panel acts on
            // the whole vendor window.
            host.panel = root;
            WTNpcTradingPresentation vendor = root.AddComponent<WTNpcTradingPresentation>();
            vendor.merchantName = Label(root.transform, "Merchant Name", "", 15, new Vector2(0f, 200f), new Vector2(300f, 24f));
            vendor.buyModeButton = MakeButton(root.transform, "Buy Mode", "Buy", new Vector2(-60f, 172f), new Vector2(100f, 24f));
            vendor.buybackModeButton = MakeButton(root.transform, "Buy Back Mode", "Buy Back", new Vector2(60f, 172f), new Vector2(100f, 24f));
            vendor.categoryBar = Element(root.transform, "Category Bar", new Vector2(0f, 140f), new Vector2(340f, 28f));
            vendor.categoryContent = Element(vendor.categoryBar.transform, "Content", Vector2.zero, new Vector2(340f, 28f), typeof(HorizontalLayoutGroup)).transform;
            // The scroll view: a RectMask2D viewport clips a grid of 48-pixel cells, and the
            // ScrollRect on this object moves the grid inside it.
            GameObject scroll = Element(root.transform, "Items", new Vector2(0f, 20f), new Vector2(340f, 220f), typeof(Image), typeof(ScrollRect));
            scroll.GetComponent<Image>().color = SlotColor;
            vendor.itemViewport = (RectTransform)Element(scroll.transform, "Viewport", Vector2.zero, new Vector2(340f, 220f), typeof(RectMask2D)).transform;
            GameObject grid = Element(vendor.itemViewport, "Grid", Vector2.zero, new Vector2(340f, 220f), typeof(GridLayoutGroup));
            grid.GetComponent<GridLayoutGroup>().cellSize = new Vector2(48f, 48f);
            vendor.itemGrid = grid.transform;
            scroll.GetComponent<ScrollRect>().viewport = vendor.itemViewport;
            scroll.GetComponent<ScrollRect>().content = (RectTransform)grid.transform;
            vendor.slotTemplate = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "Slot", Vector2.zero, new Vector2(48f, 48f), typeof(Image), typeof(Button), typeof(UIShowToolTip), typeof(WTNpcTradingSlot));
                go.GetComponent<Image>().color = SlotColor;
                WTNpcTradingSlot slot = go.GetComponent<WTNpcTradingSlot>();
                slot.button = go.GetComponent<Button>();
                slot.tooltip = go.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                slot.icon = Element(go.transform, "Icon", Vector2.zero, new Vector2(40f, 40f), typeof(Image)).GetComponent<Image>();
                // The icon and the selection highlight ignore raycasts, so clicks reach the slot's
                // own button.
                slot.icon.raycastTarget = false;
                slot.selectionHighlight = Element(go.transform, "Selected", Vector2.zero, new Vector2(48f, 48f), typeof(Image)).GetComponent<Image>();
                slot.selectionHighlight.raycastTarget = false;
                slot.amountOverlay = Element(go.transform, "Amount", new Vector2(14f, -14f), new Vector2(20f, 16f));
                slot.amountText = Label(slot.amountOverlay.transform, "Text", "", 10);
                // a right click buys at once ("Right-click to buy")
                go.AddComponent<WTNpcTradingPointerRelay>().Bind(slot);
                return slot;
            });
            vendor.hint = Label(root.transform, "Hint", "", 11, new Vector2(0f, -100f), new Vector2(340f, 20f));
            // Quantity minus, count and plus sit at the left of the purchase row; the total and
            // Purchase are to the right.
            vendor.purchaseControls = Element(root.transform, "Purchase Controls", new Vector2(0f, -134f), new Vector2(340f, 40f));
            vendor.quantityMinusButton = MakeButton(vendor.purchaseControls.transform, "Less", "-", new Vector2(-150f, 0f), new Vector2(24f, 24f));
            vendor.quantityText = Label(vendor.purchaseControls.transform, "Quantity", "1", 12, new Vector2(-118f, 0f), new Vector2(36f, 24f));
            vendor.quantityPlusButton = MakeButton(vendor.purchaseControls.transform, "More", "+", new Vector2(-86f, 0f), new Vector2(24f, 24f));
            vendor.totalPrice = Label(vendor.purchaseControls.transform, "Total", "", 12, new Vector2(10f, 0f), new Vector2(150f, 24f));
            vendor.purchaseButton = MakeButton(vendor.purchaseControls.transform, "Purchase", "Purchase", new Vector2(130f, 0f), new Vector2(80f, 26f));
            vendor.repairButton = MakeButton(root.transform, "Repair All", "Repair All", new Vector2(-60f, -190f), new Vector2(100f, 26f));
            vendor.closeButton = MakeButton(root.transform, "Close", "Close", new Vector2(60f, -190f), new Vector2(100f, 26f));
            return root;
        }

        static GameObject NpcQuests(Transform canvas)
        {
            GameObject root = Window("NpcQuests", canvas);
            UINpcQuests quests = root.AddComponent<UINpcQuests>();
            // The panel is 760x470, wide enough for GuildContracts' board, which puts a 340-wide
            // list and a 380-wide details pane side by side.
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(760f, 470f));
            panel.AddComponent<UICancelPanel>();
            GameObject content = Element(panel.transform, "Content", Vector2.zero, new Vector2(340f, 320f), typeof(VerticalLayoutGroup));
            quests.panel = panel;
            quests.content = content.transform;
            quests.slotPrefab = EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "Quest", Vector2.zero, new Vector2(340f, 80f), typeof(Image), typeof(UINpcQuestSlot));
                go.GetComponent<Image>().color = SlotColor;
                UINpcQuestSlot slot = go.GetComponent<UINpcQuestSlot>();
                slot.descriptionText = Label(go.transform, "Description", "", 11, new Vector2(-40f, 0f), new Vector2(250f, 76f));
                slot.actionButton = MakeButton(go.transform, "Action", "", new Vector2(130f, 0f), new Vector2(70f, 24f));
                return slot;
            });
            // The guild presentation is added to the same root and builds its controls into this
            // panel before the panel is switched off.
            GuildContracts(root, panel);
            panel.SetActive(false);
            return root;
        }

        /// <summary>
        /// The City A guild window inside the quests panel: the contract board (status bar, the
        /// list in level bands, the details with Accept) and the reception (greeting, report,
        /// status). Its presentation takes over the quests window's refresh.
        /// </summary>
        static void GuildContracts(GameObject root, GameObject panel)
        {
            // Every field set here belongs to WTNpcQuestPresentation. The board and the reception
            // are both children of the one panel and both lie over its middle.
            WTNpcQuestPresentation guild = root.AddComponent<WTNpcQuestPresentation>();
            guild.contextTitle = Label(panel.transform, "Context", "", 15, new Vector2(0f, 205f), new Vector2(400f, 24f));
            guild.closeButton = MakeButton(panel.transform, "Close", "X", new Vector2(360f, 205f), new Vector2(24f, 24f));

            // The status bar's layout group places rank, reputation, tokens and the refresh group
            // in one row.
            guild.boardStatusBar = Element(panel.transform, "Status Bar", new Vector2(0f, 178f), new Vector2(740f, 24f), typeof(HorizontalLayoutGroup));
            guild.rank = Label(guild.boardStatusBar.transform, "Rank", "", 12);
            guild.reputation = Label(guild.boardStatusBar.transform, "Reputation", "", 12);
            guild.tokens = Label(guild.boardStatusBar.transform, "Tokens", "", 12);
            guild.refreshGroup = Element(guild.boardStatusBar.transform, "Refresh", Vector2.zero, new Vector2(160f, 24f));
            guild.refreshTimer = Label(guild.refreshGroup.transform, "Timer", "", 12);

            guild.boardMain = Element(panel.transform, "Board", new Vector2(0f, -20f), new Vector2(740f, 360f));
            guild.contractList = Element(guild.boardMain.transform, "Contract List", new Vector2(-190f, 0f), new Vector2(340f, 360f), typeof(VerticalLayoutGroup));
            guild.listContent = guild.contractList.transform;
            guild.entryTemplate = EngineLoop.BuildPrefab(() =>
            {
                // Each entry is a whole-row button, with its title on the left and its state on
                // the right.
                GameObject go = Element(null, "Entry", Vector2.zero, new Vector2(340f, 28f), typeof(Image), typeof(Button), typeof(WTNpcQuestEntry));
                go.GetComponent<Image>().color = SlotColor;
                WTNpcQuestEntry entry = go.GetComponent<WTNpcQuestEntry>();
                entry.button = go.GetComponent<Button>();
                entry.title = Label(go.transform, "Title", "", 12, new Vector2(-50f, 0f), new Vector2(230f, 26f));
                entry.state = Label(go.transform, "State", "", 11, new Vector2(115f, 0f), new Vector2(100f, 26f));
                return entry;
            });
            GameObject details = Element(guild.boardMain.transform, "Contract Details", new Vector2(180f, 0f), new Vector2(380f, 360f));
            guild.contractDetails = (RectTransform)details.transform;
            guild.contractTitle = Label(details.transform, "Title", "", 14, new Vector2(0f, 160f), new Vector2(360f, 24f));
            guild.description = Label(details.transform, "Description", "", 11, new Vector2(0f, 30f), new Vector2(360f, 230f));
            guild.status = Label(details.transform, "State", "", 12, new Vector2(0f, -110f), new Vector2(360f, 22f));
            guild.actionButton = MakeButton(details.transform, "Contract Action", "", new Vector2(0f, -150f), new Vector2(180f, 28f));
            // The true argument includes inactive children, so the button's label is found even
            // while it is switched off.
            guild.actionLabel = guild.actionButton.GetComponentInChildren<Text>(true);

            guild.receptionPanel = Element(panel.transform, "Reception", new Vector2(0f, 20f), new Vector2(560f, 200f));
            guild.receptionBody = Label(guild.receptionPanel.transform, "Body", "", 13, new Vector2(0f, 60f), new Vector2(540f, 60f));
            guild.receptionHome = Element(guild.receptionPanel.transform, "Home", new Vector2(0f, -20f), new Vector2(540f, 40f));
            guild.reportButton = MakeButton(guild.receptionHome.transform, "Report", "Report a Contract", new Vector2(-100f, 0f), new Vector2(180f, 28f));
            guild.statusButton = MakeButton(guild.receptionHome.transform, "Guild Status", "Guild Status", new Vector2(100f, 0f), new Vector2(180f, 28f));
            // The standing list shares the reception panel with the home buttons; its layout group
            // stacks the five status labels.
            guild.receptionStatusPanel = Element(guild.receptionPanel.transform, "Standing", Vector2.zero, new Vector2(540f, 160f), typeof(VerticalLayoutGroup));
            guild.statusRank = Label(guild.receptionStatusPanel.transform, "Rank", "", 12);
            guild.statusReputation = Label(guild.receptionStatusPanel.transform, "Reputation", "", 12);
            guild.statusTokens = Label(guild.receptionStatusPanel.transform, "Tokens", "", 12);
            guild.statusActive = Label(guild.receptionStatusPanel.transform, "Active", "", 12);
            guild.statusReady = Label(guild.receptionStatusPanel.transform, "Ready", "", 12);
            // Back and Goodbye sit at the panel's bottom, outside both the board and the
            // reception.
            GameObject navigation = Element(panel.transform, "Navigation", new Vector2(0f, -200f), new Vector2(560f, 40f));
            guild.backButton = MakeButton(navigation.transform, "Back", "Back", new Vector2(-100f, 0f), new Vector2(160f, 28f));
            guild.goodbyeButton = MakeButton(navigation.transform, "Goodbye", "Goodbye", new Vector2(100f, 0f), new Vector2(160f, 28f));
        }

        static GameObject NpcRevive(Transform canvas, GameObject tooltip, GameObject dragee)
        {
            GameObject root = Window("NpcRevive", canvas);
            UINpcRevive revive = root.AddComponent<UINpcRevive>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(240f, 160f));
            panel.AddComponent<UICancelPanel>();
            Title(panel.transform, "Revive");
            revive.panel = panel;
            // The item slot is a single object with tag, tooltip and drag component; itemSlot
            // refers to it through its drag component.
            GameObject slot = Element(panel.transform, "ItemSlot", new Vector2(0f, 20f), new Vector2(44f, 44f), typeof(Image), typeof(UIShowToolTip), typeof(UIDragAndDropable));
            slot.tag = "NpcReviveSlot";
            slot.GetComponent<UIShowToolTip>().tooltipPrefab = tooltip;
            slot.GetComponent<Image>().color = SlotColor;
            revive.itemSlot = slot.GetComponent<UIDragAndDropable>();
            revive.itemSlot.drageePrefab = dragee;
            revive.costsText = Label(panel.transform, "Costs", "", 12, new Vector2(0f, -22f), new Vector2(220f, 18f));
            revive.reviveButton = MakeButton(panel.transform, "Revive", "Revive", new Vector2(0f, -54f), new Vector2(100f, 24f));
            panel.SetActive(false);
            return root;
        }

        static GameObject Confirmation(Transform canvas)
        {
            GameObject root = Window("Confirmation", canvas);
            UIConfirmation confirmation = root.AddComponent<UIConfirmation>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 170f));
            confirmation.panel = panel;
            confirmation.titleText = Label(panel.transform, "Title", "", 14, new Vector2(0f, 62f), new Vector2(300f, 22f));
            confirmation.messageText = Label(panel.transform, "Message", "", 12, new Vector2(0f, 10f), new Vector2(300f, 70f));
            confirmation.confirmButton = MakeButton(panel.transform, "Confirm", "Ok", new Vector2(-60f, -60f), new Vector2(100f, 26f));
            confirmation.cancelButton = MakeButton(panel.transform, "Cancel", "Cancel", new Vector2(60f, -60f), new Vector2(100f, 26f));
            panel.SetActive(false);
            return root;
        }

        static GameObject CombatWarning(Transform canvas)
        {
            GameObject root = Window("CombatWarning", canvas);
            // The warning is the text itself, faded by its group.
            root.AddComponent<CanvasGroup>();
            // The Text is on the root itself: its size and centring are set here, and it starts
            // empty.
            Text text = root.AddComponent<Text>();
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleCenter;
            root.AddComponent<UICombatWarning>();
            // Collapses Window's full-canvas stretch to the centre point, so the size set next
            // becomes a fixed 400x30, centred 120 above the middle.
            Anchor(root, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f));
            ((RectTransform)root.transform).sizeDelta = new Vector2(400f, 30f);
            return root;
        }

        static GameObject Respawn(Transform canvas)
        {
            GameObject root = Window("Respawn", canvas);
            UIRespawn respawn = root.AddComponent<UIRespawn>();
            GameObject panel = Panel("Panel", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(260f, 110f));
            // The title is fixed text; only the panel and the button are handed to UIRespawn.
            Label(panel.transform, "Title", "You Died!", 16, new Vector2(0f, 24f), new Vector2(240f, 24f));
            respawn.panel = panel;
            respawn.button = MakeButton(panel.transform, "Respawn", "Respawn", new Vector2(0f, -24f), new Vector2(120f, 28f));
            panel.SetActive(false);
            return root;
        }

        // ---- prefabs shared by the slots ----

        static GameObject TooltipPrefab()
        {
            return EngineLoop.BuildPrefab(() =>
            {
                // A 240x80 box whose image ignores raycasts, so the tooltip does not block the
                // pointer over the slot it describes.
                GameObject go = Element(null, "ToolTip", Vector2.zero, new Vector2(240f, 80f), typeof(Image));
                go.GetComponent<Image>().color = new Color(0.05f, 0.04f, 0.03f, 0.95f);
                go.GetComponent<Image>().raycastTarget = false;
                // The text is a default 200x24 centred label inside the box, aligned to its upper
                // left.
                Label(go.transform, "Text", "", 12).alignment = TextAnchor.UpperLeft;
                return go;
            });
        }

        static GameObject DrageePrefab()
        {
            // The image shown under the pointer while dragging; every drag source gets it as
            // drageePrefab.
            return EngineLoop.BuildPrefab(() => Element(null, "Dragee", Vector2.zero, new Vector2(40f, 40f), typeof(Image)));
        }

        /// <summary>
        /// A new prefab is built on each call, so Target and Buffs each get their own.
        /// </summary>
        static UIBuffSlot BuffSlotPrefab(GameObject tooltip)
        {
            return EngineLoop.BuildPrefab(() =>
            {
                GameObject go = Element(null, "BuffSlot", Vector2.zero, new Vector2(28f, 28f), typeof(Image), typeof(UIShowToolTip), typeof(UIBuffSlot));
                UIBuffSlot slot = go.GetComponent<UIBuffSlot>();
                slot.image = go.GetComponent<Image>();
                slot.tooltip = go.GetComponent<UIShowToolTip>();
                slot.tooltip.tooltipPrefab = tooltip;
                // A thin bar 12 below the icon's centre lies along its bottom edge once it is
                // resized to 28x4. UITarget sets its max value to each status's duration.
                slot.slider = Bar(go.transform, "Duration", new Vector2(0f, -12f), new Color(1f, 1f, 1f, 0.5f));
                ((RectTransform)slot.slider.transform).sizeDelta = new Vector2(28f, 4f);
                return slot;
            });
        }

        // ---- pieces ----

        // A window root under the canvas, inactive until Build switches everything on.
        static GameObject Window(string name, Transform canvas)
        {
            // It is made inactive before it is parented, so nothing on it wakes when it joins the
            // canvas.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(canvas, false);
            RectTransform rect = (RectTransform)go.transform;
            // Anchors 0..1 with zero offsets stretch the root over the whole canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }

        static GameObject Element(Transform parent, string name, Vector2 position, Vector2 size, params Type[] components)
        {
            // A new RectTransform has its anchors and pivot at the centre, so position is an
            // offset from the parent's centre. With a null parent the object is left unparented,
            // which the prefab factories use for their roots.
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            // Components are added after parenting and in the order passed.
            foreach (Type type in components) go.AddComponent(type);
            Place(go, position, size);
            return go;
        }

        static void Place(GameObject go, Vector2 position, Vector2 size)
        {
            // Only position and size are set and the anchors are left alone, so after Anchor or a
            // stretch the same numbers are measured differently.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        static void Anchor(GameObject go, Vector2 anchor, Vector2 position)
        {
            RectTransform rect = (RectTransform)go.transform;
            // Both anchors on one point give a fixed size that no longer follows the parent;
            // position is then measured from that point.
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
        }

        static GameObject Panel(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            GameObject go = Element(parent, name, position, size, typeof(Image));
            go.GetComponent<Image>().color = PanelColor;
            // Anchor moves the reference point after Element placed the object from the centre.
            // For example, anchor (1,1) with (-100,-100) puts the centre 100 left of and 100 below
            // the parent's top-right corner.
            Anchor(go, anchor, position);
            return go;
        }

        static void Title(Transform panel, string text)
        {
            Text title = Label(panel, "Title", text, 15);
            RectTransform rect = title.rectTransform;
            // Pins the title to the top centre, 16 below the top edge, in place of the label's
            // centred placement.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -16f);
            rect.sizeDelta = new Vector2(200f, 24f);
        }

        static Text Label(Transform parent, string name, string value, int size)
        {
            // Every label starts 200x24 at its parent's centre.
            GameObject go = Element(parent, name, Vector2.zero, new Vector2(200f, 24f), typeof(Text));
            Text text = go.GetComponent<Text>();
            text.text = value;
            text.fontSize = size;
            text.color = Ink;
            text.alignment = TextAnchor.MiddleCenter;
            // Labels let clicks through to the control beneath them.
            text.raycastTarget = false;
            // A label with no parent also falls through to the stretch below.
            if (parent != null && parent.GetComponent<Slider>() == null && parent.GetComponent<Button>() == null) return text;
            // Inside a bar or a button the label covers it.
            RectTransform rect = text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return text;
        }

        // A label placed at position with its own size.
        static Text Label(Transform parent, string name, string value, int size, Vector2 position, Vector2 extent)
        {
            // Place runs after Label. Under a slider or a button the stretched anchors would turn
            // extent into a margin on the parent's size, so this form is meant for plain parents.
            Text text = Label(parent, name, value, size);
            Place(text.gameObject, position, extent);
            return text;
        }

        static Button MakeButton(Transform parent, string name, string label, Vector2 position, Vector2 size)
        {
            GameObject go = Element(parent, name, position, size, typeof(Image), typeof(Button));
            go.GetComponent<Image>().color = SlotColor;
            Button button = go.GetComponent<Button>();
            // The Image is the target graphic, so the button's colour transitions tint it.
            button.targetGraphic = go.GetComponent<Image>();
            // Because its parent has a Button, this label is stretched over the button;
            // UIPetStatus.SetLabel finds and overwrites this Text.
            Label(go.transform, "Text", label, 12);
            return button;
        }

        static Slider Bar(Transform parent, string name, Vector2 position, Color fill)
        {
            // Every bar is 200x14 on a half-transparent black background.
            GameObject go = Element(parent, name, position, new Vector2(200f, 14f), typeof(Image), typeof(Slider));
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            GameObject fillObject = Element(go.transform, "Fill", Vector2.zero, new Vector2(200f, 14f), typeof(Image));
            fillObject.GetComponent<Image>().color = fill;
            Slider slider = go.GetComponent<Slider>();
            // The Slider drives fillRect from its value. The 0..1 range is what the HUD scripts
            // write their Percent() values into; UITarget's status slots set their own maxValue.
            slider.fillRect = (RectTransform)fillObject.transform;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            return slider;
        }

        static InputField Field(Transform parent, string name, string placeholder, Vector2 position, Vector2 size)
        {
            GameObject go = Element(parent, name, position, size, typeof(Image), typeof(InputField));
            go.GetComponent<Image>().color = SlotColor;
            InputField field = go.GetComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            // The placeholder is a grey label shown while the field is empty. The text passed in
            // is only this hint, never a starting value.
            Text hint = Label(go.transform, "Placeholder", placeholder, 12);
            hint.color = new Color(0.6f, 0.6f, 0.6f, 0.8f);
            field.placeholder = hint;
            // The typed text goes to a second label. Both labels are default 200x24 labels at the
            // field's centre, not stretched to its size.
            field.textComponent = Label(go.transform, "Text", "", 12);
            // Single line: pressing Enter does not add a new line.
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }
    }
}
