/*
 * Turns an equipment item's division, armor category, slot category and grade into an armor value.
 * Resolve picks a route: body armor whose category and slot both carry a nonzero percent goes
 * through ResolveArmor, shields recognised by SecondaryEquipment go through ResolveShield, and
 * anything else keeps its own defenseBonus. Both routes first find an ungraded base, and then
 * apply the grade percent last. That base comes from the light-chest table scaled by integer
 * percents, from fixed D1 values, or from PlayerStatBalance at D8. All scaling goes through
 * ApplyPercent, which rounds to the nearest whole number and turns any non-positive input into 0.
 */
using UnityEngine;

namespace quaviNix
{
    // Compute-on-read armor table for standard equipment.
    // D8 armor reads its reference values from the serialized stat balance.
    public static class EquipmentArmorRating
    {
        /// <summary>
        /// These percents are all out of 100. GradeStandardPercent is also the divisor inside
        /// ApplyPercent and the Light and Chest factor, so changing it rescales every result, not
        /// just graded ones.
        /// </summary>
        public const int GradeStandardPercent = 100;
        public const int GradeRarePercent = 110;
        public const int GradeEpicPercent = 120;
        /// <summary>
        /// A shield's base is this percent of the Heavy chest value for its division, so D3 gives
        /// 58, then 87 as Heavy chest, then 218.
        /// </summary>
        public const int ShieldHeavyChestPercent = 250;

        private const int D1HeavyChestArmor = 32;
        private const int D1HeavyLegsArmor = 29;
        private const int D1HeavyShouldersArmor = 17;
        private const int D1HeavyFeetArmor = 16;
        private const int D1HeavyHandsArmor = 15;
        private const int D1ShieldArmor = 99;
        /// <summary>
        /// These are Light chest reference values per division. GetLightChestBaseArmor clamps
        /// lookups to 1..8, so the array must keep nine entries.
        /// </summary>
        private static readonly int[] lightChestBaseArmor =
        {
            // Index 0 is intentionally unused so divisions 1-8 read naturally.
            23, 23, 38, 58, 84, 116, 154, 198, 250
        };

        public static int Resolve(Item item)
        {
            EquipmentItem equipment = item.data as EquipmentItem;
            // Items whose data is not equipment resolve to 0 armor rather than to any fallback.
            return equipment != null ? Resolve(equipment, item.UpgradeLevel) : 0;
        }

        public static int Resolve(EquipmentItem equipment, int upgradeLevel)
        {
            if (equipment == null) return 0;
            // Armor is tested before shield, so an item that meets both rules is rated as armor.
            if (IsStructuredArmor(equipment)) return ResolveArmor(equipment, upgradeLevel);
            if (IsStructuredShield(equipment)) return ResolveShield(equipment, upgradeLevel);
            // Unstructured equipment keeps its asset-authored defenseBonus unchanged, and grade is
            // not applied to it.
            return equipment.defenseBonus;
        }

        public static int ResolveArmor(EquipmentItem equipment, int upgradeLevel)
        {
            if (!IsStructuredArmor(equipment)) return 0;

            // D8 reads serialized balance values, and D1 Heavy uses its fixed per-slot values. Every
            // other case scales the light-chest table by category, then slot. Example D3 Heavy
            // Legs: 58 * 150% = 87, then * 90% = 78; at Rare, 78 * 110% = 86. upgradeLevel does
            // not affect armor.
            int d1HeavyArmor = equipment.division == 1 &&
                               equipment.armorCategory == EquipmentArmorCategory.Heavy
                ? GetD1HeavyArmor(equipment.category)
                : 0;
            int chestBaseArmor = equipment.division == 8
                ? GetSerializedD8Armor(equipment.armorCategory, equipment.category)
                : d1HeavyArmor > 0
                    ? d1HeavyArmor
                    : ApplyPercent(
                        ApplyPercent(
                            GetLightChestBaseArmor(equipment.division),
                            GetCategoryPercent(equipment.armorCategory)),
                        GetSlotPercent(equipment.category));
            // Grade applies on every route, including the D8 serialized and D1 fixed values. A
            // Rare D1 Heavy Chest gives 32 * 110% = (3520 + 50) / 100 = 35.
            return ApplyPercent(
                chestBaseArmor,
                GetGradePercent(equipment.grade));
        }

