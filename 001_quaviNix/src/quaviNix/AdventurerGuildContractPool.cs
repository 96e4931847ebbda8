/*
 * Defines a pool asset of contract quests with a rank band, offer count and refresh interval, and
 * static helpers for kill contracts with Minimum, Goal and Maximum kill amounts. UsesThresholds
 * decides which quests get tiers: only association kill quests whose three amounts strictly
 * increase. For those, progress is clamped to the Maximum amount and mapped to a tier, and the
 * tier picks the tracker stage, badge colour, reward and summary text. Reward lines show Goal in
 * absolute numbers and Minimum and Maximum as percentages of Goal.
 */
using System;
using UnityEngine;
using ElriTec;

namespace quaviNix
{
    /// <summary>
    /// Editor-created asset; maximumRank defaults to S.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales/Adventurer Guild/Contract Pool", order = 2)]
    public sealed class AdventurerGuildContractPool : ScriptableObject
    {
        public AdventurerGuildRank minimumRank;
        public string poolId = "";
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public ScriptableQuest[] contracts = new ScriptableQuest[0];
        public int activeOfferCount = 1;
        /// <summary>
        /// Defaults to 3600 seconds, one hour.
        /// </summary>
        public double refreshIntervalSeconds = 60f * 60f;
        public AdventurerGuildRank maximumRank = AdventurerGuildRank.S;
    }

    public static class AdventurerGuildContractTiers
    {
        /// <summary>Cap for the on-screen objective list (not the binary offer count).</summary>
        public const int TrackerVisibleCap = 3;

        /// <summary>
        /// Example: amounts 5, 10 and 15 qualify; 5, 5 and 15 do not, nor does a zero minimum, a
        /// non-kill quest, or a kill quest that is not an association contract.
        /// </summary>
        public static bool UsesThresholds(ScriptableQuest quest)
        {
            KillQuest kill = quest as KillQuest;
            if (kill == null || !kill.IsAssociationContract) return false;
            // Only a complete, ordered minimum/goal/maximum set is progressive.
            return kill.minimumCompletion.killAmount > 0
                && kill.goalCompletion.killAmount > kill.minimumCompletion.killAmount
                && kill.maximumCompletion.killAmount > kill.goalCompletion.killAmount;
        }

        public static int ProgressCap(KillQuest kill)
        {
            if (kill == null) return 0;
            // Kill quests without thresholds cap at their single killAmount.
            return UsesThresholds(kill) ? kill.maximumCompletion.killAmount : kill.killAmount;
        }

        public static int ClampProgress(KillQuest kill, int progress)
        {
            if (progress < 0) progress = 0;
            int cap = ProgressCap(kill);
            // Negative progress becomes 0; a cap of zero or less leaves progress unbounded above.
            if (cap > 0 && progress > cap) progress = cap;
            return progress;
        }

        /// <summary>
        /// One objective at a time. Once Minimum is met the visible target
        /// becomes Goal; after Goal, Maximum; after the cap the card says
        /// Return to Guild.
        /// </summary>
        public static bool TryNextTrackerStage(
            KillQuest kill,
            int progress,
            out int shownProgress,
            out int target,
            out string stageLabel,
            out bool turnInAvailable)
        {
            shownProgress = 0;
            target = 0;
            stageLabel = "";
            turnInAvailable = false;
            // The out values are reset first, so callers get zeros and empty text for quests
            // without thresholds.
            if (!UsesThresholds(kill)) return false;

            // Example with 5/10/15: progress 7 shows 7 of 10 labelled Goal with turn-in available;
            // progress 20 clamps to 15 and gets the return label.
            progress = ClampProgress(kill, progress);
            int min = kill.minimumCompletion.killAmount;
            int goal = kill.goalCompletion.killAmount;
            int max = kill.maximumCompletion.killAmount;

            shownProgress = progress;
            // Turn-in opens at the minimum, the same point where TierForProgress stops returning
            // None.
            turnInAvailable = progress >= min;

            if (progress < min)
            {
                target = min;
                stageLabel = "Minimum";
                return true;
            }
            if (progress < goal)
            {
                target = goal;
                stageLabel = "Goal";
                return true;
            }
            if (progress < max)
            {
                target = max;
                stageLabel = "Maximum";
                return true;
            }

            target = max;
            stageLabel = "Maximum reached — Return to Guild";
            return true;
        }

        /// <summary>Short name before " Contract" for the parchment header.</summary>
        public static string TrackerContractName(string questName)
        {
            if (string.IsNullOrEmpty(questName)) return "";
            int i = questName.IndexOf(" Contract", StringComparison.Ordinal);
            // Example: "Wolf Contract" gives "Wolf"; a name without " Contract", or one that
            // starts with it (index 0), is returned whole.
            return i > 0 ? questName.Substring(0, i) : questName;
        }

