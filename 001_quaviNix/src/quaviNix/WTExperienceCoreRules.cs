using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The calculated monster experience curve and the player-level rules that
    /// WTMonsterRewardRules applies to it.
    /// </summary>
    [CreateAssetMenu(fileName = "WTExperienceCoreRules", menuName = "quaviNix/Experience Core Rules")]
    public class WTExperienceCoreRules : ScriptableObject
    {
        [Header("Standard Monster Curve")]
        [Tooltip("Experience of a Standard monster at level 1, before the archetype multiplier."), Min(0)]
        public float baseExperience = 40f;
        [Tooltip("Additional experience of a Standard monster per level above 1."), Min(0)]
        public float experiencePerLevel = 12f;
        [Tooltip("Elite monsters give the Standard experience times this."), Min(0)]
        public float eliteXpMultiplier = 2f;

        [Header("Level Difference")]
        [Tooltip("Bonus per level the monster is above the player (counted up to 10 levels)."), Min(0)]
        public float higherLevelBonusPerLevel = 0.05f;
        [Tooltip("The multiplier for higher-level monsters never exceeds this."), Min(1)]
        public float higherLevelCap = 1.5f;

        [Header("Normal Kill Cap")]
        [Tooltip("A Normal-tier kill gives at most this fraction of the player's level requirement."), Range(0, 1)]
        public float normalMonsterKillCapFraction = 0.1f;
        [Tooltip("Also cap Elite kills (Standard kills are always capped).")]
        public bool applyNormalKillCapToElites = false;

        static WTExperienceCoreRules instance;
        /// <summary>
        /// Loaded lazily from Resources. Null when the asset is missing, and callers then fall back
        /// to the monster's own rewardExperience.
        /// </summary>
        public static WTExperienceCoreRules Instance
        {
            get
            {
                if (instance == null)
                    instance = Resources.Load<WTExperienceCoreRules>("WTExperienceCoreRules");
                return instance;
            }
        }

        /// <summary>
        /// With the defaults, level 1 gives 40 and level 11 gives 40 + 12 * 10 = 160. Levels below 1
        /// count as 1.
        /// </summary>
        public float CalculateBaseExperience(int monsterLevel)
        {
            return baseExperience + experiencePerLevel * (Mathf.Max(1, monsterLevel) - 1);
        }
    }
}
