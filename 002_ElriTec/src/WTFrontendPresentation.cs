/*
 * Restyles an existing login screen and character-selection screen at runtime. It finds their
 * controllers in the scene, locates child objects by exact name, and attaches or configures theme
 * components from WTUIThemeManager.Current. Start makes one attempt, and LateUpdate retries each
 * screen every frame until its styling completes, because each Apply method returns without
 * setting its flag while a controller, panel or theme is missing. Each screen is styled once,
 * guarded by its flag, while character rows and list transparency are reapplied every frame.
 * Resolve has to run before the Apply methods, since they read only the cached references it
 * fills.
 */
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

public sealed class WTFrontendPresentation : MonoBehaviour
{
    /// <summary>
    /// Used both as the fallback login header text and as the character-selection screen title.
    /// </summary>
    const string CharacterTitle = "WANDERING TALES";
    /// <summary>
    /// Loaded through Resources.Load; when a sprite is found, it is shown in the title art image
    /// and the text header is hidden.
    /// </summary>
    const string LoginTitleResourcePath = "UI/Frontend/WT_Frontend_Login_Title";
    /// <summary>
    /// Target background alpha for the character list panel, reapplied every frame by
    /// ApplyCharacterListTransparency.
    /// </summary>
    const float CharacterListBackgroundAlpha = 0.52f;

    /// <summary>
    /// Controller references cached by Resolve; each stays null until a matching object exists in
    /// the scene, inactive objects included.
    /// </summary>
    UILogin login;
    UICharacterSelection selection;
    UICharacterSelectionPresentation selectionPresentation;
    /// <summary>
    /// Panel roots copied from the controllers' panel fields on every Resolve call.
    /// </summary>
    GameObject loginPanel;
    GameObject selectionPanel;
    /// <summary>
    /// Found once by name under the selection panel and then kept while it is non-null.
    /// </summary>
    GameObject characterListPanel;
    /// <summary>
    /// Set only at the end of a completed Apply pass and never reset, so once true the matching
    /// Apply method returns immediately even if called again.
    /// </summary>
    bool loginStyled;
    bool selectionStyled;

    /// <summary>
    /// Returns the component already on the host or adds one, so repeated calls never stack
    /// duplicates; a null host yields null.
    /// </summary>
    public static WTFrontendPresentation Ensure(GameObject host)
    {
        if (host == null) return null;
        WTFrontendPresentation presentation = host.GetComponent<WTFrontendPresentation>();
        if (presentation == null) presentation = host.AddComponent<WTFrontendPresentation>();
        return presentation;
    }

    void Start()
    {
        Resolve();
        ApplyLoginPresentation();
        ApplyCharacterSelectionPresentation();
    }

    /// <summary>
    /// Re-resolves and retries a screen only while its flag is unset or its references are null;
    /// after styling, losing a reference triggers Resolve again but no restyle, because the flag
    /// short-circuits the Apply method.
    /// </summary>
    void LateUpdate()
    {
        if (!loginStyled || login == null || loginPanel == null)
        {
            Resolve();
            ApplyLoginPresentation();
        }

        if (!selectionStyled || selection == null || selectionPanel == null)
        {
            Resolve();
            ApplyCharacterSelectionPresentation();
        }

        ThemeCharacterRows();
        ApplyCharacterListTransparency();
    }

    /// <summary>
    /// Each controller is searched for only while its cache is null, but the panel fields are
    /// recopied on every call so a changed panel reference is picked up; the list panel is looked
    /// up once by a depth-first name search.
    /// </summary>
    void Resolve()
    {
        if (login == null) login = FindAnyObjectByType<UILogin>(FindObjectsInactive.Include);
        if (selection == null) selection = FindAnyObjectByType<UICharacterSelection>(FindObjectsInactive.Include);
        if (selectionPresentation == null) selectionPresentation = FindAnyObjectByType<UICharacterSelectionPresentation>(FindObjectsInactive.Include);

        if (login != null) loginPanel = login.panel;
        if (selection != null) selectionPanel = selection.panel;
        if (selectionPanel != null && characterListPanel == null)
        {
            Transform list = FindDescendant(selectionPanel.transform, "Character List Panel");
            if (list != null) characterListPanel = list.gameObject;
        }
    }

