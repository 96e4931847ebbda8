/*
 * Defines what a UI theme holds: sprites, colours, fonts and text outline settings, stored in a
 * ScriptableObject asset. It also provides lookups that turn a button variant, text role, icon or
 * panel surface into the value to use. Each lookup is a switch with a default branch, so an
 * unlisted enum value falls back to the primary button art and colour, the primary text colour, no
 * icon, or the dark panel. Colours default to dark, warm tones and unassigned sprites are null.
 * WTUIThemeManager's fallback theme is created holding only these defaults.
 */
using System;
using TMPro;
using UnityEngine;

namespace quaviNix
{
  /// <summary>Sprites for each button interaction state.</summary>
  [Serializable]
  public struct WTUISpriteState
  {
    public Sprite normal;
    public Sprite highlighted;
    public Sprite pressed;
    public Sprite disabled;

    /// <summary>
    /// True only when the normal sprite is assigned; the other three states are not checked.
    /// </summary>
    public bool HasNormal { get { return normal != null; } }
  }

  /// <summary>One paintable UI theme.</summary>
  [CreateAssetMenu(fileName = "WTUITheme", menuName = "Wandering Tales/UI Theme")]
  public sealed class WTUITheme : ScriptableObject
  {
    /// <summary>
    /// Used as the fallback theme's id and, matched by exact string, when WTUIThemeManager picks a
    /// default among the catalogued themes.
    /// </summary>
    public const string DefaultThemeId = "WT_Default";

    public string themeId = DefaultThemeId;
    public string displayName = "Wandering Tales";

    [Header("Window")]
    public Sprite windowFrame;
    public Sprite windowFill;
    public Color windowFillColor = new Color(0.055f, 0.048f, 0.042f, 0.985f);

    [Header("Panels")]
    public Sprite panelLight;
    public Sprite panelDark;
    public Sprite panelHeader;
    public Sprite panelSection;
    public Color panelLightColor = new Color(0.34f, 0.265f, 0.165f, 0.985f);
    public Color panelDarkColor = new Color(0.095f, 0.082f, 0.066f, 0.985f);
    public Color panelHeaderColor = new Color(0.12f, 0.1f, 0.07f, 1f);
    public Color panelSectionColor = new Color(0.065f, 0.056f, 0.046f, 0.72f);
    public Color panelRowColor = new Color(0.13f, 0.112f, 0.088f, 0.95f);

    [Header("Buttons")]
    public Sprite buttonPlate;
    public Sprite buttonIconClose;
    public Sprite buttonIconPlus;
    public Sprite buttonIconMinus;
    public Sprite buttonOpenMark;
    public WTUISpriteState buttonPrimary;
    public WTUISpriteState buttonSecondary;
    public WTUISpriteState buttonDanger;
    public Color buttonPrimaryColor = new Color(0.16f, 0.23f, 0.1f, 1f);
    public Color buttonSecondaryColor = new Color(0.18f, 0.14f, 0.09f, 1f);
    public Color buttonDangerColor = new Color(0.27f, 0.09f, 0.06f, 1f);
    /// <summary>
    /// Color does not clamp, so the channels above 1 are kept. Multiplying by this tint raises red
    /// by 12% and green by 8% and scales blue to 94%.
    /// </summary>
    public Color buttonHighlightTint = new Color(1.12f, 1.08f, 0.94f, 1f);
    public Color buttonPressedTint = new Color(0.72f, 0.68f, 0.58f, 1f);
    public Color buttonDisabledTint = new Color(0.45f, 0.4f, 0.34f, 0.65f);

    [Header("Tabs, slots, guides")]
    public Sprite tabNormal;
    public Sprite tabSelected;
    public Sprite itemSlot;
    public Sprite itemSlotHighlight;
    public Sprite equipmentSlot;
    public Sprite divider;
    public Sprite statRowGuide;
    public Sprite tooltipFrame;
    public Color dividerColor = new Color(0.83f, 0.67f, 0.37f, 0.45f);
    public Color tooltipColor = new Color(0.34f, 0.265f, 0.165f, 0.98f);

    [Header("Controls")]
    public Sprite inputField;
    public Sprite scrollbarTrack;
    public Sprite scrollbarHandle;
    public Color inputFieldColor = new Color(0.055f, 0.048f, 0.04f, 1f);

