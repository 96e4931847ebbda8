/*
 * Builds a character sheet at runtime inside the owner's existing panel. It holds a paper doll
 * carrying the scene's equipment slots, a collapsible panel of read-only stats, and a popup for
 * spending attribute points. Initialize (or the first Refresh) builds the hierarchy, adds
 * WTWindowTransition components for animated show and hide, and moves the UIEquipment panel into
 * the paper doll. Each Refresh binds the player's allocation-result event, positions the slots and
 * writes current values. LateUpdate reapplies the saved layout when the panel turns active or a
 * theme or layout event arrives, and keeps escape routing in step. Point choices wait in
 * `pending`, are clamped to the spendable points, and go to the server through
 * CmdAllocateAttributes; `waitingForServer` locks editing until OnAllocationResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElriTec;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class UICharacterSheet : MonoBehaviour
    {
        /// <summary>
        /// Sizes every per-attribute array. Index order 0..3 must match AttributeNames, the key
        /// arrays, the Attribute() switch and the argument order of CmdAllocateAttributes.
        /// </summary>
        const int AttributeCount = 4;
        /// <summary>
        /// The root's width switches between these two values in ApplyStatsLayout, while
        /// WindowHeight never changes.
        /// </summary>
        const float CollapsedWidth = 480f;
        const float ExpandedWidth = 770f;
        const float WindowHeight = 780f;
        /// <summary>
        /// Used as unlocalized row text and inside GameObject names and element ids, for example
        /// "Character.DistributeStats.Agility.Plus", so renaming an entry changes those ids.
        /// </summary>
        static readonly string[] AttributeNames = { "Strength", "Agility", "Intelligence", "Vitality" };
        static readonly string[] AttributeKeys =
        {
            "ui.strength",
            "ui.agility",
            "ui.intelligence",
            "ui.vitality"
        };
        static readonly string[] AttributeTipKeys =
        {
            "ui.strength_desc",
            "ui.agility_desc",
            "ui.intelligence_desc",
            "ui.vitality_desc"
        };
        /// <summary>
        /// Normalized anchors inside the paper-doll panel, keyed by slot category; (0.50, 0.845)
        /// centers the head slot horizontally at 84.5% of the height. Shield and Secondary share
        /// one point. Categories missing here go through the fallbacks in ResolveSlotAnchor.
        /// </summary>
        static readonly Dictionary<string, Vector2> SlotAnchors = new Dictionary<string, Vector2>
        {
            { "Head", new Vector2(0.50f, 0.845f) },
            { "Shoulders", new Vector2(0.34f, 0.750f) },
            { "Chest", new Vector2(0.50f, 0.670f) },
            { "Hands", new Vector2(0.30f, 0.530f) },
            { "Legs", new Vector2(0.50f, 0.450f) },
            { "Feet", new Vector2(0.50f, 0.170f) },
            { "Weapon", new Vector2(0.23f, 0.370f) },
            { "Shield", new Vector2(0.77f, 0.370f) },
            { "Secondary", new Vector2(0.77f, 0.370f) }
        };

        /// <summary>
        /// Assigned by Initialize, which later exits early once it is set, so a sheet binds to one
        /// owner through that path.
        /// </summary>
        UICharacterInfo owner;
        UIEquipment equipmentUI;
        /// <summary>
        /// The player whose OnAttributeAllocationResult this sheet is subscribed to; Refresh swaps
        /// the subscription when a different player is passed.
        /// </summary>
        Player player;

        /// <summary>
        /// `root` is the owner's own panel rather than a new object, and the distribution window is
        /// parented to it directly instead of to the sheet.
        /// </summary>
        RectTransform root, sheet, paperDollPanel, statsPanel, distributionWindow;
        WTWindowTransition rootTransition, statsTransition, distributionTransition;
        /// <summary>
        /// Set by EnsureTransitions even when statsPanel or distributionWindow was still null, so
        /// their transitions are not retried later.
        /// </summary>
        bool transitionsInitialized;
        TMP_Text headerText, statsToggleText;
        RectTransform statsToggleRect;
        Button characterClose;
        TMP_Text availableText, distributionAvailableText, distributionRemainingText, distributionOutcomeText;
        Button distributeButton, confirmButton, distributionClose;
        /// <summary>
        /// The label and key lists are parallel, as are the tip and tip-key lists;
        /// ApplyLocalizedLabels pairs entries by index, so Track and TrackTip must always add to
        /// both lists together.
        /// </summary>
        readonly List<TMP_Text> localizedLabels = new List<TMP_Text>();
        readonly List<string> localizedKeys = new List<string>();
        readonly List<UIShowToolTip> localizedTips = new List<UIShowToolTip>();
        readonly List<string> localizedTipKeys = new List<string>();
        /// <summary>
        /// presentationApplied and distributeApplied make the first layout pass run with
        /// preserveWindowPosition false and later passes with true. panelWasActive lets LateUpdate
        /// detect the frame on which the panel turns active. presentationDirty is set by the theme
        /// and layout events.
        /// </summary>
        bool equipmentPrepared, statsExpanded, presentationApplied, distributeApplied, panelWasActive, presentationDirty;

        /// <summary>
        /// Points chosen in the popup but not yet sent. Each edit clamps against the spendable
        /// points, so at the moment of an edit the total never exceeds them.
        /// </summary>
        readonly int[] pending = new int[AttributeCount];
        readonly TMP_Text[] primaryTotals = new TMP_Text[AttributeCount];
        readonly TMP_Text[] popupProjected = new TMP_Text[AttributeCount];
        readonly TMP_InputField[] popupInputs = new TMP_InputField[AttributeCount];
        readonly UIShowToolTip[] attributeNameTooltips = new UIShowToolTip[AttributeCount];
        readonly UIShowToolTip[] attributeValueTooltips = new UIShowToolTip[AttributeCount];
        /// <summary>
        /// Sizes match the label arrays given to AddDerivedGroup (5 offense, 4 defense, 7
        /// resources), and RefreshValues writes them by fixed index in that same order.
        /// </summary>
        readonly TMP_Text[] offenseValues = new TMP_Text[5];
        readonly TMP_Text[] defenseValues = new TMP_Text[4];
        readonly TMP_Text[] resourceValues = new TMP_Text[7];
        /// <summary>
        /// True from ApplyPending until OnAllocationResult; while set, ChangePending, SetPending,
        /// ClearPending and ApplyPending return early and Confirm is disabled.
        /// </summary>
        bool waitingForServer;
        /// <summary>
        /// Mirrors whether HandleDistributionEscape is registered with UICancelRouter, so register
        /// and unregister each run only once per change.
        /// </summary>
        bool distributionCancelRegistered;
        /// <summary>
        /// Records whether the popup is meant to be open. It is kept apart from visibility because
        /// an animated close leaves the window active until the transition ends.
        /// </summary>
        bool distributionLogicalOpen;

        /// <summary>
        /// Besides tinting panels, gold, muted and positive are compared in Label to pick a
        /// WTUITextRole, so editing these values changes which role a label gets.
        /// </summary>
        readonly Color window = new Color(0.055f, 0.048f, 0.042f, 0.985f);
        readonly Color darkPanel = new Color(0.095f, 0.082f, 0.066f, 0.985f);
        readonly Color parchment = new Color(0.34f, 0.265f, 0.165f, 0.985f);
        readonly Color row = new Color(0.13f, 0.112f, 0.088f, 0.95f);
        readonly Color gold = new Color(0.83f, 0.67f, 0.37f, 1f);
        readonly Color ink = new Color(0.92f, 0.86f, 0.7f, 1f);
        readonly Color muted = new Color(0.68f, 0.62f, 0.51f, 1f);
        readonly Color positive = new Color(0.72f, 0.84f, 0.43f, 1f);

        /// <summary>
        /// Runs once, because it returns early when an owner is already set. The order matters:
        /// Build creates statsPanel and distributionWindow, which EnsureTransitions wraps, and
        /// PrepareEquipment needs sheet and paperDollPanel.
        /// </summary>
        public void Initialize(UICharacterInfo info)
        {
            if (owner != null) return;
            owner = info;
            Build();
            EnsureTransitions();
            PrepareEquipment();
        }

        /// <summary>
        /// Rebinds the owner on every call but builds only once, and creates no transitions or
        /// equipment hookup, so the preview shows the bare built hierarchy.
        /// </summary>
        public void BuildForLayoutPreview(UICharacterInfo info)
        {
            owner = info;
            if (sheet != null) return;
            Build();
        }

        public bool StatsExpanded => statsExpanded;

        public void ToggleVisible()
        {
            // The root transition is created lazily here too, so toggling works even before
            // Initialize has run EnsureTransitions.
            EnsureRootTransition();
            if (rootTransition == null)
            {
                // Without the transition component: fall back to the legacy SetActive toggle so character
                // info always responds to the user.
                if (owner != null && owner.panel != null)
                    owner.panel.SetActive(!owner.panel.activeSelf);
                return;
            }
            // Closing goes through CloseAll, which also closes the popup and updates equipment
            // visibility; opening only animates the root.
            if (rootTransition.IsOpen)
                CloseAll();
            else
                rootTransition.ShowAnimated();
        }

        /// <summary>
        /// The popup closes first, which clears any pending points not awaiting the server.
        /// Equipment is then detached and the root hidden without animation. Cancel handlers are
        /// recomputed last, because the panel is now inactive.
        /// </summary>
        public void HideImmediate()
        {
            CloseDistributionImmediate();
            if (equipmentUI != null) equipmentUI.managedPanelVisible = false;
            EnsureRootTransition();
            if (rootTransition != null) rootTransition.HideImmediate();
            else if (owner != null && owner.panel != null) owner.panel.SetActive(false);
            RefreshCancelHandlers();
        }

        public void SetStatsExpanded(bool expanded)
        {
            // Does nothing before Build. Setting the field before ApplyStatsVisibility matters,
            // because that method and the layout mode read statsExpanded.
            if (sheet == null) return;
            statsExpanded = expanded;
            ApplyStatsVisibility();
        }

        /// <summary>
        /// Toggles the popup directly, skipping its transition and distributionLogicalOpen, so a
        /// preview never registers the escape handler.
        /// </summary>
        public void SetDistributionPreviewVisible(bool visible)
        {
            if (distributionWindow == null) return;
            distributionWindow.gameObject.SetActive(visible);
            if (visible) distributionWindow.SetAsLastSibling();
        }

        /// <summary>
        /// Applies the given layout with preserveWindowPosition false, so the layout's positions
        /// win; the mode string picks the expanded or collapsed variant from the current stats
        /// state.
        /// </summary>
        public void ApplyLayoutPreview(WTUILayout layout)
        {
            if (root == null || layout == null) return;
            string mode = statsExpanded ? "Expanded" : "Collapsed";
            WTUILayoutApplicator.Apply(root, layout, "Character", mode, false);
            WTUIPresentationSync.Apply(root, layout, "Character", mode);
            if (distributionWindow != null)
            {
                WTUILayoutApplicator.Apply(distributionWindow, layout, "DistributeStats", "Default", false);
                WTUIPresentationSync.Apply(distributionWindow, layout, "DistributeStats", "Default");
            }
            // Header overflow and close-button order are set after the layout pass, so these
            // settings are the last ones written.
            ApplyHeaderOverflow();
            KeepCloseButtonsAboveFrame();
        }

        public void SetSheetVisible(bool visible)
        {
            if (sheet != null) sheet.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Reapplies the current theme to every WTUIThemeBehaviour under the root, including
        /// inactive ones (the `true` argument), then relocalizes labels and tooltips.
        /// </summary>
        public void RefreshEditorPresentation()
        {
            if (root == null) return;
            WTUITheme theme = WTUIThemeManager.Current;
            if (theme != null)
            {
                WTUIThemeBehaviour[] items = root.GetComponentsInChildren<WTUIThemeBehaviour>(true);
                for (int i = 0; i < items.Length; i++)
                    if (items[i] != null) items[i].ApplyTheme(theme);
            }
            ApplyLocalizedLabels();
            if (headerText != null)
                headerText.text = WTLocalization.Get("ui.level_header", "Wanderer", "12", "Adventurer");
            if (statsToggleText != null) statsToggleText.text = WTLocalization.Get("ui.stats_toggle");
            KeepCloseButtonsAboveFrame();
        }

        public void ReapplySavedLayout()
        {
            // Both layout passes run with preserveWindowPosition set to true, unlike the very
            // first pass done in ApplyStatsLayout.
            ApplyPresentationLayout(true);
            ApplyDistributeLayout(true);
            ApplyHeaderOverflow();
            KeepCloseButtonsAboveFrame();
        }

        /// <summary>
        /// The handlers only raise presentationDirty; the actual reapply waits for LateUpdate while
        /// the panel is active, so several events in one frame cause a single reapply.
        /// </summary>
        void OnEnable()
        {
            WTUIThemeManager.ThemeChanged += OnThemeChanged;
            WTUILayoutManager.LayoutChanged += OnLayoutChanged;
        }

        void OnDisable()
        {
            WTUIThemeManager.ThemeChanged -= OnThemeChanged;
            WTUILayoutManager.LayoutChanged -= OnLayoutChanged;
        }

        void OnThemeChanged(WTUITheme theme) { presentationDirty = true; }
        void OnLayoutChanged(WTUILayout layout) { presentationDirty = true; }

        /// <summary>
        /// Undoes the registrations made elsewhere: the escape handler with UICancelRouter, the
        /// owner panel's onTransitionEscape delegate that points at CloseAll, and the player event
        /// subscription.
        /// </summary>
        void OnDestroy()
        {
            UnregisterCancelHandlers();
            UICancelPanel cancel = owner != null && owner.panel != null ? owner.panel.GetComponent<UICancelPanel>() : null;
            if (cancel != null) cancel.onTransitionEscape = null;
            if (player != null) player.OnAttributeAllocationResult -= OnAllocationResult;
        }

        /// <summary>
        /// The stats and distribution transitions use the default timings of EnsureTransition.
        /// After this, escape on the owner's UICancelPanel is routed to CloseAll, so the popup and
        /// equipment are handled along with the window.
        /// </summary>
        void EnsureTransitions()
        {
            if (transitionsInitialized) return;
            EnsureRootTransition();
            statsTransition = EnsureTransition(statsPanel);
            distributionTransition = EnsureTransition(distributionWindow);
            transitionsInitialized = true;
            if (owner != null && owner.panel != null)
            {
                UICancelPanel cancel = owner.panel.GetComponent<UICancelPanel>();
                if (cancel != null) cancel.onTransitionEscape = CloseAll;
            }
        }

        void EnsureRootTransition()
        {
            // Returns early once a transition exists or no owner panel is available; otherwise
            // gives the main window a slower, farther animation than the inner panels (0.16 s
            // open, 0.10 s close, 20 px and 12 px offsets).
            if (rootTransition != null || owner == null || owner.panel == null) return;
            rootTransition = EnsureTransition(owner.panel.GetComponent<RectTransform>(), 0.16f, 0.10f, 20f, 12f);
        }

        /// <summary>
        /// Reuses a WTWindowTransition already on the panel or adds one, configures its timings,
        /// then syncs it to the panel's current state, so calling it twice on one panel does not
        /// stack components.
        /// </summary>
        static WTWindowTransition EnsureTransition(RectTransform panel, float openSeconds = 0.11f, float closeSeconds = 0.09f,
            float openOffsetPixels = 10f, float closeOffsetPixels = 10f)
        {
            if (panel == null) return null;
            WTWindowTransition transition = panel.GetComponent<WTWindowTransition>();
            if (transition == null) transition = panel.gameObject.AddComponent<WTWindowTransition>();
            transition.Configure(openSeconds, closeSeconds, openOffsetPixels, closeOffsetPixels);
            transition.InitializeFromCurrentState();
            return transition;
        }

        /// <summary>
        /// Reapplies the layout on the first active frame or after a theme or layout event. For
        /// example, on the frame the panel opens panelWasActive is false and active is true, so one
        /// reapply runs; on the next frame neither condition holds.
        /// </summary>
        void LateUpdate()
        {
            bool active = owner != null && owner.panel != null && owner.panel.activeSelf;
            if (sheet != null && active)
            {
                if (!panelWasActive || presentationDirty)
                {
                    presentationDirty = false;
                    ReapplySavedLayout();
                }
            }
            panelWasActive = active;

            // Runs every frame so escape registration follows transitions that finish opening or
            // closing without any call from this class.
            RefreshCancelHandlers();
            // Repeated each frame while visible, so any suppressed child that becomes active again
            // is switched off and the slots are put back in their positions.
            if (owner != null && owner.panel != null && owner.panel.activeSelf && Player.localPlayer != null)
            {
                SuppressLegacyCharacterInfoPresentation();
                SuppressLegacyEquipmentPresentation();
                LayoutEquipmentSlots(Player.localPlayer);
            }
        }

        /// <summary>
        /// Builds lazily if needed. Interactability comes from the root transition when one exists,
        /// otherwise from the panel's activeSelf, which assumes owner.panel is set.
        /// </summary>
        public void Refresh(Player next)
        {
            if (owner == null) return;
            if (sheet == null) Build();
            EnsureTransitions();
            PrepareEquipment();
            bool interactable = rootTransition != null ? rootTransition.IsInteractable : owner.panel.activeSelf;
            // While the window animates out during a UI drag, equipment stays visible so the drag
            // in progress is not cut off.
            bool preserveVisualDrag = rootTransition != null && rootTransition.IsTransitioning && UIUtils.IsUIDragActive;
            if (equipmentUI != null)
            {
                equipmentUI.managedPanelVisible = interactable || preserveVisualDrag;
            }
            // When the window cannot be interacted with, the popup closes at once and the player
            // binding and values are left as they were.
            if (!interactable)
            {
                CloseDistributionImmediate();
                return;
            }

            // Moves the subscription to the new player and clears pending points so they are not
            // carried over. `next` is dereferenced here, and ClearPending has no effect while a
            // server reply is pending.
            if (player != next)
            {
                if (player != null) player.OnAttributeAllocationResult -= OnAllocationResult;
                player = next;
                player.OnAttributeAllocationResult += OnAllocationResult;
                ClearPending();
            }

            LayoutEquipmentSlots(next);
            RefreshValues(next);
        }

        /// <summary>
        /// Builds the whole hierarchy under the owner's panel: sheet, header, content with the
        /// paper-doll and stats panels, and the hidden distribution popup.
        /// </summary>
        void Build()
        {
            // Reuse the existing panel as parent, background, cancel, and drag target.
            root = owner.panel.GetComponent<RectTransform>();
            Tag(root, "Character.Window");
            // Centers the root and gives it the collapsed size; a saved layout applied later may
            // move or resize it.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(CollapsedWidth, WindowHeight);
            // The root's own image and outline are made invisible, so only the sheet drawn inside
            // it shows.
            Image rootImage = root.GetComponent<Image>();
            if (rootImage != null)
            {
                rootImage.sprite = null;
                rootImage.color = Color.clear;
            }
            Outline rootOutline = root.GetComponent<Outline>();
            if (rootOutline != null) rootOutline.enabled = false;

            // The sheet covers 1% to 99% of the root in both directions, which leaves a thin
            // transparent margin.
            sheet = ImagePanel(root, "CharacterSheet", window, Color.clear, 0f);
            Stretch(sheet, 0.01f, 0.01f, 0.99f, 0.99f);
            sheet.gameObject.AddComponent<WTUIWindow>();
            Tag(sheet, "Character.Root");

            RectTransform header = ImagePanel(sheet, "Header", darkPanel, gold, 1f);
            header.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Header);
            Tag(header, "Character.Header");
            Stretch(header, 0.025f, 0.910f, 0.975f, 0.980f);
            // Dragging the header moves the whole root window, not just the header.
            header.gameObject.AddComponent<UICharacterSheetDragHandle>().target = root;
            headerText = Label(header, "CHARACTER", 17f, TextAlignmentOptions.Center, ink);
            headerText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.character");
            Tag(headerText, "Character.Name");
            Stretch(headerText.rectTransform, 0.035f, 0.24f, 0.60f, 0.91f);
            Button toggle = TextButton(header, "StatsToggle", "STATS >", new Color(0.14f, 0.12f, 0.08f, 1f), gold, ToggleStats,
                fontSize: 12f, variant: WTUIButtonVariant.Secondary, opensPanel: true);
            statsToggleRect = toggle.GetComponent<RectTransform>();
            Tag(toggle, "Character.StatsToggle");
            Stretch(statsToggleRect, 0.610f, 0.24f, 0.902f, 0.91f);
            statsToggleText = toggle.GetComponentInChildren<TextMeshProUGUI>();
            Track(statsToggleText, "ui.stats_toggle");
            characterClose = TextButton(header, "Close", "X", new Color(0.27f, 0.09f, 0.06f, 1f),
                gold, CloseAll, 18f, WTUIButtonVariant.Danger, WTUIButtonIcon.Close);
            Tag(characterClose, "Character.Close");
            // The offsets are pixels from the sheet's top-right corner; ApplyStatsLayout moves the
            // button again for each stats state.
            PlaceClose(characterClose, sheet, -34.5f, -20.2f);

            RectTransform content = Empty(sheet, "Content");
            Tag(content, "Character.Content");
            Stretch(content, 0.025f, 0.035f, 0.975f, 0.890f);

            paperDollPanel = ImagePanel(content, "PaperDollPanel", parchment, gold, 2f);
            paperDollPanel.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Light);
            Tag(paperDollPanel, "Character.PaperDoll");
            BuildPaperDoll(paperDollPanel);

            statsPanel = ImagePanel(content, "StatsPanel", darkPanel, gold, 2f);
            statsPanel.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Dark);
            Tag(statsPanel, "Character.Stats");
            BuildReadOnlyStats(statsPanel);

            // Parented to the root and created after the content, so it draws above both panels;
            // it stays hidden until OpenDistribution.
            distributionWindow = ImagePanel(root, "StatDistributionWindow", darkPanel, gold, 3f); // above both windows
            distributionWindow.gameObject.AddComponent<WTUIWindow>();
            Tag(distributionWindow, "Character.DistributeStats");
            distributionWindow.anchorMin = distributionWindow.anchorMax = new Vector2(0.5f, 0.5f);
            distributionWindow.pivot = new Vector2(0.5f, 0.5f);
            distributionWindow.sizeDelta = new Vector2(340f, 405f);
            distributionWindow.anchoredPosition = new Vector2(0f, -12f);
            // UIKeepInScreen is given the popup's own RectTransform.
            distributionWindow.gameObject.AddComponent<UIKeepInScreen>().rectTransform = distributionWindow;
            BuildDistributionPopup(distributionWindow);
            distributionWindow.gameObject.SetActive(false);
            // During Initialize no stats transition exists yet, so this call falls back to
            // SetActive and applies the collapsed layout, because statsExpanded is still false.
            ApplyStatsVisibility();
        }

        /// <summary>
        /// The figure is centered at 51% of the panel's height at 235 x 490 px, and ignores
        /// raycasts so clicks reach the equipment slots above it.
        /// </summary>
        void BuildPaperDoll(RectTransform parent)
        {
            RectTransform doll = ImagePanel(parent, "PaperDoll", Color.white, Color.clear, 0f);
            doll.GetComponent<Image>().sprite = LoadPaperDoll();
            doll.GetComponent<Image>().preserveAspect = true;
            doll.GetComponent<Image>().raycastTarget = false;
            Tag(doll, "Character.PaperDoll.Figure");
            doll.anchorMin = doll.anchorMax = new Vector2(0.5f, 0.510f);
            doll.pivot = new Vector2(0.5f, 0.5f);
            doll.sizeDelta = new Vector2(235f, 490f);
            doll.anchoredPosition = Vector2.zero;
            RectTransform hideHelmet = ImagePanel(parent, "HideHelmet", new Color(0.10f, 0.085f, 0.06f, 0.90f), gold, 1f);
            hideHelmet.gameObject.AddComponent<WTUIButtonChrome>().variant = WTUIButtonVariant.Secondary;
            Tag(hideHelmet, "Character.HideHelmet");
            // The pivot sits on the left edge at the head slot's height (0.845), and the 18 px
            // offset places the control just right of the head slot.
            hideHelmet.anchorMin = hideHelmet.anchorMax = new Vector2(0.5f, 0.845f);
            hideHelmet.pivot = new Vector2(0f, 0.5f);
            hideHelmet.sizeDelta = new Vector2(156f, 30f);
            hideHelmet.anchoredPosition = new Vector2(18f, 0f);
            hideHelmet.GetComponent<Image>().raycastTarget = true;
            TMP_Text helmetLabel = Track(Label(hideHelmet, "☑  HIDE HELMET", 11f, TextAlignmentOptions.Center, ink), "ui.hide_helmet");
            Stretch(helmetLabel.rectTransform, 0.08f, 0.12f, 0.92f, 0.88f);
            helmetLabel.raycastTarget = true;
        }

        /// <summary>
        /// Every element is placed with normalized anchors inside the stats panel, working down
        /// from the top.
        /// </summary>
        void BuildReadOnlyStats(RectTransform parent)
        {
            RectTransform primaryHeader = ImagePanel(parent, "PrimaryHeader", darkPanel, Color.clear, 0f);
            primaryHeader.gameObject.AddComponent<WTUISectionHeader>();
            Tag(primaryHeader, "Character.PrimaryAttributes");
            Stretch(primaryHeader, 0.045f, 0.916f, 0.955f, 0.968f);
            TMP_Text primaryTitle = Track(Label(primaryHeader, "PRIMARY ATTRIBUTES", 15f, TextAlignmentOptions.MidlineLeft, gold), "ui.primary_attributes");
            Tag(primaryTitle, "Character.PrimaryAttributes.Title");
            Stretch(primaryTitle.rectTransform, 0.070f, 0.12f, 0.93f, 0.88f);
            primaryHeader.GetComponent<WTUISectionHeader>().ApplyTheme(WTUIThemeManager.Current);

            availableText = Label(parent, "Points Available: 0", 12f, TextAlignmentOptions.Left, muted);
            Tag(availableText, "Character.PointsAvailable");
            Stretch(availableText.rectTransform, 0.070f, 0.874f, 0.93f, 0.910f);

            // Each row is 0.040 tall with 0.044 between tops: row 0 spans 0.824 to 0.864 and row 3
            // spans 0.692 to 0.732, just above the Distribute button's top at 0.680.
            for (int i = 0; i < AttributeCount; i++) BuildReadOnlyAttributeRow(parent, i, 0.864f - (i * 0.044f), 0.040f);

            distributeButton = TextButton(parent, "DistributeStats", "DISTRIBUTE STATS", new Color(0.16f, 0.20f, 0.10f, 1f),
                gold, OpenDistribution, 12f, WTUIButtonVariant.Secondary, opensPanel: true);
            Tag(distributeButton, "Character.OpenDistribute");
            Track(distributeButton.GetComponentInChildren<TMP_Text>(), "ui.distribute_stats");
            Stretch(distributeButton.GetComponent<RectTransform>(), 0.070f, 0.626f, 0.930f, 0.680f);

            RectTransform derived = ImagePanel(parent, "DerivedStats", new Color(0.065f, 0.056f, 0.046f, 0.72f), Color.clear, 0f);
            derived.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Section);
            Tag(derived, "Character.DerivedStats");
            Stretch(derived, 0.040f, 0.016f, 0.96f, 0.612f);

            // Each helper returns the next free top. Offense header 0.985 to 0.937, five rows end
            // at 0.706, divider at 0.684, defense header to 0.630, four rows to 0.444, divider to
            // 0.422, resources header to 0.368, and seven rows end at 0.047, still inside the
            // panel.
            float cursor = 0.985f;
            cursor = AddDerivedGroup(derived, "OFFENSE", "ui.offense",
                new[] { "Attack Damage", "Attack Speed", "Critical Chance", "Tempo", "Skill Damage" },
                new[] { "ui.attack_damage", "ui.attack_speed", "ui.critical_chance", "ui.tempo", "ui.skill_damage" },
                offenseValues, cursor);
            cursor = AddDerivedDivider(derived, cursor);
            cursor = AddDerivedGroup(derived, "DEFENSE", "ui.defense",
                new[] { "Defense", "Damage Reduction", "Block", "Resolve" },
                new[] { "ui.armor", "ui.damage_reduction", "ui.block", "ui.resolve" },
                defenseValues, cursor);
            cursor = AddDerivedDivider(derived, cursor);
            AddDerivedGroup(derived, "RESOURCES", "ui.resources",
                new[] { "HP", "HP Regen", "Mana", "Mana Regen", "Willpower", "Recovery", "Move Speed" },
                new[] { "ui.hp", "ui.hp_regen", "ui.mana", "ui.mana_regen", "ui.willpower", "ui.recovery", "ui.move_speed" },
                resourceValues, cursor);
        }

        /// <summary>
        /// Returns the header's bottom minus a 0.006 gap, so the first row starts a little below
        /// the header.
        /// </summary>
        float AddDerivedHeader(RectTransform parent, string title, string titleKey, float top, float height, string elementId = null)
        {
            float bottom = top - height;
            RectTransform header = ImagePanel(parent, title + "Header", darkPanel, Color.clear, 0f);
            Stretch(header, 0.030f, bottom, 0.970f, top);
            header.gameObject.AddComponent<WTUISectionHeader>();
            if (!string.IsNullOrEmpty(elementId)) Tag(header, elementId);
            TMP_Text text = Track(Label(header, title, 13f, TextAlignmentOptions.MidlineLeft, gold), titleKey);
            if (!string.IsNullOrEmpty(elementId)) Tag(text, elementId + ".Title");
            Stretch(text.rectTransform, 0.060f, 0.14f, 0.94f, 0.86f);
            header.GetComponent<WTUISectionHeader>().ApplyTheme(WTUIThemeManager.Current);
            return bottom - 0.006f;
        }

        float AddDerivedGroup(RectTransform parent, string title, string titleKey, string[] labels, string[] keys, TMP_Text[] values, float top)
        {
            // Builds the element id from the title: "OFFENSE" becomes "offense", then "Offense",
            // giving "Character.Offense".
            string elementId = "Character." + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(title.ToLowerInvariant());
            top = AddDerivedHeader(parent, title, titleKey, top, 0.048f, elementId);
            float rowHeight = 0.045f;
            for (int i = 0; i < labels.Length; i++)
            {
                float rowBottom = top - rowHeight;
                RectTransform rowRect = Empty(parent, title + "Row" + i);
                Stretch(rowRect, 0.040f, rowBottom, 0.960f, top);
                TMP_Text label = Track(Label(rowRect, labels[i], 12f, TextAlignmentOptions.Left, muted), keys[i]);
                Stretch(label.rectTransform, 0.020f, 0.08f, 0.62f, 0.92f);
                // Only six labels map to a tooltip key; the rest get an empty key and so no
                // tooltip or raycast target.
                string tipKey = DerivedTipKey(labels[i]);
                if (!string.IsNullOrEmpty(tipKey))
                {
                    label.raycastTarget = true;
                    TrackTip(label.gameObject.AddComponent<UIShowToolTip>(), tipKey);
                }
                // The value label goes into the caller's array by row index, so the order of the
                // labels decides which stat RefreshValues writes into each row.
                values[i] = Label(rowRect, "0", 12f, TextAlignmentOptions.Right, ink);
                Stretch(values[i].rectTransform, 0.62f, 0.08f, 0.98f, 0.92f);
                // Track this row for theme + language refresh through one component.
                WTUIStatRow tracker = rowRect.gameObject.AddComponent<WTUIStatRow>();
                tracker.mutedLabel = true;
                tracker.Bind(label, values[i]);
                top = rowBottom;
            }
            // A 0.004 gap separates the last row from whatever comes next.
            return top - 0.004f;
        }

        float AddDerivedDivider(RectTransform parent, float top)
        {
            // The divider is 0.018 tall and is followed by a 0.006 gap.
            float bottom = top - 0.018f;
            RectTransform divider = ImagePanel(parent, "GroupDivider", dividerColor(), Color.clear, 0f);
            Stretch(divider, 0.080f, bottom, 0.920f, top);
            divider.gameObject.AddComponent<WTUIDivider>();
            return bottom - 0.006f;
        }

        Color dividerColor()
        {
            WTUITheme theme = WTUIThemeManager.Current;
            // Uses the current theme's divider color, or gold at 45% alpha when no theme is
            // loaded.
            return theme != null ? theme.dividerColor : new Color(0.83f, 0.67f, 0.37f, 0.45f);
        }

        /// <summary>
        /// The name tooltip gets fixed localized text; the value tooltip is created here but filled
        /// with a per-player breakdown in RefreshValues.
        /// </summary>
        void BuildReadOnlyAttributeRow(RectTransform parent, int index, float yTop, float rowHeight)
        {
            RectTransform rowRect = ImagePanel(parent, AttributeNames[index] + "ReadOnlyRow", row, new Color(0.28f, 0.23f, 0.15f, 0.8f), 1f);
            rowRect.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Row);
            Tag(rowRect, "Character.Attribute." + AttributeNames[index]);
            Stretch(rowRect, 0.055f, yTop - rowHeight, 0.945f, yTop);
            TMP_Text label = Track(Label(rowRect, AttributeNames[index], 12f, TextAlignmentOptions.Left, ink), AttributeKeys[index]);
            Stretch(label.rectTransform, 0.040f, 0.12f, 0.62f, 0.92f);
            primaryTotals[index] = Label(rowRect, "0", 12f, TextAlignmentOptions.Right, ink);
            Stretch(primaryTotals[index].rectTransform, 0.62f, 0.12f, 0.96f, 0.92f);
            // Track both cells for theme + language refresh through one component.
            WTUIStatRow tracker = rowRect.gameObject.AddComponent<WTUIStatRow>();
            tracker.mutedLabel = false;
            tracker.Bind(label, primaryTotals[index]);
            label.raycastTarget = true;
            primaryTotals[index].raycastTarget = true;
            attributeNameTooltips[index] = label.gameObject.AddComponent<UIShowToolTip>();
            TrackTip(attributeNameTooltips[index], AttributeTipKeys[index]);
            attributeValueTooltips[index] = primaryTotals[index].gameObject.AddComponent<UIShowToolTip>();
        }

        /// <summary>
        /// Matches on the English label text passed to AddDerivedGroup rather than on the
        /// localization key, so changing a label string there silently drops its tooltip.
        /// </summary>
        static string DerivedTipKey(string label)
        {
            switch (label)
            {
                case "Critical Chance": return "ui.critical_chance_tip";
                case "Tempo": return "ui.tempo_tip";
                case "Skill Damage": return "ui.skill_damage_tip";
                case "Willpower": return "ui.willpower_tip";
                case "Resolve": return "ui.resolve_tip";
                case "Recovery": return "ui.recovery_tip";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Builds the popup contents: header with title and close button, the available-points
        /// line, four attribute rows, the remaining-points line, Reset and Confirm, and an outcome
        /// line.
        /// </summary>
        void BuildDistributionPopup(RectTransform parent)
        {
            RectTransform header = ImagePanel(parent, "Header", new Color(0.12f, 0.10f, 0.07f, 1f), gold, 1f);
            header.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Header);
            Tag(header, "Character.DistributeStats.Header");
            Stretch(header, 0.030f, 0.885f, 0.970f, 0.970f);
            header.gameObject.AddComponent<UICharacterSheetDragHandle>().target = distributionWindow;
            TMP_Text distTitle = Track(Label(header, "DISTRIBUTE STATS", 16f, TextAlignmentOptions.Top, ink), "ui.distribute_stats");
            Tag(distTitle, "Character.DistributeStats.Title");
            Stretch(distTitle.rectTransform, 0.060f, 0.18f, 0.84f, 0.95f);
            // The distribution window gets its own visible window close button.
            distributionClose = TextButton(header, "Close", "X", new Color(0.27f, 0.09f, 0.06f, 1f), gold,
                CloseDistribution, 16f, WTUIButtonVariant.Danger, WTUIButtonIcon.Close);
            Tag(distributionClose, "Character.DistributeStats.Close");
            // The close button is created under the header, but PlaceClose reparents it to the
            // popup window itself.
            PlaceClose(distributionClose, distributionWindow, -25.8f, -14f);
            distributionAvailableText = Label(parent, "Available Points: 0", 13f, TextAlignmentOptions.Left, ink);
            Tag(distributionAvailableText, "Character.DistributeStats.Available");
            Stretch(distributionAvailableText.rectTransform, 0.070f, 0.815f, 0.93f, 0.870f);
            // Row bottoms are 0.695, 0.577, 0.459 and 0.341, each 0.09 tall, which leaves 0.028
            // between rows.
            for (int i = 0; i < AttributeCount; i++) BuildDistributionRow(parent, i, 0.695f - (i * 0.118f));
            distributionRemainingText = Label(parent, "Remaining: 0", 13f, TextAlignmentOptions.Left, muted);
            Tag(distributionRemainingText, "Character.DistributeStats.Remaining");
            Stretch(distributionRemainingText.rectTransform, 0.070f, 0.105f, 0.93f, 0.160f);
            // Reset calls ClearPending, which does nothing while an allocation waits for the
            // server.
            Button reset = TextButton(parent, "Reset", "RESET", new Color(0.18f, 0.12f, 0.07f, 1f), gold, ClearPending, 13f, WTUIButtonVariant.Secondary);
            Tag(reset, "Character.DistributeStats.Reset");
            Track(reset.GetComponentInChildren<TMP_Text>(), "ui.reset");
            Stretch(reset.GetComponent<RectTransform>(), 0.070f, 0.035f, 0.44f, 0.095f);
            confirmButton = TextButton(parent, "Confirm", "CONFIRM", new Color(0.16f, 0.23f, 0.10f, 1f), gold, ApplyPending,
                fontSize: 13f, variant: WTUIButtonVariant.Primary);
            Tag(confirmButton, "Character.DistributeStats.Confirm");
            Track(confirmButton.GetComponentInChildren<TMP_Text>(), "ui.confirm");
            Stretch(confirmButton.GetComponent<RectTransform>(), 0.560f, 0.035f, 0.930f, 0.095f);
            // Spans -0.015 to 0.035, so it reaches a little below the popup's bottom edge.
            distributionOutcomeText = Label(parent, "", 10f, TextAlignmentOptions.Center, positive);
            Tag(distributionOutcomeText, "Character.DistributeStats.Outcome");
            Stretch(distributionOutcomeText.rectTransform, 0.070f, -0.015f, 0.93f, 0.035f);
        }

        /// <summary>
        /// Lays out one attribute row: name, minus button, numeric field, plus button and a
        /// projected-total label at the far right.
        /// </summary>
        void BuildDistributionRow(RectTransform parent, int index, float y)
        {
            string prefix = "Character.DistributeStats." + AttributeNames[index];
            RectTransform rowRect = ImagePanel(parent, AttributeNames[index] + "DistributionRow", row, new Color(0.28f, 0.23f, 0.15f, 0.8f), 1f);
            rowRect.gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Row);
            Tag(rowRect, prefix);
            Stretch(rowRect, 0.055f, y, 0.945f, y + 0.09f);
            TMP_Text label = Track(Label(rowRect, AttributeNames[index], 13f, TextAlignmentOptions.Left, ink), AttributeKeys[index]);
            Tag(label, prefix + ".Name");
            Stretch(label.rectTransform, 0.035f, 0.10f, 0.44f, 0.90f);
            // The lambdas capture the `index` parameter, so each row's buttons change only their
            // own attribute.
            Button minus = TextButton(rowRect, AttributeNames[index] + "Minus", "-", new Color(0.10f, 0.085f, 0.065f, 1f), gold, () => ChangePending(index, -1), 18f, WTUIButtonVariant.Secondary, WTUIButtonIcon.Minus);
            Tag(minus, prefix + ".Minus");
            Stretch(minus.GetComponent<RectTransform>(), 0.47f, 0.12f, 0.58f, 0.88f);
            popupInputs[index] = NumberInput(rowRect, index);
            Tag(popupInputs[index], prefix + ".Value");
            Stretch(popupInputs[index].GetComponent<RectTransform>(), 0.60f, 0.12f, 0.76f, 0.88f);
            Button plus = TextButton(rowRect, AttributeNames[index] + "Plus", "+", new Color(0.17f, 0.14f, 0.08f, 1f), gold, () => ChangePending(index, 1), 18f, WTUIButtonVariant.Secondary, WTUIButtonIcon.Plus);
            Tag(plus, prefix + ".Plus");
            // Holding plus repeats the same step through UICharacterSheetHoldButton; minus has no
            // repeat and changes one point per click.
            plus.gameObject.AddComponent<UICharacterSheetHoldButton>().onRepeat = () => ChangePending(index, 1);
            Stretch(plus.GetComponent<RectTransform>(), 0.780f, 0.12f, 0.89f, 0.88f);
            popupProjected[index] = Label(rowRect, "", 11f, TextAlignmentOptions.Right, positive);
            Tag(popupProjected[index], prefix + ".Projected");
            Stretch(popupProjected[index].rectTransform, 0.89f, 0.10f, 0.98f, 0.90f);
        }

        /// <summary>
        /// Integer-only field limited to 5 characters. On end of edit the raw text goes to
        /// SetPending for clamping, and RefreshValues writes the clamped value back.
        /// </summary>
        TMP_InputField NumberInput(RectTransform parent, int index)
        {
            WTUITheme theme = WTUIThemeManager.Current;
            RectTransform field = ImagePanel(parent, AttributeNames[index] + "PendingInput",
                theme != null ? theme.inputFieldColor : new Color(0.055f, 0.048f, 0.040f, 1f), Color.clear, 0f);
            // A border with sqrMagnitude above 0.01 means the theme sprite has slice borders;
            // otherwise the flat field color from above stays.
            if (theme != null && theme.inputField != null && theme.inputField.border.sqrMagnitude > 0.01f)
            {
                // A theme with a sliced input field sprite replaces the flat field color.
                Image image = field.GetComponent<Image>();
                image.sprite = theme.inputField;
                image.type = Image.Type.Sliced;
                image.color = Color.white;
            }
            TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 5;
            TMP_Text text = Label(field, "0", 14f, TextAlignmentOptions.Center, ink);
            Stretch(text.rectTransform, 0.08f, 0.08f, 0.92f, 0.92f);
            input.textComponent = text;
            input.onEndEdit.AddListener(raw => SetPending(index, raw));
            return input;
        }

        /// <summary>
        /// Retried on every Refresh until a usable UIEquipment is found, since equipmentPrepared is
        /// set only on success. It moves the equipment panel into the paper doll, disables that
        /// panel's own UICancelPanel so escape is handled by the character window, and turns off
        /// layout groups and fitters so the slot positions set by hand are not overridden.
        /// </summary>
        void PrepareEquipment()
        {
            if (equipmentPrepared || owner == null || sheet == null) return;
            // The search includes inactive objects and takes the first UIEquipment found.
            equipmentUI = UnityEngine.Object.FindAnyObjectByType<UIEquipment>(FindObjectsInactive.Include);
            if (equipmentUI == null || equipmentUI.panel == null || equipmentUI.content == null) return;

            equipmentUI.managedByCharacterSheet = true;
            // Equipment visibility starts out matching the character panel's current state.
            equipmentUI.managedPanelVisible = owner.panel.activeSelf;
            equipmentUI.showAvatarPreview = false;
            UICancelPanel equipmentCancel = equipmentUI.panel.GetComponent<UICancelPanel>();
            if (equipmentCancel != null) equipmentCancel.enabled = false;
            RectTransform equipmentRect = equipmentUI.panel.GetComponent<RectTransform>();
            equipmentRect.SetParent(paperDollPanel, false);
            Stretch(equipmentRect, 0.030f, 0.030f, 0.970f, 0.970f);
            Image equipmentImage = equipmentUI.panel.GetComponent<Image>();
            if (equipmentImage != null)
            {
                equipmentImage.color = Color.clear;
                equipmentImage.raycastTarget = false;
            }
            SuppressLegacyEquipmentPresentation();
            foreach (LayoutGroup group in equipmentUI.content.GetComponents<LayoutGroup>()) group.enabled = false;
            foreach (ContentSizeFitter fitter in equipmentUI.content.GetComponents<ContentSizeFitter>()) fitter.enabled = false;

            // Runs after the stats rows exist, because it fills in their tooltip prefabs.
            ConfigureAttributeTooltips();
            equipmentPrepared = true;
        }

        /// <summary>
        /// Hides three named children of the owner panel; names that are not found are skipped.
        /// </summary>
        void SuppressLegacyCharacterInfoPresentation()
        {
            if (owner?.panel == null || sheet == null) return;
            // Retaining the character info subtree as an inert data owner is fine, but its rendered chrome
            // and character rows must disappear; the popup replaces all visible presentation.
            foreach (string name in new[] { "WindowAddon", "PanelStats", "PanelAttributes" })
            {
                Transform child = owner.panel.transform.Find(name);
                if (child != null) child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Walks up from the content to the direct child of the panel that holds it and keeps only
        /// that child active. For panel/Scroll/Viewport/Content the kept child is Scroll; if the
        /// content is itself a direct child, it is the one kept.
        /// </summary>
        void SuppressLegacyEquipmentPresentation()
        {
            // Retain UIEquipment's slot collection; hide its old panel chrome so only CharacterSheet's paper doll owns presentation.
            if (equipmentUI?.panel == null || equipmentUI.content == null) return;
            Transform visibleEquipmentRoot = equipmentUI.content;
            while (visibleEquipmentRoot.parent != null && visibleEquipmentRoot.parent != equipmentUI.panel.transform)
                visibleEquipmentRoot = visibleEquipmentRoot.parent;
            foreach (Transform child in equipmentUI.panel.transform)
                if (child != visibleEquipmentRoot) child.gameObject.SetActive(false);
        }

        /// <summary>
        /// The stat tooltips borrow the tooltip prefab from the equipment slot prefab, so they only
        /// work once PrepareEquipment has found a UIEquipment.
        /// </summary>
        void ConfigureAttributeTooltips()
        {
            if (equipmentUI?.slotPrefab?.tooltip == null) return;
            GameObject tooltipPrefab = equipmentUI.slotPrefab.tooltip.tooltipPrefab;
            for (int i = 0; i < AttributeCount; ++i)
            {
                if (attributeNameTooltips[i] != null) attributeNameTooltips[i].tooltipPrefab = tooltipPrefab;
                if (attributeValueTooltips[i] != null) attributeValueTooltips[i].tooltipPrefab = tooltipPrefab;
            }
            // The derived stats' tips (tracked for relocalisation) show through the same prefab.
            foreach (UIShowToolTip tip in localizedTips) if (tip != null) tip.tooltipPrefab = tooltipPrefab;
        }

        /// <summary>
        /// A slot's index comes from its drag-and-drop object's name: "3" maps to equipment slot 3.
        /// Names that are not numbers, indexes out of range and duplicates (rejected by the
        /// HashSet) are skipped.
        /// </summary>
        void LayoutEquipmentSlots(Player current)
        {
            if (equipmentUI == null || equipmentUI.content == null || !(current.equipment is PlayerEquipment equipment)) return;
            RectTransform rect = equipmentUI.content as RectTransform;
            if (rect == null) return;
            // The content is stretched over the whole equipment panel, so the normalized slot
            // anchors are measured against the paper-doll area.
            Stretch(rect, 0f, 0f, 1f, 1f);
            HashSet<int> laidOut = new HashSet<int>();
            for (int childIndex = 0; childIndex < equipmentUI.content.childCount; ++childIndex)
            {
                RectTransform child = equipmentUI.content.GetChild(childIndex) as RectTransform;
                UIEquipmentSlot slotUI = child != null ? child.GetComponent<UIEquipmentSlot>() : null;
                if (slotUI?.dragAndDropable == null) continue;
                if (!int.TryParse(slotUI.dragAndDropable.name, out int slotIndex) || slotIndex < 0 || slotIndex >= equipment.slotInfo.Length || !laidOut.Add(slotIndex)) continue;

                // Each slot is anchored to a point from its category with zero offset, so its
                // center sits exactly on that point at the size from ResolveSlotSize.
                Vector2 anchor = ResolveSlotAnchor(equipment.slotInfo[slotIndex].requiredCategory);
                child.anchorMin = child.anchorMax = anchor;
                child.pivot = new Vector2(0.5f, 0.5f);
                string category = equipment.slotInfo[slotIndex].requiredCategory;
                child.sizeDelta = ResolveSlotSize(category);
                child.anchoredPosition = Vector2.zero;
                // The category overlay is shown only on secondary slots, where it carries the
                // localized "secondary" text.
                if (slotUI.categoryOverlay != null)
                {
                    bool secondarySlot = SecondaryEquipment.IsSecondarySlot(category);
                    slotUI.categoryOverlay.SetActive(secondarySlot);
                    if (secondarySlot && slotUI.categoryText != null) slotUI.categoryText.text = WTLocalization.Get("item.slot.secondary");
                }
                if (slotUI.image != null)
                {
                    // The icon fills the slot minus a 3 px inset on each side while keeping its
                    // aspect ratio.
                    RectTransform icon = slotUI.image.rectTransform;
                    icon.anchorMin = Vector2.zero;
                    icon.anchorMax = Vector2.one;
                    icon.pivot = new Vector2(0.5f, 0.5f);
                    icon.offsetMin = new Vector2(3f, 3f);
                    icon.offsetMax = new Vector2(-3f, -3f);
                    slotUI.image.preserveAspect = true;
                    // The right-click component is added once per icon, and its equipment index is
                    // updated on every pass.
                    UICharacterSheetEquipmentRightClick rightClick = slotUI.image.GetComponent<UICharacterSheetEquipmentRightClick>();
                    if (rightClick == null) rightClick = slotUI.image.gameObject.AddComponent<UICharacterSheetEquipmentRightClick>();
                    rightClick.equipmentIndex = slotIndex;
                }
                Image slotFrame = child.GetComponent<Image>();
                // The slot's own frame image is cleared and stops taking raycasts; the backing and
                // frame from SlotBackdrop provide the visuals.
                if (slotFrame != null) { slotFrame.color = Color.clear; slotFrame.raycastTarget = false; }
                // Occupied means the slot's item amount is above zero.
                SlotBackdrop(child, equipment.slots[slotIndex].amount > 0);
            }
        }

        /// <summary>
        /// Lookup order: an exact category match, then any category starting with "Weapon" (for
        /// example "WeaponSword" uses the Weapon point), then secondary slots on the Shield point,
        /// else the panel's center.
        /// </summary>
        static Vector2 ResolveSlotAnchor(string category)
        {
            if (SlotAnchors.TryGetValue(category, out Vector2 anchor)) return anchor;
            if (!string.IsNullOrEmpty(category) && category.StartsWith("Weapon", StringComparison.Ordinal))
                return SlotAnchors["Weapon"];
            if (SecondaryEquipment.IsSecondarySlot(category)) return SlotAnchors["Shield"];
            return new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Pixel sizes per category: weapons 54 x 60, and categories not listed, such as Head,
        /// Hands and Feet, get the 46 x 46 default.
        /// </summary>
        static Vector2 ResolveSlotSize(string category)
        {
            // Weapon is intentionally larger and anchored left of the figure so its handle reads as gripped by the character, not floating.
            if (!string.IsNullOrEmpty(category) && category.StartsWith("Weapon", StringComparison.Ordinal))
                return new Vector2(54f, 60f);
            switch (category)
            {
                case "Shoulders": return new Vector2(48f, 48f);
                case "Chest": return new Vector2(58f, 58f);
                case "Legs": return new Vector2(54f, 58f);
                case "Shield":
                case "Secondary": return new Vector2(54f, 54f);
                default: return new Vector2(46f, 46f);
            }
        }

        /// <summary>
        /// Hides an older "CharacterSheetSlotBackdrop" child if one exists. Occupied slots get a
        /// dark, 30% alpha backing and brighter frame lines; empty slots get a clear backing and
        /// slightly dimmer lines.
        /// </summary>
        void SlotBackdrop(RectTransform slot, bool occupied)
        {
            Transform legacy = slot.Find("CharacterSheetSlotBackdrop");
            if (legacy != null) legacy.gameObject.SetActive(false);
            EnsureSlotBacking(slot).color = occupied ? new Color(0.045f, 0.035f, 0.025f, 0.30f) : Color.clear;
            Color corner = occupied ? new Color(0.84f, 0.66f, 0.36f, 0.96f) : new Color(0.76f, 0.58f, 0.31f, 0.92f);
            foreach (Image image in EnsureSlotFrame(slot).GetComponentsInChildren<Image>(true)) image.color = corner;
        }

        /// <summary>
        /// Found by name on later passes, so each slot gets at most one backing. Placing it first
        /// among siblings draws it beneath the icon.
        /// </summary>
        Image EnsureSlotBacking(RectTransform slot)
        {
            Transform existing = slot.Find("CharacterSheetIconBacking");
            if (existing != null) return existing.GetComponent<Image>();
            RectTransform backing = ImagePanel(slot, "CharacterSheetIconBacking", Color.clear, Color.clear, 0f);
            backing.SetAsFirstSibling();
            Stretch(backing, 0f, 0f, 1f, 1f);
            Image image = backing.GetComponent<Image>();
            image.raycastTarget = false;
            // Keep the Unity slot as the single rarity layer. This image only provides a small neutral
            // framed socket so the icon remains centered and readable regardless of its artwork shape.
            return image;
        }

        /// <summary>
        /// Created once per slot and found by name afterwards. As the last sibling, the frame draws
        /// over the icon.
        /// </summary>
        RectTransform EnsureSlotFrame(RectTransform slot)
        {
            Transform existing = slot.Find("CharacterSheetFrame");
            if (existing != null) return existing as RectTransform;
            RectTransform frame = Empty(slot, "CharacterSheetFrame");
            Stretch(frame, 0f, 0f, 1f, 1f);
            frame.SetAsLastSibling();
            // Each line's anchors span one edge and its sizeDelta adds 2 px across that edge; Top,
            // for example, runs the full width, is 2 px tall, and has a top-edge pivot so it sits
            // inside the slot.
            CreateFrameLine(frame, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f), new Vector2(0.5f, 1f));
            CreateFrameLine(frame, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f), new Vector2(0.5f, 0f));
            CreateFrameLine(frame, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f), new Vector2(0f, 0.5f));
            CreateFrameLine(frame, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f), new Vector2(1f, 0.5f));
            return frame;
        }

        void CreateFrameLine(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 pivot)
        {
            RectTransform line = ImagePanel(parent, name, gold, Color.clear, 0f);
            line.anchorMin = anchorMin; line.anchorMax = anchorMax; line.pivot = pivot; line.sizeDelta = size;
            line.anchoredPosition = Vector2.zero;
            line.GetComponent<Image>().raycastTarget = false;
        }

        void ToggleStats()
        {
            statsExpanded = !statsExpanded;
            ApplyStatsVisibility();
        }

        /// <summary>
        /// When expanding, the window widens first and the panel animates in. When collapsing from
        /// open, the panel animates out and the window shrinks only in the completion callback, so
        /// the stats never show cut off. Without an open transition, both steps happen at once.
        /// </summary>
        void ApplyStatsVisibility()
        {
            if (root == null) return;
            if (statsExpanded)
            {
                ApplyStatsLayout(true);
                if (statsTransition != null) statsTransition.ShowAnimated();
                else if (statsPanel != null) statsPanel.gameObject.SetActive(true);
                return;
            }

            if (statsTransition != null && statsTransition.IsOpen)
                statsTransition.HideAnimated(() => ApplyStatsLayout(false));
            else
            {
                if (statsTransition != null) statsTransition.HideImmediate();
                else if (statsPanel != null) statsPanel.gameObject.SetActive(false);
                ApplyStatsLayout(false);
            }
        }

        void ApplyStatsLayout(bool expanded)
        {
            if (root == null) return;
            // Example: expanded gives 770 x 780, collapsed gives 480 x 780.
            root.sizeDelta = new Vector2(expanded ? ExpandedWidth : CollapsedWidth, WindowHeight);

            // Collapsed, the paper doll fills the content; expanded, it takes the left 62% and the
            // stats panel the right 36%, leaving a 2% gap. The stats rect is set either way but is
            // hidden when collapsed.
            if (paperDollPanel != null) Stretch(paperDollPanel, 0f, 0f, expanded ? 0.620f : 1f, 1f);
            if (statsPanel != null) Stretch(statsPanel, 0.640f, 0f, 1f, 1f);

            if (statsToggleText != null) statsToggleText.text = WTLocalization.Get("ui.stats_toggle");
            // The close button and stats toggle shift with the header's width, and the collapsed
            // header text is narrower and left-aligned.
            if (characterClose != null) PlaceClose(characterClose, sheet, expanded ? -34.5f : -22.8f, expanded ? -20.2f : -19.6f);
            if (statsToggleRect != null)
                Stretch(statsToggleRect, expanded ? 0.610f : 0.668f, 0.24f, expanded ? 0.902f : 0.844f, 0.91f);
            if (headerText != null)
            {
                if (expanded)
                {
                    Stretch(headerText.rectTransform, 0.035f, 0.24f, 0.600f, 0.91f);
                    headerText.alignment = TextAlignmentOptions.Center;
                }
                else
                {
                    Stretch(headerText.rectTransform, 0.050f, 0.24f, 0.580f, 0.91f);
                    headerText.alignment = TextAlignmentOptions.MidlineLeft;
                }
            }
            // The first call passes false for each flag and every later call passes true, so only
            // the first pass lets the layout set the window position.
            ApplyPresentationLayout(presentationApplied);
            presentationApplied = true;
            ApplyDistributeLayout(distributeApplied);
            distributeApplied = true;
            ApplyHeaderOverflow();
            KeepCloseButtonsAboveFrame();
        }

        /// <summary>
        /// The collapsed header is narrow (0.050 to 0.580), so long names are cut with an ellipsis
        /// on one line; expanded, the text may overflow.
        /// </summary>
        void ApplyHeaderOverflow()
        {
            if (headerText == null) return;
            if (statsExpanded)
            {
                headerText.overflowMode = TextOverflowModes.Overflow;
            }
            else
            {
                headerText.overflowMode = TextOverflowModes.Ellipsis;
                headerText.textWrappingMode = TextWrappingModes.NoWrap;
            }
        }

        void ApplyPresentationLayout(bool preserveWindowPosition)
        {
            // Both layout passes stop when the applicator is suppressed or no layout is current,
            // and then leave the built positions as they are.
            if (WTUILayoutApplicator.SuppressApply) return;
            if (root == null) return;
            WTUILayout layout = WTUILayoutManager.Current;
            if (layout == null) return;
            string mode = statsExpanded ? "Expanded" : "Collapsed";
            WTUILayoutApplicator.Apply(root, layout, "Character", mode, preserveWindowPosition);
            WTUIPresentationSync.Apply(root, layout, "Character", mode);
        }

        void ApplyDistributeLayout(bool preserveWindowPosition)
        {
            if (WTUILayoutApplicator.SuppressApply) return;
            if (distributionWindow == null) return;
            WTUILayout layout = WTUILayoutManager.Current;
            if (layout == null) return;
            WTUILayoutApplicator.Apply(distributionWindow, layout, "DistributeStats", "Default", preserveWindowPosition);
            WTUIPresentationSync.Apply(distributionWindow, layout, "DistributeStats", "Default");
        }

        /// <summary>
        /// Moving each close button to the last sibling draws it above the other children of its
        /// host.
        /// </summary>
        void KeepCloseButtonsAboveFrame()
        {
            if (characterClose != null) characterClose.transform.SetAsLastSibling();
            if (distributionClose != null) distributionClose.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Reparents the button to the given host and pins its top-right corner to the host's, at
        /// 36 x 36 px. Negative x and y move it left and down from that corner.
        /// </summary>
        void PlaceClose(Button close, RectTransform host, float x, float y)
        {
            RectTransform rect = close.GetComponent<RectTransform>();
            rect.SetParent(host, false);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(36f, 36f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.localScale = Vector3.one;
            rect.SetAsLastSibling();
        }

        /// <summary>
        /// The logical flag is set before showing. If the transition does not report open yet, the
        /// per-frame RefreshCancelHandlers call in LateUpdate registers the escape handler once it
        /// does.
        /// </summary>
        void OpenDistribution()
        {
            if (distributionWindow == null) return;
            distributionLogicalOpen = true;
            if (distributionTransition != null) distributionTransition.ShowAnimated();
            else distributionWindow.gameObject.SetActive(true);
            distributionWindow.SetAsLastSibling();
            RefreshCancelHandlers();
        }

        void CloseDistribution()
        {
            // Pending points are cleared only when the popup was logically open, and ClearPending
            // keeps them while a server reply is awaited.
            if (distributionLogicalOpen) ClearPending();
            distributionLogicalOpen = false;
            if (distributionTransition != null) distributionTransition.HideAnimated();
            else if (distributionWindow != null) distributionWindow.gameObject.SetActive(false);
            RefreshCancelHandlers();
        }

        /// <summary>
        /// Same as CloseDistribution, but without animation; used when the whole window closes or
        /// loses interactability.
        /// </summary>
        void CloseDistributionImmediate()
        {
            if (distributionLogicalOpen) ClearPending();
            distributionLogicalOpen = false;
            if (distributionTransition != null) distributionTransition.HideImmediate();
            else if (distributionWindow != null) distributionWindow.gameObject.SetActive(false);
            RefreshCancelHandlers();
        }

        /// <summary>
        /// The handler is registered only while the owner panel is active in the hierarchy, the
        /// popup is logically open and active, and its transition, if any, reports open; otherwise
        /// it is unregistered.
        /// </summary>
        void RefreshCancelHandlers()
        {
            bool shouldRegister = owner != null && owner.panel != null && owner.panel.activeInHierarchy &&
                distributionLogicalOpen && distributionWindow != null &&
                distributionWindow.gameObject.activeInHierarchy &&
                (distributionTransition == null || distributionTransition.IsOpen);
            if (shouldRegister && !distributionCancelRegistered)
            {
                UICancelRouter.Register(HandleDistributionEscape);
                distributionCancelRegistered = true;
            }
            else if (!shouldRegister && distributionCancelRegistered)
            {
                UICancelRouter.Unregister(HandleDistributionEscape);
                distributionCancelRegistered = false;
            }
        }

        void UnregisterCancelHandlers()
        {
            if (distributionCancelRegistered) UICancelRouter.Unregister(HandleDistributionEscape);
            distributionCancelRegistered = false;
        }

        /// <summary>
        /// Returning true marks the escape as handled here; false leaves it for other handlers.
        /// </summary>
        bool HandleDistributionEscape()
        {
            // The distribution popup is above the sheet; escape closes it without also closing the character
            // panel underneath.
            if (!distributionLogicalOpen || distributionWindow == null || !distributionWindow.gameObject.activeInHierarchy) return false;
            CloseDistribution();
            return true;
        }

        void RefreshValues(Player current)
        {
            // The spendable count read from the strength attribute serves as the pool for all four
            // attributes, both here and in ChangePending and SetPending.
            int points = current.strength.PointsSpendable();
            int pendingTotal = PendingTotal();
            ApplyLocalizedLabels();
            // At level 60 or higher the level reads "60 (MAX)"; below that, just the number.
            string levelText = current.level.current >= 60 ? current.level.current + " (MAX)" : current.level.current.ToString();
            headerText.text = WTLocalization.Get("ui.level_header", current.name, levelText, DisplayClass(current));
            availableText.text = WTLocalization.Get("ui.points_available", points);
            availableText.color = points > 0 ? gold : muted;
            // The points line is hidden completely when no points are available.
            availableText.gameObject.SetActive(points > 0);

            for (int i = 0; i < AttributeCount; ++i)
            {
                PlayerAttribute attr = Attribute(current, i);
                primaryTotals[i].text = attr.totalValue.ToString();
                if (attributeValueTooltips[i] != null)
                    attributeValueTooltips[i].SetText(WTLocalization.Get("ui.attribute_breakdown",
                        WTLocalization.Get(AttributeKeys[i]), attr.totalValue, attr.automaticValue, attr.value, attr.equipmentBonus, attr.totalValue));
                // SetTextWithoutNotify writes the clamped value back without raising the field's
                // events, so SetPending is not called again.
                popupInputs[i].SetTextWithoutNotify(pending[i].ToString());
                // Shows the total after confirmation: total 20 with 3 pending gives "> 23", and
                // nothing shows when no points are pending.
                popupProjected[i].text = pending[i] > 0 ? "> " + (attr.totalValue + pending[i]).ToString() : "";
            }
            distributionAvailableText.text = WTLocalization.Get("ui.available_points", points);
            // Floored at zero: 5 points with 3 pending gives 2.
            distributionRemainingText.text = WTLocalization.Get("ui.remaining", Mathf.Max(0, points - pendingTotal));
            // Confirm needs no reply outstanding, at least one pending point, and a pending total
            // that fits the points available now.
            confirmButton.interactable = !waitingForServer && pendingTotal > 0 && pendingTotal <= points;

            PlayerEquipment eq = (PlayerEquipment)current.equipment;
            float baseInterval = eq.GetEquippedWeaponAttackInterval();
            int gameplayLevel = current.level.current;
            float tempoPercent = EquipmentSecondaryStatEffects.GetTempoRawPercent(eq.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.Tempo), gameplayLevel);
            // The tempo percent from equipment shortens or lengthens the weapon's base attack
            // interval; attack speed is its inverse, so an interval of 0.8 s shows "1.25/s", and a
            // zero interval shows "-".
            float attackInterval = EquipmentSecondaryStatEffects.ApplyTempoToDuration(baseInterval, tempoPercent, 1f);
            // When the first skill is a DamageSkill, its full damage range at the skill's level is
            // shown, as one number if min equals max; otherwise the combat damage value is shown.
            if (current.skills.skills.Count > 0 && current.skills.skills[0].data is DamageSkill ds)
            {
                ds.GetTotalDamageRange(current, current.skills.skills[0].level, out int minimum, out int maximum);
                offenseValues[0].text = minimum == maximum ? minimum.ToString() : minimum + "-" + maximum;
            }
            else
            {
                offenseValues[0].text = current.combat.damage.ToString();
            }
            offenseValues[1].text = attackInterval > 0f ? (1f / attackInterval).ToString("F2") + "/s" : "-";
            eq.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.CriticalChance);
            float skillDamagePercent = EquipmentSecondaryStatEffects.GetSkillDamagePercent(eq.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.SkillDamage), gameplayLevel);
            // Fractions become percentages: a critical chance of 0.125 shows "12.5%". Tempo is
            // shown as a raw one-decimal number without a percent sign.
            offenseValues[2].text = (current.combat.criticalChance * 100f).ToString("F1") + "%";
            offenseValues[3].text = tempoPercent.ToString("F1");
            offenseValues[4].text = (skillDamagePercent * 100f).ToString("F1") + "%";
            defenseValues[0].text = current.combat.defense.ToString();
            defenseValues[1].text = (current.combat.armorDamageReduction * 100f).ToString("F0") + "%";
            defenseValues[2].text = (current.combat.blockChance * 100f).ToString("F0") + "%";
            float resolveReduction = EquipmentSecondaryStatEffects.GetEquippedResolvePvpReduction(eq); defenseValues[3].text = (resolveReduction * 100f).ToString("F1") + "%";
            // Health regen is shown as it stands, while mana uses the effective recovery rate with
            // one decimal.
            resourceValues[0].text = current.health.max.ToString(); resourceValues[1].text = current.health.recoveryRate.ToString();
            resourceValues[2].text = current.mana.max.ToString(); resourceValues[3].text = current.mana.effectiveRecoveryRate.ToString("F1");
            float willpower = eq.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.Willpower), recovery = eq.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.Recovery);
            float willpowerPotency = EquipmentSecondaryStatEffects.GetWillpowerPotionPotency(willpower, gameplayLevel);
            float recoveryPotency = EquipmentSecondaryStatEffects.GetRecoveryPotionPotency(recovery, gameplayLevel);
            // Willpower and recovery appear as potion potency bonuses: a potency of 0.05 shows
            // "+5.0% potions".
            resourceValues[4].text = "+" + (willpowerPotency * 100f).ToString("F1") + "% potions";
            resourceValues[5].text = "+" + (recoveryPotency * 100f).ToString("F1") + "% potions";
            resourceValues[6].text = current.speed.ToString("F1");
        }

        /// <summary>
        /// Uses the raw class name when the base class is Unknown, and appends the specialization
        /// after an em dash when one is set.
        /// </summary>
        static string DisplayClass(Player p)
        {
            string baseName = p.baseClass == PlayerBaseClass.Unknown ? p.className : PlayerGameplayIdentity.DisplayName(p.baseClass);
            return p.specialization == SpecializationId.None ? baseName : baseName + " — " + PlayerSpecializationCatalog.DisplayName(p.specialization);
        }

        static int MainIndex(Player p)
        {
            SpecializationAttributePreset template = p.specialization == SpecializationId.None ? PlayerSpecializationCatalog.GetBaseTemplate(p.baseClass) : PlayerSpecializationCatalog.GetTemplate(p.specialization);
            int best = 0, value = template.Get(PrimaryAttributeType.Strength);
            for (int i = 1; i < 4; ++i) if (template.Get((PrimaryAttributeType)i) > value) { value = template.Get((PrimaryAttributeType)i); best = i; }
            return best;
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 returns vitality, matching the order of AttributeNames.
        /// </summary>
        static PlayerAttribute Attribute(Player p, int index)
        {
            switch (index) { case 0: return p.strength; case 1: return p.agility; case 2: return p.intelligence; default: return p.vitality; }
        }

        /// <summary>
        /// The cap for one attribute is the spendable points minus what the others already hold.
        /// Spendable 10 with pending {3, 2, 0, 0} and index 1: the others hold 3, the cap is 7, and
        /// 2 + 1 = 3 stays. Minus at 0 stays at 0.
        /// </summary>
        void ChangePending(int index, int delta)
        {
            if (player == null || waitingForServer) return;
            int available = Mathf.Max(0, player.strength.PointsSpendable() - (PendingTotal() - pending[index]));
            pending[index] = Mathf.Clamp(pending[index] + delta, 0, available);
        }

        /// <summary>
        /// Unparseable text counts as 0, and the result is clamped by the same cap as
        /// ChangePending: typing 50 with a cap of 7 stores 7, and a negative entry stores 0.
        /// </summary>
        void SetPending(int index, string raw)
        {
            if (player == null || waitingForServer) return;
            if (!int.TryParse(raw, out int parsed)) parsed = 0;
            int available = Mathf.Max(0, player.strength.PointsSpendable() - (PendingTotal() - pending[index]));
            pending[index] = Mathf.Clamp(parsed, 0, available);
        }

        int PendingTotal()
        {
            int total = 0;
            for (int i = 0; i < AttributeCount; ++i) total += pending[i];
            return total;
        }

        /// <summary>
        /// Sends all four counts in index order and keeps them until the result arrives; the
        /// outcome line shows a confirming message meanwhile.
        /// </summary>
        void ApplyPending()
        {
            if (player == null || waitingForServer || PendingTotal() <= 0) return;
            waitingForServer = true;
            distributionOutcomeText.text = WTLocalization.Get("ui.confirming");
            player.CmdAllocateAttributes(pending[0], pending[1], pending[2], pending[3]);
        }

        /// <summary>
        /// Ignored while waiting for the server, so the values being sent stay shown until the
        /// reply.
        /// </summary>
        void ClearPending()
        {
            if (waitingForServer) return;
            Array.Clear(pending, 0, pending.Length);
            if (distributionOutcomeText != null) distributionOutcomeText.text = "";
        }

        /// <summary>
        /// Unlocks editing either way. Pending points are cleared only on acceptance, so after a
        /// rejection they stay for adjustment, and the server's message is shown in both cases.
        /// </summary>
        void OnAllocationResult(bool accepted, string message)
        {
            waitingForServer = false;
            if (accepted) Array.Clear(pending, 0, pending.Length);
            distributionOutcomeText.text = message;
        }

        /// <summary>
        /// The popup closes without animation so only the root animates out. Equipment stays
        /// visible only while a UI drag is in progress.
        /// </summary>
        void CloseAll()
        {
            CloseDistributionImmediate();
            if (equipmentUI != null)
            {
                // Do not sever equipment drag/drop while a drag is still active during the close animation.
                equipmentUI.managedPanelVisible = UIUtils.IsUIDragActive;
            }
            EnsureRootTransition();
            if (rootTransition != null) rootTransition.HideAnimated();
            else if (owner != null && owner.panel != null) owner.panel.SetActive(false);
            RefreshCancelHandlers();
        }

        Sprite LoadPaperDoll()
        {
            // Loads the figure from Resources and makes a sprite from the whole texture with a
            // centered pivot at 100 pixels per unit; returns null when the texture is missing.
            Texture2D texture = Resources.Load<Texture2D>("PaperDoll/PaperDollClothedAlpha");
            return texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
        }

        /// <summary>
        /// A bare RectTransform object; parenting with worldPositionStays false keeps its local
        /// values relative to the new parent.
        /// </summary>
        RectTransform Empty(Transform parent, string name)
        {
            GameObject g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            return g.GetComponent<RectTransform>();
        }

        /// <summary>
        /// An outline is added only when its width and alpha are both above zero; the (w, -w)
        /// distance offsets it right and down.
        /// </summary>
        RectTransform ImagePanel(Transform parent, string name, Color color, Color outline, float outlineWidth)
        {
            GameObject g = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            g.transform.SetParent(parent, false);
            g.GetComponent<Image>().color = color;
            if (outlineWidth > 0f && outline.a > 0f)
            {
                Outline o = g.AddComponent<Outline>();
                o.effectColor = outline;
                o.effectDistance = new Vector2(outlineWidth, -outlineWidth);
            }
            return g.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Registers the label for later relocalization and sets its text now; entries are never
        /// removed, and destroyed ones are skipped in ApplyLocalizedLabels.
        /// </summary>
        TMP_Text Track(TMP_Text text, string key)
        {
            localizedLabels.Add(text); localizedKeys.Add(key); text.text = WTLocalization.Get(key); return text;
        }

        void TrackTip(UIShowToolTip tip, string key)
        {
            localizedTips.Add(tip); localizedTipKeys.Add(key); tip.text = WTLocalization.Get(key);
        }

        /// <summary>
        /// Destroyed labels and tips compare equal to null and are skipped, so the lists can keep
        /// stale entries.
        /// </summary>
        void ApplyLocalizedLabels()
        {
            for (int i = 0; i < localizedLabels.Count; ++i)
                if (localizedLabels[i] != null) localizedLabels[i].text = WTLocalization.Get(localizedKeys[i]);
            for (int i = 0; i < localizedTips.Count; ++i)
                if (localizedTips[i] != null) localizedTips[i].text = WTLocalization.Get(localizedTipKeys[i]);
        }

        /// <summary>
        /// Labels default to one line with no wrap, overflow allowed and no raycast; callers enable
        /// raycasts where tooltips need them.
        /// </summary>
        TMP_Text Label(Transform parent, string value, float size, TextAlignmentOptions alignment, Color color)
        {
            GameObject g = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            g.transform.SetParent(parent, false);
            TextMeshProUGUI text = g.GetComponent<TextMeshProUGUI>();
            text.text = value; text.fontSize = size; text.alignment = alignment; text.color = color;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            // Track the text so retained/visible popups refresh immediately when themes or glyphs change.
            WTUITextRole role = WTUITextRole.Primary;
            // The role follows the color passed in: gold gives Secondary, muted gives Muted,
            // positive gives Positive, and any other color gives Primary.
            if (color == gold) role = WTUITextRole.Secondary;
            else if (color == muted) role = WTUITextRole.Muted;
            else if (color == positive) role = WTUITextRole.Positive;
            g.AddComponent<WTUIText>().SetRole(role);
            return text;
        }

        /// <summary>
        /// The tint multiplies the button image: 1.12 brightens it on highlight and 0.72 darkens it
        /// when pressed. The label uses ink, and the WTUIButton chrome gets its icon, variant and
        /// opensPanel flag.
        /// </summary>
        Button TextButton(Transform parent, string name, string label, Color color, Color outline, Action action, float fontSize, WTUIButtonVariant variant = WTUIButtonVariant.Secondary, WTUIButtonIcon icon = WTUIButtonIcon.None, bool opensPanel = false)
        {
            RectTransform rect = ImagePanel(parent, name, color, outline, 1f);
            Button button = rect.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
            colors.pressedColor = new Color(0.72f, 0.72f, 0.72f, 1f);
            button.colors = colors;
            button.onClick.AddListener(() => action());
            TMP_Text text = Label(rect, label, fontSize, TextAlignmentOptions.Center, ink);
            Stretch(text.rectTransform, 0.08f, 0.12f, 0.92f, 0.88f);
            WTUIButton chrome = rect.gameObject.AddComponent<WTUIButton>();
            chrome.icon = icon;
            chrome.opensPanel = opensPanel;
            chrome.SetVariant(variant);
            return button;
        }

        /// <summary>
        /// Reuses an existing WTUIElementId, so tagging the same object again overwrites its id.
        /// </summary>
        static void Tag(Component component, string id)
        {
            WTUIElementId tag = component.GetComponent<WTUIElementId>();
            if (tag == null) tag = component.gameObject.AddComponent<WTUIElementId>();
            tag.id = id;
        }

        /// <summary>
        /// Anchors are fractions of the parent, and zero offsets make the rect fill exactly that
        /// box; (0, 0, 1, 1) fills the parent.
        /// </summary>
        static void Stretch(RectTransform rect, float x0, float y0, float x1, float y1)
        {
            rect.anchorMin = new Vector2(x0, y0); rect.anchorMax = new Vector2(x1, y1);
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        }
    }
}
