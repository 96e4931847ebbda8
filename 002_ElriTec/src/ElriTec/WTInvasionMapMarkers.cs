/*
 * Draws invasion markers on the world map from the client-side snapshot in WTInvasionMapClient.
 * Create adds the overlay as a hidden child that fills the map view, with sixteen empty slots that
 * are built only when first needed. RequestSnapshot sends a command through the local Player.
 * Refresh, called with the map's visibility and detail zone, places markers again when the
 * snapshot Version or the zone changes. Between those changes it still reruns every 0.2 seconds so
 * the countdown labels tick. TryGetHover reuses the label text that Refresh stored in the slots.
 * ClearView resets the cached state so the next showing starts from scratch.
 */
using System.Collections.Generic;
using System.Text;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;

namespace ElriTec
{
    // Render-only overlay inside WTMapNavigation's clipped world map. It
    // owns sixteen fixed 34px markers, each with a two-line countdown label.
    // It places markers from the server snapshot, but it never infers
    // authoritative events client-side.
    public sealed class WTInvasionMapMarkers : MonoBehaviour
    {
        /// <summary>
        /// Resources path for the marker icon; if no texture loads there, slots fall back to a
        /// solid tint.
        /// </summary>
        public const string IconResourcePath = "UI/Maps/WT_Marker_Invasion";
        public const float IconSize = 34f;
        const float LabelWidth = 112f;
        const float LabelHeight = 30f;
        /// <summary>
        /// Measured in the map's normalized 0–1 anchor space, the same space as the viewUv passed
        /// to TryGetHover.
        /// </summary>
        const float HoverDistance = 0.03f;        // ~38 px on the 1280px overview.
        const float LabelRefreshSeconds = 0.2f;
        /// <summary>
        /// Minimum gap between unforced snapshot requests; a forced request ignores it.
        /// </summary>
        const float SafetyResyncSeconds = 20f;
        static readonly Color IdleColor = new Color(1f, 0.88f, 0.76f, 1f);
        static readonly Color CombatColor = new Color(1f, 0.56f, 0.46f, 1f);
        static readonly Color GraceColor = new Color(0.86f, 0.74f, 1f, 1f);
        static readonly Color OutlineColor = new Color(0.05f, 0.02f, 0.06f, 0.95f);
        /// <summary>
        /// Static, so one loaded texture is shared by every slot of every overlay instance.
        /// </summary>
        static Texture2D iconTexture;
        static bool iconLoadAttempted;

        /// <summary>
        /// One built marker, plus the entry it shows and its last label lines, which hover text
        /// reuses without rebuilding them.
        /// </summary>
        sealed class Slot
        {
            public RectTransform root;
            public Text label;
            public int eventId;
            public string zoneId;
            public string line1 = string.Empty;
            public string line2 = string.Empty;
        }

        /// <summary>
        /// Starting values that make the first visible Refresh place markers; -2 for the zone
        /// differs from -1, a negative index that selects the overview.
        /// </summary>
        int lastVersion = -1;
        int lastDetailZone = -2;
        RectTransform container;
        Slot[] slots;
        /// <summary>
        /// Reused for every label so composing the text does not allocate a new builder each time.
        /// </summary>
        readonly StringBuilder builder = new StringBuilder(32);
        float nextLabelRefresh;
        /// <summary>
        /// The Player that the last snapshot request went out for; a different Player forces a
        /// fresh request.
        /// </summary>
        Player syncedPlayer;
        float nextResync;

        public int VisibleCount
        {
            get
            {
                int visible = 0;
                if (slots != null)
                {
                    // Counts only slots that exist and are active; slots not built yet count as
                    // hidden.
                    for (int i = 0; i < slots.Length; ++i)
                        if (slots[i] != null && slots[i].root != null && slots[i].root.gameObject.activeSelf)
                            ++visible;
                }
                return visible;
            }
        }

        public static WTInvasionMapMarkers Create(RectTransform worldMapView)
        {
            if (worldMapView == null) return null;
            var go = new GameObject("WT Invasion Marks", typeof(RectTransform));
            go.layer = worldMapView.gameObject.layer;
            go.transform.SetParent(worldMapView, false);
            var rt = (RectTransform)go.transform;
            // Stretching to the full map view lets a slot's 0–1 anchor map straight onto the
            // visible map area.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var overlay = go.AddComponent<WTInvasionMapMarkers>();
            overlay.container = rt;
            // Sixteen is the cap on markers shown at once; slots are built by Refresh as they are
            // first needed.
            overlay.slots = new Slot[16];
            // Starts hidden until a Refresh call with visible set to true.
            go.SetActive(false);
            return overlay;
        }

