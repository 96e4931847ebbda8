/*
 * Builds and runs an in-game options window made entirely in code. Create makes a hidden root
 * under a canvas, and Build lays out the window: a draggable title bar with a search field, a
 * bottom bar, a sidebar of page buttons, and a scrolling main area. The main area holds one root
 * per simple page plus a host for panels borrowed from other windows. Show is the one switch
 * between pages: it toggles the page roots, lends the tool host to the keybinding, macro, action
 * bar or unit frame panels, reapplies the search filter and recolors the sidebar. The current page
 * and the search query are the state that Show, OnSearch, Back, ApplyDefaults and HandleEscape
 * share. The window is refit whenever the canvas changes size, and its position is kept in
 * PlayerPrefs as fractions of the canvas size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    public sealed class WTOptionsWindow : MonoBehaviour
    {
        /// <summary>
        /// Prefix of the two PlayerPrefs keys ("x" and "y" are appended) that hold the window
        /// position as fractions of the canvas width and height, not as raw units.
        /// </summary>
        private const string PositionKey = "WT_WindowPos_Options";
        /// <summary>
        /// Insets, in canvas units, between the window root and the Inner container that holds
        /// every control; Build applies left and bottom as offsetMin and the negated right and top
        /// as offsetMax.
        /// </summary>
        private const float FrameLeft = 86f;
        private const float FrameRight = 86f;
        private const float FrameTop = 96f;
        private const float FrameBottom = 72f;

        /// <summary>
        /// Owning shell: supplies the setting toggles and their labels and the language dropdown,
        /// and is the menu that Escape and Back can reopen.
        /// </summary>
        private WTEscShell shell;
        private RectTransform canvas;
        /// <summary>
        /// Canvas size used by the last Fit; LateUpdate compares against it to notice a resize.
        /// </summary>
        private Vector2 lastCanvasSize;
        /// <summary>
        /// Set by Open; ReturnFromOptions reopens the shell menu only when this is true, while
        /// HandleEscape reopens it regardless.
        /// </summary>
        private bool returnToMenu;
        /// <summary>
        /// Page currently shown; only Show writes it, and RefreshNav, OnSearch, Back, ApplyDefaults
        /// and HandleEscape read it.
        /// </summary>
        private WTOptionsPage page;
        /// <summary>
        /// Current search text; OnSearch replaces null with an empty string, so the filter code can
        /// pass it on without a null check.
        /// </summary>
        private string query = "";
        private InputField search;
        private Text title;
        private Text categoryTitle;
        private ScrollRect scroll;
        private RectTransform scrollContent;
        private GameObject generalPage;
        private GameObject displayPage;
        private GameObject controlsPage;
        private GameObject audioPage;
        private GameObject languagePage;
        private GameObject hostPage;
        /// <summary>
        /// Container that PresentTool fills with panels from other windows; it is emptied on each
        /// tool page switch except for the unavailable text.
        /// </summary>
        private RectTransform toolHost;
        private Text unavailable;
        private Button defaultsButton;
        /// <summary>
        /// Vertical list rebuilt by RefreshIgnoredList; it stays null until Build creates it, and
        /// the refresh returns early while it is null.
        /// </summary>
        private RectTransform ignoredHost;

        /// <summary>
        /// One entry per page button in the sidebar, in the order AddNav created them; group
        /// headings are not added.
        /// </summary>
        private readonly List<NavItem> navItems = new List<NavItem>();
        /// <summary>
        /// shell and canvas are assigned before Build because Build reads the shell for the General
        /// and Display pages and Fit reads the canvas size.
        /// </summary>
        public static GameObject Create(WTEscShell owner, RectTransform canvasRect)
        {
            // The component is added while the object is active, so its OnEnable runs here before
            // shell and canvas are set; RefreshIgnoredList returns at once because ignoredHost is
            // still null.
            GameObject root = new GameObject("Options", typeof(RectTransform), typeof(Image),
                typeof(WTOptionsWindow)) { layer = canvasRect.gameObject.layer };
            RectTransform rect = root.GetComponent<RectTransform>();
            rect.SetParent(canvasRect, false);
            // Centered anchors and pivot make anchoredPosition an offset from the canvas center,
            // which is what the saved position fractions are relative to.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);

            WTOptionsWindow window = root.GetComponent<WTOptionsWindow>();
            window.shell = owner;
            window.canvas = canvasRect;
            window.Build(rect);
            // Deactivating runs OnDisable, which undoes the registration and subscription made by
            // the early OnEnable; the window then stays hidden until Open.
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Sizes and places the window before it becomes visible, resets the search, lands on
        /// General, then activates it (which runs OnEnable) and puts it above its siblings so it
        /// draws and receives clicks on top.
        /// </summary>
        public void Open(bool returnToGameMenu = false)
        {
            Fit(transform as RectTransform);
            RestorePosition();
            returnToMenu = returnToGameMenu;
            query = "";
            // Clearing without notify keeps OnSearch from firing, which would otherwise run a
            // second Show through the search path.
            if (search != null) search.SetTextWithoutNotify("");
            Show(WTOptionsPage.General);
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Forcing the canvas and this layout to rebuild now gives the newly shown page its
            // sizes on the first frame instead of after the next layout pass.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        /// <summary>
        /// The ignored list is refreshed on enable because the event subscription is removed while
        /// the window is disabled, so changes made while it was hidden were missed.
        /// </summary>
        private void OnEnable()
        {
            UICancelRouter.Register(HandleEscape);
            PlayerChat.IgnoredPlayersChanged += RefreshIgnoredList;
            RefreshIgnoredList();
        }

        /// <summary>
        /// Calls ReleaseHost on both windows whose panels PresentTool can place into toolHost.
        /// </summary>
        private void OnDisable()
        {
            PlayerChat.IgnoredPlayersChanged -= RefreshIgnoredList;
            UICancelRouter.Unregister(HandleEscape);
            WTKeybindingsWindow.ReleaseHost();
            WTMacroWindow.ReleaseHost();
        }

        /// <summary>
        /// Returns false only while the window is inactive; otherwise it handles Escape itself.
        /// DecideEscape chooses from the page and whether a text field has focus: ClearFocus only
        /// deselects the field and keeps the window open, while any other result hides the window
        /// and reopens the shell menu.
        /// </summary>
        private bool HandleEscape()
        {
            if (!isActiveAndEnabled) return false;
            bool inputFocused = InputFocused();
            if (WTOptionsPages.DecideEscape(page, inputFocused) ==
                WTOptionsEscape.ClearFocus)
            {
                if (EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(null);
                return true;
            }
            gameObject.SetActive(false);
            if (shell != null) shell.OpenMenu();
            return true;
        }

        /// <summary>
        /// True when the selected UI object is an InputField or sits under one, found through
        /// GetComponentInParent; false when there is no event system or nothing is selected.
        /// </summary>
        private static bool InputFocused()
        {
            EventSystem events = EventSystem.current;
            if (events == null || events.currentSelectedGameObject == null) return false;
            return events.currentSelectedGameObject.GetComponent<InputField>() != null ||
                events.currentSelectedGameObject.GetComponentInParent<InputField>() != null;
        }

        /// <summary>
        /// Creates the whole hierarchy once. Fit runs first so the root has a size before children
        /// anchor to it. With a 640-unit tall window, Inner is 640 - 72 - 96 = 472 tall and Body is
        /// 472 - 52 - 50 = 370, which leaves a gap between Body and the 46-unit top bar and the
        /// 48-unit bottom bar.
        /// </summary>
        private void Build(RectTransform rect)
        {
            Fit(rect);
            Image background = GetComponent<Image>();
            background.color = new Color(0.07f, 0.055f, 0.08f, 0.96f);
            background.raycastTarget = true;
            // With no current theme or no frame sprite, the decorative frame is skipped and only
            // the background image shows.
            Sprite decorativeFrame = WTUIThemeManager.Current != null
                ? WTUIThemeManager.Current.windowFrame : null;
            if (decorativeFrame != null)
            {
                GameObject frame = new GameObject("Frame", typeof(RectTransform), typeof(Image))
                {
                    layer = gameObject.layer,
                };
                RectTransform frameRect = frame.GetComponent<RectTransform>();
                frameRect.SetParent(rect, false);
                frameRect.anchorMin = Vector2.zero;
                frameRect.anchorMax = Vector2.one;
                // The frame extends 12 units past every edge of the root; raycastTarget is off so
                // it does not take clicks meant for the window.
                frameRect.offsetMin = new Vector2(-12f, -12f);
                frameRect.offsetMax = new Vector2(12f, 12f);
                Image frameImage = frame.GetComponent<Image>();
                frameImage.sprite = decorativeFrame;
                frameImage.type = Image.Type.Sliced;
                frameImage.color = Color.white;
                frameImage.raycastTarget = false;
                frameImage.pixelsPerUnitMultiplier = 1f;
            }

            RectTransform inner = Child(rect, "Inner");
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            inner.offsetMin = new Vector2(FrameLeft, FrameBottom);
            inner.offsetMax = new Vector2(-FrameRight, -FrameTop);

            RectTransform top = Band(inner, "Top", 1f, 46f, true);
            Image topImage = top.gameObject.AddComponent<Image>();
            topImage.color = new Color(0.05f, 0.04f, 0.07f, 0.94f);
            topImage.raycastTarget = true;
            // The drag component on the top bar gets this window; MoveTo and SavePosition further
            // down are the internal members it can reach.
            WTOptionsTitleDrag dragRegion = top.gameObject.AddComponent<WTOptionsTitleDrag>();
            dragRegion.window = this;
            title = Text(top, "Title", "ui.options", 22, TextAnchor.MiddleLeft, Ink());
            Text titleText = title;
            Stretch(titleText.rectTransform, 16f, 120f);

            // The search field sits 88 units in from the right edge, which leaves room for the
            // 72-unit close button placed 8 units from that edge.
            search = SearchField(top);
            RectTransform topClose = SmallButton(top, "Top Close", "ui.close", CloseOptions).GetComponent<RectTransform>();
            topClose.anchorMin = topClose.anchorMax = new Vector2(1f, 0.5f);
            topClose.pivot = new Vector2(1f, 0.5f);
            topClose.anchoredPosition = new Vector2(-8f, 0f);
            topClose.sizeDelta = new Vector2(72f, 28f);
            RectTransform bottomBar = Band(inner, "Bottom", 0f, 48f, false);
            Image bottom = bottomBar.gameObject.AddComponent<Image>();
            bottom.color = new Color(0.05f, 0.04f, 0.07f, 0.94f);
            PlaceLeft(SmallButton(bottom.rectTransform, "Back", "ui.back", Back), 8f, 110f, 30f);
            // Kept in a field so Show can hide it on every page other than Display and
            // Keybindings, the only two that ApplyDefaults acts on.
            defaultsButton = SmallButton(bottom.rectTransform, "Defaults", "ui.defaults", ApplyDefaults);
            RectTransform defaults = defaultsButton.GetComponent<RectTransform>();
            defaults.anchorMin = defaults.anchorMax = new Vector2(0.5f, 0.5f);
            defaults.sizeDelta = new Vector2(140f, 30f);
            RectTransform bottomClose = SmallButton(bottom.rectTransform, "Bottom Close", "ui.close", CloseOptions).GetComponent<RectTransform>();
            bottomClose.anchorMin = bottomClose.anchorMax = new Vector2(1f, 0.5f);
            bottomClose.pivot = new Vector2(1f, 0.5f);
            bottomClose.anchoredPosition = new Vector2(-8f, 0f);
            bottomClose.sizeDelta = new Vector2(110f, 30f);

            RectTransform body = Child(inner, "Body");
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = new Vector2(0f, 52f);
            body.offsetMax = new Vector2(0f, -50f);
            RectTransform sidebar = Child(body, "Sidebar");
            // The sidebar takes the left 24% of Body and Main starts at the same 0.24 anchor, so
            // the two never overlap.
            sidebar.anchorMin = Vector2.zero; sidebar.anchorMax = new Vector2(0.24f, 1f);
            sidebar.offsetMin = new Vector2(8f, 8f); sidebar.offsetMax = new Vector2(-6f, -8f);
            sidebar.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.03f, 0.06f, 0.94f);
            BuildSidebar(sidebar);

            RectTransform main = Child(body, "Main");
            main.anchorMin = new Vector2(0.24f, 0f); main.anchorMax = Vector2.one;
            main.offsetMin = new Vector2(8f, 8f); main.offsetMax = new Vector2(-8f, -8f);
            // Starts with the General key; Show later swaps the key through the WTLocalizedText
            // that Text() attaches.
            Text category = Text(main, "Category", "ui.options_general", 20, TextAnchor.MiddleLeft, Gold());
            RectTransform categoryRect = category.rectTransform;
            categoryRect.anchorMin = new Vector2(0f, 1f);
            categoryRect.anchorMax = new Vector2(1f, 1f);
            categoryRect.pivot = new Vector2(0f, 1f);
            categoryRect.anchoredPosition = new Vector2(8f, -4f);
            categoryRect.sizeDelta = new Vector2(-16f, 32f);
            categoryTitle = category;

            // Mask, ScrollRect and the image share one object; Mask needs a graphic for its shape,
            // and showMaskGraphic off keeps that near-transparent image from drawing. The viewport
            // stops 40 units short of the top, below the 32-unit category title.
            GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform),
                typeof(Image), typeof(Mask), typeof(ScrollRect))
            { layer = gameObject.layer };
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(main, false);
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(0f, 0f); viewport.offsetMax = new Vector2(0f, -40f);
            viewportObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            viewportObject.GetComponent<Mask>().showMaskGraphic = false;
            scroll = viewportObject.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            scroll.viewport = viewport;

            // Content is anchored to the top edge with its pivot at the top, so the
            // ContentSizeFitter grows it downward. Its VerticalLayoutGroup stacks the page roots,
            // and because layout groups skip inactive children, only the shown page takes space.
            GameObject contentObject = new GameObject("Content", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter))
            { layer = gameObject.layer };
            scrollContent = contentObject.GetComponent<RectTransform>();
            scrollContent.SetParent(viewport, false);
            scrollContent.anchorMin = new Vector2(0f, 1f);
            scrollContent.anchorMax = new Vector2(1f, 1f);
            scrollContent.pivot = new Vector2(0.5f, 1f);
            scrollContent.sizeDelta = new Vector2(0f, 0f);
            VerticalLayoutGroup contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
            contentLayout.padding = new RectOffset(10, 10, 6, 12);
            contentLayout.spacing = 8f;
            contentLayout.childAlignment = TextAnchor.UpperLeft;
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;
            contentObject.GetComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = scrollContent;

            // Every page root is parented to scrollContent, and the order of the Heading and row
            // calls under it is the display order.
            generalPage = PageRoot("General");
            Heading(generalPage.transform, "ui.options_gameplay");
            // The Text returned by each row is handed to the shell through its Attach methods,
            // which keep the label objects built here.
            shell.AttachTechnicalLabel(ToggleRow(generalPage.transform, "ui.technical_messages", shell.TechnicalEnabled, shell.ToggleTechnical));
            Heading(generalPage.transform, "ui.exit_game");
            Button exitGame = WideButton(generalPage.transform, "ui.exit_game", shell.ExitGame);
            exitGame.GetComponent<Image>().color = new Color(0.42f, 0.14f, 0.12f, 0.95f);
            shell.AttachExitLabel(exitGame.GetComponentInChildren<Text>());

            displayPage = PageRoot("Display");
            Heading(displayPage.transform, "ui.interface");
            // CycleRow builds a button with no localization key, so its Text is handed to the
            // shell and to WTEnemyNameplates.
            shell.AttachOverheadLabel(CycleRow(displayPage.transform, shell.ToggleOverhead));
            WTEnemyNameplates.AttachLabel(CycleRow(displayPage.transform, WTEnemyNameplates.Cycle));
            shell.AttachVisualLabel(ToggleRow(displayPage.transform, "ui.visual_effects", shell.VisualEnabled, shell.ToggleVisual));
            ChatScaleRow(displayPage.transform);
            Heading(displayPage.transform, "ui.ignored_players");
            // The ignored list lives inside the Display page, so it is shown, hidden and
            // search-filtered together with that page.
            ignoredHost = Child(displayPage.transform as RectTransform, "Ignored Players");
            VerticalLayoutGroup ignoredLayout = ignoredHost.gameObject.AddComponent<VerticalLayoutGroup>();
            ignoredLayout.spacing = 4f;
            ignoredLayout.childControlWidth = true;
            ignoredLayout.childControlHeight = true;
            ignoredLayout.childForceExpandWidth = true;
            ignoredLayout.childForceExpandHeight = false;
            ignoredHost.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            // The LayoutElement added here is the one RefreshIgnoredList sets the preferred height
            // on.
            ignoredHost.gameObject.AddComponent<LayoutElement>();
            RefreshIgnoredList();
            // These buttons lead to tool pages, which PresentTool fills instead of a page root.
            WideButton(displayPage.transform, "ui.action_bars", () => Show(WTOptionsPage.ActionBars));
            WideButton(displayPage.transform, "ui.unit_frames", () => Show(WTOptionsPage.UnitFrames));

            controlsPage = PageRoot("Controls");
            Heading(controlsPage.transform, "ui.options_controls");
            WideButton(controlsPage.transform, "ui.keybindings", () => Show(WTOptionsPage.Keybindings));
            WideButton(controlsPage.transform, "ui.macros", () => Show(WTOptionsPage.Macros));

            audioPage = PageRoot("Audio");
            Heading(audioPage.transform, "ui.options_audio");
            SliderRow(audioPage.transform, "ui.master_volume", WTAlphaAudioMix.Master, WTAlphaAudioMix.SetMaster);
            // Besides saving the level, the music slider calls ApplySavedVolume.
            SliderRow(audioPage.transform, "ui.music_volume", WTAlphaAudioMix.Music, value =>
            {
                WTAlphaAudioMix.SetMusic(value);
                WTAlphaBackgroundMusic.ApplySavedVolume();
            });
            SliderRow(audioPage.transform, "ui.effects_volume", WTAlphaAudioMix.Effects, WTAlphaAudioMix.SetEffects);

            languagePage = PageRoot("Language");
            Heading(languagePage.transform, "ui.language");
            // The label takes the left half of the row and leaves the rest of the row for the
            // dropdown the shell creates.
            RectTransform languageRow = Row(languagePage.transform, 36f);
            Text languageLabel = Text(languageRow, "Label", "ui.language", 15, TextAnchor.MiddleLeft, Ink());
            languageLabel.rectTransform.anchorMin = Vector2.zero;
            languageLabel.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            languageLabel.rectTransform.offsetMin = new Vector2(8f, 0f);
            languageLabel.rectTransform.offsetMax = Vector2.zero;
            shell.CreateLanguageDropdown(languageRow);

            // The host page has no heading. Its LayoutElement reserves 480 to 520 units of height
            // in the scroll content for panels placed into toolHost.
            hostPage = PageRoot("Host");
            RectTransform host = Child(hostPage.GetComponent<RectTransform>(), "Tool Host");
            host.anchorMin = Vector2.zero; host.anchorMax = Vector2.one;
            host.offsetMin = Vector2.zero; host.offsetMax = Vector2.zero;
            LayoutElement hostLayout = host.gameObject.AddComponent<LayoutElement>();
            hostLayout.minHeight = 480f;
            hostLayout.preferredHeight = 520f;
            toolHost = host;
            // The unavailable text stays a child of toolHost at all times; PresentTool skips it
            // when clearing the host and turns it on only when no panel was placed.
            unavailable = Text(host, "Unavailable", "ui.options_unavailable", 15, TextAnchor.UpperLeft, Muted());
            Stretch(unavailable.rectTransform, 8f, 8f);
            unavailable.gameObject.SetActive(false);
        }

        /// <summary>
        /// Call order is sidebar order: entries with a key and no page become gold group headings,
        /// entries with a page become buttons, and nested buttons get a 22-unit indent instead of
        /// 10.
        /// </summary>
        private void BuildSidebar(RectTransform sidebar)
        {
            VerticalLayoutGroup layout = sidebar.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 10, 10);
            layout.spacing = 3f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            AddNav(sidebar, "ui.options_gameplay", null, false);
            AddNav(sidebar, null, WTOptionsPage.General, false);
            AddNav(sidebar, "ui.interface", null, false);
            AddNav(sidebar, null, WTOptionsPage.Display, true);
            AddNav(sidebar, null, WTOptionsPage.ActionBars, true);
            AddNav(sidebar, null, WTOptionsPage.UnitFrames, true);
            AddNav(sidebar, "ui.options_controls", null, false);
            AddNav(sidebar, null, WTOptionsPage.Controls, true);
            AddNav(sidebar, null, WTOptionsPage.Keybindings, true);
            AddNav(sidebar, null, WTOptionsPage.Macros, true);
            AddNav(sidebar, "ui.options_audio", null, false);
            AddNav(sidebar, null, WTOptionsPage.Audio, true);
            AddNav(sidebar, "ui.language", null, false);
            AddNav(sidebar, null, WTOptionsPage.Language, true);
        }

        /// <summary>
        /// A non-null groupKey makes a heading only and returns before pageValue is read, so
        /// headings never enter navItems. Without a groupKey, pageValue must have a value, or
        /// .Value throws InvalidOperationException.
        /// </summary>
        private void AddNav(RectTransform sidebar, string groupKey, WTOptionsPage? pageValue, bool nested)
        {
            if (groupKey != null)
            {
                Text group = Text(sidebar, groupKey, groupKey, 13, TextAnchor.MiddleLeft, Gold());
                group.fontStyle = FontStyle.Bold;
                LayoutElement element = group.gameObject.AddComponent<LayoutElement>();
                element.minHeight = 26f; element.preferredHeight = 26f;
                return;
            }
            // Copying to a local gives each click lambda its own page value.
            WTOptionsPage itemPage = pageValue.Value;
            string key = LabelKey(itemPage);
            GameObject buttonObject = new GameObject(key, typeof(RectTransform), typeof(Image),
                typeof(Button), typeof(LayoutElement))
            { layer = gameObject.layer };
            buttonObject.transform.SetParent(sidebar, false);
            LayoutElement nav = buttonObject.GetComponent<LayoutElement>();
            nav.minHeight = nav.preferredHeight = 28f;
            Image image = buttonObject.GetComponent<Image>();
            // Transparent by default; RefreshNav paints the button of the current page.
            image.color = new Color(0f, 0f, 0f, 0f);
            Button navButton = buttonObject.GetComponent<Button>();
            ColorBlock colors = navButton.colors;
            colors.normalColor = Color.white;
            // Button tints multiply the image color that RefreshNav sets; a channel above 1
            // brightens that color on hover.
            colors.highlightedColor = new Color(1.4f, 1.2f, 0.85f, 1f);
            colors.pressedColor = new Color(0.75f, 0.7f, 0.6f, 1f);
            colors.fadeDuration = 0.08f;
            navButton.colors = colors;
            navButton.onClick.AddListener(() => Show(itemPage));
            Text label = Text(buttonObject.transform, "Label", key, 14, TextAnchor.MiddleLeft, Ink());
            Stretch(label.rectTransform, nested ? 22f : 10f, 6f);
            navItems.Add(new NavItem { page = itemPage, button = navButton, image = image });
        }

        /// <summary>
        /// Sets page first, because RefreshNav, the filter and the Defaults visibility read it.
        /// Only one simple root can be active, and the four tool pages share hostPage.
        /// ApplySearchFilter has to follow the SetActive calls because SetPageVisible skips
        /// inactive roots. For example, Show(Keybindings) turns off all five simple roots, turns on
        /// hostPage, moves the keybinding panel in, marks Keybindings in the sidebar, sets the
        /// title key "ui.keybindings" and shows Defaults.
        /// </summary>
        private void Show(WTOptionsPage next)
        {
            page = next;
            generalPage.SetActive(next == WTOptionsPage.General);
            displayPage.SetActive(next == WTOptionsPage.Display);
            controlsPage.SetActive(next == WTOptionsPage.Controls);
            audioPage.SetActive(next == WTOptionsPage.Audio);
            languagePage.SetActive(next == WTOptionsPage.Language);
            bool tool = next == WTOptionsPage.ActionBars || next == WTOptionsPage.UnitFrames ||
                next == WTOptionsPage.Keybindings || next == WTOptionsPage.Macros;
            hostPage.SetActive(tool);
            if (tool) PresentTool(next);
            ApplySearchFilter();
            RefreshNav();
            // categoryTitle always has a WTLocalizedText, since Text() adds one for the non-empty
            // key Build gave it.
            categoryTitle.GetComponent<WTLocalizedText>().SetKey(LabelKey(next));
            defaultsButton.gameObject.SetActive(next == WTOptionsPage.Display || next == WTOptionsPage.Keybindings);
            // A normalized vertical position of 1 is the top, so every page change starts scrolled
            // to the top.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            shell.RefreshOptionLabels();
        }

        /// <summary>
        /// Walks the children backward because SetParent removes each child from toolHost and
        /// shifts the remaining indices. Earlier panels are moved to the canvas and hidden rather
        /// than destroyed. The unavailable text is shown when no panel is placed: the ActionBars
        /// case when no controller is found, and the UnitFrames case when there is no instance.
        /// </summary>
        private void PresentTool(WTOptionsPage next)
        {
            for (int child = toolHost.childCount - 1; child >= 0; child--)
            {
                Transform owned = toolHost.GetChild(child);
                if (owned == unavailable.transform) continue;
                owned.SetParent(canvas, false);
                owned.gameObject.SetActive(false);
            }
            unavailable.gameObject.SetActive(false);
            if (next == WTOptionsPage.Keybindings) { WTKeybindingsWindow.PresentIn(toolHost, canvas); return; }
            if (next == WTOptionsPage.Macros) { WTMacroWindow.PresentIn(toolHost, canvas); return; }
            if (next == WTOptionsPage.ActionBars)
            {
                // Include makes the search also find a controller on an inactive object.
                WTActionBarController bars = UnityEngine.Object.FindAnyObjectByType<WTActionBarController>(FindObjectsInactive.Include);
                if (bars != null) { bars.PresentActionBarSettings(toolHost); return; }
            }
            if (next == WTOptionsPage.UnitFrames && WTUnitFrameController.Instance != null)
            {
                WTUnitFrameController.Instance.PresentUnitFrameSettings(toolHost);
                return;
            }
            unavailable.gameObject.SetActive(true);
        }

        /// <summary>
        /// Because SetPageVisible returns on inactive roots, only the one simple page that Show
        /// left active is filtered; on tool pages nothing changes here.
        /// </summary>
        private void ApplySearchFilter()
        {
            SetPageVisible(generalPage, WTOptionsPage.General);
            SetPageVisible(displayPage, WTOptionsPage.Display);
            SetPageVisible(controlsPage, WTOptionsPage.Controls);
            SetPageVisible(audioPage, WTOptionsPage.Audio);
            SetPageVisible(languagePage, WTOptionsPage.Language);
        }

        /// <summary>
        /// Visibility is decided once per page rather than per row: when Matches(owner, query) is
        /// false, every heading and row of that page, including the ignored list, is hidden and the
        /// page root stays active but empty.
        /// </summary>
        private void SetPageVisible(GameObject pageRoot, WTOptionsPage owner)
        {
            if (pageRoot == null || !pageRoot.activeSelf) return;
            bool match = WTOptionsPages.Matches(owner, query);
            for (int child = 0; child < pageRoot.transform.childCount; child++)
                pageRoot.transform.GetChild(child).gameObject.SetActive(match);
        }

        /// <summary>
        /// A button stays visible if its page matches the query or the query is blank, so an empty
        /// search shows the whole sidebar; only the current page gets the highlight color and all
        /// others go transparent.
        /// </summary>
        private void RefreshNav()
        {
            for (int i = 0; i < navItems.Count; i++)
            {
                NavItem item = navItems[i];
                bool match = WTOptionsPages.Matches(item.page, query);
                item.button.gameObject.SetActive(match || string.IsNullOrWhiteSpace(query));
                item.image.color = item.page == page
                    ? new Color(0.38f, 0.28f, 0.56f, 0.95f) : new Color(0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// A blank query never changes the page. A non-blank query that the current page doesn't
        /// match jumps to FirstMatch, and Show reruns the filter and the sidebar; otherwise both
        /// are refreshed in place.
        /// </summary>
        private void OnSearch(string value)
        {
            query = value ?? "";
            if (!string.IsNullOrWhiteSpace(query) && !WTOptionsPages.Matches(page, query))
                Show(WTOptionsPages.FirstMatch(query));
            else { ApplySearchFilter(); RefreshNav(); }
        }

        /// <summary>
        /// Tool pages and others that have a parent return to it through TryParent; a page without
        /// a parent leaves the options window.
        /// </summary>
        private void Back()
        {
            if (WTOptionsPages.TryParent(page, out WTOptionsPage parent)) Show(parent);
            else ReturnFromOptions();
        }

        /// <summary>
        /// Hides the window and reopens the shell menu only when Open was called with
        /// returnToGameMenu true.
        /// </summary>
        private void ReturnFromOptions()
        {
            gameObject.SetActive(false);
            if (returnToMenu && shell != null) shell.OpenMenu();
        }

        /// <summary>
        /// Used by both Close buttons; it hides the window without reopening the menu, whatever
        /// returnToMenu holds.
        /// </summary>
        private void CloseOptions()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Display resets the shell's window positions and Keybindings restores the key defaults;
        /// on any other page this does nothing, and Show hides the button there anyway.
        /// </summary>
        private void ApplyDefaults()
        {
            if (page == WTOptionsPage.Display) shell.ResetWindowPositions();
            else if (page == WTOptionsPage.Keybindings) WTKeybindingsWindow.RestoreDefaults();
        }

        /// <summary>
        /// Width is size.x - 80 clamped to 860..1120, then capped at size.x - 32 and kept at least
        /// 1; height works the same way with 48, 640..760 and 32. A 1920x1080 canvas gives
        /// 1120x760; an 800x600 canvas gives min(860, 768) = 768 by min(640, 568) = 568.
        /// </summary>
        private void Fit(RectTransform rect)
        {
            Vector2 size = canvas != null ? canvas.rect.size : new Vector2(1920f, 1080f);
            // A missing canvas or one narrower than 200 units falls back to 1920x1080, and that
            // fallback is also what lastCanvasSize records.
            if (size.x < 200f) size = new Vector2(1920f, 1080f);
            float width = Mathf.Min(Mathf.Clamp(size.x - 80f, 860f, 1120f),
                Mathf.Max(1f, size.x - 32f));
            float height = Mathf.Min(Mathf.Clamp(size.y - 48f, 640f, 760f),
                Mathf.Max(1f, size.y - 32f));
            rect.sizeDelta = new Vector2(width, height);
            lastCanvasSize = size;
        }

        /// <summary>
        /// Runs only while the window is active; on a canvas size change it refits and then
        /// reapplies the saved fractions, so the window keeps its relative place on the new canvas.
        /// </summary>
        private void LateUpdate()
        {
            if (canvas == null || canvas.rect.size == lastCanvasSize) return;
            Fit(transform as RectTransform);
            RestorePosition();
        }

        /// <summary>
        /// Scales the stored fractions by the current canvas size; missing keys read as 0, which
        /// with centered anchors puts the window in the middle. A stored x of 0.1 on a 1920-wide
        /// canvas gives 192. The result is passed through WTUtilityWindowPlacement.Clamp with this
        /// rect before it is applied.
        /// </summary>
        private void RestorePosition()
        {
            if (canvas == null) return;
            RectTransform rect = transform as RectTransform;
            Vector2 stored = new Vector2(PlayerPrefs.GetFloat(PositionKey + "x", 0f) * canvas.rect.width,
                PlayerPrefs.GetFloat(PositionKey + "y", 0f) * canvas.rect.height);
            rect.anchoredPosition = WTUtilityWindowPlacement.Clamp(rect, stored);
        }

        /// <summary>
        /// Moves only and stores nothing; SavePosition has to be called separately to keep the new
        /// place.
        /// </summary>
        internal void MoveTo(Vector2 position)
        {
            RectTransform rect = transform as RectTransform;
            rect.anchoredPosition = WTUtilityWindowPlacement.Clamp(rect, position);
        }

        /// <summary>
        /// Stores the position as fractions so it can be scaled to another canvas size; (192, -108)
        /// on a 1920x1080 canvas saves 0.1 and -0.1. A canvas of 1 unit or less is skipped, since
        /// dividing by it would give huge or infinite fractions.
        /// </summary>
        internal void SavePosition()
        {
            if (canvas == null || canvas.rect.width <= 1f || canvas.rect.height <= 1f) return;
            Vector2 position = ((RectTransform)transform).anchoredPosition;
            PlayerPrefs.SetFloat(PositionKey + "x", position.x / canvas.rect.width);
            PlayerPrefs.SetFloat(PositionKey + "y", position.y / canvas.rect.height);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// After the keys are deleted, RestorePosition reads 0 for both and recenters each window
        /// found, including inactive ones.
        /// </summary>
        public static void ResetSavedPosition()
        {
            PlayerPrefs.DeleteKey(PositionKey + "x");
            PlayerPrefs.DeleteKey(PositionKey + "y");
            PlayerPrefs.Save();
            WTOptionsWindow[] windows = UnityEngine.Object
                .FindObjectsByType<WTOptionsWindow>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
            for (int i = 0; i < windows.Length; i++) windows[i].RestorePosition();
        }

        /// <summary>
        /// Page roots stack their rows with the same spacing and width rules as the scroll content,
        /// so rows take their height from their own LayoutElement.
        /// </summary>
        private GameObject PageRoot(string name)
        {
            GameObject page = new GameObject(name, typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(LayoutElement)) { layer = gameObject.layer };
            page.transform.SetParent(scrollContent, false);
            VerticalLayoutGroup layout = page.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return page;
        }

        /// <summary>
        /// Adds a 28-unit gold label named after its key, followed by a 1-unit divider line.
        /// </summary>
        private void Heading(Transform parent, string key)
        {
            Text text = Text(parent, key, key, 16, TextAnchor.MiddleLeft, Gold());
            LayoutElement textLayout = text.gameObject.AddComponent<LayoutElement>();
            textLayout.minHeight = 28f; textLayout.preferredHeight = 28f;
            GameObject divider = new GameObject("Divider", typeof(RectTransform), typeof(Image), typeof(LayoutElement))
            { layer = gameObject.layer };
            divider.transform.SetParent(parent, false);
            divider.GetComponent<Image>().color = new Color(0.75f, 0.6f, 0.32f, 0.45f);
            LayoutElement layout = divider.GetComponent<LayoutElement>();
            layout.minHeight = 1f; layout.preferredHeight = 1f;
        }

        /// <summary>
        /// The label stops 46 units short of the right edge, which clears the 22-unit checkbox
        /// placed 8 units from that edge. read() is called once for the initial state and again on
        /// each change.
        /// </summary>
        private Text ToggleRow(Transform parent, string key, Func<bool> read, Action toggle)
        {
            RectTransform row = Row(parent, 34f);
            Text label = Text(row, "Label", key, 15, TextAnchor.MiddleLeft, Ink());
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(1f, 1f);
            label.rectTransform.offsetMin = new Vector2(8f, 0f);
            label.rectTransform.offsetMax = new Vector2(-46f, 0f);
            // toggle() runs only when the new checkbox value differs from what read() reports, so
            // a flip action is not run when the setting already matches the box.
            Toggle checkbox = Checkbox(row, read(), value => { if (value != read()) toggle(); });
            RectTransform checkRect = checkbox.GetComponent<RectTransform>();
            checkRect.anchorMin = checkRect.anchorMax = new Vector2(1f, 0.5f);
            checkRect.pivot = new Vector2(1f, 0.5f);
            checkRect.anchoredPosition = new Vector2(-8f, 0f);
            checkRect.sizeDelta = new Vector2(22f, 22f);
            return label;
        }

        /// <summary>
        /// Every cycle row's button is named "Overhead" whatever it controls; callers find it
        /// through the returned Text, not by name.
        /// </summary>
        private Text CycleRow(Transform parent, Action cycle)
        {
            RectTransform row = Row(parent, 36f);
            Button button = SmallButton(row, "Overhead", "", cycle);
            Stretch(button.GetComponent<RectTransform>(), 0f, 0f);
            return button.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// Works like SliderRow, but the slider position is converted through ToSlider and
        /// FromSlider rather than used as the value itself. A loaded scale of 1.25 shows "125%".
        /// Each change is saved at once and applied to the chat when UIChat.singleton exists.
        /// </summary>
        private void ChatScaleRow(Transform parent)
        {
            RectTransform row = Row(parent, 36f);
            Text label = Text(row, "Label", "ui.chat_size", 15, TextAnchor.MiddleLeft, Ink());
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(0.34f, 1f);
            label.rectTransform.offsetMin = new Vector2(8f, 0f);
            label.rectTransform.offsetMax = Vector2.zero;
            Text percent = Text(row, "Percent", "", 14, TextAnchor.MiddleRight, Gold());
            percent.rectTransform.anchorMin = percent.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            percent.rectTransform.pivot = new Vector2(1f, 0.5f);
            percent.rectTransform.anchoredPosition = new Vector2(-8f, 0f);
            percent.rectTransform.sizeDelta = new Vector2(52f, 24f);
            float scale = WTChatScale.Load();
            percent.text = Mathf.RoundToInt(scale * 100f) + "%";

            GameObject sliderObject = new GameObject("ui.chat_size Slider", typeof(RectTransform), typeof(Slider))
            { layer = gameObject.layer };
            RectTransform sliderRect = sliderObject.GetComponent<RectTransform>();
            sliderRect.SetParent(row, false);
            sliderRect.anchorMin = new Vector2(0.36f, 0.5f); sliderRect.anchorMax = new Vector2(1f, 0.5f);
            sliderRect.offsetMin = new Vector2(0f, -8f); sliderRect.offsetMax = new Vector2(-64f, 8f);
            sliderObject.AddComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 1f);
            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            RectTransform fillRect = fillObject.GetComponent<RectTransform>();
            fillRect.SetParent(sliderRect, false);
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(2f, 2f); fillRect.offsetMax = new Vector2(-2f, -2f);
            fillObject.GetComponent<Image>().color = new Color(0.62f, 0.48f, 0.24f, 1f);
            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.SetParent(sliderRect, false);
            handleRect.sizeDelta = new Vector2(12f, 22f);
            handleObject.GetComponent<Image>().color = new Color(0.95f, 0.9f, 0.78f, 1f);
            Slider slider = sliderObject.GetComponent<Slider>();
            slider.targetGraphic = handleObject.GetComponent<Image>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // Setting without notify keeps building the row from saving or applying a scale.
            slider.SetValueWithoutNotify(WTChatScale.ToSlider(scale));
            slider.onValueChanged.AddListener(value =>
            {
                float actual = WTChatScale.FromSlider(value);
                WTChatScale.Save(actual);
                percent.text = Mathf.RoundToInt(actual * 100f) + "%";
                if (UIChat.singleton != null) UIChat.singleton.ApplyScale(actual);
            });
        }

        /// <summary>
        /// Clears and rebuilds the rows from the local player's ignored names. Destroy is deferred
        /// until the end of the frame, so the old rows still exist while the new ones are added.
        /// The names are copied first, and an absent player or chat gives the empty case.
        /// </summary>
        public void RefreshIgnoredList()
        {
            if (ignoredHost == null) return;
            for (int child = ignoredHost.childCount - 1; child >= 0; child--)
                UnityEngine.Object.Destroy(ignoredHost.GetChild(child).gameObject);

            List<string> ignored = new List<string>();
            if (Player.localPlayer != null && Player.localPlayer.chat != null &&
                Player.localPlayer.chat.IgnoredPlayers != null)
            {
                for (int i = 0; i < Player.localPlayer.chat.IgnoredPlayers.Count; i++)
                    ignored.Add(Player.localPlayer.chat.IgnoredPlayers[i]);
            }

            LayoutElement listLayout = ignoredHost.GetComponent<LayoutElement>();
            if (ignored.Count == 0)
            {
                Text empty = Text(ignoredHost, "Empty", "ui.nobody_ignored", 14, TextAnchor.MiddleLeft, Ink());
                LayoutElement emptyLayout = empty.gameObject.AddComponent<LayoutElement>();
                emptyLayout.minHeight = 28f;
                emptyLayout.preferredHeight = 28f;
                // Both branches set the list's preferred height, so the Display page layout keeps
                // room for the list.
                if (listLayout != null) listLayout.preferredHeight = 28f;
                return;
            }
            // Each row is 32 tall with 4 units of spacing, hence 36 per name; 3 names give 108
            // against an actual 3*32 + 2*4 = 104.
            if (listLayout != null) listLayout.preferredHeight = ignored.Count * 36f;
            for (int index = 0; index < ignored.Count; index++)
            {
                // Declared inside the loop so each Stop Ignoring button captures its own name, not
                // the last one.
                string ignoredName = ignored[index];
                RectTransform row = Row(ignoredHost, 32f);
                Text name = Text(row, "Name", "", 14, TextAnchor.MiddleLeft, Ink());
                name.text = ignoredName;
                name.rectTransform.anchorMin = Vector2.zero;
                name.rectTransform.anchorMax = new Vector2(0.62f, 1f);
                name.rectTransform.offsetMin = new Vector2(8f, 0f);
                name.rectTransform.offsetMax = Vector2.zero;
                RectTransform button = SmallButton(row, "Stop Ignoring", "ui.stop_ignoring", () =>
                {
                    Player local = Player.localPlayer;
                    // The local player is read again at click time, so a player that is gone by
                    // then just makes the click do nothing.
                    if (local != null && local.chat != null) local.chat.ToggleIgnored(ignoredName);
                })
                    .GetComponent<RectTransform>();
                button.anchorMin = new Vector2(0.64f, 0f);
                button.anchorMax = Vector2.one;
                button.offsetMin = new Vector2(0f, 4f);
                button.offsetMax = new Vector2(-6f, -4f);
            }
        }

        /// <summary>
        /// Unsubscribes again in case the object is destroyed while still enabled; removing a
        /// handler that is not attached leaves a C# event unchanged.
        /// </summary>
        private void OnDestroy()
        {
            PlayerChat.IgnoredPlayersChanged -= RefreshIgnoredList;
        }

        /// <summary>
        /// The slider is given Mathf.Clamp01(value), while the initial percent text uses the raw
        /// value; each change calls set before updating the text.
        /// </summary>
        private void SliderRow(Transform parent, string key, float value, Action<float> set)
        {
            RectTransform row = Row(parent, 36f);
            Text label = Text(row, "Label", key, 15, TextAnchor.MiddleLeft, Ink());
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = new Vector2(0.34f, 1f);
            label.rectTransform.offsetMin = new Vector2(8f, 0f); label.rectTransform.offsetMax = Vector2.zero;
            Text percent = Text(row, "Percent", "", 14, TextAnchor.MiddleRight, Gold());
            percent.rectTransform.anchorMin = percent.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            percent.rectTransform.pivot = new Vector2(1f, 0.5f);
            percent.rectTransform.anchoredPosition = new Vector2(-8f, 0f);
            percent.rectTransform.sizeDelta = new Vector2(52f, 24f);
            percent.text = WTAlphaAudioMix.Percent(value);

            GameObject sliderObject = new GameObject(key + " Slider", typeof(RectTransform), typeof(Slider))
            { layer = gameObject.layer };
            RectTransform sliderRect = sliderObject.GetComponent<RectTransform>();
            sliderRect.SetParent(row, false);
            sliderRect.anchorMin = new Vector2(0.36f, 0.5f); sliderRect.anchorMax = new Vector2(1f, 0.5f);
            sliderRect.offsetMin = new Vector2(0f, -8f); sliderRect.offsetMax = new Vector2(-64f, 8f);
            sliderObject.AddComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 1f);
            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            RectTransform fillRect = fillObject.GetComponent<RectTransform>();
            fillRect.SetParent(sliderRect, false);
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(2f, 2f); fillRect.offsetMax = new Vector2(-2f, -2f);
            fillObject.GetComponent<Image>().color = new Color(0.62f, 0.48f, 0.24f, 1f);
            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.SetParent(sliderRect, false);
            handleRect.sizeDelta = new Vector2(12f, 22f);
            handleObject.GetComponent<Image>().color = new Color(0.95f, 0.9f, 0.78f, 1f);
            Slider slider = sliderObject.GetComponent<Slider>();
            slider.targetGraphic = handleObject.GetComponent<Image>(); slider.fillRect = fillRect; slider.handleRect = handleRect;
            slider.minValue = 0f; slider.maxValue = 1f; slider.SetValueWithoutNotify(Mathf.Clamp01(value));
            slider.onValueChanged.AddListener(next =>
            {
                set(next);
                percent.text = WTAlphaAudioMix.Percent(next);
            });
        }

        /// <summary>
        /// Makes a 34-unit row whose button fills it; key serves as both the object name and the
        /// localization key.
        /// </summary>
        private Button WideButton(Transform parent, string key, Action action)
        {
            RectTransform row = Row(parent, 34f);
            Button button = SmallButton(row, key, key, action);
            Stretch(button.GetComponent<RectTransform>(), 0f, 0f);
            return button;
        }

        /// <summary>
        /// Rows have a fixed height through LayoutElement min and preferred height, and take their
        /// width from the parent layout group.
        /// </summary>
        private RectTransform Row(Transform parent, float height)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LayoutElement))
            { layer = gameObject.layer };
            row.transform.SetParent(parent, false);
            row.GetComponent<Image>().color = new Color(0.08f, 0.065f, 0.1f, 0.4f);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            layout.minHeight = height; layout.preferredHeight = height;
            return row.GetComponent<RectTransform>();
        }

        /// <summary>
        /// SetIsOnWithoutNotify sets the starting state without calling changed; only later user
        /// clicks reach it.
        /// </summary>
        private Toggle Checkbox(RectTransform row, bool on, Action<bool> changed)
        {
            GameObject boxObject = new GameObject("Checkbox", typeof(RectTransform), typeof(Image), typeof(Toggle))
            { layer = gameObject.layer };
            boxObject.transform.SetParent(row, false);
            boxObject.GetComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 1f);
            GameObject checkObject = new GameObject("Check", typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            RectTransform checkRect = checkObject.GetComponent<RectTransform>();
            checkRect.SetParent(boxObject.transform, false);
            checkRect.anchorMin = Vector2.zero; checkRect.anchorMax = Vector2.one;
            checkRect.offsetMin = new Vector2(4f, 4f); checkRect.offsetMax = new Vector2(-4f, -4f);
            checkObject.GetComponent<Image>().color = Gold();
            Toggle toggle = boxObject.GetComponent<Toggle>();
            toggle.targetGraphic = boxObject.GetComponent<Image>();
            toggle.graphic = checkObject.GetComponent<Image>();
            toggle.SetIsOnWithoutNotify(on);
            toggle.onValueChanged.AddListener(value => changed(value));
            return toggle;
        }

        /// <summary>
        /// onValueChanged fires on every edit, so OnSearch filters as the user types; rich text is
        /// off so typed markup shows as plain characters.
        /// </summary>
        private InputField SearchField(RectTransform top)
        {
            GameObject fieldObject = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField))
            { layer = gameObject.layer };
            RectTransform fieldRect = fieldObject.GetComponent<RectTransform>();
            fieldRect.SetParent(top, false);
            fieldRect.anchorMin = fieldRect.anchorMax = new Vector2(1f, 0.5f);
            fieldRect.pivot = new Vector2(1f, 0.5f);
            fieldRect.anchoredPosition = new Vector2(-88f, 0f);
            fieldRect.sizeDelta = new Vector2(220f, 28f);
            fieldObject.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            Text text = Text(fieldRect, "Text", "", 14, TextAnchor.MiddleLeft, Ink());
            text.supportRichText = false;
            Stretch(text.rectTransform, 8f, 8f);
            Text placeholder = Text(fieldRect, "Placeholder", "ui.options_search", 14, TextAnchor.MiddleLeft, Muted());
            Stretch(placeholder.rectTransform, 8f, 8f);
            InputField field = fieldObject.GetComponent<InputField>();
            field.textComponent = text; field.placeholder = placeholder; field.lineType = InputField.LineType.SingleLine;
            field.onValueChanged.AddListener(OnSearch);
            return field;
        }

        /// <summary>
        /// name is only the object name and key is the localization key; an empty key leaves the
        /// label blank and unlocalized. The click listener wraps action in a lambda because
        /// UnityAction and Action are different delegate types.
        /// </summary>
        private Button SmallButton(Transform parent, string name, string key, Action action)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button))
            { layer = gameObject.layer };
            buttonObject.transform.SetParent(parent, false);
            buttonObject.GetComponent<Image>().color = new Color(0.16f, 0.12f, 0.09f, 0.95f);
            Button button = buttonObject.GetComponent<Button>();
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1.15f, 1.05f, 0.85f, 1f);
            colors.pressedColor = new Color(0.7f, 0.65f, 0.5f, 1f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.onClick.AddListener(() => action());
            Text text = Text(buttonObject.transform, "Text", key, 14, TextAnchor.MiddleCenter, Ink());
            Stretch(text.rectTransform, 4f, 4f);
            return button;
        }

        /// <summary>
        /// Every label uses Unity's built-in LegacyRuntime.ttf font and has raycastTarget off so it
        /// does not take clicks from the buttons beneath it; a WTLocalizedText is attached only for
        /// a non-empty key.
        /// </summary>
        private Text Text(Transform parent, string name, string key, int size, TextAnchor anchor, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text))
            { layer = gameObject.layer };
            textObject.transform.SetParent(parent, false);
            Text text = textObject.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size;
            text.alignment = anchor;
            text.color = color;
            text.raycastTarget = false;
            if (!string.IsNullOrEmpty(key)) textObject.AddComponent<WTLocalizedText>().SetKey(key);
            return text;
        }

        /// <summary>
        /// The child copies the parent's layer rather than this window's, which is the same here
        /// since everything is built under this root.
        /// </summary>
        private static RectTransform Child(RectTransform parent, string name)
        {
            GameObject child = new GameObject(name, typeof(RectTransform))
            { layer = parent.gameObject.layer };
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Pins a full-width strip to the horizontal line at anchorY, with the pivot on that edge
        /// so the height extends inward. Band(inner, "Top", 1, 46, true) hangs 46 units down from
        /// Inner's top edge.
        /// </summary>
        private static RectTransform Band(RectTransform parent, string name, float anchorY, float height, bool top)
        {
            RectTransform rect = Child(parent, name);
            rect.anchorMin = new Vector2(0f, anchorY);
            rect.anchorMax = new Vector2(1f, anchorY);
            rect.pivot = new Vector2(0.5f, top ? 1f : 0f);
            rect.sizeDelta = new Vector2(0f, height);
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Fills the parent's full height and width, inset by left and right only.
        /// </summary>
        private static void Stretch(RectTransform rect, float left, float right)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, 0f); rect.offsetMax = new Vector2(-right, 0f);
        }

        /// <summary>
        /// Anchors and pivots the button at the parent's left middle, x units in from the left
        /// edge, with the given size.
        /// </summary>
        private static void PlaceLeft(Button button, float x, float width, float height)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static Color Ink() { return new Color(0.94f, 0.9f, 0.8f, 1f); }
        private static Color Muted() { return new Color(0.7f, 0.64f, 0.54f, 1f); }
        private static Color Gold() { return new Color(0.86f, 0.7f, 0.38f, 1f); }

        /// <summary>
        /// Keys for the category title and sidebar buttons; Language and any page not listed fall
        /// through to the default key, and Audio uses "ui.options_sound" while its sidebar heading
        /// uses "ui.options_audio".
        /// </summary>
        private static string LabelKey(WTOptionsPage page)
        {
            switch (page)
            {
                case WTOptionsPage.General: return "ui.options_general";
                case WTOptionsPage.Display: return "ui.options_display";
                case WTOptionsPage.Controls: return "ui.options_controls";
                case WTOptionsPage.ActionBars: return "ui.action_bars";
                case WTOptionsPage.UnitFrames: return "ui.unit_frames";
                case WTOptionsPage.Keybindings: return "ui.keybindings";
                case WTOptionsPage.Macros: return "ui.macros";
                case WTOptionsPage.Audio: return "ui.options_sound";
                default: return "ui.options_text";
            }
        }

        /// <summary>
        /// Sidebar entry that RefreshNav uses: the page it shows, the button it hides or shows, and
        /// the image it recolors.
        /// </summary>
        private sealed class NavItem
        {
            public WTOptionsPage page;
            public Button button;
            public Image image;
            public GameObject group;
        }
    }
}
