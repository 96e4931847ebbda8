/*
 * Supplies data and geometry for a world-map overlay that marks monster spawn homes.
 * WTWorldRespawnLabels lists one labelled anchor per spawn group as a point in overview-map UV
 * space, with its home count. WTWorldMapRespawnLayout builds spread-out label positions from those
 * anchors once, in a static initializer, so nearby labels don't overlap, and offers helpers to
 * shorten label text and to turn an overview point into coordinates local to a zone rectangle.
 * WTWorldMapRespawnPresentation holds the fixed sizes and offsets of the map view and its toggle
 * button.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class WTWorldRespawnLabels
    {
        public const string OverlayResourcePath = "UI/Maps/WT_World_RespawnOverlay";

        // World-overview UV per monster-home label anchor.
        public readonly struct Entry
        {
            private readonly string rawText;
            private readonly string localizationKey;
            /// <summary>
            /// Appended after the localized name, e.g. a level suffix.
            /// </summary>
            private readonly string localizedSuffix;

            public string text
            {
                get
                {
                    // A localization key, when set, takes precedence over raw text: the first
                    // entry in Entries resolves to WTLocalization.Get("monster.wild_rabbit") + " ·
                    // Lv.1", while the others return their literal text.
                    if (!string.IsNullOrEmpty(localizationKey))
                        return ElriTec.WTLocalization.Get(localizationKey) + localizedSuffix;
                    return rawText;
                }
            }
            public readonly Vector2 overviewUv;
            public readonly int homeCount;
            public Entry(string text, Vector2 overviewUv, int homeCount)
            {
                // Plain-text form: no lookup happens and the label shows exactly as given.
                rawText = text;
                localizationKey = null;
                localizedSuffix = null;
                this.overviewUv = overviewUv;
                this.homeCount = homeCount;
            }

            public Entry(string localizationKey, string localizedSuffix, Vector2 overviewUv, int homeCount)
            {
                rawText = null;
                this.localizationKey = localizationKey;
                this.localizedSuffix = localizedSuffix;
                this.overviewUv = overviewUv;
                this.homeCount = homeCount;
            }
        }

        /// <summary>
        /// Order matters: PlacedOverviewUv uses the same indices, and Place stacks overlapping
        /// labels by this order. A species can appear more than once at different anchors, each a
        /// separate label.
        /// </summary>
        public static readonly Entry[] Entries =
        {
            new Entry("monster.wild_rabbit", " · Lv.1", new Vector2(0.183070f, 0.635580f), 31),
            new Entry("Meadow Rat · Lv.2", new Vector2(0.199620f, 0.698330f), 28),
            new Entry("Woodland Fox · Lv.3", new Vector2(0.302730f, 0.743620f), 28),
            new Entry("Grey Wolf · Lv.4", new Vector2(0.363790f, 0.765740f), 66),
            new Entry("Grass Snake · Lv.5", new Vector2(0.364810f, 0.806900f), 37),
            new Entry("Marsh Slime · Lv.6", new Vector2(0.381370f, 0.604200f), 47),
            new Entry("Grass Snake · Lv.5", new Vector2(0.602750f, 0.801960f), 39),
            new Entry("Marsh Slime · Lv.6", new Vector2(0.660490f, 0.829940f), 53),
            new Entry("Swamp Hopper · Lv.7", new Vector2(0.783860f, 0.820810f), 69),
            new Entry("Bristle Beetle · Lv.8", new Vector2(0.813150f, 0.686570f), 76),
            new Entry("Swamp Crawler · Lv.9", new Vector2(0.715740f, 0.642410f), 70),
            new Entry("Blackwood Wolf · Lv.10", new Vector2(0.850270f, 0.364900f), 59),
            new Entry("Stag Beetle · Lv.11", new Vector2(0.839800f, 0.285010f), 81),
            new Entry("Karakurt · Lv.12", new Vector2(0.759130f, 0.195410f), 59),
            new Entry("Cross Spider · Lv.13", new Vector2(0.627200f, 0.165940f), 109),
            new Entry("Bristle Beetle · Lv.8", new Vector2(0.756880f, 0.445170f), 10),
            new Entry("Swamp Crawler · Lv.9", new Vector2(0.750750f, 0.410160f), 22),
            new Entry("Karakurt · Lv.12", new Vector2(0.213670f, 0.398200f), 56),
            new Entry("Cross Spider · Lv.13", new Vector2(0.424550f, 0.175270f), 52),
            new Entry("Tarantula · Lv.14", new Vector2(0.323020f, 0.323060f), 74),
            new Entry("Lizardman Scout · Lv.15", new Vector2(0.157220f, 0.254290f), 57),
            new Entry("Lizardman Archer · Lv.16", new Vector2(0.268470f, 0.147260f), 56),
            new Entry("Lizardman Warrior · Lv.16", new Vector2(0.265560f, 0.159120f), 56),
            new Entry("Lizardman Berserker · Lv.17", new Vector2(0.270020f, 0.147950f), 6),
            new Entry("Lizardman Shaman · Lv.17", new Vector2(0.270910f, 0.146240f), 6),
            new Entry("Lizardman Guard · Lv.18", new Vector2(0.238360f, 0.050540f), 3),
        };
    }

    public static class WTWorldMapRespawnLayout
    {
        public const float MinSeparation = 0.030f;
        public const float MaxDrift = 0.062f;

        /// <summary>
        /// Computed once when the type is first used, so the array lines up index for index with
        /// Entries.
        /// </summary>
        private static readonly Vector2[] placed = Place(AnchorsOf(WTWorldRespawnLabels.Entries), MinSeparation, MaxDrift);

        /// <summary>
        /// The index must be a valid Entries index; anything else throws IndexOutOfRangeException.
        /// </summary>
        public static Vector2 PlacedOverviewUv(int index) => placed[index];

        // Full source: "Meadow Rat · Lv.2" → "Rat 2".
        public static string Compact(string full)
        {
            if (string.IsNullOrEmpty(full)) return string.Empty;
            int separator = full.IndexOf('·');
            // The species part is everything before the first '·', trimmed; without a '·' the
            // whole string is used.
            string species = separator >= 0 ? full.Substring(0, separator).Trim() : full;
            string level = string.Empty;
            int marker = full.LastIndexOf("Lv.");
            // The level is whatever follows the last "Lv.", trimmed, and is empty when no marker
            // exists.
            if (marker >= 0) level = full.Substring(marker + 3).Trim();
            int lastSpace = species.LastIndexOf(' ');
            string first = lastSpace >= 0 ? species.Substring(lastSpace + 1) : species;
            // Only the last word of the species survives; with no level the result is that word
            // alone.
            return level.Length > 0 ? first + " " + level : first;
        }

        public static bool ContainsOverview(Rect zone, Vector2 overviewUv)
        {
            // Edges are inclusive, so a point on the shared border of two zones lies in both.
            return overviewUv.x >= zone.xMin && overviewUv.x <= zone.xMax
                && overviewUv.y >= zone.yMin && overviewUv.y <= zone.yMax;
        }

        public static bool TryZoneLocal(Rect zone, Vector2 overviewUv, out Vector2 local)
        {
            local = Vector2.zero;
            // A zero-size rectangle would divide by zero, so it reports failure instead.
            if (zone.width <= Mathf.Epsilon || zone.height <= Mathf.Epsilon) return false;
            if (!ContainsOverview(zone, overviewUv)) return false;
            // Maps the zone onto the unit square: zone (0.5, 0.5, 0.5, 0.5) and point (0.75, 0.6)
            // give local (0.5, 0.2).
            local = new Vector2((overviewUv.x - zone.xMin) / zone.width,
                                (overviewUv.y - zone.yMin) / zone.height);
            return true;
        }

        // Labels closer than the minimum are spread along the vertical axis.
        // All output points are clamped to their original quadrant.
        public static Vector2[] Place(Vector2[] anchors,
                                      float minDistance,
                                      float maxDrift)
        {
            Vector2[] output = new Vector2[anchors.Length];
            var visited = new bool[anchors.Length];
            // Each unvisited anchor seeds a group grown breadth-first, so closeness chains: if A
            // is near B and B near C, all three are stacked even when A and C are far apart.
            for (int start = 0; start < anchors.Length; start++)
            {
                if (visited[start]) continue;
                var component = new List<int>();
                component.Add(start);
                visited[start] = true;
                for (int read = 0; read < component.Count; read++)
                {
                    int current = component[read];
                    for (int candidate = 0; candidate < anchors.Length; candidate++)
                    {
                        // Anchors already grouped are skipped, so each anchor joins exactly one
                        // group and gets exactly one output position.
                        if (visited[candidate]) continue;
                        if (Vector2.Distance(anchors[current], anchors[candidate]) < minDistance)
                        {
                            visited[candidate] = true;
                            component.Add(candidate);
                        }
                    }
                }
                // Sorting by index makes the lowest entry index the bottom of each stack, whatever
                // the discovery order.
                component.Sort();
                float centerY = 0f;
                for (int i = 0; i < component.Count; i++) centerY += anchors[component[i]].y;
                centerY /= component.Count;
                // Members are spaced exactly minDistance apart around the group's mean y and keep
                // their own x; anchors at y 0.40 and 0.41 with minDistance 0.03 give center 0.405,
                // bottom 0.39, and final y 0.39 and 0.42.
                float span = (component.Count - 1) * minDistance;
                float bottomY = centerY - span * 0.5f;
                for (int ordinal = 0; ordinal < component.Count; ordinal++)
                {
                    int index = component[ordinal];
                    Vector2 point = anchors[index];
                    point.y = bottomY + ordinal * minDistance;
                    // Even a lone anchor passes through ClampNear, so one lying within the margin
                    // of its quadrant's edge is pushed inward.
                    output[index] = ClampNear(anchors[index], point, maxDrift);
                }
            }
            return output;
        }

        private static Vector2[] AnchorsOf(WTWorldRespawnLabels.Entry[] entries)
        {
            var anchors = new Vector2[entries.Length];
            for (int i = 0; i < entries.Length; i++) anchors[i] = entries[i].overviewUv;
            return anchors;
        }

        private static Vector2 ClampNear(Vector2 anchor, Vector2 point, float maxDrift)
        {
            Vector2 delta = point - anchor;
            // A point too far away is pulled back along the same direction to exactly maxDrift
            // from its anchor, before the quadrant clamp.
            if (delta.magnitude > maxDrift) point = anchor + delta.normalized * maxDrift;
            Rect zone = ZoneOf(anchor);
            // Keeps labels 0.02 inside the quadrant rather than on its border.
            const float margin = 0.020f;
            point.x = Mathf.Clamp(point.x, zone.xMin + margin, zone.xMax - margin);
            point.y = Mathf.Clamp(point.y, zone.yMin + margin, zone.yMax - margin);
            return point;
        }

        private static Rect ZoneOf(Vector2 overviewUv)
        {
            // Coordinates of exactly 0.5 belong to the right or top quadrant.
            bool right = overviewUv.x >= 0.5f;
            bool top = overviewUv.y >= 0.5f;
            return new Rect(right ? 0.5f : 0f, top ? 0.5f : 0f, 0.5f, 0.5f);
        }
    }

    public static class WTWorldMapRespawnPresentation
    {
        /// <summary>
        /// The respawn overlay starts hidden.
        /// </summary>
        public const bool StartsVisible = false;
        public const float MapViewSize = 660f;
        public static readonly Vector2 ButtonAnchor = new Vector2(0.5f, 1f);
        public static readonly Vector2 ButtonPosition = new Vector2(0f, -70f);
        public static readonly Vector2 ButtonSize = new Vector2(236f, 32f);
        public static readonly Vector2 MapViewOffset = new Vector2(0f, -22f);

        /// <summary>
        /// The label is fixed English, outside the localization lookup used for entry names.
        /// </summary>
        public static string ButtonLabel(bool visible) =>
            "Show Respawns: " + (visible ? "On" : "Off");
    }
}
