/*
 * Applies a shared WTUITheme to UI components. WTUIApply holds the styling steps for sprites,
 * fonts, colours and outlines. Each WTUIThemeBehaviour subclass subscribes to
 * WTUIThemeManager.ThemeChanged while enabled and also applies WTUIThemeManager.Current as soon as
 * it is enabled. Subclasses cache their Image or text component on first apply and pick a sprite
 * by role, state or surface through a chain of fallbacks, tinting with a theme colour when no
 * sprite is found. The window and the stat row create a decorative child Image on demand, reusing
 * an existing child with the same name.
 */
using System;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Styling helpers used by the themed components below; they return early when the component or
    /// theme they need is null, so callers need no checks.
    /// </summary>
    internal static class WTUIApply
    {
        /// <summary>
        /// Without a sprite, only the colour can change, and a fallback with zero alpha leaves the
        /// current colour untouched. With a sprite, the image is shown untinted and any Outline on
        /// it is turned off.
        /// </summary>
        public static void Sprite(Image image, Sprite sprite, Color fallback, bool preferSliced)
        {
            if (image == null) return;
            if (sprite == null)
            {
                image.color = fallback.a > 0f ? fallback : image.color;
                return;
            }
            image.sprite = sprite;
            // Slicing uses the squared border length, so a sprite with borders (4,4,4,4) gives 64
            // and is sliced. A sprite with all-zero borders gives 0 and is drawn Simple even when
            // slicing is preferred.
            bool sliced = preferSliced && sprite.border.sqrMagnitude > 0.01f;
            image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            image.color = Color.white;
            Outline outline = image.GetComponent<Outline>();
            if (outline != null) outline.enabled = false;
        }

        public static void Font(TMP_Text text, TMP_FontAsset font)
        {
            if (text != null && font != null) text.font = font;
        }

        /// <summary>
        /// The legacy Text counterpart of StyleText, without the font or padding changes. An
        /// outline alpha at or below 0.01 disables any Outline; otherwise an Outline is added if
        /// missing and synced to the theme.
        /// </summary>
        public static void StyleLegacy(Text text, WTUITheme theme, Color color)
        {
            if (text == null || theme == null) return;
            text.color = color;
            Outline outline = text.GetComponent<Outline>();
            if (theme.textOutlineColor.a <= 0.01f)
            {
                if (outline != null) outline.enabled = false;
                return;
            }
            if (outline == null) outline = text.gameObject.AddComponent<Outline>();
            outline.enabled = true;
            outline.effectColor = theme.textOutlineColor;
            outline.effectDistance = theme.textOutlineDistance;
            outline.useGraphicAlpha = true;
        }

        public static void StyleText(TMP_Text text, WTUITheme theme, Color color, bool header = false)
        {
            if (text == null || theme == null) return;
            // Header text takes headerFont only when the theme has one, else bodyFont. Font
            // ignores a null font, so the current font stays if both are null.
            Font(text, header && theme.headerFont != null ? theme.headerFont : theme.bodyFont);
            text.color = color;
            text.extraPadding = true;
            Outline outline = text.GetComponent<Outline>();
            if (theme.textOutlineColor.a <= 0.01f)
            {
                if (outline != null) outline.enabled = false;
                return;
            }
            if (outline == null) outline = text.gameObject.AddComponent<Outline>();
            outline.enabled = true;
            outline.effectColor = theme.textOutlineColor;
            outline.effectDistance = theme.textOutlineDistance;
            outline.useGraphicAlpha = true;
        }

        /// <summary>
        /// An icon sprite for the icon takes precedence: it replaces the plate, keeps its aspect
        /// and hides the label. Otherwise the variant's normal art, or else theme.buttonPlate, is
        /// applied with slicing preferred, and the variant colour tints it only when both are
        /// missing.
        /// </summary>
        public static void ButtonChrome(Image image, TMP_Text label, WTUITheme theme, WTUIButtonVariant variant, WTUIButtonIcon icon)
        {
            if (image == null || theme == null) return;
            Sprite iconSprite = theme.ButtonIcon(icon);
            if (iconSprite != null)
            {
                image.sprite = iconSprite;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = Color.white;
                DisableOutline(image);
                if (label != null) label.enabled = false;
                return;
            }
            // Reset because an earlier pass with an icon may have turned preserveAspect on.
            image.preserveAspect = false;
            WTUISpriteState art = theme.ButtonArt(variant);
            Sprite sprite = art.normal != null ? art.normal : theme.buttonPlate;
            Sprite(image, sprite, theme.ButtonColor(variant), true);
            if (label != null)
            {
                // Re-enabled because an earlier pass with an icon may have hidden the label.
                label.enabled = true;
                StyleText(label, theme, theme.textPrimary);
            }
        }

        public static void DisableOutline(Graphic graphic)
        {
            if (graphic == null) return;
            Outline outline = graphic.GetComponent<Outline>();
            if (outline != null) outline.enabled = false;
        }
    }

    public abstract class WTUIThemeBehaviour : MonoBehaviour
    {
        public abstract void ApplyTheme(WTUITheme theme);

        /// <summary>
        /// Applying right after subscribing lets a component enabled after a theme change still
        /// pick up the current theme. Current may be null, and every override returns early on
        /// null. Overrides of OnEnable and OnDisable must call base to keep the subscription
        /// paired.
        /// </summary>
        protected virtual void OnEnable()
        {
            WTUIThemeManager.ThemeChanged += ApplyTheme;
            ApplyTheme(WTUIThemeManager.Current);
        }

        protected virtual void OnDisable()
        {
            WTUIThemeManager.ThemeChanged -= ApplyTheme;
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIWindow : WTUIThemeBehaviour
    {
        /// <summary>
        /// Name used to find a frame child from an earlier apply, so reapplying never adds a second
        /// frame.
        /// </summary>
        private const string FrameName = "WTUIWindowFrame";
        private Image fill;
        private Image frame;

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (fill == null) fill = GetComponent<Image>();
            WTUIApply.Sprite(fill, theme.windowFill, theme.windowFillColor, true);
            EnsureFrame();
            if (frame == null) return;
            // With no windowFrame in the theme, the frame is hidden as both component and
            // GameObject. Otherwise it is drawn untinted, sliced if the sprite has borders, and
            // ignores raycasts.
            bool enabled = theme.windowFrame != null;
            frame.enabled = enabled;
            frame.gameObject.SetActive(enabled);
            if (!enabled) return;
            frame.sprite = theme.windowFrame;
            frame.type = theme.windowFrame.border.sqrMagnitude > 0.01f ? Image.Type.Sliced : Image.Type.Simple;
            frame.color = Color.white;
            frame.raycastTarget = false;
            Outline legacyOutline = GetComponent<Outline>();
            if (legacyOutline != null) legacyOutline.enabled = false;
        }

        private void EnsureFrame()
        {
            if (frame != null) return;
            Transform existing = transform.Find(FrameName);
            if (existing != null)
            {
                frame = existing.GetComponent<Image>();
                return;
            }
            // The frame stretches over the window with 6 units of overhang on every side. It is
            // made the last sibling so it draws above the window's other children.
            var go = new GameObject(FrameName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-6f, -6f);
            rt.offsetMax = new Vector2(6f, 6f);
            frame = go.GetComponent<Image>();
            frame.raycastTarget = false;
            go.transform.SetAsLastSibling();
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIPanel : WTUIThemeBehaviour
    {
        public WTUIPanelSurface surface;
        private Image image;

        /// <summary>
        /// Like most setters here, this restyles at once only while active and enabled. Otherwise
        /// the new value is applied by the ApplyTheme call that OnEnable triggers.
        /// </summary>
        public void SetSurface(WTUIPanelSurface value)
        {
            surface = value;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            // Row surfaces are drawn Simple; every other surface may be sliced.
            bool sliced = surface != WTUIPanelSurface.Row;
            WTUIApply.Sprite(image, theme.PanelSprite(surface), theme.PanelColor(surface), sliced);
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIButtonChrome : WTUIThemeBehaviour
    {
        public WTUIButtonVariant variant = WTUIButtonVariant.Secondary;
        public WTUIButtonIcon icon = WTUIButtonIcon.None;
        private Image image;

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            // The label is the first TMP_Text among the children, inactive ones included.
            WTUIApply.ButtonChrome(image, GetComponentInChildren<TMP_Text>(true), theme, variant, icon);
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUILegacyText : WTUIThemeBehaviour
    {
        public WTUITextRole role;
        private Text text;

        /// <summary>
        /// Unlike the other setters, this applies the current theme even while the component is
        /// disabled.
        /// </summary>
        public void SetRole(WTUITextRole value)
        {
            role = value;
            ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (text == null) text = GetComponent<Text>();
            WTUIApply.StyleLegacy(text, theme, theme.TextColor(role));
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIText : WTUIThemeBehaviour
    {
        public WTUITextRole role;
        private TMP_Text text;

        public void SetRole(WTUITextRole value)
        {
            role = value;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (text == null) text = GetComponent<TMP_Text>();
            // Secondary and Highlight roles get the header font; all other roles use the body
            // font.
            bool header = role == WTUITextRole.Secondary || role == WTUITextRole.Highlight;
            WTUIApply.StyleText(text, theme, theme.TextColor(role), header);
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUITab : WTUIThemeBehaviour
    {
        public bool selected;
        private Image image;
        private TMP_Text label;

        public void SetSelected(bool value)
        {
            selected = value;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            if (label == null) label = GetComponentInChildren<TMP_Text>(true);
            // If the sprite for the current state is missing, the other state's sprite is used, so
            // a theme with one tab sprite still draws both states. The button colours tint only
            // when neither sprite exists.
            Sprite sprite = selected ? theme.tabSelected : theme.tabNormal;
            if (sprite == null) sprite = selected ? theme.tabNormal : theme.tabSelected;
            Color fallback = selected ? theme.buttonPrimaryColor : theme.buttonSecondaryColor;
            WTUIApply.Sprite(image, sprite, fallback, true);
            // Selected tabs use highlight text and unselected tabs use muted text.
            if (label != null) WTUIApply.StyleText(label, theme, selected ? theme.textHighlight : theme.textMuted);
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIItemSlot : WTUIThemeBehaviour
    {
        public bool highlighted;
        private Image image;

        public void SetHighlighted(bool value)
        {
            highlighted = value;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            // The fallback order is the highlight sprite (only when highlighted and set), then
            // itemSlot, then equipmentSlot. panelDarkColor tints the slot when all three are
            // missing.
            Sprite sprite = highlighted && theme.itemSlotHighlight != null ? theme.itemSlotHighlight : theme.itemSlot;
            if (sprite == null) sprite = theme.equipmentSlot;
            WTUIApply.Sprite(image, sprite, theme.panelDarkColor, true);
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUISectionHeader : WTUIThemeBehaviour
    {
        public TMP_Text label;
        private Image image;

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            if (image != null)
            {
                // A set panelSection supplies both the sprite and the colour; otherwise the
                // panelHeader pair is used.
                Sprite sprite = theme.panelSection != null ? theme.panelSection : theme.panelHeader;
                Color color = theme.panelSection != null ? theme.panelSectionColor : theme.panelHeaderColor;
                WTUIApply.Sprite(image, sprite, color, true);
            }
            // The label is the assigned field, else this object's TMP_Text, else the first child
            // TMP_Text, inactive ones included.
            if (label == null) label = GetComponent<TMP_Text>();
            if (label == null) label = GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                WTUIApply.StyleText(label, theme, theme.textSecondary, true);
                // Only Left, TopLeft and BottomLeft are moved to MidlineLeft; centred, right and
                // other left alignments are kept.
                if (label.alignment == TextAlignmentOptions.Left ||
                    label.alignment == TextAlignmentOptions.TopLeft ||
                    label.alignment == TextAlignmentOptions.BottomLeft)
                    label.alignment = TextAlignmentOptions.MidlineLeft;
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIStatRow : WTUIThemeBehaviour
    {
        public TMP_Text label;
        public TMP_Text value;
        public bool mutedLabel = true;
        private Image guide;

        /// <summary>
        /// Replaces both text references; a null leaves that side unstyled in ApplyTheme.
        /// </summary>
        public void Bind(TMP_Text labelText, TMP_Text valueText)
        {
            label = labelText;
            value = valueText;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (label != null)
            {
                // The alignments are forced on every apply, with the label on the left and the
                // value on the right.
                label.alignment = TextAlignmentOptions.Left;
                WTUIApply.StyleText(label, theme, mutedLabel ? theme.textMuted : theme.textPrimary);
            }
            if (value != null)
            {
                value.alignment = TextAlignmentOptions.Right;
                WTUIApply.StyleText(value, theme, theme.textPrimary);
            }
            EnsureGuide();
            if (guide == null) return;
            // statRowGuide falls back to divider. When both are null, Sprite alone would keep the
            // old colour if dividerColor had zero alpha, so the next line sets it directly.
            Sprite guideSprite = theme.statRowGuide != null ? theme.statRowGuide : theme.divider;
            WTUIApply.Sprite(guide, guideSprite, theme.dividerColor, false);
            if (guideSprite == null) guide.color = theme.dividerColor;
        }

        private void EnsureGuide()
        {
            if (guide != null) return;
            Transform existing = transform.Find("RowGuide");
            if (existing != null)
            {
                guide = existing.GetComponent<Image>();
                return;
            }
            // The guide is a strip 2 units high pinned to the row's bottom edge, inset 4% from
            // each side by anchors 0.04 to 0.96, and it ignores raycasts.
            var go = new GameObject("RowGuide", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.04f, 0f);
            rt.anchorMax = new Vector2(0.96f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(0f, 2f);
            rt.anchoredPosition = Vector2.zero;
            guide = go.GetComponent<Image>();
            guide.raycastTarget = false;
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUIDivider : WTUIThemeBehaviour
    {
        private Image image;

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            // With no divider sprite, dividerColor is set directly even at zero alpha, as for the
            // stat row guide. With a sprite, it is drawn Simple with its aspect preserved.
            WTUIApply.Sprite(image, theme.divider, theme.dividerColor, false);
            if (image == null) return;
            if (theme.divider == null)
            {
                image.color = theme.dividerColor;
            }
            else
            {
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class WTUITooltip : WTUIThemeBehaviour
    {
        private Image image;
        private TMP_Text body;

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            if (image == null) image = GetComponent<Image>();
            // The frame may be sliced. tooltipColor tints only when the theme has no tooltipFrame.
            WTUIApply.Sprite(image, theme.tooltipFrame, theme.tooltipColor, true);
            // The body is the first TMP_Text among the children, inactive ones included, cached
            // after it is first found.
            if (body == null) body = GetComponentInChildren<TMP_Text>(true);
            if (body != null) WTUIApply.StyleText(body, theme, theme.textPrimary);
        }
    }
}
