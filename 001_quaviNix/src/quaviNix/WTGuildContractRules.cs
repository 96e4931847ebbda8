/*
 * Decides whether a player may take a Guild contract and how much reputation a contract pays.
 * Classify runs its checks in a fixed priority order, and StatusText turns the first failing
 * reason into a label. The overlap check resolves each of the player's open contracts and compares
 * their kill targets, including monster-family members, by kill identity. ScaleLowerRankReputation
 * cuts rewards for contracts below the player's rank, but only when the static switch is on, and
 * its percentages are mutable static fields.
 */
using System.Collections.Generic;

namespace quaviNix
{
    public static class WTGuildContractRules
    {
        /// <summary>
        /// A contract is open up to three levels above the player, so level 10 may take level 13
        /// but not 14.
        /// </summary>
        public const int AcceptLevelWindow = 3;
        public static int OneRankPercent = 50;
        public static int TwoRankPercent = 25;
        public static int ThreeOrMoreRankPercent = 10;
        public static bool LowerRankReputationReductionEnabled = false;

        public static bool LevelAllows(int playerLevel, int contractLevel)
        {
            // A contract level of 0 or less means there is no level limit.
            return contractLevel <= 0 || contractLevel <= playerLevel + AcceptLevelWindow;
        }

        public static int ScaleLowerRankReputation(int reward, AdventurerGuildRank contractRank, AdventurerGuildRank playerRank)
        {
            if (reward <= 0) return 0;
            if (!LowerRankReputationReductionEnabled) return reward;
            int contract = WTAssociationProgression.RankIndex(contractRank);
            int gap = WTAssociationProgression.RankIndex(playerRank) - contract;
            // A contract at or above the player's rank pays in full.
            if (gap <= 0) return reward;
            // One rank below uses OneRankPercent, two ranks below uses TwoRankPercent, and any
            // larger gap uses ThreeOrMoreRankPercent.
            int percent = gap == 1 ? OneRankPercent : gap == 2 ? TwoRankPercent : ThreeOrMoreRankPercent;
            if (percent >= 100) return reward;
            if (percent <= 0) return 0;
            // Multiplies as a long to avoid overflow, then truncates; a reward of 30 two ranks
            // below pays 30 * 25 / 100 = 7.
            return (int)((long)reward * percent / 100L);
        }

        public static bool OverlapsActive(PlayerQuests quests, KillQuest candidate)
        {
            if (quests == null || candidate == null || !candidate.IsAssociationContract) return false;
            for (int index = 0; index < quests.quests.Count; ++index)
            {
                Quest existing = quests.quests[index];
                // Completed rows and the candidate's own row are skipped, so a contract the player
                // already holds does not overlap itself.
                if (existing.completed || System.String.Equals(existing.name, candidate.StableId, System.StringComparison.Ordinal)) continue;
                KillQuest active = WTAdventurerGuildContractBoard.ResolveQuest(existing.name) as KillQuest;
                // Only other association kill contracts can overlap; ordinary quests are ignored.
                if (active != null && active.IsAssociationContract && SharesIdentity(candidate, active))
                    return true;
            }
            return false;
        }

        public static bool SharesIdentity(KillQuest left, KillQuest right)
        {
            if (left == null || right == null) return false;
            List<Monster> leftTargets = Targets(left);
            List<Monster> rightTargets = Targets(right);
            // Compares every pair of targets, and any single shared identity is enough.
            for (int a = 0; a < leftTargets.Count; ++a)
            {
                uint leftId; string leftName;
                WTQuestKillIdentity.Read(leftTargets[a], out leftId, out leftName);
                for (int b = 0; b < rightTargets.Count; ++b)
                {
                    uint rightId; string rightName;
                    WTQuestKillIdentity.Read(rightTargets[b], out rightId, out rightName);
                    if (WTQuestKillIdentity.Matches(leftId, leftName, rightId, rightName)) return true;
                }
            }
            return false;
        }

        public static WTGuildContractLockReason Classify(Player player, ScriptableQuest quest)
        {
            if (player == null || quest == null || !quest.IsAssociationContract)
                return WTGuildContractLockReason.None;
            // An active contract reports In Progress before any other lock.
            if (player.quests != null && player.quests.HasActive(quest.StableId))
                return WTGuildContractLockReason.InProgress;
            // After that, the order is registration, rank, level, overlap, then quest cap, so a
            // player who fails several checks sees only the first.
            if (!player.associationMember) return WTGuildContractLockReason.NotRegistered;
            if (!WTAssociationProgression.RankSatisfies(player.associationRank, quest.RequiredAssociationRank))
                return WTGuildContractLockReason.HigherRank;
            KillQuest kill = quest as KillQuest;
            // The level and overlap checks apply to kill contracts only.
            if (kill != null && !LevelAllows(player.level.current, kill.EffectiveContractLevel))
                return WTGuildContractLockReason.AboveLevel;
            if (kill != null && OverlapsActive(player.quests, kill))
                return WTGuildContractLockReason.OverlappingTarget;
            // Counts incomplete rows against activeQuestLimit, so reaching the limit locks any
            // further contract.
            if (player.quests != null && player.quests.CountIncomplete() >= player.quests.activeQuestLimit)
                return WTGuildContractLockReason.QuestCap;
            return WTGuildContractLockReason.None;
        }

        public static string StatusText(WTGuildContractLockReason reason)
        {
            switch (reason)
            {
                case WTGuildContractLockReason.InProgress: return "In Progress";
                case WTGuildContractLockReason.NotRegistered: return "Register first";
                case WTGuildContractLockReason.HigherRank: return "Higher Guild rank";
                case WTGuildContractLockReason.AboveLevel: return "Above your level";
                case WTGuildContractLockReason.OverlappingTarget: return "Overlapping contract";
                case WTGuildContractLockReason.QuestCap: return "Quest limit";
                default: return "Available";
            }
        }

        static List<Monster> Targets(KillQuest quest)
        {
            List<Monster> targets = new List<Monster>();
            // The direct kill target comes first, then the non-null family members; duplicates are
            // kept.
            if (quest.killTarget != null) targets.Add(quest.killTarget);
            WTMonsterFamily family = quest.family;
            if (family != null && family.members != null)
                for (int index = 0; index < family.members.Length; ++index)
                    if (family.members[index] != null) targets.Add(family.members[index]);
            return targets;
        }
    }
}