    void ApplyLoginPresentation()
    {
        // Returning here without setting loginStyled is what lets LateUpdate retry on the next
        // frame.
        if (loginStyled || login == null || loginPanel == null) return;

        WTUITheme theme = WTUIThemeManager.Current;
        if (theme == null) return;

        WTUIWindow window = loginPanel.GetComponent<WTUIWindow>();
        if (window == null) window = loginPanel.AddComponent<WTUIWindow>();
        window.ApplyTheme(theme);

        Transform windowFrame = FindDirectChild(loginPanel.transform, "WTUIWindowFrame");
        // Index 1 makes the frame the second child, so under UI sibling draw order it renders
        // above the first child and below every later sibling.
        if (windowFrame != null) windowFrame.SetSiblingIndex(1);

        Transform logoBackground = FindDescendant(loginPanel.transform, "LogoBackground");
        if (logoBackground != null)
        {
            WTUIPanel logoPanel = logoBackground.GetComponent<WTUIPanel>();
            if (logoPanel == null) logoPanel = logoBackground.gameObject.AddComponent<WTUIPanel>();
            logoPanel.SetSurface(WTUIPanelSurface.Light);
        }

        Transform headerTransform = FindDescendant(loginPanel.transform, "TextHeader");
        Text title = headerTransform != null ? headerTransform.GetComponent<Text>() : null;
        // When this sprite loads, the text header is disabled; when it doesn't, the header shows
        // CharacterTitle at size 24 with the Highlight role.
        Sprite titleArt = Resources.Load<Sprite>(LoginTitleResourcePath);
        Transform titleArtTransform = FindDirectChild(loginPanel.transform, "WT Login Title Art");
        Image titleImage = titleArtTransform != null ? titleArtTransform.GetComponent<Image>() : null;
        if (titleImage != null && titleArt != null)
        {
            titleImage.sprite = titleArt;
            titleImage.preserveAspect = true;
            titleImage.raycastTarget = false;
        }

        if (title != null)
        {
            // Header visibility depends only on whether the sprite loaded, not on whether the
            // title art image was found.
            bool foundTitleArt = titleArt != null;
            title.enabled = !foundTitleArt;
            if (!foundTitleArt)
            {
                title.text = CharacterTitle;
                title.fontSize = 24;
                title.alignment = TextAnchor.MiddleCenter;
                WTUILegacyText headerLabel = title.GetComponent<WTUILegacyText>();
                if (headerLabel == null) headerLabel = title.gameObject.AddComponent<WTUILegacyText>();
                headerLabel.SetRole(WTUITextRole.Highlight);
            }
        }

        // Each helper returns quietly when its label, field or dropdown is missing, so a partly
        // built panel still gets the rest of its styling.
        StyleLoginLabel("TextName", "ACCOUNT");
        StyleLoginInputVisual(login.accountInput);
        StyleLoginLabel("TextPass", "PASSWORD");
        StyleLoginInputVisual(login.passwordInput);
        StyleLoginLabel("TextServer", "SERVER");
        StyleLoginDropdownVisual(login.serverDropdown);

        StyleLoginButtonVisual(login.loginButton, "LOGIN", WTUIButtonVariant.Primary);
        StyleLoginButtonVisual(login.registerButton, "CREATE ACCOUNT", WTUIButtonVariant.Secondary);
        StyleLoginButtonVisual(login.quitButton, "QUIT", WTUIButtonVariant.Secondary);
        Transform statusTransform = login.statusText != null ? login.statusText.transform : null;
        if (statusTransform != null)
        {
            WTUILegacyText status = statusTransform.GetComponent<WTUILegacyText>();
            if (status == null) status = statusTransform.gameObject.AddComponent<WTUILegacyText>();
            status.SetRole(WTUITextRole.Secondary);
        }

        if (login.cancelButton != null)
        {
            StyleLoginButtonVisual(login.cancelButton, "CANCEL", WTUIButtonVariant.Danger);
        }

        // The host and dedicated buttons and the server panel are shown only in the Editor; in a
        // player build they are deactivated and not restyled.
        if (login.hostButton != null) login.hostButton.gameObject.SetActive(Application.isEditor);
        if (login.dedicatedButton != null) login.dedicatedButton.gameObject.SetActive(Application.isEditor);

        Transform serverPanel = FindDescendant(loginPanel.transform, "PanelServer");
        if (serverPanel != null) serverPanel.gameObject.SetActive(Application.isEditor);
        if (Application.isEditor && serverPanel != null)
        {
            StyleLoginButtonVisual(login.hostButton, "SERVER & PLAY", WTUIButtonVariant.Secondary);
            StyleLoginButtonVisual(login.dedicatedButton, "SERVER ONLY", WTUIButtonVariant.Secondary);
        }

        // Set last, so an exception earlier in the pass leaves the flag unset and the pass runs
        // again next frame.
        loginStyled = true;
    }

