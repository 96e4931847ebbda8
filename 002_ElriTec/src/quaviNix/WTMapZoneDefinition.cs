using UnityEngine;

namespace quaviNix
{
    public readonly struct WTMapZoneDefinition
    {
        public readonly string id; public readonly string displayName; public readonly string textureResourcePath; public readonly Bounds worldBounds;
        public readonly int minLevel; public readonly int maxLevel;
        public WTMapZoneDefinition(string id, string displayName, string textureResourcePath, Bounds worldBounds, int minLevel = 0, int maxLevel = 0)
        {
            this.id = id; this.displayName = displayName; this.textureResourcePath = textureResourcePath; this.worldBounds = worldBounds; this.minLevel = minLevel; this.maxLevel = maxLevel;
        }
        /// <summary>
        /// Default 0/0 means no range. 5..5 counts as a range; 0..10 and 8..5 do not.
        /// </summary>
        public bool HasLevelRange { get { return minLevel > 0 && maxLevel >= minLevel; } }
        // Height is ignored: a position is in the zone when its x and z lie within the bounds, edges included.
        public bool ContainsXZ(Vector3 p) { return p.x >= worldBounds.min.x && p.x <= worldBounds.max.x && p.z >= worldBounds.min.z && p.z <= worldBounds.max.z; }
    }
}
