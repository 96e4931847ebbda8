/*
 * Drives a modal confirmation panel with a title, message, confirm button, optional cancel button
 * and an optional currency row under the message. Callers get an instance through
 * FindActiveInstance or FindForScene, which repair the static singleton, then call Show or
 * ShowWithCurrency. Both buttons close the panel before running their callback. Opening and
 * closing both first remove any earlier currency row and restore the message rect, so the layout
 * shift never stacks.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using ElriTec;

namespace quaviNix {
public class UIConfirmation : MonoBehaviour {
    public static UIConfirmation singleton;

    public GameObject panel;
    public Text titleText;
    public Text messageText;
    public Button confirmButton;
    public Button cancelButton;

    GameObject currencyRow;
    /// <summary>
    /// Message offsets saved before the currency shift; they are restored only while
    /// messageRectAdjusted is true.
    /// </summary>
    Vector2 originalMessageOffsetMin;
    Vector2 originalMessageOffsetMax;
    bool messageRectAdjusted;

    const float CurrencyRowHeight = 18f;

    void Awake() {
        singleton = this;
    }

    void OnDestroy() {
        if (singleton == this) singleton = null;
    }

    /// <summary>
    /// Keeps the current singleton if it is usable. Otherwise it adopts the first usable instance
    /// found, inactive ones included, and sets the singleton to null when none qualifies.
    /// </summary>
    public static UIConfirmation FindActiveInstance() {
        if (singleton != null && singleton.IsUsable()) return singleton;

        UIConfirmation[] candidates = FindObjectsByType<UIConfirmation>(FindObjectsInactive.Include);
        foreach (UIConfirmation candidate in candidates) {
            if (candidate != null && candidate.IsUsable()) {
                singleton = candidate;
                return singleton;
            }
        }

        singleton = null;
        return singleton;
    }

    /// <summary>
    /// Prefers a usable instance that belongs to the given scene and otherwise falls back to
    /// FindActiveInstance; either way the result also becomes the singleton.
    /// </summary>
    public static UIConfirmation FindForScene(Scene scene) {
        UIConfirmation[] candidates = FindObjectsByType<UIConfirmation>(FindObjectsInactive.Include);
        foreach (UIConfirmation candidate in candidates) {
            if (candidate != null && candidate.gameObject.scene == scene && candidate.IsUsable()) {
                singleton = candidate;
                return singleton;
            }
        }

        return FindActiveInstance();
    }

    bool IsUsable() {
        return panel != null && messageText != null && confirmButton != null;
    }

    /// <summary>
    /// Fills unassigned title and cancel references by looking up fixed child paths under the
    /// panel; if a child is missing, its reference stays null.
    /// </summary>
    void ResolveOptionalControls() {
        if (panel == null) return;
        if (titleText == null) {
            Transform title = panel.transform.Find("WindowAddon/Text");
            if (title != null) titleText = title.GetComponent<Text>();
        }
        if (cancelButton == null) {
            Transform cancel = panel.transform.Find("ButtonCancel");
            if (cancel != null) cancelButton = cancel.GetComponent<Button>();
        }
    }

    public bool IsShowing {
        get { return panel != null && panel.activeInHierarchy; }
    }

    public void Close() {
        ClearCurrencyRow();
        if (panel != null) panel.SetActive(false);
    }

    public bool Show(string message, UnityAction onConfirm) {
        return Show("Confirmation", message, "Ok", onConfirm, null);
    }

    /// <summary>
    /// Returns false without changing anything if required references are missing or a panel is
    /// already visible, so a second request is dropped rather than queued.
    /// </summary>
    public bool Show(string title, string message, string confirmLabel, UnityAction onConfirm, UnityAction onCancel = null) {
        ResolveOptionalControls();
        if (!IsUsable() || IsShowing) return false;

        ClearCurrencyRow();
        if (titleText != null) titleText.text = title;
        messageText.text = message;
        Text confirmText = confirmButton.GetComponentInChildren<Text>(true);
        if (confirmText != null) confirmText.text = confirmLabel;
        // Closing before the callback lets onConfirm open another confirmation, because IsShowing
        // is already false by then.
        confirmButton.onClick.SetListener(() => {
            Close();
            if (onConfirm != null) onConfirm();
        });

        if (cancelButton != null) {
            Text cancelText = cancelButton.GetComponentInChildren<Text>(true);
            // The cancel label gets the localized text now and is also bound to the ui.cancel key
            // on a WTLocalizedText, which is added when the label lacks one.
            if (cancelText != null) cancelText.text = WTLocalization.Get("ui.cancel");
            WTLocalizedText cancelLabel = cancelText != null ? cancelText.GetComponent<WTLocalizedText>() : null;
            if (cancelLabel == null && cancelText != null)
                cancelLabel = cancelText.gameObject.AddComponent<WTLocalizedText>();
            if (cancelLabel != null)
                cancelLabel.SetKey("ui.cancel");
            cancelButton.onClick.SetListener(() => {
                Close();
                if (onCancel != null) onCancel();
            });
        }

        // Moving to the last sibling draws this panel above its siblings in the same canvas.
        transform.SetAsLastSibling();
        panel.SetActive(true);
        return true;
    }

    public bool ShowWithCurrency(
        string title, string message, string currencyLabel, long bronze,
        string confirmLabel, UnityAction onConfirm, UnityAction onCancel) {
        if (!Show(title, message, confirmLabel, onConfirm, onCancel)) return false;
        CreateCurrencyRow(currencyLabel, bronze);
        return true;
    }

    void CreateCurrencyRow(string label, long bronze) {
        // Needs the message's parent as a RectTransform, because the row is placed in that
        // parent's space.
        if (messageText == null || messageText.rectTransform.parent as RectTransform == null)
            return;

        RectTransform panelRect = messageText.rectTransform.parent as RectTransform;
        RectTransform messageRect = messageText.rectTransform;
        Bounds messageBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(panelRect, messageRect);
        Rect panelSize = panelRect.rect;
        // A zero-sized panel would cause a division by zero when the anchor is normalized below.
        if (panelSize.width <= 0f || panelSize.height <= 0f)
            return;

        // Saved before shifting so that ClearCurrencyRow can restore the message position.
        originalMessageOffsetMin = messageRect.offsetMin;
        originalMessageOffsetMax = messageRect.offsetMax;
        messageRectAdjusted = true;

        // Shift only the message text north and keep scene-authored width,
        // alignment, font size, and line spacing unchanged.
        messageRect.offsetMin += Vector2.up * 20f;

        // Left-aligned, one short line directly below the now-shifted message.
        Vector2 currencyAnchor = new Vector2(messageBounds.min.x + 2f, messageBounds.min.y + 9f);
        // Converts the point from panel space to a 0..1 anchor. For example, panel xMin -100,
        // width 200 and point x -50 give 0.25. Clamping keeps the anchor inside the panel.
        Vector2 normalizedAnchor = new Vector2(
            Mathf.Clamp01((currencyAnchor.x - panelSize.xMin) / panelSize.width),
            Mathf.Clamp01((currencyAnchor.y - panelSize.yMin) / panelSize.height));

        currencyRow = new GameObject(
            "ConfirmationCurrencyRow",
            typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
        currencyRow.transform.SetParent(panelRect, false);

        RectTransform row = currencyRow.GetComponent<RectTransform>();
        // Both anchors collapse to one point, with a left-middle pivot and zero offset, so the
        // row's left edge sits exactly on that point.
        row.anchorMin = row.anchorMax = normalizedAnchor;
        row.pivot = new Vector2(0f, 0.5f);
        row.anchoredPosition = Vector2.zero;
        // The width is the message width less 2 units on each side; the ContentSizeFitter below
        // then resizes the row to its children's preferred size.
        row.sizeDelta = new Vector2(Mathf.Max(0f, messageBounds.size.x - 4f), CurrencyRowHeight);

        HorizontalLayoutGroup layout = currencyRow.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 5f;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        ContentSizeFitter fitter = currencyRow.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Text labelText = CreateCurrencyText(currencyRow.transform, "CurrencyLabel");
        labelText.text = label;
        Text currencyText = CreateCurrencyText(currencyRow.transform, "CurrencyHost");
        WTCurrencyDisplay currencyDisplay = WTCurrencyDisplay.AttachToLegacyText(
            currencyText, null);
        currencyDisplay?.SetBronze(bronze);
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Builds a text child styled like the message text. The overflow modes keep the value on one
    /// unclipped line, and the text ignores raycasts.
    /// </summary>
    Text CreateCurrencyText(Transform parent, string objectName) {
        GameObject go = new GameObject(
            objectName,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(ContentSizeFitter));
        go.transform.SetParent(parent, false);

        Text text = go.GetComponent<Text>();
        text.font = messageText.font;
        text.fontSize = messageText.fontSize;
        text.fontStyle = messageText.fontStyle;
        text.color = messageText.color;
        text.material = messageText.material;
        text.alignment = TextAnchor.MiddleLeft;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.raycastTarget = false;

        ContentSizeFitter fitter = go.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return text;
    }

    void ClearCurrencyRow() {
        // Destroy is deferred to the end of the frame, so the reference is cleared at once.
        if (currencyRow != null) Destroy(currencyRow);
        currencyRow = null;

        if (messageRectAdjusted && messageText != null) {
            messageText.rectTransform.offsetMin = originalMessageOffsetMin;
            messageText.rectTransform.offsetMax = originalMessageOffsetMax;
        }
        messageRectAdjusted = false;
    }
}
}
