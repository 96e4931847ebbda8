/*
 * Replaces the skill panel's contents with a generated, scrollable skill book and keeps it in step
 * with the local player. A static hook adds one presenter to the scene's UISkills object after
 * every scene load. Each LateUpdate while the panel is open, it first hides the stock scroll
 * content, sizes the panel once and builds the header, viewport and scrollbar once. It then
 * rewrites the header text and compares a change key made of dirty flag, level, specialization,
 * skill fingerprint and local player name. A changed key triggers a full rebuild of the cell
 * grids; otherwise only the open tooltips are rewritten.
 */
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElriTec
{
    /// <summary>
    /// Book-format skillbook: title header + a single vertically scrolling
    /// list. Base-class actives appear first, then the current
    /// specialization's actives, then all passives in their own section.
    /// Hides the legacy Scroll View and builds its own content instead.
    /// Render-only: UISkillSlot still calls TryUse by index, so order and
    /// section are display-only.
    /// </summary>
    public sealed class WTSkillbookPresenter : MonoBehaviour
    {
        /// <summary>
        /// Pixel size of each skill icon square inside a grid cell.
        /// </summary>
        private const float IconSize = 46f;
        /// <summary>
        /// Upper bounds for the panel size; FitPanel shrinks them to fit small canvases.
        /// </summary>
        private const float TargetWidth = 720f;
        private const float TargetHeight = 640f;
        /// <summary>
        /// Shared by the header, which takes HeaderHeight minus 24 of height, and by the book area,
        /// whose top edge is inset by this amount.
        /// </summary>
        private const float HeaderHeight = 86f;

        static readonly Color Ink = new Color(0.920f, 0.860f, 0.700f, 1f);
        static readonly Color Muted = new Color(0.700f, 0.640f, 0.520f, 1f);
        static readonly Color Panel = new Color(0.055f, 0.048f, 0.042f, 0.98f);
        static readonly Color Gold = new Color(0.830f, 0.670f, 0.370f, 1f);

        /// <summary>
        /// UISkills component on the same GameObject, fetched in Awake; LateUpdate does nothing
        /// while it or its panel is null.
        /// </summary>
        private UISkills skills;
        private Transform bookRoot;
        private Transform listContent;
        private Text classLabel;
        private Text specLabel;
        private Text specButtonLabel;
        private Button specButton;
        /// <summary>
        /// Set once the header and book objects exist, so EnsureBuilt creates them only on the
        /// first visible frame.
        /// </summary>
        private bool built;
        private bool panelFitted;
        /// <summary>
        /// Starts true so the first visible frame always rebuilds the list; events from unlock
        /// feedback and language changes set it again.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// int.MinValue sentinels make the first comparison in LateUpdate differ from any real
        /// value.
        /// </summary>
        private int lastLevel = int.MinValue;
        private int lastSpec = int.MinValue;
        private int lastSkillFingerprint = int.MinValue;
        private string lastPendingKey;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach()
        {
            // Removing before adding keeps the handler registered once even if Attach runs again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            TryAttach();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { TryAttach(); }

        private static void TryAttach()
        {
            // Includes inactive objects, so a hidden skill panel still gets the presenter; only
            // the first UISkills found is used.
            UISkills panel = Object.FindAnyObjectByType<UISkills>(FindObjectsInactive.Include);
            // The component check stops repeated scene loads from stacking several presenters on
            // the same panel.
            if (panel != null && panel.GetComponent<WTSkillbookPresenter>() == null)
            {
                panel.gameObject.AddComponent<WTSkillbookPresenter>();
            }
        }

        void Awake()
        {
            skills = GetComponent<UISkills>();
            // These are static events, so they hold this instance until OnDestroy removes the
            // handlers.
            WTSkillUnlockFeedback.Changed += MarkDirty;
            WTLocalization.LanguageChanged += OnLanguageChanged;
        }

        void OnDestroy()
        {
            WTSkillUnlockFeedback.Changed -= MarkDirty;
            WTLocalization.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(string language) { dirty = true; }
        private void MarkDirty() { dirty = true; }

        void LateUpdate()
        {
            // Nothing is built or refreshed until the panel exists, a local player exists and the
            // panel is active.
            if (skills == null || skills.panel == null) { return; }

            Player player = Player.localPlayer;
            if (player == null) { return; }

            if (!skills.panel.activeSelf) { return; }

            // Chrome hiding runs every frame so stock elements that get turned back on are hidden
            // again.
            HideLegacyChrome();
            FitPanel();
            EnsureBuilt();
            // Header text is rewritten every frame, independent of the rebuild check below.
            RefreshHeader(player);

            int fingerprint = SkillFingerprint(player);
            string pendingKey = PendingKey();
            // Any difference in the change key rebuilds every cell; the stored values are then
            // updated so the same state does not rebuild again.
            if (dirty || player.level.current != lastLevel || (int)player.specialization != lastSpec
                || fingerprint != lastSkillFingerprint || pendingKey != lastPendingKey)
            {
                Refresh(player);
                lastLevel = player.level.current;
                lastSpec = (int)player.specialization;
                lastSkillFingerprint = fingerprint;
                lastPendingKey = pendingKey;
                dirty = false;
            }
            else
            {
                // Keep visible tooltips current (visible-only, a handful of cells).
                RefreshVisibleTooltips(player);
            }
        }

        /// <summary>
        /// Order-sensitive hash over every skill's level and hash; int arithmetic may wrap, which
        /// is harmless because only equality with the previous frame's value is checked. Example
        /// with two skills: ((2*17)*31 + level0 + hash0)*31 + level1 + hash1, so learning or
        /// levelling any skill changes the result.
        /// </summary>
        private static int SkillFingerprint(Player player)
        {
            int hash = player.skills.skills.Count * 17;
            for (int i = 0; i < player.skills.skills.Count; i++)
            {
                hash = hash * 31 + player.skills.skills[i].level + player.skills.skills[i].hash;
            }
            return hash;
        }

        private static string PendingKey()
        {
            // Part of the change key: a different local player name forces a rebuild; with no
            // local player the key is an empty string.
            return Player.localPlayer != null ? Player.localPlayer.name : "";
        }

        /// <summary>Hide the parent Scroll View (and legacy exp lines) so the old stack can't win.</summary>
        private void HideLegacyChrome()
        {
            if (skills.skillExperienceText != null)
            {
                skills.skillExperienceText.gameObject.SetActive(false);
            }

            if (skills.panel == null) { return; }
            Transform panel = skills.panel.transform;
            for (int i = 0; i < panel.childCount; i++)
            {
                Transform child = panel.GetChild(i);
                string nm = child.name;
                // Stock children are matched by exact GameObject name; a renamed child is not
                // hidden.
                if (nm == "TextSkillExp" || nm == "TextSkillExpValue" || nm == "Scroll View")
                {
                    child.gameObject.SetActive(false);
                }
            }

            // The stock content holder is hidden too, so only the generated book shows slots.
            if (skills.content != null)
            {
                skills.content.gameObject.SetActive(false);
            }
        }

        private void FitPanel()
        {
            // Runs once per presenter; later canvas resizes do not re-fit the panel.
            if (panelFitted || skills.panel == null) { return; }
            panelFitted = true;
            RectTransform panelRect = skills.panel.GetComponent<RectTransform>();

            float w = TargetWidth;
            float h = TargetHeight;
            Canvas canvas = panelRect.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                // Clamps to 92% of the root canvas width and 90% of its height. Example: a
                // 1280x720 canvas gives min(720, 1177.6) = 720 by min(640, 648) = 640; an 800x600
                // canvas gives 720 by 540.
                Rect canvasRect = canvas.rootCanvas.GetComponent<RectTransform>().rect;
                w = Mathf.Min(w, canvasRect.width * 0.92f);
                h = Mathf.Min(h, canvasRect.height * 0.9f);
            }

            panelRect.sizeDelta = new Vector2(w, h);
            // Only a panel sitting within 1.5 units of (-200, 0) is moved to the centre; any other
            // position is kept.
            if (Mathf.Abs(panelRect.anchoredPosition.x + 200f) < 1.5f
                && Mathf.Abs(panelRect.anchoredPosition.y) < 1.5f)
            {
                panelRect.anchoredPosition = Vector2.zero;
            }
        }

        private void EnsureBuilt()
        {
            // The flag is set before building, so a partial build is never retried.
            if (built || skills.panel == null) { return; }
            built = true;
            RectTransform panel = skills.panel.GetComponent<RectTransform>();

            BuildHeader(panel);

            GameObject bookGo = new GameObject("WTSkillbook", typeof(RectTransform));
            bookGo.layer = skills.panel.layer;
            RectTransform bookRect = bookGo.GetComponent<RectTransform>();
            bookRect.SetParent(panel, false);
            bookRect.anchorMin = Vector2.zero;
            bookRect.anchorMax = Vector2.one;
            // Book fills the panel minus a 14-unit side margin, 12 at the bottom, and the header
            // height at the top.
            bookRect.offsetMin = new Vector2(14f, 12f);
            bookRect.offsetMax = new Vector2(-14f, -HeaderHeight);
            bookRoot = bookGo.transform;

            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask))
            {
                layer = bookGo.layer
            };
            RectTransform viewportRect = viewportGo.GetComponent<RectTransform>();
            viewportRect.SetParent(bookRect, false);
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = new Vector2(1f, 1f);
            viewportRect.offsetMin = Vector2.zero;
            // The 16-unit right inset leaves room for the 12-unit scrollbar, which is anchored to
            // the book's right edge.
            viewportRect.offsetMax = new Vector2(-16f, 0f);
            viewportGo.GetComponent<Image>().color = Panel;
            // The Mask clips cells scrolled outside the viewport; showing its graphic also draws
            // the Panel background colour.
            viewportGo.GetComponent<Mask>().showMaskGraphic = true;

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.layer = bookGo.layer;
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.SetParent(viewportRect, false);
            // Top-stretch anchors with a top pivot make anchoredPosition.y the scroll offset: 0 is
            // the top, larger values scroll further down.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;

            VerticalLayoutGroup vlayout = content.GetComponent<VerticalLayoutGroup>();
            vlayout.childAlignment = TextAnchor.UpperLeft;
            // The layout controls child sizes, so each header's LayoutElement and each grid's
            // ContentSizeFitter decide row heights.
            vlayout.childControlHeight = true;
            vlayout.childControlWidth = true;
            vlayout.childForceExpandHeight = false;
            vlayout.padding = new RectOffset(10, 10, 8, 24);
            vlayout.spacing = 12f;
            // Content height follows the stacked sections, which gives the ScrollRect its scroll
            // range.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            listContent = content.transform;

            ScrollRect scroll = bookGo.AddComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = contentRect;
            scroll.horizontal = false;
            // Clamped movement prevents overscroll past either end, matching the range
            // RestoreScroll clamps to.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Visible vertical scrollbar so scrolling affordance is discoverable.
            GameObject barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.layer = bookGo.layer;
            RectTransform barRect = barGo.GetComponent<RectTransform>();
            barRect.SetParent(bookRect, false);
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 1f);
            barRect.sizeDelta = new Vector2(12f, 0f);
            barRect.anchoredPosition = Vector2.zero;
            barGo.GetComponent<Image>().color = new Color(0.12f, 0.10f, 0.08f, 0.95f);

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.layer = bookGo.layer;
            RectTransform handleRect = handleGo.GetComponent<RectTransform>();
            handleRect.SetParent(barRect, false);
            Stretch(handleRect, 0f, 0f, 1f, 1f);
            handleGo.GetComponent<Image>().color = Gold;

            Scrollbar bar = barGo.GetComponent<Scrollbar>();
            // BottomToTop matches ScrollRect's vertical value, where 1 is the top of the content.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handleRect;
            bar.targetGraphic = handleGo.GetComponent<Image>();

            scroll.verticalScrollbar = bar;
        }

        private void BuildHeader(RectTransform panel)
        {
            GameObject headerGo = new GameObject("WTSkillbookHeader", typeof(RectTransform), typeof(Image));
            headerGo.layer = panel.gameObject.layer;
            RectTransform hr = headerGo.GetComponent<RectTransform>();
            hr.SetParent(panel, false);
            hr.anchorMin = new Vector2(0f, 1f);
            hr.anchorMax = new Vector2(1f, 1f);
            hr.pivot = new Vector2(0.5f, 1f);
            // Header starts 22 units below the panel top and is 62 units tall, within the
            // HeaderHeight strip the book leaves free.
            hr.anchoredPosition = new Vector2(0f, -22f);
            hr.sizeDelta = new Vector2(0f, HeaderHeight - 24f);
            headerGo.GetComponent<Image>().color = new Color(0.080f, 0.070f, 0.055f, 0.4f);
            headerGo.GetComponent<Image>().raycastTarget = false;

            classLabel = CreateText(headerGo.transform, "", 13, Ink, TextAnchor.MiddleLeft);
            // Class line fills the upper half of the left 62% of the header; the specialization
            // line fills the lower half.
            Stretch(classLabel.rectTransform, 0.03f, 0.52f, 0.62f, 0.96f);

            specLabel = CreateText(headerGo.transform, "", 13, Muted, TextAnchor.MiddleLeft);
            Stretch(specLabel.rectTransform, 0.03f, 0.08f, 0.62f, 0.52f);

            GameObject btnGo = new GameObject("SpecButton", typeof(RectTransform), typeof(Image), typeof(Button));
            btnGo.layer = headerGo.layer;
            RectTransform br = btnGo.GetComponent<RectTransform>();
            br.SetParent(headerGo.transform, false);
            Stretch(br, 0.64f, 0.18f, 0.97f, 0.82f);
            btnGo.GetComponent<Image>().color = new Color(0.160f, 0.200f, 0.100f, 1f);
            specButton = btnGo.GetComponent<Button>();
            // The prompt component is looked up at click time, so a panel without
            // UISkillsSpecializationPrompt makes the button do nothing.
            specButton.onClick.AddListener(() =>
            {
                UISkillsSpecializationPrompt prompt = skills.GetComponent<UISkillsSpecializationPrompt>();
                if (prompt != null) { prompt.OpenSelector(); }
            });
            specButtonLabel = CreateText(btnGo.transform, "Choose Specialization", 12, Ink, TextAnchor.MiddleCenter);
            specButtonLabel.raycastTarget = false;
            Stretch(specButtonLabel.rectTransform, 0.04f, 0.08f, 0.96f, 0.92f);

            GameObject closeGo = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button))
            {
                layer = headerGo.layer
            };
            RectTransform cr = closeGo.GetComponent<RectTransform>();
            cr.SetParent(headerGo.transform, false);
            cr.anchorMin = cr.anchorMax = new Vector2(1f, 0.5f);
            cr.pivot = new Vector2(1f, 0.5f);
            cr.anchoredPosition = new Vector2(-2f, 0f);
            cr.sizeDelta = new Vector2(34f, 34f);
            closeGo.GetComponent<Image>().color = new Color(0.270f, 0.090f, 0.060f, 1f);
            // Close delegates to the panel's own animated hide.
            closeGo.GetComponent<Button>().onClick.AddListener(skills.HideAnimated);
            Text x = CreateText(closeGo.transform, "X", 17, Ink, TextAnchor.MiddleCenter);
            Stretch(x.rectTransform, 0.04f, 0.04f, 0.96f, 0.96f);

            // Narrows the specialization button's right edge from 97% to 90% of the header,
            // leaving space at the right edge where the 34-unit Close button sits.
            Stretch(br, 0.64f, 0.18f, 0.90f, 0.82f);
        }

        private void RefreshHeader(Player player)
        {
            // classLabel is null until EnsureBuilt has run; it builds before this call in
            // LateUpdate.
            if (classLabel == null) { return; }
            classLabel.text = WTLocalization.Get("ui.class_line", PlayerGameplayIdentity.DisplayName(player.baseClass));
            // The change button is shown only when a specialization is set and the player is level
            // 10 or higher; with no specialization it stays hidden at any level.
            bool unlocked = player.level.current >= 10;
            if (player.specialization == SpecializationId.None)
            {
                specLabel.text = WTLocalization.Get("ui.specialization_none");
                specButton.gameObject.SetActive(false);
            }
            else
            {
                specLabel.text = WTLocalization.Get("ui.specialization_line", PlayerSpecializationCatalog.DisplayName(player.specialization));
                specButton.gameObject.SetActive(unlocked);
                specButtonLabel.text = WTLocalization.Get("ui.change_specialization");
            }
        }

        /// <summary>
        /// Sets fractional anchors with zero offsets, so the rect covers exactly that fraction of
        /// its parent.
        /// </summary>
        private static void Stretch(RectTransform rect, float x0, float y0, float x1, float y1)
        {
            rect.anchorMin = new Vector2(x0, y0);
            rect.anchorMax = new Vector2(x1, y1);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void Refresh(Player player)
        {
            if (listContent == null) { return; }

            // Preserve the list's scroll position across a rebuild (learning a
            // skill, a cross-refresh message, etc. rebuilds the cells).
            RectTransform contentRect = (RectTransform)listContent;
            // Saved before the old cells are removed, since removing them can shrink the content
            // and reset the offset.
            float savedScroll = contentRect.anchoredPosition.y;

            // Cells are deactivated and detached before Destroy because Destroy runs at the end of
            // the frame; detaching keeps them out of the immediate layout rebuild and out of
            // GetComponentsInChildren.
            for (int i = listContent.childCount - 1; i >= 0; i--)
            {
                Transform child = listContent.GetChild(i);
                child.gameObject.SetActive(false);
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }

            List<int> baseActives = new List<int>();
            List<int> basePassives = new List<int>();
            List<int> specActives = new List<int>();
            List<int> specPassives = new List<int>();
            // Lists hold indices into player.skills.skills, not Skill values, because UISkillSlot
            // and the click handler address skills by index.
            Collect(player, baseActives, basePassives, specActives, specPassives);

            string baseName = PlayerGameplayIdentity.DisplayName(player.baseClass).ToUpperInvariant();
            AddSection(player, baseName, baseActives);

            // The specialization actives get their own titled section only when a specialization
            // is chosen; Collect already routes spec skills into the base lists otherwise.
            if (player.specialization != SpecializationId.None)
            {
                AddSection(player, PlayerSpecializationCatalog.DisplayName(player.specialization).ToUpperInvariant(), specActives);
            }

            // Base passives come first, then specialization passives, all under one Passives
            // heading; each list keeps its own sort order.
            List<int> passives = new List<int>(basePassives.Count + specPassives.Count);
            passives.AddRange(basePassives);
            passives.AddRange(specPassives);
            if (passives.Count > 0)
            {
                AddHeader(listContent, WTLocalization.Get("ui.passives"));
                AddGrid(player, passives);
            }

            RestoreScroll(contentRect, savedScroll);
        }

        private void RestoreScroll(RectTransform contentRect, float savedScroll)
        {
            // Forces layout now so the content height includes the new cells before it is read.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
            RectTransform viewport = contentRect.parent as RectTransform;
            float vh = viewport != null ? viewport.rect.height : 0f;
            // Clamps the saved offset to the new scroll range. Example: content 900 tall in a
            // 500-tall viewport gives max 400, so a saved 650 becomes 400 and a saved 120 stays
            // 120.
            float max = Mathf.Max(0f, contentRect.rect.height - vh);
            contentRect.anchoredPosition = new Vector2(contentRect.anchoredPosition.x, Mathf.Clamp(savedScroll, 0f, max));
        }

        private void Collect(Player player, List<int> baseActives, List<int> basePassives, List<int> specActives, List<int> specPassives)
        {
            for (int i = 0; i < player.skills.skills.Count; i++)
            {
                Skill skill = player.skills.skills[i];
                // Skills the catalog does not mark as player-facing get no cell at all.
                if (!WTSkillbookCatalog.IsPlayerFacing(skill.data))
                {
                    continue;
                }

                bool isSpec = WTSkillbookCatalog.Classify(player, skill.data) == WTSkillbookCatalog.Section.Spec;
                bool isPassive = WTSkillbookCatalog.IsPassive(skill.data);

                // A skill classified as Spec with no specialization chosen is listed with the base
                // class skills.
                if (isSpec && player.specialization != SpecializationId.None)
                {
                    if (isPassive) { specPassives.Add(i); }
                    else { specActives.Add(i); }
                }
                else
                {
                    if (isPassive) { basePassives.Add(i); }
                    else { baseActives.Add(i); }
                }
            }

            Sort(player, baseActives);
            Sort(player, basePassives);
            Sort(player, specActives);
            Sort(player, specPassives);
        }

        /// <summary>
        /// Orders by required unlock level for the current specialization, then by list index. The
        /// index tie-break gives a fixed order even though List.Sort is not stable.
        /// </summary>
        private static void Sort(Player player, List<int> indices)
        {
            indices.Sort((left, right) =>
            {
                Skill l = player.skills.skills[left];
                Skill r = player.skills.skills[right];
                int byReq = PlayerSkills.RequiredUnlockLevel(player.specialization, l.data)
                    .CompareTo(PlayerSkills.RequiredUnlockLevel(player.specialization, r.data));
                if (byReq != 0) { return byReq; }
                return left.CompareTo(right);
            });
        }

        private void AddSection(Player player, string title, List<int> actives)
        {
            // An empty section adds neither heading nor grid.
            if (actives.Count == 0) { return; }
            AddHeader(listContent, title);
            AddGrid(player, actives);
        }

        private void AddGrid(Player player, List<int> indices)
        {
            if (indices.Count == 0) { return; }
            GameObject gridGo = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            gridGo.layer = listContent.gameObject.layer;
            gridGo.transform.SetParent(listContent, false);
            GridLayoutGroup grid = gridGo.GetComponent<GridLayoutGroup>();
            // Content width may still be zero before the first layout pass; below 8 units the
            // panel width minus 56 is used instead.
            float available = ((RectTransform)listContent).rect.width;
            if (available < 8f && skills.panel != null)
            {
                available = skills.panel.GetComponent<RectTransform>().rect.width - 56f;
            }
            // Five columns at 620 units or wider, otherwise four. The 20 subtracted matches the
            // list's 10+10 horizontal padding. Example: 640 gives 5 columns of (640 - 20 - 40) / 5
            // = 116; 500 gives 4 of (500 - 20 - 30) / 4 = 112.5; 400 would give 87.5, so the 108
            // minimum applies.
            int columns = available >= 620f ? 5 : 4;
            float cellWidth = Mathf.Max(108f, (available - 20f - (columns - 1) * 10f) / columns);
            // Each 78-unit-tall cell holds the 46-unit icon at the top and a 28-unit name label at
            // the bottom.
            grid.cellSize = new Vector2(cellWidth, 78f);
            grid.spacing = new Vector2(10f, 12f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.padding = new RectOffset(2, 2, 2, 6);
            gridGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            for (int i = 0; i < indices.Count; i++)
            {
                CreateCell(player, gridGo.transform, indices[i]);
            }
        }

        private void CreateCell(Player player, Transform parent, int skillIndex)
        {
            Skill skill = player.skills.skills[skillIndex];
            // Any level above zero counts as learned.
            bool learned = skill.level > 0;
            bool actionBar = PlayerSkillbar.CanPlaceSkillOnActionBar(skill.data);
            // For the badge, dragging and clicking, a passive is any skill that cannot go on the
            // action bar; this check is separate from the catalog's IsPassive used to pick
            // sections.
            bool passive = !actionBar;
            // The glow only marks learned skills that the unlock feedback still lists as pending.
            bool pending = learned && WTSkillUnlockFeedback.IsPending(skill.name);

            GameObject cellGo = new GameObject(skill.name, typeof(RectTransform), typeof(Image));
            cellGo.layer = parent.gameObject.layer;
            cellGo.transform.SetParent(parent, false);
            // Transparent background that does not catch raycasts, so only the icon reacts to
            // input.
            cellGo.GetComponent<Image>().color = Color.clear;
            cellGo.GetComponent<Image>().raycastTarget = false;

            GameObject icon = BuildIcon(cellGo.transform, skill, learned, passive, pending);
            UISkillSlot slot = icon.AddComponent<UISkillSlot>();
            slot.image = icon.GetComponent<Image>();
            slot.button = icon.GetComponent<Button>();
            slot.dragAndDropable = icon.GetComponent<UIDragAndDropable>();
            slot.tooltip = icon.GetComponent<UIShowToolTip>();
            // The drag handle's GameObject name carries the skill index as text;
            // RefreshVisibleTooltips parses it back out.
            slot.dragAndDropable.name = skillIndex.ToString();
            slot.dragAndDropable.dragable = learned && actionBar;
            slot.dragAndDropable.dropable = false;
            // Only learned skills can be dragged, and only if they fit on the action bar; clicking
            // needs a learned non-passive skill.
            slot.button.interactable = learned && !passive;
            // Copied into locals so each click handler keeps its own index and name.
            int captured = skillIndex;
            string capturedName = skill.name;
            slot.button.onClick.AddListener(() =>
            {
                // The local player is read at click time instead of the player captured when the
                // cell was built.
                Player p = Player.localPlayer;
                if (p == null) { return; }
                ((PlayerSkills)p.skills).TryUse(captured, false);
                // Clicking also clears the skill's pending mark, which fires the unlock feedback's
                // change event and marks this list dirty.
                WTSkillUnlockFeedback.Acknowledge(capturedName);
            });
            slot.tooltip.SetText(WTSkillTooltip.Build(player, skill));

            WTSkillbookCell meta = icon.AddComponent<WTSkillbookCell>();
            // WTSkillbookCell tags the icon so RefreshVisibleTooltips can find cells among the
            // list's children.
            meta.Configure(capturedName);

            Text label = CreateText(cellGo.transform, skill.displayName, 11, learned ? Ink : Muted, TextAnchor.UpperCenter);
            RectTransform lr = label.rectTransform;
            lr.anchorMin = new Vector2(0f, 0f);
            lr.anchorMax = new Vector2(1f, 0f);
            lr.pivot = new Vector2(0.5f, 0f);
            lr.anchoredPosition = Vector2.zero;
            lr.sizeDelta = new Vector2(0f, 28f);
            // Unlearned skills show their required level on a second line, for example
            // "Fireball\nLv. 12".
            if (!learned)
            {
                label.text = skill.displayName + "\nLv. " + PlayerSkills.RequiredUnlockLevel(player.specialization, skill.data);
            }
        }

        private GameObject BuildIcon(Transform parent, Skill skill, bool learned, bool passive, bool pending)
        {
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIDragAndDropable), typeof(UIShowToolTip));
            go.layer = parent.gameObject.layer;
            // Tags the icon with "SkillsSlot", the same tag the stock slots use for drag and drop.
            go.tag = "SkillsSlot";
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            rect.sizeDelta = new Vector2(IconSize, IconSize);

            Image image = go.GetComponent<Image>();
            image.sprite = WTSkillIconFrame.Display(skill.image);
            image.preserveAspect = true;
            // Unlearned icons are tinted grey at 72% brightness; learned ones keep full colour.
            image.color = learned ? Color.white : new Color(0.72f, 0.72f, 0.72f, 1f);
            go.GetComponent<Button>().transition = Selectable.Transition.None;

            UIDragAndDropable dd = go.GetComponent<UIDragAndDropable>();
            dd.dropable = false;
            // The drag ghost and tooltip prefabs are borrowed from the panel's slot prefab when it
            // has them; otherwise the new components keep their defaults.
            if (skills.slotPrefab != null && skills.slotPrefab.dragAndDropable != null)
            {
                dd.drageePrefab = skills.slotPrefab.dragAndDropable.drageePrefab;
            }

            UIShowToolTip tip = go.GetComponent<UIShowToolTip>();
            if (skills.slotPrefab != null && skills.slotPrefab.tooltip != null)
            {
                tip.tooltipPrefab = skills.slotPrefab.tooltip.tooltipPrefab;
            }

            if (passive)
            {
                Text badge = CreateText(go.transform, "P", 9, new Color(0.95f, 0.82f, 0.45f, 1f), TextAnchor.UpperRight);
                RectTransform br = badge.rectTransform;
                br.anchorMin = br.anchorMax = new Vector2(1f, 1f);
                br.pivot = new Vector2(1f, 1f);
                br.anchoredPosition = new Vector2(-1f, -1f);
                br.sizeDelta = new Vector2(12f, 12f);
            }

            if (pending)
            {
                GameObject glow = new GameObject("NewGlow", typeof(RectTransform), typeof(Image));
                glow.layer = go.layer;
                RectTransform gr = glow.GetComponent<RectTransform>();
                gr.SetParent(rect, false);
                gr.anchorMin = Vector2.zero;
                gr.anchorMax = Vector2.one;
                // Glow extends 3 units beyond the icon on every side at 45% opacity.
                gr.offsetMin = new Vector2(-3f, -3f);
                gr.offsetMax = new Vector2(3f, 3f);
                Image glowImage = glow.GetComponent<Image>();
                glowImage.color = new Color(0.860f, 0.720f, 0.280f, 0.45f);
                glowImage.raycastTarget = false;
                // As first child the glow draws before the P badge, so the badge stays on top.
                glow.transform.SetAsFirstSibling();
            }

            return go;
        }

        private void RefreshVisibleTooltips(Player player)
        {
            // Includes inactive cells; only those whose tooltip is currently visible get new text.
            WTSkillbookCell[] cells = listContent.GetComponentsInChildren<WTSkillbookCell>(true);
            for (int i = 0; i < cells.Length; i++)
            {
                UIShowToolTip tip = cells[i].GetComponent<UIShowToolTip>();
                if (tip == null || !tip.IsVisible()) { continue; }
                UIDragAndDropable dd = cells[i].GetComponent<UIDragAndDropable>();
                if (dd == null) { continue; }
                // Index comes from the drag handle's name set in CreateCell, with 0 if parsing
                // fails; out-of-range indices are skipped.
                int skillIndex = dd.name.ToInt(0);
                if (skillIndex < 0 || skillIndex >= player.skills.skills.Count) { continue; }
                tip.SetText(WTSkillTooltip.Build(player, player.skills.skills[skillIndex]));
            }
        }

        private static void AddHeader(Transform parent, string text, bool small = false)
        {
            // Default headings are 14-point Ink; the small variant is 12-point Muted.
            Text label = CreateText(parent, text, small ? 12 : 14, small ? Muted : Ink, TextAnchor.MiddleLeft);
            LayoutElement le = label.gameObject.AddComponent<LayoutElement>();
            // Fixed height for the vertical layout: 24 units normally, 18 for small headings.
            le.minHeight = small ? 18 : 24;
            le.preferredHeight = le.minHeight;
        }

        private static Text CreateText(Transform parent, string value, int size, Color color, TextAnchor align)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            // Uses Unity's built-in LegacyRuntime.ttf font for every generated label.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = size;
            text.alignment = align;
            text.color = color;
            // Labels never catch raycasts, so clicks and drags reach the buttons beneath them.
            text.raycastTarget = false;
            // Text wraps at the rect's width and may spill below its height instead of being cut
            // off.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }
    }
}
