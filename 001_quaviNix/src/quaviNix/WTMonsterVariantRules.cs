/*
 * Decides a monster spawn's reward tier (Normal, Champion or Giant), the health, damage and XP
 * multipliers and name prefix for each tier, and when an untouched Giant has idled too long. Only
 * killed respawns can be promoted. The chance and minimum-level constants also gate
 * GetEquipmentRewardPlan.
 */
using UnityEngine;

namespace quaviNix
{
    public static class WTMonsterVariantRules
    {
        public const float ChampionChance = 0.05f;
        public const float GiantChance = 0.015f;
        public const int ChampionMinimumLevel = 1;
        public const int GiantMinimumLevel = 8;

        /// <summary>
        /// 15 minutes, compared in GiantIdleExpired against timestamps measured in seconds.
        /// </summary>
        public const double GiantIdleSeconds = 15d * 60d;

        public static MonsterSpawnRewardTier Roll(int level, float unitRoll)
        {
            // Every world spawn begins as Normal. The server may still promote
            // a later killed respawn.
            return Roll(level, unitRoll, false);
        }

        /// <summary>
        /// A single roll picks the tier. From level 8 up, a roll below 0.015 gives Giant and a roll
        /// from 0.015 to 0.065 gives Champion, so Champion keeps its 5 percent band. Below level 8,
        /// a roll under 0.05 gives Champion. Rolls outside 0 to 1 are clamped.
        /// </summary>
        public static MonsterSpawnRewardTier Roll(
            int level, float unitRoll, bool killedRespawn)
        {
            if (!killedRespawn) return MonsterSpawnRewardTier.Normal;
            float roll = Mathf.Clamp01(unitRoll);
            bool giantEligible = level >= GiantMinimumLevel;
            if (giantEligible && roll < GiantChance) return MonsterSpawnRewardTier.Giant;
            float championChance = giantEligible ? 0.065f : ChampionChance;
            if (level >= ChampionMinimumLevel && roll < championChance)
                return MonsterSpawnRewardTier.Champion;
            return MonsterSpawnRewardTier.Normal;
        }

        public static bool GiantIdleExpired(
            bool isGiant, bool inCombat, bool struckByPlayer,
            double spawnedAt, double lastPlayerStrikeAt, double now)
        {
            if (!isGiant || inCombat) return false;
            // The clock restarts at the last player strike, and a Giant that was never struck
            // counts from its spawn. Example: spawned at 100 and never struck, it expires once now
            // reaches 1000.
            double referenceTime = struckByPlayer ? lastPlayerStrikeAt : spawnedAt;
            return now - referenceTime >= GiantIdleSeconds;
        }

        public static float HealthMultiplier(MonsterSpawnRewardTier tier)
        {
            switch (tier)
            {
                case MonsterSpawnRewardTier.Champion: return 2.5f;
                case MonsterSpawnRewardTier.Giant: return 8f;
                default: return 1f;
            }
        }

        public static float DamageMultiplier(MonsterSpawnRewardTier tier)
        {
            switch (tier)
            {
                case MonsterSpawnRewardTier.Champion: return 1.3f;
                case MonsterSpawnRewardTier.Giant: return 2f;
                default: return 1f;
            }
        }

        public static float ExperienceMultiplier(MonsterSpawnRewardTier tier)
        {
            switch (tier)
            {
                case MonsterSpawnRewardTier.Champion: return 2f;
                case MonsterSpawnRewardTier.Giant: return 6f;
                default: return 1f;
            }
        }

        public static long ScaleExperience(
            long intrinsic, MonsterSpawnRewardTier tier)
        {
            if (intrinsic <= 0L) return 0L;
            // Uses the same factors as ExperienceMultiplier, as integers. Products that would
            // overflow saturate at long.MaxValue, and input of 0 or less gives 0. Example: 100 XP
            // on a Giant becomes 600.
            long multiplier = tier == MonsterSpawnRewardTier.Giant ? 6L :
                tier == MonsterSpawnRewardTier.Champion ? 2L : 1L;
            return intrinsic <= long.MaxValue / multiplier
                ? intrinsic * multiplier
                : long.MaxValue;
        }

        public static string DisplayPrefix(MonsterSpawnRewardTier tier)
        {
            switch (tier)
            {
                // Prefixes end in a space so they can go straight in front of the monster name;
                // Normal gets an empty prefix.
                case MonsterSpawnRewardTier.Champion: return "Demon-Marked ";
                case MonsterSpawnRewardTier.Giant: return "Demon-Chosen ";
                default: return "";
            }
        }
    }
}
