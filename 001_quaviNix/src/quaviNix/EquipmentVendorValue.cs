/*
 * Prices equipment for NPC buying and selling. Structured items are any rated body armor, shields
 * with maxDurability 100, and secondaries and weapons of divisions 1 to 3. Their price is a
 * per-division base times slot or type, grade and upgrade percents, and the sell price is a fixed
 * share of that computed buy price.
 */
using UnityEngine;

namespace quaviNix
{
    // Compute-on-read NPC buy pricing. The stored grade/upgrade fields are intentionally
    // the only source of truth, avoiding per-item price snapshots on character rows.
    //
    // Grade/quality remain optional modifiers. Old integer asset prices remain the
    // fallback for unstructured equipment.
    public static class EquipmentVendorValue
    {
        public const int GradeStandardPercent = 100;
        public const int GradeRarePercent = 175;
        public const int GradeEpicPercent = 300;
        public const int UpgradePercentPerLevel = 5;
        public const int ResalePercent = 25;

        public const int HelmetPercent = 100;
        public const int ShouldersPercent = 80;
        public const int ChestPercent = 150;
        public const int GlovesPercent = 70;
        public const int PantsPercent = 130;
        public const int BootsPercent = 70;
        public const int SecondaryPercent = 80;
        public const int MainWeaponPercent = 160;
        public const int LegacyShieldPercent = 90;
        /// <summary>
        /// These are base buy values per division, and lookups clamp to 1..8, so the array needs
        /// nine entries.
        /// </summary>
        private static readonly long[] standardUnitBaseBuyValues =
        {
            // Index 0 is intentionally unused so divisions 1-8 read naturally.
            400L,    // D0 inherited/unset
            400L,    // D1
            1900L,   // D2
            3200L,   // D3
            6000L,   // D4
            12000L,  // D5
            24000L,  // D6
            48000L,  // D7
            96000L   // D8
        };

        public static long ResolveNpcBuyPrice(Item item)
        {
            EquipmentItem equipment = item.data as EquipmentItem;
            return equipment != null && IsStructuredEquipment(equipment)
                ? ResolveNpcBuyPrice(equipment, item.UpgradeLevel)
                : item.data.buyPrice;
        }

        public static long ResolveNpcSellPrice(Item item)
        {
            EquipmentItem equipment = item.data as EquipmentItem;
            if (equipment != null && IsStructuredEquipment(equipment))
            {
                // A structured item flagged as not sellable sells for 0, while a sellable one
                // always gets at least 1 after the 25% share is rounded.
                if (!item.data.sellable) return 0;
                // For example, a buy price of 5985 sells for (5985 * 25 + 50) / 100 = 1496.
                long sellPrice = ApplyPercent(
                    ResolveNpcBuyPrice(equipment, item.UpgradeLevel),
                    ResalePercent);
                return sellPrice > 0 ? sellPrice : 1;
            }
            return item.data.sellPrice;
        }

        public static long ResolveNpcBuyPrice(
            EquipmentItem equipment, int upgradeLevel)
        {
            if (!IsStructuredEquipment(equipment))
            {
                // Unstructured equipment returns its asset buyPrice, and null equipment returns 0.
                return equipment != null ? equipment.buyPrice : 0;
            }

            int boundedUpgradeLevel = Mathf.Clamp(
                upgradeLevel, 0, equipment.MaxUpgradeLevel);
            // For example, D2 Chest at Rare, upgrade 4 (with a max of at least 4), gives 1900 *
            // 150% * 175% * 120% = 5985.
            return ApplyMultipliers(
                GetStandardUnitBaseBuyValue(equipment.division),
                GetSlotOrTypePercent(equipment),
                GetGradePercent(equipment.grade),
                GradeStandardPercent + UpgradePercentPerLevel * boundedUpgradeLevel);
        }

        public static long GetStandardUnitBaseBuyValue(int division)
        {
            int boundedDivision = Mathf.Clamp(
                division, 1, standardUnitBaseBuyValues.Length - 1);
            return standardUnitBaseBuyValues[boundedDivision];
        }

