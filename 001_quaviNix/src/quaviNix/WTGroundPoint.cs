/*
 * Turns screen and world positions into points on usable ground and checks them against range
 * limits. Mouse rays and downward probes share one static hit buffer and a layer mask that is
 * built once. That mask leaves out character and presentation layers. Each cast keeps the nearest
 * hit that faces upward enough and does not belong to an entity. TryValidatePlacement runs, in
 * order, a sanity check on the requested point, a ground probe and a horizontal range test.
 */
using UnityEngine;

namespace quaviNix {
    /// <summary>
    /// Shared ground conversion and validation.
    /// </summary>
    public static class WTGroundPoint {
        public const float SurfaceOffset = 0.05f;
        public const float DefaultProbeHeight = 3f;
        public const float DefaultProbeDistance = 10f;
        public const float MaxCoordinate = 100000f;
        /// <summary>
        /// This tolerance is added to every range test, so a range of 5 accepts distances up to
        /// 5.25.
        /// </summary>
        public const float RangeEpsilon = 0.25f;
        /// <summary>
        /// A hit whose normal has a y below 0.35 counts as too steep to stand on. That is roughly
        /// any slope past 70 degrees from horizontal.
        /// </summary>
        public const float MinGroundNormalY = 0.35f;

        const int HitBufferSize = 16;
        /// <summary>
        /// Every cast writes into this shared buffer, so results must be read before the next cast.
        /// Only 16 hits are kept per cast.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[HitBufferSize];
        /// <summary>
        /// int.MinValue marks the mask as not yet built, and the getter builds it on first access.
        /// </summary>
        static int groundMask = int.MinValue;

        public static int GroundMask {
            get {
                if (groundMask == int.MinValue) {
                    int dynamicOrPresentationMask = LayerMask.GetMask(
                        "Player",
                        "Monster",
                        "Npc",
                        "Pet",
                        "UI",
                        "Water",
                        "Indicator",
                        "MinimapMarker",
                        "TextOverlay");
                    // Inverting the union gives a mask of every layer except the listed ones and
                    // Ignore Raycast.
                    groundMask = ~(dynamicOrPresentationMask | Physics.IgnoreRaycastLayer);
                }
                return groundMask;
            }
        }

        public static bool IsFinite(Vector3 value) {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        public static bool IsSaneWorldPoint(Vector3 value) {
            return IsFinite(value) &&
                   Mathf.Abs(value.x) <= MaxCoordinate &&
                   Mathf.Abs(value.y) <= MaxCoordinate &&
                   Mathf.Abs(value.z) <= MaxCoordinate;
        }

        /// <summary>
        /// Height is dropped before measuring, so (0,0,0) to (3,10,4) gives 5.
        /// </summary>
        public static float HorizontalDistance(Vector3 a, Vector3 b) {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        public static bool IsWithinHorizontalRange(Vector3 from, Vector3 to, float range) {
            // A negative range is treated as 0, so only the 0.25 tolerance remains.
            return HorizontalDistance(from, to) <= Mathf.Max(0f, range) + RangeEpsilon;
        }

        public static bool TryRaycastMouse(Camera camera, Vector3 screenPosition, Entity ignoreOwner, out RaycastHit hit) {
            hit = default;
            if (camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screenPosition);
            // Mouse picks reach 250 units from the camera.
            int hitCount = Physics.RaycastNonAlloc(ray, hits, 250f, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hitCount; ++i) {
                RaycastHit candidate = hits[i];
                // The hits are not assumed to be sorted. The loop tracks the nearest valid one and
                // skips farther candidates before doing the costlier validation.
                if (candidate.distance >= best) continue;
                if (!IsValidGroundHit(candidate, ignoreOwner)) continue;
                best = candidate.distance;
                hit = candidate;
                found = true;
            }
            return found;
        }

        public static bool TryResolveGround(Vector3 requested, Entity ignoreOwner, out Vector3 grounded) {
            grounded = requested;
            if (!IsSaneWorldPoint(requested)) return false;
            // The first probe starts 3 units above the point and reaches 7 below it. The fallback
            // starts 8 above and reaches 8 below. If both fail, grounded holds the fallback
            // origin, so callers must check the return value.
            if (TryRayDown(requested + Vector3.up * DefaultProbeHeight, DefaultProbeDistance, ignoreOwner, out grounded)) return true;
            return TryRayDown(requested + Vector3.up * 8f, 16f, ignoreOwner, out grounded);
        }

        public static bool TryValidatePlacement(Player player, Vector3 requested, float maxRange, out Vector3 grounded) {
            grounded = default;
            // Placement is refused outright for a missing player, a dead player or an
            // out-of-bounds point.
            if (player == null || player.health == null || player.health.current <= 0 || !IsSaneWorldPoint(requested)) return false;
            if (!TryResolveGround(requested, player, out grounded)) return false;
            // Range is checked against the grounded point, not the requested one.
            return IsWithinHorizontalRange(player.transform.position, grounded, maxRange);
        }

        static bool TryRayDown(Vector3 origin, float distance, Entity ignoreOwner, out Vector3 grounded) {
            grounded = origin;
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, hits, distance, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hitCount; ++i) {
                RaycastHit candidate = hits[i];
                if (candidate.distance >= best) continue;
                if (!IsValidGroundHit(candidate, ignoreOwner)) continue;
                best = candidate.distance;
                grounded = candidate.point;
                found = true;
            }
            return found;
        }

        static bool IsValidGroundHit(RaycastHit hit, Entity ignoreOwner) {
            if (hit.collider == null) return false;
            if (hit.normal.y < MinGroundNormalY) return false;
            // Colliders under the owner are skipped first. The next line then rejects colliders
            // under any Entity, so only non-entity geometry counts as ground.
            if (ignoreOwner != null && hit.collider.transform.IsChildOf(ignoreOwner.transform)) return false;
            return hit.collider.GetComponentInParent<Entity>() == null;
        }
    }
}