        // A new Player forces a fresh snapshot; otherwise requests are
        // rate-limited to one per safety resync interval.
        public void RequestSnapshot(Player local, bool force)
        {
            // Forgetting the Player here means the next non-null call counts as a new Player and
            // forces a request.
            if (local == null) { syncedPlayer = null; return; }
            if (syncedPlayer != local)
            {
                // A respawned Player must not inherit the previous session's
                // snapshot; request a fresh one.
                WTInvasionMapClient.Clear();
                force = true;
            }
            // syncedPlayer is set only after a request is sent, so while the client is not ready,
            // each call for a new Player clears the snapshot and tries again.
            if (!NetworkClient.active || !NetworkClient.ready) return;
            // Example: a request at time 100 sets nextResync to 120; unforced calls at 110 are
            // skipped, and one at 120 goes through.
            if (!force && Time.unscaledTime < nextResync) return;
            syncedPlayer = local;
            nextResync = Time.unscaledTime + SafetyResyncSeconds;
            local.CmdRequestInvasionMapSnapshot();
        }

        public void Refresh(bool visible, int detailZoneIndex)
        {
            // container is set only by Create, so an overlay made any other way does nothing here.
            if (container == null) return;
            if (!visible)
            {
                if (container.gameObject.activeSelf) container.gameObject.SetActive(false);
                // Force a full placement the next time the map is shown.
                lastVersion = -1;
                return;
            }
            if (!container.gameObject.activeSelf) container.gameObject.SetActive(true);
            bool placementDirty = lastVersion != WTInvasionMapClient.Version ||
                lastDetailZone != detailZoneIndex;
            bool labelDue = Time.unscaledTime >= nextLabelRefresh;
            // Both triggers run the same full pass below, so a label-only refresh also places
            // markers again from the current entries.
            if (!placementDirty && !labelDue) return;
            nextLabelRefresh = Time.unscaledTime + LabelRefreshSeconds;
            lastVersion = WTInvasionMapClient.Version;
            lastDetailZone = detailZoneIndex;

            // Countdowns use the network clock rather than local time.
            double now = NetworkTime.time;
            int target = 0;
            // Entries fill slots in list order; once sixteen markers are placed, later entries are
            // not shown.
            for (int i = 0; i < WTInvasionMapClient.Entries.Count && target < slots.Length; ++i)
            {
                WTInvasionMapEntry entry = WTInvasionMapClient.Entries[i];
                // Expired or off-map entries are skipped without using up a slot.
                if (WTInvasionMapRules.IsExpired(in entry, now)) continue;
                // The map is top-down, so only x and z place the marker.
                Vector3 world = new Vector3(entry.x, 0f, entry.z);
                WTMapNavigation.WTPartyMarkerPlacement placement = detailZoneIndex >= 0
                    ? WTMapNavigation.PlaceInZone(world, detailZoneIndex)
                    : WTMapNavigation.PlaceOnOverview(world);
                if (!placement.visible) continue;

                // Built on first use and then kept; later passes only move it and show or hide it.
                Slot slot = slots[target] ?? (slots[target] = BuildSlot(target));
                slot.eventId = entry.eventId;
                slot.zoneId = entry.zoneId;
                // With min and max anchors on the same point and no offset, the 34px root is
                // centred on the placement.
                slot.root.anchorMin = slot.root.anchorMax = placement.anchor;
                slot.root.anchoredPosition = Vector2.zero;
                slot.root.gameObject.SetActive(true);
                ApplyLabel(slot, entry, now);
                ++target;
            }
            // Slots past the last placed marker hide, so a shrinking list leaves no stale icons.
            for (int i = target; i < slots.Length; ++i)
                if (slots[i] != null && slots[i].root != null && slots[i].root.gameObject.activeSelf)
                    slots[i].root.gameObject.SetActive(false);
        }

        void ApplyLabel(Slot slot, WTInvasionMapEntry entry, double now)
        {
            string line1, line2;
            WTInvasionMapRules.BuildLabel(in entry, now, out line1, out line2);
            slot.line1 = line1; slot.line2 = line2;
            builder.Length = 0;
            builder.Append(line1);
            // The second line is optional; an empty one adds no trailing newline.
            if (line2.Length > 0) builder.Append('\n').Append(line2);
            string text = builder.ToString();
            // Assigned only when the text differs, so a label that has not changed is left as is.
            if (slot.label.text != text) slot.label.text = text;
            // Combat colour wins over grace; an entry in neither state uses the idle colour.
            slot.label.color = entry.phase == (byte)quaviNix.WTInvasionPhase.Combat ? CombatColor :
                WTInvasionMapRules.IsGraceActive(in entry, now) ? GraceColor : IdleColor;
        }

