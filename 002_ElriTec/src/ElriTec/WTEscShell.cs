/*
 * Builds and runs an in-game escape menu overlay at runtime. A single component is created on
 * first load and kept across scene changes, and it builds its panels lazily on the HUD canvas that
 * it finds through the skillbar or health widget. Escape presses that nothing else consumed reach
 * it through UICancelRouter, and buttons lead on to options, interface settings, logout and quit;
 * logout and quit are held back while a logout countdown runs. Each frame it refreshes countdown
 * labels and may show a one-time visual effects note. Loading the Frontend scene destroys every
 * built panel and clears the references, so the next world rebuilds them against its own canvas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Mirror;
using quaviNix;

namespace ElriTec
{
    public sealed class WTEscShell : MonoBehaviour
    {
        /// <summary>
        /// Root of the HUD canvas that every panel is parented to. It stays null until EnsureCanvas
        /// finds one, and CloseAll and ResetAfterWorldExit clear it so the next open searches
        /// again.
        /// </summary>
        RectTransform canvasRect;
        GameObject menuRoot;
        GameObject interfaceRoot;
        GameObject optionsRoot;
        /// <summary>
        /// Labels whose text is composed here as "name: value". The options window hands them over
        /// through the Attach methods, and each Refresh method skips its label while it is null.
        /// </summary>
        Text overheadHpLabel;
        Text visualEffectsLabel;
        Text technicalMessagesLabel;
        /// <summary>
        /// EnsureMenu assigns logoutLabel and quitLabel together, and RefreshLogoutLabels checks
        /// only logoutLabel before writing both.
        /// </summary>
        Text logoutLabel;
        GameObject visualNoteRoot;
        Text quitLabel;
        Text optionsQuitLabel;
        /// <summary>
        /// The interface panel's dropdown and the options window's dropdown; SyncLanguageDropdown
        /// keeps both showing the current language.
        /// </summary>
        Dropdown languageDropdown;
        Dropdown optionsLanguageDropdown;

        /// <summary>
        /// Runs once after the first scene loads. Removing the handler before adding it means the
        /// sceneLoaded handler is never registered twice. The escape hook is assigned, not added,
        /// so it replaces any earlier handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UICancelRouter.UnconsumedEscape = HandleUnconsumedEscape;
            Ensure();
        }

        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Panels built for the previous world sit on a canvas that no longer exists, so they
            // are discarded before the shell is ensured.
            if (scene.name == "Frontend") ResetAfterWorldExit();
            Ensure();
        }

        /// <summary>
        /// Finds the existing shell, including inactive ones, or creates one marked
        /// DontDestroyOnLoad so it outlives scene changes. Either way exactly one shell is reused
        /// by every static entry point.
        /// </summary>
        static WTEscShell Ensure()
        {
            WTEscShell shell = FindAnyObjectByType<WTEscShell>(FindObjectsInactive.Include);
            if (shell != null) return shell;
            var go = new GameObject("WT ESC Shell", typeof(WTEscShell));
            DontDestroyOnLoad(go);
            return go.GetComponent<WTEscShell>();
        }

        /// <summary>
        /// Returns whether escape was consumed. Without a local player it returns false and leaves
        /// the key unhandled. An active text field is only deselected, so the first press leaves
        /// the field and a second press opens the menu.
        /// </summary>
        static bool HandleUnconsumedEscape()
        {
            if (Player.localPlayer == null) return false;
            if (UIUtils.AnyTextInputActive())
            {
                UIUtils.DeselectCarefully();
                return true;
            }
            Player player = Player.localPlayer;
            // A pending or displayed target is cleared on the same press that opens the menu.
            if ((player.nextTarget ?? player.DisplayedTarget) != null) player.CmdSetTarget(null);
            Ensure().OpenMenu();
            return true;
        }

        /// <summary>
        /// Same entry as escape, but it neither deselects text nor clears the target.
        /// </summary>
        public static void OpenFromShortcut()
        {
            if (Player.localPlayer == null) return;
            Ensure().OpenMenu();
        }
        /// <summary>
        /// Without a local player every panel is hidden and the canvas is forgotten, so the next
        /// world's canvas is found afresh. Otherwise the countdown labels refresh every frame and
        /// the unseen visual note gets its chance to appear.
        /// </summary>
        void Update()
        {
            if (Player.localPlayer == null) { CloseAll(); return; }
            RefreshLogoutLabels();
            EnsureVisualNote();
        }

        /// <summary>
        /// The options window is hidden so only the menu shows. SetAsLastSibling draws the menu
        /// above the canvas's other children.
        /// </summary>
        public void OpenMenu()
        {
            EnsureCanvas();
            if (canvasRect == null) return;
            EnsureMenu();
            if (optionsRoot != null) optionsRoot.SetActive(false);
            menuRoot.SetActive(true);
            menuRoot.transform.SetAsLastSibling();
        }

        public void CloseMenu()
        {
            if (menuRoot != null) menuRoot.SetActive(false);
        }

        /// <summary>
        /// Interface and menu replace each other instead of stacking.
        /// </summary>
        public void OpenInterface()
        {
            EnsureCanvas();
            if (canvasRect == null) return;
            CloseMenu();
            EnsureInterface();
            interfaceRoot.SetActive(true);
            interfaceRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// The macro and keybinding windows build their own panels on whatever canvas EnsureCanvas
        /// found; the menu closes first.
        /// </summary>
        public void OpenMacros()
        {
            EnsureCanvas();
            CloseMenu();
            WTMacroWindow.Open(canvasRect);
        }

        public void OpenKeybindings()
        {
            EnsureCanvas();
            CloseMenu();
            WTKeybindingsWindow.Open(canvasRect);
        }

        /// <summary>
        /// The action bar and unit frame settings open outside this shell, so both of its panels
        /// are hidden first. If no controller exists, nothing opens.
        /// </summary>
        public void OpenActionBars()
        {
            CloseMenu();
            if (interfaceRoot != null) interfaceRoot.SetActive(false);
            FindAnyObjectByType<WTActionBarController>(FindObjectsInactive.Include)?.OpenActionBarSettings();
        }

        public void OpenUnitFrames()
        {
            CloseMenu();
            if (interfaceRoot != null) interfaceRoot.SetActive(false);
            WTUnitFrameController.Instance?.OpenUnitFrameSettings();
        }

        /// <summary>
        /// Hides the panels but does not destroy them; a later open reuses them once a canvas is
        /// found again.
        /// </summary>
        void CloseAll()
        {
            CloseMenu();
            if (interfaceRoot != null) interfaceRoot.SetActive(false);
            if (optionsRoot != null) optionsRoot.SetActive(false);
            if (visualNoteRoot != null) visualNoteRoot.SetActive(false);
            canvasRect = null;
        }

        /// <summary>
        /// Static so that OnSceneLoaded can call it. Panels are destroyed rather than hidden, and
        /// every field that points into them is nulled, so the Ensure methods rebuild from scratch.
        /// </summary>
        public static void ResetAfterWorldExit()
        {
            WTEscShell shell = FindAnyObjectByType<WTEscShell>(FindObjectsInactive.Include);
            if (shell == null) return;
            // The previous world's Canvas is gone; persistent UI must rebind.
            if (shell.menuRoot != null) UnityEngine.Object.Destroy(shell.menuRoot);
            if (shell.interfaceRoot != null) UnityEngine.Object.Destroy(shell.interfaceRoot);
            if (shell.optionsRoot != null)
            {
                // EnsureOptions subscribed this handler only when it created optionsRoot, so it is
                // removed only in that case. The SyncLanguageDropdown subscriptions stay in place,
                // and with both dropdown fields nulled below they change nothing.
                WTLocalization.LanguageChanged -= shell.OnLanguageChanged;
                UnityEngine.Object.Destroy(shell.optionsRoot);
            }
            shell.menuRoot = null;
            shell.interfaceRoot = null;
            shell.optionsRoot = null;
            shell.overheadHpLabel = null;
            shell.visualEffectsLabel = null;
            shell.technicalMessagesLabel = null;
            if (shell.visualNoteRoot != null) UnityEngine.Object.Destroy(shell.visualNoteRoot);
            shell.visualNoteRoot = null;
            shell.logoutLabel = null;
            shell.quitLabel = null;
            shell.optionsQuitLabel = null;
            shell.languageDropdown = null;
            shell.optionsLanguageDropdown = null;
            shell.canvasRect = null;
        }

        /// <summary>
        /// Prefers the canvas above the skillbar and falls back to the one above the health and
        /// mana widget. If neither exists, canvasRect stays null and callers that check it return
        /// without building anything.
        /// </summary>
        void EnsureCanvas()
        {
            if (canvasRect != null) return;
            UISkillbar skillbar = FindAnyObjectByType<UISkillbar>(FindObjectsInactive.Include);
            Canvas canvas = skillbar != null ? skillbar.GetComponentInParent<Canvas>() : null;
            if (canvas == null) { UIHealthMana hp = FindAnyObjectByType<UIHealthMana>(FindObjectsInactive.Include); canvas = hp != null ? hp.GetComponentInParent<Canvas>() : null; }
            canvasRect = canvas != null ? canvas.transform as RectTransform : null;
        }

        /// <summary>
        /// Buttons step down 36 units from y=58 (58, 22, −14, −50) inside a 248-high panel centred
        /// on the canvas. Logout and quit are built unlocalized so that RefreshLogoutLabels can
        /// prefix the countdown.
        /// </summary>
        void EnsureMenu()
        {
            if (menuRoot != null) return;
            menuRoot = MakePanel("Game Menu", new Vector2(260, 248));
            menuRoot.AddComponent<UICancelPanel>();
            Label(menuRoot.transform, "ui.game_menu", 16, new Vector2(0, 96), new Vector2(220, 28));
            float y = 58;
            MenuButton(menuRoot.transform, "ui.resume", y, CloseMenu);
            y -= 36;
            MenuButton(menuRoot.transform, "ui.options", y, OpenOptions);
            y -= 36;
            logoutLabel = MenuButton(menuRoot.transform, "ui.logout", y, Logout, false).GetComponentInChildren<Text>(true);
            y -= 36;
            quitLabel = MenuButton(menuRoot.transform, "ui.quit", y, Quit, false).GetComponentInChildren<Text>(true);
        }

        /// <summary>
        /// wasMenuOpen is read before CloseMenu, because afterwards it would always be false; the
        /// window receives it in Open.
        /// </summary>
        public void OpenOptions()
        {
            EnsureCanvas();
            if (canvasRect == null) return;
            bool wasMenuOpen = menuRoot != null && menuRoot.activeSelf;
            CloseMenu();
            EnsureOptions();
            optionsRoot.GetComponent<WTOptionsWindow>().Open(wasMenuOpen);
        }

        /// <summary>
        /// Subscribes on creation only, which pairs with the unsubscribes in ResetAfterWorldExit
        /// and OnDestroy.
        /// </summary>
        void EnsureOptions()
        {
            if (optionsRoot != null) return;
            optionsRoot = WTOptionsWindow.Create(this, canvasRect);
            WTLocalization.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Called by the options window to bring every composed label up to date at once.
        /// </summary>
        internal void RefreshOptionLabels()
        {
            RefreshOverheadHp();
            RefreshVisualEffects();
            RefreshTechnicalMessages();
            RefreshLogoutLabels();
        }

        internal void AttachOverheadLabel(Text label) { overheadHpLabel = label; }
        /// <summary>
        /// The visual and technical labels get their text from the Refresh methods, so any
        /// WTLocalizedText on them is switched off; the overhead label keeps its own.
        /// </summary>
        internal void AttachVisualLabel(Text label) { visualEffectsLabel = label; DisableLocalizedOverwrite(label); }
        internal void AttachTechnicalLabel(Text label) { technicalMessagesLabel = label; DisableLocalizedOverwrite(label); }
        static void DisableLocalizedOverwrite(Text label)
        {
            if (label == null) return;
            WTLocalizedText lt = label.GetComponent<WTLocalizedText>();
            if (lt != null) lt.enabled = false;
        }
        /// <summary>
        /// Same switch-off as DisableLocalizedOverwrite, but without the null check, so label must
        /// not be null.
        /// </summary>
        internal void AttachExitLabel(Text label)
        {
            optionsQuitLabel = label;
            WTLocalizedText lt = label.GetComponent<WTLocalizedText>();
            if (lt != null) lt.enabled = false;
        }
        internal bool TechnicalEnabled() { return WTTechnicalMessages.Enabled; }
        internal void ToggleTechnical() { CycleTechnicalMessages(); }
        internal bool VisualEnabled() { return WTVisualEffects.Enabled; }
        internal void ToggleVisual() { CycleVisualEffects(); }
        internal void ToggleOverhead() { CycleOverheadHp(); }
        internal void ExitGame() { Quit(); }
        internal void ResetWindowPositions()
        {
            WTUtilityWindowPlacement.ResetSavedPositions();
            WTOptionsWindow.ResetSavedPosition();
        }
        /// <summary>
        /// Built at y=0, then re-anchored to the parent's right edge at mid height, 8 units in and
        /// 240×28.
        /// </summary>
        internal Dropdown CreateLanguageDropdown(Transform parent)
        {
            optionsLanguageDropdown = LanguageDropdown(parent, 0);
            RectTransform rt = optionsLanguageDropdown.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, .5f); rt.anchorMax = new Vector2(1, .5f); rt.pivot = new Vector2(1, .5f);
            rt.anchoredPosition = new Vector2(-8, 0); rt.sizeDelta = new Vector2(240, 28);
            return optionsLanguageDropdown;
        }

        /// <summary>
        /// Converts the code once and applies it to both dropdowns; either may be null.
        /// </summary>
        void SyncLanguageDropdown(string code)
        {
            int index = LanguageIndex(code);
            ApplyLanguageIndex(languageDropdown, index);
            ApplyLanguageIndex(optionsLanguageDropdown, index);
        }

        /// <summary>
        /// SetValueWithoutNotify keeps onValueChanged from firing, which would call SetLanguage
        /// again. An unchanged value is skipped.
        /// </summary>
        static void ApplyLanguageIndex(Dropdown dropdown, int index)
        {
            if (dropdown == null || dropdown.value == index) return;
            dropdown.SetValueWithoutNotify(index);
            dropdown.RefreshShownValue();
        }

        void OnDestroy() { WTLocalization.LanguageChanged -= OnLanguageChanged; }

        /// <summary>
        /// Only the three composed option labels depend on the language here; the logout labels are
        /// already rewritten every frame by Update.
        /// </summary>
        void OnLanguageChanged(string code)
        {
            RefreshOverheadHp(); RefreshVisualEffects(); RefreshTechnicalMessages();
        }

        /// <summary>
        /// A missing preference counts as 1. NextOverheadHp picks the following value, which is
        /// saved at once and then shown.
        /// </summary>
        void CycleOverheadHp()
        {
            int value = PlayerPrefs.GetInt("WT_PlayerOverheadHp", 1);
            PlayerPrefs.SetInt("WT_PlayerOverheadHp", WTAlphaAudioMix.NextOverheadHp(value));
            PlayerPrefs.Save();
            RefreshOverheadHp();
        }

        void RefreshOverheadHp()
        {
            if (overheadHpLabel == null) return;
            int value = PlayerPrefs.GetInt("WT_PlayerOverheadHp", 1);
            overheadHpLabel.text = WTLocalization.Get("ui.player_overhead_hp") + ": " +
                WTLocalization.Get(WTAlphaAudioMix.OverheadHpKey(value));
        }

        /// <summary>
        /// Flips the flag and redraws the label; the technical toggle below works the same way.
        /// </summary>
        void CycleVisualEffects()
        {
            WTVisualEffects.SetEnabled(!WTVisualEffects.Enabled);
            RefreshVisualEffects();
        }

        void RefreshVisualEffects()
        {
            if (visualEffectsLabel == null) return;
            visualEffectsLabel.text = WTLocalization.Get("ui.visual_effects") + ": " +
                WTLocalization.Get(WTVisualEffects.Enabled ? "ui.on" : "ui.off");
        }

        void CycleTechnicalMessages()
        {
            WTTechnicalMessages.SetEnabled(!WTTechnicalMessages.Enabled);
            RefreshTechnicalMessages();
        }

        void RefreshTechnicalMessages()
        {
            if (technicalMessagesLabel == null) return;
            technicalMessagesLabel.text = WTLocalization.Get("ui.technical_messages") + ": " +
                WTLocalization.Get(WTTechnicalMessages.Enabled ? "ui.on" : "ui.off");
        }

        /// <summary>
        /// Called every frame, but it builds the note once and never again after it is marked seen.
        /// If CloseAll hides it before it is seen, the non-null root keeps it hidden until
        /// ResetAfterWorldExit destroys it.
        /// </summary>
        void EnsureVisualNote()
        {
            if (WTVisualEffects.NoteSeen || visualNoteRoot != null) return;
            EnsureCanvas();
            if (canvasRect == null) return;
            visualNoteRoot = MakePanel("Visual Effects Note", new Vector2(640, 460));
            visualNoteRoot.AddComponent<UICancelPanel>();
            Label(visualNoteRoot.transform, "ui.visual_effects_note_title", 18, new Vector2(0, 190), new Vector2(580, 32));
            // The body is top-left aligned, wraps at 580 units and may run past the box
            // vertically.
            Text body = Label(visualNoteRoot.transform, "ui.visual_effects_note", 14, new Vector2(0, 10), new Vector2(580, 320));
            body.alignment = TextAnchor.UpperLeft;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            // Continue sits near the bottom of the 460-high panel and is widened from 200×30 to
            // 180×32.
            RectTransform buttonRect = MenuButton(visualNoteRoot.transform, "ui.continue", -190, DismissVisualNote).GetComponent<RectTransform>();
            buttonRect.sizeDelta = new Vector2(180, 32);
            visualNoteRoot.SetActive(true);
            visualNoteRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Marking the note seen first is what keeps EnsureVisualNote from rebuilding it after a
        /// reset.
        /// </summary>
        void DismissVisualNote()
        {
            WTVisualEffects.MarkNoteSeen();
            if (visualNoteRoot != null) visualNoteRoot.SetActive(false);
        }

        /// <summary>
        /// Two buttons at y=58 and y=22, then a language caption at −18 and the dropdown at −52,
        /// all centred in a 300×248 panel.
        /// </summary>
        void EnsureInterface()
        {
            if (interfaceRoot != null) return;
            interfaceRoot = MakePanel("Interface", new Vector2(300, 248));
            interfaceRoot.AddComponent<UICancelPanel>();
            Label(interfaceRoot.transform, "ui.interface", 16, new Vector2(0, 96), new Vector2(240, 28));
            MenuButton(interfaceRoot.transform, "ui.action_bars", 58, OpenActionBars);
            MenuButton(interfaceRoot.transform, "ui.unit_frames", 22, OpenUnitFrames);
            Label(interfaceRoot.transform, "ui.language", 13, new Vector2(0, -18), new Vector2(200, 22));
            languageDropdown = LanguageDropdown(interfaceRoot.transform, -52);
        }

        /// <summary>
        /// Refused while the logout countdown is above zero. Panels are hidden before the client
        /// stops so none stay open over the frontend.
        /// </summary>
        void Logout()
        {
            Player p = Player.localPlayer;
            if (p == null || p.remainingLogoutTime > 0) return;
            CloseAll();
            if (NetworkManager.singleton != null) NetworkManager.singleton.StopClient();
        }

        /// <summary>
        /// Unlike Logout, Quit also goes ahead when there is no local player.
        /// </summary>
        void Quit()
        {
            Player p = Player.localPlayer;
            if (p != null && p.remainingLogoutTime > 0) return;
            NetworkManagerMMO.Quit();
        }

        /// <summary>
        /// The countdown is rounded up; for example 2.3 seconds left gives "(3) " before each
        /// label, and at zero the prefix is empty. The options exit label is updated only once the
        /// window has attached it.
        /// </summary>
        void RefreshLogoutLabels()
        {
            Player p = Player.localPlayer;
            if (p == null || logoutLabel == null) return;
            string time = p.remainingLogoutTime > 0 ? "(" + Mathf.CeilToInt((float)p.remainingLogoutTime) + ") " : "";
            logoutLabel.text = time + WTLocalization.Get("ui.logout");
            quitLabel.text = time + WTLocalization.Get("ui.quit");
            if (optionsQuitLabel != null) optionsQuitLabel.text = time + WTLocalization.Get("ui.exit_game");
        }

        /// <summary>
        /// Builds the dropdown, its caption and its list template in code. The option order has to
        /// match LanguageIndex and LanguageCode, with index 0 for English up to 6 for Čeština.
        /// </summary>
        Dropdown LanguageDropdown(Transform parent, float y)
        {
            var go = new GameObject("Language", typeof(RectTransform), typeof(Image), typeof(Dropdown));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false); rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = new Vector2(0, y); rt.sizeDelta = new Vector2(230, 30);
            go.GetComponent<Image>().color = Button;
            Text caption = PlainText(go.transform, "Caption");
            caption.alignment = TextAnchor.MiddleCenter;
            caption.rectTransform.anchorMin = Vector2.zero; caption.rectTransform.anchorMax = Vector2.one;
            caption.rectTransform.offsetMin = new Vector2(8, 2); caption.rectTransform.offsetMax = new Vector2(-8, -2);
            Dropdown dropdown = go.GetComponent<Dropdown>();
            dropdown.targetGraphic = go.GetComponent<Image>(); dropdown.captionText = caption;
            BuildLanguageTemplate(dropdown);
            dropdown.options = new List<Dropdown.OptionData>
            {
                new Dropdown.OptionData("English"), new Dropdown.OptionData("Polski"),
                new Dropdown.OptionData("Deutsch"), new Dropdown.OptionData("Português (Brasil)"),
                new Dropdown.OptionData("Español"), new Dropdown.OptionData("Français"),
                new Dropdown.OptionData("Čeština")
            };
            dropdown.SetValueWithoutNotify(LanguageIndex(WTLocalization.Current)); dropdown.RefreshShownValue();
            // A user pick becomes a code for SetLanguage. The resulting LanguageChanged event then
            // drives SyncLanguageDropdown for both dropdowns.
            dropdown.onValueChanged.AddListener(index => WTLocalization.SetLanguage(LanguageCode(index)));
            // The interface and options dropdowns stay synchronised if one is changed elsewhere.
            WTLocalization.LanguageChanged += SyncLanguageDropdown;
            return dropdown;
        }

        /// <summary>
        /// Unknown or null codes map to 0, English. LanguageCode is its inverse with "en" as the
        /// fallback, so "de" → 2 → "de" round-trips.
        /// </summary>
        static int LanguageIndex(string code)
        {
            if (code == "pl") return 1; if (code == "de") return 2; if (code == "pt-BR") return 3; if (code == "es") return 4; if (code == "fr") return 5; if (code == "cs") return 6; return 0;
        }

        static string LanguageCode(int index)
        {
            if (index == 1) return "pl"; if (index == 2) return "de"; if (index == 3) return "pt-BR"; if (index == 4) return "es"; if (index == 5) return "fr"; if (index == 6) return "cs"; return "en";
        }

        /// <summary>
        /// Builds the hierarchy the Dropdown clones for its list: Template (ScrollRect) › Viewport
        /// (Mask) › Content › Item (Toggle) with background and label. Anchored to the bottom edge
        /// with a top pivot, the 202-high list hangs below the button in 28-high rows.
        /// </summary>
        void BuildLanguageTemplate(Dropdown dropdown)
        {
            var template = new GameObject("Template", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            template.layer = dropdown.gameObject.layer;
            var templateRect = template.GetComponent<RectTransform>();
            templateRect.SetParent(dropdown.transform, false);
            templateRect.anchorMin = new Vector2(0, 0); templateRect.anchorMax = new Vector2(1, 0);
            templateRect.pivot = new Vector2(.5f, 1); templateRect.anchoredPosition = Vector2.zero;
            templateRect.sizeDelta = new Vector2(0, 202);
            template.GetComponent<Image>().color = Panel;
            // With showMaskGraphic false, the viewport clips the list without drawing its own
            // image.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask)) { layer = template.layer }.GetComponent<RectTransform>();
            viewport.SetParent(templateRect, false); viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one; viewport.offsetMin = Vector2.zero; viewport.offsetMax = Vector2.zero;
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            var content = new GameObject("Content", typeof(RectTransform)) { layer = template.layer }.GetComponent<RectTransform>();
            content.SetParent(viewport, false); content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
            content.sizeDelta = new Vector2(0, 28);
            var item = new GameObject("Item", typeof(RectTransform), typeof(Toggle)) { layer = template.layer };
            var itemRect = item.GetComponent<RectTransform>();
            itemRect.SetParent(content, false); itemRect.anchorMin = new Vector2(0, .5f); itemRect.anchorMax = new Vector2(1, .5f); itemRect.sizeDelta = new Vector2(0, 28);
            var background = new GameObject("Item Background", typeof(RectTransform), typeof(Image)) { layer = template.layer };
            var bgRect = background.GetComponent<RectTransform>();
            bgRect.SetParent(itemRect, false); bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one; bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            background.GetComponent<Image>().color = Button;
            Text itemText = PlainText(item.transform, "Item Label");
            itemText.alignment = TextAnchor.MiddleCenter; itemText.rectTransform.anchorMin = Vector2.zero; itemText.rectTransform.anchorMax = Vector2.one;
            itemText.rectTransform.offsetMin = Vector2.zero; itemText.rectTransform.offsetMax = Vector2.zero;
            Toggle toggle = item.GetComponent<Toggle>(); toggle.targetGraphic = background.GetComponent<Image>(); toggle.isOn = true;
            ScrollRect scroll = template.GetComponent<ScrollRect>();
            scroll.content = content; scroll.viewport = viewport; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            // The template is deactivated after it is wired up; the Dropdown copies it whenever
            // the list opens.
            dropdown.template = templateRect; dropdown.itemText = itemText; template.SetActive(false);
        }

        /// <summary>
        /// Text with no localization component, used where the dropdown itself writes the text.
        /// </summary>
        Text PlainText(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = parent.gameObject.layer };
            go.GetComponent<RectTransform>().SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.fontSize = 13;
            text.color = Ink; text.raycastTarget = false; return text;
        }

        /// <summary>
        /// Requires canvasRect to be set. The panel is centred on the canvas and starts inactive,
        /// so the caller decides when to show it.
        /// </summary>
        GameObject MakePanel(string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = canvasRect.gameObject.layer };
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(canvasRect, false); rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.pivot = new Vector2(.5f, .5f); rt.sizeDelta = size;
            go.GetComponent<Image>().color = Panel; go.SetActive(false); return go;
        }

        /// <summary>
        /// With localize false the label gets an empty key and no translated text, which leaves the
        /// caller to fill it, as EnsureMenu does for logout and quit.
        /// </summary>
        Button MenuButton(Transform parent, string key, float y, UnityAction action, bool localize = true)
        {
            var go = new GameObject(key, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false); rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = new Vector2(0, y); rt.sizeDelta = new Vector2(200, 30);
            go.GetComponent<Image>().color = Button;
            var btn = go.GetComponent<Button>(); btn.onClick.AddListener(action);
            Text text = Label(go.transform, localize ? key : "", 13, Vector2.zero, Vector2.zero);
            text.alignment = TextAnchor.MiddleCenter; text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one; text.rectTransform.sizeDelta = Vector2.zero;
            if (!localize) Destroy(text.GetComponent<WTLocalizedText>());
            return btn;
        }

        /// <summary>
        /// The position is measured from the parent's centre. A non-empty key attaches
        /// WTLocalizedText, which supplies the text from that key.
        /// </summary>
        Text Label(Transform parent, string key, int size, Vector2 position, Vector2 dimensions)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false); rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = position; rt.sizeDelta = dimensions;
            Text text = go.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size; text.alignment = TextAnchor.MiddleCenter;
            text.color = Ink; text.raycastTarget = false;
            if (!string.IsNullOrEmpty(key)) go.AddComponent<WTLocalizedText>().SetKey(key);
            return text;
        }

        /// <summary>
        /// Shared palette: a near-opaque dark panel colour, a brown button fill and a pale ink for
        /// text.
        /// </summary>
        static readonly Color Panel = new Color(.055f, .048f, .042f, .98f);
        static readonly Color Button = new Color(.14f, .12f, .08f, 1);
        static readonly Color Ink = new Color(.92f, .86f, .70f, 1);
    }
}
