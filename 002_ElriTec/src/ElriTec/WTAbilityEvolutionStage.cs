/*
 * Maps a specialization, an exact skill name and a character level to the highest unlocked
 * evolution threshold, then turns that stage into tuning values for Bloodforged and Bloodmender
 * abilities. Every helper calls Resolve with a fixed specialization and name. A name that matches
 * no case yields stage 0, and the helper then returns its base value.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public static class WTAbilityEvolutionStage
    {
        public static int Resolve(SpecializationId specialization, string canonicalSkillName, int characterLevel)
        {
            // Levels below 1 are treated as 1; the returned stage is the threshold level itself
            // rather than a rank, so callers compare against those numbers.
            int level = Mathf.Max(1, characterLevel);
            if (specialization == SpecializationId.Bloodforged)
            {
                switch (canonicalSkillName)
                {
                    case "Blood Mend": return level >= 22 ? 22 : 0;
                    case "Bloodbound Blood Rebuke": return level >= 25 ? 25 : 0;
                    case "Crimson Bulwark": return level >= 28 ? 28 : 0;
                    // Two tiers: level 30 resolves to 19, and level 34 or above resolves to 34.
                    case "Sanguine Ground": return level >= 34 ? 34 : level >= 19 ? 19 : 0;
                    case "Crimson Cleave": return level >= 46 ? 46 : 0;
                    case "Bloodthirst Mastery": return level >= 42 ? 42 : 0;
                    case "Blood Plague": return level >= 55 ? 55 : 0;
                    case "Blood Surge": return level >= 60 ? 60 : 0;
                }
            }
            if (specialization == SpecializationId.Bloodmender)
            {
                switch (canonicalSkillName)
                {
                    case "Sanguine Brand": return level >= 55 ? 55 : level >= 16 ? 16 : 0;
                    case "Lifebloom": return level >= 19 ? 19 : 0;
                    case "Bloodbreak": return level >= 25 ? 25 : 0;
                    case "Hemocycle Mastery": return level >= 46 ? 46 : 0;
                    case "Blood Surge": return level >= 60 ? 60 : 0;
                }
            }
            return 0;
        }

        public static int SanguineGroundTargetCap(int characterLevel)
        {
            int stage = Resolve(SpecializationId.Bloodforged, "Sanguine Ground", characterLevel);
            // Level 10 gives 3 targets, level 20 gives 5 and level 40 gives 8.
            return stage >= 34 ? 8 : stage >= 19 ? 5 : 3;
        }

        public static float BulwarkIncomingDamageMultiplier(int characterLevel)
        {
            return Resolve(SpecializationId.Bloodforged, "Crimson Bulwark", characterLevel) >= 28 ? .75f : .8f;
        }

        public static int CrimsonMendAmount(int costBasisMaximumHealth, int totalIntelligence)
        {
            // Negative inputs count as zero and the result is at least 1; with maximum health 1000
            // and intelligence 10 it is 12 + 90 + 22 = 124.
            return Mathf.Max(1, Mathf.RoundToInt(12f + .09f * Mathf.Max(0, costBasisMaximumHealth) + 2.2f * Mathf.Max(0, totalIntelligence)));
        }

        public static float CleaveSecondaryDamageMultiplier(int characterLevel)
        {
            return Resolve(SpecializationId.Bloodforged, "Crimson Cleave", characterLevel) >= 46 ? .75f : .6f;
        }

        public static float BloodthirstRecoveryMultiplier(int characterLevel)
        {
            return Resolve(SpecializationId.Bloodforged, "Bloodthirst Mastery", characterLevel) >= 42 ? 1.4f : 1.3f;
        }

        /// <summary>
        /// Checks run in priority order: Bloodbreak wins at stage 25, then an active Blood Surge at
        /// 60, then Hemocycle Mastery at 46. A Bloodbreak below level 25 skips the other tiers and
        /// gets the clamped base value.
        /// </summary>
        public static float BloodmenderHemocycleConversion(int characterLevel, bool bloodSurgeActive, bool isBloodbreak, float authoredBaseConversion = .3f)
        {
            if (isBloodbreak && Resolve(SpecializationId.Bloodmender, "Bloodbreak", characterLevel) >= 25) return .60f;
            if (!isBloodbreak && bloodSurgeActive && Resolve(SpecializationId.Bloodmender, "Blood Surge", characterLevel) >= 60) return .50f;
            if (!isBloodbreak && Resolve(SpecializationId.Bloodmender, "Hemocycle Mastery", characterLevel) >= 46) return .36f;
            return Mathf.Clamp01(authoredBaseConversion);
        }

        public static float BloodbreakDamageCoefficient(int characterLevel)
        {
            return Resolve(SpecializationId.Bloodmender, "Bloodbreak", characterLevel) >= 25 ? .35f : .25f;
        }

        public static int SanguineBrandHealingRecipientCap(int characterLevel)
        {
            return Resolve(SpecializationId.Bloodmender, "Sanguine Brand", characterLevel) >= 55 ? 3 : 2;
        }

        public static int BloodforgedPlagueFeastHealAmount(int characterLevel, int costBasisMaximumHealth, int distinctLivingTargetsDamaged)
        {
            // Needs stage 55 and at least two distinct living targets; otherwise there is no heal.
            if (Resolve(SpecializationId.Bloodforged, "Blood Plague", characterLevel) < 55 || distinctLivingTargetsDamaged < 2)
                return 0;
            // Heals 0.3% of maximum health with a floor of 1, so 2000 health heals 6.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0, costBasisMaximumHealth) * .003f));
        }

        public static float LifebloomTriageMultiplier(int characterLevel, int currentHealth, int maximumHealth)
        {
            // Triage applies only strictly below half health: 49 of 100 qualifies and 50 of 100
            // does not. A base of 100 then becomes 120 in ApplyLifebloomTriage.
            return Resolve(SpecializationId.Bloodmender, "Lifebloom", characterLevel) >= 19 &&
                   maximumHealth > 0 && currentHealth >= 0 && currentHealth * 2 < maximumHealth
                ? 1.20f : 1f;
        }

        public static int ApplyLifebloomTriage(int baseAmount, int characterLevel, int currentHealth, int maximumHealth)
        {
            return Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0, baseAmount) *
                LifebloomTriageMultiplier(characterLevel, currentHealth, maximumHealth)));
        }

        public static bool BloodforgedSurgeDefenseActive(SpecializationId specialization, int characterLevel)
        {
            // Both checks are needed because Resolve also answers Blood Surge for Bloodmender.
            return specialization == SpecializationId.Bloodforged && Resolve(specialization, "Blood Surge", characterLevel) >= 60;
        }
    }
}
