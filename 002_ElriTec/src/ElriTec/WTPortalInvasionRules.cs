/*
 * Stateless rules for invasion waves, giant-finale eligibility, ground-plane visibility, selection
 * from a random value the caller supplies, and checks for cleared and expired states. Because
 * randomness comes in as a unit value, the same inputs always give the same result.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Pure gameplay rules for visible Wing of Teleportation invasions. Server
    /// orchestration applies the results to the deterministic Entity/EntityLevel API.
    /// </summary>
    public static class WTPortalInvasionRules
    {
        public const int GiantLevelCap = 18;

        /// <summary>
        /// There is always at least one champion wave, and a giant adds one more at the end, so 0
        /// champion waves with a giant gives 2.
        /// </summary>
        public static int TotalWaves(int championWaves, bool includeGiant)
        {
            return Mathf.Max(1, championWaves) + (includeGiant ? 1 : 0);
        }

        public static bool IsGiantWave(int currentWave, int championWaves, bool includeGiant)
        {
            // The giant wave, when included, is always the last one.
            return includeGiant && currentWave == TotalWaves(championWaves, includeGiant);
        }

        public static int MonstersInWave(int currentWave, int championWaves,
            int firstWaveCount, int extraPerWave, bool includeGiant)
        {
            // Waves outside 1 to the total return 0, and the giant wave returns 1.
            if (currentWave < 1 || currentWave > TotalWaves(championWaves, includeGiant))
                return 0;
            if (IsGiantWave(currentWave, championWaves, includeGiant))
                return 1;

            int safeFirst = Mathf.Max(1, firstWaveCount);
            int safeExtra = Mathf.Max(0, extraPerWave);
            // For example, a first wave of 5 with 3 extra per wave gives 14 monsters on wave 4.
            // Any result is kept between 1 and 40.
            return Mathf.Clamp(safeFirst + (currentWave - 1) * safeExtra, 1, 40);
        }

        public static bool CanUseGiantFinale(int monsterContentLevel,
            int giantLevel, bool hasGiantPrefab, int giantMinimumLevel)
        {
            // The prefab must exist, and both the content level and the giant level must reach the
            // minimum.
            return hasGiantPrefab &&
                monsterContentLevel >= giantMinimumLevel &&
                giantLevel >= giantMinimumLevel;
        }

        /// <summary>
        /// Giant level never exceeds GiantLevelCap.
        /// </summary>
        public static int CapGiantLevel(int giantLevel)
        {
            return Mathf.Min(giantLevel, GiantLevelCap);
        }

        public static bool IsObservedFrom(Vector3 identityPosition,
            Vector3 observerPosition, float visRange)
        {
            // Height is ignored, and squared distances are compared, so no square root is needed.
            float dx = identityPosition.x - observerPosition.x;
            float dz = identityPosition.z - observerPosition.z;
            return (dx * dx + dz * dz) <= visRange * visRange;
        }

        public static int SelectCandidateIndex(int candidateCount, float unitValue)
        {
            if (candidateCount <= 0) return -1;
            float safeUnit = Mathf.Clamp01(unitValue);
            // For example, 4 candidates with 0.6 gives floor(2.4) = 2. A value of 1.0 would give
            // 4, which is clamped to index 3.
            return Mathf.Min(candidateCount - 1, Mathf.FloorToInt(safeUnit * candidateCount));
        }

        public static float RandomizedSeconds(float minimum, float maximum, float unitValue)
        {
            // Reversed bounds are swapped and negative values are raised to 0. So (30, 10, 0.5)
            // gives 20, and (-5, 10, u) lerps between 0 and 10.
            float safeMinimum = Mathf.Max(0f, Mathf.Min(minimum, maximum));
            float safeMaximum = Mathf.Max(safeMinimum, Mathf.Max(minimum, maximum));
            return Mathf.Lerp(safeMinimum, safeMaximum, Mathf.Clamp01(unitValue));
        }

        public static bool Cleared(int waitingToSpawn, int liveMonsters)
        {
            // Both counts must be zero, so monsters still queued keep the event open.
            return waitingToSpawn == 0 && liveMonsters == 0;
        }

        public static bool Expired(double now, double expirationAt)
        {
            // The deadline is inclusive, so a time equal to it counts as expired.
            return now >= expirationAt;
        }
    }
}
