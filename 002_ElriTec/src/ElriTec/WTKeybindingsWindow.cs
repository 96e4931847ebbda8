/*
 * Builds and runs a keybinding panel that can be dragged and scrolled. Open either creates the
 * panel once under a canvas or reuses an existing instance. The panel has a header with a title
 * and Defaults and Close buttons, a masked scroll list and a status line. Rebuild fills the list
 * with one row per WTKeybinds.Catalog entry, grouped under category headers. Clicking a row's
 * button calls BeginCapture, which stores the command id in capturingId and sets
 * UIUtils.keyCaptureActive. Update then polls WTKeybinds.TryCapture each frame, writes the result
 * through WTKeybinds.Set and reports errors or displaced commands in the status line. Every path
 * that ends a capture clears capturingId, resets keyCaptureActive and unregisters CancelCapture
 * from UICancelRouter, keeping those three in step.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>Rebinding panel for exposed game commands.</summary>
    public sealed class WTKeybindingsWindow : MonoBehaviour
    {
        /// <summary>
        /// An existing instance, even an inactive one, is reused instead of building a second, so
        /// Build runs once per instance while Rebuild runs on every open.
        /// </summary>
        public static void Open(RectTransform canvas)
        {
            var existing = FindAnyObjectByType<WTKeybindingsWindow>(FindObjectsInactive.Include);
            if (existing != null)
            {
                // The reused window is passed to WTOptionsHostedPanel.Release before it is
                // reactivated. A null canvas keeps the previously stored canvasRect.
                WTOptionsHostedPanel.Release(existing.gameObject);
                existing.canvasRect = canvas != null ? canvas : existing.canvasRect;
                // UICancelPanel is added only when it is missing, so repeated opens do not stack
                // copies.
                if (existing.GetComponent<UICancelPanel>() == null) existing.gameObject.AddComponent<UICancelPanel>();
                existing.gameObject.SetActive(true);
                // Any capture still pending is dropped, so the reopened list shows binding labels
                // rather than the press prompt.
                existing.capturingId = null;
                UIUtils.keyCaptureActive = false;
                existing.Rebuild();
                existing.transform.SetAsLastSibling();
                return;
            }
            // Creating a window needs a canvas to parent to; with no canvas and no existing window
            // nothing happens.
            if (canvas == null) return;

            var go = new GameObject("Keybindings", typeof(RectTransform), typeof(Image),
                                    typeof(WTKeybindingsWindow), typeof(UICancelPanel))
            {
                layer = canvas.gameObject.layer
            };
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(canvas, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The panel is a centred 480 by 460 rect, and the insets used in Build are measured
            // against it.
            rt.sizeDelta = new Vector2(480f, 460f);
            go.GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.98f);

            var window = go.GetComponent<WTKeybindingsWindow>();
            window.canvasRect = canvas;
            window.panelRect = rt;
            // Build must run before Rebuild, because Rebuild fills the list Transform that Build
            // creates.
            window.Build();
            window.Rebuild();
        }

        public static void PresentIn(RectTransform host, RectTransform canvas)
        {
            // Open returns nothing, so the window is looked up again to hand it to the host. If
            // Open created nothing (no existing window and a null canvas), hosting is skipped.
            Open(canvas);
            var window = FindAnyObjectByType<WTKeybindingsWindow>(FindObjectsInactive.Include);
            if (window != null) WTOptionsHostedPanel.Host(window.gameObject, host, true);
        }

        public static void ReleaseHost()
        {
            var existing = FindAnyObjectByType<WTKeybindingsWindow>(FindObjectsInactive.Include);
            if (existing != null) WTOptionsHostedPanel.Release(existing.gameObject);
        }

        public static void RestoreDefaults()
        {
            var existing = FindAnyObjectByType<WTKeybindingsWindow>(FindObjectsInactive.Include);
            if (existing != null) existing.ResetDefaults();
        }

        private RectTransform canvasRect;
        private RectTransform panelRect;
        private Transform list;
        private string capturingId;
        private Text status;

        private void OnEnable()
        {
            WTLocalization.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Disabling, whether through Close or through an inactive parent, ends any capture so the
        /// global capture flag and the cancel registration never outlive the visible window.
        /// </summary>
        private void OnDisable()
        {
            WTLocalization.LanguageChanged -= OnLanguageChanged;
            capturingId = null;
            UIUtils.keyCaptureActive = false;
            UICancelRouter.Unregister(CancelCapture);
        }

        private void Build()
        {
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image),
                                        typeof(WTMacroPanelDragHandle))
            {
                layer = gameObject.layer
            };
            var h = header.GetComponent<RectTransform>();
            h.SetParent(transform, false);
            h.anchorMin = new Vector2(0f, 1f);
            h.anchorMax = new Vector2(1f, 1f);
            h.pivot = new Vector2(0.5f, 1f);
            h.sizeDelta = new Vector2(0f, 32f);
            header.GetComponent<Image>().color = new Color(0.1f, 0.08f, 0.06f, 1f);
            // The drag handle receives panelRect and canvasRect, so both fields must be set before
            // Build runs, as Open does.
            header.GetComponent<WTMacroPanelDragHandle>().Configure(panelRect, canvasRect, null);

            var title = MakeText(header.transform, "", 15, TextAnchor.MiddleLeft);
            title.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.keybindings");
            title.rectTransform.anchorMin = Vector2.zero;
            title.rectTransform.anchorMax = Vector2.one;
            title.rectTransform.offsetMin = new Vector2(12f, 0f);
            // The right inset of 120 keeps the title text clear of the two buttons anchored at the
            // header's right edge.
            title.rectTransform.offsetMax = new Vector2(-120f, 0f);

            var close = MakeButton(header.transform, "Close", Close, 72f);
            close.GetComponentInChildren<Text>().gameObject.AddComponent<WTLocalizedText>().SetKey("ui.close");
            var cr = close.GetComponent<RectTransform>();
            cr.anchorMax = cr.anchorMin = new Vector2(1f, 1f);
            cr.pivot = new Vector2(1f, 1f);
            cr.anchoredPosition = new Vector2(-8f, -4f);
            cr.sizeDelta = new Vector2(48f, 24f);
            var defaults = MakeButton(header.transform, "Defaults", ResetDefaults, 110f);
            defaults.GetComponentInChildren<Text>().gameObject.AddComponent<WTLocalizedText>().SetKey("ui.defaults");
            var dr = defaults.GetComponent<RectTransform>();
            dr.anchorMax = dr.anchorMin = new Vector2(1f, 1f);
            dr.pivot = new Vector2(1f, 1f);
            // The widths passed to MakeButton are replaced by these sizeDelta values. Close takes
            // a 48-pixel slot 8 pixels from the right edge, and Defaults sits at -60, leaving a
            // 4-pixel gap (8 + 48 + 4 = 60).
            dr.anchoredPosition = new Vector2(-60f, -4f);
            dr.sizeDelta = new Vector2(72f, 24f);

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask))
            {
                layer = gameObject.layer
            };
            var vr = viewport.GetComponent<RectTransform>();
            vr.SetParent(transform, false);
            vr.anchorMin = Vector2.zero;
            vr.anchorMax = Vector2.one;
            vr.offsetMin = new Vector2(10f, 36f);
            // The insets leave 40 pixels at the top for the 32-pixel header, and 36 at the bottom
            // for the status line, which sits 8 pixels up and is 22 tall.
            vr.offsetMax = new Vector2(-10f, -40f);
            viewport.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f, 1f);
            viewport.GetComponent<Mask>().showMaskGraphic = true;

            var content = new GameObject("Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter))
            {
                layer = gameObject.layer
            };
            var cr2 = content.GetComponent<RectTransform>();
            cr2.SetParent(vr, false);
            cr2.anchorMin = new Vector2(0f, 1f);
            cr2.anchorMax = new Vector2(1f, 1f);
            cr2.pivot = new Vector2(0.5f, 1f);
            // The content is anchored to the top edge with zero height; the ContentSizeFitter
            // grows it to the layout group's preferred height so the ScrollRect can scroll once
            // rows exceed the viewport.
            cr2.sizeDelta = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 2f;
            layout.padding = new RectOffset(6, 6, 6, 6);
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Rebuild destroys and recreates every child of this Transform.
            list = content.transform;

            var scroll = gameObject.AddComponent<ScrollRect>();
            scroll.viewport = vr;
            scroll.content = cr2;
            scroll.horizontal = false;
            // Scrolling is vertical only and clamped, so the content cannot be dragged past its
            // ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            status = MakeText(transform, "", 11, TextAnchor.MiddleLeft);
            status.rectTransform.anchorMin = new Vector2(0f, 0f);
            status.rectTransform.anchorMax = new Vector2(1f, 0f);
            status.rectTransform.pivot = new Vector2(0.5f, 0f);
            status.rectTransform.anchoredPosition = new Vector2(0f, 8f);
            status.rectTransform.sizeDelta = new Vector2(-20f, 22f);
            status.color = new Color(0.86f, 0.32f, 0.28f, 1f);
        }

        private void OnLanguageChanged(string language)
        {
            // Row and header texts are localized when they are built, so a language change
            // rebuilds the list. The null check skips a window whose Build has not yet run.
            if (list != null) Rebuild();
        }

        private void Update()
        {
            // Nothing happens until BeginCapture sets an id; while waiting, the capture flag is
            // reasserted every frame.
            if (string.IsNullOrEmpty(capturingId)) return;
            UIUtils.keyCaptureActive = true;
            WTKeybind bind;
            // TryCapture returns false both before any bindable key is pressed and on a frame
            // where Escape is pressed, so the capture stays pending in both cases.
            if (!WTKeybinds.TryCapture(out bind)) return;
            bind.id = capturingId;
            string error;
            string displaced;
            // Set returns an error string or null, and through displaced it reports the last other
            // command whose identical binding it cleared.
            error = WTKeybinds.Set(capturingId, bind, out displaced);
            // The capture ends whether Set succeeded or failed, so after a rejected key the row
            // must be clicked again.
            capturingId = null;
            UIUtils.keyCaptureActive = false;
            UICancelRouter.Unregister(CancelCapture);
            // The error is compared literally with the message WTKeybinds.Set returns for Escape;
            // any other error, such as a null binding, maps to the generic invalid text.
            if (!string.IsNullOrEmpty(error)) status.text = error == "Escape is reserved."
                ? WTLocalization.Get("keybind.escape_reserved")
                : WTLocalization.Get("keybind.invalid");
            else if (!string.IsNullOrEmpty(displaced)) status.text =
                WTLocalization.Get("keybind.unbound_same", DisplayName(displaced));
            else status.text = "";
            Rebuild();
        }

        private void Rebuild()
        {
            // Unity defers Destroy to the end of the frame, so old and new rows exist side by side
            // until then.
            for (int i = list.childCount - 1; i >= 0; --i) Destroy(list.GetChild(i).gameObject);
            string category = null;
            foreach (var def in WTKeybinds.Catalog)
            {
                if (def.category != category)
                {
                    category = def.category;
                    // A header is emitted whenever the category changes between consecutive
                    // entries. For example, the eight leading Movement entries give one Movement
                    // header and eight rows, followed by a Targeting header.
                    var header = MakeText(list, WTLocalization.Get("keybind.cat." + category), 12, TextAnchor.MiddleLeft);
                    header.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
                }
                CreateRow(def);
            }
        }

        private void CreateRow(WTKeybindDefinition def)
        {
            // The row GameObject is named after the command id, and its LayoutElement fixes the
            // 28-pixel height that the VerticalLayoutGroup gives it.
            var row = new GameObject(def.id, typeof(RectTransform), typeof(LayoutElement))
            {
                layer = gameObject.layer
            };
            row.transform.SetParent(list, false);
            row.GetComponent<LayoutElement>().preferredHeight = 28f;
            // The label text comes from the localization key built from the id, not from the
            // definition's label field.
            var label = MakeText(row.transform, WTLocalization.Get("keybind." + def.id),
                                 12, TextAnchor.MiddleLeft);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(0.55f, 1f);
            label.rectTransform.offsetMin = new Vector2(4f, 0f);
            label.rectTransform.offsetMax = Vector2.zero;
            // The row being captured shows the press prompt instead of its current binding, which
            // is why BeginCapture rebuilds the list.
            string text = capturingId == def.id
                ? WTLocalization.Get("keybind.press")
                : WTKeybinds.Label(def.id);
            // The lambda captures def, so each button starts capture for its own command. The 160
            // width is replaced by the anchors and offsets below, which fill the right 45 percent
            // of the row.
            var button = MakeButton(row.transform, text, () => BeginCapture(def.id), 160f);
            var rt = button.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.55f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(4f, 2f);
            rt.offsetMax = new Vector2(-4f, -2f);
        }

        private void BeginCapture(string id)
        {
            capturingId = id;
            UIUtils.keyCaptureActive = true;
            // Registering CancelCapture lets UICancelRouter end this capture; every exit path
            // unregisters it again.
            UICancelRouter.Register(CancelCapture);
            status.text = WTLocalization.Get("keybind.press");
            Rebuild();
        }

        private bool CancelCapture()
        {
            // Returns false when no capture is pending, so the caller can tell that nothing was
            // cancelled. Otherwise it clears the capture and the status text, and restores the
            // labels.
            if (string.IsNullOrEmpty(capturingId)) return false;
            capturingId = null;
            UIUtils.keyCaptureActive = false;
            UICancelRouter.Unregister(CancelCapture);
            status.text = "";
            Rebuild();
            return true;
        }

        private void ResetDefaults()
        {
            // This is reached from the header button and from the static RestoreDefaults. Any
            // pending capture is dropped before the stored bindings are replaced.
            capturingId = null;
            UIUtils.keyCaptureActive = false;
            UICancelRouter.Unregister(CancelCapture);
            WTKeybinds.ResetDefaults();
            status.text = WTLocalization.Get("keybind.defaults_restored");
            Rebuild();
        }

        private void Close()
        {
            capturingId = null;
            UIUtils.keyCaptureActive = false;
            UICancelRouter.Unregister(CancelCapture);
            // Deactivation also triggers OnDisable, which repeats this cleanup and detaches the
            // language handler.
            gameObject.SetActive(false);
        }

        private static string DisplayName(string id)
        {
            // Turns a displaced command id into its localized name for the status message; an id
            // absent from the catalog is shown as-is.
            foreach (var def in WTKeybinds.Catalog) if (def.id == id) return WTLocalization.Get("keybind." + def.id);
            return id;
        }

        internal static Text MakeText(Transform parent, string value, int size, TextAnchor align)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text))
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            // Uses Unity's built-in legacy runtime font, so no font asset has to be assigned.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = size;
            text.alignment = align;
            text.color = new Color(0.92f, 0.86f, 0.7f, 1f);
            // Labels never receive pointer raycasts, so clicks on a button's text reach the
            // button's Image underneath.
            text.raycastTarget = false;
            return text;
        }

        internal static Button MakeButton(Transform parent, string label, UnityEngine.Events.UnityAction action, float width)
        {
            // The GameObject is named after the label, and the width is only an initial sizeDelta
            // that callers often override with anchors or a new size.
            var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button))
            {
                layer = parent.gameObject.layer
            };
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, 24f);
            go.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            var text = MakeText(go.transform, label, 12, TextAnchor.MiddleCenter);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.sizeDelta = Vector2.zero;
            return button;
        }
    }
}
