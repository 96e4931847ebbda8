/*
 * Builds and runs an in-game combat meter panel that shows damage dealt, healing or damage taken,
 * read from the sessions held by WTPersonalDpsMeter. A hook that runs after scene load installs a
 * persistent bootstrap object. Toggle builds the single window on first use, under the skillbar's
 * canvas or else any canvas, and then shows or hides it; RefreshIfOpen redraws it only while it is
 * visible. The selected tab sets a mode that picks both the session and the label set, so the
 * panel and the clipboard report use the same data and wording. A drag handle on the header moves
 * the panel by turning pointer positions into canvas-local coordinates.
 */
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Only one instance exists at a time: the static window field points to it, and Ensure creates
    /// it lazily.
    /// </summary>
    public sealed class WTPersonalDpsMeterWindow : MonoBehaviour
    {
        /// <summary>
        /// Selects which session ActiveSession returns and which label set Labels returns.
        /// </summary>
        enum MeterMode
        {
            Dps,
            Hps,
            DamageTaken
        }

        /// <summary>
        /// Shared single instance; OnDestroy clears it so that the next Ensure builds a fresh one.
        /// </summary>
        static WTPersonalDpsMeterWindow window;
        /// <summary>
        /// Requested visibility, kept apart from the window so that a window built later by Ensure
        /// starts in the requested state.
        /// </summary>
        static bool open;

        TextMeshProUGUI summary;
        TextMeshProUGUI body;
        RectTransform bodyContent;
        MeterMode mode;
        Image dpsTabImage;
        Image hpsTabImage;
        Image damageTakenTabImage;
        /// <summary>
        /// Tab backgrounds: the selected tab uses the lighter brown, the other two use the dark
        /// idle colour, which also matches the buttons.
        /// </summary>
        static readonly Color TabSelected = new Color(0.62f, 0.46f, 0.22f, 1f);
        static readonly Color TabIdle = new Color(0.16f, 0.13f, 0.10f, 1f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallBootstrap()
        {
            // Skips creation when a bootstrap already exists, so there is never more than one
            // persistent updater.
            if (FindAnyObjectByType<WTPersonalDpsMeterBootstrap>() != null) return;
            var bootstrap = new GameObject("WT DPS Meter Bootstrap");
            // Keeps the bootstrap alive across scene loads so that its per-frame check keeps
            // running.
            DontDestroyOnLoad(bootstrap);
            bootstrap.AddComponent<WTPersonalDpsMeterBootstrap>();
        }

        public static void Toggle()
        {
            // Flips visibility: with no window or a hidden one, open becomes true; with a visible
            // window it becomes false.
            open = window == null || !window.gameObject.activeSelf;
            Ensure();
            // Ensure already applies open to a window it has just built; this line applies it to a
            // window that already existed.
            if (window != null) window.gameObject.SetActive(open);
        }

        public static void RefreshIfOpen()
        {
            // Does nothing while the window is hidden or not yet built, so callers can call this
            // often.
            if (window != null && window.gameObject.activeSelf) window.Refresh();
        }

        static void Ensure()
        {
            if (window != null) return;
            var bar = FindAnyObjectByType<UISkillbar>();
            // Prefers the canvas that holds the skillbar so the meter draws on the same UI layer;
            // otherwise it takes the first canvas found.
            var canvas = bar != null ? bar.GetComponentInParent<Canvas>() : FindAnyObjectByType<Canvas>();
            // With no canvas nothing is built and window stays null, so the next Toggle or Ensure
            // will try again.
            if (canvas == null) return;

            var holder = new GameObject("WT DPS Meter", typeof(RectTransform), typeof(Image), typeof(WTPersonalDpsMeterWindow));
            holder.layer = canvas.gameObject.layer;
            holder.transform.SetParent(canvas.transform, false);
            window = holder.GetComponent<WTPersonalDpsMeterWindow>();
            // Build runs before SetActive, so the layout and the first Refresh are done even when
            // the window starts hidden.
            window.Build(canvas.transform as RectTransform);
            window.gameObject.SetActive(open);
        }

        void Build(RectTransform canvas)
        {
            var root = transform as RectTransform;
            // Pins the panel to the canvas's top-right corner, 16 units in from each edge, at 440
            // by 456.
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(1f, 1f);
            root.anchoredPosition = new Vector2(-16f, -16f);
            root.sizeDelta = new Vector2(440f, 456f);
            GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.96f);

            // Header strip, 32 high, across the top; its drag handle moves the whole panel.
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(WTPersonalDpsDragHandle)) { layer = gameObject.layer };
            var headerRect = header.GetComponent<RectTransform>();
            headerRect.SetParent(root, false);
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, 32f);
            header.GetComponent<Image>().color = new Color(0.10f, 0.08f, 0.06f, 1f);
            var drag = header.GetComponent<WTPersonalDpsDragHandle>();
            // The drag handle ignores drags until panel and canvas are both assigned.
            drag.panel = root;
            drag.canvas = canvas;
            var title = AddLabel(header.transform, "Title", "Combat Meter", 16, TextAlignmentOptions.MidlineLeft);
            Stretch(title.rectTransform, new Vector2(12f, 0f), new Vector2(-12f, 0f));

            var tabs = new GameObject("Tabs", typeof(RectTransform)) { layer = gameObject.layer };
            var tabsRect = tabs.GetComponent<RectTransform>();
            tabsRect.SetParent(root, false);
            tabsRect.anchorMin = new Vector2(0f, 1f);
            tabsRect.anchorMax = new Vector2(1f, 1f);
            tabsRect.pivot = new Vector2(0.5f, 1f);
            // The tab strip sits just below the 32-unit header and takes the next 30 units, down
            // to -62.
            tabsRect.anchoredPosition = new Vector2(0f, -32f);
            tabsRect.sizeDelta = new Vector2(0f, 30f);
            // Each tab's click handler only changes the mode; the Image returned is kept so
            // PaintTabs can recolour it.
            dpsTabImage = AddTab(tabsRect, "DPS", 0, delegate { SelectMode(MeterMode.Dps); });
            hpsTabImage = AddTab(tabsRect, "HPS", 1, delegate { SelectMode(MeterMode.Hps); });
            damageTakenTabImage = AddTab(tabsRect, "DAMAGE TAKEN", 2, delegate { SelectMode(MeterMode.DamageTaken); });

            summary = AddLabel(root, "Summary", "", 14, TextAlignmentOptions.TopLeft);
            var summaryRect = summary.rectTransform;
            summaryRect.anchorMin = new Vector2(0f, 1f);
            summaryRect.anchorMax = new Vector2(1f, 1f);
            summaryRect.pivot = new Vector2(0.5f, 1f);
            summaryRect.anchoredPosition = new Vector2(0f, -66f);
            // Stretched anchors with width -16 leave 8 units of margin on each side; the summary
            // runs from -66 to -154, which fits its five lines.
            summaryRect.sizeDelta = new Vector2(-16f, 88f);

            var scrollObject = new GameObject("Abilities", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            scrollObject.layer = gameObject.layer;
            var scrollRect = scrollObject.GetComponent<RectTransform>();
            scrollRect.SetParent(root, false);
            scrollRect.anchorMin = new Vector2(0f, 0f);
            scrollRect.anchorMax = new Vector2(1f, 1f);
            // The scroll area fills the gap between 40 units above the bottom, clearing the
            // 28-high buttons placed at 8, and 158 units below the top, just under the summary.
            scrollRect.offsetMin = new Vector2(8f, 40f);
            scrollRect.offsetMax = new Vector2(-8f, -158f);
            scrollObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);

            var viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask)) { layer = gameObject.layer };
            var viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(scrollRect, false);
            Stretch(viewport, Vector2.zero, Vector2.zero);
            viewportObject.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.02f);
            // Hiding the mask graphic keeps the clipping but stops the viewport tint from drawing.
            viewportObject.GetComponent<Mask>().showMaskGraphic = false;

            var contentObject = new GameObject("Content", typeof(RectTransform)) { layer = gameObject.layer };
            bodyContent = contentObject.GetComponent<RectTransform>();
            bodyContent.SetParent(viewport, false);
            // Anchored to the top with a top pivot, so when Refresh sets the height the content
            // grows downward and scrolling starts at the first row.
            bodyContent.anchorMin = new Vector2(0f, 1f);
            bodyContent.anchorMax = new Vector2(1f, 1f);
            bodyContent.pivot = new Vector2(0.5f, 1f);
            bodyContent.anchoredPosition = Vector2.zero;
            body = AddLabel(bodyContent, "Body", "", 13, TextAlignmentOptions.TopLeft);
            Stretch(body.rectTransform, new Vector2(6f, 0f), new Vector2(-6f, 0f));
            body.rectTransform.pivot = new Vector2(0.5f, 1f);
            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = bodyContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list from scrolling past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            AddButton(root, "Reset", new Vector2(8f, 8f), new Vector2(0f, 0f), new Vector2(100f, 28f), ResetSession);
            // Anchor and pivot are both at the bottom-right corner, so x -108 puts the button's
            // right edge 108 units in from the panel's right edge.
            AddButton(root, "Copy Report", new Vector2(-108f, 8f), new Vector2(1f, 0f), new Vector2(100f, 28f), CopyReport);
            // Fills the panel right away so it never shows empty labels.
            Refresh();
        }

        void SelectMode(MeterMode next)
        {
            mode = next;
            // Refresh repaints the tabs as well as the text, so the highlight follows the new
            // mode.
            Refresh();
        }

        void ResetSession()
        {
            // Resets every session through the meter; the redraw then shows the empty-state text.
            WTPersonalDpsMeter.ResetAll();
            Refresh();
        }

        void CopyReport()
        {
            var player = Player.localPlayer;
            // Uses the local player's name, or "Unknown" when there is none; BuildActiveReport
            // also turns blank names into "Unknown".
            GUIUtility.systemCopyBuffer = BuildActiveReport(player != null ? player.name : "Unknown");
        }

        WTPersonalDpsSession ActiveSession()
        {
            // Dps is the fallback for any mode not checked here.
            if (mode == MeterMode.Hps) return WTPersonalDpsMeter.HealingSession;
            if (mode == MeterMode.DamageTaken) return WTPersonalDpsMeter.DamageTakenSession;
            return WTPersonalDpsMeter.Session;
        }

        void Refresh()
        {
            // Returns early when the labels have not been created yet.
            if (summary == null || body == null) return;
            PaintTabs();
            var session = ActiveSession();
            var culture = CultureInfo.InvariantCulture;
            var labels = Labels(mode);
            // Shows "None" before any hits, the plural label when there are several targets or
            // sources, and otherwise the single name.
            var party = !session.HasHits ? "None" : session.MultipleTargets ? labels.multiple : session.SoleTarget;
            // All numbers use the invariant culture, so separators are the same on every system:
            // 12345.67 shows as "12,345.7" in the rate line.
            summary.text = Line(labels.total, session.TotalDamage.ToString("#,0", culture)) + "\n" +
                           Line(labels.rate, session.Dps.ToString("#,0.0", culture)) + "\n" +
                           Line("Duration", session.Duration.ToString("0.00", culture) + "s") + "\n" +
                           Line(labels.count, session.TotalHits.ToString(culture)) + "\n" +
                           Line(labels.party, party);

            var text = new StringBuilder();
            var rows = session.SortedAbilities();
            if (rows.Count == 0) text.Append(labels.empty);
            foreach (var row in rows)
            {
                var ability = row.Value;
                // Share of the session total, for example 250 of 1000 gives 25.0; a zero total
                // gives 0 rather than dividing by zero.
                var share = session.TotalDamage > 0 ? ability.totalDamage * 100.0 / session.TotalDamage : 0.0;
                // Puts a blank line before every entry except the first.
                if (text.Length > 0) text.Append("\n\n");
                text.Append(row.Key).Append('\n');
                text.Append(ability.totalDamage.ToString("#,0", culture)).Append("  (").Append(share.ToString("0.0", culture)).Append("%)\n");
                // Math.Round rounds halves to even by default, so an average of 12.5 shows as 12.
                text.Append("Hits ").Append(ability.hits.ToString(culture)).Append("   Avg ").Append(System.Math.Round(ability.Average).ToString("#,0", culture))
                    .Append("   Min ").Append(ability.minHit.ToString("#,0", culture)).Append("   Max ").Append(ability.maxHit.ToString("#,0", culture));
            }
            body.text = text.ToString();
            // Forces layout now so that preferredHeight matches the new text in this same frame.
            body.ForceMeshUpdate();
            // Height is at least 40, plus 8 of padding; body and content get the same height so
            // the scroll range matches the text.
            var height = Mathf.Max(40f, body.preferredHeight + 8f);
            // Width -12 matches the 6-unit insets set in Build.
            body.rectTransform.sizeDelta = new Vector2(-12f, height);
            bodyContent.sizeDelta = new Vector2(0f, height);
        }

        // Builds a text report of the active tab from the in-memory session data.
        string BuildActiveReport(string characterName)
        {
            var session = ActiveSession();
            var labels = Labels(mode);
            var culture = CultureInfo.InvariantCulture;
            var report = new StringBuilder();
            report.AppendLine(labels.heading);
            report.Append("Character: ").AppendLine(string.IsNullOrWhiteSpace(characterName) ? "Unknown" : characterName);
            // Checks MultipleTargets before HasHits, while Refresh checks HasHits first.
            if (session.MultipleTargets) report.Append(labels.party).Append(": ").AppendLine(labels.multiple);
            else report.Append(labels.party).Append(": ").AppendLine(session.HasHits ? session.SoleTarget : "None");
            report.Append("Duration: ").Append(session.Duration.ToString("0.00", culture)).AppendLine("s");
            report.Append(labels.total).Append(": ").AppendLine(session.TotalDamage.ToString("#,0", culture));
            report.Append(labels.rate).Append(": ").AppendLine(session.Dps.ToString("#,0.0", culture));
            report.Append(labels.count).Append(": ").AppendLine(session.TotalHits.ToString(culture));
            report.AppendLine();
            report.AppendLine(labels.breakdown);
            var rows = session.SortedAbilities();
            if (rows.Count == 0)
            {
                report.AppendLine(labels.empty);
                // TrimEnd removes the newline left by the last AppendLine, so the copied text has
                // no trailing blank line.
                return report.ToString().TrimEnd();
            }
            for (var index = 0; index < rows.Count; index++)
            {
                // Blank line between ability blocks, none before the first.
                if (index > 0) report.AppendLine();
                var row = rows[index];
                var ability = row.Value;
                var share = session.TotalDamage > 0 ? ability.totalDamage * 100.0 / session.TotalDamage : 0.0;
                report.AppendLine(row.Key);
                report.Append("  ").Append(labels.total).Append(": ").Append(ability.totalDamage.ToString("#,0", culture))
                    .Append(" (").Append(share.ToString("0.0", culture)).AppendLine("%)");
                report.Append("  ").Append(labels.count).Append(": ").AppendLine(ability.hits.ToString(culture));
                report.Append("  Avg: ").AppendLine(System.Math.Round(ability.Average).ToString("#,0", culture));
                report.Append("  Min: ").AppendLine(ability.minHit.ToString("#,0", culture));
                report.Append("  Max: ").AppendLine(ability.maxHit.ToString("#,0", culture));
            }
            return report.ToString().TrimEnd();
        }

        void PaintTabs()
        {
            // Each tab checks its own image for null, and exactly one tab gets the selected
            // colour.
            if (dpsTabImage != null) dpsTabImage.color = mode == MeterMode.Dps ? TabSelected : TabIdle;
            if (hpsTabImage != null) hpsTabImage.color = mode == MeterMode.Hps ? TabSelected : TabIdle;
            if (damageTakenTabImage != null) damageTakenTabImage.color = mode == MeterMode.DamageTaken ? TabSelected : TabIdle;
        }

        /// <summary>
        /// Pads the label to 14 characters so the values line up, for example "HPS" plus 11 spaces;
        /// PadRight never shortens a longer label.
        /// </summary>
        static string Line(string label, string value) { return label.PadRight(14) + value; }

        /// <summary>
        /// The per-mode wording shared by the panel and the clipboard report.
        /// </summary>
        struct ModeText
        {
            public string heading;
            public string total;
            public string rate;
            public string count;
            public string party;
            public string multiple;
            public string empty;
            public string breakdown;
        }

        /// <summary>
        /// Any mode other than Hps and DamageTaken gets the DPS wording.
        /// </summary>
        static ModeText Labels(MeterMode mode)
        {
            if (mode == MeterMode.Hps)
            {
                return new ModeText
                {
                    heading = "Personal HPS Report",
                    total = "Healing",
                    rate = "HPS",
                    count = "Heals",
                    party = "Target",
                    multiple = "Multiple Targets",
                    empty = "No healing recorded.",
                    breakdown = "Healing Breakdown"
                };
            }
            if (mode == MeterMode.DamageTaken)
            {
                return new ModeText
                {
                    heading = "Personal Damage Taken Report",
                    total = "Damage Taken",
                    rate = "DTPS",
                    count = "Hits Taken",
                    party = "Source",
                    multiple = "Multiple Sources",
                    empty = "No incoming damage recorded.",
                    breakdown = "Source Breakdown"
                };
            }
            return new ModeText
            {
                heading = "Personal DPS Report",
                total = "Damage",
                rate = "DPS",
                count = "Hits",
                party = "Target",
                multiple = "Multiple Targets",
                empty = "No damage recorded.",
                breakdown = "Ability Breakdown"
            };
        }

        Image AddTab(RectTransform strip, string name, int index, UnityEngine.Events.UnityAction action)
        {
            var tab = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)) { layer = strip.gameObject.layer };
            var rect = tab.GetComponent<RectTransform>();
            rect.SetParent(strip, false);
            // Splits the strip into thirds: index 1 spans anchors 0.333 to 0.667.
            rect.anchorMin = new Vector2(index / 3f, 0f);
            rect.anchorMax = new Vector2((index + 1) / 3f, 1f);
            // Outer edges get an 8-unit inset and the gaps between tabs get 3 units on each side;
            // 2 units are trimmed from top and bottom.
            rect.offsetMin = new Vector2(index == 0 ? 8f : 3f, 2f);
            rect.offsetMax = new Vector2(index == 2 ? -8f : -3f, -2f);
            var image = tab.GetComponent<Image>();
            image.color = TabIdle;
            tab.GetComponent<Button>().onClick.AddListener(action);
            var label = AddLabel(tab.transform, "Label", name, 13, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, Vector2.zero, Vector2.zero);
            return image;
        }

        static TextMeshProUGUI AddLabel(Transform parent, string name, string text, int size, TextAlignmentOptions alignment)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)) { layer = parent.gameObject.layer };
            obj.transform.SetParent(parent, false);
            var label = obj.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = new Color(0.95f, 0.9f, 0.82f, 1f);
            // Text does not take raycasts, so labels do not block clicks on buttons or drags on
            // the header.
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            return label;
        }

        static void AddButton(Transform parent, string name, Vector2 position, Vector2 anchor, Vector2 size, UnityEngine.Events.UnityAction action)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)) { layer = parent.gameObject.layer };
            var rect = obj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            // The pivot matches the anchor, so position is measured from that corner of the
            // button.
            rect.pivot = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            obj.GetComponent<Image>().color = new Color(0.16f, 0.13f, 0.10f, 1f);
            obj.GetComponent<Button>().onClick.AddListener(action);
            var label = AddLabel(obj.transform, "Label", name, 13, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Stretches the rect over its whole parent, with min and max as edge offsets.
        /// </summary>
        static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = min;
            rect.offsetMax = max;
        }

        void OnDestroy()
        {
            // Clears the shared field only when it points to this instance.
            if (window == this) window = null;
        }
    }

    /// <summary>
    /// Every frame with no local player it tells the meter so through NoteLocalPlayerGone.
    /// </summary>
    sealed class WTPersonalDpsMeterBootstrap : MonoBehaviour
    {
        void Update()
        {
            if (Player.localPlayer == null) WTPersonalDpsMeter.NoteLocalPlayerGone();
        }
    }

    /// <summary>
    /// Drags the panel it is given inside the canvas it is given; both are set by Build.
    /// </summary>
    sealed class WTPersonalDpsDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform panel;
        public RectTransform canvas;
        Vector2 offset;
        bool dragging;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (panel == null || canvas == null) return;
            Vector2 point;
            // If the pointer cannot be mapped into the canvas, dragging stays false and later
            // OnDrag calls are ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, eventData.position, eventData.pressEventCamera, out point)) return;
            // Keeps the offset between the grab point and the panel position, so the panel does
            // not jump to the cursor.
            offset = panel.anchoredPosition - point;
            dragging = true;
            // BeginUIDrag here is paired with EndUIDrag in OnEndDrag.
            UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || panel == null || canvas == null) return;
            Vector2 point;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, eventData.position, eventData.pressEventCamera, out point))
                panel.anchoredPosition = point + offset;
        }

        /// <summary>
        /// Clears dragging and calls EndUIDrag even when the drag never started.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData) { dragging = false; UIUtils.EndUIDrag(this); }
    }
}
