using System.Collections.Generic;
using System;
using Mirror;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// BAL-3 reviewed Health/Mana economy and the deterministic level-60 estimate used
    /// by the held DPS gate. Values are designer-facing constants; tests and tools read
    /// the same source instead of keeping a second hidden balance copy.
    /// </summary>
    public static class WTResourceLoop
    {
        public const float PotionCooldownSeconds = 2f;

        /// <summary>
        /// DESIGN-QA-12 approved economy values. Standard Health/Mana equals the
        /// reviewed DESIGN-QA-11 potions; Grand Health/Mana replaces the temporary
        /// DESIGN-QA-11 Superior prototype. Cooldowns and shared cooldown remain held.
        /// </summary>
        public const int GrandHealthRestore = 350;
        public const int GrandManaRestore = 600;
        public const int StandardHealthRestore = 150;
        public const int StandardManaRestore = 200;
        public const float TargetStOomMin = 40f;
        public const float TargetStOomMax = 65f;
        public const float TargetAoeOomMin = 20f;
        public const float TargetAoeOomMax = 40f;
        public const float DerivedL60NormalInterval = 1.8f;
        public const int DerivedL60NormalMinDamage = 211;
        public const int DerivedL60NormalMaxDamage = 259;
        public const int RepresentativeDpsHealth = 3510;
        public const int RepresentativeDpsArmor = 1376;

        public static float ArmorMitigation(int armor, int level)
        {
            // The mitigation constant grows by 25 per level above 1; at level 60 it is 250 + 25 *
            // 59 = 1725.
            float constant = 250f + 25f * Mathf.Max(level - 1, 0);
            // Mitigation is capped at 75 percent; e.g. 1376 armor at level 60 gives 1376 / 3101,
            // about 0.444.
            return Mathf.Min(armor / (armor + Mathf.Max(constant, 1f)), 0.75f);
        }

        /// <summary>Post-mitigation damage per second without crit or spawn-zone variance.</summary>
        public static float PostMitigationDps(
            int minDamage, int maxDamage, float interval, int armor, int level)
        {
            // Average hit over interval, floored at 0.01 s to avoid division by zero; (211 + 259)
            // / 2 / 1.8 is about 130.6 before armor.
            return ((minDamage + maxDamage) * 0.5f / Mathf.Max(0.01f, interval))
                * (1f - ArmorMitigation(armor, level));
        }
        /// <summary>
        /// Tier arrays share indices with PotionMinLevels and the potion asset name arrays, so all
        /// five must stay the same length and order.
        /// </summary>
        public static readonly int[] HealthRestoreByTier = { 80, 150, 230, 300, 350 };
        public static readonly int[] ManaRestoreByTier = { 100, 200, 350, 480, 600 };
        public static readonly int[] PotionMinLevels = { 1, 18, 38, 52, 58 };

        /// <summary>
        /// DESIGN-QA-13B content correction: keep every pre-existing potion row,
        /// especially legacy Greater Health/Mana, at its shipped meaning. The
        /// newer Superior tier stays entirely within the current Division 6 curve;
        /// Grand remains the dedicated level 58 Division 7 consumable.
        /// </summary>
        public static readonly string[] HealthPotionAssetNames =
        {
            "Minor Health Potion",
            "Health Potion",
            "Greater Health Potion",
            "Superior Health Potion",
            "Grand Health Potion"
        };

        public static readonly string[] ManaPotionAssetNames =
        {
            "Minor Mana Potion",
            "Mana Potion",
            "Greater Mana Potion",
            "Superior Mana Potion",
            "Grand Mana Potion"
        };
    }

    /// <summary>One ability for the designer-facing Health/Mana loop estimate.</summary>
    public readonly struct WTResourceSkill
    {
        public readonly string name;
        public readonly int cost;
        public readonly float cooldown;
        public readonly float castTime;
        public WTResourceSkill(string name, int cost, float cooldown, float castTime = 0f)
        {
            this.name = name;
            this.cost = cost;
            this.cooldown = cooldown;
            this.castTime = castTime;
        }
    }

    /// <summary>
    /// Deterministic unlimited-range loop simulation. It estimates resource survival
    /// only; damage, execute and control balance remain outside this model.
    /// </summary>
    public static class WTResourceLoopSimulator
    {
        public static WTResourceSimResult Simulate(
            int maxMana,
            float regenPerSecond,
            IList<WTResourceSkill> skills,
            float limitSeconds = 180f,
            float potionAmount = 0f,
            float potionCooldown = WTResourceLoop.PotionCooldownSeconds)
        {
            double now = 0.0;
            double mana = maxMana;
            double castReady = 0.0;
            double gcdReady = 0.0;
            // Keys append the list index, so two skills with the same name keep separate
            // cooldowns.
            Dictionary<string, double> ready = new Dictionary<string, double>();
            for (int index = 0; index < skills.Count; ++index)
                ready[skills[index].name + index] = 0.0;

            int spent = 0, restored = 0, potions = 0;
            double nextPotion = 0.0;
            bool emptied = false;
            double emptyAt = 0.0;

            // Epsilon keeps floating point drift from running one extra iteration at the time
            // limit.
            while (now < limitSeconds - 1e-9)
            {
                // The next action waits for both the global cooldown and the current cast to
                // finish.
                double availableAt = Math.Max(now, Math.Max(gcdReady, castReady));
                if (availableAt > now)
                {
                    if (potionAmount > 0f)
                    {
                        // Potions are used on cooldown while waiting, regenerating mana up to each
                        // potion time first so the restore applies to the correct pool.
                        while (nextPotion < availableAt - 1e-12 && nextPotion <= limitSeconds)
                        {
                            mana = Math.Min(maxMana, mana + regenPerSecond * (nextPotion - now));
                            now = nextPotion;
                            // A potion is skipped (but its cooldown still advances) when mana is
                            // within half a point of full.
                            if (mana < maxMana - 0.5)
                            {
                                double gained = Math.Min(potionAmount, maxMana - mana);
                                mana += gained;
                                restored += (int)Math.Round(gained);
                                potions++;
                            }
                            nextPotion += potionCooldown;
                        }
                    }
                    double advanceTo = Math.Min(availableAt, limitSeconds);
                    mana = Math.Min(maxMana, mana + regenPerSecond * (advanceTo - now));
                    now = advanceTo;
                    continue;
                }

                int chosen = -1;
                for (int index = 0; index < skills.Count; ++index)
                {
                    // Skills are tried in list order, so earlier entries take priority whenever
                    // they are ready.
                    if (now + 1e-9 >= ready[skills[index].name + index])
                    {
                        chosen = index;
                        break;
                    }
                }

                if (chosen < 0)
                {
                    double firstReady = double.MaxValue;
                    foreach (double value in ready.Values)
                    {
                        if (value < firstReady)
                            firstReady = value;
                    }
                    // If no skill becomes ready before the limit, the run ends without running out
                    // of mana.
                    if (firstReady > limitSeconds)
                    {
                        now = limitSeconds;
                        break;
                    }
                    // Waiting for the first ready skill goes through the wait branch so regen and
                    // potions advance together.
                    castReady = Math.Max(castReady, firstReady);
                    continue;
                }

                WTResourceSkill skill = skills[chosen];
                // Running out is recorded at the first affordable-check failure; the loop does not
                // wait for regeneration to afford the skill.
                if (skill.cost > 0 && mana + 1e-6 < skill.cost)
                {
                    emptied = true;
                    emptyAt = now;
                    break;
                }

                mana -= skill.cost;
                spent += skill.cost;
                castReady = now + skill.castTime;
                // A fixed 1 second global cooldown starts at cast start, independent of castTime.
                gcdReady = now + 1.0;
                // Skill cooldown counts from cast completion, not cast start.
                ready[skill.name + chosen] = castReady + skill.cooldown;
                // Tiny nudge forces the next iteration to see the global cooldown as pending so
                // the wait branch handles regeneration.
                now += 1e-12;
            }

            // oomTime is -1 when mana never ran out within the limit.
            return new WTResourceSimResult
            {
                startMana = maxMana,
                oomTime = emptied ? (float)emptyAt : -1f,
                reachedOom = emptied,
                endMana = (int)Math.Round(mana),
                manaSpent = spent,
                manaRestored = restored,
                potions = potions
            };
        }
    }
}