    [Header("Fonts")]
    public TMP_FontAsset bodyFont;
    public TMP_FontAsset headerFont;

    [Header("Text")]
    public Color textPrimary = new Color(0.97f, 0.94f, 0.88f, 1f);
    public Color textSecondary = new Color(0.98f, 0.93f, 0.82f, 1f);
    public Color textMuted = new Color(0.84f, 0.8f, 0.72f, 1f);
    public Color textHighlight = new Color(0.98f, 0.95f, 0.9f, 1f);
    public Color textDisabled = new Color(0.62f, 0.58f, 0.52f, 1f);
    public Color textPositive = new Color(0.78f, 0.9f, 0.55f, 1f);
    public Color textOutlineColor = new Color(0f, 0f, 0f, 0.78f);
    /// <summary>
    /// The negative y puts the outline 0.85 units right and 0.85 units down from the text.
    /// </summary>
    public Vector2 textOutlineDistance = new Vector2(0.85f, -0.85f);

    [Header("Accents")]
    public Color accentPrimary = new Color(0.83f, 0.67f, 0.37f, 1f);
    public Color accentSecondary = new Color(0.48f, 0.36f, 0.19f, 1f);
    public Color accentDanger = new Color(0.72f, 0.28f, 0.22f, 1f);

    /// <summary>
    /// Primary and any unlisted variant return buttonPrimary. The struct is returned by value, so
    /// changing the result does not alter the theme.
    /// </summary>
    public WTUISpriteState ButtonArt(WTUIButtonVariant variant)
    {
      switch (variant)
      {
        case WTUIButtonVariant.Secondary: return buttonSecondary;
        case WTUIButtonVariant.Danger: return buttonDanger;
        default: return buttonPrimary;
      }
    }

    public Color TextColor(WTUITextRole role)
    {
      switch (role)
      {
        case WTUITextRole.Secondary: return textSecondary;
        case WTUITextRole.Muted: return textMuted;
        case WTUITextRole.Highlight: return textHighlight;
        case WTUITextRole.Positive: return textPositive;
        case WTUITextRole.Disabled: return textDisabled;
        default: return textPrimary;
      }
    }

    /// <summary>
    /// Returns null for None, for any unlisted icon, and when the matching sprite is unassigned.
    /// </summary>
    public Sprite ButtonIcon(WTUIButtonIcon icon)
    {
      switch (icon)
      {
        case WTUIButtonIcon.Close: return buttonIconClose;
        case WTUIButtonIcon.Plus: return buttonIconPlus;
        case WTUIButtonIcon.Minus: return buttonIconMinus;
        default: return null;
      }
    }

    public Color ButtonColor(WTUIButtonVariant variant)
    {
      switch (variant)
      {
        case WTUIButtonVariant.Secondary: return buttonSecondaryColor;
        case WTUIButtonVariant.Danger: return buttonDangerColor;
        default: return buttonPrimaryColor;
      }
    }

    /// <summary>
    /// Header and Section fall back to the dark panel sprite when unassigned, while Light returns
    /// panelLight even if it is null. Row always returns null, although PanelColor still gives it
    /// panelRowColor.
    /// </summary>
    public Sprite PanelSprite(WTUIPanelSurface surface)
    {
     switch (surface)
      {
        case WTUIPanelSurface.Light: return panelLight;
        case WTUIPanelSurface.Header: return panelHeader != null ? panelHeader : panelDark;
        case WTUIPanelSurface.Section: return panelSection != null ? panelSection : panelDark;
        case WTUIPanelSurface.Row: return null;
        default: return panelDark;
      }
    }

    /// <summary>
    /// Unlike PanelSprite there is no fallback here: each listed surface has its own colour, and
    /// Dark and unlisted values share panelDarkColor.
    /// </summary>
    public Color PanelColor(WTUIPanelSurface surface)
    {
      switch (surface)
      {
        case WTUIPanelSurface.Light: return panelLightColor;
        case WTUIPanelSurface.Header: return panelHeaderColor;
        case WTUIPanelSurface.Section: return panelSectionColor;
        case WTUIPanelSurface.Row: return panelRowColor;
        default: return panelDarkColor;
      }
    }
  }
}
