/*
 * Decides whether a world position may host a monster spawn. The position must lie outside every
 * active zone registered for its scene, and on an active terrain of that scene within the slope
 * and height limits. Zones register by scene handle when enabled and leave when disabled, and
 * IsValidSpawnPoint prunes stale entries while it scans. Each zone tests the point in its own
 * local XZ plane, as a rectangle, an ellipse or a corridor of segments widened by half the
 * corridor width. The terrain list is cached and cleared on every scene load or unload.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    /// <summary>
    /// Protected area in the outward wild/story world.
    /// Ellipses and rectangles are local to this transform; corridors are a rounded-cap road.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMonsterNoSpawnZone : MonoBehaviour
    {
        public string label = "No Spawn Zone";
        public WTMonsterNoSpawnShape shape;
        /// <summary>
        /// Full width and depth in local units. The shape tests use half of each, never below 0.05.
        /// </summary>
        [Min(0.1f)] public Vector2 size = new Vector2(20f, 20f);
        /// <summary>
        /// Full corridor width. Points within half of it, at least 0.1, of any segment count as
        /// inside.
        /// </summary>
        [Min(0.1f)] public float corridorWidth = 16f;
        /// <summary>
        /// Local XZ polyline. Fewer than two points make the corridor contain nothing.
        /// </summary>
        public List<Vector2> corridorPoints = new List<Vector2>();
        [HideInInspector] public string coverageAuthoringId;

        void OnEnable() { Register(this); }
        void OnDisable() { Unregister(this); }

        /// <summary>
        /// Keyed by Scene.handle, so a query touches only the zones of one loaded scene.
        /// </summary>
        static readonly Dictionary<int, List<WTMonsterNoSpawnZone>> ZonesByScene =
            new Dictionary<int, List<WTMonsterNoSpawnZone>>();
        /// <summary>
        /// Filled lazily from Terrain.activeTerrains on first use after each reset.
        /// </summary>
        static Terrain[] cachedTerrains;

        static WTMonsterNoSpawnZone()
        {
            // Either scene event drops the cache, so terrains that arrive or leave with scenes are
            // picked up.
            SceneManager.sceneLoaded += (_, __) => cachedTerrains = null;
            SceneManager.sceneUnloaded += _ => cachedTerrains = null;
        }

        static void Register(WTMonsterNoSpawnZone zone)
        {
            // A zone on an object outside a valid scene is never registered and never blocks
            // spawns.
            if (zone == null || !zone.gameObject.scene.IsValid()) return;
            int key = zone.gameObject.scene.handle;
            List<WTMonsterNoSpawnZone> list;
            if (!ZonesByScene.TryGetValue(key, out list))
            {
                list = new List<WTMonsterNoSpawnZone>();
                ZonesByScene.Add(key, list);
            }
            if (!list.Contains(zone)) list.Add(zone);
        }

        static void Unregister(WTMonsterNoSpawnZone zone)
        {
            List<WTMonsterNoSpawnZone> list;
            if (zone == null || !ZonesByScene.TryGetValue(zone.gameObject.scene.handle, out list)) return;
            list.Remove(zone);
            // Empty lists are dropped so the dictionary keeps no handles without zones.
            if (list.Count == 0) ZonesByScene.Remove(zone.gameObject.scene.handle);
        }

        public static bool IsValidSpawnPoint(
            Scene scene, Vector3 worldPosition, float maximumSlopeDegrees, float maximumHeightDifference)
        {
            // Touch only zones registered for this scene, then apply the
            // terrain rules.
            if (!scene.IsValid()) return false;

            List<WTMonsterNoSpawnZone> list;
            if (ZonesByScene.TryGetValue(scene.handle, out list))
            {
                // Backward loop so that removing destroyed or inactive zones keeps the indices
                // valid. A re-enabled zone registers again through OnEnable.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    WTMonsterNoSpawnZone zone = list[i];
                    if (zone == null || !zone.isActiveAndEnabled) { list.RemoveAt(i); continue; }
                    // Any containing zone rejects the point at once, and the terrain check is
                    // skipped.
                    if (zone.gameObject.scene == scene && zone.Contains(worldPosition)) return false;
                }

                if (list.Count == 0) ZonesByScene.Remove(scene.handle);
            }

            // Passing every zone is not enough. The point must also sit on suitable terrain.
            return IsOnSuitableTerrain(scene, worldPosition, maximumSlopeDegrees, maximumHeightDifference);
        }

        public bool Contains(Vector3 worldPosition)
        {
            // Only local x and z are used, so a zone extends without limit up and down, and
            // follows the transform's rotation and scale.
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            return ContainsLocalPoint(shape, new Vector2(local.x, local.z), size, corridorWidth, corridorPoints);
        }

        public static bool ContainsLocalPoint(
            WTMonsterNoSpawnShape zoneShape, Vector2 point, Vector2 zoneSize, float width, IList<Vector2> linePoints)
        {
            // Abs makes negative sizes behave like positive ones.
            float halfWidth = Mathf.Max(0.05f, Mathf.Abs(zoneSize.x) * .5f);
            float halfHeight = Mathf.Max(0.05f, Mathf.Abs(zoneSize.y) * .5f);
            switch (zoneShape)
            {
                case WTMonsterNoSpawnShape.Ellipse:
                    // For example, size 20 by 10 and point (6,3) give nx 0.6 and nz 0.6, a sum of
                    // 0.72, so the point is inside.
                    float nx = point.x / halfWidth, nz = point.y / halfHeight;
                    return nx * nx + nz * nz <= 1f;
                case WTMonsterNoSpawnShape.RoadCorridor:
                {
                    if (linePoints == null || linePoints.Count < 2) return false;
                    float halfPathWidth = Mathf.Max(0.1f, width * .5f);
                    float thresholdSquared = halfPathWidth * halfPathWidth;
                    // Each consecutive pair of points is a segment. Measuring to segments with
                    // clamped ends gives the rounded caps.
                    for (int i = 1; i < linePoints.Count; i++)
                    {
                        if (DistanceToSegmentSquared(point, linePoints[i - 1], linePoints[i]) <= thresholdSquared)
                            return true;
                    }
                    return false;
                }
                // Rectangle and any other shape value land here. The edge counts as inside.
                default: return Mathf.Abs(point.x) <= halfWidth && Mathf.Abs(point.y) <= halfHeight;
            }
        }

        static float DistanceToSegmentSquared(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 delta = end - start;
            float lengthSquared = delta.sqrMagnitude;
            // A zero-length segment reduces to the distance to its start point.
            if (lengthSquared <= Mathf.Epsilon) return (point - start).sqrMagnitude;
            // Projects the point onto the segment and clamps to its ends. For example, segment
            // (0,0)-(10,0) and point (12,3) clamp to t 1, giving a squared distance of 4+9 = 13.
            float time = Mathf.Clamp01(Vector2.Dot(point - start, delta) / lengthSquared);
            return (point - (start + delta * time)).sqrMagnitude;
        }

        static bool IsOnSuitableTerrain(
            Scene scene, Vector3 position, float maxSlope, float maxHeightDifference)
        {
            if (cachedTerrains == null) cachedTerrains = Terrain.activeTerrains;
            for (int i = 0; i < cachedTerrains.Length; i++)
            {
                Terrain terrain = cachedTerrains[i];
                if (terrain == null || !terrain.isActiveAndEnabled ||
                    terrain.gameObject.scene != scene || terrain.terrainData == null) continue;

                Vector3 local = terrain.transform.InverseTransformPoint(position);
                Vector3 size = terrain.terrainData.size;
                // Terrains that do not cover the position in local XZ are skipped. The first
                // covering terrain alone decides the result.
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;

                float normalizedX = Mathf.Clamp01(local.x / Mathf.Max(.001f, size.x));
                float normalizedZ = Mathf.Clamp01(local.z / Mathf.Max(.001f, size.z));
                // The normal is rotated into world space before the angle to up is taken, giving
                // the slope in degrees.
                Vector3 normal = terrain.transform.TransformDirection(
                    terrain.terrainData.GetInterpolatedNormal(normalizedX, normalizedZ)).normalized;
                float slope = Vector3.Angle(Vector3.up, normal);
                // SampleHeight is relative to the terrain's position, so adding the terrain's y
                // gives the world height.
                float terrainHeight = terrain.SampleHeight(position) + terrain.transform.position.y;
                // Negative limits count as 0, which allows only flat ground and points exactly on
                // the surface.
                return slope <= Mathf.Max(0f, maxSlope) &&
                       Mathf.Abs(position.y - terrainHeight) <= Mathf.Max(0f, maxHeightDifference);
            }
            // A position over no matching terrain is rejected.
            return false;
        }
    }
}
