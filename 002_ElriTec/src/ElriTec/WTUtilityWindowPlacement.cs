/*
 * Gives utility windows a remembered on-screen position and keeps that position inside their
 * canvas. Positions are stored in PlayerPrefs as fractions of the window's parent size, under keys
 * made of a prefix, a window key and "x", "y" or "Dragged". AttachKnownWindows finds each window
 * type, uses reflection to reach its public panel object, adds this component to it and calls
 * Configure with a key and a default offset. Apply builds the target either from the saved
 * fraction or from the default fraction of the canvas, then clamps it inside the canvas. Every
 * LateUpdate, windows whose key ends in Inventory, Character or Vendor either save a drag or are
 * re-placed; other windows are placed once and then left alone.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>UI references for one attached unit frame.</summary>
    public sealed class WTAttachedUnitFrame
    {
        /// <summary>
        /// This class only holds references. Nothing here assigns or validates them, so each stays
        /// null until set.
        /// </summary>
        public GameObject root;
        public RectTransform rect;
        public Text nameText;
        public Image healthFill;
        public Text healthText;
        public Button clickButton;
        public GameObject commands;
        public Button autoAttackButton;
        public Button defendButton;
        public Button unsummonButton;
    }

    /// <summary>Remembers every utility window's position and places it inside the canvas.</summary>
    [DefaultExecutionOrder(21000)]
    public sealed class WTUtilityWindowPlacement : MonoBehaviour
    {
        /// <summary>
        /// The prefix is public so Manages can recognize these keys. A full key looks like the
        /// prefix plus a window name plus "x", "y" or "Dragged".
        /// </summary>
        public const string ResetPrefsPrefix = "WT_WindowPos_";
        const string Inventory = "Inventory";
        const string Character = "Character";
        const string Vendor = "Vendor";
        const string Skills = "Skills";
        const string Quests = "Quests";

        RectTransform rect;
        string key;
        Vector2 defaultNormalized;
        bool placed;
        bool draggedThisFrame;

        public static bool Manages(string prefsKey)
        {
            // An empty key, or one without the prefix, is never managed.
            if (string.IsNullOrEmpty(prefsKey) ||
                !prefsKey.StartsWith(ResetPrefsPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            // StartsWith is used here because the remainder still carries the "x", "y" or
            // "Dragged" suffix. For example, the prefix followed by "Vendory" matches Vendor.
            string windowKey = prefsKey.Substring(ResetPrefsPrefix.Length);
            return windowKey.StartsWith(Inventory, StringComparison.Ordinal) ||
                windowKey.StartsWith(Character, StringComparison.Ordinal) ||
                windowKey.StartsWith(Vendor, StringComparison.Ordinal) ||
                windowKey.StartsWith(Skills, StringComparison.Ordinal) ||
                windowKey.StartsWith(Quests, StringComparison.Ordinal);
        }

        /// <summary>
        /// Deletes the saved keys for all five windows, then calls Apply(true) on every instance.
        /// Apply(true) places each window at its default and saves that spot again, which is why
        /// PlayerPrefs.Save is called a second time.
        /// </summary>
        public static void ResetSavedPositions()
        {
            ClearSaved(Inventory);
            ClearSaved(Character);
            ClearSaved(Vendor);
            ClearSaved(Skills);
            ClearSaved(Quests);
            PlayerPrefs.Save();
            // Including inactive objects means hidden windows are reset too.
            var placements = FindObjectsByType<WTUtilityWindowPlacement>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < placements.Length; i++)
            {
                placements[i].Apply(true);
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Quests and any unknown key share the last default. Each value is multiplied by the
        /// canvas size, so on a 1920x1080 canvas, Inventory's (0.72, 0.02) becomes (1382.4, 21.6)
        /// before clamping.
        /// </summary>
        public static Vector2 DefaultFor(string windowKey)
        {
            // Normalized offsets from the center of the canvas.
            switch (windowKey)
            {
                case Inventory:
                    return new Vector2(0.72f, 0.02f);
                case Character:
                    return new Vector2(-0.72f, -0.18f);
                case Vendor:
                    return new Vector2(-0.72f, 0.62f);
                case Skills:
                    return new Vector2(-0.48f, 0.02f);
                case Quests:
                default:
                    return new Vector2(-0.28f, 0.16f);
            }
        }

        public void Configure(string windowKey, Vector2 normalized)
        {
            // Because the key ends with windowKey, OwnsRoot can later test the key by its suffix.
            key = ResetPrefsPrefix + windowKey;
            defaultNormalized = normalized;
            // Configure may run more than once, and Attach reuses existing components.
            rect = transform as RectTransform;
            // Without a saved position the window is placed again at its default.
            if (!PlayerPrefs.HasKey(key + "x"))
            {
                // If the component was enabled before Configure, OnEnable already ran Apply with
                // no key and set placed. Clearing placed here stops Apply from returning early for
                // windows that are not re-placed every frame.
                placed = false;
            }
            Apply(false);
        }

        /// <summary>
        /// If this runs before Configure, defaultNormalized is still zero, so the window goes to
        /// the canvas center.
        /// </summary>
        void OnEnable() { Apply(false); }

        // Runs after layout so the window ends each frame at its placed position.
        void LateUpdate()
        {
            // Under DefaultExecutionOrder(21000), this LateUpdate runs after scripts with lower
            // order values.
            CommitFrame();
        }

        /// <summary>Marks the window as dragged so its position is saved on the next frame.</summary>
        public void OnWindowDrag(PointerEventData eventData)
        {
            // Before Configure there is no key to save under, so drags are ignored.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            draggedThisFrame = true;
        }

        /// <summary>Saves a dragged position once per frame, otherwise re-applies the placement.</summary>
        public void CommitFrame()
        {
            // Only keys ending in Inventory, Character or Vendor get per-frame handling. For all
            // other keys this returns at once.
            if (!OwnsRoot(key))
            {
                return;
            }
            // A drag saves the current fraction and sets the Dragged flag, so Apply will honour
            // even a near-zero save later. Returning before Apply leaves the dragged position
            // unclamped for this frame.
            if (draggedThisFrame)
            {
                draggedThisFrame = false;
                Save();
                PlayerPrefs.SetInt(key + "Dragged", 1);
                placed = true;
                return;
            }
            // Without a drag, the window is re-placed every frame. If the canvas or parent
            // shrinks, this pulls it back inside.
            Apply(false);
        }

        static bool OwnsRoot(string prefsKey)
        {
            if (string.IsNullOrEmpty(prefsKey))
            {
                return false;
            }

            return prefsKey.EndsWith(Inventory, StringComparison.Ordinal) ||
                prefsKey.EndsWith(Character, StringComparison.Ordinal) ||
                prefsKey.EndsWith(Vendor, StringComparison.Ordinal);
        }

        void Apply(bool forceDefault)
        {
            // Apply may run before Configure, so the root is resolved here as well.
            if (rect == null)
            {
                rect = transform as RectTransform;
            }
            // Placement needs a RectTransform parent. Without one, Apply does nothing.
            if (rect == null || !(rect.parent is RectTransform parent))
            {
                return;
            }

            // The space is the nearest Canvas above the window, or the window's parent if there is
            // no Canvas.
            var canvasRoot = ScreenSpace(rect);
            if (canvasRoot == null)
            {
                return;
            }
            // A width of 1 or less means layout has not sized the rects yet. Returning here leaves
            // placed unchanged, so a later call can still place the window.
            if (canvasRoot.rect.width <= 1f || parent.rect.width <= 1f)
            {
                return;
            }
            var safeRect = canvasRoot.rect;
            var safeSize = safeRect.size;

            var normalized = defaultNormalized;
            bool hasSaved = !string.IsNullOrEmpty(key) &&
                PlayerPrefs.HasKey(key + "x");
            bool hasSavedFraction = false;
            if (!forceDefault && hasSaved)
            {
                var saved = new Vector2(
                    PlayerPrefs.GetFloat(key + "x"),
                    PlayerPrefs.GetFloat(key + "y"));
                // A saved fraction is trusted only if its squared length is at least 0.004, or if
                // it came from a drag. For example, (0.05, 0.03) gives 0.0034, so an undragged
                // save falls back to the default.
                if (saved.sqrMagnitude >= 0.004f ||
                    PlayerPrefs.GetInt(key + "Dragged", 0) != 0)
                {
                    normalized = saved;
                    hasSavedFraction = true;
                }
            }
            else if (!forceDefault && placed && !OwnsRoot(key))
            {
                // Once placed, windows that are not re-applied every frame keep their position.
                return;
            }

            // A saved position is a fraction of the parent; defaults and
            // near-zero saves that were never dragged are fractions of the canvas.
            var wanted = hasSavedFraction
                ? Vector2.Scale(normalized, parent.rect.size)
                : ToParent(parent, canvasRoot, Vector2.Scale(normalized, safeSize));
            // Setting placed here is what lets non-root windows skip every later Apply(false).
            rect.anchoredPosition = ClampInside(rect, wanted, canvasRoot);
            placed = true;
            // For a forced default, the resulting position becomes the new saved fraction.
            if (forceDefault)
            {
                Save();
            }
        }

        /// <summary>
        /// This deletes the keys but does not call PlayerPrefs.Save. ResetSavedPositions makes that
        /// call.
        /// </summary>
        static void ClearSaved(string windowKey)
        {
            string prefix = ResetPrefsPrefix + windowKey;
            PlayerPrefs.DeleteKey(prefix + "x");
            PlayerPrefs.DeleteKey(prefix + "y");
            PlayerPrefs.DeleteKey(prefix + "Dragged");
        }

        void Save()
        {
            if (rect == null || !(rect.parent is RectTransform parent) || parent.rect.width <= 1f)
            {
                return;
            }
            // Positions are stored as fractions of the parent size. For example, an anchored x of
            // 384 in a 1920-wide parent saves 0.2.
            PlayerPrefs.SetFloat(key + "x", rect.anchoredPosition.x / parent.rect.width);
            PlayerPrefs.SetFloat(key + "y", rect.anchoredPosition.y / parent.rect.height);
        }

        /// <summary>Clamps one utility-window candidate inside the visible canvas,
        /// accounting for the window's own current scale/pivot.</summary>
        public static Vector2 Clamp(RectTransform window, Vector2 wanted)
        {
            // A null window passes through unchanged.
            if (window == null)
            {
                return wanted;
            }
            return ClampInside(window, wanted, ScreenSpace(window));
        }

        static RectTransform ScreenSpace(RectTransform window)
        {
            // GetComponentInParent also checks the window's own object.
            var canvas = window.GetComponentInParent<Canvas>();
            return canvas != null ? canvas.transform as RectTransform : window.parent as RectTransform;
        }

        static Vector2 ToParent(RectTransform parent, RectTransform space, Vector2 spaceLocal)
        {
            // When the parent is the space itself, no conversion is needed.
            if (parent == space)
            {
                return spaceLocal;
            }
            // Otherwise the point is converted through world space into the parent's local space.
            var world = space.TransformPoint(spaceLocal);
            return parent.InverseTransformPoint(world);
        }

        static Vector2 ClampInside(RectTransform window, Vector2 wantedParent, RectTransform space)
        {
            var parent = window.parent as RectTransform;
            if (parent == null || space == null)
            {
                return wantedParent;
            }

            // The ratio of lossy scales gives the window's size in space units. A zero space scale
            // falls back to 1 to avoid dividing by zero.
            var scale = new Vector2(
                space.lossyScale.x == 0f ? 1f : window.lossyScale.x / space.lossyScale.x,
                space.lossyScale.y == 0f ? 1f : window.lossyScale.y / space.lossyScale.y);
            var half = Vector2.Scale(window.rect.size * 0.5f, scale);

            // Leave a persistent, readable edge rather than a one-pixel escape.
            const float Margin = 16f;
            // Limits are computed on the window's center. For example, in a 1920-wide space with a
            // centered pivot and a 600-wide window, maxX is 960 - 300 - 16 = 644.
            var area = space.rect;
            float minX = area.xMin + half.x + Margin;
            float maxX = area.xMax - half.x - Margin;
            float minY = area.yMin + half.y + Margin;
            float maxY = area.yMax - half.y - Margin;
            // If the window plus its margins is wider than the space, the allowed range collapses
            // to the space's center. For example, a 900-wide window in an 800-wide space is
            // centered.
            if (minX > maxX)
            {
                minX = maxX = (area.xMin + area.xMax) * 0.5f;
            }
            if (minY > maxY)
            {
                minY = maxY = (area.yMin + area.yMax) * 0.5f;
            }

            // The wanted position is compared in space coordinates and then converted back to
            // parent coordinates.
            var spaceLocal = parent == space
                ? wantedParent
                : (Vector2)space.InverseTransformPoint(parent.TransformPoint(wantedParent));
            var clampedSpace = new Vector2(Mathf.Clamp(spaceLocal.x, minX, maxX), Mathf.Clamp(spaceLocal.y, minY, maxY));
            return ToParent(parent, space, clampedSpace);
        }

        /// <summary>Attaches placement components to the known utility windows.</summary>
        public static void AttachKnownWindows()
        {
            // Each call scans the scene for one window type. Calling this again reconfigures
            // components that already exist instead of adding new ones.
            Attach<UIInventory>(Inventory);
            Attach<UICharacterInfo>(Character);
            Attach<UINpcTrading>(Vendor);
            Attach<UISkills>(Skills);
            Attach<UINpcQuests>(Quests);
        }

        static void Attach<T>(string windowKey) where T : MonoBehaviour
        {
            var windows = FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < windows.Length; i++)
            {
                // Reflection reads a public field named panel. The placement goes on that object,
                // not on the window component's own object.
                var field = typeof(T).GetField("panel");
                var panel = field != null ? field.GetValue(windows[i]) as GameObject : null;
                // Types without that field, or windows whose panel is unset, are skipped.
                if (panel == null)
                {
                    continue;
                }
                // An existing component is reused, so repeated attaching does not stack components
                // on the same panel.
                var placement = panel.GetComponent<WTUtilityWindowPlacement>();
                if (placement == null)
                {
                    placement = panel.AddComponent<WTUtilityWindowPlacement>();
                }
                placement.Configure(windowKey, DefaultFor(windowKey));
            }
        }
    }
}
