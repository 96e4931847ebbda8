/*
 * Removes Monster and Npc objects that are active in this component's scene, on the server only.
 * Monsters that carry a hunting-spot or training-dummy marker, or whose name contains
 * "TrainingDummy", are kept. Update throttles the scan with network time. RemoveLegacyPopulation
 * picks the candidates. Remove logs each one and chooses a networked or a local destroy.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Removes inherited generic monster and NPC spawns from this component's
    /// scene on the server. The scan runs periodically from `Update()`.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StarterCombatLegacyPopulationGuard : MonoBehaviour
    {
        /// <summary>
        /// Seconds between scans. With the default of 1, the scene is swept about once per second
        /// of network time.
        /// </summary>
        [Min(0.1f)] public float scanInterval = 1f;

        /// <summary>
        /// Network time at which the next scan is due. It starts at 0, so the first server Update
        /// scans at once.
        /// </summary>
        double nextScanAt;

        [ServerCallback]
        void Update()
        {
            if (NetworkTime.time < nextScanAt) return;
            // The next due time is taken from the current time, not from the previous due time, so
            // a late frame pushes later scans back instead of causing catch-up scans.
            nextScanAt = NetworkTime.time + scanInterval;
            RemoveLegacyPopulation();
        }

        [Server]
        void RemoveLegacyPopulation()
        {
            // Inactive objects are excluded, so a disabled spawn survives until it becomes active
            // and a later scan sees it.
            Monster[] monsters = FindObjectsByType<Monster>(FindObjectsInactive.Exclude);
            foreach (Monster monster in monsters)
            {
                // Destroyed objects compare equal to null in Unity. Objects in other loaded scenes
                // are skipped, which keeps the guard to its own scene.
                if (monster == null || monster.gameObject.scene != gameObject.scene) continue;

                // Hunting-spot spawns and training dummies are kept.
                if (monster.GetComponent<HuntingSpotSpawnedMonster>() != null) continue;
                if (monster.GetComponent<TrainingDummy>() != null) continue;
                // The name match also keeps dummies that lack the TrainingDummy component, e.g. an
                // object named "TrainingDummy (1)".
                if (monster.name.Contains("TrainingDummy")) continue;

                Remove(monster.gameObject, "Monster");
            }

            // NPCs have no exemptions: every active Npc in this scene is removed.
            foreach (Npc npc in FindObjectsByType<Npc>(FindObjectsInactive.Exclude))
            {
                if (npc != null && npc.gameObject.scene == gameObject.scene)
                    Remove(npc.gameObject, "Npc");
            }
        }

        [Server]
        void Remove(GameObject legacyObject, string type)
        {
            Debug.LogWarning("WT_StarterCombat_TEST removed inherited legacy " +
                             type + ": " + legacyObject.name, this);

            // A spawned networked object goes through NetworkServer.Destroy so that clients drop
            // it too. Anything without a server-active NetworkIdentity is destroyed only locally.
            if (legacyObject.TryGetComponent(out NetworkIdentity identity) &&
                identity.isServer)
            {
                NetworkServer.Destroy(legacyObject);
            }
            else
            {
                Destroy(legacyObject);
            }
        }
    }

}
