/*
 * Works out the main-attribute and vitality bonuses that equipment grants. A base pair is chosen
 * by division from one of four nine-row tables, checking secondaries first, then weapons, then the
 * slot tier of body armor. The pair is scaled by a grade multiplier times an upgrade multiplier,
 * and each half is rounded to a whole number. GetMainAttribute decides which primary attribute the
 * main half feeds for a player, and GetCoreAttributeBonus hands out the resolved pair by
 * attribute. AppendTooltipLines shows the same resolved numbers as localized tooltip lines.
 */
using System.Text;
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// This is an immutable pair: main goes to the wearer's main attribute and vitality goes to
    /// Vitality, as GetCoreAttributeBonus hands them out.
    /// </summary>
    public readonly struct EquipmentCoreStatBudget
    {
        public readonly int main;
        public readonly int vitality;

        public EquipmentCoreStatBudget(int main, int vitality)
        {
            this.main = main;
            this.vitality = vitality;
        }
    }

    public static class EquipmentStatBudget
    {
        /// <summary>
        /// The grade and upgrade multipliers are multiplied together, and each upgrade level adds
        /// 8% on top of 1.00.
        /// </summary>
        public const float StandardRarityMultiplier = 1.00f;
        public const float RareRarityMultiplier = 1.10f;
        public const float EpicRarityMultiplier = 1.20f;
        public const float EnhancementMultiplierPerLevel = 0.08f;

        // Explicit major-slot pairs:
        // Chest, Legs, Head.
        private static readonly EquipmentCoreStatBudget[] majorArmor = new[]
        {
            new EquipmentCoreStatBudget(5, 3),
            new EquipmentCoreStatBudget(5, 3),
            new EquipmentCoreStatBudget(9, 4),
            new EquipmentCoreStatBudget(13, 7),
            new EquipmentCoreStatBudget(19, 10),
            new EquipmentCoreStatBudget(27, 13),
            new EquipmentCoreStatBudget(35, 18),
            new EquipmentCoreStatBudget(45, 23),
            new EquipmentCoreStatBudget(57, 29),
        };

        // Shoulders, Hands, Feet.
        private static readonly EquipmentCoreStatBudget[] minorArmor = new[]
        {
            new EquipmentCoreStatBudget(4, 2),
            new EquipmentCoreStatBudget(4, 2),
            new EquipmentCoreStatBudget(7, 3),
            new EquipmentCoreStatBudget(10, 5),
            new EquipmentCoreStatBudget(15, 7),
            new EquipmentCoreStatBudget(20, 10),
            new EquipmentCoreStatBudget(27, 13),
            new EquipmentCoreStatBudget(34, 17),
            new EquipmentCoreStatBudget(43, 22),
        };

        /// <summary>
        /// Rows are indexed by division, and row 0 is never read because every lookup clamps to
        /// 1..8. All four tables must keep nine rows.
        /// </summary>
        private static readonly EquipmentCoreStatBudget[] weapons = new[]
        {
            new EquipmentCoreStatBudget(6, 3),
            new EquipmentCoreStatBudget(6, 3),
            new EquipmentCoreStatBudget(11, 5),
            new EquipmentCoreStatBudget(16, 8),
            new EquipmentCoreStatBudget(24, 12),
            new EquipmentCoreStatBudget(32, 16),
            new EquipmentCoreStatBudget(43, 22),
            new EquipmentCoreStatBudget(55, 28),
            new EquipmentCoreStatBudget(70, 35),
        };

        /// <summary>
        /// This table is used for every item SecondaryEquipment recognises, shields included,
        /// before weapons or armor are considered.
        /// </summary>
        private static readonly EquipmentCoreStatBudget[] secondaries = new[]
        {
            new EquipmentCoreStatBudget(4, 2),
            new EquipmentCoreStatBudget(4, 2),
            new EquipmentCoreStatBudget(7, 4),
            new EquipmentCoreStatBudget(10, 6),
            new EquipmentCoreStatBudget(15, 8),
            new EquipmentCoreStatBudget(21, 12),
            new EquipmentCoreStatBudget(28, 15),
            new EquipmentCoreStatBudget(35, 20),
            new EquipmentCoreStatBudget(45, 25),
        };

        public static EquipmentCoreStatBudget Resolve(Item item)
        {
            EquipmentItem equipment = item.data as EquipmentItem;
            // Items whose data is not equipment get a zero pair.
            if (equipment == null) return new EquipmentCoreStatBudget(0, 0);
            return Resolve(equipment, item.UpgradeLevel);
        }

        public static EquipmentCoreStatBudget Resolve(
            EquipmentItem equipment, int upgradeLevel)
        {
            if (equipment == null) return new EquipmentCoreStatBudget(0, 0);

            // For example, D4 Major armor at Epic, upgrade 2 (with a max of at least 2), has base
            // 19/10 and multiplier 1.20 * 1.16 = 1.392, giving 26 main and 14 vitality.
            EquipmentCoreStatBudget baseBudget = GetStandardBaseBudget(equipment);
            float multiplier = GetRarityMultiplier(equipment.grade) *
                GetEnhancementMultiplier(upgradeLevel, equipment.MaxUpgradeLevel);

            return new EquipmentCoreStatBudget(
                Mathf.RoundToInt(baseBudget.main * multiplier),
                Mathf.RoundToInt(baseBudget.vitality * multiplier));
        }

        public static EquipmentCoreStatBudget GetStandardBaseBudget(EquipmentItem equipment)
        {
            if (equipment == null) return new EquipmentCoreStatBudget(0, 0);

            // Division is clamped to 1..8 here, so division 0 reads the D1 row.
            int division = Mathf.Clamp(equipment.division, 1, 8);
            // Order matters here: a secondary that is also a WeaponItem takes the secondary row,
            // and only items that are neither weapons nor secondaries reach the slot tier.
            if (SecondaryEquipment.IsSecondaryItem(equipment)) return secondaries[division];
            if (equipment is WeaponItem) return weapons[division];

            switch (GetSlotTier(equipment))
            {
                case EquipmentSlotBudgetTier.Minor: return minorArmor[division];
                case EquipmentSlotBudgetTier.Major: return majorArmor[division];
                // Slots outside both tiers grant no stats.
                default: return new EquipmentCoreStatBudget(0, 0);
            }
        }

        /// <summary>
        /// Lets callers look up an armor row by tier without an item, and Unsupported gives a zero
        /// pair.
        /// </summary>
        public static EquipmentCoreStatBudget GetArmorStandardBudget(
            int division, EquipmentSlotBudgetTier tier)
        {
            int boundedDivision = Mathf.Clamp(division, 1, 8);
            switch (tier)
            {
                case EquipmentSlotBudgetTier.Minor: return minorArmor[boundedDivision];
                case EquipmentSlotBudgetTier.Major: return majorArmor[boundedDivision];
                default: return new EquipmentCoreStatBudget(0, 0);
            }
        }

        public static EquipmentCoreStatBudget GetWeaponStandardBudget(int division)
        {
            return weapons[Mathf.Clamp(division, 1, 8)];
        }

        public static EquipmentCoreStatBudget GetSecondaryStandardBudget(int division)
        {
            return secondaries[Mathf.Clamp(division, 1, 8)];
        }

        public static float GetRarityMultiplier(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return RareRarityMultiplier;
                case EquipmentGrade.Epic: return EpicRarityMultiplier;
                default: return StandardRarityMultiplier;
            }
        }

        public static float GetEnhancementMultiplier(
            int upgradeLevel, int maximumUpgradeLevel)
        {
            // Negative levels count as 0 and levels past the maximum count as the maximum, so
            // upgrade 7 with a max of 5 gives 1.40.
            int boundedUpgradeLevel = Mathf.Clamp(
                upgradeLevel, 0, maximumUpgradeLevel);
            return 1.00f + EnhancementMultiplierPerLevel * boundedUpgradeLevel;
        }

        public static PrimaryAttributeType GetMainAttribute(Player player)
        {
            // Without a player, Strength is the default.
            if (player == null) return PrimaryAttributeType.Strength;

            // A listed specialization decides first, and any other value, None included, falls
            // through to the base-class checks below.
            switch (player.specialization)
            {
                case SpecializationId.Guardian:
                case SpecializationId.Berserker:
                case SpecializationId.Bloodforged:
                    return PrimaryAttributeType.Strength;
                case SpecializationId.VeilMaster:
                case SpecializationId.FrenzyClaws:
                case SpecializationId.Archer:
                case SpecializationId.Boltmaster:
                    return PrimaryAttributeType.Agility;
                case SpecializationId.Elementalist:
                case SpecializationId.Battlemage:
                case SpecializationId.Priest:
                case SpecializationId.WardKeeper:
                case SpecializationId.Bloodmender:
                    return PrimaryAttributeType.Intelligence;
            }

            // Rogue and Scout map to Agility, Mage and Acolyte map to Intelligence, and every
            // other base class maps to Strength.
            if (player.baseClass == PlayerBaseClass.Rogue ||
                player.baseClass == PlayerBaseClass.Scout)
            {
                return PrimaryAttributeType.Agility;
            }
            if (player.baseClass == PlayerBaseClass.Mage ||
                player.baseClass == PlayerBaseClass.Acolyte)
            {
                return PrimaryAttributeType.Intelligence;
            }
            return PrimaryAttributeType.Strength;
        }

        public static int GetCoreAttributeBonus(
            Item item,
            PrimaryAttributeType attribute,
            PrimaryAttributeType mainAttribute)
        {
            // Willpower never receives an equipment bonus, and the item is not resolved for it.
            if (attribute == PrimaryAttributeType.Willpower) return 0;

            EquipmentCoreStatBudget budget = Resolve(item);
            // Vitality always gets the vitality half, whatever the main attribute is. The main
            // half goes only to the attribute equal to mainAttribute, and any other attribute gets
            // 0.
            if (attribute == PrimaryAttributeType.Vitality)
            {
                return budget.vitality;
            }
            return attribute == mainAttribute ? budget.main : 0;
        }

        public static int GetPrimaryAttributeBonus(
            Item item, PrimaryAttributeType attribute)
        {
            // Only Vitality is answered here; unlike GetCoreAttributeBonus, this method never
            // returns the main half.
            return attribute == PrimaryAttributeType.Vitality
                ? Resolve(item).vitality
                : 0;
        }

        public static EquipmentSlotBudgetTier GetSlotTier(EquipmentItem equipment)
        {
            // Null equipment or a blank category is Unsupported, which gives a zero armor budget.
            if (equipment == null || string.IsNullOrWhiteSpace(equipment.category))
            {
                return EquipmentSlotBudgetTier.Unsupported;
            }

            string category = equipment.category;
            // Matching is by prefix: Chest, Legs/Pants and Head/Helmet are major, and Shoulders,
            // Hands/Gloves and Feet/Boots are minor.
            if (category.StartsWith("Chest") ||
                category.StartsWith("Legs") ||
                category.StartsWith("Pants") ||
                category.StartsWith("Head") ||
                category.StartsWith("Helmet"))
            {
                return EquipmentSlotBudgetTier.Major;
            }
            if (category.StartsWith("Shoulders") ||
                category.StartsWith("Hands") ||
                category.StartsWith("Gloves") ||
                category.StartsWith("Feet") ||
                category.StartsWith("Boots"))
            {
                return EquipmentSlotBudgetTier.Minor;
            }
            return EquipmentSlotBudgetTier.Unsupported;
        }

        public static void AppendTooltipLines(Item item, StringBuilder tip)
        {
            // Nothing is appended for a null builder or for an item whose data is not equipment.
            if (tip == null || !(item.data is EquipmentItem)) return;

            EquipmentCoreStatBudget budget = Resolve(item);
            // Zero halves are skipped, and each line that is shown starts with a newline so it
            // follows the existing tooltip text.
            if (budget.main > 0)
            {
                tip.Append("\n")
                    .Append(WTLocalization.Get("item.main_stat", budget.main));
            }
            if (budget.vitality > 0)
            {
                tip.Append("\n")
                    .Append(WTLocalization.Get("item.vitality_bonus", budget.vitality));
            }
        }
    }
}
