/*
 * Produces a weapon's minimum and maximum damage, its average and a random roll. Weapons in a
 * fixed family read a per-division range from their family table. Other weapons with an authored
 * range sort it and scale it by a per-division percent. On both paths, grade and then upgrade
 * percents are applied to each end with half-up integer rounding. Weapons with neither a family
 * nor a range resolve as false with zeros.
 */
using UnityEngine;

namespace quaviNix
{
    // Compute-on-read progression tables. Falchion is the D1 anchor.
    // Other/custom weapons retain their own D1 range, scale through the
    // later-division table, and support optional Standard/Rare/Epic grades and
    // clamped upgrade levels.
    public static class EquipmentWeaponDamage
    {
        private const int GradeStandardPercent = 100;
        private const int GradeRarePercent = 110;
        private const int GradeEpicPercent = 120;
        /// <summary>
        /// Each upgrade level adds 8% on top of 100%, and this is applied after the grade percent.
        /// </summary>
        private const int UpgradePercentPerLevel = 8;

        public static bool IsStructuredWeapon(WeaponItem weapon)
        {
            return GetFamily(weapon) != WeaponFamily.None;
        }

        public static bool TryResolve(
            Item item, out int minDamage, out int maxDamage)
        {
            WeaponItem weapon = item.data as WeaponItem;
            if (weapon != null)
            {
                return TryResolve(weapon, item.UpgradeLevel, out minDamage, out maxDamage);
            }
            // Items whose data is not a weapon report false with zero damage.
            minDamage = 0;
            maxDamage = 0;
            return false;
        }

        public static bool TryResolve(
            WeaponItem weapon, int upgradeLevel, out int minDamage, out int maxDamage)
        {
            WeaponFamily family = GetFamily(weapon);
            if (family != WeaponFamily.None)
            {
                // Division is clamped against the falchion table's row count for both families, so
                // the axe table must keep the same nine rows.
                int division = Mathf.Clamp(
                    weapon.division, 1, falchionBaseRanges.GetLength(0) - 1);
                int[,] familyRanges = family == WeaponFamily.Falchion
                    ? falchionBaseRanges
                    : twoHandedAxeBaseRanges;
                // For example, a D5 axe at Rare, upgrade 2 (with a max of at least 2), scales its
                // minimum 300 to 330 and then 383, and its maximum 406 to 447 and then 519.
                minDamage = ApplyGradeAndUpgrade(
                    familyRanges[division, 0], weapon, upgradeLevel);
                maxDamage = ApplyGradeAndUpgrade(
                    familyRanges[division, 1], weapon, upgradeLevel);
                return true;
            }

            if (weapon != null && weapon.HasWeaponDamageRange)
            {
                // The authored ends are sorted, the lower one is floored at 0, and the upper one
                // is never below it, so a reversed range of 14 and 10 still gives 10 to 14.
                int baseMin = Mathf.Max(0, Mathf.Min(
                    weapon.minWeaponDamage, weapon.maxWeaponDamage));
                int baseMax = Mathf.Max(baseMin, Mathf.Max(
                    weapon.minWeaponDamage, weapon.maxWeaponDamage));
                // For example, an authored 10-14 at D3, Standard, upgrade 0 gives 10 * 360% = 36
                // and 14 * 360% = 50, which the two 100% steps leave unchanged.
                minDamage = ApplyGradeAndUpgrade(
                    ApplyDivisionProgression(baseMin, weapon.division),
                    weapon, upgradeLevel);
                maxDamage = ApplyGradeAndUpgrade(
                    ApplyDivisionProgression(baseMax, weapon.division),
                    weapon, upgradeLevel);
                return true;
            }

            minDamage = 0;
            maxDamage = 0;
            return false;
        }

        public static int GetAverage(Item item)
        {
            if (!TryResolve(item, out int minDamage, out int maxDamage)) return 0;
            // Averages the resolved ends and rounds with a float, so 383 and 519 give 451.
            return Mathf.RoundToInt((minDamage + maxDamage) * 0.5f);
        }

        public static int Roll(Item item)
        {
            if (!TryResolve(item, out int minDamage, out int maxDamage)) return 0;
            // Unity's integer Random.Range excludes its upper bound, so adding 1 makes maxDamage
            // reachable.
            return Random.Range(minDamage, maxDamage + 1);
        }

        private static int ApplyGradeAndUpgrade(
            int baseValue, WeaponItem weapon, int upgradeLevel)
        {
            int gradePercent = GetGradePercent(weapon.grade);
            int upgradePercent = GradeStandardPercent +
                                 UpgradePercentPerLevel *
                                 Mathf.Clamp(upgradeLevel, 0, weapon.MaxUpgradeLevel);
            // There are two rounding steps, grade first and then upgrade, so results can differ by
            // one from a single combined percent.
            return ApplyPercent(
                ApplyPercent(baseValue, gradePercent), upgradePercent);
        }

        private static int ApplyDivisionProgression(int d1BaseValue, int division)
        {
            int boundedDivision = Mathf.Clamp(
                division, 1, divisionProgressionPercent.Length - 1);
            return ApplyPercent(
                d1BaseValue, divisionProgressionPercent[boundedDivision]);
        }

        private static WeaponFamily GetFamily(WeaponItem weapon)
        {
            if (weapon == null) return WeaponFamily.None;
            // The falchion flag wins over the category, and the axe family needs an exact category
            // match, not a prefix.
            if (weapon.ownsFalchionDamageProgression) return WeaponFamily.Falchion;
            if (weapon.category == "WeaponWarriorTwoHandedAxe") return WeaponFamily.TwoHandedAxe;
            return WeaponFamily.None;
        }

        private static int GetGradePercent(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return GradeRarePercent;
                case EquipmentGrade.Epic: return GradeEpicPercent;
                default: return GradeStandardPercent;
            }
        }

        private static int ApplyPercent(int value, int percent)
        {
            // A base of 0 stays 0, so a range starting at 0 keeps its minimum at 0 through every
            // step.
            return value > 0 && percent > 0
                ? (value * percent + GradeStandardPercent / 2) / GradeStandardPercent
                : 0;
        }

        /// <summary>
        /// These are percents of the D1 authored range per division, and lookups clamp to 1..8.
        /// </summary>
        private static readonly int[] divisionProgressionPercent =
        {
            // Index 0 is intentionally unused so divisions 1-8 read naturally.
            100, // D0 inherited/unset
            100, // D1
            200, // D2
            360, // D3
            520, // D4
            720, // D5
            960, // D6
            1240, // D7
            1560  // D8
        };

        private static readonly int[,] falchionBaseRanges =
        {
            // Index 0 is intentionally unused.
            { 23, 27 }, // D0 inherited/unset
            { 23, 27 }, // D1
            { 45, 55 }, // D2
            { 81, 99 }, // D3
            { 117, 143 }, // D4
            { 162, 198 }, // D5
            { 216, 264 }, // D6
            { 279, 341 }, // D7
            { 351, 429 }  // D8
        };

        private static readonly int[,] twoHandedAxeBaseRanges =
        {
            // Index 0 is intentionally unused.
            { 42, 56 }, // D0 inherited/unset
            { 42, 56 }, // D1
            { 83, 113 }, // D2
            { 150, 204 }, // D3
            { 217, 293 }, // D4
            { 300, 406 }, // D5
            { 400, 542 }, // D6
            { 518, 700 }, // D7
            { 651, 881 }  // D8
        };

        private enum WeaponFamily
        {
            None,
            Falchion,
            TwoHandedAxe
        }
    }
}
