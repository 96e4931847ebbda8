/*
 * Draws editor gizmos for world planning. The WTWorldPlanningGizmos component on a parent object
 * walks its descendants on each gizmo pass and asks every WTPlanningMarker and WTPlanningRoute to
 * draw, passing itself so they read radii, colours and sample counts from it. Markers draw a
 * sphere and a vertical line. Routes sample a Catmull-Rom curve through their child transforms and
 * draw it as lines, with spheres at the control points. SampleTerrainY gives the terrain height at
 * a world x and z.
 */
using System;
using UnityEngine;

namespace ElriTec.World
{
    /// <summary>
    /// Draws the planning markers and routes beneath this object as gizmos.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class WTWorldPlanningGizmos : MonoBehaviour
    {
        /// <summary>
        /// Open and Long have their own colours; every other kind uses shortColor.
        /// </summary>
        public Color ColorFor(WTPlanningRouteKind kind)
        {
            switch (kind)
            {
                case WTPlanningRouteKind.Open: return openColor;
                case WTPlanningRouteKind.Long: return longColor;
                default: return shortColor;
            }
        }

        public float markerRadius = 70f;
        public float dungeonRadius = 85f;
        public float pointRadius = 18f;
        public int curveSamples = 14;
        public bool stickToTerrain = true;
        public Color cityColor = new Color(1f, 0.92f, 0.2f, 1f);
        public Color dungeonColor = new Color(0.82f, 0.28f, 1f, 1f);
        public Color shortColor = new Color(1f, 0.82f, 0.12f, 1f);
        public Color openColor = new Color(0.15f, 0.72f, 1f, 1f);
        public Color longColor = new Color(1f, 0.32f, 0.16f, 1f);

        /// <summary>
        /// Checks active terrains in order and uses the first whose XZ rectangle, edges included,
        /// contains the point. SampleHeight is relative to the terrain, so origin.y is added: a
        /// terrain at y 10 sampling 25 gives 35. With no terrains, or none covering the point,
        /// fallback is returned.
        /// </summary>
        public static float SampleTerrainY(float x, float z, float fallback = 80f)
        {
            Terrain[] terrains = Terrain.activeTerrains;
            if (terrains == null) return fallback;
            Vector3 position = new Vector3(x, 0f, z);
            for (int i = 0; i < terrains.Length; ++i)
            {
                Terrain terrain = terrains[i];
                if (terrain == null || terrain.terrainData == null) continue;
                Vector3 origin = terrain.GetPosition();
                Vector3 size = terrain.terrainData.size;
                if (x < origin.x || x > origin.x + size.x ||
                    z < origin.z || z > origin.z + size.z) continue;
                return origin.y + terrain.SampleHeight(position);
            }
            return fallback;
        }

        /// <summary>
        /// Unity calls OnDrawGizmos on every pass and OnDrawGizmosSelected as well when the object
        /// is selected, so a selected planner draws twice, the second time with emphasis.
        /// </summary>
        void OnDrawGizmos() { DrawAll(false); }
        void OnDrawGizmosSelected() { DrawAll(true); }

        public void DrawAll(bool selected)
        {
            // Includes inactive children.
            WTPlanningMarker[] markers = GetComponentsInChildren<WTPlanningMarker>(true);
            for (int i = 0; i < markers.Length; ++i)
                if (markers[i] != null) markers[i].DrawGizmo(this, selected);
            WTPlanningRoute[] routes = GetComponentsInChildren<WTPlanningRoute>(true);
            for (int i = 0; i < routes.Length; ++i)
                if (routes[i] != null) routes[i].DrawGizmo(this, selected);
        }
    }

    [ExecuteAlways]
    public sealed class WTPlanningMarker : MonoBehaviour
    {
        public string title = "CITY";
        public bool megaDungeon;
        /// <summary>
        /// The sphere's centre is raised by its radius so its bottom touches the marker. For a city
        /// with radius 70, the centre sits 70 up, the line reaches 168, and when selected a wire
        /// sphere of radius 80.5 is added.
        /// </summary>
        public void DrawGizmo(WTWorldPlanningGizmos owner, bool selected)
        {
            Vector3 position = transform.position;
            float radius = megaDungeon ? owner.dungeonRadius : owner.markerRadius;
            Gizmos.color = megaDungeon ? owner.dungeonColor : owner.cityColor;
            Gizmos.DrawSphere(position + Vector3.up * radius, radius);
            Gizmos.DrawLine(position, position + Vector3.up * (radius * 2.4f));
            if (selected) Gizmos.DrawWireSphere(position + Vector3.up * radius, radius * 1.15f);
        }
    }

