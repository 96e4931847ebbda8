/*
 * Rolls, rerolls and describes the secondary stat slots on equipment items, with up to three slots
 * per item. A natural roll fills an item that has no secondaries yet, based on its grade: Standard
 * gets one of the six active types, and Rare and Epic get one offensive plus one utility type.
 * After that, an item can be changed up to MaxRerollActions times. While its mode is Precision,
 * full reforges are refused, and while it is FullReforge, precision rerolls are refused. The
 * public mutating entry points do nothing unless NetworkServer.active, except the validation
 * seams, which inject a System.Random.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    public static class EquipmentSecondaryStatRoller
    {
        /// <summary>
        /// Shared cap on precision and full-reforge actions per item, compared against
        /// secondaryRerollActionsUsed before each reroll.
        /// </summary>
        public const int MaxRerollActions = 6;

        public static long GetTemporaryRerollCost(EquipmentGrade grade, EquipmentSecondaryRerollMode mode, int actionsAlreadyUsed)
        {
            // The cost grows by 100 per action already used, and negative counts are treated as
            // zero. A full reforge multiplies this by 2 on Epic and 1.5 otherwise. So with 2
            // actions used, a Rare reforge costs 300 * 1.5 = 450 and an Epic one costs 600, while
            // a precision reroll costs 300 on either.
            long baseCost = 100L * (1 + Mathf.Max(0, actionsAlreadyUsed));
            if (mode == EquipmentSecondaryRerollMode.FullReforge)
                return Mathf.RoundToInt(baseCost * (grade == EquipmentGrade.Epic ? 2f : 1.5f));
            return baseCost;
        }

        /// <summary>
        /// Unlike IsActiveType, this also accepts Penetration, although none of the rolling pools
        /// below ever contains Penetration.
        /// </summary>
        public static bool IsPersistedType(EquipmentSecondaryStatType type) =>
            type == EquipmentSecondaryStatType.CriticalChance ||
            type == EquipmentSecondaryStatType.Tempo ||
            type == EquipmentSecondaryStatType.Willpower ||
            type == EquipmentSecondaryStatType.Penetration ||
            type == EquipmentSecondaryStatType.Recovery ||
            type == EquipmentSecondaryStatType.SkillDamage ||
            type == EquipmentSecondaryStatType.Resolve;

        public static bool IsActiveType(EquipmentSecondaryStatType type) =>
            type == EquipmentSecondaryStatType.CriticalChance ||
            type == EquipmentSecondaryStatType.Tempo ||
            type == EquipmentSecondaryStatType.SkillDamage ||
            type == EquipmentSecondaryStatType.Willpower ||
            type == EquipmentSecondaryStatType.Recovery ||
            type == EquipmentSecondaryStatType.Resolve;

        /// <summary>
        /// Offensive and utility split the six active types into two groups of three, and Rare and
        /// Epic rolls take one type from each group.
        /// </summary>
        public static bool IsOffensive(EquipmentSecondaryStatType type) =>
            type == EquipmentSecondaryStatType.CriticalChance ||
            type == EquipmentSecondaryStatType.Tempo ||
            type == EquipmentSecondaryStatType.SkillDamage;

        public static bool IsUtility(EquipmentSecondaryStatType type) =>
            type == EquipmentSecondaryStatType.Willpower ||
            type == EquipmentSecondaryStatType.Recovery ||
            type == EquipmentSecondaryStatType.Resolve;

        /// <summary>
        /// Grades outside these three return 0, which makes natural assignment and precision
        /// rerolls refuse the item.
        /// </summary>
        public static int RequiredSecondaryCount(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Standard: return 1;
                case EquipmentGrade.Rare:
                case EquipmentGrade.Epic: return 2;
                default: return 0;
            }
        }

        public static bool TryAssignNaturalStats(ref Item item)
        {
            // Off the server, nothing is rolled and the item is left untouched.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("EquipmentSecondaryStatRoller can only assign natural secondaries on the authoritative server.");
                return false;
            }
            // The int overload of UnityEngine.Random.Range excludes its maximum, which matches the
            // RandomRange contract.
            return TryAssignNaturalStats(ref item, UnityEngine.Random.Range);
        }

        /// <summary>
        /// Test-only seam using a caller-supplied random source.
        /// </summary>
        public static bool TryAssignNaturalStatsForValidation(ref Item item, System.Random random)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            // System.Random.Next also has an exclusive maximum, so seeded runs draw from the same
            // ranges as the server path. Unlike the public overload, this one skips the
            // NetworkServer.active check.
            return TryAssignNaturalStats(ref item, (minInclusive, maxExclusive) => random.Next(minInclusive, maxExclusive));
        }

        private static bool TryAssignNaturalStats(ref Item item, RandomRange randomRange)
        {
            // Items that already carry secondaries are not rolled again, so a repeat call returns
            // false. Data that is not equipment also returns false.
            if (!(item.data is EquipmentItem equipment) || item.HasEquipmentSecondaryStats) return false;
            int required = RequiredSecondaryCount(equipment.grade);
            if (required == 0) return false;

            EquipmentSecondaryStatType[] selected = SelectTypes(equipment.grade, required, randomRange);
            for (int i = 0; i < selected.Length; ++i)
                item.SetEquipmentSecondaryStat(i, selected[i]);
            // Slots past the selection are set to None, so all three slots are written.
            for (int i = selected.Length; i < 3; ++i)
                item.SetEquipmentSecondaryStat(i, EquipmentSecondaryStatType.None);

            item.NormalizeEquipmentSecondaryStats();
            return true;
        }

        public static bool TryPrecisionReroll(ref Item item, int slotIndex)
        {
            // A precision reroll needs existing secondaries, actions left, a mode other than
            // FullReforge, and a slot index below the grade's count that holds a type. The
            // EquipmentItem cast is reached only after IsEligible has confirmed the type, because
            // the checks short-circuit.
            if (!NetworkServer.active || !IsEligible(item) || item.secondaryRerollActionsUsed >= MaxRerollActions ||
                item.secondaryRerollMode == EquipmentSecondaryRerollMode.FullReforge || slotIndex < 0 ||
                slotIndex >= RequiredSecondaryCount(((EquipmentItem)item.data).grade) || item.GetEquipmentSecondaryStat(slotIndex) == EquipmentSecondaryStatType.None)
            {
                return false;
            }

            EquipmentSecondaryStatType replacement = PickReplacement(item, slotIndex);
            // When the pool is exhausted, the call fails without spending an action or changing
            // the mode.
            if (replacement == EquipmentSecondaryStatType.None) return false;

            // While the mode stays Precision, TryFullReforge returns false.
            item.secondaryRerollMode = EquipmentSecondaryRerollMode.Precision;
            item.secondaryRerollActionsUsed++;
            // The slot's own reroll counter rises by one, alongside the item-wide action count.
            item.SetEquipmentSecondaryStat(slotIndex, replacement, item.GetEquipmentSecondaryRerollCount(slotIndex) + 1);
            return true;
        }

        public static bool TryFullReforge(ref Item item)
        {
            // Only Rare and Epic items that already have secondaries can be reforged, and only
            // while the mode is not Precision.
            if (!NetworkServer.active || !IsFullReforgeEligible(item) || item.secondaryRerollActionsUsed >= MaxRerollActions ||
                item.secondaryRerollMode == EquipmentSecondaryRerollMode.Precision)
            {
                return false;
            }

            var equipment = (EquipmentItem)item.data;
            int required = RequiredSecondaryCount(equipment.grade);
            // This path draws from UnityEngine.Random directly, with no injectable source.
            EquipmentSecondaryStatType[] selected = SelectTypes(equipment.grade, required, UnityEngine.Random.Range);
            item.secondaryRerollMode = EquipmentSecondaryRerollMode.FullReforge;
            item.secondaryRerollActionsUsed++;
            item.secondaryFullReforgeCount++;
            // Every slot's reroll counter is reset to 0, and slots beyond the grade's count are
            // cleared.
            for (int i = 0; i < required; ++i) item.SetEquipmentSecondaryStat(i, selected[i], 0);
            for (int i = required; i < 3; ++i) item.SetEquipmentSecondaryStat(i, EquipmentSecondaryStatType.None, 0);
            return true;
        }

        private static bool IsEligible(Item item) =>
            item.data is EquipmentItem equipment && RequiredSecondaryCount(equipment.grade) > 0 && item.HasEquipmentSecondaryStats;

        private static bool IsFullReforgeEligible(Item item) =>
            item.data is EquipmentItem equipment && (equipment.grade == EquipmentGrade.Rare || equipment.grade == EquipmentGrade.Epic) && item.HasEquipmentSecondaryStats;

        private static EquipmentSecondaryStatType PickReplacement(Item item, int replaced)
        {
            EquipmentSecondaryStatType current = item.GetEquipmentSecondaryStat(replaced);
            // Example: a Rare item with slots [Tempo, Recovery, None] has slot 0 replaced. The
            // offensive pool {CriticalChance, Tempo, SkillDamage} loses Recovery and None, which
            // are absent, and then loses Tempo, the current type. That leaves two choices.
            var pool = ReplacementPool(item, current);
            for (int i = 0; i < 3; ++i)
            {
                EquipmentSecondaryStatType type = item.GetEquipmentSecondaryStat(i);
                if (i != replaced) pool.Remove(type);
            }
            pool.Remove(current);
            pool.Remove(EquipmentSecondaryStatType.Penetration);
            // None tells the caller that no distinct type remains.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : EquipmentSecondaryStatType.None;
        }

        private static List<EquipmentSecondaryStatType> ReplacementPool(Item item, EquipmentSecondaryStatType current)
        {
            if (!(item.data is EquipmentItem equipment)) return new List<EquipmentSecondaryStatType>();
            // For Rare and Epic items, the replacement stays in the replaced type's category,
            // which keeps the one-offensive, one-utility layout. Standard items draw from all six
            // active types.
            if ((equipment.grade == EquipmentGrade.Rare || equipment.grade == EquipmentGrade.Epic) && IsOffensive(current))
                return new List<EquipmentSecondaryStatType>(offensiveTypes);
            if ((equipment.grade == EquipmentGrade.Rare || equipment.grade == EquipmentGrade.Epic) && IsUtility(current))
                return new List<EquipmentSecondaryStatType>(utilityTypes);
            return new List<EquipmentSecondaryStatType>(activeTypes);
        }

        /// <summary>
        /// Test-only seam: returns the random types assigned for one grade
        /// using a caller-supplied random source.
        /// </summary>
        public static EquipmentSecondaryStatType[] RollTypesForValidation(EquipmentGrade grade, System.Random random)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            return SelectTypes(grade, RequiredSecondaryCount(grade), (minInclusive, maxExclusive) => random.Next(minInclusive, maxExclusive));
        }

        private static EquipmentSecondaryStatType[] SelectTypes(EquipmentGrade grade, int required, RandomRange randomRange)
        {
            // Rare and Epic ignore required and always return two entries, offensive first and
            // utility second.
            if (grade == EquipmentGrade.Rare || grade == EquipmentGrade.Epic)
                return new[] { PickFrom(offensiveTypes, randomRange), PickFrom(utilityTypes, randomRange) };
            return SelectUniqueFrom(activeTypes, required, randomRange);
        }

        private static EquipmentSecondaryStatType PickFrom(EquipmentSecondaryStatType[] pool, RandomRange randomRange) =>
            pool[randomRange(0, pool.Length)];

        private static EquipmentSecondaryStatType[] SelectUniqueFrom(EquipmentSecondaryStatType[] pool, int required, RandomRange randomRange)
        {
            var remaining = new List<EquipmentSecondaryStatType>(pool);
            // The count is clamped to 0 through the pool size, so a count of zero gives an empty
            // array and the loop cannot run out of types.
            var selected = new EquipmentSecondaryStatType[Mathf.Clamp(required, 0, remaining.Count)];
            for (int i = 0; i < selected.Length; ++i)
            {
                // Each pick is removed from remaining, which keeps the results distinct. For
                // example, a count of 1 draws one index from 0 to 5.
                int index = randomRange(0, remaining.Count);
                selected[i] = remaining[index];
                remaining.RemoveAt(index);
            }
            return selected;
        }

        public static string DisplayName(EquipmentSecondaryStatType type)
        {
            switch (type)
            {
                case EquipmentSecondaryStatType.CriticalChance: return "Critical";
                case EquipmentSecondaryStatType.Tempo: return "Tempo";
                case EquipmentSecondaryStatType.Willpower: return "Willpower";
                case EquipmentSecondaryStatType.Penetration: return "Penetration";
                case EquipmentSecondaryStatType.Recovery: return "Recovery";
                case EquipmentSecondaryStatType.SkillDamage: return "Skill Damage";
                case EquipmentSecondaryStatType.Resolve: return "Resolve";
                // None and unlisted types give an empty string.
                default: return string.Empty;
            }
        }

        public static void AppendTooltipLines(Item item, StringBuilder builder)
        {
            if (builder == null) return;
            for (int i = 0; i < 3; ++i)
            {
                EquipmentSecondaryStatType type = item.GetEquipmentSecondaryStat(i);
                if (type == EquipmentSecondaryStatType.None) continue;
                // A newline is added before a line only when the builder already has text. The
                // block therefore follows existing tooltip text on a fresh line and never ends
                // with a trailing newline.
                if (builder.Length > 0) builder.Append('\n');
                // Penetration is formatted with a value of 0 instead of an item rating.
                if (type == EquipmentSecondaryStatType.Penetration)
                    builder.Append(EquipmentSecondaryStatEffects.FormatLineEffect(type, 0f));
                else
                {
                    float value = EquipmentSecondaryStatEffects.GetItemRating(item, i);
                    string line = EquipmentSecondaryStatEffects.FormatLineEffect(type, value);
                    // If the formatter returns nothing, the plain display name is shown instead.
                    builder.Append(string.IsNullOrEmpty(line) ? DisplayName(type) : line);
                }
            }
        }

        /// <summary>
        /// Drawn indexes map onto these positions, so reordering any pool changes what a given seed
        /// produces.
        /// </summary>
        private static readonly EquipmentSecondaryStatType[] activeTypes =
        {
            EquipmentSecondaryStatType.CriticalChance, EquipmentSecondaryStatType.Tempo, EquipmentSecondaryStatType.SkillDamage,
            EquipmentSecondaryStatType.Willpower, EquipmentSecondaryStatType.Recovery, EquipmentSecondaryStatType.Resolve
        };

        private static readonly EquipmentSecondaryStatType[] offensiveTypes =
        {
            EquipmentSecondaryStatType.CriticalChance, EquipmentSecondaryStatType.Tempo, EquipmentSecondaryStatType.SkillDamage
        };

        private static readonly EquipmentSecondaryStatType[] utilityTypes =
        {
            EquipmentSecondaryStatType.Willpower, EquipmentSecondaryStatType.Recovery, EquipmentSecondaryStatType.Resolve
        };

        /// <summary>
        /// An injected random source must return an int from minInclusive up to, but not including,
        /// maxExclusive.
        /// </summary>
        private delegate int RandomRange(int minInclusive, int maxExclusive);
    }
}
