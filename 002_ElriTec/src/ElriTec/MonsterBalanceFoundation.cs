/*
 * Holds designer-editable monster balance data in a ScriptableObject that is loaded lazily from
 * Resources. It keeps two lists: per-level standard stat benchmarks and archetype multiplier sets.
 * TryGetSuggestion finds the benchmark for a level and the definition for an archetype, then
 * scales the benchmark through MonsterArchetypeDefinition.Apply. OnValidate clamps the authored
 * arrays in the editor to the same floors the Min attributes express. A static reset clears the
 * cached instance before scenes load, so the next access loads the asset again.
 */
using System;
using UnityEngine;

namespace ElriTec
{
    [Serializable]
    public struct MonsterBalanceStats
    {
        [Min(1)] public int health;
        [Min(0)] public int armor;
        [Min(0)] public int minimumDamage;
        [Min(0)] public int maximumDamage;
        [Min(0.01f)] public float recommendedAttackInterval;

        public MonsterBalanceStats(
            int health,
            int armor,
            int minimumDamage,
            int maximumDamage,
            float recommendedAttackInterval)
        {
            this.health = health;
            this.armor = armor;
            this.minimumDamage = minimumDamage;
            // Keeps maximum at or above minimum: with minimum 10 and maximum 4, the stored maximum
            // becomes 10.
            this.maximumDamage = Mathf.Max(minimumDamage, maximumDamage);
            this.recommendedAttackInterval = recommendedAttackInterval;
        }
    }

    [Serializable]
    public struct MonsterArchetypeDefinition
    {
        public MonsterArchetype archetype;
        [Min(0f)] public float healthMultiplier;
        [Min(0f)] public float damageMultiplier;
        [Min(0f)] public float armorMultiplier;

        [Tooltip("A designer-facing starting recommendation. Monster cadence remains authored by its existing normal-attack Skill asset.")]
        [Min(0.01f)] public float recommendedAttackInterval;

        /// <summary>
        /// Scales health, armor and damage by their multipliers and rounds each to a whole number.
        /// The attack interval is not scaled; it is replaced by this archetype's own
        /// recommendation, with a floor of 0.01.
        /// </summary>
        public MonsterBalanceStats Apply(MonsterBalanceStats standardStats)
        {
            int minimumDamage = Mathf.Max(
                0,
                Mathf.RoundToInt(standardStats.minimumDamage * damageMultiplier));
            // Maximum is floored at the already scaled minimum so rounding can't invert the range.
            // For example, minimum 3 and maximum 4 with multiplier 1.1 give RoundToInt(3.3) = 3
            // and RoundToInt(4.4) = 4.
            int maximumDamage = Mathf.Max(
                minimumDamage,
                Mathf.RoundToInt(standardStats.maximumDamage * damageMultiplier));

            return new MonsterBalanceStats(
                RoundHealth(standardStats.health * healthMultiplier),
                Mathf.Max(0, Mathf.RoundToInt(standardStats.armor * armorMultiplier)),
                minimumDamage,
                maximumDamage,
                Mathf.Max(0.01f, recommendedAttackInterval));
        }

        static int RoundHealth(float value)
        {
            // Rounds to the nearest multiple of 5 with a floor of 1: 47 becomes 45, 48 becomes 50,
            // and 2 rounds to 0, which is raised to 1.
            return Mathf.Max(1, Mathf.RoundToInt(value / 5f) * 5);
        }
    }

    [CreateAssetMenu(
        fileName = "MonsterBalanceFoundation",
        menuName = "Wandering Tales/Balance/Monster Balance Foundation")]
    public class MonsterBalanceFoundation : ScriptableObject
    {
        public const string ResourcePath = "Monsters/MonsterBalanceFoundation";

        /// <summary>
        /// Cached Resources.Load result; ResetInstance clears it.
        /// </summary>
        static MonsterBalanceFoundation instance;

        [Header("Standard normal-monster benchmarks")]
        [Tooltip("Editable benchmark entries. This list is deliberately open-ended; level 10 is not a system maximum.")]
        public MonsterLevelBenchmark[] standardBenchmarks;

        [Header("Optional authoring archetypes")]
        [Tooltip("These are editable starting recommendations. They never run automatically on spawned monsters.")]
        public MonsterArchetypeDefinition[] archetypes;

