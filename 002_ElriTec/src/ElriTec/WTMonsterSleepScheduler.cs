/*
 * On the server, at each check interval, finds every registered monster's squared distance to the
 * nearest living online player and passes it, with the settings, to that monster's ApplyProximity.
 * Monsters register into a static list shared by all schedulers, and destroyed ones are pruned
 * during the check. Settings are clamped each frame before the timer test.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Single authority for eligible monsters' sleep. It periodically measures
    /// the distance from each registered monster to the nearest living player.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMonsterSleepScheduler : MonoBehaviour
    {
        public WTMonsterSleepSettings settings;

        /// <summary>
        /// Static, so monsters can register whether or not a scheduler exists yet.
        /// </summary>
        static readonly List<WTOverworldMonsterSleep> monsters = new List<WTOverworldMonsterSleep>(1024);
        static readonly List<Vector3> playerPositions = new List<Vector3>(32);
        double nextCheckAt;

        public static int RegisteredCount { get { return monsters.Count; } }
        public static void Register(WTOverworldMonsterSleep monster)
        { if (monster != null && !monsters.Contains(monster)) monsters.Add(monster); }
        public static void Unregister(WTOverworldMonsterSleep monster)
        { monsters.Remove(monster); }

        void Update()
        {
            if (!NetworkServer.active || settings == null) return;
            // Clamping every frame keeps inspector edits within valid ranges before they are used.
            settings.Clamp();
            if (NetworkTime.time < nextCheckAt) return;
            nextCheckAt = NetworkTime.time + settings.checkIntervalSeconds;
            RunCheck();
        }

        /// <summary>
        /// Public, so a check can also run outside the timer. Unlike Update, it does not test
        /// NetworkServer.active.
        /// </summary>
        public void RunCheck()
        {
            if (settings == null) return;
            playerPositions.Clear();
            foreach (KeyValuePair<string, Player> pair in Player.onlinePlayers)
            {
                Player player = pair.Value;
                // Players at zero health are left out, so they keep no monster awake.
                if (player != null && player.health != null && player.health.current > 0)
                    playerPositions.Add(player.transform.position);
            }

            // With no living player nearby, a monster gets this value, which lies just past the
            // sleep distance. For example, 180 gives 32401.
            float maximumSquared = settings.sleepDistance * settings.sleepDistance + 1f;
            for (int i = monsters.Count - 1; i >= 0; i--)
            {
                WTOverworldMonsterSleep monster = monsters[i];
                if (monster == null) { monsters.RemoveAt(i); continue; }
                Vector3 position = monster.transform.position;
                float nearestSquared = maximumSquared;
                for (int playerIndex = 0; playerIndex < playerPositions.Count; playerIndex++)
                {
                    float distanceSquared = (playerPositions[playerIndex] - position).sqrMagnitude;
                    // Keeps only the nearest player. Players beyond the default value do not
                    // change it.
                    if (distanceSquared < nearestSquared) nearestSquared = distanceSquared;
                }
                monster.ApplyProximity(nearestSquared, settings);
            }
        }
    }
}
