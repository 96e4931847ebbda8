/*
 * WTUILayoutManager keeps a catalog of WTUILayout assets and the active layout, and raises
 * LayoutChanged when the active one changes or Refresh is called. The catalog is loaded from
 * Resources once, on the first read of Layouts or Current or a TrySetLayout call; Register and
 * SetLayout never load it. WTUILayoutApplicator copies one layout's stored rect geometry, text
 * size and alignment, visibility and sibling index onto each WTUIElementId marker under a scope. A
 * marker is only changed if it belongs to the given window and the layout has an entry for its id
 * in the given state.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // Active design source. Explicit layouts are discovered automatically at
    // their stable Resources paths.
    public static class WTUILayoutManager
    {
        /// <summary>
        /// Stays null until the catalog is built or SetLayout is called.
        /// </summary>
        static WTUILayout current;
        static readonly List<WTUILayout> layouts = new List<WTUILayout>();
        /// <summary>
        /// Set before any loading, so the catalog is built at most once, even if Resources yields
        /// nothing.
        /// </summary>
        static bool catalogued;

        public static event Action<WTUILayout> LayoutChanged;

        public static IReadOnlyList<WTUILayout> Layouts
        {
            get { EnsureCatalog(); return layouts; }
        }

        public static WTUILayout Current
        {
            get
            {
                // A layout already set through SetLayout is returned without loading the catalog.
                if (current != null) return current;
                EnsureCatalog();
                return current;
            }
        }

        public static void Register(WTUILayout layout)
        {
            // Duplicates are detected by reference, so a second Register of the same asset is
            // ignored.
            if (layout == null || layouts.Contains(layout)) return;
            layouts.Add(layout);
        }

        public static bool TrySetLayout(string layoutId)
        {
            if (string.IsNullOrEmpty(layoutId)) return false;
            EnsureCatalog();
            for (int i = 0; i < layouts.Count; ++i)
            {
                WTUILayout layout = layouts[i];
                // Ids match without regard to case, and the first match in registration order
                // wins.
                if (layout != null && string.Equals(layout.layoutId, layoutId, StringComparison.OrdinalIgnoreCase))
                {
                    SetLayout(layout);
                    return true;
                }
            }
            return false;
        }

        public static void SetLayout(WTUILayout layout)
        {
            if (layout == null) return;
            Register(layout);
            // Setting the layout that is already current raises no event; Refresh re-raises it on
            // purpose.
            if (current == layout) return;
            current = layout;
            LayoutChanged?.Invoke(current);
        }

        public static void Refresh()
        {
            // Reading Current here may build the catalog first.
            if (Current != null) LayoutChanged?.Invoke(Current);
        }

        static void EnsureCatalog()
        {
            if (catalogued) return;
            catalogued = true;
            foreach (WTUILayout layout in Resources.LoadAll<WTUILayout>("UI/Layouts"))
                Register(layout);
            WTUILayout fallback = Resources.Load<WTUILayout>("UI/Layouts/WT_Default");
            // Register ignores a null fallback and an asset that LoadAll already added.
            Register(fallback);
            WTUILayout selected = fallback;
            // If the fallback path is missing, the layout whose id is exactly "WT_Default"
            // (case-sensitive) is used, else the first catalogued one, else null.
            if (selected == null)
            {
                for (int i = 0; i < layouts.Count; ++i)
                    if (layouts[i] != null && layouts[i].layoutId == "WT_Default") { selected = layouts[i]; break; }
            }
            if (selected == null && layouts.Count > 0) selected = layouts[0];
            current = selected;
        }
    }

    // Applies persisted geometry, font size, alignment, visibility and sibling
    // order only. Prefabs remain the authoring source for component wiring and
    // child structures.
    public static class WTUILayoutApplicator
    {
        /// <summary>
        /// Global switch: while true, both this Apply and WTUIPresentationSync.Apply return without
        /// doing anything.
        /// </summary>
        public static bool SuppressApply;

        public static void Apply(Transform scope, WTUILayout layout, string windowId, string state, bool preserveScopePosition = false)
        {
            if (SuppressApply || scope == null || layout == null || string.IsNullOrEmpty(windowId)) return;
            // The scope's own marker is included, along with inactive descendants.
            WTUIElementId[] markers = scope.GetComponentsInChildren<WTUIElementId>(true);
            for (int m = 0; m < markers.Length; ++m)
            {
                WTUIElementId marker = markers[m];
                // Window ids are compared here by exact, case-sensitive equality.
                if (marker == null || WTUILayout.WindowOf(marker) != windowId) continue;
                WTUILayoutElement entry;
                if (!layout.TryGet(marker.id, state, out entry)) continue;
                // Only the scope's own marker can keep its current anchoredPosition; descendants
                // always take the stored one.
                Apply(marker, entry, preserveScopePosition && marker.transform == scope);
            }
        }

        public static void Apply(WTUIElementId marker, WTUILayoutElement entry, bool preserveAnchoredPosition)
        {
            if (marker == null || entry == null) return;
            RectTransform rect = marker.transform as RectTransform;
            if (rect == null) return;
            rect.anchorMin = entry.anchorMin;
            rect.anchorMax = entry.anchorMax;
            rect.pivot = entry.pivot;
            rect.sizeDelta = entry.sizeDelta;
            if (!preserveAnchoredPosition) rect.anchoredPosition = entry.anchoredPosition;
            // A near-zero scale (squared length at most 0.0001, such as an unset 0,0,0) is skipped
            // so the element does not collapse.
            if (entry.scale.sqrMagnitude > 0.0001f) rect.localScale = entry.scale;

            if (entry.hasText)
            {
                TMP_Text tmp = ResolveText(marker);
                if (tmp != null)
                {
                    // A font size of 0 keeps the current size, but alignment is always written
                    // when hasText is set.
                    if (entry.fontSize > 0.01f) tmp.fontSize = entry.fontSize;
                    tmp.alignment = (TextAlignmentOptions)entry.alignment;
                }
            }
            // SetActive is only called when the state actually differs.
            if (entry.hasVisibility && marker.gameObject.activeSelf != entry.visible)
                marker.gameObject.SetActive(entry.visible);
            if (entry.hasSibling && rect.parent != null)
                rect.SetSiblingIndex(Mathf.Clamp(entry.siblingIndex, 0, rect.parent.childCount - 1));
        }

        public static TMP_Text ResolveText(WTUIElementId marker)
        {
            if (marker == null) return null;
            TMP_Text direct = marker.GetComponent<TMP_Text>();
            if (direct != null) return direct;
            // Child labels are only looked up for buttons or button chrome, and then only among
            // direct children, taking the first TMP_Text found.
            if (marker.GetComponent<Button>() == null && marker.GetComponent<WTUIButtonChrome>() == null) return null;
            for (int c = 0; c < marker.transform.childCount; ++c)
            {
                TMP_Text tmp = marker.transform.GetChild(c).GetComponent<TMP_Text>();
                if (tmp != null) return tmp;
            }
            return null;
        }
    }
}