        public static string FormatTrackerCount(KillQuest kill, int progress)
        {
            if (!TryNextTrackerStage(kill, progress, out int shown, out int target, out _, out _))
                return "";
            // Example: "Wolf — 7/10"; quests without thresholds give an empty string.
            return TrackerContractName(kill.name) + " — " + shown + "/" + target;
        }

        /// <summary>
        /// Colored rank label for the compact badge (the parchment card's
        /// stamp). Threshold quests name the cleared rank band; plain
        /// contracts get no badge.
        /// </summary>
        public static string TrackerBadge(KillQuest kill, int progress)
        {
            if (!UsesThresholds(kill))
                return "";

            AdventurerGuildContractTier tier =
                TierForProgress(kill, ClampProgress(kill, progress));
            // With 5/10/15, progress 3 gives IN PROGRESS, 7 gives MIN, 12 gives GOAL and 15 gives
            // MAX.
            string label =
                tier == AdventurerGuildContractTier.Goal ? "GOAL" :
                tier == AdventurerGuildContractTier.Minimum ? "MIN" :
                tier == AdventurerGuildContractTier.None ? "IN PROGRESS" :
                "MAX";
            // TMP rich-text colour tag around the label.
            return "<color=" + TrackerBadgeColor(tier) + ">" + label + "</color>";
        }

        /// <summary>Hex stamp color for a band; MIN/GOAL/MAX only (in-progress
        /// stays muted and is never claimable).</summary>
        public static string TrackerBadgeColor(AdventurerGuildContractTier tier)
        {
            switch (tier)
            {
                case AdventurerGuildContractTier.Maximum: return "#268c47";
                case AdventurerGuildContractTier.Goal: return "#c6a21a";
                case AdventurerGuildContractTier.Minimum: return "#bd2924";
                // None and any other value fall to the muted grey.
                default: return "#777773";
            }
        }

        public static AdventurerGuildContractTier TierForProgress(KillQuest kill, int progress)
        {
            if (!UsesThresholds(kill)) return AdventurerGuildContractTier.None;
            // Checks run from Maximum down, so progress that meets several thresholds gets the
            // highest; for example, 10 with 5/10/15 is Goal.
            if (progress < kill.minimumCompletion.killAmount) return AdventurerGuildContractTier.None;
            if (progress >= kill.maximumCompletion.killAmount) return AdventurerGuildContractTier.Maximum;
            if (progress >= kill.goalCompletion.killAmount) return AdventurerGuildContractTier.Goal;
            return AdventurerGuildContractTier.Minimum;
        }

