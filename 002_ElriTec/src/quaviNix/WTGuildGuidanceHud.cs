/*
 * Shows a collapsible guidance panel under the minimap, either as a block of text or as a
 * scrolling list of contract rows with progress bars. Each frame `Update` checks that the minimap
 * and local player exist, `Ensure` builds the UI once and places it, and `Refresh` picks a mode
 * and gathers active contracts for `Apply`. `Apply` writes the header and body, and rebuilds the
 * row objects only when the body text or the per-quest progress key changes. `SetExpanded`, wired
 * to the header button, switches which content is visible. A small `MaskableGraphic` subclass at
 * the end draws a filled triangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public sealed class WTGuildGuidanceHud : MonoBehaviour
    {
        const float Width = 260f;
        /// <summary>
        /// Caps the scrolling viewport height; rows taller than this stay inside the `ScrollRect`
        /// content and scroll.
        /// </summary>
        const float MaxTrackerViewportHeight = 256f;
        const float ContractNameColumnWidth = 116f;
        /// <summary>
        /// Added to the minimap panel's height to get how far below the top edge the panel sits.
        /// </summary>
        const float GapBelowMap = 6f;
        /// <summary>
        /// After the body or progress changes, the body text uses `Highlight` until this many
        /// unscaled seconds have passed.
        /// </summary>
        const float HighlightSeconds = 1.4f;
        static readonly Color Paper = new Color(0.055f,0.047f,0.038f,0.62f);
        static readonly Color Gold = new Color(0.94f,0.83f,0.62f,1f);
        static readonly Color Highlight = new Color(1f,0.92f,0.7f,1f);
        RectTransform root;
        RectTransform rowsViewport;
        RectTransform rowsRoot;
        ScrollRect rowsScroll;
        Text titleText;
        Text bodyText;
        Button headerButton;
        bool expanded = true;
        /// <summary>
        /// Set by `Apply`; `SetExpanded` reads it to choose between the body text and the rows.
        /// </summary>
        bool rowsVisible;
        /// <summary>
        /// One white 1x1 sprite, shared by every instance and tinted by each `Image` colour.
        /// </summary>
        static Sprite solid;
        /// <summary>
        /// Starts empty so the first `Apply` does not trigger a highlight, because a highlight
        /// needs a non-empty previous body.
        /// </summary>
        string lastBody = "";
        string lastProgress = "";
        float highlightUntil;
        /// <summary>
        /// Reused buffer that `CollectActiveContracts` fills on each tracker refresh before it goes
        /// to `Apply`.
        /// </summary>
        readonly List<Quest> active = new List<Quest>();

        /// <summary>
        /// Includes the trailing expand/collapse arrow that `Header` appends.
        /// </summary>
        public string Title => titleText != null ? titleText.text : "";
        public string Body => bodyText != null ? bodyText.text : "";
        public bool Expanded => expanded;

        void Update()
        {
            var minimap = GetComponent<UIMinimap>();
            if(minimap == null || minimap.panel == null || Player.localPlayer == null)
            {
                // Hides the panel but keeps its objects, so it reappears without a rebuild once
                // the minimap and player are back.
                if(root != null) root.gameObject.SetActive(false);
                return;
            }
            // Runs every frame, so the panel follows any change in the minimap panel's height.
            Ensure(minimap);
            Refresh(Player.localPlayer);
        }

        /// <summary>
        /// Builds the panel on first use, then pins its top-right corner to the parent's top-right,
        /// moved down past the map.
        /// </summary>
        public void Ensure(UIMinimap minimap)
        {
            if(minimap == null || minimap.panel == null) return;
            var parent = transform as RectTransform;
            var map = minimap.panel.GetComponent<RectTransform>();
            if(parent == null || map == null) return;
            // `root` is null only before the first build, so the hierarchy is created once.
            if(root == null) Build(parent);
            // For example, a map 200 high gives a clearance of 206, so the panel's top edge is 206
            // units below the parent's top.
            float yClearance = map.sizeDelta.y + GapBelowMap;
            root.anchorMin = root.anchorMax = new Vector2(1f,1f);
            root.pivot = new Vector2(1f,1f);
            root.anchoredPosition = new Vector2(0f, -yClearance);
            // Only the width is forced here; the height stays as `Apply` last set it.
            root.sizeDelta = new Vector2(Width, root.sizeDelta.y);
            root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Shows the body or the rows, never both, and only while expanded; the title arrow is
        /// swapped to match.
        /// </summary>
        public void SetExpanded(bool value)
        {
            expanded = value;
            if(bodyText != null) bodyText.gameObject.SetActive(expanded && !rowsVisible);
            if(rowsRoot != null) rowsRoot.gameObject.SetActive(expanded && rowsVisible);
            // The old arrow is removed before the new one is added so arrows do not pile up; an
            // empty title is left alone.
            if(titleText != null && titleText.text.Length > 0) titleText.text = Header(StripArrow(titleText.text), expanded);
        }

        /// <summary>
        /// Produces the title and body through `FormatBody`, decides whether rows are needed, and
        /// resizes the panel around whichever content is visible.
        /// </summary>
        public void Apply(WTGuildGuidanceMode mode, IList<Quest> active)
        {
            if(titleText == null || bodyText == null) return;
            string title;
            string body = WTGuildGuidance.FormatBody(mode, active, out title);
            string progressKey = ProgressKey(active);
            // Comparing the progress key as well catches count changes that leave the formatted
            // body text the same.
            bool changed = body != lastBody || progressKey != lastProgress;
            if(changed && lastBody.Length > 0) highlightUntil = Time.unscaledTime + HighlightSeconds;
            lastBody = body;
            lastProgress = progressKey;
            titleText.text = Header(title, expanded);
            bodyText.text = body;
            // Because `Apply` runs every frame, the colour returns to normal once `highlightUntil`
            // has passed.
            bodyText.color = Time.unscaledTime < highlightUntil ? Highlight : new Color(0.98f,0.95f,0.88f,1f);

            // Rows are used only in tracker mode with at least one active quest; other modes show
            // the body text.
            bool contractRows = mode == WTGuildGuidanceMode.Tracker && active != null && active.Count > 0;
            float viewportHeight = 0f;

            if(contractRows)
            {
                // Rows are rebuilt only on a change or when none exist, so GameObjects are not
                // destroyed and recreated every frame.
                if(changed || RowCount() == 0)
                    viewportHeight = RebuildContractRows(active);
                else
                    viewportHeight = rowsViewport != null ? rowsViewport.sizeDelta.y : 0f;
            }
            else if(rowsRoot != null && rowsRoot.childCount > 0)
            {
                // Clears rows left over from tracker mode when the mode switches or no contracts
                // remain.
                ClearRows();
            }
            // Needs at least one real row, because `RebuildContractRows` skips quests without
            // thresholds; if all are skipped, the body text is shown instead.
            rowsVisible = contractRows && RowCount() > 0;
            bodyText.gameObject.SetActive(expanded && !rowsVisible);
            if(rowsRoot != null) rowsRoot.gameObject.SetActive(expanded && rowsVisible);
            if(rowsViewport != null) rowsViewport.gameObject.SetActive(expanded && rowsVisible);

            float bodyHeight = 0;
            if(!rowsVisible)
            {
                // Height is 18 per line, counted from newlines; "a\nb\nc" gives 3 lines and a
                // height of 54.
                int lines = 1;
                for(int i=0;i<body.Length;i++) if(body[i] == '\n') lines++;
                bodyHeight = lines*18f;
                // The width of -16 insets the text by 16 in total within its stretched anchors.
                bodyText.rectTransform.sizeDelta = new Vector2(-16,bodyHeight);
                viewportHeight = bodyHeight;
            }
            // A 28 header area plus content, with content dropped when collapsed. For example,
            // rows of 50, 50 and 64 give y = 164, so the height is 28 + 164 = 192; rows summing to
            // 300 are capped at 256.
            if(root != null)
                root.sizeDelta = new Vector2(Width, 28f + (!expanded ? 0f : rowsVisible ? Mathf.Min(viewportHeight, MaxTrackerViewportHeight) : viewportHeight));
        }

        /// <summary>
        /// Joins each quest's progress and completed flag, for example progress 3 not completed
        /// gives "3:False;". Null or empty input gives "".
        /// </summary>
        static string ProgressKey(IList<Quest> active)
        {
            if(active == null || active.Count == 0) return "";
            string key = "";
            for(int i=0;i<active.Count;i++)
                key += "" + active[i].progress + ":" + active[i].completed + ";";
            return key;
        }

        /// <summary>
        /// Mode depends on association membership and whether the quest list has association
        /// contract history.
        /// </summary>
        void Refresh(Player player)
        {
            bool association = player.associationMember;
            bool history = WTGuildGuidance.HasAssociationContractHistory(player.quests.quests);
            WTGuildGuidanceMode mode = WTGuildGuidance.Select(association,history);
            if(mode != WTGuildGuidanceMode.Tracker)
            {
                // Non-tracker modes pass null, so `Apply` clears any rows and shows the body text.
                Apply(mode,null);
                return;
            }
            WTGuildGuidance.CollectActiveContracts(player.quests.quests,active);
            Apply(mode,active);
        }

        /// <summary>
        /// The parameter is this component's own `RectTransform`, so the panel is parented to it
        /// rather than to the minimap panel.
        /// </summary>
        void Build(RectTransform map)
        {
            var go = new GameObject("WT Guild Guidance", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.layer = map.gameObject.layer;
            root = go.GetComponent<RectTransform>();
            root.SetParent(map,false);
            var rootImage = go.GetComponent<Image>();
            rootImage.sprite = Solid();
            rootImage.color = Paper;
            // The background receives pointer events, which lets the `ScrollRect` added to this
            // same object get drag and scroll input.
            rootImage.raycastTarget = true;

            var header = new GameObject("Header", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            header.layer = go.layer;
            var headerRect = header.GetComponent<RectTransform>();
            headerRect.SetParent(root,false);
            headerRect.anchorMin = new Vector2(0,1);
            headerRect.anchorMax = new Vector2(1,1);
            headerRect.pivot = new Vector2(.5f,1);
            headerRect.anchoredPosition = Vector2.zero;
            headerRect.sizeDelta = new Vector2(0,22);
            var headerImage = header.GetComponent<Image>();
            headerImage.sprite = Solid();
            headerImage.color = new Color(.1f,.08f,.06f,.72f);
            headerButton = header.GetComponent<Button>();
            // Clicking the header toggles between expanded and collapsed.
            headerButton.onClick.AddListener(()=>SetExpanded(!expanded));
            titleText = CreateText(headerRect,"Title",14,FontStyle.Bold,Gold,TextAnchor.MiddleLeft);
            var titleRect = titleText.rectTransform;
            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = Vector2.one;
            titleRect.offsetMin = new Vector2(8,0);
            titleRect.offsetMax = new Vector2(-8,0);

            bodyText = CreateText(root,"Body",14,FontStyle.Bold,new Color(.98f,.95f,.88f,1f),TextAnchor.UpperLeft);
            var bodyRect = bodyText.rectTransform;
            bodyRect.anchorMin = new Vector2(0,1);
            bodyRect.anchorMax = new Vector2(1,1);
            bodyRect.pivot = new Vector2(.5f,1);
            // Starts 24 below the top, just under the 22-high header; the rows viewport uses the
            // same offset.
            bodyRect.anchoredPosition = new Vector2(0,-24);
            bodyRect.sizeDelta = new Vector2(-16,96);

            var view = new GameObject("Contract Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
            view.layer = go.layer;
            rowsViewport = view.GetComponent<RectTransform>();
            rowsViewport.SetParent(root,false);
            rowsViewport.anchorMin = new Vector2(0,1);
            rowsViewport.anchorMax = new Vector2(1,1);
            rowsViewport.pivot = new Vector2(.5f,1);
            rowsViewport.anchoredPosition = new Vector2(0,-24);
            // Inset 12 in width; starts at the maximum height until `RebuildContractRows` sets it
            // to the content height.
            rowsViewport.sizeDelta = new Vector2(-12,MaxTrackerViewportHeight);
            var viewImage = view.GetComponent<Image>();
            viewImage.color = new Color(1f,1f,1f,0f);
            // A fully transparent image that still receives raycasts, so scroll input over the
            // rows area is picked up.
            viewImage.raycastTarget = true;

            var rows = new GameObject("Contract Rows", typeof(RectTransform));
            rows.layer = go.layer;
            rowsRoot = rows.GetComponent<RectTransform>();
            rowsRoot.SetParent(rowsViewport,false);
            rowsRoot.anchorMin = new Vector2(0,1);
            rowsRoot.anchorMax = new Vector2(1,1);
            rowsRoot.pivot = new Vector2(.5f,1);
            rowsRoot.anchoredPosition = Vector2.zero;
            rowsRoot.sizeDelta = new Vector2(0,40);
            // Vertical-only, clamped and without inertia, so the list stops exactly at its ends.
            rowsScroll = go.AddComponent<ScrollRect>();
            rowsScroll.viewport = rowsViewport;
            rowsScroll.content = rowsRoot;
            rowsScroll.horizontal = false;
            rowsScroll.vertical = true;
            rowsScroll.movementType = ScrollRect.MovementType.Clamped;
            rowsScroll.inertia = false;
            rowsScroll.scrollSensitivity = 24f;
            // Both stay hidden until `Apply` finds rows to show.
            rows.SetActive(false);
            view.SetActive(false);
            // Starting height used until the first `Apply` resizes the panel.
            root.sizeDelta = new Vector2(Width,126);
        }

        /// <summary>
        /// Destroys the old rows, stacks a new row for each threshold kill contract, and returns
        /// their total height including gaps.
        /// </summary>
        float RebuildContractRows(IList<Quest> active)
        {
            ClearRows();
            float y=0;
            for(int i=0;i<active.Count;i++)
            {
                var kill = active[i].data as KillQuest;
                // Non-kill quests and kill quests without thresholds add no row and no height.
                if(kill == null || !AdventurerGuildContractTiers.UsesThresholds(kill)) continue;
                y += CreateContractRow(kill,active[i].progress,y);
            }
            // Content is at least 18 high even when no rows were made.
            rowsRoot.sizeDelta = new Vector2(rowsRoot.sizeDelta.x,Mathf.Max(18f,y));
            // With no rows this becomes 0, and `Apply` then hides the viewport.
            rowsViewport.sizeDelta = new Vector2(rowsViewport.sizeDelta.x,Mathf.Min(y,MaxTrackerViewportHeight));
            return y;
        }

        /// <summary>
        /// Lays out name, count, tier badge, progress bar and an optional turn-in line, and returns
        /// the height used including a 2 gap.
        /// </summary>
        float CreateContractRow(KillQuest kill,int progress,float y)
        {
            int maximum = AdventurerGuildContractTiers.ProgressCap(kill);
            // The count, tier and bar all use this clamped value, not the raw progress.
            int shown = AdventurerGuildContractTiers.ClampProgress(kill,progress);
            var tier = AdventurerGuildContractTiers.TierForProgress(kill,shown);
            // Ready once the clamped count reaches the minimum kill amount; the extra line makes
            // the row 62 high instead of 48.
            bool turnInReady = shown >= kill.minimumCompletion.killAmount;
            float rowHeight = turnInReady ? 62f : 48f;
            var rowObject = new GameObject("Contract Row", typeof(RectTransform));
            rowObject.layer = rowsRoot.gameObject.layer;
            var row = rowObject.GetComponent<RectTransform>();
            row.SetParent(rowsRoot,false);
            row.anchorMin = new Vector2(0,1);
            row.anchorMax = new Vector2(1,1);
            row.pivot = new Vector2(.5f,1);
            // Each row starts at the running total `y`, which stacks rows downward.
            row.anchoredPosition = new Vector2(0,-y);
            row.sizeDelta = new Vector2(0,rowHeight);

            var name = CreateText(row,"Contract Name",13,FontStyle.Bold,new Color(.98f,.95f,.88f,1f),TextAnchor.UpperLeft);
            var nameRect = name.rectTransform;
            nameRect.anchorMin = new Vector2(0,1);
            nameRect.anchorMax = new Vector2(1,1);
            nameRect.pivot = new Vector2(0,1);
            nameRect.anchoredPosition = new Vector2(4,-1);
            // A fixed 116-wide column starting 4 from the left; the name is shortened to fit
            // rather than wrapped.
            nameRect.sizeDelta = new Vector2(ContractNameColumnWidth,18);
            name.horizontalOverflow = HorizontalWrapMode.Overflow;
            name.verticalOverflow = VerticalWrapMode.Truncate;
            name.text = TruncateContractName(
                name,
                AdventurerGuildContractTiers.TrackerContractName(kill.DisplayName),
                ContractNameColumnWidth);

            var count = CreateText(row,"Contract Count",13,FontStyle.Bold,Color.white,TextAnchor.MiddleRight);
            var countRect = count.rectTransform;
            countRect.anchorMin = new Vector2(1,1);
            countRect.anchorMax = new Vector2(1,1);
            countRect.pivot = new Vector2(1,1);
            // The badge covers from 82 to 4 left of the right edge, so the count ends at 86,
            // leaving a 4 gap.
            countRect.anchoredPosition = new Vector2(-86,-1);
            countRect.sizeDelta = new Vector2(42,18);
            count.text = shown + "/" + maximum;

            var badge = CreateBadge(row,WTContractTrackerMilestones.ColorFor(tier));
            var said = CreateText(badge.rectTransform,"Contract Badge Label",9,FontStyle.Bold,Color.white,TextAnchor.MiddleCenter);
            var said_rect = said.rectTransform;
            said_rect.anchorMin = Vector2.zero;
            said_rect.anchorMax = Vector2.one;
            said_rect.offsetMin = Vector2.zero;
            said_rect.offsetMax = Vector2.zero;
            said.text = WTContractTrackerMilestones.Label(tier);
            // The maximum tier uses dark label text instead of white on its badge colour.
            if(tier == AdventurerGuildContractTier.Maximum)
                said.color = new Color(.12f,.1f,.06f,1f);

            CreateBar(row,kill,shown,maximum,WTContractTrackerMilestones.ColorFor(tier));
            if(turnInReady)
            {
                var ready = CreateText(row,"Turn In",11,FontStyle.Bold,Gold,TextAnchor.MiddleLeft);
                var readyRect = ready.rectTransform;
                readyRect.anchorMin = new Vector2(0,1);
                readyRect.anchorMax = new Vector2(1,1);
                readyRect.pivot = new Vector2(0,1);
                // Placed at -44, below the bar, which spans from -22 to -30.
                readyRect.anchoredPosition = new Vector2(4,-44);
                readyRect.sizeDelta = new Vector2(-8,14);
                ready.text = WTGuildGuidance.TurnInAvailableLine;
            }
            return rowHeight + 2f;
        }

        /// <summary>
        /// Draws an 8-high track whose fill width is the anchor fraction from `Fill`, plus tick
        /// marks at the completion thresholds.
        /// </summary>
        void CreateBar(RectTransform row,KillQuest kill,int shown,int maximum,Color fillColor)
        {
            var trackObject = new GameObject("Contract Bar",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));
            trackObject.layer = row.gameObject.layer;
            var track = trackObject.GetComponent<RectTransform>();
            track.SetParent(row,false);
            track.anchorMin = new Vector2(0,1);
            track.anchorMax = new Vector2(1,1);
            track.pivot = new Vector2(.5f,1);
            track.anchoredPosition = new Vector2(0,-22);
            track.sizeDelta = new Vector2(-12,8);
            var trackImage = trackObject.GetComponent<Image>();
            trackImage.sprite = Solid();
            trackImage.color = new Color(.22f,.2f,.18f,.95f);
            trackImage.raycastTarget = false;
            var fillObject = new GameObject("Contract Fill",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));
            fillObject.layer = row.gameObject.layer;
            var fill = fillObject.GetComponent<RectTransform>();
            fill.SetParent(track,false);
            fill.anchorMin = new Vector2(0,0);
            // The fill stretches from the left edge to this fraction of the track.
            fill.anchorMax = new Vector2(WTContractTrackerMilestones.Fill(shown,maximum),1);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
            var fillImage = fillObject.GetComponent<Image>();
            fillImage.sprite = Solid();
            fillImage.color = fillColor;
            fillImage.raycastTarget = false;
            AddTick(track,kill.minimumCompletion.killAmount,maximum);
            // Each threshold tick is skipped only when it equals the one before it, so equal
            // minimum and goal amounts give a single tick.
            if(kill.goalCompletion.killAmount != kill.minimumCompletion.killAmount) AddTick(track,kill.goalCompletion.killAmount,maximum);
            if(kill.maximumCompletion.killAmount != kill.goalCompletion.killAmount) AddTick(track,kill.maximumCompletion.killAmount,maximum);
        }

        void AddTick(RectTransform track,int threshold,int maximum)
        {
            float x = WTContractTrackerMilestones.Tick(threshold,maximum);
            // Ticks at or past 0.985 of the track are pulled back, so a threshold at the cap stays
            // inside the track's right edge.
            if(x > .985f) x=.985f;
            var tick = new GameObject("Contract Tick",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));
            tick.layer = track.gameObject.layer;
            var rect = tick.GetComponent<RectTransform>();
            rect.SetParent(track,false);
            rect.anchorMin = new Vector2(x,.5f);
            rect.anchorMax = new Vector2(x,.5f);
            rect.pivot = new Vector2(.5f,.5f);
            rect.sizeDelta = new Vector2(2,12);
            var image = tick.GetComponent<Image>();
            image.sprite = Solid();
            image.color = new Color(.95f,.92f,.84f,1f);
            image.raycastTarget = false;
        }

        Image CreateBadge(RectTransform row,Color color)
        {
            var badgeObject = new GameObject("Contract Badge",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));
            badgeObject.layer = row.gameObject.layer;
            var badge = badgeObject.GetComponent<RectTransform>();
            badge.SetParent(row,false);
            badge.anchorMin = new Vector2(1,1);
            badge.anchorMax = new Vector2(1,1);
            badge.pivot = new Vector2(1,1);
            badge.anchoredPosition = new Vector2(-4,-1);
            badge.sizeDelta = new Vector2(78,16);
            var image = badgeObject.GetComponent<Image>();
            image.sprite = Solid();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        void ClearRows()
        {
            if(rowsRoot == null) return;
            // Walks backwards because `DestroyImmediate` removes each child at once, which would
            // shift the indices of a forward loop.
            for(int i=rowsRoot.childCount-1;i>=0;i--) DestroyImmediate(rowsRoot.GetChild(i).gameObject);
        }

        int RowCount()
        {
            if(rowsRoot == null) return 0;
            int count=0;
            for(int i=0;i<rowsRoot.childCount;i++)
                if(rowsRoot.GetChild(i).name == "Contract Row") count++;
            return count;
        }

        /// <summary>
        /// Created lazily the first time it is needed, then returned from the static cache.
        /// </summary>
        static Sprite Solid()
        {
            if(solid != null) return solid;
            var texture = new Texture2D(1,1,TextureFormat.RGBA32,false);
            texture.SetPixel(0,0,Color.white);
            texture.Apply();
            solid = Sprite.Create(texture,new Rect(0,0,1,1),new Vector2(.5f,.5f));
            return solid;
        }

        static Text CreateText(RectTransform parent,string name,int size,FontStyle style,Color color,TextAnchor anchor)
        {
            var go = new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(Text));
            go.layer = parent.gameObject.layer;
            go.GetComponent<RectTransform>().SetParent(parent,false);
            var text = go.GetComponent<Text>();
            // Every label uses Unity's built-in legacy runtime font.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = anchor;
            text.color = color;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            text.raycastTarget = false;
            // A near-black outline offset by (1,-1) keeps the text readable over the map.
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0,0,0,.9f);
            outline.effectDistance = new Vector2(1,-1);
            return text;
        }

        /// <summary>
        /// Returns the value unchanged if it fits; otherwise removes one character at a time, trims
        /// trailing spaces, appends an ellipsis, and returns the first candidate that fits, or a
        /// lone ellipsis.
        /// </summary>
        public static string TruncateContractName(Text text,string value,float maxWidth)
        {
            // A null value returns an empty string; an empty value, a missing `Text`, or a width
            // of zero or less returns the value untouched.
            if(text == null || string.IsNullOrEmpty(value) || maxWidth <= 0f)
                return value ?? string.Empty;

            var settings = text.GetGenerationSettings(new Vector2(maxWidth,18f));
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;

            var measure = new TextGenerator();
            // Dividing by `pixelsPerUnit` turns the generator's measurement into the same units as
            // `maxWidth`.
            if(measure.GetPreferredWidth(value,settings) / text.pixelsPerUnit <= maxWidth)
                return value;

            for(int length = value.Length;length > 0;--length)
            {
                string candidate = value.Substring(0,length).TrimEnd() + "…";
                if(measure.GetPreferredWidth(candidate,settings) / text.pixelsPerUnit <= maxWidth)
                    return candidate;
            }

            return "…";
        }

        static string Header(string title,bool open)
        {
            // Adds two spaces and a down arrow when open, or a right arrow when closed.
            return title + (open ? "  ▾" : "  ▸");
        }

        static string StripArrow(string title)
        {
            // Removes the last three characters, the two spaces and the arrow, only when one of
            // the two suffixes is present.
            if(title.EndsWith("  ▾") || title.EndsWith("  ▸")) return title.Substring(0,title.Length-3);
            return title;
        }
    }

    /// <summary>
    /// Fills its rect with one upward-pointing triangle in the graphic's colour. In a 100x100 rect
    /// centred on the origin, the corners are (0,48), (30,-34) and (-30,-34).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMapDirectionArrowGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Cleared first so each rebuild holds exactly three vertices, which the indices 0, 1
            // and 2 below refer to.
            vh.Clear();
            var rect = GetPixelAdjustedRect();
            Vector2 c = rect.center;
            Vector2 a = c + new Vector2(0,rect.height*.48f);
            Vector2 b = c + new Vector2(rect.width*.3f,-rect.height*.34f);
            Vector2 d = c + new Vector2(-rect.width*.3f,-rect.height*.34f);
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            v.position = a; vh.AddVert(v);
            v.position = b; vh.AddVert(v);
            v.position = d; vh.AddVert(v);
            vh.AddTriangle(0,1,2);
        }
    }
}
