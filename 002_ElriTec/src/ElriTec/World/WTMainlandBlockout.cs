/*
 * Defines a mainland blockout in three parts. A config asset holds world size, relief, hydrology,
 * corridor and city pad settings plus editor draw toggles. A static geography class holds fixed
 * coastline, river, route and landmark polylines in metres, where Vector2.y stands for world z,
 * along with the distance, interpolation and reservation math over them. The reservation helpers
 * read the city pads from a config instance and return weights in 0..1, where 1 means fully
 * reserved. A gizmo overlay draws authored markers and polylines, filtered by its config's toggles
 * on each gizmo pass; with no config, no entry is filtered out by kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElriTec.World
{
    // ------------------------------------------------------------------
    // Config
    // ------------------------------------------------------------------

    [CreateAssetMenu(fileName = "WTMainlandBlockoutConfig", menuName = "Wandering Tales/World/Mainland Blockout Config")]
    public sealed class WTMainlandBlockoutConfig : ScriptableObject
    {
        /// <summary>
        /// Overall map extent in metres: with tileSize 2000, a width of 8000 and a depth of 4000
        /// give a 4 by 2 tile grid, matching the geography constants TileColumns and TileRows.
        /// </summary>
        [Header("World")]
        public float worldWidth = 8000f;
        public float worldDepth = 4000f;
        public float tileSize = 2000f;
        public float terrainHeight = 450f;
        /// <summary>
        /// Unity terrain heightmaps use power-of-two-plus-one sizes; 1025 is 1024 + 1.
        /// </summary>
        public int heightmapResolution = 1025;
        public int alphamapResolution = 512;
        public int seed = 24501;
        public float seaLevel = 25f;

        [Header("Base relief")]
        public float macroNoiseAmplitude = 16f;
        public float macroNoiseScale = 0.00042f;
        public float rollingNoiseAmplitude = 8f;
        public float rollingNoiseScale = 0.00135f;

        [Header("Boundaries")]
        public float northernRidgeIntensity = 1f;
        public float coastlineFalloff = 140f;
        public float westernBoundaryWidth = 280f;

        [Header("Hydrology")]
        public float riverUpperWidth = 34f;
        public float riverMainWidth = 46f;
        public float riverMouthWidth = 56f;
        public float riverDepth = 2.2f;
        public float riverValleyWidth = 240f;

        [Header("Corridors")]
        public float corridorCenterWidth = 40f;
        public float corridorBufferWidth = 150f;

        /// <summary>
        /// Each city has a centre, a full pad width and depth, a corner radius, an outer blend
        /// distance and an elevation. CityReservation and CityFloor read the centre, pad, radius
        /// and blend from these fields, not from the geography statics CityA to CityD.
        /// </summary>
        [Header("City pads (metres)")]
        public Vector2 cityA = new Vector2(900f, 2500f);
        public Vector2 cityAPad = new Vector2(420f, 340f);
        public float cityACornerRadius = 50f;
        public float cityABlend = 120f;
        public float cityAElevation = 68f;

        public Vector2 cityB = new Vector2(2900f, 3050f);
        public Vector2 cityBPad = new Vector2(320f, 280f);
        public float cityBCornerRadius = 42f;
        public float cityBBlend = 100f;
        public float cityBElevation = 80f;

        public Vector2 cityC = new Vector2(5000f, 1450f);
        public Vector2 cityCPad = new Vector2(320f, 280f);
        public float cityCCornerRadius = 42f;
        public float cityCBlend = 100f;
        public float cityCElevation = 58f;

        public Vector2 cityD = new Vector2(7150f, 2200f);
        public Vector2 cityDPad = new Vector2(400f, 320f);
        public float cityDCornerRadius = 50f;
        public float cityDBlend = 120f;
        public float cityDElevation = 44f;

        /// <summary>
        /// Read by WTMainlandBlockoutOverlay. drawMarkers turns off every gizmo, drawRouteGizmos
        /// gates polylines whose id starts with ROUTE, and drawInfrastructureMarkers gates the
        /// other polylines and the infrastructure-kind markers. drawCityMarkers and drawPoiMarkers
        /// gate their own marker kinds.
        /// </summary>
        [Header("Editor")]
        public bool drawMarkers = true;
        public bool drawRouteGizmos = true;
        public bool drawPoiMarkers = true;
        public bool drawCityMarkers = true;
        public bool drawInfrastructureMarkers = true;
        public bool drawRouteRibbons = true;
        public bool writePreviewPng = true;

        [Header("Preview presentation")]
        public bool applyPreviewTerrainPaint = true;
        public bool applyPreviewWater = true;
    }

    // ------------------------------------------------------------------
    // Geography helpers
    // ------------------------------------------------------------------

    public static class WTMainlandBlockoutGeography
    {
        /// <summary>
        /// Fixed copies of the default world extent; TileColumns equals WorldWidth / TileSize and
        /// TileRows equals WorldDepth / TileSize.
        /// </summary>
        public const float WorldWidth = 8000f;
        public const float WorldDepth = 4000f;
        public const float TileSize = 2000f;
        public const int TileColumns = 4;
        public const int TileRows = 2;

        // City pads.
        public static readonly Vector2 CityA = new Vector2(900f, 2500f);
        public static readonly Vector2 CityB = new Vector2(2900f, 3050f);
        public static readonly Vector2 CityC = new Vector2(5000f, 1450f);
        public static readonly Vector2 CityD = new Vector2(7150f, 2200f);
        public static readonly Vector2 MegaDungeon = new Vector2(6550f, 3050f);
        public static readonly Vector2 HarbourShelf = new Vector2(7420f, 2180f);
        public static readonly Vector2 ExpansionHarbour = new Vector2(7480f, 2100f);

        /// <summary>
        /// Coastline points ordered by increasing x, for InterpShoreZ; each y is the shore's z at
        /// that x, running from (0,350) to (8000,1300).
        /// </summary>
        public static readonly Vector2[] SouthShore = new Vector2[]
        {
            new Vector2(0f, 350f), new Vector2(900f, 250f), new Vector2(1800f, 400f),
            new Vector2(2800f, 250f), new Vector2(3700f, 450f), new Vector2(4600f, 300f),
            new Vector2(5500f, 500f), new Vector2(6200f, 350f), new Vector2(6900f, 600f),
            new Vector2(7600f, 900f), new Vector2(8000f, 1300f),
        };

        /// <summary>
        /// Coastline points ordered by increasing z, for InterpShoreX; each x is the shore's x at
        /// that z, spanning z 0 to 4000 with x = 8000 at both ends.
        /// </summary>
        public static readonly Vector2[] EastShore = new Vector2[]
        {
            new Vector2(8000f, 0f), new Vector2(8000f, 1100f), new Vector2(7920f, 1500f),
            new Vector2(7680f, 1850f), new Vector2(7460f, 2050f), new Vector2(7380f, 2180f),
            new Vector2(7440f, 2320f), new Vector2(7620f, 2500f), new Vector2(7840f, 2800f),
            new Vector2(7960f, 3300f), new Vector2(8000f, 4000f),
        };

        /// <summary>
        /// Main river centreline running from z 3900 down to z 0; MinDistanceToRivers measures
        /// against it and against both tributaries.
        /// </summary>
        public static readonly Vector2[] River = new Vector2[]
        {
            new Vector2(3700f, 3900f),
            new Vector2(3550f, 3300f),
            new Vector2(3900f, 2700f),
            new Vector2(4200f, 2100f),
            new Vector2(4000f, 1450f),
            new Vector2(4300f, 800f),
            new Vector2(4200f, 0f),
        };

        /// <summary>
        /// Ends at (3520,3280), about 36 m from the main river's (3550,3300) vertex.
        /// </summary>
        public static readonly Vector2[] TributaryA = new Vector2[]
        {
            new Vector2(2200f, 3900f),
            new Vector2(2500f, 3550f),
            new Vector2(3000f, 3350f),
            new Vector2(3520f, 3280f),
        };

        /// <summary>
        /// Ends at (4280,1180), next to the main river segment between (4000,1450) and (4300,800).
        /// </summary>
        public static readonly Vector2[] TributaryB = new Vector2[]
        {
            new Vector2(6800f, 3450f),
            new Vector2(6100f, 2900f),
            new Vector2(5400f, 2100f),
            new Vector2(4700f, 1500f),
            new Vector2(4280f, 1180f),
        };

        /// <summary>
        /// Each city pair has two alternative routes, and each route runs from one city centre to
        /// the next (A to B here), so routes meet at the shared centres. MinDistanceToRoutes
        /// reports index 0 for AB1 through 5 for CD2.
        /// </summary>
        public static readonly Vector2[] RouteAB1 = new Vector2[]
        {
            new Vector2(900f, 2500f), new Vector2(1350f, 3050f), new Vector2(2100f, 3375f),
            new Vector2(2550f, 3250f), new Vector2(2900f, 3050f),
        };

        public static readonly Vector2[] RouteAB2 = new Vector2[]
        {
            new Vector2(900f, 2500f), new Vector2(1500f, 1850f), new Vector2(2300f, 2050f),
            new Vector2(2700f, 2500f), new Vector2(2900f, 3050f),
        };

        public static readonly Vector2[] RouteBC1 = new Vector2[]
        {
            new Vector2(2900f, 3050f), new Vector2(3300f, 2900f), new Vector2(3800f, 2600f),
            new Vector2(4200f, 2200f), new Vector2(4600f, 1750f), new Vector2(5000f, 1450f),
        };

        public static readonly Vector2[] RouteBC2 = new Vector2[]
        {
            new Vector2(2900f, 3050f), new Vector2(3400f, 3450f), new Vector2(4200f, 3300f),
            new Vector2(4700f, 2700f), new Vector2(5200f, 2100f), new Vector2(5000f, 1450f),
        };

        public static readonly Vector2[] RouteCD1 = new Vector2[]
        {
            new Vector2(5000f, 1450f), new Vector2(5400f, 1050f), new Vector2(6100f, 800f),
            new Vector2(6800f, 1150f), new Vector2(7150f, 2200f),
        };

        public static readonly Vector2[] RouteCD2 = new Vector2[]
        {
            new Vector2(5000f, 1450f), new Vector2(5500f, 1900f), new Vector2(6100f, 2700f),
            new Vector2(6700f, 2850f), new Vector2(7150f, 2200f),
        };

        public static readonly Vector2 CrossingBridge1 = new Vector2(3750f, 3050f);
        public static readonly Vector2 CrossingBridge2 = new Vector2(4075f, 2175f);
        public static readonly Vector2 CrossingFord1 = new Vector2(4100f, 1400f);

        /// <summary>
        /// Centre and full width/depth pairs, the same shape that EllipseReservation takes as
        /// center and size.
        /// </summary>
        public static readonly Vector2 ForestCandidateCenter = new Vector2(1450f, 2250f);
        public static readonly Vector2 ForestCandidateSize = new Vector2(500f, 420f);
        public static readonly Vector2 OpenPlainCandidateCenter = new Vector2(1750f, 1550f);
        public static readonly Vector2 OpenPlainCandidateSize = new Vector2(620f, 480f);

        /// <summary>
        /// Sums the straight segment lengths; fewer than two points gives 0. Example: (0,0), (3,4),
        /// (3,10) gives 5 + 6 = 11.
        /// </summary>
        public static float PolylineLength(IList<Vector2> points)
        {
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Vector2.Distance(points[i - 1], points[i]);
            }

            return length;
        }

        /// <summary>
        /// Takes the minimum over all segments. With fewer than two points no segment is tested and
        /// float.MaxValue is returned, which drops out of any Min taken by a caller.
        /// </summary>
        public static float DistanceToPolyline(Vector2 point, IList<Vector2> points)
        {
            float best = float.MaxValue;
            for (int i = 1; i < points.Count; i++)
            {
                float d = DistanceToSegment(point, points[i - 1], points[i]);
                if (d < best)
                {
                    best = d;
                }
            }

            return best;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to 0..1, so the nearest point stays
        /// between the ends. A segment with squared length under 1e-4 (shorter than 0.01 m) is
        /// treated as the point a. Example: point (5,3) against (0,0)-(10,0) gives t 0.5 and
        /// distance 3; point (-4,3) clamps to a and gives distance 5.
        /// </summary>
        public static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lenSq = Vector2.Dot(ab, ab);
            if (lenSq < 1e-4f)
            {
                return Vector2.Distance(point, a);
            }

            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lenSq);
            return Vector2.Distance(point, a + ab * t);
        }

        /// <summary>
        /// Returns a piecewise linear z at x along a list sorted by increasing x. An x before the
        /// first point or past the last returns that end's y, and a null or empty list returns 0.
        /// Example with SouthShore: x 450 lies halfway from (0,350) to (900,250), so z is 300.
        /// </summary>
        public static float InterpShoreZ(IList<Vector2> pts, float x)
        {
            if (pts == null || pts.Count == 0)
            {
                return 0f;
            }

            if (x <= pts[0].x)
            {
                return pts[0].y;
            }

            for (int i = 1; i < pts.Count; i++)
            {
                // The first point whose x reaches the query picks the segment. If two points share
                // an x, InverseLerp over a zero span gives t 0, so the earlier y is used.
                if (x <= pts[i].x)
                {
                    float t = Mathf.InverseLerp(pts[i - 1].x, pts[i].x, x);
                    return Mathf.Lerp(pts[i - 1].y, pts[i].y, t);
                }
            }

            return pts[pts.Count - 1].y;
        }

        /// <summary>
        /// Works like InterpShoreZ with the axes swapped: the list must be sorted by increasing z
        /// (stored in y), and the result is x. Example with EastShore: z 2115 is halfway from
        /// (7460,2050) to (7380,2180), so x is 7420.
        /// </summary>
        public static float InterpShoreX(IList<Vector2> pts, float z)
        {
            if (pts == null || pts.Count == 0)
            {
                return 0f;
            }

            if (z <= pts[0].y)
            {
                return pts[0].x;
            }

            for (int i = 1; i < pts.Count; i++)
            {
                if (z <= pts[i].y)
                {
                    float t = Mathf.InverseLerp(pts[i - 1].y, pts[i].y, z);
                    return Mathf.Lerp(pts[i - 1].x, pts[i].x, t);
                }
            }

            return pts[pts.Count - 1].x;
        }

        /// <summary>
        /// Convenience overload that discards which route was nearest.
        /// </summary>
        public static float MinDistanceToRoutes(Vector2 point)
        {
            int routeIndex;
            return MinDistanceToRoutes(point, out routeIndex);
        }

        /// <summary>
        /// Tests all six routes and keeps the first smallest distance. On a tie the lower index
        /// wins, because only a strictly smaller distance replaces best. Index order is AB1, AB2,
        /// BC1, BC2, CD1, CD2 (0 to 5).
        /// </summary>
        public static float MinDistanceToRoutes(Vector2 point, out int routeIndex)
        {
            float[] distances =
            {
                DistanceToPolyline(point, RouteAB1),
                DistanceToPolyline(point, RouteAB2),
                DistanceToPolyline(point, RouteBC1),
                DistanceToPolyline(point, RouteBC2),
                DistanceToPolyline(point, RouteCD1),
                DistanceToPolyline(point, RouteCD2),
            };

            routeIndex = 0;
            float best = distances[0];
            for (int i = 1; i < distances.Length; i++)
            {
                if (distances[i] < best)
                {
                    best = distances[i];
                    routeIndex = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Finds where a ray from the city centre toward another point leaves the pad's
        /// axis-aligned rectangle; the corner radius is ignored. The scale to each edge pair is the
        /// half-extent over the direction's component, and the smaller scale wins. Example: city
        /// (900,2500), pad (420,340), toward (1350,3050) gives a direction of about (0.633,0.774),
        /// sx 331.7 and sz 219.6, so the gate is about (1039,2670) on the z edge.
        /// </summary>
        public static Vector2 GateOnPad(Vector2 city, Vector2 pad, Vector2 toward)
        {
            Vector2 d = (toward - city);
            // A target within 0.1 m of the centre gives no usable direction, so +x is used, which
            // yields the midpoint of the +x edge.
            if (d.sqrMagnitude < 0.01f)
            {
                d = Vector2.right;
            }

            d.Normalize();
            // Half-extents have a 1 m floor, so a zero-size pad still puts the gate just off the
            // centre.
            float hx = Mathf.Max(1f, pad.x * 0.5f);
            float hz = Mathf.Max(1f, pad.y * 0.5f);
            // A near-zero component means the ray never meets that edge pair, so a large sentinel
            // lets the other axis win.
            float sx = Mathf.Abs(d.x) < 0.0001f ? 99999f : hx / Mathf.Abs(d.x);
            float sz = Mathf.Abs(d.y) < 0.0001f ? 99999f : hz / Mathf.Abs(d.y);
            float s = Mathf.Min(sx, sz);
            return city + d * s;
        }

        /// <summary>
        /// Smallest distance from the point to the main river or to either tributary.
        /// </summary>
        public static float MinDistanceToRivers(Vector2 point)
        {
            return Mathf.Min(
                DistanceToPolyline(point, River),
                DistanceToPolyline(point, TributaryA),
                DistanceToPolyline(point, TributaryB));
        }

        /// <summary>
        /// Walks the segments, subtracting their lengths until the remaining distance falls inside
        /// one, then lerps within that segment. A negative distance clamps to 0 and returns the
        /// first point. A distance past the end is absorbed by the last segment, whose t clamps to
        /// 1, giving the last point. Example: (0,0), (10,0), (10,10) at 15 leaves 5 on the second
        /// segment, t 0.5, result (10,5).
        /// </summary>
        public static Vector2 SamplePolyline(IList<Vector2> points, float distanceAlong)
        {
            // A null or empty list yields the origin; a single point yields that point.
            if (points == null || points.Count == 0)
            {
                return Vector2.zero;
            }

            if (points.Count == 1)
            {
                return points[0];
            }

            float remaining = Mathf.Max(0f, distanceAlong);
            for (int i = 1; i < points.Count; i++)
            {
                float segment = Vector2.Distance(points[i - 1], points[i]);
                if (remaining <= segment || i == points.Count - 1)
                {
                    // A zero-length segment would divide by zero, so it returns the segment's
                    // start instead.
                    float t = segment < 1e-4f ? 0f : Mathf.Clamp01(remaining / segment);
                    return Vector2.Lerp(points[i - 1], points[i], t);
                }

                remaining -= segment;
            }

            return points[points.Count - 1];
        }

        /// <summary>
        /// Hermite smoothstep of value between the two edges, clamped to 0..1. Example: edges 0 and
        /// 120 at value 30 give t 0.25 and 0.0625 × 2.5 = 0.15625. Equal edges make InverseLerp
        /// return 0, so the result is 0.
        /// </summary>
        public static float SmoothRange01(float edge0, float edge1, float value)
        {
            float t = Mathf.Clamp01(Mathf.InverseLerp(edge0, edge1, value));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Signed distance in metres from (wx,wz) to a rounded rectangle with the given centre and
        /// full size: negative inside, 0 on the boundary, positive outside. Half-extents floor at
        /// 1, and the radius is clamped so that hx − r and hz − r stay at least 0.5. Example: pad
        /// 420×340 with radius 50 (hx 210, hz 170). A point 260 m east of the centre gives qx 100,
        /// qz −120 and distance 50; the centre itself gives −170, the distance to the nearer z
        /// edge.
        /// </summary>
        public static float RoundedRectSd(float wx, float wz, Vector2 center, Vector2 size, float cornerRadius)
        {
            float hx = Mathf.Max(1f, size.x * 0.5f);
            float hz = Mathf.Max(1f, size.y * 0.5f);
            float r = Mathf.Clamp(cornerRadius, 0f, Mathf.Min(hx, hz) - 0.5f);
            // q is the offset from the inner rectangle, shrunk by r on each side. Positive parts
            // give the Euclidean distance to that inner rectangle, and inside points add the
            // largest negative q.
            float qx = Mathf.Abs(wx - center.x) - (hx - r);
            float qz = Mathf.Abs(wz - center.y) - (hz - r);
            float ax = Mathf.Max(qx, 0f);
            float az = Mathf.Max(qz, 0f);
            return Mathf.Sqrt(ax * ax + az * az) + Mathf.Min(Mathf.Max(qx, qz), 0f) - r;
        }

        /// <summary>
        /// Weight is 1 on or inside the pad and fades by smoothstep to 0 at outerBlend metres
        /// beyond it, with the blend floored at 1 m. Example without warp: blend 120 at 60 m
        /// outside gives 1 − 0.5 = 0.5, and 120 m or more gives 0.
        /// </summary>
        public static float RoundedRectReservation(float wx, float wz, Vector2 center, Vector2 size, float cornerRadius, float outerBlend, bool warpOuter)
        {
            float sd = RoundedRectSd(wx, wz, center, size, cornerRadius);
            if (sd <= 0f)
            {
                return 1f;
            }

            // Warping shifts the outside distance by Perlin noise centred on 0.5 and scaled by
            // min(48, 0.38 × blend), which is 45.6 for a blend of 120, so the edge becomes
            // irregular. A warped distance below zero is floored at 0.001, which still gives a
            // weight of essentially 1.
            if (warpOuter)
            {
                float n = Mathf.PerlinNoise(wx * 0.0021f + 9.1f, wz * 0.0019f + 4.4f);
                sd += (n - 0.5f) * Mathf.Min(48f, outerBlend * 0.38f);
                sd = Mathf.Max(0.001f, sd);
            }

            return 1f - SmoothRange01(0f, Mathf.Max(1f, outerBlend), sd);
        }

        /// <summary>
        /// Union of the four warped city pads from the config, combined with max so that
        /// overlapping blends never exceed 1. A null config reserves nothing and returns 0.
        /// </summary>
        public static float CityReservation(float wx, float wz, WTMainlandBlockoutConfig config)
        {
            if (config == null)
            {
                return 0f;
            }

            float a = RoundedRectReservation(wx, wz, config.cityA, config.cityAPad, config.cityACornerRadius, config.cityABlend, true);
            float b = RoundedRectReservation(wx, wz, config.cityB, config.cityBPad, config.cityBCornerRadius, config.cityBBlend, true);
            float c = RoundedRectReservation(wx, wz, config.cityC, config.cityCPad, config.cityCCornerRadius, config.cityCBlend, true);
            float d = RoundedRectReservation(wx, wz, config.cityD, config.cityDPad, config.cityDCornerRadius, config.cityDBlend, true);
            return Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));
        }

        /// <summary>
        /// Binary test on the exact rounded pads, with no blend or noise: returns 1 on or inside
        /// any pad, else 0. The first matching pad skips the remaining tests, and a null config
        /// gives 0.
        /// </summary>
        public static float CityFloor(float wx, float wz, WTMainlandBlockoutConfig config)
        {
            if (config == null)
            {
                return 0f;
            }

            if (RoundedRectSd(wx, wz, config.cityA, config.cityAPad, config.cityACornerRadius) <= 0f) return 1f;
            if (RoundedRectSd(wx, wz, config.cityB, config.cityBPad, config.cityBCornerRadius) <= 0f) return 1f;
            if (RoundedRectSd(wx, wz, config.cityC, config.cityCPad, config.cityCCornerRadius) <= 0f) return 1f;
            if (RoundedRectSd(wx, wz, config.cityD, config.cityDPad, config.cityDCornerRadius) <= 0f) return 1f;
            return 0f;
        }

        /// <summary>
        /// Weight is 1 inside the ellipse whose full axes are given by size, and fades outside it.
        /// q is the normalised radius (1 on the boundary), and (q − 1) × the larger semi-axis
        /// approximates the distance, which overstates it along the shorter axis. Perlin noise
        /// shifts that estimate by (n − 0.5) × 70 m; a shifted estimate at or below 0 gives weight
        /// 1. Example: size 500×420, 300 m east of the centre: q is 1.2 and the estimate is 50 m
        /// before noise.
        /// </summary>
        public static float EllipseReservation(float wx, float wz, Vector2 center, Vector2 size, float blend)
        {
            float sx = Mathf.Max(1f, size.x * 0.5f);
            float sz = Mathf.Max(1f, size.y * 0.5f);
            float q = Mathf.Sqrt(((wx - center.x) / sx) * ((wx - center.x) / sx) + ((wz - center.y) / sz) * ((wz - center.y) / sz));
            if (q <= 1f)
            {
                return 1f;
            }

            float approx = (q - 1f) * Mathf.Max(sx, sz);
            float n = Mathf.PerlinNoise(wx * 0.0016f + 2.2f, wz * 0.0014f + 8.8f);
            approx += (n - 0.5f) * 70f;
            return 1f - SmoothRange01(0f, Mathf.Max(1f, blend), approx);
        }
    }

    // ------------------------------------------------------------------
    // Marker overlay
    // ------------------------------------------------------------------

    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class WTMainlandBlockoutOverlay : MonoBehaviour
    {
        /// <summary>
        /// Optional; when null, every toggle is treated as on.
        /// </summary>
        public WTMainlandBlockoutConfig config;
        /// <summary>
        /// Per-component master switch, checked before the config's drawMarkers.
        /// </summary>
        public bool drawGizmos = true;
        public WTMainlandBlockoutMarker[] markers;
        public WTMainlandBlockoutPolyline[] polylines;

        /// <summary>
        /// Draws in two passes, polylines first and then markers, filtering each entry separately;
        /// null entries are skipped.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!drawGizmos)
            {
                return;
            }

            // Without a config there is no drawMarkers switch to consult, so drawing continues.
            if (config != null && !config.drawMarkers)
            {
                return;
            }

            if (polylines != null)
            {
                for (int i = 0; i < polylines.Length; i++)
                {
                    WTMainlandBlockoutPolyline line = polylines[i];
                    if (line == null)
                    {
                        continue;
                    }

                    // A polyline counts as a route only when its id starts with ROUTE. Every other
                    // polyline, including one with an empty or null id, is gated by
                    // drawInfrastructureMarkers.
                    bool isRoute = !string.IsNullOrEmpty(line.id) && line.id.StartsWith("ROUTE");
                    if (isRoute && config != null && !config.drawRouteGizmos)
                    {
                        continue;
                    }

                    if (!isRoute && config != null && !config.drawInfrastructureMarkers)
                    {
                        continue;
                    }

                    DrawPolyline(line);
                }
            }

            if (markers != null)
            {
                for (int i = 0; i < markers.Length; i++)
                {
                    WTMainlandBlockoutMarker marker = markers[i];
                    if (!ShouldDraw(marker, config))
                    {
                        continue;
                    }

                    DrawMarker(marker);
                }
            }
        }

        /// <summary>
        /// Maps marker kinds onto the config's three group toggles. A null marker is never drawn, a
        /// missing config draws every marker, and any kind not listed reaches default and is drawn.
        /// </summary>
        private static bool ShouldDraw(WTMainlandBlockoutMarker marker, WTMainlandBlockoutConfig config)
        {
            if (marker == null)
            {
                return false;
            }

            if (config == null)
            {
                return true;
            }

            switch (marker.kind)
            {
                case WTMainlandMarkerKind.City:
                    return config.drawCityMarkers;
                case WTMainlandMarkerKind.MegaDungeon:
                case WTMainlandMarkerKind.Hunting:
                case WTMainlandMarkerKind.Poi:
                case WTMainlandMarkerKind.Pvp:
                case WTMainlandMarkerKind.Biome:
                    return config.drawPoiMarkers;
                case WTMainlandMarkerKind.Route:
                case WTMainlandMarkerKind.River:
                case WTMainlandMarkerKind.Crossing:
                case WTMainlandMarkerKind.Harbour:
                case WTMainlandMarkerKind.Cliff:
                case WTMainlandMarkerKind.Gate:
                case WTMainlandMarkerKind.Ford:
                    return config.drawInfrastructureMarkers;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Joins the points, which are world positions, in order with straight lines; fewer than
        /// two points draw nothing.
        /// </summary>
        private static void DrawPolyline(WTMainlandBlockoutPolyline line)
        {
            if (line == null || line.points == null || line.points.Length < 2)
            {
                return;
            }

            Gizmos.color = line.color;
            for (int i = 1; i < line.points.Length; i++)
            {
                Gizmos.DrawLine(line.points[i - 1], line.points[i]);
            }
        }

        /// <summary>
        /// Draws a fixed 18 m wire sphere at the position, plus an ellipse in the horizontal plane
        /// at the marker's height whose full width and depth come from size.x and size.y. A zero
        /// size collapses the ellipse to the centre.
        /// </summary>
        private static void DrawMarker(WTMainlandBlockoutMarker marker)
        {
            if (marker == null)
            {
                return;
            }

            Gizmos.color = marker.color;
            Vector3 p = marker.position;
            Gizmos.DrawWireSphere(p, 18f);

            Vector2 extents = marker.size;
            DrawWireEllipse(p, extents.x * 0.5f, extents.y * 0.5f);
        }

        private static void DrawWireEllipse(Vector3 center, float radiusX, float radiusZ)
        {
            // 32 chords approximate the ellipse; the loop runs through i = segments so that the
            // last point returns to the start at angle 2π and closes the shape.
            const int segments = 32;
            Vector3 prev = center + new Vector3(radiusX, 0f, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                Vector3 next = center + new Vector3(Mathf.Cos(a) * radiusX, 0f, Mathf.Sin(a) * radiusZ);
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }
    }

    /// <summary>
    /// One overlay marker: kind selects which toggle gates it, size is its full x and z extent, and
    /// color tints both the sphere and the ellipse.
    /// </summary>
    [Serializable]
    public sealed class WTMainlandBlockoutMarker
    {
        public string label;
        public WTMainlandMarkerKind kind;
        public Vector3 position;
        public Vector2 size;
        public Color color;
    }

    /// <summary>
    /// A drawn polyline: id decides between the route toggle and the infrastructure toggle, and
    /// points are world-space vertices.
    /// </summary>
    [Serializable]
    public sealed class WTMainlandBlockoutPolyline
    {
        public string id;
        public Color color;
        public Vector3[] points;
    }
}
