/*
 * Builds decorative UI elements at runtime and keeps them in sync with a layout's stored
 * presentation entries. WTUIPresentationView adds its Image, caption and themed components on the
 * first Configure call only; later calls just update the caption and reapply the theme. Its
 * ApplyTheme forwards to whichever themed components exist, then styles the bare-image kinds
 * itself. WTUIPresentationSync works on one window and state at a time. It collects the entries
 * that win for their id, destroys views that are no longer wanted, creates missing ones in one
 * pass, then reparents and positions all of them in a second pass. Because of the two passes, a
 * parentId can name an element that appears later in the entry list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One implementation backs every generic presentation element. Its
    // component chrome is added dynamically so moving an element to another
    // generic parent keeps the same visual kind.
    [DisallowMultipleComponent]
    public sealed class WTUIPresentationView : WTUIThemeBehaviour
    {
        public WTUIPresentationKind kind;
        public string caption = string.Empty;
        /// <summary>
        /// Guards BuildVisual: later Configure calls with another kind change the kind field but
        /// keep the components from the first build.
        /// </summary>
        bool built;

        public void Configure(WTUIPresentationKind nextKind, string nextCaption)
        {
            kind = nextKind;
            // A null caption is stored as empty, so the IsNullOrEmpty checks below see one form.
            caption = nextCaption ?? string.Empty;
            if (!built)
            {
                built = true;
                BuildVisual();
            }
            UpdateCaption();
            ApplyTheme(WTUIThemeManager.Current);
        }

        public override void ApplyTheme(WTUITheme theme)
        {
            // Before the first Configure there are no components to style, so nothing is done.
            if (theme == null || !built) return;
            WTUIPanel panel = GetComponent<WTUIPanel>();
            WTUISectionHeader header = GetComponent<WTUISectionHeader>();
            WTUIDivider divider = GetComponent<WTUIDivider>();
            WTUIButtonChrome button = GetComponent<WTUIButtonChrome>();
            WTUIItemSlot slot = GetComponent<WTUIItemSlot>();
            WTUIText text = GetComponent<WTUIText>();
            // Each kind adds at most one of these components, but any that happen to be present
            // are themed.
            if (panel != null) panel.ApplyTheme(theme);
            if (header != null) header.ApplyTheme(theme);
            if (divider != null) divider.ApplyTheme(theme);
            if (button != null) button.ApplyTheme(theme);
            if (slot != null) slot.ApplyTheme(theme);
            if (text != null) text.ApplyTheme(theme);

            Image image = GetComponent<Image>();
            if (kind == WTUIPresentationKind.WindowFrame && image != null)
            {
                WTUIApply.Sprite(image, theme.windowFrame, theme.accentPrimary, true);
                image.raycastTarget = true;
            }
            else if (kind == WTUIPresentationKind.Ornament && image != null)
            {
                WTUIApply.Sprite(image, theme.divider, theme.dividerColor, false);
                image.preserveAspect = true;
                image.raycastTarget = true;
            }
            else if (kind == WTUIPresentationKind.Container && image != null)
            {
                // Container is fully transparent but still takes raycasts, so it keeps catching
                // pointer events over its area.
                image.sprite = null;
                image.color = new Color(0, 0, 0, 0);
                image.raycastTarget = true;
            }
            // Runs after the forwarded theme passes, so the stored caption is applied last.
            UpdateCaption();
        }

        void BuildVisual()
        {
            switch (kind)
            {
                case WTUIPresentationKind.WindowFrame:
                case WTUIPresentationKind.Ornament:
                case WTUIPresentationKind.Container:
                    // These kinds get only a bare Image, which ApplyTheme styles according to
                    // kind.
                    gameObject.AddComponent<Image>();
                    break;
                case WTUIPresentationKind.DarkPanel:
                    gameObject.AddComponent<Image>();
                    gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Dark);
                    break;
                case WTUIPresentationKind.ParchmentPanel:
                    gameObject.AddComponent<Image>();
                    gameObject.AddComponent<WTUIPanel>().SetSurface(WTUIPanelSurface.Light);
                    break;
                case WTUIPresentationKind.SectionHeader:
                    gameObject.AddComponent<Image>();
                    // "Header" is only a placeholder; CreateCaption uses the stored caption when
                    // one is set.
                    CreateCaption("Header", 18, TextAlignmentOptions.Center);
                    gameObject.AddComponent<WTUISectionHeader>();
                    break;
                case WTUIPresentationKind.Divider:
                    gameObject.AddComponent<Image>();
                    gameObject.AddComponent<WTUIDivider>();
                    break;
                case WTUIPresentationKind.Text:
                    // The Text kind adds no Image; its only visual is the caption child.
                    CreateCaption(string.IsNullOrEmpty(caption) ? "Label" : caption, 16, TextAlignmentOptions.Center);
                    break;
                case WTUIPresentationKind.ButtonPlate:
                    gameObject.AddComponent<Image>();
                    CreateCaption("Button", 14, TextAlignmentOptions.Center);
                    // ButtonPlate adds chrome but no Button, so it does not respond to clicks. The
                    // chrome component also lets WTUILayoutApplicator.ResolveText find this
                    // caption child.
                    gameObject.AddComponent<WTUIButtonChrome>().variant = WTUIButtonVariant.Secondary;
                    break;
                case WTUIPresentationKind.SlotFrame:
                    gameObject.AddComponent<Image>();
                    gameObject.AddComponent<WTUIItemSlot>();
                    break;
            }
        }

        void CreateCaption(string value, float size, TextAlignmentOptions alignment)
        {
            // The caption child fills the parent, inset 8 units on the sides and 4 on the top and
            // bottom.
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(transform, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(8, 4);
            rect.offsetMax = new Vector2(-8, -4);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = string.IsNullOrEmpty(caption) ? value : caption;
            text.fontSize = size;
            text.alignment = alignment;
            // Only the Text kind's label takes raycasts; other captions let pointer events fall
            // through to the element's image.
            text.raycastTarget = kind == WTUIPresentationKind.Text;
            go.AddComponent<WTUIText>().SetRole(WTUITextRole.Primary);
        }

        void UpdateCaption()
        {
            // A TMP_Text on the element itself wins over one found among its children, including
            // inactive ones.
            TMP_Text text = GetComponent<TMP_Text>();
            if (text == null) text = GetComponentInChildren<TMP_Text>(true);
            // An empty caption keeps the current text for all three caption kinds, so the "Button"
            // or "Header" placeholder survives; the text of other kinds is never changed.
            if (text == null || (kind == WTUIPresentationKind.ButtonPlate && string.IsNullOrEmpty(caption))) return;
            if (kind == WTUIPresentationKind.Text || kind == WTUIPresentationKind.SectionHeader || kind == WTUIPresentationKind.ButtonPlate)
                text.text = string.IsNullOrEmpty(caption) ? text.text : caption;
        }
    }

    // Reconciles Layout Studio's persisted presentation entries onto an already
    // constructed gameplay window without reparenting its functional prefab.
    public static class WTUIPresentationSync
    {
        public static void Apply(Transform scope, WTUILayout layout, string windowId, string state)
        {
            // Shares the applicator's SuppressApply switch.
            if (WTUILayoutApplicator.SuppressApply || scope == null || layout == null || string.IsNullOrEmpty(windowId)) return;
            List<WTUILayoutElement> entries = new List<WTUILayoutElement>();
            HashSet<string> desired = new HashSet<string>();
            for (int i = 0; i < layout.elements.Count; ++i)
            {
                WTUILayoutElement entry = layout.elements[i];
                WTUILayoutElement resolved;
                // Entries are kept only if they are presentations of a real kind, belong to this
                // window (compared without regard to case), and are the exact instance TryGet
                // picks for this state. So when several entries share an id, only the one for the
                // current state is synced.
                if (entry == null || !entry.presentation || entry.kind == WTUIPresentationKind.None ||
                    !string.Equals(EntryWindow(entry), windowId, StringComparison.OrdinalIgnoreCase) ||
                    !layout.TryGet(entry.elementId, state, out resolved) || resolved != entry)
                    continue;
                entries.Add(entry);
                desired.Add(entry.elementId);
            }
            // Views of other windows, and views without a marker, are left alone. Window ids are
            // compared here by exact, case-sensitive equality.
            WTUIPresentationView[] existing = scope.GetComponentsInChildren<WTUIPresentationView>(true);
            for (int i = 0; i < existing.Length; ++i)
            {
                if (existing[i] == null) continue;
                WTUIElementId marker = existing[i].GetComponent<WTUIElementId>();
                if (marker == null || WTUILayout.WindowOf(marker) != windowId || desired.Contains(marker.id)) continue;
                // DestroyImmediate removes the object at once, so the Find calls in the passes
                // below no longer see it.
                UnityEngine.Object.DestroyImmediate(existing[i].gameObject);
            }
            // All elements are created before any placement, so a parent listed later already
            // exists when Place looks it up.
            for (int cycle = 0; cycle < entries.Count; ++cycle) Ensure(scope, entries[cycle]);
            for (int cycle = 0; cycle < entries.Count; ++cycle) Place(scope, entries[cycle]);
        }

        static string EntryWindow(WTUILayoutElement entry)
        {
            if (!string.IsNullOrEmpty(entry.windowId)) return entry.windowId;
            // Without an explicit window id, the window is derived from the element id.
            return WTUILayout.WindowFor(entry.elementId);
        }

        static void Ensure(Transform scope, WTUILayoutElement entry)
        {
            if (Find(scope, entry.elementId) != null) return;
            // The element is configured and built before it is parented to the scope. Place moves
            // it later if the entry names another parent.
            GameObject go = new GameObject(entry.kind.ToString(), typeof(RectTransform));
            WTUIElementId marker = go.AddComponent<WTUIElementId>();
            marker.id = entry.elementId;
            marker.windowId = EntryWindow(entry);
            go.AddComponent<WTUIPresentationView>().Configure(entry.kind, entry.text);
            go.transform.SetParent(scope, false);
        }

        static void Place(Transform scope, WTUILayoutElement entry)
        {
            WTUIElementId marker = Find(scope, entry.elementId);
            if (marker == null) return;
            Transform parent = scope;
            if (!string.IsNullOrEmpty(entry.parentId))
            {
                WTUIElementId explicitParent = Find(scope, entry.parentId);
                // A missing parent, or one equal to the element itself, falls back to the scope.
                if (explicitParent != null && explicitParent.transform != marker.transform) parent = explicitParent.transform;
            }
            if (marker.transform.parent != parent) marker.transform.SetParent(parent, false);
            WTUIPresentationView view = marker.GetComponent<WTUIPresentationView>();
            if (view != null) view.Configure(entry.kind, entry.text);
            // Presentation elements never keep their current position; they always take the stored
            // one.
            WTUILayoutApplicator.Apply(marker, entry, false);
        }

        static WTUIElementId Find(Transform scope, string id)
        {
            // Scans the whole scope, inactive objects included, on every call and returns the
            // first exact id match, so the cost grows with entries times markers.
            WTUIElementId[] markers = scope.GetComponentsInChildren<WTUIElementId>(true);
            for (int i = 0; i < markers.Length; ++i)
                if (markers[i] != null && markers[i].id == id) return markers[i];
            return null;
        }
    }
}
