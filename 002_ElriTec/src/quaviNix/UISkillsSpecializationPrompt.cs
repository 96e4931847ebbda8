/*
 * Attaches a specialization picker to the skills window and lets the local player choose or change
 * their specialization through a modal over that window. A static hook runs after each scene load
 * and adds one copy of this component to the UISkills object. Update builds the UI the first time
 * the skills panel is open, and closes the modal when the panel closes. OpenSelector fills the
 * modal with one button per choice, AskConfirm swaps those for Confirm and Cancel, and Confirm
 * sends the change to the player. The `pending` field carries the chosen id between these steps,
 * and Escape is routed to Cancel only while the modal is showing.
 */
using ElriTec;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Together with the check in TryAttach, this keeps a single prompt on each skills window.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UISkillsSpecializationPrompt : MonoBehaviour
    {
        /// <summary>
        /// Height of the banner in pixels; its width comes from anchors set in EnsureUi.
        /// </summary>
        const float BannerHeight = 54f;
        /// <summary>
        /// Fixed palette shared by every element built in code below.
        /// </summary>
        static readonly Color Window = new Color(0.055f, 0.048f, 0.042f, 0.985f);
        static readonly Color Dark = new Color(0.095f, 0.082f, 0.066f, 0.985f);
        static readonly Color Gold = new Color(0.83f, 0.67f, 0.37f, 1f);
        static readonly Color Ink = new Color(0.92f, 0.86f, 0.7f, 1f);
        static readonly Color Muted = new Color(0.68f, 0.62f, 0.51f, 1f);
        UISkills skills;
        RectTransform banner;
        RectTransform overlay;
        RectTransform blocker;
        RectTransform modal;
        CanvasGroup modalGroup;
        Canvas overlayCanvas;
        TMP_Text bannerText;
        TMP_Text modalTitle;
        TMP_Text modalBody;
        Transform choiceRoot;
        /// <summary>
        /// Id picked in the choice list and awaiting Confirm; None means nothing is pending.
        /// </summary>
        SpecializationId pending;
        /// <summary>
        /// Tracks registration with UICancelRouter so the handler is never added or removed twice.
        /// </summary>
        bool escapeRegistered;

        /// <summary>
        /// Runs once after the first scene loads. Removing the handler before adding it leaves
        /// exactly one subscription even if this runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            TryAttach();
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { TryAttach(); }

        /// <summary>
        /// Searches inactive objects too, so a skills window that starts hidden is still found.
        /// Nothing is added when the component already exists, so repeated scene loads do not stack
        /// copies.
        /// </summary>
        static void TryAttach()
        {
            if (FindAnyObjectByType(typeof(UISkills), FindObjectsInactive.Include) is UISkills skillWindow && skillWindow.GetComponent<UISkillsSpecializationPrompt>() == null)
                skillWindow.gameObject.AddComponent<UISkillsSpecializationPrompt>();
        }

        /// <summary>
        /// TryAttach adds this component to the UISkills object itself, so the lookup on the same
        /// GameObject finds it.
        /// </summary>
        void Awake() { skills = GetComponent<UISkills>(); }

        void Update()
        {
            if (skills == null || skills.panel == null) return;
            WTWindowTransition transition = skills.panel.GetComponent<WTWindowTransition>();
            // When the panel is hidden or its transition is closing, an open modal is cancelled so
            // `pending` is cleared. Otherwise SetModalVisible only hides, and it does nothing if
            // the UI has not been built yet.
            if (!skills.panel.activeSelf || transition != null && transition.IsClosing)
            {
                if (overlay != null && overlay.gameObject.activeSelf) Cancel();
                else SetModalVisible(false);
                return;
            }
            // Lazy build: the UI is created on the first frame the panel is open and reused after
            // that.
            EnsureUi();
            if (banner != null) banner.gameObject.SetActive(false);
            // Re-raising every frame keeps the overlay above any siblings added to the panel
            // later.
            if (overlay != null && overlay.gameObject.activeSelf) overlay.SetAsLastSibling();
        }

        /// <summary>
        /// Dropping the Escape handler here stops the router from calling into a disabled
        /// component.
        /// </summary>
        void OnDisable() { UnregisterEscape(); }

        /// <summary>
        /// Also wired to the banner's CHOOSE button. It returns without opening when there is no
        /// local player, the specialization is None, the current level is below 10, or the base
        /// class is Unknown.
        /// </summary>
        public void OpenSelector()
        {
            Player player = Player.localPlayer;
            if (player == null || player.specialization == SpecializationId.None || player.level.current < 10 || player.baseClass == PlayerBaseClass.Unknown) return;
            EnsureUi();
            overlay.SetAsLastSibling();
            RebuildChoices(player);
            bool needsSelection = player.specialization == SpecializationId.None;
            modalTitle.text = WTLocalization.Get(needsSelection ? "ui.choose_specialization" : "ui.change_specialization");
            WTLocalization.UseReadableFont(modalTitle);
            modalBody.text = needsSelection ? "Select a specialization. This sets your available skills." : "Current: " + PlayerSpecializationCatalog.DisplayName(player.specialization) + "\nYour available skills will change.";
            SetModalVisible(true);
        }

        /// <summary>
        /// Clears the previous buttons, then adds one per choice for the player's base class. Each
        /// button takes 0.48 of the area, stacked from the top: choice 0 spans 0.52–1.0 and choice
        /// 1 spans 0.04–0.52.
        /// </summary>
        void RebuildChoices(Player player)
        {
            for (int i = choiceRoot.childCount - 1; i >= 0; i--) Destroy(choiceRoot.GetChild(i).gameObject);
            SpecializationId[] choices = PlayerSpecializationCatalog.GetChoices(player.baseClass);
            for (int i = 0; i < choices.Length; i++)
            {
                SpecializationId id = choices[i];
                // The current specialization gets a green tint and a "CURRENT" tag. Clicking it
                // does nothing, so only other choices lead to confirmation.
                bool current = id == player.specialization;
                string label = (current ? "CURRENT" : "AVAILABLE") + "\n" +
                    PlayerSpecializationCatalog.DisplayName(id) + "\n" +
                    PlayerSpecializationCatalog.ChoiceSummary(id);
                Color color = current ? new Color(0.16f, 0.18f, 0.1f, 1f) : Dark;
                Button button = TextButton(choiceRoot, id.ToString(), label, color, Gold, () =>
                {
                    if (!current) AskConfirm(id);
                }, 12f);
                Stretch(button.GetComponent<RectTransform>(), 0f, 1f - (i + 1) * 0.48f, 1f, 1f - i * 0.48f);
            }
        }

        /// <summary>
        /// Stores the chosen id in `pending`, rewrites the title and body, and replaces the choice
        /// list with Confirm and Cancel. Wording depends on whether the player already has a
        /// specialization, so first picks and changes read differently.
        /// </summary>
        void AskConfirm(SpecializationId id)
        {
            Player player = Player.localPlayer;
            pending = id;
            string detail = PlayerSpecializationCatalog.DisplayName(id);
            if (player == null || player.specialization == SpecializationId.None)
            {
                modalTitle.text = WTLocalization.Get("ui.choose_spec_confirm", detail);
                modalBody.text = PlayerSpecializationCatalog.ConfirmationBody(id);
            }
            else
            {
                string previous = PlayerSpecializationCatalog.DisplayName(player.specialization);
                modalTitle.text = WTLocalization.Get("ui.change_specialization") + "?";
                modalBody.text = WTLocalization.Get("ui.change_spec_body", previous, detail);
            }
            // Removes the choice buttons so only the two action buttons remain.
            for (int i = choiceRoot.childCount - 1; i >= 0; i--) Destroy(choiceRoot.GetChild(i).gameObject);
            string confirmLabel = player != null && player.specialization != SpecializationId.None ? WTLocalization.Get("ui.change_specialization") : "Confirm";
            Component confirm = TextButton(choiceRoot, "Confirm", confirmLabel, new Color(0.16f, 0.2f, 0.1f, 1f), Gold, Confirm, 13f);
            WTLocalization.UseReadableFont(confirm.GetComponentInChildren<TMP_Text>());
            // Confirm takes the left half (0–0.48) and Cancel the right half (0.52–1), both in the
            // 0.52–0.92 band.
            Stretch(confirm.GetComponent<RectTransform>(), 0f, 0.52f, 0.48f, 0.92f);
            Component cancel = TextButton(choiceRoot, "Cancel", "Cancel", new Color(0.27f, 0.09f, 0.06f, 1f), Gold, Cancel, 14f);
            TMP_Text cancelText = cancel.GetComponentInChildren<TMP_Text>();
            // Hands the Cancel text to WTLocalizedText with the "ui.cancel" key in place of the
            // literal label.
            cancelText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.cancel");
            Stretch(cancel.GetComponent<RectTransform>(), 0.52f, 0.52f, 1f, 0.92f);
        }

        /// <summary>
        /// With no player or no pending id, it falls back to Cancel. A non-null denial from the
        /// player is shown in the body and the modal stays open. Otherwise the enum is sent to
        /// CmdChangeSpecialization as an int, then cleared and the modal hidden.
        /// </summary>
        void Confirm()
        {
            Player player = Player.localPlayer;
            if (player == null || pending == SpecializationId.None) { Cancel(); return; }
            string denial = player.GetSpecializationChangeDenial(pending);
            if (denial != null) { modalBody.text = denial; return; }
            player.CmdChangeSpecialization((int)pending);
            pending = SpecializationId.None;
            SetModalVisible(false);
        }

        void Cancel()
        {
            pending = SpecializationId.None;
            SetModalVisible(false);
        }

        /// <summary>
        /// Does nothing before EnsureUi has run. Showing raises the overlay, recomputes its sort
        /// order and registers Escape; hiding unregisters it. The modal's CanvasGroup alpha,
        /// interactability and raycast blocking follow the same flag.
        /// </summary>
        void SetModalVisible(bool visible)
        {
            if (overlay == null) return;
            overlay.gameObject.SetActive(visible);
            if (visible)
            {
                overlay.SetAsLastSibling();
                RefreshOverlaySorting();
                RegisterEscape();
            }
            else
                UnregisterEscape();
            if (modalGroup != null)
            {
                modalGroup.alpha = visible ? 1f : 0f;
                modalGroup.interactable = visible;
                modalGroup.blocksRaycasts = visible;
            }
        }

        /// <summary>
        /// Returns true only when it closed an open modal; false when the overlay is absent or
        /// hidden.
        /// </summary>
        bool HandleEscape()
        {
            if (overlay == null || !overlay.gameObject.activeSelf) return false;
            Cancel();
            return true;
        }

        void RegisterEscape()
        {
            if (escapeRegistered) return;
            UICancelRouter.Register(HandleEscape);
            escapeRegistered = true;
        }

        void UnregisterEscape()
        {
            if (!escapeRegistered) return;
            UICancelRouter.Unregister(HandleEscape);
            escapeRegistered = false;
        }

        /// <summary>
        /// GetComponentsInParent starts with the overlay's own Canvas, so that one is skipped to
        /// find the nearest enclosing canvas. The overlay sorts 32 above it, e.g. parent order 10
        /// gives 42, and 32 if no other canvas is found.
        /// </summary>
        void RefreshOverlaySorting()
        {
            if (overlayCanvas == null || overlay == null) return;
            Canvas parent = null;
            Canvas[] canvases = overlay.GetComponentsInParent<Canvas>(true);
            for (int i = 0; i < canvases.Length; i++)
                if (canvases[i] != overlayCanvas) { parent = canvases[i]; break; }
            overlayCanvas.sortingOrder = parent != null ? parent.sortingOrder + 32 : 32;
        }

        /// <summary>
        /// Builds everything once; a non-null `overlay` marks the UI as built. It creates the
        /// hidden banner, then a full-panel overlay holding a dimming blocker and a centred 460×380
        /// modal with title, body and a choices area.
        /// </summary>
        void EnsureUi()
        {
            if (overlay != null) return;
            RectTransform skillPanel = skills.panel.GetComponent<RectTransform>();
            banner = ImagePanel(skillPanel, "WTSpecializationBanner", Dark, Gold, 1f, false);
            banner.anchorMin = new Vector2(0.03f, 1f);
            banner.anchorMax = new Vector2(0.97f, 1f);
            banner.pivot = new Vector2(0.5f, 1f);
            banner.sizeDelta = new Vector2(0f, BannerHeight);
            banner.anchoredPosition = new Vector2(0f, -8f);
            bannerText = Label(banner, "Choose Specialization", 13f, TextAlignmentOptions.MidlineLeft, Ink);
            bannerText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.choose_specialization");
            Stretch(bannerText.rectTransform, 0.03f, 0.12f, 0.62f, 0.88f);
            Button choose = TextButton(banner, "ChooseButton", "CHOOSE", new Color(0.16f, 0.2f, 0.1f, 1f), Gold, OpenSelector, 12f);
            Stretch(choose.GetComponent<RectTransform>(), 0.64f, 0.16f, 0.97f, 0.84f);
            banner.gameObject.SetActive(false);

            overlay = Empty(skillPanel, "WTSpecializationOverlay");
            Stretch(overlay, 0f, 0f, 1f, 1f);
            // A nested Canvas with override sorting lets sortingOrder lift the overlay over the
            // panel. The GraphicRaycaster lets its buttons receive clicks on that canvas.
            overlayCanvas = overlay.gameObject.AddComponent<Canvas>();
            overlayCanvas.overrideSorting = true;
            overlay.gameObject.AddComponent<GraphicRaycaster>();
            RefreshOverlaySorting();
            // The blocker is a raycast target, so clicks on the panel behind the modal are
            // absorbed.
            blocker = ImagePanel(overlay, "WTSpecializationBlocker", new Color(0.02f, 0.018f, 0.015f, 0.72f), Color.clear, 0f, true);
            Stretch(blocker, 0f, 0f, 1f, 1f);
            modal = ImagePanel(overlay, "WTSpecializationModal", Window, Gold, 2f, true);
            modal.anchorMin = modal.anchorMax = new Vector2(0.5f, 0.5f);
            modal.pivot = new Vector2(0.5f, 0.5f);
            modal.sizeDelta = new Vector2(460f, 380f);
            modal.anchoredPosition = Vector2.zero;
            modalGroup = modal.gameObject.AddComponent<CanvasGroup>();
            modalTitle = Label(modal, "Choose Specialization", 18f, TextAlignmentOptions.Center, Gold);
            Stretch(modalTitle.rectTransform, 0.06f, 0.82f, 0.94f, 0.96f);
            modalBody = Label(modal, "", 13f, TextAlignmentOptions.TopLeft, Muted);
            modalBody.textWrappingMode = TextWrappingModes.Normal;
            modalBody.overflowMode = TextOverflowModes.Overflow;
            Stretch(modalBody.rectTransform, 0.07f, 0.62f, 0.93f, 0.8f);
            RectTransform choices = Empty(modal, "Choices");
            Stretch(choices, 0.07f, 0.08f, 0.93f, 0.6f);
            choiceRoot = choices;
            overlay.SetAsLastSibling();
            // The overlay starts hidden; only OpenSelector shows it.
            SetModalVisible(false);
        }

        static RectTransform Empty(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Adds an Outline only when both the width and the colour's alpha are positive. The offset
        /// (w, −w) shifts it right and down; the blocker passes clear and 0, so it gets none.
        /// </summary>
        static RectTransform ImagePanel(Transform parent, string name, Color color, Color outline, float outlineWidth, bool raycastTarget)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = raycastTarget;
            if (outlineWidth > 0f && outline.a > 0f)
            {
                Outline shadow = go.AddComponent<Outline>();
                shadow.effectColor = outline;
                shadow.effectDistance = new Vector2(outlineWidth, -outlineWidth);
            }
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Labels do not catch raycasts, so clicks pass through the text to the button image behind
        /// it.
        /// </summary>
        static TMP_Text Label(Transform parent, string value, float size, TextAlignmentOptions alignment, Color color)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value; text.fontSize = size; text.alignment = alignment; text.color = color;
            text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// A button is an outlined image panel with a centred label inset 5% horizontally and 8%
        /// vertically.
        /// </summary>
        static Button TextButton(Transform parent, string name, string label, Color color, Color outline, UnityEngine.Events.UnityAction action, float fontSize)
        {
            RectTransform rect = ImagePanel(parent, name, color, outline, 1f, true);
            Button button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(action);
            TMP_Text text = Label(rect, label, fontSize, TextAlignmentOptions.Center, Ink);
            Stretch(text.rectTransform, 0.05f, 0.08f, 0.95f, 0.92f);
            return button;
        }

        /// <summary>
        /// Anchors are fractions of the parent, and the zero offsets make the rect fill that box
        /// exactly. For example, (0, 0, 1, 1) fills the parent.
        /// </summary>
        static void Stretch(RectTransform rect, float x0, float y0, float x1, float y1)
        {
            rect.anchorMin = new Vector2(x0, y0);
            rect.anchorMax = new Vector2(x1, y1);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
