/*
 * Inspector entry pairing a monster prefab with a level and weight, each at least 1.
 */
using UnityEngine;
using Mirror;

namespace ElriTec
{
    [System.Serializable]
    public sealed class HuntingSpotMonsterEntry
    {
        public GameObject monsterPrefab;
        [Min(1)] public int monsterLevel = 1;
        [Min(1)] public int weight = 1;
    }
}