    [ExecuteAlways]
    public sealed class WTPlanningRoute : MonoBehaviour
    {
        public WTPlanningRouteKind kind;

        public Color DrawColor(WTWorldPlanningGizmos owner)
        {
            if (owner == null) return Color.white;
            return owner.ColorFor(kind);
        }

        /// <summary>
        /// Control points are the direct children in sibling order, so reordering them in the
        /// hierarchy reorders the route.
        /// </summary>
        public Transform[] ControlPoints()
        {
            int count = transform.childCount;
            Transform[] points = new Transform[count];
            for (int i = 0; i < count; ++i) points[i] = transform.GetChild(i);
            return points;
        }

        // Catmull-Rom through the child points. Two children give a straight
        // route; tangents are clamped at both ends.
        public Vector3[] SampledPath(int samplesPerSegment)
        {
            Transform[] points = ControlPoints();
            if (points.Length == 0) return Array.Empty<Vector3>();
            if (points.Length == 1) return new[] { points[0].position };
            if (points.Length == 2) return new[] { points[0].position, points[1].position };

            int segments = points.Length - 1;
            int stepsPerSegment = Mathf.Max(2, samplesPerSegment);
            Vector3[] sampled = new Vector3[segments * (stepsPerSegment - 1) + 1];
            int count = 0;
            for (int segment = 0; segment < segments; ++segment)
            {
                // At either end, the missing neighbour is replaced by the end point itself.
                Vector3 p0 = points[Mathf.Max(segment - 1, 0)].position;
                Vector3 p1 = points[segment].position;
                Vector3 p2 = points[segment + 1].position;
                Vector3 p3 = points[Mathf.Min(segment + 2, points.Length - 1)].position;
                for (int step = segment == 0 ? 0 : 1; step < stepsPerSegment; ++step)
                {
                    float t = step / (float)(stepsPerSegment - 1);
                    sampled[count++] = CatmullRom(p0, p1, p2, p3, t);
                }
            }
            if (count != sampled.Length)
            {
                Vector3[] trimmed = new Vector3[count];
                Array.Copy(sampled, trimmed, count);
                return trimmed;
            }
            return sampled;
        }

        /// <summary>
        /// Sums straight distances between samples, giving the length of the drawn polyline in
        /// world units; fewer than two points give 0.
        /// </summary>
        public float LengthMeters(int samplesPerSegment)
        {
            Vector3[] sampled = SampledPath(samplesPerSegment);
            float length = 0f;
            for (int i = 1; i < sampled.Length; ++i)
                length += Vector3.Distance(sampled[i - 1], sampled[i]);
            return length;
        }

        public void DrawGizmo(WTWorldPlanningGizmos owner, bool selected)
        {
            // Without an owner, the route falls back to 14 samples, a point radius of 18 and
            // white.
            int samples = owner != null ? owner.curveSamples : 14;
            float pointRadius = owner != null ? owner.pointRadius : 18f;
            Color color = DrawColor(owner);
            Vector3[] sampled = SampledPath(samples);
            Gizmos.color = color;
            for (int i = 1; i < sampled.Length; ++i) Gizmos.DrawLine(sampled[i - 1], sampled[i]);
            Transform[] points = ControlPoints();
            for (int i = 0; i < points.Length; ++i)
            {
                if (points[i] == null) continue;
                // Control points are drawn at full radius when selected and at 70% otherwise.
                Gizmos.DrawSphere(points[i].position, selected ? pointRadius : pointRadius * 0.7f);
            }
            if (sampled.Length >= 2)
            {
                float km = LengthMeters(samples) / 1000f;
                _ = sampled[sampled.Length / 2] + Vector3.up * 40f;
                _ = km;
            }
        }

        /// <summary>
        /// Uniform Catmull-Rom: t = 0 returns p1 and t = 1 returns p2, so the curve passes through
        /// every control point.
        /// </summary>
        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * ((2f * p1) +
                (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
    }
}