        public static MonsterBalanceFoundation Instance
        {
            get
            {
                // The load repeats while the cache is null, so a missing asset is retried on each
                // access and Instance returns null.
                if (instance == null)
                    instance = Resources.Load<MonsterBalanceFoundation>(ResourcePath);
                return instance;
            }
        }

        /// <summary>
        /// Linear scan that stops at the first entry whose level matches exactly. Later duplicates
        /// are ignored, and levels between entries are not interpolated, so a level with no entry
        /// fails.
        /// </summary>
        public bool TryGetStandardBenchmark(int level, out MonsterBalanceStats stats)
        {
            if (standardBenchmarks != null)
            {
                for (int i = 0; i < standardBenchmarks.Length; ++i)
                {
                    if (standardBenchmarks[i].level == level)
                    {
                        stats = standardBenchmarks[i].standardStats;
                        return true;
                    }
                }
            }

            stats = new MonsterBalanceStats();
            return false;
        }

        /// <summary>
        /// Same first-match rule as the benchmark lookup, keyed by archetype.
        /// </summary>
        public bool TryGetArchetype(MonsterArchetype archetype, out MonsterArchetypeDefinition definition)
        {
            if (archetypes != null)
            {
                for (int i = 0; i < archetypes.Length; ++i)
                {
                    if (archetypes[i].archetype == archetype)
                    {
                        definition = archetypes[i];
                        return true;
                    }
                }
            }

            definition = new MonsterArchetypeDefinition();
            return false;
        }

        public bool TryGetSuggestion(
            int level,
            MonsterArchetype archetype,
            out MonsterBalanceStats suggestion)
        {
            suggestion = new MonsterBalanceStats();

            // Because of the short-circuit, the archetype is looked up only when the level has a
            // benchmark; on any failure the suggestion stays default.
            if (TryGetStandardBenchmark(level, out MonsterBalanceStats standard) &&
                TryGetArchetype(archetype, out MonsterArchetypeDefinition definition))
            {
                suggestion = definition.Apply(standard);
                return suggestion.health > 0;
            }

            return false;
        }

        void OnValidate()
        {
            if (standardBenchmarks != null)
            {
                for (int i = 0; i < standardBenchmarks.Length; ++i)
                {
                    // Benchmark is a copy of the array element, so the clamped values take effect
                    // only through the write-back at the end of the loop.
                    MonsterLevelBenchmark benchmark = standardBenchmarks[i];
                    benchmark.level = Mathf.Max(1, benchmark.level);
                    benchmark.standardStats.health = Mathf.Max(1, benchmark.standardStats.health);
                    benchmark.standardStats.armor = Mathf.Max(0, benchmark.standardStats.armor);
                    benchmark.standardStats.minimumDamage = Mathf.Max(0, benchmark.standardStats.minimumDamage);
                    // Runs after minimumDamage is clamped, so the maximum is compared against the
                    // corrected minimum.
                    benchmark.standardStats.maximumDamage = Mathf.Max(
                        benchmark.standardStats.minimumDamage,
                        benchmark.standardStats.maximumDamage);
                    benchmark.standardStats.recommendedAttackInterval = Mathf.Max(
                        0.01f,
                        benchmark.standardStats.recommendedAttackInterval);
                    standardBenchmarks[i] = benchmark;
                }
            }

            if (archetypes != null)
            {
                for (int i = 0; i < archetypes.Length; ++i)
                {
                    // Same copy, clamp and write-back pattern as the benchmark loop.
                    MonsterArchetypeDefinition definition = archetypes[i];
                    definition.healthMultiplier = Mathf.Max(0f, definition.healthMultiplier);
                    definition.damageMultiplier = Mathf.Max(0f, definition.damageMultiplier);
                    definition.armorMultiplier = Mathf.Max(0f, definition.armorMultiplier);
                    definition.recommendedAttackInterval = Mathf.Max(
                        0.01f,
                        definition.recommendedAttackInterval);
                    archetypes[i] = definition;
                }
            }
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before scenes load, so a new play session doesn't reuse
        /// the previous session's cached reference.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetInstance()
        {
            instance = null;
        }
    }
}
