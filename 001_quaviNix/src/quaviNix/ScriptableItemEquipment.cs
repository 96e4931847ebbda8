/*
 * Maps equipment grade to tooltip and ground-loot colors, and turns an item's three secondary stat
 * lines into gameplay numbers. A line's rating is the product of the item's division value, its
 * grade multiplier and its reroll effectiveness. Equipped ratings of one type are summed across
 * usable slots and divided by a level-scaled rating-per-point to give power points, which each
 * stat then scales into a fraction or percent. The Equipped helpers chain these steps for a whole
 * equipment set, the potion helpers apply the result to a heal or mana amount, and
 * FormatLineEffect renders the same numbers as tooltip text. Penetration lines still load and
 * format but contribute no rating.
 */
using UnityEngine;

namespace quaviNix
{
    public static class EquipmentRarityPresentation
    {
        public const string StandardHex = "#F5F5F5";
        public const string RareHex = "#0288D1";
        public const string EpicHex = "#6B3FA0";
        public const string MagicalHex = "#00A86B";

        public static readonly Color GoldParticleColor = new Color(1f, 0.82f, 0.28f, 0.9f);
        public static readonly Color NeutralParticleColor = new Color(0.86f, 0.9f, 0.96f, 0.85f);
        /// <summary>
        /// Built during static initialization through HexToColor, so it gets the same 0.9 alpha as
        /// the Rare and Epic loot colors.
        /// </summary>
        public static readonly Color MagicalParticleColor = HexToColor(MagicalHex, 0.9f);

        public static string TooltipTitleColorHex(EquipmentGrade grade)
        {
            // Any grade other than Rare or Epic, Standard included, gets the near-white standard
            // title color.
            switch (grade)
            {
                case EquipmentGrade.Rare: return RareHex;
                case EquipmentGrade.Epic: return EpicHex;
                default: return StandardHex;
            }
        }

        public static Color GroundLootParticleColor(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return HexToColor(RareHex, 0.9f);
                case EquipmentGrade.Epic: return HexToColor(EpicHex, 0.9f);
                default: return NeutralParticleColor;
            }
        }

