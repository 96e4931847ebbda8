/*
 * Holds tunable balance numbers for player stats in one asset, which attribute components read
 * through a lazily loaded shared instance. It covers health and mana gained per attribute point,
 * base mana growth by level, per-specialization automatic attributes, raw armor benchmarks by
 * armor weight and slot, and level-60 mana targets per specialization. Lookups return 0 or false
 * for anything unmatched rather than failing. The mana profile bonus builds on GetBaseMana, so
 * base mana settings and profile targets must be tuned together. OnValidate clamps fields back to
 * their minimums after editor changes.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Holds the raw armor for each slot of one armor weight. Get maps slot category names to
    /// fields by prefix, so several names can share one slot.
    /// </summary>
    [Serializable] public struct ArmorSlotBenchmark
    {
        [Min(0)] public int chest, pants, helmet, shoulders, boots, gloves;
        public int Get(string category)
        {
            // Null, empty or blank categories give 0. The prefix checks are case-sensitive and run
            // in order, so both "Legs Plate" and "Pants" return pants, and any name matching no
            // prefix falls through to 0.
            if (string.IsNullOrWhiteSpace(category)) return 0;
            if (category.StartsWith("Chest")) return chest;
            if (category.StartsWith("Legs") || category.StartsWith("Pants")) return pants;
            if (category.StartsWith("Head") || category.StartsWith("Helmet")) return helmet;
            if (category.StartsWith("Shoulders")) return shoulders;
            if (category.StartsWith("Feet") || category.StartsWith("Boots")) return boots;
            if (category.StartsWith("Hands") || category.StartsWith("Gloves")) return gloves;
            return 0;
        }
    }

    [CreateAssetMenu(fileName = "PlayerStatBalance", menuName = "quaviNix/Player Stat Balance")]
    public class PlayerStatBalance : ScriptableObject
    {
        [Header("Vitality")]
        [Tooltip("Flat health gained per Vitality point."), Min(0)] public int flatHealthPerVitality = 25;
        [Tooltip("Additional health per Vitality point, based on base maximum health."), Min(0)] public float baseHealthPercentPerVitality = 0.002f;

        [Header("Mana")]
        [Tooltip("Base mana at level 1."), Min(1)] public int baseMana = 140;
        [Tooltip("Additional base mana gained per character level."), Min(0)] public int manaPerLevel = 40;

        [Header("Intelligence")]
        [Tooltip("Flat mana gained per Intelligence point."), Min(0)] public int flatManaPerIntelligence = 10;
        [Tooltip("Additional mana per Intelligence point, based on base maximum mana."), Min(0)]
        public float baseManaPercentPerIntelligence = 0;

        [Header("Willpower")]
        [Tooltip("Mana recovered per second for each Willpower point."), Min(0)] public float manaRecoveryPerWillpower = 0.05f;

        [Header("Specialization Automatic Attributes")]
        [Tooltip("Exact level-60 automatic allocations. Values progress deterministically from level 1 and do not include manual points.")]
        public SpecializationAutomaticAttributeDefinition[] specializationAutomaticAttributes;

        [Header("D8 Raw Armor Benchmarks")]
        [Tooltip("Division-8 Standard +0 raw Armor by slot. Rarity scales this; enhancement never does.")]
        public ArmorSlotBenchmark d8LightArmor;
        public ArmorSlotBenchmark d8MediumArmor, d8HeavyArmor;
        [Tooltip("Division-8 Standard +0 raw Shield Armor. Rarity scales this; enhancement never does."), Min(0)]
        public int d8StandardShieldArmor = 750;

        [Header("Specialization Mana Profiles")]
        [Tooltip("Level-60 Mana before Intelligence for Low-Mana specializations."), Min(0)] public int manaProfileLowAtLevel60 = 2500;
        [Tooltip("Level-60 Mana before Intelligence for Standard-Mana specializations."), Min(0)] public int manaProfileStandardAtLevel60 = 3000;
        [Tooltip("Level-60 Mana before Intelligence for Hybrid-Mana specializations."), Min(0)] public int manaProfileHybridAtLevel60 = 3500;
        [Tooltip("Level-60 Mana before Intelligence for Caster-Mana specializations."), Min(0)] public int manaProfileCasterAtLevel60 = 4000;
        [Tooltip("Level-60 Mana before Intelligence for Healer-Mana specializations."), Min(0)] public int manaProfileHealerAtLevel60 = 4500;

        /// <summary>
        /// The cached asset stays null if the load fails, so each later access tries the load again
        /// and logs the error again.
        /// </summary>
        private static PlayerStatBalance instance;
        /// <summary>
        /// Callers must handle a null result, as Vitality and Willpower do by returning 0.
        /// </summary>
        public static PlayerStatBalance Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Resources.Load<PlayerStatBalance>("PlayerStatBalance");
                    if (instance == null) Debug.LogError("PlayerStatBalance asset is missing. Create it at Assets/Resources/PlayerStatBalance.asset");
                }
                return instance;
            }
        }

        /// <summary>
        /// Level is not clamped. With defaults, level 1 gives 140 and level 60 gives 140 + 40 * 59
        /// = 2500, while level 0 would give 100.
        /// </summary>
        public int GetBaseMana(int level) => baseMana + manaPerLevel * (level - 1);

        /// <summary>
        /// Linear search in which the first entry for a specialization wins if there are
        /// duplicates. A null array or no match gives false and a default definition.
        /// </summary>
        public bool TryGetSpecializationAutomaticAttributes(SpecializationId specialization, out SpecializationAutomaticAttributeDefinition definition)
        {
            if (specializationAutomaticAttributes != null)
            {
                foreach (SpecializationAutomaticAttributeDefinition entry in specializationAutomaticAttributes)
                {
                    if (entry.specialization == specialization)
                    {
                        definition = entry;
                        return true;
                    }
                }
            }
            definition = default(SpecializationAutomaticAttributeDefinition);
            return false;
        }

        /// <summary>
        /// Only the three armor weights have tables, and any other category gives 0. Shield armor
        /// is a separate field that this method does not read.
        /// </summary>
        public int GetD8StandardArmor(EquipmentArmorCategory category, string slotCategory)
        {
            switch (category)
            {
                case EquipmentArmorCategory.Light: return d8LightArmor.Get(slotCategory);
                case EquipmentArmorCategory.Medium: return d8MediumArmor.Get(slotCategory);
                case EquipmentArmorCategory.Heavy: return d8HeavyArmor.Get(slotCategory);
                default: return 0;
            }
        }

        /// <summary>
        /// Specializations not listed here get 0, which GetSpecializationManaProfileBonus treats as
        /// no bonus at all.
        /// </summary>
        public int GetSpecializationManaProfileTargetAtLevel60(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.Berserker:
                case SpecializationId.VeilMaster:
                case SpecializationId.FrenzyClaws:
                    return manaProfileLowAtLevel60;
                case SpecializationId.Guardian:
                case SpecializationId.Archer:
                case SpecializationId.Bloodforged:
                    return manaProfileStandardAtLevel60;
                case SpecializationId.Battlemage:
                case SpecializationId.WardKeeper:
                    return manaProfileHybridAtLevel60;
                case SpecializationId.Boltmaster:
                case SpecializationId.Elementalist:
                    return manaProfileCasterAtLevel60;
                case SpecializationId.Priest:
                case SpecializationId.Bloodmender:
                    return manaProfileHealerAtLevel60;
                default: return 0;
            }
        }

        public int GetSpecializationManaProfileBonus(SpecializationId specialization, int level)
        {
            int target = GetSpecializationManaProfileTargetAtLevel60(specialization);
            if (target == 0) return 0;
            // The bonus starts at level 10 and ramps over 51 levels (60 - 9), reaching its full
            // amount at level 60.
            const int UnlockLevel = 10;
            const int RampLevels = 60 - (UnlockLevel - 1);
            // Levels 9 and below clamp to 0 progress, and levels above 60 clamp to full progress
            // of 51.
            int cappedLevel = Mathf.Clamp(level - (UnlockLevel - 1), 0, RampLevels);
            // The full bonus is the gap between the profile target and base mana at level 60,
            // floored at 0 and scaled by ramp progress. With defaults, Standard has 3000 - 2500 =
            // 500, so level 10 gives round(500 / 51) = 10, level 35 gives round(500 * 26 / 51) =
            // 255 and level 60 gives 500. Low's target equals base mana at 60, so its bonus is 0.
            // Raising baseMana or manaPerLevel shrinks every bonus.
            return Mathf.RoundToInt(Mathf.Max(0, target - GetBaseMana(60)) * (float)cappedLevel / RampLevels);
        }

        /// <summary>
        /// Editor callback that clamps fields to the same floors as their Min attributes, and also
        /// clamps array entries and the nested armor benchmarks.
        /// </summary>
        void OnValidate()
        {
            flatHealthPerVitality = Mathf.Max(0, flatHealthPerVitality);
            baseHealthPercentPerVitality = Mathf.Max(0f, baseHealthPercentPerVitality);
            baseMana = Mathf.Max(1, baseMana);
            manaPerLevel = Mathf.Max(0, manaPerLevel);
            flatManaPerIntelligence = Mathf.Max(0, flatManaPerIntelligence);
            baseManaPercentPerIntelligence = Mathf.Max(0f, baseManaPercentPerIntelligence);
            manaRecoveryPerWillpower = Mathf.Max(0f, manaRecoveryPerWillpower);

            if (specializationAutomaticAttributes != null)
            {
                for (int i = 0; i < specializationAutomaticAttributes.Length; i++)
                {
                    SpecializationAutomaticAttributeDefinition entry = specializationAutomaticAttributes[i];
                    entry.level60AutomaticAttributes.strength = Mathf.Max(0, entry.level60AutomaticAttributes.strength);
                    entry.level60AutomaticAttributes.agility = Mathf.Max(0, entry.level60AutomaticAttributes.agility);
                    entry.level60AutomaticAttributes.intelligence = Mathf.Max(0, entry.level60AutomaticAttributes.intelligence);
                    entry.level60AutomaticAttributes.vitality = Mathf.Max(0, entry.level60AutomaticAttributes.vitality);
                    entry.level60AutomaticAttributes.willpower = Mathf.Max(0, entry.level60AutomaticAttributes.willpower);
                    // The floor of 0.01 instead of 0 keeps the health multiplier positive.
                    entry.maxHealthMultiplier = Mathf.Max(0.01f, entry.maxHealthMultiplier);
                    // Writing the entry back keeps the clamped values if the element type is a
                    // struct.
                    specializationAutomaticAttributes[i] = entry;
                }
            }
            // ArmorSlotBenchmark is a struct, so each sanitized copy must be assigned back to its
            // field or the clamps are lost.
            d8LightArmor = SanitizeArmorBenchmark(d8LightArmor); d8MediumArmor = SanitizeArmorBenchmark(d8MediumArmor); d8HeavyArmor = SanitizeArmorBenchmark(d8HeavyArmor);
            d8StandardShieldArmor = Mathf.Max(0, d8StandardShieldArmor);
            manaProfileLowAtLevel60 = Mathf.Max(0, manaProfileLowAtLevel60);
            manaProfileStandardAtLevel60 = Mathf.Max(0, manaProfileStandardAtLevel60);
            manaProfileHybridAtLevel60 = Mathf.Max(0, manaProfileHybridAtLevel60);
            manaProfileCasterAtLevel60 = Mathf.Max(0, manaProfileCasterAtLevel60);
            manaProfileHealerAtLevel60 = Mathf.Max(0, manaProfileHealerAtLevel60);
        }

        /// <summary>
        /// Clamps a copy and returns it, so the source stays unchanged until the caller stores the
        /// result.
        /// </summary>
        private static ArmorSlotBenchmark SanitizeArmorBenchmark(ArmorSlotBenchmark benchmark)
        {
            benchmark.chest = Mathf.Max(0, benchmark.chest); benchmark.pants = Mathf.Max(0, benchmark.pants); benchmark.helmet = Mathf.Max(0, benchmark.helmet);
            benchmark.shoulders = Mathf.Max(0, benchmark.shoulders); benchmark.boots = Mathf.Max(0, benchmark.boots); benchmark.gloves = Mathf.Max(0, benchmark.gloves);
            return benchmark;
        }
    }
}