        /// <summary>
        /// Returns the same value as GetStandardUnitBaseBuyValue, and no slot percent is applied.
        /// </summary>
        public static long GetStandardChestBaseBuyValue(int division)
        {
            return GetStandardUnitBaseBuyValue(division);
        }

        public static int GetGradePercent(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return GradeRarePercent;
                case EquipmentGrade.Epic: return GradeEpicPercent;
                default: return GradeStandardPercent;
            }
        }

        public static bool IsStructuredEquipment(EquipmentItem equipment)
        {
            // Any one rule is enough, and the armor and shield tests reuse the rules from
            // EquipmentArmorRating.
            return IsStructuredArmor(equipment) ||
                   IsStructuredShield(equipment) ||
                   IsStructuredSecondary(equipment) ||
                   IsStructuredWeaponPricingCategory(equipment);
        }

        private static bool IsStructuredWeaponPricingCategory(EquipmentItem equipment)
        {
            return equipment is WeaponItem &&
                   equipment.division >= 1 &&
                   equipment.division <= 3;
        }

        private static bool IsStructuredSecondary(EquipmentItem equipment)
        {
            return SecondaryEquipment.IsSecondaryItem(equipment) &&
                   equipment.division >= 1 &&
                   equipment.division <= 3;
        }

        private static bool IsStructuredArmor(EquipmentItem equipment)
        {
            return EquipmentArmorRating.IsStructuredArmor(equipment);
        }

        private static bool IsStructuredShield(EquipmentItem equipment)
        {
            // Shields also need maxDurability to be exactly 100 to be priced from the tables.
            return EquipmentArmorRating.IsStructuredShield(equipment) &&
                   equipment.maxDurability == 100;
        }

        private static int GetSlotOrTypePercent(EquipmentItem equipment)
        {
            // A blank category prices at 0, even for weapons and secondaries, because this check
            // runs before the type checks.
            if (equipment == null || string.IsNullOrWhiteSpace(equipment.category))
            {
                return 0;
            }
            string category = equipment.category;
            // Weapons take 160% before any other test. Secondaries take 80% at divisions 1-3 and
            // 90% otherwise.
            if (equipment is WeaponItem) return MainWeaponPercent;
            if (SecondaryEquipment.IsSecondaryItem(equipment))
            {
                return equipment.division >= 1 && equipment.division <= 3
                    ? SecondaryPercent
                    : LegacyShieldPercent;
            }
            if (category.StartsWith("Head") || category.StartsWith("Helmet")) return HelmetPercent;
            if (category.StartsWith("Chest")) return ChestPercent;
            if (category.StartsWith("Legs") || category.StartsWith("Pants")) return PantsPercent;
            if (category.StartsWith("Shoulders")) return ShouldersPercent;
            if (category.StartsWith("Feet") || category.StartsWith("Boots")) return BootsPercent;
            if (category.StartsWith("Hands") || category.StartsWith("Gloves")) return GlovesPercent;
            return 0;
        }

        private static long ApplyPercent(long value, int percent)
        {
            // Rounds halves up in the same way as the armor code, and is used here for the resale
            // share.
            return value > 0 && percent > 0
                ? (value * percent + GradeStandardPercent / 2) / GradeStandardPercent
                : 0;
        }

        private static long ApplyMultipliers(
            long value,
            int slotPercent,
            int gradePercent,
            int upgradePercent)
        {
            // All three percents are multiplied first and the product is divided by 100^3 once, so
            // rounding happens a single time. Any non-positive input gives 0.
            return value <= 0 || slotPercent <= 0 || gradePercent <= 0 || upgradePercent <= 0
                ? 0
                : (value * slotPercent * gradePercent * upgradePercent +
                   GradeStandardPercent * GradeStandardPercent * GradeStandardPercent / 2)
                  / (GradeStandardPercent * GradeStandardPercent * GradeStandardPercent);
        }
    }
}