    void ApplyCharacterSelectionPresentation()
    {
        // Same guard pattern as the login pass: a missing controller, panel or theme leaves
        // selectionStyled false for a retry.
        if (selectionStyled || selection == null || selectionPanel == null) return;

        WTUITheme theme = WTUIThemeManager.Current;
        if (theme == null) return;

        Transform top = FindDirectChild(selectionPanel.transform, "TopPanel");
        Transform bottom = FindDirectChild(selectionPanel.transform, "BottomPanel");
        // The top and bottom bars keep their children but lose their background image and stop
        // catching raycasts.
        DisablePanelVisual(top);
        DisablePanelVisual(bottom);

        if (top != null)
        {
            Transform titleTransform = FindDescendant(top, "CharacterSelectionText");
            Text titleText = titleTransform != null ? titleTransform.GetComponent<Text>() : null;
            if (titleText != null)
            {
                titleText.text = CharacterTitle;
                titleText.fontSize = 30;
                titleText.alignment = TextAnchor.MiddleLeft;
                WTUILegacyText role = titleText.GetComponent<WTUILegacyText>();
                if (role == null) role = titleText.gameObject.AddComponent<WTUILegacyText>();
                role.SetRole(WTUITextRole.Highlight);
                RectTransform rt = titleText.rectTransform;
                // Anchors and pivot sit at the parent's top-left corner, so the title's top-left
                // is placed 54 units right of that corner and 24 units down, in a 420 by 48 box.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(54f, -24f);
                rt.sizeDelta = new Vector2(420f, 48f);
            }

            Transform line = FindDescendant(top, "Line");
            if (line != null) line.gameObject.SetActive(false);
        }

        if (characterListPanel != null)
        {
            RectTransform listRect = characterListPanel.GetComponent<RectTransform>();
            if (listRect != null)
            {
                // Anchored to the middle of the parent's left edge with a left-centre pivot: the
                // list sits 52 units in from the left edge, 22 units above centre, and is 390 by
                // 570.
                listRect.anchorMin = new Vector2(0f, 0.5f);
                listRect.anchorMax = new Vector2(0f, 0.5f);
                listRect.pivot = new Vector2(0f, 0.5f);
                listRect.anchoredPosition = new Vector2(52f, 22f);
                listRect.sizeDelta = new Vector2(390f, 570f);
            }

            WTUIWindow listWindow = characterListPanel.GetComponent<WTUIWindow>();
            if (listWindow == null) listWindow = characterListPanel.AddComponent<WTUIWindow>();
            listWindow.ApplyTheme(theme);

            Transform listTitle = FindDescendant(characterListPanel.transform, "Title");
            if (listTitle != null)
            {
                Text listTitleText = listTitle.GetComponent<Text>();
                if (listTitleText != null)
                {
                    listTitleText.text = "CHARACTERS";
                    listTitleText.fontSize = 18;
                    listTitleText.alignment = TextAnchor.MiddleCenter;
                    WTUILegacyText role = listTitleText.GetComponent<WTUILegacyText>();
                    if (role == null) role = listTitleText.gameObject.AddComponent<WTUILegacyText>();
                    role.SetRole(WTUITextRole.Highlight);
                }
            }
        }

        // The buttons use bottom-left anchoring except QUIT. CREATE spans 52 to 241 and DELETE
        // spans 253 to 442, leaving a 12-unit gap, and ENTER WORLD spans 52 to 442 (52 + 390)
        // above them, matching the list's 52 to 442 width.
        StyleButton(selection.createButton, "CREATE", WTUIButtonVariant.Secondary, new Vector2(52f, 52f), new Vector2(189f, 40f), new Vector2(0f, 0f));
        StyleButton(selection.deleteButton, "DELETE", WTUIButtonVariant.Danger, new Vector2(253f, 52f), new Vector2(189f, 40f), new Vector2(0f, 0f));
        StyleButton(selection.startButton, "ENTER WORLD", WTUIButtonVariant.Primary, new Vector2(52f, 102f), new Vector2(390f, 46f), new Vector2(0f, 0f));
        // With anchor and pivot at (1, 0), the position (-42, 42) puts QUIT's bottom-right corner
        // 42 units left of and 42 units above the parent's bottom-right corner.
        StyleButton(selection.quitButton, "QUIT", WTUIButtonVariant.Secondary, new Vector2(-42f, 42f), new Vector2(100f, 36f), new Vector2(1f, 0f));

        if (bottom != null)
        {
            Transform bottomLine = FindDescendant(bottom, "Line");
            if (bottomLine != null) bottomLine.gameObject.SetActive(false);
        }

        selectionStyled = true;
    }

