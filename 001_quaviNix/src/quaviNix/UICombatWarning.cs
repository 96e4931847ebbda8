/*
 * Shows one short combat warning at a time in a HUD text. Show writes the localized message, picks
 * a colour for the warning type, sets full opacity and records when fading should start; Update
 * then fades the canvas group to zero once that time passes. The static singleton is set in Awake
 * and cleared on destroy, and Show only logs a warning when no instance exists. The untranslated
 * message is kept so that a language change while the warning is visible can render it again.
 */
using UnityEngine;
using UnityEngine.UI;
using ElriTec;

namespace quaviNix {
[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(Text))]
public class UICombatWarning : MonoBehaviour
{
    public static UICombatWarning singleton;

    [Header("Timing")]
    public float visibleDuration = 0.7f;
    public float fadeDuration = 0.25f;

    [Header("Colours")]
    public Color outOfRangeColor = new Color(0.9f, 0.15f, 0.15f, 1f);
    public Color notEnoughManaColor = new Color(1.0f, 0.85f, 0.15f, 1f);
    public Color invalidTargetColor = new Color(1.0f, 0.45f, 0.1f, 1f);
    public Color globalCooldownColor = new Color(0.65f, 0.85f, 1.0f, 1f);

    private CanvasGroup canvasGroup;
    private Text messageText;
    private string shownSource;
    private float fadeStartTime;

    void Awake()
    {
        singleton = this;
        canvasGroup = GetComponent<CanvasGroup>();
        messageText = GetComponent<Text>();
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        messageText.raycastTarget = false;
        // Unsubscribed in OnDestroy so the static event no longer calls this component after it is
        // destroyed.
        WTLocalization.LanguageChanged += OnLanguageChanged;
    }

    void OnDestroy()
    {
        WTLocalization.LanguageChanged -= OnLanguageChanged;
        if (singleton == this) singleton = null;
    }

    void OnLanguageChanged(string language)
    {
        if (canvasGroup != null && canvasGroup.alpha > 0f && messageText != null)
            messageText.text = WTLocalization.PresentSystem(shownSource);
    }

    void Update()
    {
        if (canvasGroup.alpha <= 0f) return;
        // Unscaled time keeps the hold and the fade running even when the game's time scale is
        // zero.
        if (Time.unscaledTime < fadeStartTime) return;

        // The 0.01 floor caps the speed at 100 alpha per second. With the default 0.25 the speed
        // is 4, so full alpha reaches zero in 0.25 seconds.
        float fadeSpeed = 1f / Mathf.Max(0.01f, fadeDuration);
        canvasGroup.alpha = Mathf.MoveTowards(canvasGroup.alpha, 0f, fadeSpeed * Time.unscaledDeltaTime);
    }

    Color GetWarningColor(CombatWarningType type)
    {
        switch (type)
        {
            case CombatWarningType.NotEnoughMana: return notEnoughManaColor;
            case CombatWarningType.InvalidTarget: return invalidTargetColor;
            case CombatWarningType.GlobalCooldown: return globalCooldownColor;
            default: return outOfRangeColor;
        }
    }

    public static void Show(string message, CombatWarningType type)
    {
        if (type == CombatWarningType.GlobalCooldown) return;

        if (singleton == null)
        {
            Debug.LogWarning("UICombatWarning is missing from the HUD Canvas.");
            return;
        }

        singleton.shownSource = message;
        singleton.messageText.text = WTLocalization.PresentSystem(message);
        singleton.messageText.color = singleton.GetWarningColor(type);
        singleton.canvasGroup.alpha = 1f;
        singleton.fadeStartTime = Time.unscaledTime + singleton.visibleDuration;
    }
}
}
