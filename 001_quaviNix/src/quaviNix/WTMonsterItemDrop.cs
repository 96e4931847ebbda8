using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// One extra item roll of a loot profile, made only for monsters within its level range.
    /// </summary>
    [Serializable]
    public struct WTMonsterItemDrop
    {
        public ScriptableItem item;
        [Range(0f, 1f)] public float dropChance;
        [Tooltip("Lowest monster level that rolls this drop.")]
        [Min(0)] public int minimumMonsterLevel;
        [Tooltip("Highest monster level that rolls this drop; 0 means no upper limit.")]
        [Min(0)] public int maximumMonsterLevel;

        public bool IsEligible(int monsterLevel)
        {
            return monsterLevel >= minimumMonsterLevel &&
                   (maximumMonsterLevel <= 0 || monsterLevel <= maximumMonsterLevel);
        }
    }
}