        /// <summary>
        /// If the string does not parse as an HTML color, white is used. The given alpha then
        /// overwrites whatever alpha the hex carried.
        /// </summary>
        public static Color HexToColor(string hex, float alpha)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out Color color)) color = Color.white;
            color.a = alpha;
            return color;
        }
    }

    public static class EquipmentSecondaryStatEffects
    {
        /// <summary>
        /// Indexed by division minus one: division 1 gives 10 rating per line and division 8 gives
        /// 80.
        /// </summary>
        static readonly int[] RatingPerDivision = { 10, 18, 28, 40, 52, 63, 72, 80 };
        /// <summary>
        /// Character levels at which rating-per-power-point is pinned. RatingPowerAnchors holds the
        /// value for each of these levels in the same position, so both arrays must keep equal
        /// length.
        /// </summary>
        static readonly int[] RatingLevelAnchors = { 1, 8, 18, 28, 38, 46, 52, 58, 60 };
        /// <summary>
        /// The last two entries are both 80, so levels 58 through 60 all need 80 rating per point.
        /// </summary>
        static readonly float[] RatingPowerAnchors = { 10f, 18f, 28f, 40f, 52f, 63f, 72f, 80f, 80f };

        public const float GradeStandardMultiplier = 1f;
        public const float GradeRareMultiplier = 1.10f;
        public const float GradeEpicMultiplier = 1.20f;

        public const float CriticalChancePerPowerPoint = 0.01f;   // 8 power = 8%
        public const float TempoRawPercentPerPowerPoint = 1f;     // 20 power = 20%
        public const float SkillDamagePercentPerPowerPoint = 0.01f;
        public const float WillpowerPotionPotencyPerPowerPoint = 0.03f;
        public const float RecoveryPotionPotencyPerPowerPoint = 0.03f;
        public const float ResolvePvpReductionPerPowerPoint = 0.015f;
        public const float ResolvePvpReductionCap = 0.20f;
        public const float TempoDiminishingRating = 80f;
        public const float TempoMaximumReduction = 0.40f;

        public static int GetRatingPerLine(int division)
        {
            // Divisions outside 1..8 clamp to the ends: 0 or below reads 10, and 12 reads 80.
            // Division 3 reads 28.
            return RatingPerDivision[Mathf.Clamp(division, 1, 8) - 1];
        }

        public static float GetGradeMultiplier(EquipmentGrade grade)
        {
            switch (grade)
            {
                case EquipmentGrade.Rare: return GradeRareMultiplier;
                case EquipmentGrade.Epic: return GradeEpicMultiplier;
                default: return GradeStandardMultiplier;
            }
        }

        // Rating needed for one power point is fixed at the reference levels
        // (1 / 8 / 18 / 28 / 38 / 46 / 52 / 58 / 60); intermediate levels interpolate.
        public static float RatingPerPowerPoint(int characterLevel)
        {
            int clampedLevel = Mathf.Clamp(characterLevel, 1, 60);
            // Walks the anchor pairs in order and interpolates inside the first segment whose
            // upper level is at least the clamped level. For example, level 13 falls in 8..18, so
            // t = 0.5 and lerp(18, 28, 0.5) = 23 rating per point.
            for (int segment = 0; segment < RatingLevelAnchors.Length - 1; segment++)
            {
                int fromLevel = RatingLevelAnchors[segment];
                int toLevel = RatingLevelAnchors[segment + 1];
                if (clampedLevel <= toLevel)
                {
                    float t = (clampedLevel - fromLevel) / (float)(toLevel - fromLevel);
                    return Mathf.Lerp(RatingPowerAnchors[segment], RatingPowerAnchors[segment + 1], t);
                }
            }

            // Fallback only: because the level is clamped to 60, the last segment (58..60) returns
            // first.
            return RatingPowerAnchors[RatingPowerAnchors.Length - 1];
        }

        public static float GetPowerPoints(float effectiveRating, int characterLevel)
        {
            // Negative ratings count as zero. For example, 46 rating at level 13 gives 46 / 23 = 2
            // power points.
            return Mathf.Max(0f, effectiveRating) / RatingPerPowerPoint(characterLevel);
        }

        public static float GetItemRating(Item item, int secondarySlot)
        {
            EquipmentItem equipmentData = item.data as EquipmentItem;
            // Non-equipment items and slot indices outside 0..2 contribute no rating.
            if (equipmentData == null || secondarySlot < 0 || secondarySlot >= 3) return 0f;
            if (!EquipmentSecondaryStatRoller.IsPersistedType(item.GetEquipmentSecondaryStat(secondarySlot))) return 0f;
            if (item.GetEquipmentSecondaryStat(secondarySlot) == EquipmentSecondaryStatType.Penetration) return 0f;
            // For example, a division 3 Epic item with a Precision line rerolled twice gives 28 ×
            // 1.2 × 0.8 = 26.88.
            return GetRatingPerLine(equipmentData.division)
                * GetGradeMultiplier(equipmentData.grade)
                * GetEffectiveness(item, secondarySlot);
        }

        public static float GetEquippedTotal(Equipment equipment, EquipmentSecondaryStatType type)
        {
            // Penetration is excluded up front, matching GetItemRating, which returns 0 for it.
            if (equipment == null || type == EquipmentSecondaryStatType.Penetration) return 0f;
            float total = 0f;
            foreach (ItemSlot slot in equipment.slots)
            {
                // Empty slots and items whose durability check fails are skipped, so broken gear
                // adds nothing.
                if (slot.amount <= 0 || !slot.item.CheckDurability()) continue;
                // All three secondary lines are checked, so an item carrying the same type on
                // several lines adds each of them.
                for (int i = 0; i < 3; ++i)
                {
                    if (slot.item.GetEquipmentSecondaryStat(i) == type)
                        total += GetItemRating(slot.item, i);
                }
            }
            return total;
        }

        public static int GetCharacterLevel(Equipment equipment)
        {
            PlayerEquipment player = equipment as PlayerEquipment;
            // Non-player equipment, or a player without a level component, is treated as level 1,
            // which has the lowest rating-per-point.
            return player != null && player.player != null && player.player.level != null
                ? player.player.level.current
                : 1;
        }

        public static float GetCriticalChance(float rating, int characterLevel)
        {
            return GetPowerPoints(rating, characterLevel) * CriticalChancePerPowerPoint;
        }

        public static float GetTempoRawPercent(float rating, int characterLevel)
        {
            // Unlike the other getters, this returns a percent rather than a fraction, and
            // GetTempoReduction takes it in that form.
            return GetPowerPoints(rating, characterLevel) * TempoRawPercentPerPowerPoint;
        }

        public static float GetSkillDamagePercent(float rating, int characterLevel)
        {
            return Mathf.Max(0f, GetPowerPoints(rating, characterLevel) * SkillDamagePercentPerPowerPoint);
        }

        public static float GetWillpowerPotionPotency(float rating, int characterLevel)
        {
            return Mathf.Max(0f, GetPowerPoints(rating, characterLevel) * WillpowerPotionPotencyPerPowerPoint);
        }

        public static float GetRecoveryPotionPotency(float rating, int characterLevel)
        {
            return Mathf.Max(0f, GetPowerPoints(rating, characterLevel) * RecoveryPotionPotencyPerPowerPoint);
        }

        public static float GetResolvePvpReduction(float rating, int characterLevel)
        {
            // Capped at 0.20. At 0.015 per point the cap is reached at about 13.3 power points, so
            // 14 points would compute 0.21 and return 0.20.
            return Mathf.Min(ResolvePvpReductionCap,
                Mathf.Max(0f, GetPowerPoints(rating, characterLevel) * ResolvePvpReductionPerPowerPoint));
        }

        public static float GetEquippedSkillDamagePercent(Equipment equipment)
        {
            // Each Equipped helper sums the matching lines of the set and converts them at the
            // wearer's level. A null set gives 0.
            return equipment == null ? 0f : GetSkillDamagePercent(
                GetEquippedTotal(equipment, EquipmentSecondaryStatType.SkillDamage), GetCharacterLevel(equipment));
        }

        public static float GetEquippedResolvePvpReduction(Equipment equipment)
        {
            return equipment == null ? 0f : GetResolvePvpReduction(
                GetEquippedTotal(equipment, EquipmentSecondaryStatType.Resolve), GetCharacterLevel(equipment));
        }

        public static float GetEquippedWillpowerPotionPotency(Equipment equipment)
        {
            return equipment == null ? 0f : GetWillpowerPotionPotency(
                GetEquippedTotal(equipment, EquipmentSecondaryStatType.Willpower), GetCharacterLevel(equipment));
        }

        public static float GetEquippedRecoveryPotionPotency(Equipment equipment)
        {
            return equipment == null ? 0f : GetRecoveryPotionPotency(
                GetEquippedTotal(equipment, EquipmentSecondaryStatType.Recovery), GetCharacterLevel(equipment));
        }

        public static int ApplyManaPotionPotency(Player player, int baseAmount)
        {
            // With no player, or with a zero or negative amount, no potency is applied: positive
            // amounts pass through unchanged and negatives become 0.
            if (player == null || baseAmount <= 0) return Mathf.Max(0, baseAmount);
            float potency = GetEquippedWillpowerPotionPotency(player.equipment);
            // For example, 100 base mana with 0.06 potency gives RoundToInt(106) = 106.
            return Mathf.Max(0, Mathf.RoundToInt(baseAmount * (1f + potency)));
        }

        public static int ApplyHealthPotionPotency(Player player, int baseAmount)
        {
            if (player == null || baseAmount <= 0) return Mathf.Max(0, baseAmount);
            float potency = GetEquippedRecoveryPotionPotency(player.equipment);
            // Uses the same rounding as the mana version: 75 health with 0.03 potency gives 77.25,
            // which rounds to 77.
            return Mathf.Max(0, Mathf.RoundToInt(baseAmount * (1f + potency)));
        }

        // Obsolete item-level Penetration is compatibility-only: stored lines remain
        // safe to load, but these neutral APIs never grant or apply a combat effect.
        public static float GetPenetrationPercent(float rating, int characterLevel) { return 0f; }

        public static int GetPenetratedArmor(int armor, float penetrationPercent)
        {
            // Armor is floored at 0 and the percent is clamped to 0..1. For example, 200 armor at
            // 0.25 gives 150, while the 0 from GetPenetrationPercent leaves armor unchanged.
            return Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0, armor) * (1f - Mathf.Clamp01(penetrationPercent))));
        }

        // Precision rerolls cost 10% effectiveness per reroll of that exact line;
        // full reforging costs the whole item 5% per reforge.
        public static float GetEffectiveness(Item item, int slotIndex)
        {
            // Precision counts rerolls per line, so other lines keep full effectiveness. Two
            // rerolls give 0.8, and 10 or more give 0.
            if (item.secondaryRerollMode == EquipmentSecondaryRerollMode.Precision)
                return Mathf.Clamp01(1f - 0.10f * item.GetEquipmentSecondaryRerollCount(slotIndex));
            // Full reforge counts reforges for the whole item, so every line shares the penalty.
            // Four reforges give 0.8, and 20 or more give 0.
            if (item.secondaryRerollMode == EquipmentSecondaryRerollMode.FullReforge)
                return Mathf.Clamp01(1f - 0.05f * item.secondaryFullReforgeCount);
            // Any other reroll mode leaves lines at full effectiveness.
            return 1f;
        }

        // Positive Tempo has diminishing returns and never reduces more than 40%.
        public static float GetTempoReduction(float rawTempoPercent)
        {
            if (rawTempoPercent <= 0f) return 0f;
            // Hyperbolic curve: 20 raw gives 20 / 100 = 0.2, and 80 raw gives 0.5, which the cap
            // cuts to 0.4. The cap applies from about 53.3 raw onward.
            float raw = rawTempoPercent / (rawTempoPercent + TempoDiminishingRating);
            return Mathf.Min(TempoMaximumReduction, Mathf.Max(0f, raw));
        }

        public static float ApplyTempoToDuration(float duration, float rawTempoPercent, float benefitMultiplier = 1f)
        {
            // The benefit multiplier is clamped to 0..1, so it can only shrink the reduction. For
            // example, a 10 s duration with 20 raw and a multiplier of 0.5 gives a reduction of
            // 0.1 and a result of 9 s.
            float reduction = GetTempoReduction(rawTempoPercent) * Mathf.Clamp01(benefitMultiplier);
            return Mathf.Max(0f, duration * (1f - reduction));
        }

        public static string FormatLineEffect(EquipmentSecondaryStatType type, float rating, int characterLevel = 1)
        {
            switch (type)
            {
                case EquipmentSecondaryStatType.CriticalChance:
                    // Fractional stats are multiplied by 100 for display. Tempo below is already a
                    // percent and is shown unscaled.
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetCriticalChance(rating, characterLevel) * 100f) + ElriTec.WTLocalization.Get("item.crit_suffix");
                case EquipmentSecondaryStatType.Tempo:
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetTempoRawPercent(rating, characterLevel)) + ElriTec.WTLocalization.Get("item.tempo_suffix");
                case EquipmentSecondaryStatType.SkillDamage:
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetSkillDamagePercent(rating, characterLevel) * 100f) + ElriTec.WTLocalization.Get("item.skill_damage_suffix");
                case EquipmentSecondaryStatType.Willpower:
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetWillpowerPotionPotency(rating, characterLevel) * 100f) + ElriTec.WTLocalization.Get("item.mana_potion_suffix");
                case EquipmentSecondaryStatType.Recovery:
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetRecoveryPotionPotency(rating, characterLevel) * 100f) + ElriTec.WTLocalization.Get("item.health_potion_suffix");
                case EquipmentSecondaryStatType.Resolve:
                    return "+" + ElriTec.WTLocalization.FormatDecimal(GetResolvePvpReduction(rating, characterLevel) * 100f) + ElriTec.WTLocalization.Get("item.player_reduction_suffix");
                case EquipmentSecondaryStatType.Penetration:
                    // Legacy data value: existing items may still store it, but it has
                    // no item-selection or combat effect.
                    return ElriTec.WTLocalization.Get("item.legacy_penetration");
                default:
                    // Unknown types render as empty text.
                    return string.Empty;
            }
        }
    }
}
