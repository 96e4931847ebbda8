/*
 * Tunable sleep distances and check interval. Clamp keeps wake at least 1, sleep at least 1 beyond
 * wake, and the interval at least 0.25 seconds.
 */
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(fileName = "WTMonsterSleepSettings", menuName = "Wandering Tales/Monster Sleep Settings")]
    public sealed class WTMonsterSleepSettings : ScriptableObject
    {
        [Min(1f)] public float wakeDistance = 120f;
        [Min(1f)] public float sleepDistance = 180f;
        [Min(.25f)] public float checkIntervalSeconds = 3f;
        public void Clamp()
        {
            wakeDistance = Mathf.Max(1f, wakeDistance);
            // For example, wake 120 and sleep 100 become sleep 121, keeping the hysteresis gap
            // positive.
            sleepDistance = Mathf.Max(wakeDistance + 1f, sleepDistance);
            checkIntervalSeconds = Mathf.Max(.25f, checkIntervalSeconds);
        }
    }
}
