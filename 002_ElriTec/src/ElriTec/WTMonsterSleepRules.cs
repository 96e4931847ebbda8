/*
 * Sleep decisions with hysteresis. A monster may enter sleep only while healthy, untargeted,
 * unthreatened, not returning home, and idle or moving.
 */
namespace ElriTec
{
    public static class WTMonsterSleepRules
    {
        public static bool WantsSleep(bool currentlySleeping, float nearestDistanceSquared, float wakeDistance, float sleepDistance)
        {
            float wakeSquared = wakeDistance * wakeDistance, sleepSquared = sleepDistance * sleepDistance;
            // For example, with wake 120 and sleep 180, at distance 150 a sleeper stays asleep and
            // an awake monster stays awake.
            return currentlySleeping ? nearestDistanceSquared > wakeSquared : nearestDistanceSquared > sleepSquared;
        }

        public static bool MayEnterSleep(string state, bool hasTarget, bool hasThreat, bool returningHome, int health)
        {
            if (health <= 0 || hasTarget || hasThreat || returningHome) return false;
            return state == "IDLE" || state == "MOVING";
        }
    }
}
