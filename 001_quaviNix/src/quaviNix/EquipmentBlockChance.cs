/*
 * Computes a shield's chance to block as a fraction by adding a per-division base, a flat grade
 * bonus and a per-upgrade bonus. Secondaries that are not shields block nothing, and other
 * unstructured equipment keeps its authored blockChanceBonus. Shield recognition is shared with
 * EquipmentArmorRating.
 */
using UnityEngine;

namespace quaviNix
{
    // Compute-on-read shield block chance.
    public static class EquipmentBlockChance
    {
        public const float GradeStandardBonus = 0f;
        public const float GradeRareBonus = 0.02f;
        public const float GradeEpicBonus = 0.04f;
        public const float UpgradeBonusPerLevel = 0.005f;

        /// <summary>
        /// Chances are fractions per division, and lookups clamp to 1..8, so index 0 is never read.
        /// </summary>
        private static readonly float[] shieldBaseChance =
        {
            0.04f, // D0 inherited default
            0.04f, // D1
            0.05f, // D2
            0.06f, // D3
            0.07f, // D4
            0.08f, // D5
            0.09f, // D6
            0.10f, // D7
            0.12f  // D8
        };

        public static float Resolve(Item item)
        {
            EquipmentItem shield = item.data as EquipmentItem;
            // An item whose CheckDurability call returns false blocks with a chance of 0.
            return shield != null && item.CheckDurability()
                ? Resolve(shield, item.UpgradeLevel)
                : 0f;
        }

        public static float Resolve(EquipmentItem equipment, int upgradeLevel)
        {
            if (equipment == null) return 0f;
            // Secondaries that are not shields, such as a quiver or tome, get 0 even if the asset
            // sets blockChanceBonus.
            if (SecondaryEquipment.IsSecondaryItem(equipment) &&
                !SecondaryEquipment.IsShield(equipment))
            {
                return 0f;
            }
            if (!IsStructuredShield(equipment))
            {
                return equipment.blockChanceBonus;
            }

            // The upgrade level is clamped to 0..MaxUpgradeLevel. For example, D4 Rare at upgrade
            // 3 gives 0.07 + 0.02 + 0.005 * 3 = 0.105.
            int boundedUpgrade = Mathf.Clamp(
                upgradeLevel, 0, equipment.MaxUpgradeLevel);
            return GetDivisionBaseChance(equipment.division) +
                GetGradeBonus(equipment.grade) +
                UpgradeBonusPerLevel * boundedUpgrade;
        }

        public static float GetDivisionBaseChance(int division)
        {
            int boundedDivision = Mathf.Clamp(
                division, 1, shieldBaseChance.Length - 1);
            return shieldBaseChance[boundedDivision];
        }

        public static float GetGradeBonus(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return GradeRareBonus;
                case EquipmentGrade.Epic: return GradeEpicBonus;
                default: return GradeStandardBonus;
            }
        }

        public static bool IsStructuredShield(EquipmentItem equipment)
        {
            return EquipmentArmorRating.IsStructuredShield(equipment);
        }
    }
}
