/*
 * Themes a Unity UI Button from the current WTUITheme. SetVariant and SetIcon store a choice and
 * reapply the theme at once only while the component is active and enabled. ApplyTheme styles the
 * image and labels, then picks a sprite-swap or color-tint transition, and finally shows or hides
 * a small "opens panel" mark child. WTUIElementId is plain data: an element id and a window id,
 * both empty by default.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    public sealed class WTUIButton : WTUIThemeBehaviour
    {
        public WTUIButtonVariant variant;
        public WTUIButtonIcon icon;
        public bool opensPanel;
        Button button;
        Image image;

        public void SetVariant(WTUIButtonVariant value)
        {
            variant = value;
            // While inactive or disabled, the new variant is only stored; it shows on the next
            // ApplyTheme call.
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public void SetIcon(WTUIButtonIcon value)
        {
            icon = value;
            if (isActiveAndEnabled) ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            if (theme == null) return;
            // Button always exists because of RequireComponent, but Image does not, so image can
            // stay null here and is passed on as is.
            if (button == null) button = GetComponent<Button>();
            if (image == null) image = GetComponent<Image>();
            // The true argument includes inactive children, so hidden labels are styled too.
            TMP_Text label = GetComponentInChildren<TMP_Text>(true);
            WTUIApply.ButtonChrome(image, label, theme, variant, icon);

            // A few legacy UGUI buttons still contain Text labels. Keep them
            // aligned with the theme.
            Text legacyText = GetComponentInChildren<Text>(true);
            if (legacyText != null)
            {
                // A button counts as having an icon only if the theme also supplies a sprite for
                // it; without that art the legacy text stays visible and themed.
                bool hasIcon = icon != WTUIButtonIcon.None && theme.ButtonIcon(icon) != null;
                legacyText.enabled = !hasIcon; // do not cover the generated sigil with an old glyph
                if (!hasIcon) WTUIApply.StyleLegacy(legacyText, theme, theme.textPrimary);
            }

            // Prefer a distinct raster state when art exists. Color transitions
            // are kept as a graceful fallback.
            WTUISpriteState states = theme.ButtonArt(variant);
            ColorBlock colors = button.colors;
            colors.disabledColor = theme.buttonDisabledTint;
            colors.fadeDuration = 0.08f;
            // Sprite swap needs an icon-less button with normal art plus at least one other state.
            // For example, with only normal and pressed, the highlighted, selected and disabled
            // sprites all fall back to normal.
            if (icon == WTUIButtonIcon.None && states.normal != null && (states.highlighted != null || states.pressed != null || states.disabled != null))
            {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState
                {
                    highlightedSprite = states.highlighted != null ? states.highlighted : states.normal,
                    pressedSprite = states.pressed != null ? states.pressed : states.normal,
                    selectedSprite = states.highlighted != null ? states.highlighted : states.normal,
                    disabledSprite = states.disabled != null ? states.disabled : states.normal
                };
                // Tints are white in sprite mode so the swapped art shows uncolored; disabledColor
                // still keeps the theme tint set above.
                colors.normalColor = Color.white;
                colors.highlightedColor = Color.white;
                colors.pressedColor = Color.white;
                colors.selectedColor = Color.white;
            }
            else
            {
                button.transition = Selectable.Transition.ColorTint;
                colors.normalColor = Color.white;
                colors.highlightedColor = theme.buttonHighlightTint;
                colors.pressedColor = theme.buttonPressedTint;
                colors.selectedColor = theme.buttonHighlightTint;
            }
            // ColorBlock is a struct, so the edited copy only takes effect once it is assigned
            // back.
            button.colors = colors;

            EnsureOpenMark(theme);
        }

        void EnsureOpenMark(WTUITheme theme)
        {
            // Only direct children with this exact name are searched, so repeated theme passes
            // reuse one mark instead of adding more.
            Transform childTransform = transform.Find("WTUIButtonMark");
            // A mark that is not needed is deactivated rather than destroyed, so it is reused if
            // opensPanel is set again.
            if (!opensPanel || theme == null || theme.buttonOpenMark == null)
            {
                if (childTransform != null) childTransform.gameObject.SetActive(false);
                return;
            }
            Image mark = childTransform != null ? childTransform.GetComponent<Image>() : null;
            if (mark == null)
            {
                GameObject child = new GameObject("WTUIButtonMark", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                child.transform.SetParent(transform, false);
                RectTransform rect = child.GetComponent<RectTransform>();
                // The mark is pinned to the middle of the right edge, 5 units inside it, at 7 by
                // 7.
                rect.anchorMin = rect.anchorMax = new Vector2(1f, .5f);
                rect.pivot = new Vector2(1f, .5f);
                rect.anchoredPosition = new Vector2(-5, 0);
                rect.sizeDelta = new Vector2(7, 7);
                mark = child.GetComponent<Image>();
                // The mark does not take raycasts, so clicks on it still reach the button.
                mark.raycastTarget = false;
            }
            mark.gameObject.SetActive(true);
            mark.sprite = theme.buttonOpenMark;
            mark.preserveAspect = true;
            mark.color = Color.white;
            // Moving it to last sibling draws it above the label and the button's other children.
            mark.transform.SetAsLastSibling();
        }
    }

    // Stable authored identity survives prefab unpacking and scene moves.
    [DisallowMultipleComponent]
    public sealed class WTUIElementId : MonoBehaviour
    {
        public string id = string.Empty;
        public string windowId = string.Empty;
    }
}
