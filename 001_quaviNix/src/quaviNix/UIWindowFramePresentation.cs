/*
 * Draws a sliced frame sprite over a UI window by adding or reusing a named child image. The
 * sprite comes from a theme asset that is loaded from Resources on first use and cached in a
 * static field. Apply finds the existing frame child by name or creates one. It then stretches the
 * frame a few units past the window edges and moves it to the top of the sibling order. Finally it
 * sets up the image so it does not catch raycasts or take part in layout.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix {
    /// <summary>
    /// Assignable illustrated frame data. The stock artwork remains available
    /// when this asset has not yet been assigned an authored overlay sprite.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales/UI Window Frame Theme", fileName = "WanderingTales_WindowFrameTheme")]
    public sealed class UIWindowFrameTheme : ScriptableObject {
        public Sprite frameSprite;
    }

    /// <summary>
    /// Presentation-only frame adornment. Matching child names let
    /// the same centralized call update every current and future window.
    /// </summary>
    public static class UIWindowFramePresentation {
        const string ThemeResourcePath = "UI/WanderingTales_WindowFrameTheme";
        const string FrameObjectName = "WanderingTalesWindowFrame";
        static UIWindowFrameTheme theme;

        static Sprite FrameSprite {
            get {
                // While no asset has been found, each access tries the load again, so an asset
                // added later is still picked up.
                if (theme == null) theme = Resources.Load<UIWindowFrameTheme>(ThemeResourcePath);
                return theme != null ? theme.frameSprite : null;
            }
        }

        public static void Apply(RectTransform window) {
            if (window == null) return;

            Sprite sprite = FrameSprite;
            // Without a sprite, the window is left unchanged and a warning is logged on every
            // call.
            if (sprite == null) {
                Debug.LogWarning("Wandering Tales window-frame theme is missing its sprite.");
                return;
            }

            Transform existing = window.Find(FrameObjectName);
            // Reusing the child with the fixed name keeps repeated Apply calls from stacking
            // several frames on one window.
            RectTransform frame = existing != null ? existing.GetComponent<RectTransform>() : CreateFrame(window);
            if (frame == null) return;

            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.one;
            // Offsets of 4 units on each side make the frame 8 units larger than the window, so a
            // 200×100 window gets a 208×108 frame.
            frame.offsetMin = new Vector2(-4.0f, -4.0f);
            frame.offsetMax = new Vector2(4.0f, 4.0f);
            // As the last sibling, the frame draws above the window's other children.
            frame.SetAsLastSibling();

            Image image = frame.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.preserveAspect = false;
            // With raycasts off, the overlay does not take clicks meant for the controls beneath
            // it.
            image.raycastTarget = false;
            image.color = Color.white;
            // With ignoreLayout set, a layout group on the window does not position or size the
            // frame like a regular item.
            frame.GetComponent<LayoutElement>().ignoreLayout = true;
        }

        static RectTransform CreateFrame(RectTransform window) {
            var frameObject = new GameObject(FrameObjectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
            RectTransform frame = frameObject.GetComponent<RectTransform>();
            frame.SetParent(window, false);
            return frame;
        }
    }
}
