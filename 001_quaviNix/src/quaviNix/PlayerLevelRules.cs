using UnityEngine;

namespace quaviNix
{
    public static class PlayerLevelRules
    {
        // The player level cap, the same 60 that Player applies to level.max.
        public const int MaxLevel = 60;

        // Saved levels outside 1..60 (old caps, edited rows) load as the nearest valid level.
        public static int Clamp(int level)
        {
            return Mathf.Clamp(level, 1, MaxLevel);
        }
    }
}