        public static int ResolveShield(EquipmentItem equipment, int upgradeLevel)
        {
            if (!IsStructuredShield(equipment)) return 0;

            // D8 and D1 shields skip the table. Other divisions take the Heavy chest value and
            // then ShieldHeavyChestPercent; for example, D3 Epic gives 58 * 150% = 87, * 250% =
            // 218, and * 120% = 262.
            int chestBaseArmor = equipment.division == 8
                ? GetSerializedD8ShieldArmor()
                : equipment.division == 1
                    ? D1ShieldArmor
                    : ApplyPercent(
                        ApplyPercent(
                            GetLightChestBaseArmor(equipment.division),
                            GetCategoryPercent(EquipmentArmorCategory.Heavy)),
                        ShieldHeavyChestPercent);
            return ApplyPercent(chestBaseArmor, GetGradePercent(equipment.grade));
        }

        private static int GetSerializedD8Armor(
            EquipmentArmorCategory armorCategory, string category)
        {
            PlayerStatBalance balance = PlayerStatBalance.Instance;
            // Without a PlayerStatBalance instance, D8 armor becomes 0, and ApplyPercent keeps it
            // at 0 after grade.
            return balance != null ? balance.GetD8StandardArmor(armorCategory, category) : 0;
        }

        private static int GetSerializedD8ShieldArmor()
        {
            PlayerStatBalance balance = PlayerStatBalance.Instance;
            return balance != null ? balance.d8StandardShieldArmor : 0;
        }

        /// <summary>
        /// Returns 0 for blank or unlisted slots, which sends ResolveArmor to the scaled
        /// light-chest table instead.
        /// </summary>
        private static int GetD1HeavyArmor(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return 0;
            if (category.StartsWith("Chest")) return D1HeavyChestArmor;
            if (category.StartsWith("Legs") || category.StartsWith("Pants")) return D1HeavyLegsArmor;
            if (category.StartsWith("Shoulders")) return D1HeavyShouldersArmor;
            if (category.StartsWith("Feet") || category.StartsWith("Boots")) return D1HeavyFeetArmor;
            // Head has no fixed D1 heavy value; ResolveArmor then uses the scaled light-chest table.
            if (category.StartsWith("Hands") || category.StartsWith("Gloves")) return D1HeavyHandsArmor;
            return 0;
        }

        public static int GetLightChestBaseArmor(int division)
        {
            // Divisions below 1 read D1 and those above 8 read D8, so division 0 gives 23 and
            // division 12 gives 250, and index 0 is never read.
            int boundedDivision = Mathf.Clamp(division, 1, lightChestBaseArmor.Length - 1);
            return lightChestBaseArmor[boundedDivision];
        }

        public static int GetCategoryPercent(EquipmentArmorCategory category)
        {
            switch (category)
            {
                case EquipmentArmorCategory.Light: return GradeStandardPercent;
                case EquipmentArmorCategory.Medium: return 125;
                case EquipmentArmorCategory.Heavy: return 150;
                // Unknown categories give 0, which makes IsStructuredArmor false for the item.
                default: return 0;
            }
        }

        public static int GetSlotPercent(string category)
        {
            // Slots are matched by prefix in this order, so a category such as "ChestPlate" counts
            // as Chest, and 0 marks an unsupported slot.
            if (string.IsNullOrWhiteSpace(category)) return 0;
            if (category.StartsWith("Chest")) return GradeStandardPercent;
            if (category.StartsWith("Legs") || category.StartsWith("Pants")) return 90;
            if (category.StartsWith("Head") || category.StartsWith("Helmet")) return 70;
            if (category.StartsWith("Shoulders")) return 55;
            if (category.StartsWith("Feet") || category.StartsWith("Boots")) return 50;
            if (category.StartsWith("Hands") || category.StartsWith("Gloves")) return 45;
            return 0;
        }

        public static int GetGradePercent(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return GradeRarePercent;
                case EquipmentGrade.Epic: return GradeEpicPercent;
                // Any grade other than Rare or Epic, including Standard, scales by 100%.
                default: return GradeStandardPercent;
            }
        }

        public static bool IsStructuredArmor(EquipmentItem equipment)
        {
            // Both percents must be positive, so an item needs a known armor category and a
            // recognised slot prefix.
            return equipment != null &&
                   GetCategoryPercent(equipment.armorCategory) > 0 &&
                   GetSlotPercent(equipment.category) > 0;
        }

        public static bool IsStructuredShield(EquipmentItem equipment)
        {
            return SecondaryEquipment.IsShield(equipment);
        }

        private static int ApplyPercent(int value, int percent)
        {
            // Adding half the divisor before integer division rounds halves up, so 23 * 45% =
            // (1035 + 50) / 100 = 10. A zero or negative value or percent yields 0.
            return value > 0 && percent > 0
                ? (value * percent + GradeStandardPercent / 2) / GradeStandardPercent
                : 0;
        }
    }
}
