using UnityEngine;

namespace quaviNix
{
    public static partial class WTMapNavigation
    {
        /// <summary>
        /// The zone's ground rectangle in overview UV, e.g. City A (x 0..1500, z 0..1500 in the
        /// 0..3000 by -1500..1500 world) is (0, 0.5) to (0.5, 1).
        /// </summary>
        public static Rect GetZoneNormalizedRect(WTMapZoneDefinition zone)
        {
            TryWorldToUv(zone.worldBounds.min, alphaWorldBounds, true, out Vector2 min);
            TryWorldToUv(zone.worldBounds.max, alphaWorldBounds, true, out Vector2 max);
            return new Rect(min, max - min);
        }
    }
}