        Slot BuildSlot(int index)
        {
            var root = new GameObject("Invasion " + index, typeof(RectTransform));
            root.layer = container.gameObject.layer;
            var rootRect = (RectTransform)root.transform;
            rootRect.SetParent(container, false);
            rootRect.sizeDelta = new Vector2(IconSize, IconSize);

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage))
                            { layer = root.layer };
            var iconRect = (RectTransform)icon.transform;
            iconRect.SetParent(rootRect, false);
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = Vector2.zero;
            iconRect.offsetMax = Vector2.zero;
            var raw = icon.GetComponent<RawImage>();
            raw.texture = LoadIcon();
            // When no texture loaded, this solid colour still makes the marker visible.
            raw.color = raw.texture != null ? Color.white : new Color(0.62f, 0.08f, 0.16f, 1f);
            raw.raycastTarget = false;

            var textGo = new GameObject("Countdown", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text))
                            { layer = root.layer };
            var textRect = (RectTransform)textGo.transform;
            textRect.SetParent(rootRect, false);
            // Anchored to the icon's bottom centre with a top pivot, the label hangs just below
            // the icon.
            textRect.anchorMin = textRect.anchorMax = new Vector2(.5f, 0f);
            textRect.pivot = new Vector2(.5f, 1f);
            textRect.anchoredPosition = new Vector2(0f, 1f);
            textRect.sizeDelta = new Vector2(LabelWidth, LabelHeight);
            var text = textGo.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 12;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.UpperCenter;
            // Overflow in both directions keeps two bold lines from being clipped by the fixed
            // label box.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Neither the icon nor the label takes raycasts, so markers never block clicks on the
            // map under them.
            text.raycastTarget = false;
            text.color = IdleColor;
            var outline = textGo.AddComponent<Outline>();
            outline.effectColor = OutlineColor;
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
            return new Slot { root = rootRect, label = text };
        }

        static Texture2D LoadIcon()
        {
            // The load runs on the first call, and again on any later call while the texture is
            // still null.
            if (!iconLoadAttempted || iconTexture == null)
            {
                iconLoadAttempted = true;
                iconTexture = Resources.Load<Texture2D>(IconResourcePath);
            }
            return iconTexture;
        }

        public bool TryGetHover(Vector2 viewUv, out string info)
        {
            info = null;
            if (slots == null || container == null || !container.gameObject.activeSelf) return false;
            Slot best = null;
            // Starting from the hover radius means only markers within 0.03 count; the strict
            // comparison keeps the earlier slot on a tie.
            float bestDistance = HoverDistance;
            for (int i = 0; i < slots.Length; ++i)
            {
                Slot slot = slots[i];
                if (slot == null || slot.root == null || !slot.root.gameObject.activeSelf) continue;
                // anchorMin holds the marker's map position, because Refresh sets both anchors to
                // the placement point.
                float distance = Vector2.Distance(slot.root.anchorMin, viewUv);
                if (distance < bestDistance) { bestDistance = distance; best = slot; }
            }
            if (best == null) return false;
            string zone = string.Empty;
            IReadOnlyList<WTMapZoneDefinition> zones = WTMapNavigation.AlphaZones;
            for (int i = 0; i < zones.Count; ++i)
                if (zones[i].id == best.zoneId) { zone = " — " + zones[i].displayName; break; }
            // Example: line1 "A", line2 "B" in a zone with display name "Z" gives "PORTAL INVASION
            // — Z: A (B)"; with an empty line2, the brackets are left out.
            info = "PORTAL INVASION" + zone + ": " + best.line1 +
                   (best.line2.Length > 0 ? " (" + best.line2 + ")" : string.Empty);
            return true;
        }

        // Hide every cached placement on close/logout. Forgetting the synced
        // Player makes the next snapshot request start from a fresh baseline.
        public void ClearView()
        {
            // Same values as the field starting values, so the next visible Refresh places
            // everything again.
            lastVersion = -1;
            lastDetailZone = -2;
            syncedPlayer = null;
            if (slots != null)
                for (int i = 0; i < slots.Length; ++i)
                    if (slots[i] != null && slots[i].root != null)
                        slots[i].root.gameObject.SetActive(false);
            if (container != null) container.gameObject.SetActive(false);
        }
    }
}