        public static bool TrySelectReward(
            ScriptableQuest quest,
            int progress,
            out AdventurerGuildContractTierReward reward,
            out AdventurerGuildContractTier tier)
        {
            // On false the caller gets an empty reward; the tier is None for quests without
            // thresholds and stays None below the minimum.
            reward = default(AdventurerGuildContractTierReward);
            tier = AdventurerGuildContractTier.None;
            KillQuest kill = quest as KillQuest;
            if (!UsesThresholds(kill)) return false;
            // Progress is not clamped here; values above Maximum still map to Maximum.
            tier = TierForProgress(kill, progress);
            switch (tier)
            {
                case AdventurerGuildContractTier.Minimum:
                    reward = kill.minimumCompletion;
                    return true;
                case AdventurerGuildContractTier.Goal:
                    reward = kill.goalCompletion;
                    return true;
                case AdventurerGuildContractTier.Maximum:
                    reward = kill.maximumCompletion;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Minimum/Goal/Maximum are one reward language: weaker difficulty with
        /// proportionally smaller rewards. This guard catches authored flat or
        /// cheating curves before the quest can enter an Association pool.
        /// </summary>
        public static bool RewardCurveHolds(long minimum, long goal, long maximum)
        {
            // Example: 40/100/180 holds because 200 > 180; 40/100/200 fails, because Maximum must
            // stay below twice Goal.
            return minimum > 0
                && minimum < goal
                && goal < maximum
                && goal * 2 > maximum;
        }

        /// <summary>Localized multi-line summary of a threshold contract.</summary>
        public static string FormatPresentation(
            KillQuest kill,
            int progress,
            bool firstMaximumClaimed = false,
            int firstMaximumTokens = 0)
        {
            if (!UsesThresholds(kill)) return "";
            // The result is eight newline-separated lines, plus a ninth line when a reward item is
            // set.
            progress = ClampProgress(kill, progress);
            AdventurerGuildContractTier tier = TierForProgress(kill, progress);
            // TierKey is used here only for tiers other than None.
            string tierLabel = tier == AdventurerGuildContractTier.None
                ? WTLocalization.Get("contract.not_yet")
                : WTLocalization.Get(TierKey(tier));
            string openProgress = WTLocalization.Get("contract.progress",
                progress, kill.maximumCompletion.killAmount);
            string openMin = WTLocalization.Get("contract.minimum",
                kill.minimumCompletion.killAmount);
            string openGoal = WTLocalization.Get("contract.goal",
                kill.goalCompletion.killAmount);
            string openMax = FormatMaximumLine(kill, firstMaximumClaimed, firstMaximumTokens);
            string openTier = WTLocalization.Get("contract.turn_in", tierLabel);
            // Minimum and Maximum rewards appear as shares of Goal; the Goal line lists absolute
            // XP, gold and reputation under the recommended key.
            string openMinRew = FormatScaledRewardLine(
                WTLocalization.Get("ui.minimum"), kill.minimumCompletion, kill.goalCompletion);
            string openGoalRew = FormatRewardLine(
                WTLocalization.Get("ui.goal"), kill.goalCompletion, true);
            string openMaxRew = FormatScaledRewardLine(
                WTLocalization.Get("ui.maximum"), kill.maximumCompletion, kill.goalCompletion);
            return openProgress + "\n"
                + openMin + "\n"
                + openGoal + "\n"
                + openMax + "\n"
                + openTier + "\n"
                + openMinRew + "\n"
                + openGoalRew + "\n"
                + openMaxRew + FormatFixedItemLine(kill);
        }

        static string FormatMaximumLine(KillQuest kill, bool claimed, int tokens)
        {
            string baseLine = WTLocalization.Get("ui.maximum") + ": "
                + kill.maximumCompletion.killAmount;
            // The claimed note takes priority over the token bonus; tokens of zero or less add
            // nothing.
            if (claimed) return baseLine + WTLocalization.Get("contract.first_maximum_claimed");
            return tokens > 0
                ? baseLine + WTLocalization.Get("contract.first_maximum",
                    tokens, WTLocalization.Get("contract.token_name"))
                : baseLine;
        }

        static string TierKey(AdventurerGuildContractTier tier)
        {
            if (tier == AdventurerGuildContractTier.Goal) return "ui.goal";
            if (tier == AdventurerGuildContractTier.Maximum) return "ui.maximum";
            // Minimum, and any tier that is neither Goal nor Maximum, map to the minimum key.
            return "ui.minimum";
        }

        static string FormatRewardLine(
            string label,
            AdventurerGuildContractTierReward reward,
            bool recommended)
        {
            string key = recommended ? "contract.reward_recommended" : "contract.reward";
            return WTLocalization.Get(key,
                label, reward.experience, reward.gold, reward.reputation);
        }

        static string FormatScaledRewardLine(
            string label,
            AdventurerGuildContractTierReward reward,
            AdventurerGuildContractTierReward goal)
        {
            return WTLocalization.Get("contract.reward_share", label, FormatRelativeShare(reward, goal));
        }

        static string FormatFixedItemLine(KillQuest kill)
        {
            if (kill == null || kill.rewardItem == null) return "";
            // The leading newline lets FormatPresentation append it directly.
            return "\n" + WTLocalization.Get("contract.reward_item", kill.rewardItem.name);
        }

        public static int RewardPercent(long amount, long goalAmount)
        {
            // A Goal amount of zero or less gives 0 instead of dividing.
            if (goalAmount <= 0) return 0;
            // Example: 45 of 120 is 37.5, which rounds away from zero to 38.
            return (int)Math.Round(amount * 100.0 / goalAmount, MidpointRounding.AwayFromZero);
        }

        /// <summary>Relative curve summary; scaled gold is not scaled progress.</summary>
        public static string FormatRelativeShare(
            AdventurerGuildContractTierReward reward,
            AdventurerGuildContractTierReward goal)
        {
            // Only the reward kinds that Goal actually pays are compared and listed.
            bool hasXp = goal.experience > 0;
            bool hasGold = goal.gold > 0;
            bool hasReputation = goal.reputation > 0;
            int xpPct = RewardPercent(reward.experience, goal.experience);
            int goldPct = RewardPercent(reward.gold, goal.gold);
            int repPct = RewardPercent(reward.reputation, goal.reputation);
            // The reference percentage comes from the first paid kind, in the order XP, gold,
            // reputation; if Goal pays none, it is the reputation result 0, giving "0% of Goal
            // Rewards".
            int first = hasXp ? xpPct : (hasGold ? goldPct : repPct);
            // Example: 50% for every paid kind gives "50% of Goal Rewards"; XP 50, gold 40 and rep
            // 50 are listed separately as "XP 50% · Gold 40% · Rep 50%".
            if ((!hasXp || xpPct == first)
                && (!hasGold || goldPct == first)
                && (!hasReputation || repPct == first))
                return first + "% of Goal Rewards";

            string baseLine = "";
            if (hasXp) baseLine = AppendShare(baseLine, "XP " + xpPct + "%");
            if (hasGold) baseLine = AppendShare(baseLine, "Gold " + goldPct + "%");
            if (hasReputation) baseLine = AppendShare(baseLine, "Rep " + repPct + "%");
            return baseLine;
        }

        static string AppendShare(string text, string part)
        {
            // The separator goes only between parts, never in front of the first.
            return text.Length == 0 ? part : text + " · " + part;
        }
    }
}
