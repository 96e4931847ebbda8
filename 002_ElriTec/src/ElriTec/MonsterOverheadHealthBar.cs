/*
 * Draws a world-space health bar for each monster on the client. OnStartClient, or PresentPreview
 * for previews, builds the bar once as a child canvas of the monster, with one dark back image and
 * a red horizontally filled image. OnStopClient destroys it. Each LateUpdate on an active client
 * runs RefreshBar, which does nothing until the bar exists. RefreshBar shows or hides the bar
 * using the nameplate mode, targeting, attackability and camera distance. It then turns the bar to
 * the camera, scales it with distance, places it just below the name overlay anchor, and sets the
 * fill from health.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    // Segmented, billboarded health bar for every monster. Shown according to
    // the enemy nameplate setting (e.g. when targeted, or when attackable within
    // range), placed just below the overhead name anchor, colored red.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class MonsterOverheadHealthBar : NetworkBehaviour
    {
        /// <summary>
        /// Serves both as the range for counting the monster as combat-hostile and as the range
        /// limit passed to ShowHealth.
        /// </summary>
        [Min(1f)] public float maximumVisibilityDistance = 24f;
        /// <summary>
        /// With one segment, the single fill image spans the whole bar and its fill amount equals
        /// the clamped health percent.
        /// </summary>
        const int SegmentCount = 1;
        // A wide, thin bar: 68×4.2.
        public const float SegmentWidth = 68f;
        public const float SegmentHeight = 4.2f;
        const float SegmentGap = 0f;
        // Fallback position when the model has no name anchor.
        public Vector3 localOffset = new Vector3(0f, 3.01f, 0f);
        public Color healthColor = new Color(0.851f, 0.157f, 0.157f, 0.85f);
        public Color missingHealthColor = new Color(0.03f, 0.05f, 0.04f, 0.65f);
        [HideInInspector] public float idleNameScale = 0.7f;
        [HideInInspector] public float engagedNameScale = 0.9f;
        // Vertical offset of the bar from the name anchor, scaled with the bar.
        public const float NameGap = -0.26f;

        Monster monster;
        GameObject barObject;
        Image[] segments;
        Camera clientCamera;
        /// <summary>
        /// Set once on the first visible refresh and never cleared, so the label is applied at most
        /// once per component.
        /// </summary>
        bool nameLabeled;
        /// <summary>
        /// Static, so every bar in the scene shares the one white sprite created by the first
        /// build.
        /// </summary>
        static Sprite fillSprite;

        public override void OnStartClient()
        {
            base.OnStartClient();
            monster = GetComponent<Monster>();

            // Assign monster first, because the build returns early without a monster and its
            // health.
            BuildClientPresentation();
        }

        // Build and show the bar without a running client, e.g. for previews.
        public void PresentPreview()
        {
            monster = GetComponent<Monster>();
            var overlay = GetComponent<MonsterDisplayName>();
            if (overlay != null) { overlay.ApplyOverheadLabel(); overlay.CompactOverlay(); }
            // Build only if no bar exists yet, so repeated preview calls reuse it; a later
            // RefreshBar may still hide it.
            if (barObject == null) BuildClientPresentation();
            if (barObject != null) barObject.SetActive(true);
        }

        public override void OnStopClient()
        {
            // The bar is a runtime child, so it must be destroyed here; otherwise a restart would
            // build a second one.
            if (barObject != null) Destroy(barObject);
            barObject = null;
            segments = null;
            base.OnStopClient();
        }

        [ClientCallback]
        void LateUpdate()
        {
            if (!NetworkClient.active) return;
            RefreshBar(Camera.main);
        }

        public void RefreshBar(Camera view)
        {
            if (monster == null || monster.health == null || barObject == null || segments == null) return;
            // A null view keeps the last camera used; only when none is known does it fall back to
            // the main camera, then to any camera in the scene.
            clientCamera = view != null ? view : clientCamera;
            if (clientCamera == null) clientCamera = Camera.main ?? UnityEngine.Object.FindAnyObjectByType<Camera>();
            if (clientCamera == null) { barObject.SetActive(false); return; }

            float distance = Vector3.Distance(clientCamera.transform.position, transform.position);
            Player player = Player.localPlayer;
            bool targeted = player != null && (player.nextTarget ?? player.DisplayedTarget) == monster;
            int mode = WTEnemyNameplates.CurrentMode;
            // Mode 0 never counts as combat-hostile, and the monster must be within range and
            // attackable by the local player.
            bool combatHostile = mode >= 1 && distance <= maximumVisibilityDistance
                && player != null && player.CanAttack(monster);
            bool shouldShow = monster.health.current > 0
                && WTEnemyNameplates.ShowHealth(mode, targeted, combatHostile,
                    distance, maximumVisibilityDistance);
            barObject.SetActive(shouldShow);
            if (!shouldShow) return;

            // Label and compact the overhead name once, on first display.
            if (!nameLabeled)
            {
                var overlay = GetComponent<MonsterDisplayName>();
                if (overlay != null) { overlay.ApplyOverheadLabel(); overlay.CompactOverlay(); }
                nameLabeled = true;
            }

            // Copying the camera's forward vector, rather than looking at the camera, keeps the
            // bar parallel to the view plane.
            barObject.transform.forward = clientCamera.transform.forward;
            float scale = WTPlayerOverhead.DistanceScale(distance);
            // The 0.01 factor turns canvas units into world size: at scale 1 and under an unscaled
            // parent, the 68-unit width is 0.68 units.
            barObject.transform.localScale = Vector3.one * 0.01f * scale;
            var display = GetComponent<MonsterDisplayName>();
            // The gap scales with the bar so the spacing stays in proportion; at scale 2 the bar
            // sits 0.52 below the anchor.
            if (display != null && display.TryOverlayAnchorLocalPosition(out Vector3 overlayPosition))
                barObject.transform.localPosition = overlayPosition + new Vector3(0f, NameGap * scale, 0f);
            else
            {
                // If neither anchor exists, the bar keeps its last local position.
                var nameOverlayPosition = transform.Find("NameOverlayPosition");
                if (nameOverlayPosition != null) barObject.transform.localPosition = nameOverlayPosition.localPosition + new Vector3(0f, NameGap * scale, 0f);
            }
            // UpdateSegments clamps each fill to 0–1, so out-of-range percentages cannot overfill.
            UpdateSegments(monster.health.Percent());
        }

        void BuildClientPresentation()
        {
            if (monster == null || monster.health == null) return;

            // Prefer the name anchor of the overhead label, then the authored
            // `NameOverlayPosition` child, then the fallback offset.
            var overlayPos = transform.Find("NameOverlayPosition");
            // At build time the gap is unscaled; the first visible refresh replaces this with the
            // distance-scaled position.
            Vector3 barPos = overlayPos != null
                ? overlayPos.localPosition + new Vector3(0f, NameGap, 0f)
                : localOffset;
            var overlay = GetComponent<MonsterDisplayName>();
            if (overlay != null && overlay.TryOverlayAnchorLocalPosition(out Vector3 overlayPosition))
                barPos = overlayPosition + new Vector3(0f, NameGap, 0f);

            // Parenting with worldPositionStays false makes the position, rotation and scale below
            // relative to the monster.
            barObject = new GameObject("WT_HealthBar", typeof(RectTransform), typeof(Canvas));
            barObject.layer = gameObject.layer;
            barObject.transform.SetParent(transform, false);
            barObject.transform.localPosition = barPos;
            barObject.transform.localRotation = Quaternion.identity;
            barObject.transform.localScale = Vector3.one * 0.01f;
            Canvas canvas = barObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            // Override sorting with order 1 gives this canvas its own draw order instead of
            // inheriting one.
            canvas.sortingOrder = 1;

            float totalWidth = SegmentWidth;
            RectTransform barRect = (RectTransform)barObject.transform;
            barRect.sizeDelta = new Vector2(totalWidth, SegmentHeight);
            barRect.pivot = new Vector2(0.5f, 0.5f);

            segments = new Image[SegmentCount];
            for (int i = 0; i < SegmentCount; ++i)
            {
                GameObject segment = new GameObject("Segment_" + (i + 1), typeof(RectTransform), typeof(Image));
                segment.layer = barObject.layer;
                segment.transform.SetParent(barObject.transform, false);
                RectTransform rect = (RectTransform)segment.transform;
                // Anchoring and pivoting at the left middle makes segment i start exactly i widths
                // from the bar's left edge.
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(SegmentWidth, SegmentHeight);
                rect.anchoredPosition = new Vector2(i * SegmentWidth, 0f);

                // A 1×1 white texture lets each image's color tint it directly.
                if (fillSprite == null)
                {
                    Texture2D tex = new Texture2D(1, 1);
                    tex.SetPixel(0, 0, Color.white);
                    tex.Apply();
                    fillSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                }

                Image back = segment.GetComponent<Image>();
                back.raycastTarget = false;
                back.color = missingHealthColor;
                back.sprite = fillSprite;

                // The fill stretches to the segment's full rect (anchors 0–1, zero size delta), so
                // it covers the dark back image when full.
                GameObject fillObj = new GameObject("Fill", typeof(RectTransform), typeof(Image)) { layer = segment.layer };
                fillObj.transform.SetParent(segment.transform, false);
                RectTransform fillRect = (RectTransform)fillObj.transform;
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = Vector2.one;
                fillRect.pivot = new Vector2(0.5f, 0.5f);
                fillRect.sizeDelta = Vector2.zero;
                fillRect.anchoredPosition = Vector2.zero;

                Image fill = fillObj.GetComponent<Image>();
                fill.raycastTarget = false;
                fill.color = healthColor;
                fill.sprite = fillSprite;
                // Horizontal fill from the left edge.
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
                // Origin 0 is the left edge for a horizontal fill, so health drains from right to
                // left.
                fill.fillOrigin = 0;

                segments[i] = fill;
            }
            // New bars start full until the first refresh reads real health.
            UpdateSegments(1f);
        }

        void UpdateSegments(float healthPercent)
        {
            for (int i = 0; i < SegmentCount; ++i)
            {
                float segmentStart = i * (1f / SegmentCount);
                // Each segment covers its share of health: with one segment, 0.4 health gives (0.4
                // − 0) × 1 = 0.4. With four segments, the second starts at 0.25 and gets (0.4 −
                // 0.25) × 4 = 0.6.
                float fill = Mathf.Clamp01((healthPercent - segmentStart) * SegmentCount);
                segments[i].fillAmount = fill;
            }
        }
    }
}
