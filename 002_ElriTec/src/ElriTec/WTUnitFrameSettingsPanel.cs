/*
 * Builds and drives a single settings window for unit frames on the owner's canvas. Open either
 * reactivates the existing panel, found even when inactive, or constructs a new one under the
 * owner's parent Canvas. Build lays out a draggable header, lock and reset buttons, three
 * identical Player, Target and Focus sections, and two window buttons. Buttons call into the
 * controller, and Refresh, run after most clicks and every frame from Update, rewrites the labels
 * from the controller's layout and text settings. Position is stored on the controller as a
 * fraction of canvas size and clamped so the panel stays inside the canvas.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElriTec
{
    internal sealed class WTUnitFrameSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Reassigned on every Open, so the panel drives the most recent owner.
        /// </summary>
        private WTUnitFrameController controller;

        private Text lockLabel;
        private Text playerEnabledLabel;
        private Text playerScaleLabel;
        private Text playerHealthModeLabel;
        private Text playerResourceModeLabel;
        private Text playerAbbrevLabel;
        private Text targetEnabledLabel;
        private Text targetScaleLabel;
        private Text targetHealthModeLabel;
        private Text targetResourceModeLabel;
        private Text targetAbbrevLabel;
        private Text focusEnabledLabel;
        private Text focusScaleLabel;
        private Text focusHealthModeLabel;
        private Text focusResourceModeLabel;
        private Text focusAbbrevLabel;
        /// <summary>
        /// Set only when the panel is created, so a reused panel keeps the rects from its creation.
        /// </summary>
        private RectTransform panelRect;
        private RectTransform canvasRect;

        internal static void Open(WTUnitFrameController owner)
        {
            // Includes inactive objects because Close only deactivates the panel, so a closed
            // panel is found and reused instead of duplicated.
            WTUnitFrameSettingsPanel existing =
                FindAnyObjectByType<WTUnitFrameSettingsPanel>(
                    FindObjectsInactive.Include);
            if (existing != null)
            {
                WTOptionsHostedPanel.Release(existing.gameObject);
                existing.controller = owner;
                // Adds the UICancelPanel component back if the reused object lacks it.
                if (existing.GetComponent<quaviNix.UICancelPanel>() == null)
                    existing.gameObject.AddComponent<quaviNix.UICancelPanel>();
                existing.gameObject.SetActive(true);
                // Reapplies the saved position, clamped to the current canvas size, before the
                // labels are refreshed.
                existing.RestorePosition();
                existing.Refresh();
                return;
            }

            Canvas canvas = owner.GetComponentInParent<Canvas>();
            // Without a parent Canvas nothing is built and the call returns silently.
            if (canvas == null) return;

            GameObject panelGo = new GameObject(
                "Unit Frame Settings",
                typeof(RectTransform), typeof(Image))
            { layer = canvas.gameObject.layer };
            RectTransform rt = panelGo.GetComponent<RectTransform>();
            rt.SetParent(canvas.transform, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Centre anchors and pivot make anchoredPosition an offset from the canvas centre.
            // RestorePosition, SavePosition and ClampPosition all rely on this.
            rt.sizeDelta = new Vector2(420f, 700f);
            panelGo.GetComponent<Image>().color =
                new Color(0.055f, 0.048f, 0.042f, 0.98f);

            WTUnitFrameSettingsPanel created =
                panelGo.AddComponent<WTUnitFrameSettingsPanel>();
            panelGo.AddComponent<quaviNix.UICancelPanel>();
            created.controller = owner;
            created.panelRect = rt;
            created.canvasRect = canvas.transform as RectTransform;
            // Build must run before Refresh, because Refresh writes lockLabel and the section
            // labels that Build creates.
            created.Build();
            created.RestorePosition();
            created.Refresh();
        }

        internal static void PresentIn(RectTransform host)
        {
            WTUnitFrameSettingsPanel existing =
                FindAnyObjectByType<WTUnitFrameSettingsPanel>(
                    FindObjectsInactive.Include);
            // Does nothing until Open has created a panel at least once.
            if (existing == null) return;
            WTOptionsHostedPanel.Host(existing.gameObject, host, false);
        }

        private void Build()
        {
            GameObject headerGo = new GameObject(
                "Header",
                typeof(RectTransform), typeof(Image),
                typeof(WTUnitFrameSettingsDragHandle))
            { layer = gameObject.layer };
            RectTransform headerRt = headerGo.GetComponent<RectTransform>();
            headerRt.SetParent(transform, false);
            headerRt.anchorMin = new Vector2(0.5f, 0.5f);
            headerRt.anchorMax = new Vector2(0.5f, 0.5f);
            // Half the panel height is 350, so a 28-high header centred at 332 spans 318 to 346,
            // just inside the top edge.
            headerRt.anchoredPosition = new Vector2(0f, 332f);
            headerRt.sizeDelta = new Vector2(392f, 28f);
            headerGo.GetComponent<Image>().color =
                new Color(0.14f, 0.12f, 0.08f, 1f);
            headerGo.GetComponent<WTUnitFrameSettingsDragHandle>()
                .Configure(this, headerRt);
            Label(headerGo.transform, "Title", "UNIT FRAMES", 16,
                new Vector2(-60f, 0f), new Vector2(250f, 28f), TextAnchor.MiddleLeft);
            // Close hides rather than destroys the panel, which is why Open searches inactive
            // objects.
            Button(headerGo.transform, "Close", new Vector2(176f, 0f),
                new Vector2(38f, 22f), () => gameObject.SetActive(false));

            // The Text child created by Button is kept so Refresh can rewrite the caption to show
            // the lock state.
            lockLabel = Button(transform, "Lock", new Vector2(0f, 298f),
                new Vector2(250f, 24f), () =>
                {
                    controller.SetFramesUnlocked(!controller.FramesUnlocked);
                    Refresh();
                }).GetComponentInChildren<Text>();
            Button(transform, "Reset All", new Vector2(0f, 270f),
                new Vector2(160f, 24f), () =>
                {
                    controller.ResetAll();
                    Refresh();
                });

            // Sections start 176 units apart, and each uses six rows 28 units apart from headerY
            // down to headerY minus 140. Player covers 234 to 94, Target 58 to -82 and Focus -118
            // to -258, all above the bottom buttons at -300 and -328.
            BuildFrameSection(WTUnitFrameKind.Player, "PLAYER", 234f,
                out playerEnabledLabel, out playerScaleLabel,
                out playerHealthModeLabel, out playerResourceModeLabel,
                out playerAbbrevLabel);
            BuildFrameSection(WTUnitFrameKind.Target, "TARGET", 58f,
                out targetEnabledLabel, out targetScaleLabel,
                out targetHealthModeLabel, out targetResourceModeLabel,
                out targetAbbrevLabel);
            BuildFrameSection(WTUnitFrameKind.Focus, "FOCUS", -118f,
                out focusEnabledLabel, out focusScaleLabel,
                out focusHealthModeLabel, out focusResourceModeLabel,
                out focusAbbrevLabel);

            // Opens the party frame window against the same canvas rect.
            Button(transform, "Party Frames and Mouseover",
                new Vector2(0f, -300f), new Vector2(250f, 24f), () =>
                {
                    WTPartyFrameSettingsWindow.Open(canvasRect);
                }, "Party Frames & Mouseover");
            Button(transform, "Reset Windows", new Vector2(0f, -328f),
                new Vector2(250f, 24f), WTUtilityWindowPlacement.ResetSavedPositions,
                "Reset Window Positions");
        }

        private void BuildFrameSection(WTUnitFrameKind kind, string caption,
            float headerY, out Text enabledLabel, out Text scaleLabel,
            out Text healthModeLabel, out Text resourceModeLabel,
            out Text abbrevLabel)
        {
            Label(transform, caption + " Header", caption, 13,
                new Vector2(-110f, headerY), new Vector2(150f, 22f),
                TextAnchor.MiddleLeft);
            enabledLabel = Button(transform, caption + " Enabled",
                new Vector2(115f, headerY), new Vector2(110f, 22f), () =>
                {
                    // Toggles by reading the current enabled flag from the controller's layout for
                    // this kind, not from local state.
                    controller.SetEnabled(kind, !controller.Layout(kind).enabled);
                    Refresh();
                }).GetComponentInChildren<Text>();
            float y = headerY - 28f;
            // The stepper callbacks do not call Refresh, so the new scale appears on the next
            // Update.
            Stepper(transform, caption + " Scale", y, () =>
                    controller.AdjustScale(kind, -0.1f),
                () => controller.AdjustScale(kind, 0.1f), out scaleLabel);
            healthModeLabel = Button(transform, caption + " HP Text",
                new Vector2(0f, headerY - 56f), new Vector2(250f, 22f), () =>
                {
                    controller.CycleHealthTextMode(kind);
                    Refresh();
                }).GetComponentInChildren<Text>();
            resourceModeLabel = Button(transform, caption + " MP Text",
                new Vector2(0f, headerY - 84f), new Vector2(250f, 22f), () =>
                {
                    controller.CycleResourceTextMode(kind);
                    Refresh();
                }).GetComponentInChildren<Text>();
            abbrevLabel = Button(transform, caption + " Short Values",
                new Vector2(0f, headerY - 112f), new Vector2(250f, 22f), () =>
                {
                    controller.ToggleAbbreviatedValues(kind);
                    Refresh();
                }).GetComponentInChildren<Text>();
            // The returned Button is discarded because Refresh updates no label for this row.
            Button(transform, "Reset " + caption + " Position",
                new Vector2(0f, headerY - 140f), new Vector2(210f, 22f), () =>
                {
                    controller.ResetPosition(kind);
                    Refresh();
                });
        }

        private void Update()
        {
            // Refreshes every frame while active, which keeps labels current even after changes
            // made outside this panel.
            if (controller != null) Refresh();
        }

        private void Stepper(Transform parent, string caption, float y,
            UnityEngine.Events.UnityAction down, UnityEngine.Events.UnityAction up,
            out Text valueLabel)
        {
            // The caption label spans x -160 to -20, leaving room on the same row for the minus
            // button at 20, the value at 62 and the plus button at 110.
            Label(parent, caption, caption, 12, new Vector2(-90f, y),
                new Vector2(140f, 22f), TextAnchor.MiddleLeft);
            Button(parent, caption + " Minus", new Vector2(20f, y),
                new Vector2(26f, 22f), down, "-");
            valueLabel = Label(parent, caption + " Value", "", 12,
                new Vector2(62f, y), new Vector2(54f, 22f), TextAnchor.MiddleCenter);
            Button(parent, caption + " Plus", new Vector2(110f, y),
                new Vector2(26f, 22f), up, "+");
        }

        private void Refresh()
        {
            // Without a controller there is nothing to show. lockLabel is written unchecked, so
            // Build must already have run.
            if (controller == null) return;
            lockLabel.text = controller.FramesUnlocked
                ? "Frames: UNLOCKED - Lock" : "Frames: LOCKED - Unlock";
            RefreshFrameSection(WTUnitFrameKind.Player, playerEnabledLabel,
                playerScaleLabel, playerHealthModeLabel,
                playerResourceModeLabel, playerAbbrevLabel);
            RefreshFrameSection(WTUnitFrameKind.Target, targetEnabledLabel,
                targetScaleLabel, targetHealthModeLabel,
                targetResourceModeLabel, targetAbbrevLabel);
            RefreshFrameSection(WTUnitFrameKind.Focus, focusEnabledLabel,
                focusScaleLabel, focusHealthModeLabel,
                focusResourceModeLabel, focusAbbrevLabel);
        }

        private void RefreshFrameSection(WTUnitFrameKind kind,
            Text enabledLabel, Text scaleLabel, Text healthModeLabel,
            Text resourceModeLabel, Text abbrevLabel)
        {
            WTUnitFrameLayout layout = controller.Layout(kind);
            WTUnitFrameTextSettings texts = controller.TextSettings(kind);
            if (enabledLabel != null)
            {
                enabledLabel.text = layout.enabled ? "ON" : "OFF";
                // The label's parent is the Button object, so its Image gets one of two fills
                // depending on the enabled flag.
                enabledLabel.transform.parent.GetComponent<Image>().color =
                    layout.enabled ? new Color(0.2f, 0.34f, 0.16f, 1f)
                        : new Color(0.34f, 0.15f, 0.12f, 1f);
            }
            if (scaleLabel != null)
                scaleLabel.text = Mathf.RoundToInt(layout.scale * 100f) + "%";
            if (healthModeLabel != null)
                healthModeLabel.text = "HP Text: " + WTUnitFrameController
                    .DisplayModeLabel(texts.healthMode);
            if (resourceModeLabel != null)
                resourceModeLabel.text = "MP Text: " + WTUnitFrameController
                    .DisplayModeLabel(texts.resourceMode);
            if (abbrevLabel != null)
                abbrevLabel.text = "Short Values: " +
                    (texts.abbreviateValues ? "ON" : "OFF");
        }

        private void RestorePosition()
        {
            if (panelRect == null || canvasRect == null) return;
            // Example: a saved (0.1, -0.2) on a 1920 x 1080 canvas gives (192, -216) from the
            // centre before clamping.
            Vector2 position = Vector2.Scale(controller
                .SettingsPanelNormalizedPosition, canvasRect.rect.size);
            panelRect.anchoredPosition = ClampPosition(position);
        }

        internal void SetDraggedPosition(Vector2 position)
        {
            if (panelRect != null)
                panelRect.anchoredPosition = ClampPosition(position);
        }

        internal Vector2 CanvasLocalPointer(PointerEventData eventData,
            out bool success)
        {
            Vector2 point = default(Vector2);
            success = canvasRect != null && RectTransformUtility
                .ScreenPointToLocalPointInRectangle(canvasRect,
                    eventData.position, eventData.pressEventCamera, out point);
            // Returns zero on failure, so callers must check success, because zero is also a valid
            // point.
            return success ? point : Vector2.zero;
        }

        internal void SavePosition()
        {
            if (panelRect == null || canvasRect == null) return;
            // This is the inverse of RestorePosition: (192, -216) on a 1920 x 1080 canvas stores
            // (0.1, -0.2). A zero canvas dimension stores 0 instead of dividing by zero.
            controller.SetSettingsPanelNormalizedPosition(new Vector2(
                canvasRect.rect.width == 0f ? 0f :
                    panelRect.anchoredPosition.x / canvasRect.rect.width,
                canvasRect.rect.height == 0f ? 0f :
                    panelRect.anchoredPosition.y / canvasRect.rect.height));
            // Persisted immediately, so each finished header drag is saved.
            controller.SaveSettings();
        }

        private Vector2 ClampPosition(Vector2 position)
        {
            if (canvasRect == null) return position;
            // Slack is how far the centre may move each way. A 1920 x 1080 canvas and a 420 x 700
            // panel give 750 horizontally and 190 vertically. A panel larger than the canvas gets
            // negative slack, which Max turns into zero, pinning that axis to the centre.
            Vector2 slack = (canvasRect.rect.size - panelRect.rect.size) * 0.5f;
            position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, slack.x),
                Mathf.Max(0f, slack.x));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, slack.y),
                Mathf.Max(0f, slack.y));
            return position;
        }

        private static Text Label(Transform parent, string name, string text,
            int size, Vector2 position, Vector2 dimensions, TextAnchor alignment)
        {
            GameObject go = new GameObject(name,
                typeof(RectTransform), typeof(Text))
            { layer = parent.gameObject.layer };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimensions;
            Text label = go.GetComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = new Color(0.92f, 0.86f, 0.7f, 1f);
            // Labels never take raycasts, so clicks on a button's text reach the button.
            label.raycastTarget = false;
            return label;
        }

        private static Button Button(Transform parent, string objectName,
            Vector2 position, Vector2 dimensions,
            UnityEngine.Events.UnityAction action, string caption = null)
        {
            // Without a caption, the object name is also the displayed text.
            string displayed = caption ?? objectName;
            GameObject go = new GameObject(objectName,
                typeof(RectTransform), typeof(Image), typeof(Button))
            { layer = parent.gameObject.layer };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text label = Label(go.transform, "Text", displayed, 14,
                Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
            // Label places its text centred with no size, so these lines stretch it to fill the
            // whole button.
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.sizeDelta = Vector2.zero;
            // Returns the Button, and callers that need the caption take its Text child with
            // GetComponentInChildren.
            return button;
        }
    }
}