    /// <summary>
    /// Runs every frame because rows can be created after the one-time styling pass. Inactive rows
    /// are included. Components are added only when missing, but SetVariant, ApplyTheme and SetRole
    /// are called again on every pass.
    /// </summary>
    void ThemeCharacterRows()
    {
        if (characterListPanel == null) return;

        UICharacterSelectionEntry[] entries = characterListPanel.GetComponentsInChildren<UICharacterSelectionEntry>(true);
        for (int i = 0; i < entries.Length; ++i)
        {
            UICharacterSelectionEntry entry = entries[i];
            if (entry == null) continue;

            Button button = entry.GetComponent<Button>();
            if (button != null)
            {
                WTUIButton themedButton = button.GetComponent<WTUIButton>();
                if (themedButton == null) themedButton = button.gameObject.AddComponent<WTUIButton>();
                themedButton.SetVariant(WTUIButtonVariant.Secondary);
                themedButton.ApplyTheme(WTUIThemeManager.Current);
            }

            Text[] texts = entry.GetComponentsInChildren<Text>(true);
            for (int t = 0; t < texts.Length; ++t)
            {
                WTUILegacyText label = texts[t].GetComponent<WTUILegacyText>();
                if (label == null) label = texts[t].gameObject.AddComponent<WTUILegacyText>();
                // Texts come back in hierarchy order, so the first Text in a row gets the Primary
                // role and every later one gets Secondary.
                label.SetRole(t == 0 ? WTUITextRole.Primary : WTUITextRole.Secondary);
            }
        }
    }

    void ApplyCharacterListTransparency()
    {
        if (characterListPanel == null) return;

        Image listImage = characterListPanel.GetComponent<Image>();
        // The tolerance check skips the write when the alpha is already within 0.001 of the
        // target, so the color is not reassigned every frame once set.
        if (listImage == null || Mathf.Abs(listImage.color.a - CharacterListBackgroundAlpha) < 0.001f) return;

        Color color = listImage.color;
        color.a = CharacterListBackgroundAlpha;
        listImage.color = color;
    }

    /// <summary>
    /// Reads loginPanel without a null check; it is called only from ApplyLoginPresentation after
    /// that method has confirmed the panel exists.
    /// </summary>
    void StyleLoginLabel(string objectName, string caption)
    {
        Transform label = FindDescendant(loginPanel.transform, objectName);
        if (label == null) return;
        Text text = label.GetComponent<Text>();
        if (text != null)
        {
            text.text = caption;
            text.fontSize = 13;
            text.alignment = TextAnchor.MiddleRight;
            WTUILegacyText role = text.GetComponent<WTUILegacyText>();
            if (role == null) role = text.gameObject.AddComponent<WTUILegacyText>();
            role.SetRole(WTUITextRole.Secondary);
        }
    }

    /// <summary>
    /// Reads the current theme itself. Without a theme or an Image, only the text roles are
    /// applied: the typed text gets Primary and a Text placeholder gets Secondary.
    /// </summary>
    static void StyleLoginInputVisual(InputField field)
    {
        if (field == null) return;

        WTUITheme theme = WTUIThemeManager.Current;
        Image image = field.GetComponent<Image>();
        if (theme != null && image != null)
        {
            image.sprite = theme.inputField;
            // Sliced is chosen only when the theme sprite has a non-zero border (squared magnitude
            // of the border Vector4 above 0.01); a borderless or null sprite falls back to Simple.
            image.type = theme.inputField != null && theme.inputField.border.sqrMagnitude > 0.01f ? Image.Type.Sliced : Image.Type.Simple;
            image.color = theme.inputFieldColor;
        }

        if (field.textComponent != null)
        {
            WTUILegacyText role = field.textComponent.GetComponent<WTUILegacyText>();
            if (role == null) role = field.textComponent.gameObject.AddComponent<WTUILegacyText>();
            role.SetRole(WTUITextRole.Primary);
        }

        Text placeholder = field.placeholder as Text;
        if (placeholder != null)
        {
            WTUILegacyText role = placeholder.GetComponent<WTUILegacyText>();
            if (role == null) role = placeholder.gameObject.AddComponent<WTUILegacyText>();
            role.SetRole(WTUITextRole.Secondary);
        }
    }

