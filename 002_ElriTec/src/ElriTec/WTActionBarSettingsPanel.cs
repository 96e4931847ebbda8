/*
 * Builds and runs a movable settings panel for action bars, plus a frame-time meter and a drop
 * target for an enhancement window. Open either reuses a panel already in the scene (inactive ones
 * included) or creates one under the owner's canvas, then builds its controls, restores the saved
 * position and refreshes. Every stepper edit goes through Edit, which changes the selected bar's
 * definition, clamps all its fields, saves through the controller and refreshes; Update also
 * refreshes each frame. The header's drag handle turns pointer positions into canvas-local
 * coordinates and moves the panel through the same clamp, saving the position as a fraction of
 * canvas size on release. The frame meter records 60 seconds of unscaled frame times on F8 and
 * writes a text report.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    internal sealed class WTActionBarSettingsPanel : MonoBehaviour
    {
        private WTActionBarController controller;
        /// <summary>
        /// Index of the bar being edited; the five bar buttons set it to 0 through 4, and Reset All
        /// sets it back to 0.
        /// </summary>
        private int selected;
        private Text title;
        /// <summary>
        /// Six value labels, filled by Stepper through its valueIndex (0 through 5 in Build order)
        /// and written by index in Refresh.
        /// </summary>
        private readonly Text[] rowValues = new Text[6];
        private Button enabledButton;
        private Button lockButton;
        private Button keybindButton;
        private Text instruction;
        /// <summary>
        /// Set only when Open creates a new panel; RestorePosition and SavePosition return early
        /// while it or canvasRect is null.
        /// </summary>
        private RectTransform panelRect;
        private RectTransform canvasRect;

        /// <summary>
        /// Shows the settings panel for a controller, reusing an existing instance rather than
        /// creating a second one.
        /// </summary>
        internal static void Open(WTActionBarController owner)
        {
            // Including inactive objects finds a panel hidden by Close, so reopening reactivates
            // it instead of building a duplicate.
            WTActionBarSettingsPanel existing = Object.FindAnyObjectByType<WTActionBarSettingsPanel>(FindObjectsInactive.Include);
            if (existing != null)
            {
                WTOptionsHostedPanel.Release(existing.gameObject);
                existing.controller = owner;
                // Adds UICancelPanel again only if the reused object no longer has one.
                if (existing.GetComponent<UICancelPanel>() == null) existing.gameObject.AddComponent<UICancelPanel>();
                existing.gameObject.SetActive(true);
                existing.RestorePosition();
                existing.Refresh();
                return;
            }

            Canvas canvas = owner.GetComponentInParent<Canvas>();
            // Without a parent canvas there is nowhere to place the panel, so nothing is created.
            if (canvas == null) return;
            GameObject panel = new GameObject("Action Bar Settings", typeof(RectTransform), typeof(Image))
            {
                layer = canvas.gameObject.layer
            };
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The panel is 460 high, so its top edge sits at y = 230; the header at y = 205 with
            // height 28 fills the space just below it.
            rect.sizeDelta = new Vector2(400f, 460f);
            panel.GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.98f);
            WTActionBarSettingsPanel component = panel.AddComponent<WTActionBarSettingsPanel>();
            panel.AddComponent<UICancelPanel>();
            component.controller = owner;
            component.panelRect = rect;
            component.canvasRect = canvas.transform as RectTransform;
            // Build must run before Refresh, because Refresh writes to the labels and buttons that
            // Build creates.
            component.Build();
            component.RestorePosition();
            component.Refresh();
        }

        /// <summary>
        /// Acts only on a panel that already exists; it never creates one.
        /// </summary>
        internal static void PresentIn(RectTransform host)
        {
            WTActionBarSettingsPanel existing = Object.FindAnyObjectByType<WTActionBarSettingsPanel>(FindObjectsInactive.Include);
            if (existing != null) WTOptionsHostedPanel.Host(existing.gameObject, host, false);
        }

        private void Build()
        {
            GameObject header = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(WTActionBarSettingsDragHandle))
            {
                layer = gameObject.layer
            };
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.SetParent(transform, false);
            headerRect.anchorMin = headerRect.anchorMax = new Vector2(0.5f, 0.5f);
            // The header offset of 205 is repeated in ClampPosition, so the two must change
            // together.
            headerRect.anchoredPosition = new Vector2(0f, 205f);
            headerRect.sizeDelta = new Vector2(360f, 28f);
            header.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            header.GetComponent<WTActionBarSettingsDragHandle>().Configure(this, headerRect);
            title = Label(header.transform, "Title", "ACTION BARS", 16, Vector2.zero, new Vector2(280f, 28f), TextAnchor.MiddleLeft);
            title.rectTransform.anchoredPosition = new Vector2(12f, 0f);

            // Bar buttons are placed at x = -144 + i * 72, giving -144, -72, 0, 72 and 144.
            for (int i = 0; i < 5; i++)
            {
                // Copying the loop variable gives each delegate its own bar index.
                int bar = i;
                Button(transform, "Bar " + (i + 1).ToString(), new Vector2(-144f + i * 72f, 165f), new Vector2(64f, 24f), delegate { selected = bar; Refresh(); });
            }

            // Each stepper only applies a raw step; Edit then clamps the result, so scale 1.5 plus
            // 0.1 becomes 1.6 and is clamped back to 1.5.
            Stepper("Slots", 125f, 0, delegate(WTActionBarDefinition d) { d.visibleSlotCount--; }, delegate(WTActionBarDefinition d) { d.visibleSlotCount++; });
            Stepper("Columns", 90f, 1, delegate(WTActionBarDefinition d) { d.columns--; }, delegate(WTActionBarDefinition d) { d.columns++; });
            Stepper("Scale", 55f, 2, delegate(WTActionBarDefinition d) { d.scale -= 0.1f; }, delegate(WTActionBarDefinition d) { d.scale += 0.1f; });
            Stepper("Horizontal Spacing", 20f, 3, delegate(WTActionBarDefinition d) { d.spacing.x--; }, delegate(WTActionBarDefinition d) { d.spacing.x++; });
            Stepper("Vertical Spacing", -15f, 4, delegate(WTActionBarDefinition d) { d.spacing.y--; }, delegate(WTActionBarDefinition d) { d.spacing.y++; });
            Stepper("Frame Opacity", -50f, 5, delegate(WTActionBarDefinition d) { d.frameOpacity -= 0.1f; }, delegate(WTActionBarDefinition d) { d.frameOpacity += 0.1f; });

            Label(transform, "Enabled Label", "Enabled", 12, new Vector2(-120f, -90f), new Vector2(120f, 24f), TextAnchor.MiddleLeft);
            enabledButton = Button(transform, "Enabled", new Vector2(20f, -90f), new Vector2(110f, 24f), delegate { Edit(delegate(WTActionBarDefinition d) { d.enabled = !d.enabled; }); });
            // The lock toggle does not go through Edit, so no clamping happens and this panel does
            // not call SaveSettings here.
            lockButton = Button(transform, "Lock", new Vector2(0f, -125f), new Vector2(190f, 24f), delegate { controller.SetBarsUnlocked(!controller.BarsUnlocked); Refresh(); });
            Button(transform, "Reset This", new Vector2(-75f, -160f), new Vector2(125f, 24f), delegate { controller.ResetBar(selected); Refresh(); });
            // The selection goes back to the first bar after all bars are reset.
            Button(transform, "Reset All", new Vector2(75f, -160f), new Vector2(125f, 24f), delegate { controller.ResetAllBars(); selected = 0; Refresh(); });
            keybindButton = Button(transform, "Keybind Mode", new Vector2(0f, -195f), new Vector2(190f, 24f), delegate { controller.ToggleKeybindMode(); Refresh(); });
            instruction = Label(transform, "Keybind Instructions", "", 11, new Vector2(0f, -218f), new Vector2(340f, 28f), TextAnchor.MiddleCenter);
            // Close only deactivates the panel; OnDisable then takes the controller out of keybind
            // mode.
            Button(header.transform, "Close", new Vector2(154f, 0f), new Vector2(38f, 22f), delegate { gameObject.SetActive(false); });
        }

        /// <summary>
        /// Hiding the panel by any route also ends keybind mode.
        /// </summary>
        private void OnDisable()
        {
            if (controller != null) controller.ExitKeybindMode();
        }

        /// <summary>
        /// A refresh every frame keeps the labels in step with changes made outside the panel, such
        /// as keybind mode being left.
        /// </summary>
        private void Update()
        {
            if (controller != null) Refresh();
        }

        /// <summary>
        /// Lays out one row: caption at x = -120, minus button at -20, value label at 20 and plus
        /// button at 60, all at height y.
        /// </summary>
        private void Stepper(string caption, float y, int valueIndex, System.Action<WTActionBarDefinition> down, System.Action<WTActionBarDefinition> up)
        {
            Label(transform, caption, caption, 12, new Vector2(-120f, y), new Vector2(150f, 24f), TextAnchor.MiddleLeft);
            Button(transform, "-", new Vector2(-20f, y), new Vector2(26f, 24f), delegate { Edit(down); });
            rowValues[valueIndex] = Label(transform, caption + " Value", "", 12, new Vector2(20f, y), new Vector2(66f, 24f), TextAnchor.MiddleCenter);
            Button(transform, "+", new Vector2(60f, y), new Vector2(26f, 24f), delegate { Edit(up); });
        }

        /// <summary>
        /// Applies a change to the selected bar, then clamps every field, not only the edited one,
        /// before saving and redrawing.
        /// </summary>
        private void Edit(System.Action<WTActionBarDefinition> action)
        {
            WTActionBarDefinition definition = controller.GetBar(selected);
            action(definition);
            // Clamp ranges: slots and columns 1 to 12, spacing 0 to 20 on each axis, scale 0.5 to
            // 1.5, frame opacity 0.2 to 1; for example, slots at 1 minus 1 gives 0, which is
            // clamped to 1.
            definition.visibleSlotCount = Mathf.Clamp(definition.visibleSlotCount, 1, 12);
            definition.columns = Mathf.Clamp(definition.columns, 1, 12);
            definition.spacing.x = Mathf.Clamp(definition.spacing.x, 0f, 20f);
            definition.spacing.y = Mathf.Clamp(definition.spacing.y, 0f, 20f);
            definition.scale = Mathf.Clamp(definition.scale, 0.5f, 1.5f);
            definition.frameOpacity = Mathf.Clamp(definition.frameOpacity, 0.2f, 1f);
            controller.SaveSettings();
            Refresh();
        }

        private void Refresh()
        {
            // Refresh can run before a controller is assigned, for example from Update, so it
            // returns early in that case.
            if (controller == null) return;
            WTActionBarDefinition definition = controller.GetBar(selected);
            // The title shows the bar number starting from 1.
            title.text = "ACTION BARS — BAR " + (selected + 1);
            rowValues[0].text = definition.visibleSlotCount.ToString();
            rowValues[1].text = definition.columns.ToString();
            // Scale and opacity appear as rounded percentages: scale 0.7 shows as "70%".
            rowValues[2].text = Mathf.RoundToInt(definition.scale * 100f) + "%";
            // The "0" format rounds spacing to a whole number.
            rowValues[3].text = definition.spacing.x.ToString("0");
            rowValues[4].text = definition.spacing.y.ToString("0");
            rowValues[5].text = Mathf.RoundToInt(definition.frameOpacity * 100f) + "%";
            enabledButton.GetComponentInChildren<Text>().text = definition.enabled ? "ON" : "OFF";
            enabledButton.GetComponent<Image>().color = definition.enabled ? new Color(0.2f, 0.34f, 0.16f, 1f) : new Color(0.34f, 0.15f, 0.12f, 1f);
            lockButton.GetComponentInChildren<Text>().text = controller.BarsUnlocked ? "Bars: UNLOCKED — Lock" : "Bars: LOCKED — Unlock";
            keybindButton.GetComponentInChildren<Text>().text = controller.IsKeybindModeActive ? "Keybind Mode: ON" : "Keybind Mode: OFF";
            keybindButton.GetComponent<Image>().color = controller.IsKeybindModeActive ? new Color(0.42f, 0.28f, 0.08f, 1f) : new Color(0.14f, 0.12f, 0.08f, 1f);
            instruction.text = controller.IsKeybindModeActive ? "Hover an action slot and press a key to bind it.\nDelete/Backspace clears. Esc exits Keybind Mode." : "";
        }

        /// <summary>
        /// Turns the stored normalized position back into canvas units; for example, (0.1, -0.2) on
        /// a 1920x1080 canvas gives (192, -216), which is then clamped.
        /// </summary>
        private void RestorePosition()
        {
            if (panelRect == null || canvasRect == null) return;
            Vector2 absolute = Vector2.Scale(controller.SettingsPanelNormalizedPosition, canvasRect.rect.size);
            panelRect.anchoredPosition = ClampPosition(absolute);
        }

        /// <summary>
        /// Called by the drag handle on every drag step; the same clamp as RestorePosition applies.
        /// </summary>
        internal void SetDraggedPosition(Vector2 position)
        {
            if (panelRect != null) panelRect.anchoredPosition = ClampPosition(position);
        }

        /// <summary>
        /// Converts the pointer's screen position to canvas-local space with the press camera;
        /// returns zero and success false when there is no canvas or the conversion fails.
        /// </summary>
        internal Vector2 CanvasLocalPointer(PointerEventData eventData, out bool success)
        {
            Vector2 local = Vector2.zero;
            success = canvasRect != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, eventData.pressEventCamera, out local);
            return success ? local : Vector2.zero;
        }

        /// <summary>
        /// Inverse of RestorePosition: stores the position as a fraction of canvas size and writes
        /// 0 for an axis whose size is zero, so there is no division by zero.
        /// </summary>
        internal void SavePosition()
        {
            if (panelRect == null || canvasRect == null) return;
            controller.SetSettingsPanelNormalizedPosition(new Vector2(
                canvasRect.rect.width == 0f ? 0f : panelRect.anchoredPosition.x / canvasRect.rect.width,
                canvasRect.rect.height == 0f ? 0f : panelRect.anchoredPosition.y / canvasRect.rect.height));
            controller.SaveSettings();
        }

        /// <summary>
        /// Keeps the 360x28 header fully inside the canvas. On a 1920x1080 canvas, x is limited to
        /// -780 through 780 and y to -745 + 14 = -731 through 540 - 219 = 321; at y = 321 the
        /// header's top edge is 321 + 205 + 14 = 540.
        /// </summary>
        private Vector2 ClampPosition(Vector2 position)
        {
            if (canvasRect == null) return position;
            float halfWidth = canvasRect.rect.width * 0.5f;
            float halfHeight = canvasRect.rect.height * 0.5f;
            float headerY = 205f;
            position.x = Mathf.Clamp(position.x, -halfWidth + 180f, halfWidth - 180f);
            position.y = Mathf.Clamp(position.y, -halfHeight - headerY + 14f, halfHeight - headerY - 14f);
            return position;
        }

        /// <summary>
        /// Labels use the built-in legacy font and have raycastTarget off, so they never block
        /// clicks on buttons beneath them.
        /// </summary>
        private static Text Label(Transform parent, string name, string text, int size, Vector2 position, Vector2 dimensions, TextAnchor alignment)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = parent.gameObject.layer };
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            Text component = gameObject.GetComponent<Text>();
            component.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            component.text = text;
            component.fontSize = size;
            component.alignment = alignment;
            component.color = new Color(0.92f, 0.86f, 0.7f, 1f);
            component.raycastTarget = false;
            return component;
        }

        /// <summary>
        /// The button text is also used as the GameObject name; the label is stretched to fill the
        /// whole button through anchors 0 to 1 and a zero sizeDelta.
        /// </summary>
        private static Button Button(Transform parent, string text, Vector2 position, Vector2 dimensions, UnityEngine.Events.UnityAction action)
        {
            GameObject gameObject = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button)) { layer = parent.gameObject.layer };
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            gameObject.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            Button button = gameObject.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text label = Label(gameObject.transform, "Text", text, 11, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.sizeDelta = Vector2.zero;
            return button;
        }
    }

    /// <summary>
    /// Sits on the panel header and moves the header's parent, which is the panel, while the header
    /// is dragged.
    /// </summary>
    internal sealed class WTActionBarSettingsDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private WTActionBarSettingsPanel panel;
        private RectTransform target;
        private Vector2 offset;
        private bool dragging;

        internal void Configure(WTActionBarSettingsPanel value, RectTransform header)
        {
            panel = value;
            // The target is the header's parent, so the whole panel moves, not just the header.
            target = header != null ? header.parent as RectTransform : null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (panel == null || target == null) return;
            bool success;
            Vector2 pointer = panel.CanvasLocalPointer(eventData, out success);
            if (!success) return;
            // The offset keeps the point that was grabbed under the pointer for the rest of the
            // drag.
            offset = target.anchoredPosition - pointer;
            dragging = true;
            // Paired with UIUtils.EndUIDrag in OnEndDrag and in EndDrag.
            UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Steps arriving without a successful begin, where dragging is still false, are
            // ignored.
            if (!dragging || panel == null) return;
            bool success;
            Vector2 pointer = panel.CanvasLocalPointer(eventData, out success);
            if (success) panel.SetDraggedPosition(pointer + offset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            UIUtils.EndUIDrag(this);
            // The position is saved only when the drag ends, not on each intermediate step.
            panel.SavePosition();
        }

        /// <summary>
        /// Clears the drag state if the panel is hidden or destroyed mid-drag; EndDrag calls
        /// EndUIDrag even when no drag is active.
        /// </summary>
        private void OnDisable()
        {
            EndDrag();
        }

        private void OnDestroy()
        {
            EndDrag();
        }

        private void EndDrag()
        {
            dragging = false;
            UIUtils.EndUIDrag(this);
        }
    }

    public static class WTFrameMeterHotkeys
    {
        /// <summary>
        /// Hotkeys work only while no text input has focus.
        /// </summary>
        public static bool Allowed(bool textInputFocused) { return !textInputFocused; }
    }

    /// <summary>
    /// Shows a smoothed FPS overlay and, on request, records a 60-second sample whose statistics
    /// are logged and written to a file.
    /// </summary>
    public sealed class WTClientFrameMeter : MonoBehaviour
    {
        private const float SampleSeconds = 60f;
        private const float SpikeMs = 50f;
        /// <summary>
        /// Preallocates room for 8192 frames so the list does not grow during most samples.
        /// </summary>
        private readonly System.Collections.Generic.List<float> frameTimes = new System.Collections.Generic.List<float>(8192);
        private bool visible = true;
        private bool recording;
        private float sampleElapsed;
        private float smoothedDelta;
        private int spikeCount;
        private float maxFrameMs;
        private string summary = "F3 hide    F8 record 60s";

        /// <summary>
        /// Runs after the first scene loads; the lookup prevents a second meter, and
        /// DontDestroyOnLoad keeps this one alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FindAnyObjectByType<WTClientFrameMeter>() != null) return;
            GameObject g = new GameObject("WTClientFrameMeter");
            DontDestroyOnLoad(g);
            g.AddComponent<WTClientFrameMeter>();
        }

        private void Update()
        {
            // Unscaled time keeps the readings independent of Time.timeScale.
            float delta = Time.unscaledDeltaTime;
            // The first frame seeds the average directly; after that each frame moves it 5% of the
            // way, so 0.016 followed by a 0.036 frame gives 0.017.
            smoothedDelta = smoothedDelta <= 0f ? delta : Mathf.Lerp(smoothedDelta, delta, 0.05f);
            bool allowed = WTFrameMeterHotkeys.Allowed(UIUtils.AnyTextInputActive());
            if (allowed && Input.GetKeyDown(KeyCode.F3)) visible = !visible;
            // F8 is ignored while a sample is already recording.
            if (allowed && Input.GetKeyDown(KeyCode.F8) && !recording) BeginSample();
            if (!recording) return;
            frameTimes.Add(delta);
            sampleElapsed += delta;
            float deltaMs = delta * 1000f;
            if (deltaMs > maxFrameMs) maxFrameMs = deltaMs;
            // A spike is any frame of 50 ms or more; the comparison is inclusive.
            if (deltaMs >= SpikeMs) spikeCount++;
            // The sample ends once the summed frame times reach 60 seconds, not after a fixed
            // frame count.
            if (sampleElapsed >= SampleSeconds) FinishSample();
        }

        private void BeginSample()
        {
            frameTimes.Clear();
            sampleElapsed = 0f;
            spikeCount = 0;
            maxFrameMs = 0f;
            recording = true;
            summary = "Recording 60s...";
        }

        private void FinishSample()
        {
            recording = false;
            // An empty sample skips the statistics and the file write.
            if (frameTimes.Count == 0) { summary = "No frames recorded."; return; }
            float[] sorted = frameTimes.ToArray();
            System.Array.Sort(sorted);
            double total = 0;
            for (int i = 0; i < sorted.Length; i++) total += sorted[i];
            double averageMs = total / sorted.Length * 1000.0;
            // For an even count this takes the upper of the two middle frames; with 4 frames,
            // index 2.
            double medianMs = sorted[sorted.Length / 2] * 1000.0;
            // The "1% low" is the average of the slowest ceil(1%) of frames, at least one; for
            // 3600 frames, the slowest 36.
            int onePercentCount = System.Math.Max(1, (int)System.Math.Ceiling(sorted.Length * 0.01));
            double onePercentTotal = 0;
            for (int i = sorted.Length - onePercentCount; i < sorted.Length; i++) onePercentTotal += sorted[i];
            double onePercentMs = onePercentTotal / onePercentCount * 1000.0;
            // Average FPS is the frame count divided by the total seconds, not the mean of
            // per-frame FPS values.
            double averageFps = total > 0 ? sorted.Length / total : 0;
            double onePercentFps = onePercentMs > 0 ? 1000.0 / onePercentMs : 0;
            summary = "avg " + averageFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " fps   median " +
                medianMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " ms   1% low " +
                onePercentFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " fps   max " +
                maxFrameMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ms   spikes " + spikeCount;
            // The file name uses the local time to the second and is written under
            // Application.persistentDataPath.
            string name = "WT_FPS_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt";
            string path = System.IO.Path.Combine(Application.persistentDataPath, name);
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine("WT client frame sample");
            report.AppendLine("frames=" + sorted.Length);
            report.AppendLine("elapsed_s=" + sampleElapsed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("average_fps=" + averageFps.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("median_frame_ms=" + medianMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("one_percent_low_fps=" + onePercentFps.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("one_percent_frame_ms=" + onePercentMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("average_frame_ms=" + averageMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("max_frame_ms=" + maxFrameMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("spikes_at_or_above_50ms=" + spikeCount);
            report.AppendLine("resolution=" + Screen.width + "x" + Screen.height);
            // The quality line uses the name at the current quality level's index.
            report.AppendLine("quality=" + QualitySettings.names[QualitySettings.GetQualityLevel()]);
            report.AppendLine("fullscreen=" + Screen.fullScreenMode);
            System.IO.File.WriteAllText(path, report.ToString());
            // The file path is added to the on-screen summary; the log line replaces the newline
            // with a space.
            summary += "\n" + path;
            Debug.Log("WT_FPS_SAMPLE " + summary.Replace('\n', ' '));
        }

        private void OnGUI()
        {
            if (!visible) return;
            float fps = smoothedDelta > 0f ? 1f / smoothedDelta : 0f;
            // While recording, the header also shows the seconds elapsed in the sample.
            string header = recording ? "REC " + sampleElapsed.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "s   " + fps.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " fps" : fps.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " fps";
            GUI.Box(new Rect(12f, 12f, 760f, 64f), header + "\n" + summary);
        }
    }

    /// <summary>
    /// Accepts inventory or equipment slots dropped on the enhancement window and passes their
    /// index to the window.
    /// </summary>
    public sealed class WTEnhancementItemDropTarget : MonoBehaviour, IDropHandler
    {
        private UIEquipmentEnhancementWindow owner;

        public void Initialize(UIEquipmentEnhancementWindow window)
        {
            owner = window;
        }

        public void OnDrop(PointerEventData eventData)
        {
            if (owner == null || eventData == null || eventData.pointerDrag == null) return;
            UIDragAndDropable drag = eventData.pointerDrag.GetComponent<UIDragAndDropable>();
            int index;
            // The dragged object's name is parsed as the slot index; objects whose names are not
            // numeric are ignored.
            if (drag == null || !int.TryParse(drag.name, out index)) return;
            // The tag picks the source: inventory passes false and equipment passes true to
            // TrySelectSource; any other tag does nothing.
            if (drag.CompareTag("InventorySlot"))
            {
                // Marks the drag as having landed on a slot before the window tries to select the
                // item.
                drag.draggedToSlot = true;
                drag.droppedToSlotThisDrag = true;
                owner.TrySelectSource(false, index);
            }
            else if (drag.CompareTag("EquipmentSlot"))
            {
                drag.draggedToSlot = true;
                drag.droppedToSlotThisDrag = true;
                owner.TrySelectSource(true, index);
            }
        }
    }
}
