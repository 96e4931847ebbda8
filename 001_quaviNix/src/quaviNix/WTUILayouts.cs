/*
 * Stores captured UI layouts as ScriptableObject assets. Each asset holds a list of per-element
 * entries with RectTransform placement, optional text settings, visibility, sibling order and
 * presentation data, keyed by element id and an optional state. AddFromRect builds entries from a
 * live RectTransform and its marker, copying the rect fields and reading text settings through
 * WTUILayoutApplicator.ResolveText. TryGet looks an entry up and prefers an exact state match over
 * a state-less fallback. Static helpers derive an element's window from its marker or id and mint
 * ids for decoration elements. CopyFrom replaces a layout's contents with deep clones of another
 * layout's entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// One captured slot: the RectTransform fields of a marked element, plus its
    /// state, text settings, visibility and sibling order.
    /// </summary>
    [Serializable]
    public sealed class WTUILayoutElement
    {
        /// <summary>
        /// Compared ordinally against the lookup id in TryGet, so case and whitespace must match
        /// exactly.
        /// </summary>
        public string elementId = string.Empty;

        // Which state this entry belongs to. Empty = the state-less entry.
        public string state = string.Empty;

        // --- RectTransform fields ------------------------------------------------
        // Anchor default is centre (0.5/0.5).
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector3 scale = Vector3.one;

        // --- text, only where the element has text -------------------------------
        public bool hasText;
        /// <summary>
        /// Meaningful only when hasText is true; alignment holds the TMP alignment enum as its
        /// integer value.
        /// </summary>
        public float fontSize = 14f;
        public int alignment;

        // --- activity ------------------------------------------------------------
        public bool hasVisibility;
        public bool visible = true;

        // --- sibling order -------------------------------------------------------
        public bool hasSibling;
        public int siblingIndex;

        // --- presentation --------------------------------------------------------
        public bool presentation;
        public WTUIPresentationKind kind;

        public string parentId = string.Empty;
        public string windowId = string.Empty;

        public string text = string.Empty;

        /// <summary>
        /// Every field is a value type, enum or string, so the copy shares no mutable state with
        /// the original.
        /// </summary>
        public WTUILayoutElement Clone()
        {
            return new WTUILayoutElement
            {
                elementId = elementId,
                state = state,
                anchorMin = anchorMin,
                anchorMax = anchorMax,
                pivot = pivot,
                anchoredPosition = anchoredPosition,
                sizeDelta = sizeDelta,
                scale = scale,
                hasText = hasText,
                fontSize = fontSize,
                alignment = alignment,
                hasVisibility = hasVisibility,
                visible = visible,
                hasSibling = hasSibling,
                siblingIndex = siblingIndex,
                presentation = presentation,
                kind = kind,
                parentId = parentId,
                windowId = windowId,
                text = text
            };
        }

        /// <summary>
        /// Overwrites placement, text settings and visibility from the live rect and marker. The
        /// id, state, sibling, presentation, parent, window and text-content fields keep their
        /// current values.
        /// </summary>
        public void CopyFromRect(RectTransform rect, WTUIElementId marker)
        {
            anchorMin = rect.anchorMin;
            anchorMax = rect.anchorMax;
            pivot = rect.pivot;
            anchoredPosition = rect.anchoredPosition;
            sizeDelta = rect.sizeDelta;
            // Normalise a degenerate zero scale to the identity so apply never
            // collapses an element to a point.
            scale = rect.localScale == Vector3.zero ? Vector3.one : rect.localScale;

            // When no text component resolves, hasText becomes false and fontSize and alignment
            // keep their previous values.
            TMPro.TMP_Text text = WTUILayoutApplicator.ResolveText(marker);
            hasText = text != null;
            if (text != null)
            {
                fontSize = text.fontSize;
                alignment = (int)text.alignment;
            }

            // Uses activeSelf rather than activeInHierarchy, so an element hidden only by an
            // inactive parent still records as visible.
            visible = marker.gameObject.activeSelf;
        }
    }

    /// <summary>
    /// A captured UI layout: for each marked element, the RectTransform values
    /// that place it on the canvas.
    /// </summary>
    [CreateAssetMenu(fileName = "WTUILayout", menuName = "Wandering Tales/UI Layout")]
    public sealed class WTUILayout : ScriptableObject
    {
        public const string DefaultLayoutId = "WT_Default";
        public const string DefaultResourcePath = "UI/Layouts/WT_Default";

        public const string LayoutsResourceFolder = "UI/Layouts";

        public const string WindowCharacter = "Character";
        public const string WindowDistribute = "DistributeStats";

        // --- States --------------------------------------------------------------
        public const string StateExpanded = "Expanded";
        public const string StateCollapsed = "Collapsed";
        public const string StateDefault = "Default";

        /// <summary>
        /// Matches the DistributeStats container and any id nested under it. The trailing dot is
        /// required, so Character.DistributeStatsX does not match.
        /// </summary>
        public static bool IsDistributeElement(string elementId)
        {
            return !string.IsNullOrEmpty(elementId)
                && (elementId == "Character.DistributeStats"
                    || elementId.StartsWith("Character.DistributeStats.", StringComparison.Ordinal));
        }

        /// <summary>
        /// An explicit windowId on the marker takes priority; otherwise the window is derived from
        /// the id. A null marker yields empty.
        /// </summary>
        public static string WindowOf(WTUIElementId marker)
        {
            if (marker == null)
            {
                return string.Empty;
            }
            return !string.IsNullOrEmpty(marker.windowId)
                ? marker.windowId
                : WindowFor(marker.id);
        }

        // Id-based fallback: the window is the id's first dot-separated segment.
        public static string WindowFor(string elementId)
        {
            // Checked before the generic split, so Character.DistributeStats.Foo maps to
            // DistributeStats rather than Character.
            if (IsDistributeElement(elementId))
            {
                return WindowDistribute;
            }
            if (string.IsNullOrEmpty(elementId))
            {
                return string.Empty;
            }
            int dot = elementId.IndexOf('.');
            // dot > 0 also rejects a leading dot. Inventory.Slot3 gives Inventory, while Inventory
            // or .Slot give empty.
            return dot > 0 ? elementId.Substring(0, dot) : string.Empty;
        }

        public static string NewPresentationId(string windowId)
        {
            // First 8 hex characters of a new GUID; the N format has no hyphens, which keeps ids
            // short.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            // DistributeStats decor gets the Character.DistributeStats prefix so that
            // IsDistributeElement and WindowFor map it back to that window.
            if (windowId == WindowDistribute)
            {
                return "Character.DistributeStats.Decor." + suffix;
            }
            return windowId + ".Decor." + suffix;
        }

        public string layoutId = DefaultLayoutId;
        public string displayName = "Wandering Tales";
        public List<WTUILayoutElement> elements = new List<WTUILayoutElement>();

        /// <summary>
        /// Returns the first entry whose state equals a non-empty requested state. Failing that, it
        /// returns the last state-less entry for the id. Entries with a different non-empty state
        /// are never returned. For example, asking for Collapsed when only Expanded and empty
        /// entries exist returns the empty one.
        /// </summary>
        public bool TryGet(string elementId, string state, out WTUILayoutElement entry)
        {
            entry = null;
            WTUILayoutElement fallback = null;
            for (int i = 0; i < elements.Count; i++)
            {
                WTUILayoutElement candidate = elements[i];
                if (candidate == null
                    || !string.Equals(candidate.elementId, elementId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(state)
                    && string.Equals(candidate.state, state, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
                if (string.IsNullOrEmpty(candidate.state))
                {
                    fallback = candidate;
                }
            }
            entry = fallback;
            return entry != null;
        }

        public WTUILayoutElement AddFromRect(
            RectTransform rect, WTUIElementId marker, string state)
        {
            // A null state is stored as empty, which makes the entry the state-less fallback in
            // TryGet.
            WTUILayoutElement entry = new WTUILayoutElement
            {
                elementId = marker.id,
                state = state ?? string.Empty
            };
            entry.CopyFromRect(rect, marker);
            // Appends without replacing existing entries for the same id and state; TryGet then
            // returns the earliest state match.
            elements.Add(entry);
            return entry;
        }

        // Copies standalone deep clones, otherwise the target would change in
        // step with the source.
        public void CopyFrom(WTUILayout source)
        {
            if (source == null)
            {
                return;
            }
            layoutId = source.layoutId;
            displayName = source.displayName;
            // The clear runs after the null check, so a null source leaves this layout untouched.
            // Null entries in the source are skipped.
            elements.Clear();
            for (int i = 0; i < source.elements.Count; i++)
            {
                if (source.elements[i] != null)
                {
                    elements.Add(source.elements[i].Clone());
                }
            }
        }
    }
}