    /// <summary>
    /// Restyles the dropdown face the same way as an input field; only the caption text gets a
    /// role, and the option list items are left untouched.
    /// </summary>
    static void StyleLoginDropdownVisual(Dropdown dropdown)
    {
        if (dropdown == null) return;

        WTUITheme theme = WTUIThemeManager.Current;
        Image image = dropdown.GetComponent<Image>();
        if (theme != null && image != null)
        {
            image.sprite = theme.inputField;
            image.type = theme.inputField != null && theme.inputField.border.sqrMagnitude > 0.01f ? Image.Type.Sliced : Image.Type.Simple;
            image.color = theme.inputFieldColor;
        }

        if (dropdown.captionText != null)
        {
            WTUILegacyText role = dropdown.captionText.GetComponent<WTUILegacyText>();
            if (role == null) role = dropdown.captionText.gameObject.AddComponent<WTUILegacyText>();
            role.SetRole(WTUITextRole.Primary);
        }
    }

    static void StyleLoginButtonVisual(Button button, string caption, WTUIButtonVariant variant)
    {
        if (button == null) return;

        // The caption goes to the first Text found under the button, inactive children included.
        Text text = button.GetComponentInChildren<Text>(true);
        if (text != null) text.text = caption;

        WTUIButton themed = button.GetComponent<WTUIButton>();
        if (themed == null) themed = button.gameObject.AddComponent<WTUIButton>();
        themed.SetVariant(variant);
        themed.SetIcon(WTUIButtonIcon.None);
        themed.ApplyTheme(WTUIThemeManager.Current);
    }

    /// <summary>
    /// A single anchor value serves as anchorMin, anchorMax and pivot, defaulting to the centre
    /// (0.5, 0.5) when null. The position is therefore measured from that anchor point to the same
    /// relative point on the button.
    /// </summary>
    static void StyleButton(Button button, string caption, WTUIButtonVariant variant, Vector2 position, Vector2 size, Vector2? anchor = null)
    {
        if (button == null) return;

        RectTransform rt = button.GetComponent<RectTransform>();
        Vector2 pivot = anchor ?? new Vector2(0.5f, 0.5f);
        if (rt != null)
        {
            rt.anchorMin = pivot;
            rt.anchorMax = pivot;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
        }

        Text text = button.GetComponentInChildren<Text>(true);
        if (text != null) text.text = caption;

        WTUIButton themed = button.GetComponent<WTUIButton>();
        if (themed == null) themed = button.gameObject.AddComponent<WTUIButton>();
        themed.SetVariant(variant);
        themed.SetIcon(WTUIButtonIcon.None);
        themed.ApplyTheme(WTUIThemeManager.Current);
    }

    /// <summary>
    /// Hides only the Image component; the panel GameObject and its children stay active.
    /// </summary>
    static void DisablePanelVisual(Transform panel)
    {
        if (panel == null) return;
        Image image = panel.GetComponent<Image>();
        if (image != null)
        {
            image.enabled = false;
            image.raycastTarget = false;
        }
    }

    /// <summary>
    /// Checks immediate children only, with an exact ordinal name match, and returns the first
    /// match in child order.
    /// </summary>
    static Transform FindDirectChild(Transform root, string name)
    {
        if (root == null) return null;
        for (int i = 0; i < root.childCount; ++i)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, name, System.StringComparison.Ordinal)) return child;
        }
        return null;
    }

    /// <summary>
    /// Depth-first pre-order search: each child is checked, then its whole subtree, before moving
    /// on to the next sibling. The first match in that order wins, so a shallower object with the
    /// same name under a later sibling is not returned.
    /// </summary>
    static Transform FindDescendant(Transform root, string name)
    {
        if (root == null) return null;

        for (int i = 0; i < root.childCount; ++i)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, name, System.StringComparison.Ordinal)) return child;
            Transform found = FindDescendant(child, name);
            if (found != null) return found;
        }

        return null;
    }
}
