/*
 * Turns a killed monster into experience and ground drops. GetIntrinsicExperience builds a base XP
 * from the monster's WTMonsterRewardMetadata, either a manual value or one taken from the
 * WTExperienceCoreRules curve, and scales it by the monster's runtime spawn tier.
 * ApplyPlayerLevelRules then adjusts that value for the level gap and caps it, and
 * CalculatePlayerExperience chains the two steps. On the server, AwardKillRewards claims the death
 * once and spawns owned GroundLoot objects for gold, potions, equipment and extra items, using
 * either the metadata's authored loot profile or its flat chances. Monsters with no metadata get
 * package XP and no drops here, except starter monsters, which log an error and get nothing.
 */
using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    // Generic monsters without WTMonsterRewardMetadata must keep their existing
    // package gold/loot behavior. A WT metadata component opts into house drops.
    public static class WTMonsterRewardRules
    {
        /// <summary>
        /// How many equipment picks a kill grants. Each guaranteed selection drops whenever a legal
        /// item is found, while each independent roll drops only when its own equipmentDropChance
        /// roll succeeds.
        /// </summary>
        public struct EquipmentRewardPlan
        {
            public readonly int guaranteedSelections;
            public readonly int independentChanceRolls;

            public EquipmentRewardPlan(int guaranteedSelections, int independentChanceRolls)
            {
                this.guaranteedSelections = guaranteedSelections;
                this.independentChanceRolls = independentChanceRolls;
            }
        }

        /// <summary>
        /// Grades other than Normal and Elite get (0, 0), which makes AwardKillRewards skip every
        /// drop. A tier counts as Normal when the monster is below that tier's minimum level, so a
        /// level 5 Giant gets (0, 1) rather than (1, 3).
        /// </summary>
        public static EquipmentRewardPlan GetEquipmentRewardPlan(
            MonsterRewardGrade grade,
            MonsterSpawnRewardTier tier,
            int monsterLevel)
        {
            if (grade != MonsterRewardGrade.Normal && grade != MonsterRewardGrade.Elite)
                return new EquipmentRewardPlan(0, 0);
            if (tier == MonsterSpawnRewardTier.Giant && monsterLevel < WTMonsterVariantRules.GiantMinimumLevel)
                tier = MonsterSpawnRewardTier.Normal;
            if (tier == MonsterSpawnRewardTier.Champion && monsterLevel < WTMonsterVariantRules.ChampionMinimumLevel)
                tier = MonsterSpawnRewardTier.Normal;
            switch (tier)
            {
                case MonsterSpawnRewardTier.Champion: return new EquipmentRewardPlan(0, 2);
                case MonsterSpawnRewardTier.Giant: return new EquipmentRewardPlan(1, 3);
                default: return new EquipmentRewardPlan(0, 1);
            }
        }

        /// <summary>
        /// A null monster, or one without an IWTMonsterVariantState component, counts as Normal.
        /// </summary>
        private static MonsterSpawnRewardTier GetRuntimeSpawnTier(Monster monster)
        {
            IWTMonsterVariantState state = monster != null
                ? monster.GetComponent(typeof(IWTMonsterVariantState)) as IWTMonsterVariantState
                : null;
            return state != null ? state.RuntimeSpawnTier : MonsterSpawnRewardTier.Normal;
        }

        public static long GetIntrinsicExperience(Monster monster)
        {
            if (monster == null) return 0L;
            var metadata = monster.GetComponent<WTMonsterRewardMetadata>();
            if (metadata == null)
            {
                if (WTStarterCombatRewardCatalog.IsLiveStarterMonster(monster))
                {
                    Debug.LogError("WT starter monster is missing WTMonsterRewardMetadata and cannot fall back to package/Bandit rewardExperience: " + monster.name);
                    return 0L;
                }
                return monster.rewardExperience;
            }

            long baseXp;
            // Manual XP is used when calculation is switched off and for every grade other than
            // Normal and Elite; negative manual values become 0.
            if (!metadata.useCalculatedXP ||
                (metadata.grade != MonsterRewardGrade.Normal && metadata.grade != MonsterRewardGrade.Elite))
            {
                baseXp = Math.Max(0L, metadata.manualXP);
            }
            else
            {
                WTExperienceCoreRules curve = WTExperienceCoreRules.Instance;
                if (curve == null)
                {
                    if (WTStarterCombatRewardCatalog.IsLiveStarterMonster(monster))
                    {
                        Debug.LogError("WT starter monster cannot calculate XP and cannot fall back to package/Bandit rewardExperience: " + monster.name);
                        return 0L;
                    }
                    baseXp = monster.rewardExperience;
                }
                else
                {
                    // Example: a curve base of 40 at the monster's level and an archetype
                    // multiplier of 1.5 give 60, and an Elite with eliteXpMultiplier 2 then gets
                    // 120, all before tier scaling.
                    long standard = Mathf.RoundToInt(curve.CalculateBaseExperience(monster.level.current) * metadata.archetypeXpMultiplier);
                    baseXp = metadata.grade == MonsterRewardGrade.Elite
                        ? Mathf.RoundToInt(standard * curve.eliteXpMultiplier)
                        : standard;
                }
            }
            // The tier is used as reported, with no minimum-level check, so a Giant below level 8
            // still gets the 6x XP scale.
            var variant = monster.GetComponent(typeof(IWTMonsterVariantState)) as IWTMonsterVariantState;
            var tier = variant != null ? variant.RuntimeSpawnTier : MonsterSpawnRewardTier.Normal;
            return WTMonsterVariantRules.ScaleExperience(baseXp, tier);
        }

        // Intrinsic XP is adjusted for the level difference first; the normal-kill
        // cap still applies after that level adjustment, as a final ceiling.
        public static long ApplyPlayerLevelRules(
            Monster monster, long intrinsic, int playerLevel, long requirement)
        {
            var curve = WTExperienceCoreRules.Instance;
            var metadata = monster != null ? monster.GetComponent<WTMonsterRewardMetadata>() : null;
            // Without the curve or the metadata, the package balancing routine decides instead,
            // using the monster's level, or the player's own level when the monster is null.
            if (monster == null || curve == null || metadata == null)
                return Experience.BalanceExperienceReward(intrinsic, playerLevel, monster != null ? monster.level.current : playerLevel, 20);

            // Positive when the monster outranks the player. With higherLevelBonusPerLevel 0.05, a
            // gap of 4 gives 1.2; gaps beyond 10 count as 10, and higherLevelCap bounds the
            // result.
            int levelDifference = monster.level.current - playerLevel;
            float multiplier;
            if (levelDifference >= 0)
            {
                multiplier = Mathf.Min(curve.higherLevelCap,
                    1f + Mathf.Min(levelDifference, 10) * curve.higherLevelBonusPerLevel);
            }
            else if (levelDifference >= -3)
            {
                // Monsters one to three levels below the player give full XP.
                multiplier = 1f;
            }
            else
            {
                // Each level beyond three below loses 15 percent: a gap of -5 gives 0.7 and -9
                // gives 0.1, while from -10 downward the value would drop below zero, so the 0.01
                // floor leaves a token reward.
                multiplier = Mathf.Max(0.01f,
                    1f + (levelDifference + 3) * 0.15f);
            }
            long rewarded = Math.Max(0L, Mathf.RoundToInt(intrinsic * multiplier));

            var runtimeTier = GetRuntimeSpawnTier(monster);
            bool normalTier = runtimeTier == MonsterSpawnRewardTier.Normal;
            // && binds tighter than ||, so the cap always covers Normal grade and covers Elite
            // only when applyNormalKillCapToElites is set. Champion and Giant spawns, and a
            // requirement of 0 or less, are never capped. Example: a requirement of 1000 with
            // fraction 0.1 cuts a 150 XP kill to 100.
            if (normalTier &&
                (metadata.grade == MonsterRewardGrade.Normal || metadata.grade == MonsterRewardGrade.Elite && curve.applyNormalKillCapToElites) &&
                requirement > 0)
            {
                rewarded = Math.Min(rewarded,
                    Mathf.FloorToInt(requirement * curve.normalMonsterKillCapFraction));
            }
            return rewarded;
        }

        public static long CalculatePlayerExperience(Monster monster, int playerLevel, long requirement)
        {
            return ApplyPlayerLevelRules(monster, GetIntrinsicExperience(monster), playerLevel, requirement);
        }

        /// <summary>
        /// Marked with Mirror's [Server] attribute; every drop is spawned through NetworkServer.
        /// </summary>
        [Server]
        public static void AwardKillRewards(Player player, Monster monster)
        {
            var reward = monster != null
                ? monster.GetComponent<WTMonsterRewardMetadata>()
                : null;
            if (player == null) return;
            if (reward == null)
            {
                if (WTStarterCombatRewardCatalog.IsLiveStarterMonster(monster))
                    Debug.LogError("WT starter monster is missing WTMonsterRewardMetadata and cannot fall back to package/Bandit loot: " + monster.name);
                return;
            }

            var equipmentPlan = GetEquipmentRewardPlan(
                reward.grade, GetRuntimeSpawnTier(monster), monster.level.current);
            // A (0, 0) plan returns here, before the claim, so monsters of other grades drop no
            // gold or potions either.
            if (equipmentPlan.independentChanceRolls == 0 && equipmentPlan.guaranteedSelections == 0)
                return;

            // Only one entry per death may convert it into player-owned rewards.
            if (!reward.TryClaimKillRewardForDeath(monster.deathTimeEnd))
                return;

            // Everything below runs at most once per death, after the claim has succeeded.
            WTMonsterLootProfile profile = reward.lootProfile;
            if (profile == null)
            {
                // The plain Normal plan (0, 1) passes silently; only larger plans warn, because
                // their extra equipment has no profile to draw from.
                if (equipmentPlan.guaranteedSelections > 0 ||
                    equipmentPlan.independentChanceRolls > 1)
                {
                    Debug.LogWarning("WT variant equipment supplement skipped: no authored loot profile for " +
                        monster.name + " at level " + monster.level.current + ".");
                }
            }
            // Gold is tried on both paths. The profile's chance replaces the metadata's when a
            // profile exists, while the amount range and the prefab still come from the metadata.
            AwardGold(player, monster, reward, profile != null ? profile.goldDropChance : reward.goldChance);

            if (profile != null)
            {
                int monsterLevel = monster.level.current;
                // Each potion kind is its own roll, and the profile picks the highest eligible
                // potion for the monster's level, with the metadata's potion passed in as an
                // argument.
                if (UnityEngine.Random.value < profile.healthPotionDropChance)
                    Drop(player, monster, reward, profile.GetHighestEligiblePotion(true, monsterLevel, reward.healthPotion));
                if (UnityEngine.Random.value < profile.manaPotionDropChance)
                    Drop(player, monster, reward, profile.GetHighestEligiblePotion(false, monsterLevel, reward.manaPotion));
                if (UnityEngine.Random.value < profile.rejuvenationPotionDropChance)
                    Drop(player, monster, reward, profile.GetHighestEligibleRejuvenation(monsterLevel, null));
                // Guaranteed picks stop at the first failed selection and log a warning once.
                for (int slot = 0; slot < equipmentPlan.guaranteedSelections; ++slot)
                {
                    EquipmentItem selected;
                    if (profile.TrySelectEquipment(monsterLevel, UnityRange, out selected))
                    {
                        Drop(player, monster, reward, selected);
                    }
                    else
                    {
                        Debug.LogWarning("WT Giant equipment guarantee skipped: no legal equipment selection for " +
                            monster.name + " at level " + monsterLevel + ".");
                        break;
                    }
                }
                // Each roll is independent. A Champion plan (0, 2) with equipmentDropChance 0.1
                // drops two items with probability 0.01 and at least one with probability 0.19.
                for (int roll = 0; roll < equipmentPlan.independentChanceRolls; ++roll)
                {
                    EquipmentItem selected;
                    if (UnityEngine.Random.value < profile.equipmentDropChance &&
                        profile.TrySelectEquipment(monsterLevel, UnityRange, out selected))
                    {
                        Drop(player, monster, reward, selected);
                    }
                }
                // Each extra drop checks its own level eligibility before its own chance roll.
                foreach (WTMonsterItemDrop drop in profile.additionalItemDrops)
                {
                    if (drop.IsEligible(monsterLevel) && UnityEngine.Random.value < drop.dropChance)
                        Drop(player, monster, reward, drop.item);
                }
            }
            else
            {
                // Without a profile the metadata's flat chances apply, and at most one equipment
                // item is drawn uniformly from standardEquipmentPool, whatever the plan says.
                if (UnityEngine.Random.value < reward.healthPotionChance)
                    Drop(player, monster, reward, reward.healthPotion);
                if (UnityEngine.Random.value < reward.manaPotionChance)
                    Drop(player, monster, reward, reward.manaPotion);
                if (UnityEngine.Random.value < reward.standardEquipmentChance &&
                    reward.standardEquipmentPool != null && reward.standardEquipmentPool.Length != 0)
                {
                    ScriptableItem item = reward.standardEquipmentPool[UnityEngine.Random.Range(0, reward.standardEquipmentPool.Length)];
                    Drop(player, monster, reward, item);
                }
            }
        }

        /// <summary>
        /// Passed to TrySelectEquipment as its random source; the int overload of Random.Range
        /// excludes maximum.
        /// </summary>
        private static int UnityRange(int minimum, int maximum)
        {
            return UnityEngine.Random.Range(minimum, maximum);
        }

        [Server]
        private static void AwardGold(Player player, Monster monster, WTMonsterRewardMetadata reward, float goldChance)
        {
            // The roll fails when Random.value is at or above goldChance, so a chance of 0 never
            // drops gold.
            if (reward.goldMaximum < reward.goldMinimum || UnityEngine.Random.value >= goldChance ||
                reward.groundLootPrefab == null || monster == null) return;
            // The +1 is there because the int overload of Random.Range excludes its upper bound: a
            // minimum of 30 and a maximum of 48 yield 30 to 48 inclusive.
            long amount = UnityEngine.Random.Range(reward.goldMinimum, reward.goldMaximum + 1);
            // A normalized direction times a distance of 0.45 to 1.15 places the pile on a ring
            // around the monster, lifted 0.2 units.
            Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(0.45f, 1.15f);
            Vector3 position = monster.transform.position + new Vector3(circle.x, 0f, circle.y) * distance + Vector3.up * 0.2f;
            GameObject moneyObject = UnityEngine.Object.Instantiate(reward.groundLootPrefab, position, Quaternion.identity);
            GroundLoot loot = moneyObject.GetComponent<GroundLoot>();
            // A prefab without GroundLoot is destroyed at once and is never spawned.
            if (loot == null) { UnityEngine.Object.Destroy(moneyObject); return; }
            loot.kind = GroundLootKind.Gold;
            // The rolled amount is adjusted for the killer's race before it is stored.
            loot.goldAmount = ElriTec.RacialAbilityRules.AdjustMonsterGold(player.race, amount);
            // Ownership and contents are set before NetworkServer.Spawn makes the object live for
            // clients.
            loot.SetOwner(player);
            NetworkServer.Spawn(moneyObject);
        }

        [Server]
        private static void Drop(Player player, Monster monster, WTMonsterRewardMetadata reward, ScriptableItem item)
        {
            // A null item, such as a potion pick that found nothing eligible, drops nothing.
            if (item == null || reward.groundLootPrefab == null) return;
            Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(0.45f, 1.15f);
            Vector3 position = monster.transform.position + new Vector3(circle.x, 0f, circle.y) * distance + Vector3.up * 0.2f;
            GameObject droppedObject = UnityEngine.Object.Instantiate(reward.groundLootPrefab, position, Quaternion.identity);
            GroundLoot loot = droppedObject.GetComponent<GroundLoot>();
            if (loot == null) { UnityEngine.Object.Destroy(droppedObject); return; }
            loot.kind = GroundLootKind.Item;
            // Each drop is a fresh item built from the template under the NaturalDrop policy, one
            // unit per pile.
            loot.item = EquipmentStatProfileRoller.CreateFreshGameplayItem(item,
                EquipmentItemCreationPolicy.NaturalDrop);
            loot.amount = 1;
            loot.SetOwner(player);
            NetworkServer.Spawn(droppedObject);
        }
    }
}
